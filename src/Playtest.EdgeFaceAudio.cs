/*
 * Two coroutine playtests run against the live game, each driving the shared `actor` body through
 * scripted steps and recording results through `Check`. `EdgeFixture` covers several edge cases:
 * extra-slot cooldown and stock, cancelled and completed bomb volleys, waves started inside a wall
 * versus above the floor, and per-owner burn deduplication. It then captures effect visuals and a
 * HUD screenshot and confirms that voice and chant cues play. `FaceAudio02` checks the persisted
 * JP language choice and renders head close-ups in normal and sage form. It then checks every
 * listed voice cue in both forms, world-space playback at the audio listener, and that the
 * language survives a respawn. Both share the static `actor`, `weapon` and `evidence` state, and
 * use `ClearOil` to drop `OilSystem.Actors` between steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using EntityStates;
using KinematicCharacterController;
using R2API;
using Rewired;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod {
    public static partial class Playtest {
        static IEnumerator EdgeFixture(Vector3 home) {
            var sage = actor.GetComponent<SageController>();
            var extra = actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond;
            actor.inventory.GiveItem(RoR2Content.Items.AlienHead);
            actor.RecalculateStats();
            yield return new WaitForSeconds(0.3f);
            // The bounds are loose: any recharge interval strictly between 0 and 80 passes.
            Check("AlienHead_Native_Sage_Cooldown", extra.finalRechargeInterval is < 80 and > 0, "interval=" + extra.finalRechargeInterval);
            actor.inventory.RemoveItem(RoR2Content.Items.AlienHead.itemIndex);
            actor.RecalculateStats();
            yield return new WaitForSeconds(0.3f);
            // One bonus stock must raise `maxStock` to 2, so the slot's unboosted maximum is
            // expected to be 1.
            extra.SetBonusStockFromBody(1);
            yield return new WaitForFixedUpdate();
            Check("Bonus_Stock_Fixture", extra.maxStock == 2);
            // With one stock and 20 units of recharge progress, `Begin` must spend the stock
            // (stock becomes 0) while the stopwatch stays within 0.1 of 20.
            extra.stock = 1;
            extra.rechargeStopwatch = 20;
            sage.Begin();
            Check("Bonus_Stock_Preserves_Recharge", Mathf.Abs(extra.rechargeStopwatch - 20) < .1f && extra.stock == 0, "progress=" + extra.rechargeStopwatch);
            sage.End();
            // The bonus is removed and stock refilled so the volley tests start from a single
            // charge.
            extra.SetBonusStockFromBody(0);
            extra.stock = 1;
            actor.skillLocator.secondary.stock = 1;
            actor.skillLocator.secondary.ExecuteIfReady();
            yield return new WaitForSeconds(.08f);
            // Forcing the weapon machine back to main 0.08 s into the volley interrupts it; the
            // skill's stock must return to 1 and `FireNext` must stay unset.
            weapon.SetNextStateToMain();
            yield return new WaitForFixedUpdate();
            Check("Cancelled_Volley_Refund", actor.skillLocator.secondary.stock == 1 && !sage.FireNext);
            actor.skillLocator.secondary.ExecuteIfReady();
            yield return new WaitForSeconds(.7f);
            // Two `OilSystem` actors of kind 1 must exist after the 0.7 s wait; the count is also
            // logged.
            Check("Successful_Two_Bomb_Volley", sage.FireNext && OilSystem.Actors.Count(p => p && p.kind == 1) == 2, "bombs=" + OilSystem.Actors.Count(p => p && p.kind == 1));
            ClearOil(); sage.End();
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            // A thin 20 by 20 slab 0.7 units ahead of the core, on the world layer, so a 1.25
            // radius sphere at the core overlaps it.
            wall.transform.position = actor.corePosition + Vector3.forward * .7f;
            wall.transform.localScale = new Vector3(20, 20, .3f);
            // `SyncTransforms` makes the new collider visible to the overlap query without waiting
            // for another physics step.
            yield return new WaitForFixedUpdate(); Physics.SyncTransforms();
            Check("Initial_Wall_Fixture_Overlap", Physics.OverlapSphere(actor.corePosition, 1.25f, LayerIndex.world.mask).Contains(wall.GetComponent<Collider>()));
            // A wave whose origin sits inside the wall must spawn no wave actor.
            OilSystem.Wave(actor, new Ray(actor.corePosition, Vector3.forward));
            yield return new WaitForFixedUpdate();
            Check("Wave_Initial_Wall_Overlap", !OilSystem.Actors.Any(p => p && p.kind == OilSystem.Kind.Wave));
            UnityEngine.Object.Destroy(wall);
            yield return new WaitForFixedUpdate();
            // With the wall gone, a wave starting 0.7 above `home` must be allowed.
            OilSystem.Wave(actor, new Ray(home + Vector3.up * .7f, Vector3.forward));
            yield return new WaitForSeconds(.15f);
            Check("Wave_Initial_Floor_Allowed", OilSystem.Actors.Any(p => p && p.kind == OilSystem.Kind.Wave));
            ClearOil();

            var enemy = Target("BeetleMaster", home + Vector3.forward * 7 + Vector3.up);
            yield return new WaitForSeconds(2);
            var target = enemy.GetBody();
            // After the 2 s spawn wait the target is pinned 7 units ahead with zero velocity, so
            // both patches land under its feet.
            target.characterMotor.Motor.SetPosition(home + Vector3.forward * 7 + Vector3.up);
            target.characterMotor.velocity = Vector3.zero;
            yield return new WaitForFixedUpdate();
            // A second copy of the mod's master on the player team, with AI disabled, acts only as
            // a distinct burn owner.
            var source = new MasterSummon { masterPrefab = Plugin.Master, position = home + Vector3.right * 8 + Vector3.up, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Player, ignoreTeamMemberLimit = true }.Perform();
            foreach (var ai in source.GetComponents<BaseAI>()) ai.enabled = false;
            yield return new WaitForSeconds(.2f);
            var body2 = source.GetBody();
            var burnA = OilSystem.Patch(actor, target.footPosition, 4, false, -1, DamageSource.Secondary);
            var burnB = OilSystem.Patch(body2, target.footPosition, 4, false, -1, DamageSource.Secondary);
            yield return new WaitForFixedUpdate();
            // Burn A ticks twice, then burn B ticks once: the first tick must lower health, the
            // repeat from the same owner must change it by under 0.001, and the other owner's tick
            // must lower it again.
            var before = target.healthComponent.health; OilSystem.BurnTick(burnA);
            var afterA = target.healthComponent.health; OilSystem.BurnTick(burnA);
            var afterA2 = target.healthComponent.health; OilSystem.BurnTick(burnB);
            var afterB = target.healthComponent.health;
            Check("Same_Owner_Burn_Deduplicated", afterA < before && Mathf.Abs(afterA2 - afterA) < .001f);
            Check("Two_Owners_Both_Damage", afterB < afterA2, $"first={before - afterA} second={afterA2 - afterB}");
            ClearOil();
            DestroyTarget(enemy); DestroyTarget(source);
            actor.characterMotor.Motor.SetPosition(home + Vector3.up);
            actor.characterMotor.velocity = Vector3.zero;
            // Sage form is entered from one extra stock before the chant and stream states are
            // captured.
            extra.stock = 1; sage.Begin(); yield return new WaitForSeconds(.3f);
            weapon.SetNextState(new FrogSong());
            // Yielding `Capture` makes the coroutine wait until it finishes.
            yield return Capture("ClearShoulderChant", 1.4f, actor.corePosition + Vector3.up * .4f, new Vector3(.3f, .3f, 2.7f));
            yield return new WaitForSeconds(1.8f);
            weapon.SetNextState(new Goemon());
            yield return Capture("ClearThreeStreams", 1.6f, actor.corePosition + Vector3.forward * 1.5f, new Vector3(3.2f, 1.4f, 4.2f));
            ClearOil();
            // The HUD screenshot is written into the `evidence` folder.
            yield return new WaitForSeconds(.3f); ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "SageHUD.png"));

            yield return new WaitForSeconds(.3f);
            Voice.Play(actor, 24); yield return new WaitForSeconds(.2f);
            // Passes only if a `Voice` component exists and its current playing id is reported as
            // playing.
            Check("Source_JP_Audio_Playback", actor.GetComponent<Voice>() && Voice.Playing(actor.GetComponent<Voice>().PlayingId), "WwiseID=" + actor.GetComponent<Voice>().PlayingId);
            var chant = Voice.Chant(actor.transform);
            yield return new WaitForSeconds(.2f);
            // The chant object is checked through its own `ChantCue` playing id, not the body's
            // `Voice`.
            Check("Authored_MaPa_Chant_Playback", chant && Voice.Playing(chant.GetComponent<ChantCue>().PlayingId));
            yield return new WaitForSeconds(.3f);
        }

        static IEnumerator FaceAudio02(Vector3 home) {
            // Requires skin 0, language JP, player control and local authority before any audio
            // check.
            Check("Selected_Local_JP", actor.skinIndex == 0 && Voice.Language(actor) == "JP" && actor.isPlayerControlled && Util.HasEffectiveAuthority(actor.gameObject));
            // The stored file must hold exactly "JP", so trailing whitespace would fail this.
            Check("JP_Selection_Persisted", File.ReadAllText(Voice.LanguageFile) == "JP");
            var sage = actor.GetComponent<SageController>();
            for (int mode = 0; mode < 2; mode++) {
                // Mode 0 checks normal form; mode 1 refills one extra stock so `Begin` can enter
                // sage form.
                if (mode == 1) { actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.stock = 1; sage.Begin(); }
                yield return new WaitForSeconds(.4f);
                var visual = mode == 0 ? Visual.Find(actor).normal : Visual.Find(actor).sage;
                // `First` throws if the visual has no transform whose name ends in " head".
                var focus = visual.GetComponentsInChildren<Transform>().First(t => t.name.EndsWith(" head"));
                var camera = new GameObject("Animated head closeup").AddComponent<Camera>();
                // The camera stays disabled, so it renders only on the explicit `Render` call into
                // the 1280x720 texture.
                camera.enabled = false; camera.fieldOfView = 42; camera.nearClipPlane = .03f;
                var texture = new RenderTexture(1280, 720, 24); camera.targetTexture = texture;
                var image = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                for (int frame = 0; frame < 20; frame++) {
                    yield return new WaitForEndOfFrame();
                    // Re-aimed every frame at a point 0.1 above the animated head, from an offset
                    // of (0.05, 0.02, 1.35).
                    var focal_point = focus.position + Vector3.up * .1f;
                    camera.transform.position = focal_point + new Vector3(.05f, .02f, 1.35f);
                    camera.transform.LookAt(focal_point); camera.Render();
                    // `ReadPixels` reads from the active render texture, so it is swapped in and
                    // the previous one restored afterwards.
                    var old = RenderTexture.active; RenderTexture.active = texture;
                    image.ReadPixels(new Rect(0,0,1280,720),0,0); image.Apply();
                    // Files are named by mode and zero-padded frame, e.g. mode 1 frame 7 gives
                    // `Pupils1_0007.jpg`, at JPEG quality 95.
                    File.WriteAllBytes(Path.Combine(evidence, "Pupils" + mode + "_" + frame.ToString("D4") + ".jpg"), image.EncodeToJPG(95));
                    RenderTexture.active = old;
                    yield return new WaitForSeconds(.04f);
                }
                // The camera's target is cleared before the texture, image and camera object are
                // destroyed.
                camera.targetTexture = null; UnityEngine.Object.Destroy(texture); UnityEngine.Object.Destroy(image); UnityEngine.Object.Destroy(camera.gameObject);
                var cues = new[] { "Rasengan", "Mane", "Goemon", "Support", "Prepare", "Sage", "Revert", "Bark1", "Bark5", "SageBark1", "SageBark5", "Gamaken" };
                for (int cue = 0; cue < cues.Length; cue++) {
                    // The gate is reset before each cue so that every cue in the list is played
                    // and checked on its own.
                    var name = cues[cue]; actor.GetComponent<Voice>()?.ResetGate();
                    Voice.Play(actor, name); yield return new WaitForSeconds(.2f);
                    // The last event must match the JP event for this cue name, and the logged
                    // detail is that event.
                    var voice = actor.GetComponent<Voice>(); Check("Local_JP_" + mode + "_" + name, voice.LastEvent == Voice.Event("JP", name, true) && Voice.Playing(voice.PlayingId), voice.LastEvent);
                }
            }
            sage.End(); actor.GetComponent<Voice>().ResetGate();
            // Cue 23 is played and left 2.5 s, then cue 24 must report the JP "Sage" event as
            // playing.
            Voice.Play(actor, 23); yield return new WaitForSeconds(2.5f);
            Voice.Play(actor, 24); yield return new WaitForSeconds(.2f);
            Check("JP_Prepare_To_Sage", actor.GetComponent<Voice>().LastEvent == Voice.Event("JP", "Sage", true) && Voice.Playing(actor.GetComponent<Voice>().PlayingId));
            var burn = OilSystem.Patch(actor, home + Vector3.right * 8, 3, true, -1, DamageSource.Secondary);
            // A patch created with `true` must last 12 s, within 0.05.
            Check("Default_Burn_Unchanged", burn && Mathf.Abs(burn.expires - burn.started - 12) < .05f);
            ClearOil();

            // Uses the first active and enabled Wwise listener; the world check below runs only if
            // one exists.
            var listener = UnityEngine.Object.FindObjectsOfType<AkAudioListener>().FirstOrDefault(l => l.isActiveAndEnabled);
            Check("World_Listener_Found", listener);
            if (listener) {
                var witness = new MasterSummon { masterPrefab = Plugin.Master, position = home + Vector3.right * 4, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Player, ignoreTeamMemberLimit = true }.Perform();
                foreach (var ai in witness.GetComponents<BaseAI>()) ai.enabled = false;
                yield return new WaitForSeconds(.5f);
                // The witness is teleported onto the listener, and the logged distance shows how
                // close the emitter ended up.
                var body = witness.GetBody(); TeleportHelper.TeleportBody(body, listener.transform.position);
                yield return new WaitForFixedUpdate();
                Log("WORLD_EMITTER_DISTANCE " + Vector3.Distance(body.transform.position, listener.transform.position));
                Voice.Play(body, "Rasengan"); yield return new WaitForSeconds(.2f);
                Check("JP_World_At_Listener", Voice.Playing(body.GetComponent<Voice>().PlayingId), body.GetComponent<Voice>().LastEvent);
                // Both the body and its master are destroyed through the network server.
                NetworkServer.Destroy(body.gameObject); NetworkServer.Destroy(witness.gameObject);
            }

            var master = actor.master; actor.healthComponent.Suicide();
            // The master respawns 0.2 s after the suicide, and after a further 0.5 s the new body
            // must still have skin 0 and JP.
            yield return new WaitForSeconds(.2f); var respawned = master.Respawn(home + Vector3.up, Quaternion.identity);
            yield return new WaitForSeconds(.5f);
            Check("JP_Respawn_Persists", respawned && respawned.skinIndex == 0 && Voice.Language(respawned) == "JP");
        }
    }
}
