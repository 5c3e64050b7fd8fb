using System.Collections.Generic;
using System.Linq;
using JiraiyaMod;
using RoR2;
using UnityEngine;
using Xunit;
using Example;

// Primary: the Toad Sage Taijutsu combo (palm, kick, hair strike) and the Rasengan finisher.
public class PrimaryTests : GameTest {
  List<string> sounds;
  bool sphereSeen;

  // Holds primary for `seconds` (or presses it once), noting each drop of the target's health, the
  // sounds posted and whether a Rasengan sphere was out; crits are off so each hit is its coefficient.
  List<float> Attack(CharacterBody target, float seconds, bool hold = true) {
    Player.baseCrit = 0f; Player.RecalculateStats();
    var drops = new List<float>(); int posted = AkSoundEngine.Posted.Count;
    float last = target.healthComponent.health;
    Do(hold ? "hold primary" : "press primary");
    for (int i = 0; i < seconds * 60; i++) {
      Game.Step(1); sphereSeen |= Object.FindObjectsOfType<RasenganDelivery>().Length > 0;
      float h = target.healthComponent.health; if (h < last - 1f) drops.Add(last - h); last = h;
    }
    Do("release primary", "wait 1");
    sounds = AkSoundEngine.Posted.Skip(posted).Select(p => p.eventName).ToList();
    return drops;
  }
  static float Armor(CharacterBody b) => 100f / (100f + b.armor);
  static string Weapon => Player.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon").state.GetType().Name;
  static CharacterBody Spawn(string master, float x, float z) { Do($"spawn {master} {x} {z}"); return CharacterBody.readOnlyInstancesList.Last(); }
  static void Hits(float[] coefficients, CharacterBody target, List<float> drops) =>
    Assert.Equal(coefficients.Select(c => c * Player.damage * Armor(target)), drops, (a, b) => Mathf.Abs(a - b) < .5f);

  [Fact]
  public void HeldPrimaryStrikesThreeTimesThenTheRasenganBlasts() {
    var titan = Spawn("TitanMaster", 0f, 3f);
    var drops = Attack(titan, 3.2f);
    Hits(new[] { 2.7f, 3.15f, 3.6f, 9f }, titan, drops);
    Assert.True(sphereSeen);
    Assert.Empty(Object.FindObjectsOfType<RasenganDelivery>());
    Assert.Equal(new[] { "Play_Jiraiya04_JP_Bark1_local", "Play_Jiraiya04_JP_Rasengan_local", "Play_mage_m2_impact" },
      sounds.Where(s => s.Contains("Bark1") || s.Contains("Rasengan") || s.Contains("mage")).Distinct().Take(3));
    Assert.Equal(Enemy.healthComponent.fullHealth, Enemy.healthComponent.health);   // the beetle 12 m off is out of reach
    Assert.Equal("Idle", Weapon);
    Attack(titan, 3.2f);
    Assert.DoesNotContain(sounds, s => s.Contains("Rasengan"));   // the line rests for 15 s once heard
  }

  [Fact]
  public void ANewRasenganReplacesTheOneStillOut() {
    RasenganDelivery Ball() { var b = new GameObject("ball").AddComponent<RasenganDelivery>(); b.Init(Player, Visual.Find(Player), 1f, false); return b; }
    var first = Ball(); var second = Ball(); Game.Step(1);
    Assert.False(first);
    Assert.True(second);
  }

  [Fact]
  public void FrogKataInSageModeHitsHarderAndItsGiantRasenganReachesFarther() {
    Player.GetComponent<SageController>().Begin(); Game.Step(2);
    Assert.Equal("Jiraiya_kata", Player.skillLocator.primary.skillDef.skillName);
    var titan = Spawn("TitanMaster", 0f, 3f);
    var drops = Attack(titan, 3.3f);
    Hits(new[] { 3.2f, 3.5f, 3.8f, 11f }, titan, drops);
    Assert.False(Enemy.healthComponent.alive);   // the radius-9 blast 5 m ahead reaches the beetle 12 m off
    Assert.Contains("Play_Jiraiya04_JP_SageBark1_local", sounds);
  }

  [Fact]
  public void StrikesReachFiveThenSevenMetresOnlyInFrontAndATapStrikesOnce() {
    var behind = Spawn("BeetleMaster", 0f, -3f);
    var merc = Spawn("MercMonsterMaster", 0f, 6.2f);
    var drops = Attack(merc, 3.2f);
    Assert.Equal(3.6f * Player.damage * Armor(merc), drops[0], .5f);   // stages 0-1 (5 m) miss, the hair strike (7 m) hits
    Assert.False(merc.healthComponent.alive);                          // the finisher's blast finishes it
    Assert.Equal(behind.healthComponent.fullHealth, behind.healthComponent.health, 1f);

    var titan = Spawn("TitanMaster", 0f, 3f);
    drops = Attack(titan, 2f, hold: false);
    Hits(new[] { 2.7f }, titan, drops);
    Assert.DoesNotContain("Play_mage_m2_impact", sounds);
    Assert.Equal("Idle", Weapon);
  }
}
