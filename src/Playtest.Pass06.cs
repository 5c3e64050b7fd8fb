/*
 * Two coroutine test passes drive the shared actor and its weapon through summon, Rasengan,
 * Goemon, oil-fire and volley scenarios on an enlarged platform, recording outcomes with Check and
 * Log and camera captures with Review. Both passes share static fields such as actor, weapon,
 * evidence, victim, waves, hits and reviewCam, so they are meant to run one at a time. Each pass
 * saves the frame rate, pins it to 60 and restores it in its finally block, which also stops any
 * audio capture. Scenarios follow a fixed order: set input and form, start a state, wait or
 * Review, Check, then ClearOil. TraceCombo logs stage-3 combo contacts while Pass06Final has
 * traceCombo set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    public static partial class Playtest
    {
        /// <summary>
        /// Runs the final sequence from home. As an iterator it only advances while a coroutine
        /// runner steps it, and each yield hands control back so game time or frames can pass.
        /// </summary>
        private static IEnumerator Pass06Final(Vector3 home)
        {
            // The old rate is kept so finally can put it back. A fixed 60 fps keeps the timed
            // windows below, such as the 3.15 s Goemon sampling loop, spread over a steady number
            // of frames.
            int fps = Application.targetFrameRate; Application.targetFrameRate = 60; traceCombo = true;
            try
            {
                var arena = GameObject.Find("Jiraiya isolated QA platform");
                // Widens the platform on X and Z while keeping its Y scale at 1, so placements
                // tens of metres from home stay over the floor.
                arena.transform.localScale = new Vector3(500f, 1f, 500f);
                // Pushes the new scale to the physics scene now, so physics queries made in this
                // frame see the enlarged collider instead of waiting for the next simulation step.
                Physics.SyncTransforms();
                Place(home); ClearTargets();
                var input = actor.GetComponent<FixtureAim>();
                // Neutral input, with no movement, facing forward and primary released, gives
                // every later scenario the same starting point.
                input.Move = Vector3.zero; input.Aim = Vector3.forward; input.Primary = false;
                var sage = actor.GetComponent<SageController>();
                var slot = actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond;
                var summons = actor.GetComponent<SummonOwner>();
                var probe = actor.gameObject.AddComponent<Probe>();
                probe.Body = actor; probe.Weapon = weapon; probe.Output = System.IO.Path.Combine(evidence, "Audio06-playback.csv");
                // WriteAllText replaces any existing file. Both passes write the same CSV name, so
                // whichever pass runs later overwrites the earlier data.
                System.IO.File.WriteAllText(probe.Output, "gameTime,summonAge,posts,landingMs,oilMs,swordMs\n");

                // The Bunta section and the fire section later on are skipped when a file named
                // RUN_JIRAIYA_MOUTH06 exists in Media.Assets. Only the Goemon and Rasengan checks
                // then run.
                if(!System.IO.File.Exists(System.IO.Path.Combine(Media.Assets, "RUN_JIRAIYA_MOUTH06")))
                {
                    // The capture result is logged so the log shows whether recording to the wav
                    // in evidence began.
                    Log("AUDIO06_FINAL_START " + AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(evidence, "Bunta06-FinalGameplay.wav")).ToString());
                    int shot = 0;
                    // Three camera directions. Each loop spawns a fresh Bunta at the same landing
                    // point, so only the viewpoint changes.
                    foreach(var direction in new[] { new Vector3(0f, 8f, 36f), new Vector3(30f, 8f, 4f), new Vector3(24f, 10f, 29f) })
                    {
                        // Ground point 15 m ahead of home, with 80 as the search distance.
                        var landing = Combat.Ground(home + Vector3.forward * 15f, 80f);
                        summons.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, landing, Vector3.forward, 1f, false, 1f);
                        Log("BUNTA06_FINAL_START " + shot + " time=" + summons.bunta.started);
                        // The summon must expire within the 11.35 s review. `!summons.bunta` is
                        // true for a null reference and also for a destroyed Unity object.
                        // Post-increment names the shots 0, 1 and 2.
                        yield return Review("Bunta06Final_" + (shot++), 11.35f, landing + Vector3.up * 7f, direction);
                        Check("Bunta06Final_Expiry", !summons.bunta, "");
                        ClearOil();
                    }
                    Log("AUDIO06_FINAL_STOP " + AkSoundEngine.StopOutputCapture().ToString());
                    // A box on the world layer, rolled 8° about Z so its top slopes along X, gives
                    // the summon uneven ground to land on.
                    var ramp = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    ramp.layer = LayerIndex.world.intVal;
                    ramp.transform.position = home + new Vector3(60f, 3f, 0f);
                    ramp.transform.localScale = new Vector3(55f, 1f, 50f);
                    ramp.transform.rotation = Quaternion.Euler(0f, 0f, 8f);
                    Physics.SyncTransforms();
                    // Samples the ground 3 m above the ramp's centre, so the summon lands on the
                    // sloped face.
                    var sloped = Combat.Ground(ramp.transform.position + Vector3.up * 3f, 80f);
                    summons.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, sloped, Vector3.forward, 1f, false, 1f);
                    yield return Review("Bunta06FinalSlope", 11.35f, sloped + Vector3.up * 7f, new Vector3(23f, 11f, 29f));
                    // Object.Destroy takes effect at the end of the frame, so the ramp is gone
                    // before the next section.
                    Object.Destroy(ramp);
                    ClearOil();
                }

                // The extra slot gets one stock right before sage form begins. The 0.3 s wait lets
                // the form settle before the first timing loop.
                slot.stock = 1; sage.Begin(); Place(home); yield return new WaitForSeconds(0.3f);
                // At attack speeds 1 and 100 the same wave count and emission length are expected,
                // so Goemon timing must not scale with attack speed.
                var speeds = new[] { 1f, 100f };
                for(int i = 0; i < speeds.Length; i++)
                {
                    var speed = speeds[i]; actor.baseAttackSpeed = speed; actor.RecalculateStats();
                    waves = 0;
                    weapon.SetNextState(new Goemon());
                    // first = -1 means the presentation has not been seen yet. If it never
                    // appears, last - first becomes began + 1, but responsive stays false, so the
                    // emission check still fails.
                    var began = Time.time; float first = -1f, last = began;
                    int maximum = 0;
                    bool responsive = false;
                    // The 3.15 s window is longer than the 2.9 s upper bound, so the whole
                    // emission plus a margin is observed.
                    while(Time.time - began < 3.15f)
                    {
                        // Sampling at end of frame reads the scene after this frame's updates and
                        // rendering.
                        yield return new WaitForEndOfFrame();
                        var visual = actor.GetComponent<GoemonPresentation>();
                        // The Flow peak is sampled every frame, whether or not the presentation
                        // exists. The check below requires the peak to be exactly 3.
                        maximum = Mathf.Max(maximum, Object.FindObjectsOfType<Flow>().Length);
                        if(visual)
                        {
                            if(first < 0f) first = Time.time;
                            last = Time.time;
                            // Turns true once the weapon has left the Goemon state while the
                            // presentation is still present, meaning the visual outlives the
                            // state.
                            responsive |= !(weapon.state is Goemon);
                        }
                    }
                    // waves is reset to zero before each run, so exactly one wave must be counted
                    // per cast.
                    Check("Goemon06Final_OneWave_AS" + speed, waves == 1, "waves=" + waves);
                    // Example: a presentation first seen at 0.05 s and last seen at 2.9 s gives
                    // 2.85, inside the 2.75–2.9 band. The state must also have been exited during
                    // it, with a peak of three Flow objects.
                    Check("Goemon06Final_Emission_AS" + speed, last - first > 2.75f && last - first < 2.9f && responsive && maximum == 3,
                          "duration=" + (last - first) + " stateExited=" + responsive + " maximum=" + maximum);
                    ClearOil();
                }
                // Restores normal attack speed, since the later sections assume a base of 1.
                actor.baseAttackSpeed = 1f; actor.RecalculateStats();
                // A short review places reviewCam, which the markers then use as their facing.
                yield return Review("Mouth06CameraReady", 0.1f, actor.corePosition, new Vector3(2f, 1f, 3f));
                // The markers face reviewCam, which the preceding review has positioned.
                var markers = actor.gameObject.AddComponent<MouthMarkers>();
                markers.Model = Visual.Find(actor); markers.Facing = reviewCam;
                int view = 0;
                foreach(var axis in new[] { new Vector3(-0.85f, 0.08f, .5f), new Vector3(0.85f, .08f, .5f) })
                {
                    weapon.SetNextState(new Goemon());
                    yield return Review("Goemon06FinalMarked_" + (view++), 3.1f,
                                          markers.Model.Bone("2jrv00t0 head").position + Vector3.forward * 0.2f, axis);
                    ClearOil();
                }
                Object.Destroy(markers);
                // Destroy is deferred, so waiting one frame keeps the markers out of the clean
                // captures that follow.
                yield return new WaitForEndOfFrame();
                view = 0;
                foreach(var axis in new[] { new Vector3(-.85f, .08f, .5f), new Vector3(.85f, .08f, .5f), new Vector3(-3f, 1f, -8f) })
                {
                    weapon.SetNextState(new Goemon());
                    yield return Review("Goemon06FinalClean_" + (view++), 3.1f,
                                          Visual.Find(actor).Bone("2jrv00t0 head").position + Vector3.forward * 0.2f, axis);
                    ClearOil();
                }
                weapon.SetNextState(new Goemon());
                // Strafing right with probe.Turn set lets the probe collect mouth-position samples
                // while the body moves.
                input.Move = Vector3.right; probe.Turn = true;
                yield return Review("Goemon06FinalMoving", 3.2f, actor.corePosition,
                                      new Vector3(-3f, 2f, -7f), actor.transform);
                probe.Turn = false; input.Move = Vector3.zero; input.Aim = Vector3.forward; ClearOil();
                // The largest sampled mouth error during the moving review must stay under 0.015.
                Check("Goemon06Final_RenderedTracking", probe.MaxMouthError < 0.015f,
                      "samples=" + probe.MouthSamples + " maxError=" + probe.MaxMouthError);

                // Ends Goemon three ways: casting a combo, leaving sage form, or recasting Goemon.
                // Only a recast should leave effects behind, namely the new cast's three Flow
                // objects and one FlameCore.
                foreach(var mode in new[] { "cast", "revert", "replace" })
                {
                    // Re-enters sage form when the previous mode, revert, has ended it.
                    if(!sage.Active) { slot.stock = 1; sage.Begin(); }
                    weapon.SetNextState(new Goemon()); yield return new WaitForSeconds(0.3f);
                    if(mode == "cast") weapon.SetNextState(new Combo());
                    else if(mode == "revert") sage.End();
                    else weapon.SetNextState(new Goemon());
                    yield return new WaitForSeconds(0.1f);
                    Check("Goemon06Final_Cleanup_" + mode, Object.FindObjectsOfType<Flow>().Length == (mode == "replace" ? 3 : 0)
                          && Object.FindObjectsOfType<FlameCore>().Length == ((mode == "replace") ? 1 : 0), "");
                    // Returns the weapon to its main state and stops any remaining presentation,
                    // so each mode starts clean.
                    weapon.SetNextStateToMain(); actor.GetComponent<GoemonPresentation>()?.Stop(); ClearOil();
                }
                // With form false, the Rasengan combo is cancelled by returning to the main state.
                // With form true, it is cancelled by ending sage form. Either way, no delivery
                // owned by the actor may remain.
                foreach(var form in new[] { false, true })
                {
                    if(form) { slot.stock = 1; sage.Begin(); } else sage.End();
                    yield return new WaitForSeconds(0.15f);
                    weapon.SetNextState(new Combo { stage = 3 }); yield return new WaitForSeconds(0.2f);
                    if(form) sage.End(); else weapon.SetNextStateToMain();
                    // One fixed update plus end of frame gives physics and deferred destroys time
                    // to run before the check.
                    yield return new WaitForFixedUpdate(); yield return new WaitForEndOfFrame();
                    Check("Rasengan06Final_FormOrCancel_" + form, !Object.FindObjectsOfType<RasenganDelivery>()
                          .Any(x => x.Body == actor), "");
                    // A one-second gap separates the two cancellation trials.
                    yield return new WaitForSeconds(1f);
                }

                if(!System.IO.File.Exists(System.IO.Path.Combine(Media.Assets, "RUN_JIRAIYA_MOUTH06")))
                {
                    Place(home);
                    var targets = new List<CharacterMaster>();
                    foreach(var offset in new[] { new Vector3(0f, 1f, 16f), new Vector3(-7f, 1f, 23f), new Vector3(7f, 1f, 23f) })
                        targets.Add(Target("BeetleMaster", home + offset));
                    // After 2.5 s the bodies are read from their masters.
                    yield return new WaitForSeconds(2.5f);
                    for(int i = 0; i < targets.Count; i++)
                    {
                        var body = targets[i].GetBody();
                        // Freezes target i at x = (i - 1) × 7 and z = 18 + 2i: (-7, 1, 18), (0, 1,
                        // 20) and (7, 1, 22).
                        Freeze(body, home + new Vector3((i - 1) * 7, 1f, 18f + i * 2));
                        // Very high health and regeneration keep the targets alive through the
                        // whole fire review.
                        body.baseMaxHealth = 100000f; body.baseRegen = 10000f; body.RecalculateStats();
                        body.healthComponent.health = body.maxHealth;
                    }
                    foreach(var offset in new[] { new Vector3(0f, 0f, 14f), new Vector3(-10f, 0f, 23f), new Vector3(10f, 0f, 23f) })
                        OilSystem.Patch(actor, home + offset, 8f, true, -1f, DamageSource.Secondary);
                    yield return Review("Fire06FinalNearTargets", 4f, home + Vector3.up * 2f + Vector3.forward * 12f,
                                          new Vector3(3f, 1f, -7f));
                    input.Move = Vector3.right;
                    yield return Review("Fire06FinalMovingTargets", 3f, actor.corePosition + Vector3.forward * 10f,
                                          new Vector3(3f, 2f, -7f), actor.transform);
                    input.Move = Vector3.zero;
                    // The `x &&` test drops oil actors that are already destroyed. Particle
                    // systems are gathered from each remaining gasoline actor and its children.
                    var pools = OilSystem.Actors.Where(x => x && x.kind == OilActor.Kind.Gasoline).SelectMany(x => x.GetComponentsInChildren<ParticleSystem>()).ToArray();
                    // 120 is 3 pools × 40, so each gasoline pool's particle systems together allow
                    // at most 40 particles.
                    Check("Fire06Final40Cap", pools.Sum(x => x.main.maxParticles) == 120, "");
                    ClearOil();
                    foreach(var target in targets) DestroyTarget(target);
                }

                // After every section, no Flow, FlameCore or BuntaSound may remain.
                Check("Final06_AllOwnedEffectsClean", Object.FindObjectsOfType<Flow>().Length == 0 && Object.FindObjectsOfType<FlameCore>().Length == 0 && Object.FindObjectsOfType<BuntaSound>().Length == 0, "");
                Object.Destroy(probe);
            }
            finally { traceCombo = false; Application.targetFrameRate = fps; AkSoundEngine.StopOutputCapture(); }
        }

        /// <summary>
        /// Writes a contact line only while traceCombo is set and the combo is at stage 3.
        /// </summary>
        public static void TraceCombo(int stage, float age, float duration, CharacterBody body)
        {
            // The target count uses a sphere ahead of the body along its aim: 5 m ahead with
            // radius 9 when the sage buff is present, otherwise 3 m ahead with radius 4. The
            // victim's position is logged when one is set.
            if(traceCombo && stage == 3)
                Log("CONTACT06 age=" + age + " duration=" + duration + " aim=" + Combat.Aim(body) + " targets=" + Combat.Around(body, body.corePosition + Combat.Aim(body) * (body.HasBuff(Plugin.SageBuff) ? 5f : 3f), body.HasBuff(Plugin.SageBuff) ? 9f : 4f, true).Count + " victim=" + (victim ? victim.corePosition.ToString() : "none") + " actor=" + body.corePosition);
        }

        /// <summary>
        /// Runs the broader fixture pass: Bunta audio, Rasengan hit counts across forms and speeds,
        /// Goemon origins and tracking, fire particle budgets, and volleys.
        /// </summary>
        private static IEnumerator Pass06Fixture(Vector3 home)
        {
            int fps = Application.targetFrameRate; Application.targetFrameRate = 60;
            // Subscribed before try, so the finally block always removes the hook. It stays active
            // for the entire pass, during which the hits and coefficients checks are made.
            On.RoR2.HealthComponent.TakeDamage += RecordDamage;
            try
            {
                var arena = GameObject.Find("Jiraiya isolated QA platform");
                arena.transform.localScale = new Vector3(500f, 1f, 500f);
                Physics.SyncTransforms(); ClearTargets(); Place(home);
                var input = actor.GetComponent<FixtureAim>();
                input.Move = Vector3.zero; input.Aim = Vector3.forward; input.Primary = false;
                var sage = actor.GetComponent<SageController>();
                var slot = actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond;
                var summons = actor.GetComponent<SummonOwner>();
                var probe = actor.gameObject.AddComponent<Probe>();
                probe.Body = actor; probe.Weapon = weapon;
                probe.Output = System.IO.Path.Combine(evidence, "Audio06-playback.csv");
                System.IO.File.WriteAllText(probe.Output, "gameTime,summonAge,posts,landingMs,oilMs,swordMs\n");

                // Two seconds of settling pass before the audio capture starts.
                yield return new WaitForSeconds(2f);
                Log("AUDIO06_CAPTURE_START " + AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(evidence, "Bunta06-Gameplay.wav")).ToString());
                int view = 0;
                foreach(var direction in new[] { new Vector3(0f, 8f, 36f), new Vector3(30f, 8f, 4f), new Vector3(24f, 10f, 29f) })
                {
                    var landing = Combat.Ground(home + Vector3.forward * 15f, 80f);
                    summons.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, landing, Vector3.forward, 1f, false, 1f);
                    Log("BUNTA06_START view=" + view + " time=" + summons.bunta.started);
                    yield return Review("Bunta06Full_" + (view++), 11.35f, landing + Vector3.up * 7f, direction);
                    Check("Bunta06_Expiry", !summons.bunta, "");
                    ClearOil();
                    // A 0.2 s gap separates consecutive summons in the recording.
                    yield return new WaitForSeconds(0.2f);
                }
                Log("AUDIO06_CAPTURE_STOP " + AkSoundEngine.StopOutputCapture().ToString());
                // After all three summons, no BuntaSound object may remain.
                Check("Bunta06_AudioCleanup", Object.FindObjectsOfType<BuntaSound>().Length == 0, "");

                // Two forms × three attack speeds × hit or miss gives twelve Rasengan trials.
                foreach(var form in new[] { false, true })
                {
                    if(form) { slot.stock = 1; sage.Begin(); } else sage.End();
                    yield return new WaitForSeconds(0.3f);
                    Place(home);
                    foreach(var speed in new[] { 1f, 25f, 100f })
                    {
                        // Crit chance is zeroed so random crits cannot change the recorded hits.
                        actor.baseAttackSpeed = speed; actor.baseCrit = 0f; actor.RecalculateStats();
                        foreach(var hit in new[] { false, true })
                        {
                            CharacterMaster target = null;
                            if(hit)
                            {
                                // The target appears 3 m ahead and, after one second, is frozen
                                // there with high health. Setting victim makes TraceCombo log its
                                // position.
                                target = Target("BeetleMaster", actor.corePosition + Vector3.forward * 3f);
                                yield return new WaitForSeconds(1f);
                                victim = target.GetBody(); Freeze(victim, actor.corePosition + Vector3.forward * 3f);
                                victim.baseMaxHealth = 100000f; victim.RecalculateStats(); victim.healthComponent.health = victim.maxHealth;
                            }
                            hits = 0; coefficients.Clear(); weapon.SetNextState(new Combo { stage = 3 });
                            // The review runs 1.2 s at attack speed 1 and 0.35 s at the faster
                            // speeds.
                            yield return Review("Rasengan06_" + form + "_" + speed + "_" + hit, speed == 1f ? 1.2f : .35f,
                                                  actor.corePosition + Vector3.forward, new Vector3(4f, 1f, 6f));
                            // Exactly one hit is expected with a target present and none without
                            // one. The coefficients are listed in the detail text.
                            Check("Rasengan06_Once_" + form + "_" + speed + "_" + hit, hits == (hit ? 1 : 0),
                                  "hits=" + hits + " coefficients=" + string.Join(",", coefficients));
                            Check("Rasengan06_Clean", !Object.FindObjectsOfType<RasenganDelivery>().Any(x => x.Body == actor), "");
                            if(target) DestroyTarget(target);
                            // Clearing victim stops TraceCombo from reporting a destroyed body.
                            victim = null; target = null;
                        }
                    }
                    actor.baseAttackSpeed = 1f; actor.RecalculateStats();
                    // Starts stage 3 at normal speed and cancels it after 0.1 s. The state and
                    // delivery count are logged before and after the cancel.
                    weapon.SetNextState(new Combo { stage = 3 });
                    yield return new WaitForSeconds(.1f);
                    Log("Rasengan06_CancelBefore state=" + weapon.state.GetType().Name + " held=" + Object.FindObjectsOfType<RasenganDelivery>().Length);
                    weapon.SetNextStateToMain();
                    yield return new WaitForFixedUpdate(); yield return new WaitForEndOfFrame();
                    Log("Rasengan06_CancelAfter state=" + weapon.state.GetType().Name + " held=" + Object.FindObjectsOfType<RasenganDelivery>().Length);
                    Check("Rasengan06_Cancel_" + form, !Object.FindObjectsOfType<RasenganDelivery>().Any(x => x.Body == actor), "");
                }
                // LateHeld counts probe samples in which a ball was still held after contact, and
                // it must be zero.
                Check("Rasengan06_NoHeldBallAfterContact", probe.LateHeld == 0, "samples=" + probe.ContactSamples + " lateHeld=" + probe.LateHeld);

                slot.stock = 1; sage.Begin(); Place(home);
                yield return new WaitForSeconds(.5f);
                view = 0;
                foreach(var axis in new[] { new Vector3(-.9f, .12f, .5f), new Vector3(.9f, .12f, .5f), new Vector3(-3f, 1f, -8f) })
                {
                    weapon.SetNextState(new Goemon());
                    var began = Time.time;
                    // Each Review lasts 3.2 s, after which no GoemonPresentation may remain.
                    yield return Review("Goemon06Origins_" + (view++), 3.2f, Visual.Find(actor).Bone("2jrv00t0 head").position + Vector3.forward * .3f, axis);
                    Check("Goemon06_TailEnded", actor.GetComponents<GoemonPresentation>().Length == 0, "elapsed=" + (Time.time - began));
                    ClearOil();
                }
                weapon.SetNextState(new Goemon()); input.Move = Vector3.right; probe.Turn = true;
                yield return Review("Goemon06Moving", 3.3f, actor.corePosition, new Vector3(-3f, 2f, -7f), actor.transform);
                input.Move = Vector3.zero; probe.Turn = false; input.Aim = Vector3.forward; ClearOil();
                // Also requires more than 20 samples, so the error bound rests on real data.
                Check("Goemon06_FinalMouthTracking", probe.MouthSamples > 20 && probe.MaxMouthError < .015f,
                      "samples=" + probe.MouthSamples + " maxWorldError=" + probe.MaxMouthError);
                foreach(var stop in new[] { "cast", "revert", "replace" })
                {
                    if(!sage.Active) { slot.stock = 1; sage.Begin(); }
                    weapon.SetNextState(new Goemon()); yield return new WaitForSeconds(0.3f);
                    if(stop == "cast") weapon.SetNextState(new Combo());
                    else if(stop == "revert") sage.End();
                    else weapon.SetNextState(new Goemon());
                    yield return new WaitForSeconds(0.1f);
                    // Only the recast leaves its three new Flow objects.
                    Check("Goemon06_Stop_" + stop, Object.FindObjectsOfType<Flow>().Length == (stop == "replace" ? 3 : 0), "");
                    weapon.SetNextStateToMain(); actor.GetComponent<GoemonPresentation>()?.Stop(); ClearOil();
                }

                // Sage form is ended so the fire section runs in the base form.
                sage.End(); Place(home); yield return new WaitForSeconds(.2f);
                foreach(var count in new[] { 3, 48 })
                {
                    if(count == 3) foreach(var offset in new[] { new Vector3(0f, 0f, 14f), new Vector3(-10f, 0f, 23f), new Vector3(10f, 0f, 23f) })
                        OilSystem.Patch(actor, home + offset, 8f, true, -1f, DamageSource.Secondary);
                    else for(int i = 0; i < 48; i++) OilSystem.Patch(actor, home + new Vector3(-14f + i % 8 * 4f, 0f, 16f + i / 8 * 4f), 2f, true, -1f, DamageSource.Secondary);
                    yield return Review("Fire06Oblique_" + count, 4f, home + Vector3.up * 2f + Vector3.forward * 15f, new Vector3(5f, 1f, -19f));
                    var pools = OilSystem.Actors.Where(x => x && x.kind == OilActor.Kind.Gasoline).SelectMany(x => x.GetComponentsInChildren<ParticleSystem>()).ToArray();
                    // Expects 3 × 40 = 120 and 48 × 40 = 1920. The detail text reports the live
                    // particle count.
                    Check("Fire06_Budget_" + count, pools.Sum(x => x.main.maxParticles) == count * 40, "live=" + pools.Sum(x => x.particleCount));
                    ClearOil();
                }

                foreach(var form in new[] { false, true })
                {
                    if(form) { slot.stock = 1; sage.Begin(); }
                    // FireNext is cleared before the first volley. The second volley, fired a
                    // second later, is the one captured.
                    Place(home); actor.GetComponent<SageController>().FireNext = false;
                    weapon.SetNextState(new Volley()); yield return new WaitForSeconds(1f);
                    weapon.SetNextState(new Volley());
                    yield return Review("Mouth06Volley_" + form, 0.9f, actor.corePosition, new Vector3(2f, 1f, 3f));
                    ClearOil();
                }
                sage.End();
                // With sage ended, no Flow may linger.
                Check("Pass06_NoLingeringFlows", Object.FindObjectsOfType<Flow>().Length == 0, "");
                Object.Destroy(probe);
            }
            finally
            {
                // Removes the damage hook and clears victim so no later code sees this pass's
                // target.
                On.RoR2.HealthComponent.TakeDamage -= RecordDamage;
                Application.targetFrameRate = fps; victim = null; AkSoundEngine.StopOutputCapture();
            }
        }
    }
}
