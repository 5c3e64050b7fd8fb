/*
 * Plays Jiraiya's special skill through scripted inputs and checks the resulting weapon and body
 * state names, damage, stuns, buffs and enemy positions. Each test drives the game with timed Do
 * commands, then reads the player's Weapon and Body state machines. The command loadout special 1
 * switches to the needle variant, and Dispose sets it back to 0 so later tests start on the mane.
 * The error count captured at construction is compared at the end of several tests to show the
 * skill added no player-loop errors.
 */
using System;
using System.Linq;
using JiraiyaMod;
using RoR2;
using UnityEngine;
using Xunit;
using Example;

public class SpecialTests : GameTest {
  // Back to the mane.
  public override void Dispose() { Do("loadout special 0"); base.Dispose(); }
  /// <summary>
  /// Taken when each test instance is constructed, so the final comparison counts only errors
  /// raised during that test.
  /// </summary>
  readonly int errors = PlayerLoop.Errors.Count;
  static CharacterBody Foe(string master, float x, float z) => Game.Spawn(master, x, z).GetBody();
  /// <summary>
  /// Read fresh on every access, so each assertion sees the state current at that moment.
  /// </summary>
  static string Weapon => EntityStateMachine.FindByCustomName(Player.gameObject, "Weapon").state.GetType().Name;
  static string BodyState => EntityStateMachine.FindByCustomName(Player.gameObject, "Body").state.GetType().Name;
  // A 40-damage hit from an enemy; returns the health Jiraiya lost.
  float Hurt() { float h = Player.healthComponent.health; Player.healthComponent.TakeDamage(new DamageInfo { attacker = Enemy.gameObject, damage = 40f, position = Player.corePosition }); return h - Player.healthComponent.health; }

  [Fact]
  public void WildLionsManeHitsStunsAndDragsTheEnemyIn() {
    // This beetle is spawned only to be killed and removed mid-cast, so the skill must cope with a
    // target that vanishes.
    var gone = Foe("BeetleMaster", 0f, 5f);
    Do("press special", "wait 0.1");
    gone.healthComponent.Suicide(); UnityEngine.Object.Destroy(gone.gameObject);   // killed and gone before the 0.28 s grab
    Do("wait 0.2");
    Assert.Equal("Hair", Weapon);
    // The main Enemy must have lost at least 35 of its 80 health yet still be alive.
    Assert.InRange(Enemy.healthComponent.health, 1f, 80f - 35f);
    Assert.Equal("StunState", EntityStateMachine.FindByCustomName(Enemy.gameObject, "Body").state.GetType().Name);
    Do("wait 1");
    Assert.InRange(Enemy.footPosition.z, 3f, 7f);
    Assert.Equal("Idle", Weapon);
    Assert.Equal(errors, PlayerLoop.Errors.Count);
  }

  [Fact]
  public void ManeTakesOnlyTheTenNearestAndNeverDragsABoss() {
    var boss = Game.Spawn("TitanMaster", 0f, 8f); boss.isBoss = true;
    // The beetles alternate between x = -6 and x = 6 along z = 10 to 17. With the main Enemy and
    // the boss at z = 8, they make ten targets nearer than the beetle at z = 24.
    var near = Enumerable.Range(0, 8).Select(i => Foe("BeetleMaster", i % 2 == 0 ? -6f : 6f, 10f + i)).ToList();
    var eleventh = Foe("BeetleMaster", 0f, 24f);
    Vector3 bossAt = boss.GetBody().footPosition;
    Do("press special", "wait 1.2");
    Assert.True(boss.GetBody().healthComponent.health < 2100f);
    // The boss is damaged but must move less than 0.1 m.
    Assert.True((boss.GetBody().footPosition - bossAt).magnitude < .1f);
    Assert.All(near.Append(Enemy), b => Assert.True(b.healthComponent.health < 80f));
    Assert.Equal(80f, eleventh.healthComponent.health);
    // Compared to one decimal place.
    Assert.Equal(24f, eleventh.footPosition.z, 1);
  }

