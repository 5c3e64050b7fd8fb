/*
 * A coroutine playtest that drives the shared actor through scripted scenarios and reports each
 * expectation through Check. It enlarges the test platform and stops fixture input, then covers
 * oil projectile range with and without a barrier, a 48-patch ignition chain, wall blocking
 * between patches, voice gating and the Rasengan clock, independent sound effects, footsteps and
 * utility summons over two passes (the second in Sage form), and Bunta summons on flat and sloped
 * ground. Sections clean up with ClearOil or Destroy and usually wait a physics step before the
 * next one starts.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using ExtraSkillSlots;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JiraiyaMod
{
	public static partial class Playtest
	{
		/// <summary>
		/// home is the anchor every scenario offsets from, and Place returns the actor to it
		/// between sections.
		/// </summary>
		private static IEnumerator Pass04Fixture(Vector3 home)
		{
			Application.targetFrameRate = 60;
			// SyncTransforms applies the new 450 by 450 scale to the collider now rather than at
			// the next simulation step, so later raycasts and placement see it.
			GameObject.Find("Jiraiya isolated QA platform").transform.localScale = new Vector3(450f, 1f, 450f);
			Physics.SyncTransforms();
			var aim = actor.GetComponent<FixtureAim>();
			// Clearing Move and Sprint stops fixture-driven motion so Place leaves the actor
			// standing still at home.
			aim.Move = Vector3.zero;
			aim.Sprint = false;
			Place(home);
			yield return new WaitForSeconds(0.3f);
			// 08 projectiles.
			var rangeTests = new[] { false, true };
			foreach (bool fire in rangeTests)
			{
				var barrier = GameObject.CreatePrimitive(PrimitiveType.Cube);
				barrier.layer = LayerIndex.world.intVal;
				// The barrier is 0.5 thick at x+160, so its near face sits at 159.75, inside the
				// 155 to 161 window the first check expects.
				barrier.transform.position = home + new Vector3(160f, 8f, 0f);
				barrier.transform.localScale = new Vector3(0.5f, 15f, 10f);
				Physics.SyncTransforms();
				var origin = home + Vector3.up * 8f;
				OilSystem.Projectile(actor, new Ray(origin, Vector3.right), fire);
				// Last picks the newest actor with that label, so a leftover from an earlier shot
				// is not the one tracked.
				var far = OilSystem.Actors.Last(x => x.Label == "Far_" + fire);
				float furthest = 0f;
				// Runs at most 260 fixed steps and ends early once far is destroyed, because a
				// destroyed Unity object tests as false; furthest keeps the largest x distance
				// seen.
				for (var t = 0; t < 260 && far; t++)
				{
					furthest = Mathf.Max(furthest, far.transform.position.x - origin.x);
					yield return new WaitForFixedUpdate();
				}
				Check("Range160_" + fire, furthest > 155 && furthest < 161, "furthest=" + furthest);
				Object.Destroy(barrier);
				ClearOil();
				yield return new WaitForFixedUpdate();
				// The second shot flies with no barrier; the check expects the projectile to be
				// gone and its peak distance in (178, 181].
				OilSystem.Projectile(actor, new Ray(origin, Vector3.right), fire);
				far = OilSystem.Actors.Last(x => x.Label == "Far_" + fire);
				furthest = 0f;
				for (var t = 0; t < 260 && far; t++)
				{
					furthest = Mathf.Max(furthest, far.transform.position.x - origin.x);
					yield return new WaitForFixedUpdate();
				}
				Check("Range180Cap_" + fire, !far && furthest > 178f && furthest <= 181, "furthest=" + furthest);
				ClearOil();
				yield return new WaitForFixedUpdate();
			}
			// 09 48-actor chain ignition.
			var chain = new System.Collections.Generic.List<OilActor>();
			// Builds an 8 by 6 grid 3 units apart: i=9 gives offset x -67, z 33, and i=47 gives x
			// -49, z 45.
			for (var i = 0; i < 48; i++) chain.Add(OilSystem.Patch(actor, home + new Vector3(-70 + i % 8 * 3, 0f, 30 + i / 8 * 3), 1f, false, -1f, DamageSource.Secondary));
			Check("Chain48_Created", chain.Count(x => x) == 48);
			// Only the first patch is ignited with a 0.1 radius, so the other 47 must catch by
			// spreading within 0.35 seconds.
			OilSystem.Ignite(actor, chain[0].transform.position, 0.1f, 6, DamageSource.Secondary);
			yield return new WaitForSeconds(0.35f);
			Check("Chain48_AllIgnited", chain.All(x => x && x.burning), "burning=" + chain.Count(x => x && x.burning));
			// The late patch sits 3 units past the last one, the same grid spacing, to check that
			// a patch created after ignition still catches.
			var late = OilSystem.Patch(actor, chain.Last().transform.position + Vector3.right * 3f, 1f, false, -1f, DamageSource.Secondary);
			yield return new WaitForSeconds(0.15f);
			Check("LateAdjacent_Ignited", late && late.burning);
			yield return Review("FireField48", 1.5f, home + new Vector3(-59f, 2f, 37f), new Vector3(20f, 10f, -24f));
			ClearOil();
			yield return new WaitForFixedUpdate();
			// 11 wall-bound unique ignition
			var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
			wall.layer = LayerIndex.world.intVal;
			// The 0.4-thick wall at x+35 separates the patches at x+33 and x+37; the check expects
			// the one created with true to burn and the one across the wall not to.
			wall.transform.position = home + new Vector3(35f, 3f, 30f);
			wall.transform.localScale = new Vector3(0.4f, 6f, 12f);
			Physics.SyncTransforms();
			var onWall = OilSystem.Patch(actor, home + new Vector3(33f, 0f, 30f), 1f, true, -1f, DamageSource.Secondary);
			var away = OilSystem.Patch(actor, home + new Vector3(37f, 0f, 30f), 1f, false, -1f, DamageSource.Secondary);
			yield return new WaitForSeconds(0.3f);
			Check("Oil_WallBlocks", onWall && away && onWall.burning && !away.burning);
			Object.Destroy(wall);
			ClearOil();
			yield return new WaitForFixedUpdate();
			// Rasengan clock coalescing and independent SFX.
			var gate = actor.GetComponent<Voice>() ?? actor.gameObject.AddComponent<Voice>();
			gate.ResetGate();
			Voice.Play(actor, "Sage");
			yield return new WaitForSeconds(0.1f);
			// Rasengan right after Sage is expected to be suppressed and to leave ReadyAt at 0, so
			// a suppressed line starts no clock.
			Voice.Play(actor, "Rasengan");
			var speech = actor.master.GetComponent<RasenganSpeechGate>();
			Check("Rasengan_Suppressed_NoClock", speech && speech.ReadyAt == 0f);
			// Resetting lets Rasengan play; after 0.15 seconds its deadline must lie between 14.5
			// and 15 seconds ahead.
			gate.ResetGate();
			Voice.Play(actor, "Rasengan");
			yield return new WaitForSeconds(0.15f);
			var firstDeadline = speech.ReadyAt;
			var firstId = gate.PlayingId;
			Check("Rasengan_Actual15sClock", Voice.Playing(firstId) && firstDeadline - Time.time > 14.5f && firstDeadline - Time.time <= 15f);
			// A repeat while the first is playing must keep both the playing id and the deadline
			// unchanged.
			Voice.Play(actor, "Rasengan");
			yield return new WaitForSeconds(0.1f);
			Check("Rasengan_NoTruncate_NoExtend", gate.PlayingId == firstId && speech.ReadyAt == firstDeadline);
			Voice.Play(actor, "Sage");
			yield return new WaitForSeconds(0.1f);
			Check("Rasengan_HigherPriorityAllowed", gate.LastEvent.Contains("Sage") && Voice.Playing(gate.PlayingId));
			var tones = new[] { "Cast", "Fire", "Smoke", "Departure" };
			for (var t = 0; t < tones.Length; t++)
			{
				var tone = tones[t];
				// Each tone id is checked 0.05 seconds after it starts, while the voice may still
				// be playing, then 0.5 seconds pass before the next tone.
				var expectedId = Sfx04.Play(tone, actor.corePosition, 0.8f);
				yield return new WaitForSeconds(0.05f);
				Check("IndependentSFX_" + tone, Voice.Playing(expectedId), "id=" + expectedId);
				yield return new WaitForSeconds(0.5f);
			}
			for (var pass = 0; pass < 2; pass++)
			{
				if (pass == 1)
				{
					// Pass 1 sets extraSecond stock to 1 before Begin, and the check expects the
					// Rasengan deadline to survive the form change.
					actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.stock = 1;
					actor.GetComponent<SageController>().Begin();
					yield return new WaitForSeconds(0.3f);
					Voice.Play(actor, "Rasengan");
					Check("Rasengan_FormSwitchPreservesClock", speech.ReadyAt == firstDeadline);
				}
				var sandal = actor.GetComponent<SandalContacts>();
				var contactsAtMove = sandal.Contacts;
				aim.Move = Vector3.forward;
				aim.Sprint = true;
				yield return new WaitForSeconds(2f);
				aim.Move = Vector3.zero;
				aim.Sprint = false;
				// Contacts is compared against the count taken before two seconds of sprinting,
				// and the delta must fall between 3 and 14.
				Check("Footsteps_Run_" + pass, (sandal.Contacts - contactsAtMove) >= 3 && (sandal.Contacts - contactsAtMove) <= 14, "count=" + (sandal.Contacts - contactsAtMove));
				// The 0.2 second pause lets trailing steps finish before the idle baseline is
				// taken.
				yield return new WaitForSeconds(0.2f);
				contactsAtMove = sandal.Contacts;
				yield return new WaitForSeconds(0.5f);
				Check("Footsteps_IdleSilent_" + pass, sandal.Contacts == contactsAtMove);
				// Grounded and airborne summon presentation at h=0/25.
				Place(home);
				var heights = new[] { 0f, 25f };
				for (int i = 0; i < heights.Length; i++)
				{
					var h = heights[i];
					// The actor is set 1 unit above home plus h; at 25 ForceUnground keeps it
					// airborne, at 0 the 0.2 second wait lets it settle grounded.
					actor.characterMotor.Motor.SetPosition(home + Vector3.up * (h + 1f));
					actor.characterMotor.velocity = Vector3.zero;
					if (h > 0f)
					{
						actor.characterMotor.Motor.ForceUnground(0.1f);
					}
					else
					{
						yield return new WaitForSeconds(0.2f);
					}
					var feet = actor.footPosition;
					var existing = actor.GetComponent<SummonOwner>().kichi;
					actor.skillLocator.utility.stock = 1;
					var dispatched = actor.skillLocator.utility.ExecuteIfReady();
					// Waits up to 20 fixed steps for kichi to differ from the reference saved
					// before the cast.
					for (var t = 0; t < 20 && actor.GetComponent<SummonOwner>().kichi == existing; t++)
						yield return new WaitForFixedUpdate();
					var kichi = actor.GetComponent<SummonOwner>().kichi;
					Log("KICHI_DISPATCH success=" + dispatched + " time=" + SageController.Now);
					// The summon must appear within 1.1 units vertically of the feet position
					// recorded before the cast.
					Check("Kichi_Appear_" + pass + "_" + h, kichi && Mathf.Abs(kichi.transform.position.y - feet.y) < 1.1f, "feet=" + feet + " summon=" + (kichi ? kichi.transform.position.ToString() : "null"));
					if (kichi)
					{
						Log("KICHI_START time=" + kichi.started + " appearance=" + kichi.appearScale);
						yield return Review("Kichi" + pass + "H" + h, 3.3f, feet, new Vector3(4f, 2f, 5f), kichi.transform);
						Check("Kichi_Descends_" + pass + "_" + h, kichi && kichi.fallComplete);
						yield return new WaitForSeconds(4.8f);
						Check("Kichi_Expires_" + pass + "_" + h, !kichi);
					}
					Place(home);
					yield return new WaitForSeconds(0.3f);
				}
				if (pass == 1)
				{
					actor.GetComponent<SageController>().End();
				}
			}
			gate.ResetGate();
			Voice.Play(actor, "Rasengan");
			yield return new WaitForSeconds(0.15f);
			// Expects a fresh clock whose deadline lands more than 14 seconds past the first one.
			Check("Rasengan_After15sPlays", Voice.Playing(gate.PlayingId) && speech.ReadyAt > firstDeadline + 14f);
			Place(home);
			yield return Review("CameraWarmup", 0.2f, home + Vector3.up * 7f, new Vector3(22f, 10f, 30f));
			// extraFirst stock is set to 1 before Bunta is called on the summon owner.
			actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraFirst.stock = 1;
			var sm = actor.GetComponent<SummonOwner>();
			sm.Bunta();
			var bunta0 = sm.bunta;
			Check("Bunta_Spawn", bunta0);
			if (bunta0)
			{
				Log("BUNTA_START " + bunta0.started + " origin=" + bunta0.origin + " scale=" + bunta0.scale);
				yield return Review("BuntaFull", 11.4f, bunta0.origin + Vector3.up * 7f, new Vector3(22f, 10f, 30f));
				Check("Bunta_Expiry", !bunta0);
			}
			ClearOil();
			var slope = GameObject.CreatePrimitive(PrimitiveType.Cube);
			slope.layer = LayerIndex.world.intVal;
			slope.transform.position = home + new Vector3(-50f, 7f, -50f);
			slope.transform.localScale = new Vector3(35f, 1f, 35f);
			// Tilts the cube 8 degrees about x and 7 about z; the raycast from 15 units above its
			// centre, 30 units long, finds the surface point and normal.
			slope.transform.rotation = Quaternion.Euler(8f, 0f, 7f);
			slope.GetComponent<Renderer>().material.color = new Color(0.38f, 0.35f, 0.3f);
			Physics.SyncTransforms();
			Physics.Raycast(slope.transform.position + Vector3.up * 15f, Vector3.down, out var slopeHit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
			// Spawns Bunta directly at the hit point and stores it in sm.bunta, then expects it to
			// be gone after the 11.3 second review.
			sm.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, slopeHit.point, Vector3.forward, 1f, false, 1f);
			var bunta1 = sm.bunta;
			Log("BUNTA_SLOPE_START " + bunta1.started + " normal=" + slopeHit.normal);
			yield return Review("BuntaSlope", 11.3f, bunta1.origin + Vector3.up * 7f, new Vector3(22f, 10f, 30f));
			Check("Bunta_SlopeExpiry", !bunta1);
			Object.Destroy(slope);
			ClearOil();
		}
	}
}
