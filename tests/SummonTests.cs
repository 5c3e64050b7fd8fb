using System.Linq;
using ExtraSkillSlots;
using JiraiyaMod;
using RoR2;
using UnityEngine;
using Xunit;
using Example;

// Utility: the Gamakichi leap; extra skill 1: the Gamabunta summon (src/Cast.cs GamakichiLeap and
// GamabuntaCast, src/SkillSetup.cs SummonOwner, src/SummonActor.cs).
public class SummonTests : GameTest {
  static SummonActor[] Summons(byte kind) => Object.FindObjectsOfType<SummonActor>().Where(s => s.kind == kind).ToArray();
  static GenericSkill Bunta => Player.GetComponent<ExtraSkillLocator>().extraFirst;
  float Health => Enemy.healthComponent.health;
  void Sturdy(CharacterBody b) { b.baseMaxHealth = 5000f; b.RecalculateStats(); b.healthComponent.health = b.maxHealth; }

  [Fact]
  public void LeapLaunchesJiraiyaAndGamakichiHopsOntoTheBeetleThenLeaves() {
    Sturdy(Enemy); float hp = Health;
    Do("press utility", "wait 0.4");
    Assert.True(Player.footPosition.y > 4f && Player.footPosition.z > 1.5f, Player.footPosition.ToString());
    var kichi = Assert.Single(Summons(2));
    Do("wait 1.5");
    Assert.True(kichi.fallComplete);
    Assert.True(Health <= hp - 3f * Player.damage + .5f);   // hops: 300% blasts
    Assert.True((kichi.transform.position - Enemy.footPosition).magnitude < 3f);
    Do("wait 6.1");
    Assert.True(Health < hp - 6f * Player.damage);           // more hops
    Assert.Empty(Summons(2));                                // gone after 7.85 s
    Assert.Contains("sound Play_Jiraiya07_KichiOut", Seen.ToString());
  }

  [Fact]
  public void GamakichiIsTetheredToHisLandingAndARecastReplacesHim() {
    Enemy.transform.position = new Vector3(0f, 0f, 16.5f);  // just beyond 15 m of where he lands
    Do("press utility", "wait 3");
    var first = Assert.Single(Summons(2));
    Assert.Equal(Enemy.maxHealth, Health);
    Assert.Equal(first.origin, first.transform.position);    // landed and stayed
    Player.skillLocator.utility.stock = 1;                   // a second charge, as an item gives
    Do("press utility", "wait 0.3");
    Assert.False(first);
    Assert.NotSame(first, Assert.Single(Summons(2)));
  }

  [Fact]
  public void GamabuntaLandsOilsAndSlashesOneAtATime() {
    Sturdy(Enemy); float hp = Health;
    Do("press extra1", "wait 1");
    var bunta = Assert.Single(Summons(1));
    Assert.Equal(0, Bunta.stock);
    Assert.True(bunta.HasLanded);
    Assert.Equal(hp - 9f * Player.damage, Health, 0);        // the 900% landing blast
    Assert.Contains("sound Play_Jiraiya06_Landing", Seen.ToString());
    // The landing's fissures: bands of 10 rings start 2.5-4.5 m out; a fork starts on a ring of its band.
    var v = Object.FindObjectOfType<Cracks>().GetComponent<MeshFilter>().sharedMesh.vertices;
    var rings = Enumerable.Range(0, v.Length / 2).Select(i => (v[2 * i] + v[2 * i + 1]) / 2f).ToArray();
    for (int k = 0; k < rings.Length; k += 10)
      Assert.True(Vector3.ProjectOnPlane(rings[k] - bunta.origin, Vector3.up).magnitude < 4.5f * bunta.scale + .1f || rings.Take(k).Any(r => (r - rings[k]).magnitude < .05f), "band at ring " + k);
    Do("wait 1");
    Assert.True(Enemy.HasBuff(Plugin.OiledBuff));
    Assert.Contains(OilSystem.Actors, a => a && a.owner == Player && a.kind == OilSystem.Kind.Patch && a.radius == 8f);
    Do("wait 5.9"); hp = Health;
    Assert.False(bunta.HasSlashed);
    Do("wait 0.6");
    Assert.True(bunta.HasSlashed);
    Assert.True(Health < hp - 18f * Player.damage + 2f);    // the 1800% slash
    Bunta.stock = 1;                                         // a second stock, as an item gives
    Do("press extra1", "wait 0.5");
    Assert.False(bunta);
    Assert.Single(Summons(1));
    Assert.Single(Seen.ToString().Split('\n'), l => l.Trim() == "sound Play_Jiraiya04_SFX_Departure");   // the first one left
  }

  [Fact]
  public void UnderALowCeilingTheSummonIsRefusedAndTheStockStays() {
    Do("cube 0 14 0 60 20 60", "press extra1", "wait 1");
    Assert.Empty(Summons(1));
    Assert.Equal(1, Bunta.stock);
    Assert.DoesNotContain("sound Play_Jiraiya07_BuntaIn", Seen.ToString());
  }
}