  [Fact]
  public void NeedleJizoPinsShieldsStrikesAndErupts() {
    Do("loadout special 1");
    Enemy = Foe("BeetleMaster", 0f, 4f); var far = Foe("TitanMaster", 0f, 12f);
    // Baseline damage from one hit with no skill active; later hits are compared as fractions of
    // it.
    float full = Hurt();
    Do("press special", "move 0 1", "wait 0.6");
    Assert.Equal(("NeedleJizo", "NeedleRoot"), (Weapon, BodyState));
    Assert.Contains("JiraiyaNeedleJizo", Seen.ToString());
    // Forward movement is held, yet the rooted player stays at z = 0.
    Assert.Equal(0f, Player.footPosition.z, 2);
    // While the shelter is up, a hit costs 20% of the baseline, so 8 if the baseline is 40.
    Assert.Equal(full * .2f, Hurt(), 2);
    Player.GetComponent<SageController>().Begin();
    // Starting sage mode lowers that to 15%.
    Assert.Equal(full * .15f, Hurt(), 2);
    Assert.True(Enemy.healthComponent.health <= 80f - 17f);
    // The titan at z = 12 is still untouched until the eruption.
    Assert.Equal(2100f, far.healthComponent.health);
    Do("move 0 0", "wait 2.8");
    Assert.Equal("NeedleEruption", Weapon);
    Assert.InRange(far.healthComponent.health, 1f, 2100f - 89f);
    Assert.False(Player.HasBuff(NeedleSkill.ShelterBuff));
    Assert.Equal(full, Hurt(), 2);
    Do("wait 0.6");
    Assert.Equal("Idle", Weapon);
    Assert.Equal(errors, PlayerLoop.Errors.Count);
  }

  [Fact]
  public void NeedleHellHitsWhereItIsAimedUntilSprintCancelsIt() {
    Do("loadout special 1");
    Enemy = Foe("BeetleMaster", 0f, 20f); var behind = Foe("BeetleMaster", 0f, -20f);
    Do("press special", "wait 0.5");
    Assert.Equal("NeedleJizo", Weapon);
    // A second press during NeedleJizo turns it into NeedleHell.
    Do("press special", "wait 0.6");
    Assert.Equal(("NeedleHell", "NeedleRoot"), (Weapon, BodyState));
    Assert.False(Player.HasBuff(NeedleSkill.ShelterBuff));
    Assert.True(Enemy.healthComponent.health < 80f);
    Assert.True(Enemy.HasBuff(RoR2Content.Buffs.Slow50));
    // The beetle at z = -20, behind the aim, stays untouched.
    Assert.Equal(80f, behind.healthComponent.health);
    Do("press sprint", "wait 0.1");
    Assert.NotEqual("NeedleHell", Weapon);
    Assert.NotEqual("NeedleRoot", BodyState);
    float left = Enemy.healthComponent.health; Do("wait 0.4");
    // After the sprint cancel, the enemy's health must not drop further over 0.4 s.
    Assert.True(Enemy.healthComponent.health >= left);
    Assert.Equal(errors, PlayerLoop.Errors.Count);
  }

  [Fact]
  public void InSageModeThePressIsKebariSenbonPiercingWithNoCocoon() {
    Do("loadout special 1");
    var wall = Foe("TitanMaster", 0f, 12f); var second = Foe("BeetleMaster", 0f, 25f);
    // Sage mode begins before the press, so the press goes straight to NeedleHell.
    Player.GetComponent<SageController>().Begin();
    Do("press special");
    Assert.Equal("NeedleHell", Weapon);
    Do("wait 1");
    Assert.False(Player.HasBuff(NeedleSkill.ShelterBuff));
    // Both the titan at z = 12 and the beetle behind it at z = 25 are hit.
    Assert.True(wall.healthComponent.health < 2100f && second.healthComponent.health < 80f);
    Do("wait 2.3");
    Assert.Equal("NeedleHell", Weapon);
    Do("wait 0.4");
    Assert.Equal("Idle", Weapon);
    Assert.Contains("sound Play_Jiraiya20_Eruption", Seen.ToString());
    Assert.Equal(errors, PlayerLoop.Errors.Count);
  }
}
