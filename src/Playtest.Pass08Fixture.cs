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
            // The frame rate is pinned to 60 so the timed waits cover the same number of frames on
            // every machine. The finally block restores the saved value.
            int saved = Application.targetFrameRate;
            Application.targetFrameRate = 60;
            On.RoR2.HealthComponent.TakeDamage += RecordDamage;
            var ctl = actor.GetComponent<FixtureAim>();
            var sage = actor.GetComponent<SageController>();
            var slot = actor.GetComponent<ExtraSkillLocator>().extraSecond;
            var oil = actor.GetComponent<SummonOwner>();

            try
            {
                // Waits for the camera pitch to settle before its aim is read.
                var wait1 = new WaitForSeconds(0.3f);
                CameraPitch(15f);
                yield return wait1;
                // aimForward is the camera aim flattened to the horizontal plane. aimSide = up × aimForward,
                // which in Unity's axes points to the character's right; for example aimForward (0,0,1)
                // gives (1,0,0).
                aimForward = Vector3.ProjectOnPlane(CameraAim(), Vector3.up).normalized; aimSide = Vector3.Cross(Vector3.up, aimForward);
                ctl.Aim = aimForward; actor.characterDirection.forward = aimForward;
                // The platform is widened so sprint and slope runs stay on the ground.
                // SyncTransforms updates the colliders before the next ground query.
                GameObject.Find("Jiraiya isolated QA platform").transform.localScale = new Vector3(500, 1, 500); Physics.SyncTransforms();
                ClearTargets(); Place(home); ctl.Move = Vector3.zero; ctl.Aim = aimForward; ctl.Primary = false; ctl.Sprint = false;
                var wait2 = new WaitForSeconds(1.5f);
                yield return wait2;

                if (Pass08Section("G"))
                {
                    // Every Begin in this file is preceded by refilling the extra slot to one
                    // stock.
                    slot.stock = 1; sage.Begin(); Place(home);
                    var wait3 = new WaitForSeconds(0.8f);
                    yield return wait3;
                    foreach (var cam in new[] { "Game", "Side", "Front", "High", "GameStrafe" })
                    {
                        // Only the Game views follow the live camera aim; fixed views keep aimForward.
                        // Only GameStrafe moves, sideways along aimSide.
                        string lc = cam; Place(home); ctl.Aim = lc.StartsWith("Game") ? CameraAim() : aimForward; ctl.Move = lc == "GameStrafe" ? aimSide : Vector3.zero;
                        var wait4 = new WaitForSeconds(0.3f);
                        yield return wait4;
                        // Sage form can lapse during the previous view, so it is re-entered here.
                        // Otherwise that view would film the normal form.
                        if (!sage.Active)
                        {
                            slot.stock = 1;
                            sage.Begin();
                            var wait5 = new WaitForSeconds(0.3f);
                            yield return wait5;
                        }
                        // The state is queued just before Shoot, so the capture starts with the
                        // ability.
                        weapon.SetNextState(new Goemon());
                        if (lc.StartsWith("Game")) yield return Shoot("G_" + lc, 3.4f, null, Vector3.zero, true, GoemonNote, 0.05f);
                        else if (lc == "Side") yield return Shoot("G_Side", 3.4f, () => actor.corePosition + aimForward * 8f, new Vector3(20f, 1.5f, 0f), false, GoemonNote, 0.05f);
                        else if (lc == "Front") yield return Shoot("G_Front", 3.4f, () => actor.corePosition + Vector3.up * 0.7f, new Vector3(1.5f, 0.6f, 6.5f), false, GoemonNote, 0.05f);
                        else yield return Shoot("G_High", 3.4f, () => actor.corePosition + aimForward * 9f, new Vector3(0, 24f, -10f), false, GoemonNote, 0.05f);
                        // Strafing stops and oil is cleared between views, so one view's leftovers
                        // do not show in the next.
                        ctl.Move = Vector3.zero; ClearOil(); var waitCd = new WaitForSeconds(0.6f);
                        yield return waitCd;
                    }
                    ctl.Aim = aimForward; if (sage.Active) sage.End();
                    var waitRevert = new WaitForSeconds(0.4f);
                    yield return waitRevert;
                }

                if (Pass08Section("T"))
                {
                    foreach (var camera in new[] { "Stand", "Sprint", "SprintSide", "Close" })
                    {
                        // Each transform variant starts in normal form with no oil and no kind-3
                        // summons left from earlier runs.
                        var m = camera; if (sage.Active) sage.End(); oil.Clear();
                        foreach (var destroyStaleSummon08 in UnityEngine.Object.FindObjectsOfType<SummonActor>().Where(x => x.kind == SummonKind.Gamaken).ToArray()) NetworkServer.Destroy(destroyStaleSummon08.gameObject);
                        Place(home); ctl.Aim = aimForward; ctl.Move = Vector3.zero; ctl.Sprint = false;
                        var wait6 = new WaitForSeconds(0.6f);
                        yield return wait6;
                        // A full second of sprinting lets speed reach its steady value before the
                        // transform. The baseline is logged for comparison.
                        if (m.StartsWith("Sprint"))
                        {
                            ctl.Move = aimForward; ctl.Sprint = true;
                            var waitSprint = new WaitForSeconds(1f);
                            yield return waitSprint;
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
                            var speeds08 = new List<float>();
                            ((MonoBehaviour)Plugin.Instance).StartCoroutine(SampleSpeed(speeds08, 2.5f));
                            yield return Shoot("T_" + m, 2.9f, null, Vector3.zero, true, TransformNote, 0.05f);
                            if (m == "Sprint")
                            {
                                Log("R7_SPEEDS " + string.Join(",", speeds08.Select(s => s.ToString("F2"))));
                                // The first two samples are skipped. The test needs more than five
                                // samples, and every remaining one must be above 9.5 against an
                                // expected sprint of about 10.15. Min is only taken when more than
                                // two samples exist, because Min throws on an empty sequence.
                                Check("R7_SprintSpeedDuringCharge", speeds08.Count > 5 && speeds08.Skip(2).All(s => s > 9.5f), "min=" + (speeds08.Count > 2 ? speeds08.Skip(2).Min().ToString("F2") : "0") + " expectedSprint~" + 10.15f.ToString("F2"));
                            }
                        }
                        ctl.Sprint = false; ctl.Move = Vector3.zero; var wait7 = new WaitForSeconds(0.4f);
                        yield return wait7;
                        // Every variant must end in sage form with the sage buff applied.
                        Check("R6_SageAfter_" + m, sage.Active && actor.HasBuff(Plugin.SageBuff), "");
                        if (m == "Stand")
                        {
                            // The screenshot is taken at end of frame so the HUD has been drawn.
                            // The wait after it keeps the scene unchanged until the file is
                            // written.
                            var waitFrame = new WaitForEndOfFrame();
                            yield return waitFrame;
                            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "T_HUD_Sage.png"));
                            var waitShot = new WaitForSeconds(0.3f);
                            yield return waitShot;
                        }
                    }
                    if (sage.Active) sage.End(); oil.Clear();
                    var wait8 = new WaitForSeconds(0.5f);
                    yield return wait8;
                }

                if (Pass08Section("K"))
                {
                    var slopeCenter08 = Vector3.zero;
                    // Reports the first kind-3 summon's age and block count, or "none" when no
                    // such summon exists. Destroyed objects count as false here.
                    Func<string> slope08 = () => { var block = UnityEngine.Object.FindObjectsOfType<SummonActor>().FirstOrDefault(x => x.kind == SummonKind.Gamaken); return block ? "age=" + (SageController.Now - block.started).ToString("F2") + " blocks=" + block.Blocks.ToString() : "none"; };
                    // Frames a point 2.2 above the kind-3 summon. Falls back to the character's
                    // core when there is none.
                    Func<Vector3> slopeBlockPos08 = () => { var block = UnityEngine.Object.FindObjectsOfType<SummonActor>().FirstOrDefault(x => x.kind == SummonKind.Gamaken); return block ? block.transform.position + Vector3.up * 2.2f : actor.corePosition; };
                    // Witnesses spawn 8 units along world z from home, not along aimForward.
                    Func<CharacterMaster[]> witnesses08 = () => MonsterWave.Start(actor, home + new Vector3(0, 0, 8));
                    // Stale summons are removed, with a 1.2 s wait for the destroy to take effect,
                    // before the K runs count blocks.
                    foreach (var stale08 in UnityEngine.Object.FindObjectsOfType<SummonActor>().Where(x => x.kind == SummonKind.Gamaken).ToArray()) UnityEngine.Networking.NetworkServer.Destroy(stale08.gameObject);
                    var waitClear08 = new WaitForSeconds(1.2f);
                    yield return waitClear08;
                    Place(home); ctl.Aim = aimForward;
                    var waitPlace08 = new WaitForSeconds(0.3f);
                    yield return waitPlace08;
                    CharacterMaster[] spawned = witnesses08();
                    var waitSpawn08 = new WaitForSeconds(0.5f);
                    yield return waitSpawn08;
                    weapon.SetNextState(new SagePrepare());
                    ((MonoBehaviour)Plugin.Instance).StartCoroutine(FireAtKen(spawned, 9f));
                    yield return Shoot("K_Game", 8.6f, null, Vector3.zero, true, slope08, 0.05f);
                    foreach (var master08 in spawned) DestroyTarget(master08);
                    if (sage.Active) sage.End();
                    var wait9 = new WaitForSeconds(1f);
                    yield return wait9;
                    foreach (var cam in new[] { "Side", "Front", "Foot" })
                    {
                        string c = cam;
                        Place(home);
                        var waitCam08 = new WaitForSeconds(0.2f);
                        yield return waitCam08;
                        // Only the Side view gets witnesses. The other views get an empty array,
                        // so the cleanup loop does nothing and no firing starts.
                        spawned = c == "Side" ? witnesses08() : new CharacterMaster[0];
                        var waitWitness08 = new WaitForSeconds(0.3f);
                        yield return waitWitness08;
                        // A kind-3 summon is placed on the ground 10 units ahead, turned 35
                        // degrees off aimForward.
                        SummonActor.Spawn(actor, SummonKind.Gamaken, Combat.Ground(home + aimForward * 10f, 80f), Quaternion.AngleAxis(-35, Vector3.up) * aimForward, .68f, false, 1);
                        if (spawned.Length > 0) ((MonoBehaviour)Plugin.Instance).StartCoroutine(FireAtKen(spawned, 8.5f));
                        Vector3 k; k = c == "Side" ? new Vector3(16, 1.5f, -1) : c == "Front" ? new Vector3(2f, 1.2f, 13f) : new Vector3(5f, 0.6f, 1.5f);
                        // The Foot view frames just above the summon's base. The other views use
                        // the block position.
                        Func<Vector3> aim = c == "Foot" ? () => { var sm = UnityEngine.Object.FindObjectsOfType<SummonActor>().FirstOrDefault(x => x.kind == SummonKind.Gamaken); return sm ? sm.transform.position + Vector3.up * .4f : actor.corePosition; } : slopeBlockPos08;
                        yield return Shoot("K_" + c, 8.1f, aim, k, false, slope08, 0.1f);
                        foreach (var master08 in spawned) DestroyTarget(master08);
                        var waitCamEnd08 = new WaitForSeconds(0.5f);
                        yield return waitCamEnd08;
                    }
                    // A 30×30 slab on the world layer is created so the ground query hits it. It
                    // is pitched -10 degrees, so its surface rises away from the character.
                    var slopeGo08 = GameObject.CreatePrimitive(PrimitiveType.Cube); slopeGo08.layer = RoR2.LayerIndex.world.intVal;
                    slopeGo08.transform.position = home + aimForward * 40f + Vector3.up * 1.2f;
                    slopeGo08.transform.rotation = Quaternion.LookRotation(aimForward) * Quaternion.Euler(-10, 0, 0);
                    slopeGo08.transform.localScale = new Vector3(30, 1, 30);
                    slopeGo08.GetComponent<Renderer>().material.color = new Color(.24f, .26f, .22f);
                    // The new collider must be synced before Combat.Ground, or the query misses
                    // the slab.
                    Physics.SyncTransforms();
                    slopeCenter08 = Combat.Ground(home + aimForward * 40f, 80f);
                    // The summon is turned 90 degrees, so it stands across the slope.
                    SummonActor.Spawn(actor, SummonKind.Gamaken, slopeCenter08, Quaternion.AngleAxis(90, Vector3.up) * aimForward, .68f, false, 1);
                    yield return Shoot("K_Slope", 4f, () => slopeCenter08 + Vector3.up * 2.2f + aimForward * (-0.9f), new Vector3(6f, 0.8f, 0f), false, slope08, 0.25f);

                    UnityEngine.Object.Destroy(slopeGo08); oil.Clear();
                    var wait10 = new WaitForSeconds(0.5f);
                    yield return wait10;
                    // Passes only if blocks is above zero once the K views have finished.
                    Check("K_BlocksRecorded", blocks > 0, "blocks=" + blocks);
                }

                if (Pass08Section("R"))
                {
                    foreach (var dark08 in new bool[] { false, true })
                    {
                        // Each dark pass is switched on here and switched off again at the end of
                        // that pass.
                        if (dark08) yield return Dark08(true);
                        foreach (var sageForm08 in new bool[] { false, true })
                        {
                            if (sageForm08) { slot.stock = 1; sage.Begin(); } else if (sage.Active) sage.End();
                            var wait11 = new WaitForSeconds(0.4f);
                            yield return wait11;
                            Place(home);
                            var wait12 = new WaitForSeconds(0.3f);
                            yield return wait12;
                            // The target sits at 5 units in sage form and 3 in normal form. It is
                            // frozen there after a 1 s spawn delay.
                            float reach08 = sageForm08 ? 5 : 3;
                            var blocker08 = Target("BeetleMaster", actor.corePosition + aimForward * reach08);
                            var waitTarget08 = new WaitForSeconds(1f);
                            yield return waitTarget08;
                            victim = blocker08.GetBody(); Freeze(victim, actor.corePosition + aimForward * reach08);
                            string label08 = "R_" + (sageForm08 ? "Sage" : "Normal") + (dark08 ? "_Dark" : "");
                            // hits is reset right before stage 3, so the check counts only this
                            // attack. Exactly one hit is expected.
                            hits = 0; weapon.SetNextState(new Combo { stage = 3 });
                            // The capture runs for the combo length (1.02 s sage, 0.96 s normal)
                            // plus a 0.3 s margin.
                            yield return Shoot(label08 + "_Game", (sageForm08 ? 1.02f : .96f) + .3f, null, Vector3.zero, true, RasenganNote, 0f);
                            Check(label08 + "_OneHit", hits == 1, "hits=" + hits);
                            // The close view is only shot in the light pass.
                            if (!dark08)
                            {
                                var waitClose08 = new WaitForSeconds(0.3f);
                                yield return waitClose08;
                                hits = 0; weapon.SetNextState(new Combo { stage = 3 });
                                yield return Shoot(label08 + "_Close", (sageForm08 ? 1.02f : .96f) + .3f, () => actor.corePosition + Vector3.up * (sageForm08 ? 1.2f : 0.6f), sageForm08 ? new Vector3(4.5f, 1.2f, 7f) : new Vector3(1.2f, 0.4f, 2.2f), false, RasenganNote, 0f);
                            }
                            DestroyTarget(blocker08); victim = null;
                            var wait13 = new WaitForSeconds(0.3f);
                            yield return wait13;
                        }
                        if (dark08) yield return Dark08(false);
                    }
                    foreach (var sageForm08 in new bool[] { false, true })
                    {
                        if (sageForm08) { slot.stock = 1; sage.Begin(); } else if (sage.Active) sage.End();
                        var wait14 = new WaitForSeconds(0.4f);
                        yield return wait14;
                        // Two attack speeds times hit and miss gives four runs per form and eight
                        // in all.
                        var atkSpeeds08 = new float[] { 1f, 3f };
                        foreach (var aSpeed08 in atkSpeeds08) foreach (var hit08 in new[] { true, false })
                        {
                            actor.baseAttackSpeed = aSpeed08; actor.RecalculateStats(); Place(home);
                            var waitSpeed08 = new WaitForSeconds(0.2f);
                            yield return waitSpeed08;
                            CharacterMaster blocker08 = null; int reach08 = sageForm08 ? 5 : 3;
                            if (hit08)
                            {
                                blocker08 = Target("BeetleMaster", actor.corePosition + aimForward * reach08);
                                var waitTarget08 = new WaitForSeconds(1f);
                                yield return waitTarget08;
                                victim = blocker08.GetBody(); Freeze(victim, actor.corePosition + aimForward * reach08);
                            }
                            hits = 0; weapon.SetNextState(new Combo { stage = 3 });
                            // The wait shrinks with attack speed. For example, normal form at
                            // speed 3 waits 0.96/3 + 0.4 = 0.72 s.
                            var waitCombo08 = new WaitForSeconds((sageForm08 ? 1.02f : .96f) / aSpeed08 + .4f);
                            yield return waitCombo08;
                            string label08 = "R_Timing_" + (sageForm08 ? "Sage" : "Normal") + "_AS" + aSpeed08 + "_" + (hit08 ? "Hit" : "Miss");
                            // A miss run has no target and must record zero hits.
                            Check(label08 + "_OneHit", hits == (hit08 ? 1 : 0), "hits=" + hits);
                            // No RasenganDelivery belonging to the actor may remain after the
                            // attack.
                            Check(label08 + "_Clean", !UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Any(x => x.Body == actor), "");
                            // The blocker stays null on miss runs, so only hit runs destroy one.
                            if (blocker08) DestroyTarget(blocker08);
                            victim = null;
                        }
                        // Base attack speed goes back to 1 so later sections run at normal speed.
                        actor.baseAttackSpeed = 1f; actor.RecalculateStats();
                    }
                    if (sage.Active) sage.End();
                    var wait15 = new WaitForSeconds(0.3f);
                    yield return wait15;
                }

                if (Pass08Section("D"))
                {
                    foreach (var aSg08 in new bool[] { false, true })
                    {
                        if (aSg08) { slot.stock = 1; sage.Begin(); } else if (sage.Active) sage.End();
                        var wait16 = new WaitForSeconds(0.4f);
                        yield return wait16;
                        Place(home);
                        var waitPlace08 = new WaitForSeconds(0.3f);
                        yield return waitPlace08;
                        float reach08 = aSg08 ? 5 : 3;
                        var blocker08 = Target("BeetleMaster", actor.corePosition + aimForward * reach08);
                        var waitTarget08 = new WaitForSeconds(1f);
                        yield return waitTarget08;
                        victim = blocker08.GetBody(); Freeze(victim, actor.corePosition + aimForward * reach08);
                        hits = 0; weapon.SetNextState(new Combo { stage = 3 });
                        yield return Shoot("D_" + (aSg08 ? "Sage" : "Normal") + "_Game", (aSg08 ? 1.02f : .96f) + .3f, null, Vector3.zero, true, RasenganNote, 0f);
                        Check("D_" + (aSg08 ? "Sage" : "Normal") + "_OneHit", hits == 1, "hits=" + hits);
                        DestroyTarget(blocker08); victim = null;
                        var wait17 = new WaitForSeconds(0.3f);
                        yield return wait17;
                    }
                    if (sage.Active) sage.End();
                    var wait18 = new WaitForSeconds(0.3f);
                    yield return wait18;
                }

                if (Pass08Section("H"))
                {
                    Place(home); ctl.Aim = aimForward;
                    var waitH = new WaitForSeconds(0.5f); yield return waitH;
                    // The slot is emptied for a second and then refilled, so the capture follows
                    // the refill.
                    slot.stock = 0; var wait19 = new WaitForSeconds(1f); yield return wait19; slot.stock = 1;
                    yield return Shoot("H_Cslot", .5f, null, Vector3.zero, true, () => "slot=" + slot.stock + " sage=" + sage.Active, 0f);
                    // The secondary gets the same empty-then-refill treatment, through
                    // AddOneStock.
                    var m2 = actor.skillLocator.secondary; m2.stock = 0; var wait20 = new WaitForSeconds(1f); yield return wait20; m2.AddOneStock();
                    yield return Shoot("H_M2slot", .5f, null, Vector3.zero, true, () => "m2=" + m2.stock, 0f);
                    yield return Shoot("H_Idle", .3f, null, Vector3.zero, true, null, 0f);
                }

                if (Pass08Section("X"))
                {
                    Place(home); ctl.Aim = aimForward; if (sage.Active) sage.End();
                    var waitX1 = new WaitForSeconds(0.5f);
                    yield return waitX1;
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "X_HUD_Normal.png"));
                    var waitX2 = new WaitForSeconds(0.5f);
                    yield return waitX2;
                    var blocker08 = Target("BeetleMaster", home + aimForward * 6f);
                    var waitX3 = new WaitForSeconds(0.5f);
                    yield return waitX3;
                    // Reports the form and the current state's type name, or "none" when the
                    // machine has no state.
                    Func<string> branch = () => "sage=" + sage.Active + " state=" + (weapon.state != null ? weapon.state.GetType().Name : "none");
                    ctl.Primary = true;
                    yield return Shoot("X_ComboChain", 3.4f, null, Vector3.zero, true, branch, 0.1f);
                    ctl.Primary = false;
                    var waitX4 = new WaitForSeconds(0.4f);
                    yield return waitX4;
                    yield return RunState("Volley", new Volley(), 1.2f, branch);
                    yield return RunState("Volley2", new Volley(), 1.2f, branch);
                    yield return RunState("Kichi", new GamakichiLeap(), 3f, branch);
                    Place(home);
                    var waitX5 = new WaitForSeconds(0.5f);
                    yield return waitX5;
                    yield return RunState("Hair", new Hair(), 1.6f, branch);
                    // The first extra slot is refilled so GamabuntaCast has a stock to use.
                    actor.GetComponent<ExtraSkillLocator>().extraFirst.stock = 1;
                    yield return RunState("Bunta", new GamabuntaCast(), 5f, branch);
                    // Oil is cleared and the slot refilled before SagePrepare, so the transform
                    // starts clean.
                    oil.Clear(); ClearOil(); slot.stock = 1;
                    yield return RunState("SagePrepare", new SagePrepare(), 3.2f, branch);
                    var waitX6 = new WaitForSeconds(0.4f);
                    yield return waitX6;
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "X_HUD_Sage.png"));
                    var waitX7 = new WaitForSeconds(0.5f);
                    yield return waitX7;
                    ctl.Primary = true;
                    yield return Shoot("X_SageComboChain", 3.8f, null, Vector3.zero, true, branch, 0.1f);
                    ctl.Primary = false;
                    var waitX8 = new WaitForSeconds(0.4f);
                    yield return waitX8;
                    yield return RunState("SageVolley", new Volley(), 1.2f, branch);
                    yield return RunState("Goemon", new Goemon(), 3.4f, branch);
                    ClearOil();
                    yield return RunState("FrogSong", new FrogSong(), 2.2f, branch);
                    // Sage form is ended directly, and the following capture records the revert.
                    sage.End();
                    yield return Shoot("X_Revert", 1.2f, null, Vector3.zero, true, branch, 0.1f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "X_HUD_AfterRevert.png"));
                    var wait21 = new WaitForSeconds(0.5f);
                    yield return wait21;
                    DestroyTarget(blocker08); ClearOil(); oil.Clear();
                }

                yield return Pass09Sections(home);
                yield return Pass10Perf(home);
                yield return Pass10Sections(home);
                // After every pass, no Goemon beam may remain.
                Check("Pass08_NoLingeringBeams", UnityEngine.Object.FindObjectsOfType<GoemonBeam>().Length == 0, "");
            }
            finally
            {
                // Restored even when a pass throws, so the game does not stay pinned at 60.
                Application.targetFrameRate = saved;
            }
        }
    }
}
