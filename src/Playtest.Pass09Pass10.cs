/*
 * Scripted playtest passes that drive the player body through fixed scenes and record what
 * happens, using the shared actor, weapon, aim axes, victim and evidence folder. Pass09Sections
 * lays out oil patches and takes timed shots before and after a Goemon cast, then measures frame
 * timing with a seeded 48-patch field through Perf09. Pass10Perf times stage-3 Combo casts and
 * Goemon casts in each form through Window10. Pass10Sections records the torso lean during a
 * strafing cast through Torso10 and Window10Roll. Init must run first, since it sets the evidence
 * folder that Log writes results.txt into.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using EntityStates.Merc;
using ExtraSkillSlots;
using R2API;
using RoR2;
using RoR2.HudOverlay;
using RoR2.Skills;
using UnityEngine;

namespace JiraiyaMod
{
    public static partial class Playtest
    {
        private static IEnumerator Pass09Sections(Vector3 home)
        {
            // The fixture aim component, sage controller and extra second skill slot are fetched
            // once and reused by both sections.
            var input = actor.GetComponent<FixtureAim>();
            var sage = actor.GetComponent<SageController>();
            var slot = actor.GetComponent<ExtraSkillLocator>().extraSecond;
            // Each section runs only when Pass08Section accepts its letter, so any subset of L and
            // P can be run.
            if (Pass08Section("L"))
            {
                ClearOil();
                Place(home);
                input.Aim = aimForward;
                input.Move = Vector3.zero;
                yield return new WaitForSeconds(0.5f);
                // Each offset is in aim axes, with x along aimSide and z along aimForward. For
                // example, (-3, 0, 9) lands 3 units against aimSide, 9 units ahead and 0.5 up from
                // home.
                foreach (var d in new[] { new Vector3(-3, 0, 9), new Vector3(2.5f, 0, 10.5f), new Vector3(0, 0, 14), new Vector3(-4.5f, 0, 15.5f), new Vector3(4f, 0, 17f) })
                    OilSystem.Patch(actor, home + aimSide * d.x + aimForward * d.z + Vector3.up * 0.5f, 3.2f, true, 10f, RoR2.DamageSource.Secondary);

                // Taken before the shots so that the 9.2 s wait below counts from when the patches
                // were placed, not from when the shots end.
                var spawned = Time.time;
                yield return new WaitForSeconds(1.2f);
                yield return Shoot("L_Game", 1.6f, null, Vector3.zero, true, null, 0.10f);
                yield return Shoot("L_Near", 1.0f, () => home + aimForward * 12 + Vector3.up * 1.2f, new Vector3(3, 2.5f, -9), false, null, 0.10f);
                yield return Shoot("L_Close", 0.6f, () => home + aimForward * 10.5f + Vector3.up * 1.4f, new Vector3(1.2f, 0.8f, -5.5f), false, null, 0.10f);
                yield return Shoot("L_Motion", 0.62f, () => home + aimForward * 12 + Vector3.up * 1.2f, new Vector3(3, 2.5f, -9), false, null, 0.10f);
                while (Time.time - spawned < 9.2f) yield return null;
                yield return Shoot("L_BurnOut", 3f, null, Vector3.zero, true, () => "burning=" + OilSystem.Actors.Count(a => a && a.kind == OilSystem.Kind.Patch && a.burning), 0.10f);
                // Sage form is entered with one stock in the extra second slot before the cast,
                // and the oil and position are reset once it is active.
                slot.stock = 1;
                sage.Begin();
                yield return new WaitForSeconds(0.4f);
                ClearOil();
                Place(home);
                input.Aim = aimForward;
                yield return new WaitForSeconds(0.3f);
                weapon.SetNextState(new Goemon());
                // The cast time anchors both the 2.2 s delay before L_Goemon and the 9.4 s wait
                // before the fade shot.
                var cast = Time.time;
                yield return new WaitForSeconds(2.2f);
                yield return Shoot("L_Goemon", 1.5f, null, Vector3.zero, true, () => "burning=" + OilSystem.Actors.Count(a => a && a.kind == OilSystem.Kind.Patch && a.burning), 0.10f);
                while (Time.time - cast < 9.4f) yield return null;
                // The detail string reports seconds since the cast, so the fade can be matched
                // against the burning patch count.
                yield return Shoot("L_GoemonFade", 4.2f, null, Vector3.zero, true, () => "t=" + (Time.time - cast).ToString("F2") + " burning=" + OilSystem.Actors.Count(a => a && a.kind == OilSystem.Kind.Patch && a.burning), 0.20f);
                if (sage.Active) sage.End();
                ClearOil();
                yield return new WaitForSeconds(2.5f);
            }
            if (Pass08Section("P"))
            {
                // === P: timing ===
                var rcap0 = Application.targetFrameRate; var rvs0 = QualitySettings.vSyncCount;
                try
                {
                    // uncapped with vsync off so the reading is frame time, not vsync rate.
                    Application.targetFrameRate = -1; QualitySettings.vSyncCount = 0;
                    Log("PERF screen=" + Screen.width + "x" + Screen.height + " mode=" + Screen.fullScreenMode + " quality=" + QualitySettings.GetQualityLevel());
                    ClearOil();
                    if (sage.Active) sage.End();
                    Place(home);
                    input.Aim = aimForward;
                    input.Move = Vector3.zero;
                    yield return new WaitForSeconds(2.0f);
                    yield return Perf09("Idle", 4f);
                    // 48 scattered patches.
                    var rng = new System.Random(9);
                    for (int i = 0; i < 48; i++)
                    {
                        // This makes 8 columns 5.5 units apart and 6 rows 5.5 units apart, each
                        // jittered by up to ±1. For example, i = 0 gives x ≈ -19.25 and z ≈ 8, and
                        // i = 47 gives x ≈ 19.25 and z ≈ 35.5.
                        var off = new Vector3((i % 8 - 3.5f) * 5.5f + (float)(rng.NextDouble() - 0.5) * 2f, 0, 8f + i / 8 * 5.5f + (float)(rng.NextDouble() - 0.5) * 2f);
                        // Radii range from 3.2 to just under 5.0.
                        OilSystem.Patch(actor, home + aimSide * off.x + aimForward * off.z + Vector3.up * 0.5f, 3.2f + (float)rng.NextDouble() * 1.8f, true, 60f, RoR2.DamageSource.Secondary);
                    }
                    yield return new WaitForSeconds(3.0f);
                    yield return Perf09("Patches48", 6f);
                    // Waiting for the end of the frame lets the capture contain the fully rendered
                    // frame.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "P_Patches48.png"));
                    yield return new WaitForSeconds(0.5f);
                    // Goemon cast window with an armed 48-patch oil field.
                    slot.stock = 1;
                    sage.Begin();
                    yield return new WaitForSeconds(0.6f);
                    Place(home);
                    input.Aim = aimForward;
                    yield return new WaitForSeconds(0.3f);
                    weapon.SetNextState(new Goemon());
                    yield return new WaitForSeconds(0.4f);
                    // The two windows run back to back, so the field window starts right after the
                    // 2.6 s cast window.
                    yield return Perf09("Patches48_GoemonCast", 2.6f);
                    yield return Perf09("Patches48_GoemonField", 4f);
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "P_GoemonField.png"));
                    yield return new WaitForSeconds(0.5f);
                    if (sage.Active) sage.End();
                    ClearOil();
                    yield return new WaitForSeconds(3);
                    yield return Perf09("IdleAfter", 3f);
                }
                finally { Application.targetFrameRate = rcap0; QualitySettings.vSyncCount = rvs0; }
            }
        }

        // Steady-frame timing + perf marker stats + particle counts over a window.
        private static IEnumerator Perf09(string tag, float seconds)
        {
            // The probe object holds FrameProbe and FrameProbeEnd, which are linked through Begin.
            // Its Samples list is read after the window, before the probe is destroyed.
            var probe = new GameObject("Pass09 frame probe");
            var fp = probe.AddComponent<FrameProbe>();
            var fpe = probe.AddComponent<FrameProbeEnd>();
            fpe.Begin = fp;
            // One recorder is made per marker name, with capacity 1, so LastValue holds the latest
            // sample. The 1e-6 factor below turns its nanoseconds into milliseconds.
            var recs = markers09.Select(m => Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Any, m, 1, Unity.Profiling.ProfilerRecorderOptions.Default)).ToArray();
            var recVals = markers09.Select(m => new List<float>()).ToArray();
            var ms = new List<float>(); var t = Time.realtimeSinceStartup;
            // One frame is skipped before sampling, so the frame in which the recorders started is
            // not counted.
            yield return null;
            while (Time.realtimeSinceStartup - t < seconds) { yield return null; ms.Add(Time.unscaledDeltaTime * 1000f);
                for (int i = 0; i < recs.Length; i++) if (recs[i].Valid && recs[i].Count > 0) recVals[i].Add(recs[i].LastValue * 1e-6f); }
            // Samples is taken before Destroy so the list stays readable after the probe is gone.
            var updates = fpe.Samples; UnityEngine.Object.Destroy(probe);
            var particles = 0; var psys = 0; foreach (var s in UnityEngine.Object.FindObjectsOfType<ParticleSystem>()) { psys++; particles += s.particleCount; }
            var burning = OilSystem.Actors.Count(x => x && x.kind == OilSystem.Kind.Patch && x.burning);
            // Nearest-rank percentile on a sorted list. For example, with 101 entries f = 0.95
            // picks index 95. An empty list gives 0.
            System.Func<List<float>, float, float> Pctl = (l, f) => l.Count > 0 ? l[Mathf.Clamp(Mathf.RoundToInt(f * (l.Count - 1)), 0, l.Count - 1)] : 0f;
            // Sorting is required because Pctl and the max readings take indices from sorted
            // lists.
            ms.Sort(); updates.Sort(); float avg = ms.Count > 0 ? ms.Average() : 0;
            string s2 = "PERF " + tag + " frames=" + ms.Count + " avgMs=" + avg.ToString("F2") + " fps=" + (avg > 0 ? 1000f / avg : 0).ToString("F0") + " p95=" + Pctl(ms, 0.95f).ToString("F2") + " p99=" + Pctl(ms, 0.99f).ToString("F2") + " max=" + (ms.Count > 0 ? ms[ms.Count - 1] : 0).ToString("F2")
                + " | updAvgMs=" + (updates.Count > 0 ? updates.Average() : 0).ToString("F3") + " updP95=" + Pctl(updates, 0.95f).ToString("F3") + " updMax=" + (updates.Count > 0 ? updates[updates.Count - 1] : 0).ToString("F2");
            // A recorder that was never valid is logged as invalid. A valid one with no samples is
            // logged as n=0. Every recorder is disposed here.
            for (int i = 0; i < recs.Length; i++) { var v = recVals[i]; v.Sort(); s2 += " | rec:" + markers09[i] + (recs[i].Valid ? (v.Count > 0 ? " avg=" + v.Average().ToString("F3") + " p95=" + Pctl(v, 0.95f).ToString("F3") : " n=0") : " invalid"); recs[i].Dispose(); }
            Log(s2 + " | burningPatches=" + burning + " particleSystems=" + psys + " particles=" + particles);
        }

        /// <summary>
        /// Refresh is found by reflection, whether public or not. If no such method exists, the
        /// null-conditional call does nothing.
        /// </summary>
        private static void RefreshSage10(SageController s)
        {
            typeof(SageController).GetMethod("Refresh", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.Invoke(s, null);
        }

        // Samples the torso roll and pitch of the presented model each frame.
        private static IEnumerator Torso10(List<float> roll, List<float> pitch, float seconds, float delay = 0f)
        {
            // The delay is added to each timestamp below, so times count from when this coroutine
            // started.
            if (delay > 0f) yield return new WaitForSeconds(delay);
            var visual = Visual.Find(actor);
            var start = Time.time;
            while (Time.time - start < seconds)
            {
                // Sampling at the end of the frame reads bone positions after that frame's
                // animation has been applied.
                yield return new WaitForEndOfFrame();
                // The sampling stops if the visual is destroyed mid-window.
                if (!visual) yield break;
                var pelvis = visual.Bone("2jry00t0 pelvis");
                var neck = visual.Bone("2jry00t0 neck");
                if (pelvis && neck)
                {
                    var frame = visual.Presentation;
                    var spine = neck.position - pelvis.position;
                    // Roll is the signed angle from the presentation up to the pelvis-to-neck line
                    // projected onto the plane facing forward. Pitch does the same around the
                    // right axis.
                    roll.Add(Vector3.SignedAngle(frame.up, Vector3.ProjectOnPlane(spine, frame.forward), frame.forward));
                    // rollT10 is appended only alongside roll, which keeps their indices paired.
                    rollT10.Add(Time.time - start + delay);
                    pitch.Add(Vector3.SignedAngle(frame.up, Vector3.ProjectOnPlane(spine, frame.right), frame.right));
                }
            }
        }

        private static string Window10Roll(List<float> roll, float from, float to, float offset)
        {
            var inWindow = new List<float>();
            // The loop stops at the shorter list, so any unpaired roll samples are ignored.
            for (int i = 0; i < roll.Count && i < rollT10.Count; i++)
            {
                var time = rollT10[i] - offset;
                // Both bounds are inclusive, so a sample at exactly 1.5 s counts in both the cast
                // window and the settle window.
                if (time >= from && time <= to) inWindow.Add(roll[i]);
            }
            return "[" + from + "-" + to + "s] min=" + Min10(inWindow) + " max=" + Max10(inWindow) + " sd=" + Sd10(inWindow) + " n=" + inWindow.Count;
        }

        private static string Min10(List<float> l)
        {
            // An empty list prints as 0.0.
            return (l.Count > 0 ? l.Min() : 0f).ToString("F1");
        }

        private static string Max10(List<float> l)
        {
            return (l.Count > 0 ? l.Max() : 0f).ToString("F1");
        }

        private static string Sd10(List<float> l)
        {
            // Fewer than two samples print as 0.
            if (l.Count < 2) return "0";
            var mean = l.Average();
            // This is the population deviation, dividing by the count. For example, [1, 3] has
            // mean 2 and gives 1.00.
            return Mathf.Sqrt(l.Sum(x => (x - mean) * (x - mean)) / l.Count).ToString("F2");
        }

        private static IEnumerator Pass10Perf(Vector3 home)
        {
            // PA and PB share the setup and the frame-rate restore, and each part runs only when
            // its own name is selected.
            if (Pass08Section("PA") || Pass08Section("PB"))
            {
                var rinput = actor.GetComponent<FixtureAim>();
                var rsage = actor.GetComponent<SageController>();
                var rslot = actor.GetComponent<ExtraSkillLocator>().extraSecond;
                var cap = Application.targetFrameRate; var vsync = QualitySettings.vSyncCount;
                try
                {
                    Application.targetFrameRate = -1; QualitySettings.vSyncCount = 0;
                    Log("PERF10 screen=" + Screen.width + "x" + Screen.height + " mode=" + Screen.fullScreenMode);
                    ClearOil();
                    if (rsage.Active) rsage.End();
                    Place(home);
                    rinput.Aim = aimForward;
                    rinput.Move = Vector3.zero;
                    rinput.Primary = false;
                    yield return new WaitForSeconds(1.5f);
                    // PA runs the normal form and then the sage form, each with hits and then
                    // misses, three times over. That gives 12 cast windows plus the idle windows.
                    if (Pass08Section("PA"))
                    {
                        yield return Window10("A_Idle", 3.0f, null);
                        foreach (var form in new[] { false, true })
                        {
                            if (form)
                            {
                                rslot.stock = 1; rsage.Begin();
                                yield return new WaitForSeconds(3.0f);
                            }
                            else if (rsage.Active) rsage.End();
                            if (form) yield return Window10("A_IdleSage", 2.0f, null);
                            foreach (var hit in new[] { true, false })
                            {
                                for (int rep = 0; rep < 3; rep++)
                                {
                                    Place(home);
                                    rinput.Aim = aimForward;
                                    yield return new WaitForSeconds(0.3f);
                                    RoR2.CharacterMaster target = null;
                                    // The target stands 5 units ahead in sage form and 3 units
                                    // ahead in normal form.
                                    var dist = form ? 5f : 3f;
                                    if (hit)
                                    {
                                        target = Target("BeetleMaster", actor.corePosition + aimForward * dist);
                                        yield return new WaitForSeconds(1.0f);
                                        // victim is set only for hit runs and cleared after each
                                        // run.
                                        victim = target.GetBody();
                                        Freeze(victim, actor.corePosition + aimForward * dist);
                                    }
                                    yield return new WaitForSeconds(0.5f);
                                    weapon.SetNextState(new Combo { stage = 3 });
                                    // The lambda reports whether a RasenganDelivery owned by the
                                    // actor currently exists.
                                    yield return Window10("A_" + (form ? "Sage" : "Normal") + "_" + (hit ? "Hit" : "Miss") + rep, 2.4f, () => UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Any(x => x.Body == actor));
                                    // A spawned target is removed before the next repetition, so
                                    // the runs do not stack enemies.
                                    if (target) DestroyTarget(target);
                                    victim = null;
                                    yield return new WaitForSeconds(0.6f);
                                    target = null;
                                }
                            }
                        }
                        if (rsage.Active) rsage.End();
                        yield return new WaitForSeconds(0.5f);
                    }
                    if (Pass08Section("PB"))
                    {
                        rslot.stock = 1; rsage.Begin();
                        yield return new WaitForSeconds(3.0f);
                        Place(home);
                        rinput.Aim = aimForward;
                        yield return new WaitForSeconds(0.5f);
                        yield return Window10("B_IdleSage", 2.0f, null);
                        for (int rep = 0; rep < 3; rep++)
                        {
                            ClearOil();
                            Place(home);
                            rinput.Aim = aimForward;
                            // Sage form is entered again if it ended during the previous
                            // repetition, with the same 3 s settle.
                            if (!rsage.Active) { rslot.stock = 1; rsage.Begin(); yield return new WaitForSeconds(3.0f); }
                            yield return new WaitForSeconds(1.2f);
                            weapon.SetNextState(new Goemon());
                            // The lambda reports whether any GoemonBeam exists at that moment.
                            yield return Window10("B_Goemon" + rep, 4.2f, () => UnityEngine.Object.FindObjectsOfType<GoemonBeam>().Length > 0);
                            yield return new WaitForEndOfFrame();
                            // Only the first repetition saves a screenshot.
                            if (rep == 0) ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "PB_AfterBeams.png"));
                            yield return new WaitForSeconds(1.0f);
                        }
                        ClearOil();
                        if (rsage.Active) rsage.End();
                        yield return new WaitForSeconds(1.0f);
                    }
                }
                finally { Application.targetFrameRate = cap; QualitySettings.vSyncCount = vsync; }
            }
        }

        // Torso lean of a stage-3 cast while strafing, in each form: Torso10 samples it and
        // Window10Roll sums up the cast and the settle after it. Runs when RUN_JIRAIYA_PASS08 names TR.
        private static IEnumerator Pass10Sections(Vector3 home)
        {
            if (!Pass08Section("TR")) yield break;
            var input = actor.GetComponent<FixtureAim>();
            var sage = actor.GetComponent<SageController>();
            var slot = actor.GetComponent<ExtraSkillLocator>().extraSecond;
            foreach (var form in new[] { false, true })
            {
                if (form) { slot.stock = 1; sage.Begin(); yield return new WaitForSeconds(3.0f); }
                else if (sage.Active) sage.End();
                Place(home); input.Aim = aimForward; input.Move = Vector3.zero;
                yield return new WaitForSeconds(0.5f);
                // roll and rollT10 start empty together, as Window10Roll pairs them by index.
                var roll = new List<float>(); var pitch = new List<float>(); rollT10.Clear();
                // Torso10 runs as its own coroutine, so sampling goes on while this one drives the
                // strafe and the cast. Its 3.0 s spans the 1.5 s strafe and most of the 1.6 s
                // wait.
                Plugin.Instance.StartCoroutine(Torso10(roll, pitch, 3.0f));
                // The actor strafes along aimSide while the stage-3 Combo starts.
                input.Move = aimSide; weapon.SetNextState(new Combo { stage = 3 });
                yield return new WaitForSeconds(1.5f);
                input.Move = Vector3.zero;
                yield return new WaitForSeconds(1.6f);
                // The offset is 0 because Torso10 was started with no delay.
                Log("TORSO10 " + (form ? "Sage" : "Normal") + " cast " + Window10Roll(roll, 0f, 1.5f, 0f) + " settle " + Window10Roll(roll, 1.5f, 3f, 0f) + " pitch min=" + Min10(pitch) + " max=" + Max10(pitch) + " sd=" + Sd10(pitch));
            }
            if (sage.Active) sage.End();
        }

        private static float Median10(List<float> l)
        {
            if (l.Count == 0) return 0;
            // For even counts this takes the upper middle value. For example, [4, 1, 3, 2] sorts
            // to [1, 2, 3, 4] and gives 3. The input list is left unsorted.
            var s = l.OrderBy(x => x).ToList(); return s[s.Count / 2];
        }

        private static bool FullTiming
        {
            // This is true unless a RUN_JIRAIYA_FOCUSED file exists in Media.Assets.
            get { return !File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_FOCUSED")); }
        }

        // Public experience test: invoke effects and whole-state behavior instead of inferring them.
        public static void Init()
        {
            // The test runs only when a RUN_JIRAIYA_QA file exists, and its trimmed text is the
            // path of the evidence folder.
            var marker = Path.Combine(Media.Assets, "RUN_JIRAIYA_QA");
            if (!File.Exists(marker)) return;
            evidence = File.ReadAllText(marker).Trim();
            Directory.CreateDirectory(evidence);
            // Apply runs after the controller's own Update and FixedUpdate, with false and true,
            // so the fixture input is applied after the controller has run.
            On.RoR2.PlayerCharacterMasterController.Update += (orig, self) =>
            {
                orig(self);
                self.master?.GetBody()?.GetComponent<FixtureAim>()?.Apply(false);
            };
            On.RoR2.PlayerCharacterMasterController.FixedUpdate += (orig, self) =>
            {
                orig(self);
                self.master?.GetBody()?.GetComponent<FixtureAim>()?.Apply(true);
            };
            // RunTest starts once the game has finished loading.
            RoR2.RoR2Application.onLoad += () => Plugin.Instance.StartCoroutine(RunTest());
        }

        private static void Log(string text)
        {
            Plugin.Instance.Log.LogInfo("JIRAIYA_TEST " + text);
            // Each line goes both to the plugin log, with a JIRAIYA_TEST prefix, and to
            // results.txt in the evidence folder.
            File.AppendAllText(Path.Combine(evidence, "results.txt"), text + "\n");
        }

        private static void Check(string name, bool ok, string detail = "")
        {
            // The result is logged with a PASS or FAIL prefix followed by the name and the detail.
            Log((ok ? "PASS " : "FAIL ") + name + " " + detail);
        }
    }
}
