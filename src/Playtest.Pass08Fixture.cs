/*
 * Runs a scripted playtest as one coroutine: it moves and aims the player character through timed
 * ability scenarios, records each scenario with Shoot, and logs pass or fail results through
 * Check. The frame rate is held at 60 and a TakeDamage hook feeding RecordDamage is installed
 * first; the finally block puts the saved frame rate back when the enumerator finishes or is
 * disposed. The setup computes aimForward and aimSide, and the lettered sections read them. Each
 * section runs only when Pass08Section enables its letter, and sections share the fields actor,
 * weapon, victim, hits and blocks. The Pass09 and Pass10 passes follow, and a last check looks for
 * leftover beams.
 */
using EntityStates;
using ExtraSkillSlots;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod
{
    public static partial class Playtest
    {
        /// <summary>
        /// Runs each lettered section that Pass08Section enables, in a fixed order, then the
        /// Pass09/Pass10 passes. Sections reuse aimForward and aimSide, so the setup steps before them
        /// must run first.
        /// </summary>
        static IEnumerator Pass08Fixture(Vector3 home)
        {
            // The current frame-rate target is kept in saved so the finally block can restore it
            // after the fixed 60 fps run.
            int saved = Application.targetFrameRate;
            Application.targetFrameRate = 60;
            // The hook goes in before any section runs, so damage dealt in every scenario passes
            // through RecordDamage.
            On.RoR2.HealthComponent.TakeDamage += RecordDamage;
            // These components are fetched once: ctl takes the scripted inputs (Move, Aim,
            // Primary, Sprint), sage enters and leaves sage form, slot is the second extra skill
            // slot whose stock is set by hand, and oil is cleared between scenarios.
            var ctl = actor.GetComponent<FixtureAim>();
            var sage = actor.GetComponent<SageController>();
            var slot = actor.GetComponent<ExtraSkillLocator>().extraSecond;
            var oil = actor.GetComponent<SummonOwner>();

            try
            {
                var wait1 = new WaitForSeconds(0.3f);
                // The camera is pitched and given 0.3 s to settle so the CameraAim read below uses
                // the new pitch.
                CameraPitch(15f);
                yield return wait1;
                // aimForward is the camera aim flattened to the horizontal plane. aimSide = up × aimForward,
                // which in Unity's axes points to the character's right; for example aimForward (0,0,1)
                // gives (1,0,0).
                aimForward = Vector3.ProjectOnPlane(CameraAim(), Vector3.up).normalized; aimSide = Vector3.Cross(Vector3.up, aimForward);
                ctl.Aim = aimForward; actor.characterDirection.forward = aimForward;
                // The platform is widened to 500 by 500, and SyncTransforms makes physics see the
                // larger collider at once, before Place and the ground probes run.
                GameObject.Find("Jiraiya isolated QA platform").transform.localScale = new Vector3(500, 1, 500); Physics.SyncTransforms();
                // All inputs are reset so no movement, firing or sprint carries into the first
                // section, then 1.5 s lets the character settle.
                ClearTargets(); Place(home); ctl.Move = Vector3.zero; ctl.Aim = aimForward; ctl.Primary = false; ctl.Sprint = false;
                yield return new WaitForSeconds(1.5f);

                // Section G records the Goemon ability from five camera setups in sage form.
                if (Pass08Section("G"))
                {
                    // Every section that enters sage form gives the extra slot one stock before
                    // calling sage.Begin.
                    slot.stock = 1; sage.Begin(); Place(home);
                    yield return new WaitForSeconds(0.8f);
                    foreach (var cam in new[] { "Game", "Side", "Front", "High", "GameStrafe" })
                    {
                        // Only the Game views follow the live camera aim; fixed views keep aimForward.
                        // Only GameStrafe moves, sideways along aimSide.
                        string lc = cam; Place(home); ctl.Aim = lc.StartsWith("Game") ? CameraAim() : aimForward; ctl.Move = lc == "GameStrafe" ? aimSide : Vector3.zero;
                        yield return new WaitForSeconds(0.3f);
                        // If sage form ended during an earlier view, it is restarted with a fresh
                        // stock before the ability is queued.
                        if (!sage.Active)
                        {
                            slot.stock = 1;
                            sage.Begin();
                            yield return new WaitForSeconds(0.3f);
                        }
                        // The state is queued just before Shoot, so the capture starts with the
                        // ability.
                        weapon.SetNextState(new Goemon());
                        if (lc.StartsWith("Game")) yield return Shoot("G_" + lc, 3.4f, null, Vector3.zero, true, GoemonNote, 0.05f);
                        else if (lc == "Side") yield return Shoot("G_Side", 3.4f, () => actor.corePosition + aimForward * 8f, new Vector3(20f, 1.5f, 0f), false, GoemonNote, 0.05f);
                        else if (lc == "Front") yield return Shoot("G_Front", 3.4f, () => actor.corePosition + Vector3.up * 0.7f, new Vector3(1.5f, 0.6f, 6.5f), false, GoemonNote, 0.05f);
                        else yield return Shoot("G_High", 3.4f, () => actor.corePosition + aimForward * 9f, new Vector3(0, 24f, -10f), false, GoemonNote, 0.05f);
                        // Strafing stops and oil is cleared, so each view starts without leftovers
                        // from the previous one.
                        ctl.Move = Vector3.zero; ClearOil(); yield return new WaitForSeconds(0.6f);
                    }
                    // Aim goes back to the fixed forward and sage form is ended, so later sections
                    // start in normal form.
                    ctl.Aim = aimForward; if (sage.Active) sage.End();
                    yield return new WaitForSeconds(0.4f);
                }

                // Section T records the SagePrepare transformation standing, sprinting, sprinting
                // seen from the side, and up close.
                if (Pass08Section("T"))
                {
                    foreach (var camera in new[] { "Stand", "Sprint", "SprintSide", "Close" })
                    {
                        // Sage form, oil and every existing Gamaken summon are removed first, so
                        // each run transforms from normal form with no earlier summon present.
                        var m = camera; if (sage.Active) sage.End(); oil.Clear();
                        foreach (var staleSummon in UnityEngine.Object.FindObjectsOfType<SummonActor>().Where(x => x.kind == SummonKind.Gamaken).ToArray()) NetworkServer.Destroy(staleSummon.gameObject);
                        Place(home); ctl.Aim = aimForward; ctl.Move = Vector3.zero; ctl.Sprint = false;
                        yield return new WaitForSeconds(0.6f);
                        // Sprint variants sprint forward for 1 s before the transformation so it
                        // begins at full sprint speed, and the speed at that point is logged as a
                        // baseline.
                        if (m.StartsWith("Sprint"))
                        {
                            ctl.Move = aimForward; ctl.Sprint = true;
                            yield return new WaitForSeconds(1f);
                            Log("R7_BASELINE_SPRINT " + TransformNote());
                        }
                        slot.stock = 1;
                        weapon.SetNextState(new SagePrepare());
                        if (m == "SprintSide")
                        {
                            yield return Shoot("T_SprintSide", 2.9f, () => actor.corePosition + Vector3.up * 0.3f, new Vector3(4.5f, 0.5f, 1.2f), false, TransformNote, 0.05f);
                        }
                        else if (m == "Close")
                        {
                            yield return Shoot("T_Close", 2.9f, () => actor.corePosition + Vector3.up * 0.6f, new Vector3(1.2f, 0.4f, 5f), false, TransformNote, 0.033f);
                        }
                        else
                        {
                            // The sampler runs alongside the shot. Its 2.5 s ends inside Shoot's
                            // 2.9 s.
                            var speeds = new List<float>();
                            ((MonoBehaviour)Plugin.Instance).StartCoroutine(SampleSpeed(speeds, 2.5f));
                            yield return Shoot("T_" + m, 2.9f, null, Vector3.zero, true, TransformNote, 0.05f);
                            if (m == "Sprint")
                            {
                                Log("R7_SPEEDS " + string.Join(",", speeds.Select(s => s.ToString("F2"))));
                                // Passes only with more than five samples and every sample after
                                // the first two above 9.5; for samples 3.1, 8.0, 10.1, 10.2, 10.0,
                                // 10.15 the first two are skipped and min=10.00 passes. With two
                                // or fewer samples the minimum is reported as 0 instead of taking
                                // Min of an empty sequence.
                                Check("R7_SprintSpeedDuringCharge", speeds.Count > 5 && speeds.Skip(2).All(s => s > 9.5f), "min=" + (speeds.Count > 2 ? speeds.Skip(2).Min().ToString("F2") : "0") + " expectedSprint~" + 10.15f.ToString("F2"));
                            }
                        }
                        ctl.Sprint = false; ctl.Move = Vector3.zero; yield return new WaitForSeconds(0.4f);
                        // After each variant the character must still be in sage form and carry
                        // SageBuff.
                        Check("R6_SageAfter_" + m, sage.Active && actor.HasBuff(Plugin.SageBuff), "");
                        if (m == "Stand")
                        {
                            // WaitForEndOfFrame lets the frame finish rendering, so the screenshot
                            // includes the HUD; only the Stand run saves it.
                            yield return new WaitForEndOfFrame();
                            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "T_HUD_Sage.png"));
                            yield return new WaitForSeconds(0.3f);
                        }
                    }
                    if (sage.Active) sage.End(); oil.Clear();
                    yield return new WaitForSeconds(0.5f);
                }

                // Section K records the Gamaken summon from several views with witness monsters
                // firing at it, then on a tilted slope, and finally checks that blocks was
                // counted.
                if (Pass08Section("K"))
                {
                    var slopeCenter = Vector3.zero;
                    // Reports the age and Blocks count of the first Gamaken summon found, or
                    // "none" when there is none.
                    Func<string> slopeNote = () => { var block = UnityEngine.Object.FindObjectsOfType<SummonActor>().FirstOrDefault(x => x.kind == SummonKind.Gamaken); return block ? "age=" + (SageController.Now - block.started).ToString("F2") + " blocks=" + block.Blocks.ToString() : "none"; };
                    // Camera target 2.2 units above the first Gamaken summon, or the actor's core
                    // when no summon exists.
                    Func<Vector3> slopeBlockPos = () => { var block = UnityEngine.Object.FindObjectsOfType<SummonActor>().FirstOrDefault(x => x.kind == SummonKind.Gamaken); return block ? block.transform.position + Vector3.up * 2.2f : actor.corePosition; };
                    // Witnesses spawn 8 units along world z from home, not along aimForward.
                    Func<CharacterMaster[]> witnesses = () => MonsterWave.Start(actor, home + new Vector3(0, 0, 8));
                    // Leftover Gamaken summons are destroyed so that slopeNote and slopeBlockPos
                    // find only the one made in this section.
                    foreach (var stale in UnityEngine.Object.FindObjectsOfType<SummonActor>().Where(x => x.kind == SummonKind.Gamaken).ToArray()) UnityEngine.Networking.NetworkServer.Destroy(stale.gameObject);
                    yield return new WaitForSeconds(1.2f);
                    Place(home); ctl.Aim = aimForward;
                    yield return new WaitForSeconds(0.3f);
                    CharacterMaster[] spawned = witnesses();
                    yield return new WaitForSeconds(0.5f);
                    // FireAtKen runs alongside the capture for 9 s, slightly longer than the 8.6 s
                    // shot.
                    weapon.SetNextState(new SagePrepare());
                    ((MonoBehaviour)Plugin.Instance).StartCoroutine(FireAtKen(spawned, 9f));
                    yield return Shoot("K_Game", 8.6f, null, Vector3.zero, true, slopeNote, 0.05f);
                    foreach (var master in spawned) DestroyTarget(master);
                    if (sage.Active) sage.End();
                    yield return new WaitForSeconds(1f);
                    foreach (var cam in new[] { "Side", "Front", "Foot" })
                    {
                        string c = cam;
                        Place(home);
                        yield return new WaitForSeconds(0.2f);
                        // Only the Side view spawns witnesses; Front and Foot use an empty array,
                        // so FireAtKen is not started and the destroy loop does nothing.
                        spawned = c == "Side" ? witnesses() : new CharacterMaster[0];
                        yield return new WaitForSeconds(0.3f);
                        // A kind-3 summon is placed on the ground 10 units ahead, turned 35
                        // degrees off aimForward.
                        SummonActor.Spawn(actor, SummonKind.Gamaken, Combat.Ground(home + aimForward * 10f, 80f), Quaternion.AngleAxis(-35, Vector3.up) * aimForward, .68f, false, 1);
                        if (spawned.Length > 0) ((MonoBehaviour)Plugin.Instance).StartCoroutine(FireAtKen(spawned, 8.5f));
                        // Camera offset per view: Side sits 16 units out, Front 13 units along z,
                        // Foot low and close.
                        Vector3 k; k = c == "Side" ? new Vector3(16, 1.5f, -1) : c == "Front" ? new Vector3(2f, 1.2f, 13f) : new Vector3(5f, 0.6f, 1.5f);
                        // The Foot view targets the summon 0.4 units above its base instead of the
                        // 2.2 used by slopeBlockPos.
                        Func<Vector3> aim = c == "Foot" ? () => { var sm = UnityEngine.Object.FindObjectsOfType<SummonActor>().FirstOrDefault(x => x.kind == SummonKind.Gamaken); return sm ? sm.transform.position + Vector3.up * .4f : actor.corePosition; } : slopeBlockPos;
                        yield return Shoot("K_" + c, 8.1f, aim, k, false, slopeNote, 0.1f);
                        foreach (var master in spawned) DestroyTarget(master);
                        yield return new WaitForSeconds(0.5f);
                    }
                    // The cube is put on the world layer so that Combat.Ground can land on it.
                    var slope = GameObject.CreatePrimitive(PrimitiveType.Cube); slope.layer = RoR2.LayerIndex.world.intVal;
                    slope.transform.position = home + aimForward * 40f + Vector3.up * 1.2f;
                    // The slab faces aimForward and is tilted 10 degrees about its x axis, making
                    // a slope 40 units ahead.
                    slope.transform.rotation = Quaternion.LookRotation(aimForward) * Quaternion.Euler(-10, 0, 0);
                    slope.transform.localScale = new Vector3(30, 1, 30);
                    slope.GetComponent<Renderer>().material.color = new Color(.24f, .26f, .22f);
                    // Transforms are synced before Combat.Ground so the probe sees the slab at its
                    // new place and tilt.
                    Physics.SyncTransforms();
                    slopeCenter = Combat.Ground(home + aimForward * 40f, 80f);
                    // The summon is placed at the slab's ground point, turned 90 degrees from
                    // aimForward so it sits across the slope.
                    SummonActor.Spawn(actor, SummonKind.Gamaken, slopeCenter, Quaternion.AngleAxis(90, Vector3.up) * aimForward, .68f, false, 1);
                    yield return Shoot("K_Slope", 4f, () => slopeCenter + Vector3.up * 2.2f + aimForward * (-0.9f), new Vector3(6f, 0.8f, 0f), false, slopeNote, 0.25f);

                    // The slab is destroyed and oil cleared so later sections start on the flat
                    // platform.
                    UnityEngine.Object.Destroy(slope); oil.Clear();
                    yield return new WaitForSeconds(0.5f);
                    // Passes only if blocks is above zero once the K views have finished.
                    Check("K_BlocksRecorded", blocks > 0, "blocks=" + blocks);
                }

                // Section R checks that combo stage 3 hits a frozen target exactly once, in normal
                // and sage form, in light and dark, then times the attack across attack speeds.
                if (Pass08Section("R"))
                {
                    foreach (var dark in new bool[] { false, true })
                    {
                        if (dark) yield return Dark(true);
                        foreach (var sageForm in new bool[] { false, true })
                        {
                            if (sageForm) { slot.stock = 1; sage.Begin(); } else if (sage.Active) sage.End();
                            yield return new WaitForSeconds(0.4f);
                            Place(home);
                            yield return new WaitForSeconds(0.3f);
                            // The target stands 5 units ahead in sage form and 3 in normal form,
                            // and Freeze holds it at that distance.
                            float reach = sageForm ? 5 : 3;
                            var blocker = Target("BeetleMaster", actor.corePosition + aimForward * reach);
                            yield return new WaitForSeconds(1f);
                            victim = blocker.GetBody(); Freeze(victim, actor.corePosition + aimForward * reach);
                            string label = "R_" + (sageForm ? "Sage" : "Normal") + (dark ? "_Dark" : "");
                            // hits is reset right before stage 3, so the check counts only this
                            // attack. Exactly one hit is expected.
                            hits = 0; weapon.SetNextState(new Combo { stage = 3 });
                            // Capture time is the per-form base time plus 0.3 s: 0.96 + 0.3 = 1.26
                            // s in normal form, 1.02 + 0.3 = 1.32 s in sage form.
                            yield return Shoot(label + "_Game", (sageForm ? 1.02f : .96f) + .3f, null, Vector3.zero, true, RasenganNote, 0f);
                            Check(label + "_OneHit", hits == 1, "hits=" + hits);
                            // The close-up view is recorded only in light conditions; the dark
                            // pass records the Game view alone.
                            if (!dark)
                            {
                                yield return new WaitForSeconds(0.3f);
                                hits = 0; weapon.SetNextState(new Combo { stage = 3 });
                                yield return Shoot(label + "_Close", (sageForm ? 1.02f : .96f) + .3f, () => actor.corePosition + Vector3.up * (sageForm ? 1.2f : 0.6f), sageForm ? new Vector3(4.5f, 1.2f, 7f) : new Vector3(1.2f, 0.4f, 2.2f), false, RasenganNote, 0f);
                            }
                            DestroyTarget(blocker); victim = null;
                            yield return new WaitForSeconds(0.3f);
                        }
                        // Dark(false) undoes the dark setting before the next pass or the timing
                        // runs.
                        if (dark) yield return Dark(false);
                    }
                    // The timing runs cover two forms, attack speeds 1 and 3, and a hit and a miss
                    // case: eight checks of each kind.
                    foreach (var sageForm in new bool[] { false, true })
                    {
                        if (sageForm) { slot.stock = 1; sage.Begin(); } else if (sage.Active) sage.End();
                        yield return new WaitForSeconds(0.4f);
                        var attackSpeeds = new float[] { 1f, 3f };
                        foreach (var attackSpeed in attackSpeeds) foreach (var hit in new[] { true, false })
                        {
                            actor.baseAttackSpeed = attackSpeed; actor.RecalculateStats(); Place(home);
                            yield return new WaitForSeconds(0.2f);
                            CharacterMaster blocker = null; int reach = sageForm ? 5 : 3;
                            if (hit)
                            {
                                blocker = Target("BeetleMaster", actor.corePosition + aimForward * reach);
                                yield return new WaitForSeconds(1f);
                                victim = blocker.GetBody(); Freeze(victim, actor.corePosition + aimForward * reach);
                            }
                            hits = 0; weapon.SetNextState(new Combo { stage = 3 });
                            // Waits the base time divided by attack speed plus 0.4 s; sage at
                            // speed 3 waits 1.02 / 3 + 0.4 = 0.74 s, normal at speed 1 waits 1.36
                            // s.
                            yield return new WaitForSeconds((sageForm ? 1.02f : .96f) / attackSpeed + .4f);
                            string label = "R_Timing_" + (sageForm ? "Sage" : "Normal") + "_AS" + attackSpeed + "_" + (hit ? "Hit" : "Miss");
                            // A hit case expects exactly one hit; a miss case, with no target
                            // placed, expects none.
                            Check(label + "_OneHit", hits == (hit ? 1 : 0), "hits=" + hits);
                            // No RasenganDelivery belonging to the actor may remain after the
                            // attack.
                            Check(label + "_Clean", !UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Any(x => x.Body == actor), "");
                            if (blocker) DestroyTarget(blocker);
                            victim = null;
                        }
                        // Base attack speed goes back to 1 after each form so later scenarios are
                        // not sped up.
                        actor.baseAttackSpeed = 1f; actor.RecalculateStats();
                    }
                    if (sage.Active) sage.End();
                    yield return new WaitForSeconds(0.3f);
                }

                // Section D repeats the single-hit Game-view check for each form, with no dark or
                // close-up views.
                if (Pass08Section("D"))
                {
                    foreach (var sageForm in new bool[] { false, true })
                    {
                        if (sageForm) { slot.stock = 1; sage.Begin(); } else if (sage.Active) sage.End();
                        yield return new WaitForSeconds(0.4f);
                        Place(home);
                        yield return new WaitForSeconds(0.3f);
                        float reach = sageForm ? 5 : 3;
                        var blocker = Target("BeetleMaster", actor.corePosition + aimForward * reach);
                        yield return new WaitForSeconds(1f);
                        victim = blocker.GetBody(); Freeze(victim, actor.corePosition + aimForward * reach);
                        hits = 0; weapon.SetNextState(new Combo { stage = 3 });
                        yield return Shoot("D_" + (sageForm ? "Sage" : "Normal") + "_Game", (sageForm ? 1.02f : .96f) + .3f, null, Vector3.zero, true, RasenganNote, 0f);
                        Check("D_" + (sageForm ? "Sage" : "Normal") + "_OneHit", hits == 1, "hits=" + hits);
                        DestroyTarget(blocker); victim = null;
                        yield return new WaitForSeconds(0.3f);
                    }
                    if (sage.Active) sage.End();
                    yield return new WaitForSeconds(0.3f);
                }

                // Section H records the extra slot and the secondary skill as each is emptied for
                // 1 s and then given one stock again, plus an idle shot.
                if (Pass08Section("H"))
                {
                    Place(home); ctl.Aim = aimForward;
                    yield return new WaitForSeconds(0.5f);
                    slot.stock = 0; yield return new WaitForSeconds(1f); slot.stock = 1;
                    yield return Shoot("H_Cslot", .5f, null, Vector3.zero, true, () => "slot=" + slot.stock + " sage=" + sage.Active, 0f);
                    var m2 = actor.skillLocator.secondary; m2.stock = 0; yield return new WaitForSeconds(1f); m2.AddOneStock();
                    yield return Shoot("H_M2slot", .5f, null, Vector3.zero, true, () => "m2=" + m2.stock, 0f);
                    yield return Shoot("H_Idle", .3f, null, Vector3.zero, true, null, 0f);
                }

                // Section X walks through the abilities in normal form and then in sage form,
                // capturing HUD screenshots before, during and after sage form.
                if (Pass08Section("X"))
                {
                    Place(home); ctl.Aim = aimForward; if (sage.Active) sage.End();
                    yield return new WaitForSeconds(0.5f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "X_HUD_Normal.png"));
                    yield return new WaitForSeconds(0.5f);
                    var blocker = Target("BeetleMaster", home + aimForward * 6f);
                    yield return new WaitForSeconds(0.5f);
                    // Reports whether sage form is active and which state the weapon machine is
                    // in, or "none".
                    Func<string> branch = () => "sage=" + sage.Active + " state=" + (weapon.state != null ? weapon.state.GetType().Name : "none");
                    // Primary is held during the capture so the combo chains, and released
                    // afterwards.
                    ctl.Primary = true;
                    yield return Shoot("X_ComboChain", 3.4f, null, Vector3.zero, true, branch, 0.1f);
                    ctl.Primary = false;
                    yield return new WaitForSeconds(0.4f);
                    yield return RunState("Volley", new Volley(), 1.2f, branch);
                    yield return RunState("Volley2", new Volley(), 1.2f, branch);
                    yield return RunState("Kichi", new GamakichiLeap(), 3f, branch);
                    Place(home);
                    yield return new WaitForSeconds(0.5f);
                    yield return RunState("Hair", new Hair(), 1.6f, branch);
                    // The first extra slot gets one stock before GamabuntaCast is run.
                    actor.GetComponent<ExtraSkillLocator>().extraFirst.stock = 1;
                    yield return RunState("Bunta", new GamabuntaCast(), 5f, branch);
                    // Oil is cleared and the extra slot restocked before SagePrepare, so this run
                    // enters sage form for the sage half.
                    oil.Clear(); ClearOil(); slot.stock = 1;
                    yield return RunState("SagePrepare", new SagePrepare(), 3.2f, branch);
                    yield return new WaitForSeconds(0.4f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "X_HUD_Sage.png"));
                    yield return new WaitForSeconds(0.5f);
                    ctl.Primary = true;
                    yield return Shoot("X_SageComboChain", 3.8f, null, Vector3.zero, true, branch, 0.1f);
                    ctl.Primary = false;
                    yield return new WaitForSeconds(0.4f);
                    yield return RunState("SageVolley", new Volley(), 1.2f, branch);
                    yield return RunState("Goemon", new Goemon(), 3.4f, branch);
                    ClearOil();
                    yield return RunState("FrogSong", new FrogSong(), 2.2f, branch);
                    // Ending sage form right before the X_Revert capture records the switch back
                    // to normal form.
                    sage.End();
                    yield return Shoot("X_Revert", 1.2f, null, Vector3.zero, true, branch, 0.1f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "X_HUD_AfterRevert.png"));
                    yield return new WaitForSeconds(0.5f);
                    DestroyTarget(blocker); ClearOil(); oil.Clear();
                }

                // The later passes run inside the same try block, so the 60 fps cap and the damage
                // hook still apply to them.
                yield return Pass09Sections(home);
                yield return Pass10Perf(home);
                yield return Pass10Sections(home);
                // Once every pass is done, no GoemonBeam object may be left in the scene.
                Check("Pass08_NoLingeringBeams", UnityEngine.Object.FindObjectsOfType<GoemonBeam>().Length == 0, "");
            }
            finally
            {
                Application.targetFrameRate = saved;
            }
        }
    }
}
