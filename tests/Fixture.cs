// The game is one process-wide world: the tests share one boot and run one at a time, each on a
// fresh stage with one enemy in front.
using System.IO;
using System.Linq;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("Game")] public class GameCollection : ICollectionFixture<GameFixture> {}

public class GameFixture {
  public GameFixture() { Game.Out = TextWriter.Null; Game.Boot(); Game.StartRun(); }
}

[Collection("Game")]
public abstract class GameTest : System.IDisposable {
  protected readonly StringWriter Seen = new StringWriter();
  protected GameTest() {
    Game.Out = Seen;
    Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("golemplains"));
    Game.Step(1);
    Enemy = Game.Spawn("BeetleMaster", 0f, 12f).GetBody();
    Game.Step(1);
  }
  protected CharacterBody Enemy;
  protected static CharacterBody Player => Game.Player;
  protected static void Do(params string[] lines) { foreach (var l in lines) Game.Do(l); }
  // Input stays as typed, and the Sage cooldown and the Rasengan line's 15 s rest are carried on the
  // master from body to body: each test ends with the buttons up, Sage and the line ready.
  public virtual void Dispose() { Do("move 0 0", "release jump"); if (Player) { ReadySage(); Object.DestroyImmediate(Player.master.GetComponent<JiraiyaMod.RasenganSpeechGate>()); } }
  protected static void ReadySage() {
    var carry = Player.master.GetComponent<JiraiyaMod.SageCarry>(); if (carry) Object.DestroyImmediate(carry);
    var s = Player.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond; s.stock = s.maxStock; s.rechargeStopwatch = 0f;
  }
}
