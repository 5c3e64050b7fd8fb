// Sage Mode (extra skill 2): the still-standing charge, the form and its three skills.
using System;
using System.Linq;
using ExtraSkillSlots;
using JiraiyaMod;
using RoR2;
using UnityEngine;
using Xunit;
using Example;

/// <summary>
/// Each test starts outside the form with the Sage slot ready, as the base class's Dispose leaves
/// it. Skill checks compare the four-name string from Skills.
/// </summary>
public class SageTests : GameTest {
  /// <summary>
  /// This is the slot "press extra2" fires. Its stock and cooldownRemaining show whether the form
  /// is spent or recharging.
  /// </summary>
  static GenericSkill Sage => Player.GetComponent<ExtraSkillLocator>().extraSecond;
  /// <summary>
  /// Names in primary, secondary, utility, special order, joined by commas. Outside the form this
  /// gives "Jiraiya_primary,Jiraiya_oil,Jiraiya_leap,Jiraiya_hair".
  /// </summary>
  static string Skills() { var l = Player.skillLocator; return string.Join(",", new[] { l.primary, l.secondary, l.utility, l.special }.Select(s => s.skillDef.skillName)); }
  /// <summary>
  /// The type name of the Weapon machine's current state, such as "SagePrepare", "Goemon" or
  /// "Idle".
  /// </summary>
  static string Weapon => EntityStateMachine.FindByCustomName(Player.gameObject, "Weapon").state.GetType().Name;
  /// <summary>
  /// The first live Gamaken guard body, or null. The `b &amp;&amp;` check skips destroyed bodies
  /// still in the list, and the tests read the result as a bool through Unity's object conversion.
  /// </summary>
  static CharacterBody Guard => CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.name.StartsWith("JiraiyaGamakenGuardBody"));
  /// <summary>
  /// 2.7 s of standing still takes the charge into the form, and the buff check confirms it before
  /// the test goes on.
  /// </summary>
  void BecomeSage() { Do("press extra2", "wait 2.7"); Assert.True(Player.HasBuff(Plugin.SageBuff)); }

  [Fact]
  public void StandingStillChargesSageWhichLasts45Seconds() {
    Do("press utility", "wait 1.5");                       // the Gamakichi leap: utility on its 8 s cooldown
    Assert.Equal(0, Player.skillLocator.utility.stock);
    Do("press extra2", "wait 0.5");
    Assert.Equal("SagePrepare", Weapon);
    Assert.True(Player.HasBuff(Plugin.PrepareBuff));
    Assert.True(Guard, "Gamaken guards the charge");
    Assert.NotNull(Enumerable.Single(RoR2.UI.HUD.readOnlyInstanceList).GetComponentInChildren<SageChargeBar>());
    var probe = Player.gameObject.AddComponent<GuardProbe>();   // as the QA samples the guard
    // One point of damage from the beetle. The kind-3 summon's Blocks count of 1 below shows the
    // guard took that hit.
    Guard.healthComponent.TakeDamage(new DamageInfo { attacker = Enemy.gameObject, damage = 1f, position = Guard.corePosition });
    Do("move 1 0", "wait 2", "move 0 0", "wait 1.5");     // moving holds the charge at 0.5 s
    Assert.Equal(1, UnityEngine.Object.FindObjectsOfType<SummonActor>().Single(s => s.kind == 3).Blocks);
    Assert.True(probe.Samples > 100 && probe.ArmMotion > 0f, probe.Samples + " samples");
    UnityEngine.Object.Destroy(probe);
    // After 0.5 s, then 1.5 s still following the held 2 s, the charge is not yet done; 0.7 s more
    // completes it.
    Assert.False(Player.HasBuff(Plugin.SageBuff));
    Do("wait 0.7");
    Assert.True(Player.HasBuff(Plugin.SageBuff));
    // Sage speed is 9.1, against 7 once the form ends below.
    Assert.Equal(9.1f, Player.moveSpeed, 2);
    Assert.Equal("Jiraiya_kata,Jiraiya_goemon,Jiraiya_leap,Jiraiya_song", Skills());
    Assert.Equal(1, Player.skillLocator.utility.stock);     // combat skills refilled once on entry
    Assert.Equal(0, Sage.stock);
    // The cooldown starts on entry and runs during the form: 79 to 80 now, less the 45.2 s waited,
    // leaves 34 to 36 at the end.
    Assert.InRange(Sage.cooldownRemaining, 79f, 80f);
    Do("wait 45.2");
    Assert.False(Player.HasBuff(Plugin.SageBuff));
    Assert.Equal("Jiraiya_primary,Jiraiya_oil,Jiraiya_leap,Jiraiya_hair", Skills());
    Assert.Equal(7f, Player.moveSpeed, 2);
    Assert.InRange(Sage.cooldownRemaining, 34f, 36f);
    Assert.Contains("sound Play_Jiraiya04_JP_Revert_local", Seen.ToString());
  }

  [Fact]
  public void PressingAgainCancelsAndAStunPausesTheCharge() {
    Do("press extra2", "wait 1", "press extra2", "wait 0.5");
    Assert.Equal("Idle", Weapon);
    Assert.False(Guard, "a cancelled charge takes Gamaken away");
    Assert.False(Player.HasBuff(Plugin.PrepareBuff));
    // A cancelled charge gives its stock back, so the slot is ready again.
    Assert.Equal(1, Sage.stock);

    Do("press extra2", "wait 1");
    // The stun lands 1 s into the charge, and while it lasts the Weapon machine leaves
    // SagePrepare.
    Player.GetComponent<SetStateOnHurt>().SetStun(1f);
    Do("wait 0.5");
    Assert.Equal("Idle", Weapon);
    Do("wait 1");                                          // free again: the charge resumes from 1 s
    Assert.Equal("SagePrepare", Weapon);
    Assert.True(Guard, "one Gamaken stays through the stun");
    // Resuming from 1 s, 1.4 s more completes the charge.
    Do("wait 1.4");
    Assert.True(Player.HasBuff(Plugin.SageBuff));
  }

  [Fact]
  public void InSageFallsDoNoHarmLandHeavilyAndTheIconCountsDown() {
    BecomeSage();
    // The motor moves the body 40 m straight up, so it drops that height back onto the stage.
    Player.characterMotor.Motor.SetPosition(Player.transform.position + Vector3.up * 40f);
    Do("wait 3");
    Assert.Equal(Player.healthComponent.fullHealth, Player.healthComponent.health);
    Assert.Equal(1, Player.GetComponent<SageLanding>().Count);
    var label = UnityEngine.Object.FindObjectsOfType<SageCountdown>().Single().transform.Find("Sage remaining seconds").GetComponent<TMPro.TextMeshProUGUI>();
    Assert.True(label.enabled);
    // The label shows whole seconds left: about 3 s into the 45 s form it reads 42.
    Assert.Equal("42", label.text);
    Player.healthComponent.Suicide();                      // death ends the form at once
    Do("wait 0.1");
    Assert.False(Player.HasBuff(Plugin.SageBuff));
    Assert.Equal("Jiraiya_primary,Jiraiya_oil,Jiraiya_leap,Jiraiya_hair", Skills());
  }

  [Fact]
  public void FrogKataIsTheSagePrimary() {
    BecomeSage();
    // A second beetle 3 m ahead, in reach of the first strike. The check expects its 80 health
    // less one 320% hit.
    var near = Game.Spawn("BeetleMaster", 0f, 3f).GetBody();
    Do("press primary", "wait 0.4");
    Assert.Equal(80f - 3.2f * Player.damage, near.healthComponent.health, 0);
  }

  [Fact]
  public void GoemonBurnsAnEnemyAhead() {
    BecomeSage();
    Do("press secondary", "wait 0.7");
    Assert.Equal("Goemon", Weapon);
    Assert.True(Enemy.healthComponent.health <= 80f - 1.8f * Player.damage + 1f, "first wave hit of 180%");
    Do("wait 2");
    // Two seconds on, the later waves have killed the beetle, and the secondary's only stock is
    // spent.
    Assert.False(Enemy.healthComponent.alive);
    Assert.Equal(0, Player.skillLocator.secondary.stock);
  }

  [Fact]
  public void FrogSongRootsEnemiesSlowsBossesAndReaches35m() {
    BecomeSage();
    var boss = Game.Spawn("BeetleMaster", 5f, 5f); boss.isBoss = true;
    // This beetle stands 40 m ahead, past the song's 35 m reach, so it ends with full health and
    // no Song buff.
    var far = Game.Spawn("BeetleMaster", 0f, 40f).GetBody();
    Do("press special", "wait 1");
    Assert.True(Enemy.HasBuff(Plugin.SongBuff) && Enemy.HasBuff(RoR2Content.Buffs.Nullified));
    // A non-boss is nullified, held in StunState and takes one 200% hit.
    Assert.Equal("StunState", EntityStateMachine.FindByCustomName(Enemy.gameObject, "Body").state.GetType().Name);
    Assert.Equal(80f - 2f * Player.damage, Enemy.healthComponent.health, 0);
    var b = boss.GetBody();
    Assert.True(b.HasBuff(Plugin.SongBuff) && !b.HasBuff(RoR2Content.Buffs.Nullified));
    // The boss keeps its normal state but moves at a fifth of its base speed.
    Assert.Equal("GenericCharacterMain", EntityStateMachine.FindByCustomName(b.gameObject, "Body").state.GetType().Name);
    Assert.Equal(b.baseMoveSpeed * .2f, b.moveSpeed, 2);
    Assert.False(far.HasBuff(Plugin.SongBuff));
    Assert.Equal(80f, far.healthComponent.health);
  }

  [Fact]
  public void WithNeedleJizoChosenTheSpecialStaysInSage() {
    var loadout = Player.master.loadout.bodyLoadoutManager; var index = Player.bodyIndex;
    loadout.SetSkillVariant(index, 3, 1);                  // special row: Needle Jizo
    try {
      // A new stage builds the body from the changed loadout. ReadySage then readies the Sage slot
      // on that body before BecomeSage presses it.
      Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("golemplains")); Game.Step(1); ReadySage();
      Assert.Equal("Jiraiya_primary,Jiraiya_oil,Jiraiya_leap,Jiraiya_needle", Skills());
      BecomeSage();
      // Sage swaps primary and secondary but leaves Needle Jizo on special, where the default
      // special would become Jiraiya_song.
      Assert.Equal("Jiraiya_kata,Jiraiya_goemon,Jiraiya_leap,Jiraiya_needle", Skills());
    } finally { loadout.SetSkillVariant(index, 3, 0); }
  }
}
