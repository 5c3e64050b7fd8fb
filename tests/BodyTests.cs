// Jiraiya's body: double jump, wall run, move speed under the mod's buffs, death and respawn.
using System;
using System.Linq;
using ExtraSkillSlots;
using JiraiyaMod;
using RoR2;
using UnityEngine;
using Xunit;

public class BodyTests : GameTest {
  static GenericSkill Sage => Player.GetComponent<ExtraSkillLocator>().extraSecond;
  static WallRun Wall => Player.GetComponent<WallRun>();
  static float Y => Player.footPosition.y;
  string Status() { Seen.GetStringBuilder().Clear(); Do("status"); return Seen.ToString(); }

  [Fact]
  public void TwoJumpsInTheAirAndNoThird() {
    Assert.IsType<JiraiyaMain>(EntityStateMachine.FindByCustomName(Player.gameObject, "Body").state);
    Do("jump", "wait 0.3");
    float first = Y;
    Assert.True(first > 2f, "first jump: " + first);
    Do("jump", "wait 0.3");
    Assert.True(Y > first + 2f, "second jump: " + Y);
    Assert.Equal(2, Player.characterMotor.jumpCount);
    Do("wait 0.3", "jump");                                    // falling now; a third jump does nothing
    Assert.True(Player.characterMotor.velocity.y < 0f);
    Do("wait 2");
    Assert.True(Player.characterMotor.isGrounded && Y < .05f);
    Do("jump", "wait 0.3");                                   // landing gives the jumps back
    Assert.True(Y > 2f);
  }

  [Fact]
  public void HoldingJumpIntoAWallClimbsStandsTravelsAndReleasingDropsOff() {
    Do("cube 0 10 2 20 20 1", "hold jump", "move 0 1", "wait 1");    // near face 1.5 m ahead
    Assert.True(Wall.Running && Wall.ViewRunning);
    Assert.True(Y > 5f, "climbed to " + Y);
    Assert.InRange(Wall.Normal.z, -1.01f, -.99f);
    Do("move 0 0", "wait 0.2");
    var at = Player.footPosition;
    Do("wait 1.3");
    Assert.True(Wall.Standing && Wall.ViewStanding);
    Assert.True(Vector3.Distance(at, Player.footPosition) < .25f, "drift " + Vector3.Distance(at, Player.footPosition));
    Do("move 1 0", "wait 0.7");
    Assert.True(Wall.Running && Wall.TravelDirection.x > .7f);
    Assert.True(Player.footPosition.x > at.x + 3f);
    Do("move 0 0", "release jump", "wait 0.3");
    Assert.False(Wall.Running || Wall.ViewRunning);
    Do("jump");                                               // the wall gave the air jumps back
    Assert.Equal(1, Player.characterMotor.jumpCount);
    Do("wait 3");
    Assert.True(Player.characterMotor.isGrounded && Y < .05f);
  }

  [Fact]
  public void NoWallIsTakenWithoutJumpHeldMovingIntoItOrOutOfTheMainState() {
    Do("cube 0 10 2 20 20 1", "move 0 1", "wait 0.5");       // walking into it: blocked, no wall run
    Assert.False(Wall.Running);
    Assert.True(Player.characterMotor.isGrounded && Player.footPosition.z < 1.5f);
    Do("move 0 0", "hold jump", "wait 0.5");                  // jump held, no move input: a plain jump
    Assert.False(Wall.Running);
    Do("wait 1", "move 0 1", "wait 0.5");
    Assert.True(Wall.Running);
    Player.GetComponent<SetStateOnHurt>().SetStun(1f);        // a stun drops the body
    Do("wait 0.1");
    Assert.False(Wall.Running);
  }

  [Fact]
  public void TheLeapLetsGoUpwardAndNoWallIsTakenUntilJumpComesUp() {
    Do("cube 0 10 2 20 20 1", "hold jump", "move 0 1", "wait 0.5");
    Assert.True(Wall.Running);
    Do("press utility", "wait 0.2");                         // the leap launches at .135 s
    Assert.False(Wall.Running);
    Assert.True(Player.characterMotor.velocity.y > 0f);
    Do("wait 0.5");                                           // still moving into the wall, Jump still held
    Assert.False(Wall.Running);
  }

  [Fact]
  public void StatusShowsMoveSpeedUnderSageOiledAndFrogSong() {
    Enemy.baseMaxHealth = 1e6f; Enemy.RecalculateStats(); Enemy.healthComponent.health = Enemy.maxHealth;
    Assert.Contains("moveSpeed 7.00", Status());
    Do("press secondary", "wait 2");                          // the oil volley coats the beetle: 80%
    Assert.True(Enemy.HasBuff(Plugin.OiledBuff));
    Assert.Contains("moveSpeed 4.80 buffs [JiraiyaOiled]", Status().Split('\n').Single(l => l.Contains("BeetleBody")));
    Do("press extra2", "wait 3");                             // Sage: +30%
    Assert.Contains("moveSpeed 9.10 grounded True buffs [JiraiyaSage]", Status());
    Do("press special", "wait 5");                            // Frog Song, once Nullified wore off: 6 / (1 + .25 + 4)
    Assert.True(Enemy.HasBuff(Plugin.SongBuff) && !Enemy.HasBuff(RoR2Content.Buffs.Nullified));
    Assert.Equal(6f / 5.25f, Enemy.moveSpeed, 3);
  }

  [Fact]
  public void DeathLeavesACorpseAndTheNextStageBringsHimBackWithSagesCooldownKept() {
    Do("press extra2", "wait 3");
    Assert.True(Player.HasBuff(Plugin.SageBuff));
    var old = Player; float cooldown = Sage.cooldownRemaining;
    Do("kill", "wait 0.5");
    Assert.False(old.healthComponent.alive);
    Assert.IsType<JiraiyaDeath>(EntityStateMachine.FindByCustomName(old.gameObject, "Body").state);
    var corpse = Assert.Single(UnityEngine.Object.FindObjectsOfType<Corpse>());
    Assert.Equal(15, corpse.Pieces.Length);
    Assert.False(old.HasBuff(Plugin.SageBuff) || old.GetComponent<SageController>().Active);
    Assert.DoesNotContain(CharacterBody.readOnlyInstancesList, b => b && b.name.StartsWith("JiraiyaGamakenGuardBody"));
    Do("wait 2");
    Assert.Null(Player);                                      // the body is gone; dead until a new stage
    Assert.True(corpse);
    Do("wait 10");                                            // the corpse lasts 12 s
    Assert.False(corpse);
    Do("stage", "wait 1");
    Assert.True(Player && Player != old && Player.healthComponent.alive);
    Assert.Contains("extra2: Jiraiya_sage stock 0/1 cooldown", Status());
    Assert.InRange(Sage.cooldownRemaining, cooldown - 14f, cooldown - 13f);
    Assert.False(Player.GetComponent<SageController>().Active);
  }

  // SandalContacts: with the bones animated, Walk lifts and sets down each foot and every
  // landing posts the body's FootstepHandler sound; standing still posts none.
  [Fact]
  public void RunningPostsFootstepsAndStandingStillNone() {
    int Steps() => AkSoundEngine.Posted.Count(p => p.eventName == "Play_player_footstep");
    int before = Steps();
    Do("move 0 1", "wait 2");
    Assert.InRange(Steps() - before, 3, 5);                // a 1 s Walk cycle: two steps a second
    Do("move 0 0", "wait 0.5");
    before = Steps();
    Do("wait 2");
    Assert.Equal(before, Steps());
  }
}
