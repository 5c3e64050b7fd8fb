namespace JiraiyaMod{
/// <summary>
/// SummonActor.kind values. Bytes, since they are compared with the byte field and passed to
/// Spawn.
/// </summary>
public static class SummonKind{public const byte Bunta=1,Gamakichi=2,Gamaken=3;}
}
