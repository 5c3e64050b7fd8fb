using System.Linq;
using JiraiyaMod;
using RoR2;
using UnityEngine;
using Xunit;
using Example;

// Secondary: Oil Bombs, Flame Bombs and the oil patches they leave (src/Cast.cs Volley, src/OilSystem.cs).
public class OilTests : GameTest {
  static OilActor[] Patches => OilSystem.Actors.Where(a => a && a.kind == OilSystem.Kind.Patch).ToArray();
  static float Life(OilActor a) => a.expires - SageController.Now;
  static string Secondary => Player.skillLocator.secondary.skillDef.skillName;
  float Health => Enemy.healthComponent.health;
  // Sturdier, as the mod's own QA makes its targets, so the beetle lives through both volleys.
  void Sturdy(CharacterBody b) { b.baseMaxHealth = 5000f; b.RecalculateStats(); b.healthComponent.health = b.maxHealth; }

  [Fact]
  public void OilThenFireCoatsThenIgnitesTheEnemyAndThePatchesBurnOut() {
    Sturdy(Enemy);
    float speed = Enemy.moveSpeed, hp = Health;
    Do("press secondary", "wait 1");
    Assert.True(Enemy.HasBuff(Plugin.OiledBuff));
    Assert.Equal(speed * .8f, Enemy.moveSpeed, 3);
    Assert.True(Health < hp - 20f);                  // two 120% blasts
    var oil = Assert.Single(Patches);                // the second shot merged into the first stain
    Assert.False(oil.burning);
    Assert.InRange(Life(oil), 22.5f, 24f);
    Assert.Equal("Jiraiya_fire", Secondary);
    Assert.Contains("sound Play_acid_lizard_m2_shoot", Seen.ToString());

    Do("wait 1.5"); hp = Health;
    Do("press secondary", "wait 0.6");
    Assert.False(Enemy.HasBuff(Plugin.OiledBuff));
    Assert.Equal(speed, Enemy.moveSpeed, 3);
    Assert.True(Health < hp - 100f);                 // 280% blasts, the 300% ignition and the stain lighting up
    Assert.True(oil.burning);
    Assert.InRange(Life(oil), 6f, 7f);
    Assert.Contains(Patches, p => p != oil && p.burning && p.radius == 3f);
    Assert.Equal("Jiraiya_oil", Secondary);
    Assert.Contains("sound Play_Jiraiya04_SFX_Fire", Seen.ToString());

    // Out of the fire, the Burn DoT still eats through the beetle's regeneration.
    TeleportHelper.TeleportBody(Enemy, Player.footPosition + new Vector3(60f, 0f, 0f));
    Do("wait 0.2"); hp = Health;
    Do("wait 1");
    Assert.True(Health < hp - 3f);

    Do("wait 6.5");
    Assert.Empty(Patches);
  }

  [Fact]
  public void LeavingTheVolleyBeforeTheFirstShotRefundsAndKeepsOil() {
    Do("press secondary");
    Assert.Equal(0, Player.skillLocator.secondary.stock);
    Player.GetComponent<SetStateOnHurt>().SetStun(1f);
    Do("wait 1");
    Assert.Equal(1, Player.skillLocator.secondary.stock);
    Assert.Equal("Jiraiya_oil", Secondary);
    Assert.Empty(OilSystem.Actors);
  }

  [Fact]
  public void OilMergesIntoAnUnlitStainAndEachOwnerKeepsAtMost48Patches() {
    var home = Player.footPosition + new Vector3(40f, 0f, 0f);
    var first = OilSystem.Patch(Player, home, 5f, false);
    Assert.Same(first, OilSystem.Patch(Player, home + new Vector3(2f, 0f, 0f), 5f, false, 10f));
    Assert.InRange(Life(first), 23.9f, 24f);         // a merge never shortens the stain's life
    Assert.NotSame(first, OilSystem.Patch(Player, home + new Vector3(2.6f, 0f, 0f), 5f, false));
    var lit = OilSystem.Patch(Player, home + new Vector3(0f, 0f, 30f), 5f, true);
    Assert.NotSame(lit, OilSystem.Patch(Player, home + new Vector3(0f, 0f, 30f), 5f, false));
    Assert.Null(OilSystem.Patch(Player, home + new Vector3(0f, -200f, 0f), 5f, false));   // nothing under it
    Assert.Equal(4, Patches.Length);

    // Another owner's patches are not trimmed for this one's.
    var theirs = OilSystem.Patch(Enemy, home + new Vector3(-30f, 0f, 0f), 5f, false);
    for (int i = 0; i < 46; i++) OilSystem.Patch(Player, home + new Vector3(i % 10 * 11f, 0f, 60f + i / 10 * 11f), 5f, false);
    Game.Step(1);
    Assert.Equal(48, Patches.Count(p => p.owner == Player));
    Assert.False(first);                             // the two oldest went
    Assert.True(lit);
    Assert.True(theirs);
  }

  [Fact]
  public void FireSpreadsAlongConnectedPatchesTwelveAStepButNotThroughAWallOrOffALedge() {
    var home = Player.footPosition + new Vector3(40f, 0f, 0f);
    var row = Enumerable.Range(0, 20).Select(i => OilSystem.Patch(Player, home + new Vector3(0f, 0f, i * 10f), 5f, false)).ToArray();
    var wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal;
    wall.transform.position = home + new Vector3(0f, 2f, 195f); wall.transform.localScale = new Vector3(40f, 4f, 1f);
    var beyond = OilSystem.Patch(Player, home + new Vector3(0f, 0f, 200f), 5f, false);
    var block = GameObject.CreatePrimitive(PrimitiveType.Cube); block.layer = LayerIndex.world.intVal;
    block.transform.position = home + new Vector3(10f, .75f, 180f); block.transform.localScale = new Vector3(2f, 1.5f, 2f);
    var ledge = OilSystem.Patch(Player, home + new Vector3(10f, 0f, 180f), 5f, false);
    Assert.InRange(ledge.transform.position.y - home.y, 1.5f, 1.6f);   // on the block

    Game.Step(1);                                    // ignition has advanced this step: what Ignite queues lights next step
    OilSystem.Ignite(Player, row[0].transform.position, 1f);
    Game.Step(1);
    Assert.Equal(12, Patches.Count(p => p.burning));
    Assert.All(row.Take(12), p => Assert.True(p.burning));
    Game.Step(3);
    Assert.All(row, p => Assert.True(p.burning));
    Assert.False(beyond.burning);
    Assert.False(ledge.burning);
  }

  [Fact]
  public void OverlappingBurningPatchesBurnATargetOnlyOnceEachFifthOfASecond() {
    Sturdy(Enemy);
    float Burn(int patches) {
      foreach (var p in Patches) UnityEngine.Networking.NetworkServer.Destroy(p.gameObject);
      Do("wait 0.5");
      for (int i = 0; i < patches; i++) OilSystem.Patch(Player, Enemy.footPosition + new Vector3(i, 0f, 0f), 5f, true);
      Do("wait 0.1"); float before = Health;
      Do("wait 1");
      return before - Health;
    }
    float one = Burn(1), three = Burn(3);
    Assert.True(one > 20f);                          // 60% of 12 damage four times a second
    Assert.InRange(three, one * .6f, one * 1.5f);    // (a crit may double one tick)
  }
}
