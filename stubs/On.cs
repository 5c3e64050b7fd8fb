// Stand-in for the generated On.* hook assembly: one event per hooked method. The stand-in's own
// method runs through the matching On.*.Run_X helper (last added outermost, orig the plain body).
using System;
namespace On {
  /// <summary>
  /// Handlers stored by these events run only when a stub method calls the matching Run_X helper.
  /// Real HookGen events instead detour the game method itself as soon as a handler is added, so
  /// every caller of that method reaches the hooks.
  /// </summary>
  static class Hooks {
    // Wraps orig in every handler of the event, first added innermost, so the last added runs first.
    internal static TOrig Chain<TOrig, THook>(THook hooks, TOrig orig, Func<THook, TOrig, TOrig> wrap) where TOrig : Delegate where THook : Delegate {
      if (hooks == null) return orig;
      foreach (THook h in hooks.GetInvocationList()) orig = wrap(h, orig);
      return orig;
    }
  }
}
namespace On.RoR2 {
  public static class HealthComponent {
    public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
    public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
    static hook_TakeDamage takeDamage;
    public static event hook_TakeDamage TakeDamage { add { takeDamage += value; } remove { takeDamage -= value; } }
    internal static void Run_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo) =>
      Hooks.Chain(takeDamage, orig, (h, o) => (s, d) => h(o, s, d))(self, damageInfo);
  }
  public static class PlayerCharacterMasterController {
    public delegate void orig_Update(global::RoR2.PlayerCharacterMasterController self);
    public delegate void hook_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self);
    public delegate void orig_FixedUpdate(global::RoR2.PlayerCharacterMasterController self);
    public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.PlayerCharacterMasterController self);
    static hook_Update update; static hook_FixedUpdate fixedUpdate;
    public static event hook_Update Update { add { update += value; } remove { update -= value; } }
    public static event hook_FixedUpdate FixedUpdate { add { fixedUpdate += value; } remove { fixedUpdate -= value; } }
    internal static void Run_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self) => Hooks.Chain(update, orig, (h, o) => s => h(o, s))(self);
    internal static void Run_FixedUpdate(orig_FixedUpdate orig, global::RoR2.PlayerCharacterMasterController self) => Hooks.Chain(fixedUpdate, orig, (h, o) => s => h(o, s))(self);
  }
  public static class GlobalEventManager {
    public delegate bool orig_IsImmuneToFallDamage(global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody body);
    public delegate bool hook_IsImmuneToFallDamage(orig_IsImmuneToFallDamage orig, global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody body);
    public delegate void orig_OnCharacterHitGroundServer(global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody characterBody, global::RoR2.CharacterMotor.HitGroundInfo hitGroundInfo);
    public delegate void hook_OnCharacterHitGroundServer(orig_OnCharacterHitGroundServer orig, global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody characterBody, global::RoR2.CharacterMotor.HitGroundInfo hitGroundInfo);
    static hook_IsImmuneToFallDamage immune; static hook_OnCharacterHitGroundServer hitGround;
    public static event hook_IsImmuneToFallDamage IsImmuneToFallDamage { add { immune += value; } remove { immune -= value; } }
    public static event hook_OnCharacterHitGroundServer OnCharacterHitGroundServer { add { hitGround += value; } remove { hitGround -= value; } }
    internal static bool Run_IsImmuneToFallDamage(orig_IsImmuneToFallDamage orig, global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody body) => Hooks.Chain(immune, orig, (h, o) => (s, b) => h(o, s, b))(self, body);
    internal static void Run_OnCharacterHitGroundServer(orig_OnCharacterHitGroundServer orig, global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody body, global::RoR2.CharacterMotor.HitGroundInfo info) => Hooks.Chain(hitGround, orig, (h, o) => (s, b, i) => h(o, s, b, i))(self, body, info);
  }
  public static class LocalUser {
    public delegate void orig_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self);
    public delegate void hook_ApplyUserProfileBindingsToRewiredPlayer(orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self);
    static hook_ApplyUserProfileBindingsToRewiredPlayer apply;
    public static event hook_ApplyUserProfileBindingsToRewiredPlayer ApplyUserProfileBindingsToRewiredPlayer { add { apply += value; } remove { apply -= value; } }
    internal static void Run_ApplyUserProfileBindingsToRewiredPlayer(orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self) => Hooks.Chain(apply, orig, (h, o) => s => h(o, s))(self);
  }
}
namespace On.RoR2.SurvivorMannequins {
  public static class SurvivorMannequinSlotController {
    public delegate void orig_ApplyLoadoutToMannequinInstance(global::RoR2.SurvivorMannequins.SurvivorMannequinSlotController self);
    public delegate void hook_ApplyLoadoutToMannequinInstance(orig_ApplyLoadoutToMannequinInstance orig, global::RoR2.SurvivorMannequins.SurvivorMannequinSlotController self);
    static hook_ApplyLoadoutToMannequinInstance apply;
    public static event hook_ApplyLoadoutToMannequinInstance ApplyLoadoutToMannequinInstance { add { apply += value; } remove { apply -= value; } }
    internal static void Run_ApplyLoadoutToMannequinInstance(orig_ApplyLoadoutToMannequinInstance orig, global::RoR2.SurvivorMannequins.SurvivorMannequinSlotController self) => Hooks.Chain(apply, orig, (h, o) => s => h(o, s))(self);
  }
}
namespace On.RoR2.UI {
  public static class BuffDisplay {
    public delegate void orig_SetSource(global::RoR2.UI.BuffDisplay self, global::RoR2.CharacterBody newSource);
    public delegate void hook_SetSource(orig_SetSource orig, global::RoR2.UI.BuffDisplay self, global::RoR2.CharacterBody newSource);
    static hook_SetSource setSource;
    public static event hook_SetSource SetSource { add { setSource += value; } remove { setSource -= value; } }
    internal static void Run_SetSource(orig_SetSource orig, global::RoR2.UI.BuffDisplay self, global::RoR2.CharacterBody source) => Hooks.Chain(setSource, orig, (h, o) => (s, b) => h(o, s, b))(self, source);
  }
  public static class BuffIcon {
    public delegate void orig_UpdateIcon(global::RoR2.UI.BuffIcon self);
    public delegate void hook_UpdateIcon(orig_UpdateIcon orig, global::RoR2.UI.BuffIcon self);
    static hook_UpdateIcon updateIcon;
    public static event hook_UpdateIcon UpdateIcon { add { updateIcon += value; } remove { updateIcon -= value; } }
    internal static void Run_UpdateIcon(orig_UpdateIcon orig, global::RoR2.UI.BuffIcon self) => Hooks.Chain(updateIcon, orig, (h, o) => s => h(o, s))(self);
  }
}
namespace On.EntityStates { static class NamespaceOnly {} } namespace On.RoR2.CameraModes { static class NamespaceOnly {} }
