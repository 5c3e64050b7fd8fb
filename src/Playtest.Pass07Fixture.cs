/*
 * Runs a scripted playtest as a coroutine, playing the enabled sections (R1, R2, R5, R3, R4, R6)
 * in that written order against the actor standing at a home point. Each section casts skill
 * states through weapon, spawns summons and BeetleMaster targets, and records logs, checks, camera
 * shots and screenshots into the evidence folder. Sections share static fields such as actor,
 * weapon, victim, hits, blocks, aimForward and aimSide, and call Place(home) between steps so each
 * starts from the same spot. For the whole run the frame rate is pinned at 60 and RecordDamage is
 * hooked into HealthComponent.TakeDamage. The finally block undoes both and calls Finish07 when
 * the iterator completes or is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using ExtraSkillSlots;
using HG;
using R2API;
using Rewired;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace JiraiyaMod {
    public static partial class Playtest {
        /// <summary>
        /// home is the ground point Place returns the actor to; every spawn, target and camera
        /// point is an offset from it or from the actor's core position along aimForward.
        /// </summary>
        static IEnumerator Pass07Fixture(Vector3 home) {
            // The previous rate is kept so the finally block can restore it.
            int oldTarget = Application.targetFrameRate;
            Application.targetFrameRate = 60;
            // The hook is added before the try, so the unhook in finally always matches an
            // installed handler.
            On.RoR2.HealthComponent.TakeDamage += RecordDamage;
            var aim = actor.GetComponent<FixtureAim>();
            var sage = actor.GetComponent<SageController>();
            // extraSecond's stock is set to 1 before every sage.Begin below, and zeroed in R4
            // before the Bunta cast.
            var extra = actor.GetComponent<ExtraSkillLocator>().extraSecond;
            var owner = actor.GetComponent<SummonOwner>();
            try {
                // The 0.3 s wait lets the new pitch take effect before CameraAim is read.
                CameraPitch(15f); yield return new WaitForSeconds(0.3f);
                // Projecting onto the horizontal plane strips the camera pitch: an aim of (0,
                // -0.26, 0.97) becomes (0, 0, 0.97), normalized to (0, 0, 1).
                var fw = Vector3.ProjectOnPlane(CameraAim(), Vector3.up); aimForward = fw.normalized;
                // Cross(up, forward) gives the level right-hand vector in Unity's axes. With aimForward
                // = (0,0,1), aimSide = (1,0,0).
                aimSide = Vector3.Cross(Vector3.up, aimForward); aim.Aim = aimForward; actor.characterDirection.forward = aimForward;
                // SyncTransforms pushes the new 500 by 500 scale to physics at once, so ground
                // queries made right after see the enlarged platform.
                GameObject.Find("Jiraiya isolated QA platform").transform.localScale = new Vector3(500, 1, 500); Physics.SyncTransforms();
                ClearTargets(); Place(home); aim.Move = Vector3.zero; aim.Aim = aimForward; aim.Primary = false;
                yield return new WaitForSeconds(1.5f);
                // R1 records the audio output to a wav while counting Sfx04.PoofPosts across each
                // summon's arrival and departure.
                if (Pass07Section("R1")) {
                    var path = Path.Combine(evidence, "R1-Poofs.wav");
                    Log("R1_CAPTURE_START " + AkSoundEngine.StartOutputCapture(path) + " t=" + Time.time);
                    // The counter is read before the cast so checks compare deltas: if PoofPosts
                    // was 4, arrival expects 5 and departure expects 6.
                    int post = Sfx04.PoofPosts; weapon.SetNextState(new GamakichiLeap());
                    Log("R1_MARK kichi_cast t=" + Time.time); yield return new WaitForSeconds(1f);
                    Check("R1_KichiArrivalPosted", Sfx04.PoofPosts == post + 1, "posts=" + (Sfx04.PoofPosts - post));
                    // The 7.5 s wait gives Kichi time to leave, which should post the second poof.
                    Place(home); yield return new WaitForSeconds(7.5f);
                    // The bool cast uses Unity object truthiness, so alive is false once the
                    // summon has been destroyed.
                    Log("R1_MARK kichi_gone t=" + Time.time + " alive=" + (bool)owner.kichi);
                    Check("R1_KichiDeparturePosted", Sfx04.PoofPosts == post + 2, "posts=" + (Sfx04.PoofPosts - post));

                    post = Sfx04.PoofPosts;
                    // AngleAxis(-35, up) turns the facing toward the left: with aimForward (0, 0,
                    // 1) the Gamaken faces about (-0.57, 0, 0.82).
                    SummonActor.Spawn(actor, SummonKind.Gamaken, Combat.Ground(home + aimForward * 10f), Quaternion.AngleAxis(-35f, Vector3.up) * aimForward, 0.68f);
                    Log("R1_MARK ken_spawn t=" + Time.time); yield return new WaitForSeconds(8.3f);
                    // One 8.3 s window covers both the entry and the exit, so exactly two posts
                    // are expected.
                    Check("R1_KenInOut", Sfx04.PoofPosts == post + 2, "posts=" + (Sfx04.PoofPosts - post));

                    post = Sfx04.PoofPosts;
                    owner.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, Combat.Ground(home + aimForward * 15f), aimForward);
                    Log("R1_MARK bunta_spawn t=" + Time.time); yield return new WaitForSeconds(11.6f);
                    Check("R1_BuntaInOut", Sfx04.PoofPosts == post + 2, "posts=" + (Sfx04.PoofPosts - post));
                    ClearOil();

                    // The target is spawned 3 m ahead, given a second to appear, then frozen at
                    // that same point so the Rasengan stage reaches it.
                    var target = Target("BeetleMaster", actor.corePosition + aimForward * 3f);
                    yield return new WaitForSeconds(1f);
                    victim = target.GetBody(); Freeze(victim, actor.corePosition + aimForward * 3f);
                    Log("R1_MARK rasengan t=" + Time.time); weapon.SetNextState(new Combo { stage = 3 });
                    yield return new WaitForSeconds(1.5f);
                    DestroyTarget(target); victim = null;
                    // Capture stops only after the Rasengan, so the wav holds every poof and the
                    // Rasengan together.
                    Log("R1_CAPTURE_STOP " + AkSoundEngine.StopOutputCapture() + " t=" + Time.time);
                }
                // R2 sweeps normal and sage form, attack speeds 1 and 3, and a hit and a miss:
                // eight side shots, plus game-camera shots for normal AS1 hit, sage AS1 hit and
                // sage AS3 hit.
                if (Pass07Section("R2")) {
                    var forms = new[] { false, true };
                    for (int f = 0; f < forms.Length; f++) {
                        bool form = forms[f];
                        // Stock is set to 1 right before Begin; leaving normal form ends sage only
                        // if it is active.
                        if (form) { extra.stock = 1; sage.Begin(); }
                        else if (sage.Active) sage.End();
                        yield return new WaitForSeconds(0.4f);
                        Place(home); yield return new WaitForSeconds(0.3f);
                        var rates = new[] { 1f, 3f };
                        for (int i = 0; i < rates.Length; i++) {
                            // Base values only reach the live stats after RecalculateStats; crit
                            // is zeroed as well.
                            float rate = rates[i]; actor.baseAttackSpeed = rate; actor.baseCrit = 0f;
                            actor.RecalculateStats();
                            var outcomes = new[] { true, false };
                            for (int hit = 0; hit < outcomes.Length; hit++) {
                                bool good = outcomes[hit]; CharacterMaster target = null;
                                // Sage form places the target 5 m ahead instead of 3 m.
                                int offset = form ? 5 : 3;
                                if (good) {
                                    target = Target("BeetleMaster", actor.corePosition + aimForward * offset);
                                    yield return new WaitForSeconds(1f);
                                    victim = target.GetBody(); Freeze(victim, actor.corePosition + aimForward * offset);
                                }
                                // hits is zeroed before the cast so the check covers only this
                                // shot.
                                hits = 0;
                                // Example id: "R2_Sage_AS3_Miss"; rate 3f prints as "3".
                                string id = "R2_" + (form ? "Sage" : "Normal") + "_AS" + rate + "_" + (good ? "Hit" : "Miss");
                                weapon.SetNextState(new Combo { stage = 3 });
                                // Capture length shrinks with attack speed: normal form at rate 3
                                // gives 0.96 / 3 + 0.25 = 0.57 s, sage at rate 1 gives 1.27 s.
                                yield return Shoot(id + "_Side", (form ? 1.02f : 0.96f) / rate + 0.25f, () => actor.corePosition + aimForward * offset,
                                    form ? new Vector3(7.5f, 0.6f, 1.2f) : new Vector3(3.6f, 0.3f, 0.5f), false, RasenganNote);
                                // A hit pass needs exactly one hit and a miss pass exactly zero,
                                // so a double hit fails too.
                                Check(id + "_OneHit", hits == (good ? 1 : 0), "hits=" + hits);
                                // After the shot, no RasenganDelivery whose Body is the actor may
                                // remain.
                                Check(id + "_Clean", !Object.FindObjectsOfType<RasenganDelivery>().Any(x => x.Body == actor), "");
                                // The repeat from the game camera runs only on a hit, and for
                                // normal form only at rate 1; its length is not divided by rate.
                                if (good && (rate == 1f || form)) {
                                    yield return new WaitForSeconds(0.3f);
                                    hits = 0;
                                    weapon.SetNextState(new Combo { stage = 3 });
                                    yield return Shoot(id + "_Game", (form ? 1.02f : 0.96f) + 0.2f, null, Vector3.zero, true, RasenganNote);
                                }
                                // victim is cleared on every pass, even when no target was
                                // spawned.
                                if (target) DestroyTarget(target); victim = null; yield return new WaitForSeconds(0.3f);
                            }
                        }
                        // Attack speed goes back to 1 after each form so the next form starts from
                        // base stats.
                        actor.baseAttackSpeed = 1; actor.RecalculateStats();
                    }
                    if (sage.Active) sage.End();
                    yield return new WaitForSeconds(0.3f);
                }

                // R5 films the Goemon cast in sage form from four camera tracks, clearing oil
                // between them.
                if (Pass07Section("R5")) {
                    extra.stock = 1; sage.Begin(); Place(home); yield return new WaitForSeconds(0.6f);
                    var directions = new[] { "Game", "Side", "Front", "High" };
                    for (int d = 0; d < directions.Length; d++) {
                        string track = directions[d];
                        // Only the Game track aims along the camera; the fixed tracks aim along
                        // the level forward.
                        aim.Aim = track.StartsWith("Game") ? CameraAim() : aimForward;
                        yield return new WaitForSeconds(0.25f);
                        // Sage may have ended during the previous track, so it is restarted with a
                        // fresh stock first.
                        if (!sage.Active) { extra.stock = 1; sage.Begin(); yield return new WaitForSeconds(0.3f); }
                        weapon.SetNextState(new Goemon());
                        actor.GetComponent<GoemonPresentation>();
                        // The note reads the GoemonPresentation afresh on each call and reports
                        // "none" once it is gone.
                        Func<string> note = () => { var g = actor.GetComponent<GoemonPresentation>(); return g ? "age=" + g.Age.ToString("F2") + " ignited=" + g.Ignited + " C=" + g.Convergence : "none"; };
                        if (track.StartsWith("Game")) yield return Shoot("R5_" + track, 3.4f, null, Vector3.zero, true, note);
                        else if (track == "Side") yield return Shoot("R5_Side", 3.4f, () => actor.corePosition + aimForward * 8f, new Vector3(17f, 3f, 0f), false, note);
                        else if (track == "Front") yield return Shoot("R5_Front", 3.4f, () => actor.corePosition + aimForward * 4f + Vector3.up * 0.5f, new Vector3(2.5f, 2.5f, 15f), false, note);
                        else yield return Shoot("R5_High", 3.4f, () => actor.corePosition + aimForward * 16f, new Vector3(0f, 26f, -14f), false, note);
                        // Oil is cleared after each track so the next cast starts on a clean
                        // floor.
                        ClearOil(); yield return new WaitForSeconds(0.5f);
                    }
                    aim.Aim = aimForward; if (sage.Active) sage.End(); yield return new WaitForSeconds(0.3f);
                }
                if (Pass07Section("R3")) {
                    // The first Gamaken found is read on each call; "none" means no Gamaken exists
                    // at that moment.
                    Func<string> rec = () => { var b = Object.FindObjectsOfType<SummonActor>().FirstOrDefault(x => x.kind == SummonKind.Gamaken); return b ? "age=" + (SageController.Now - b.started).ToString("F2") + " blocks=" + b.Blocks + " hits=" + b.guardHits : "none"; };
                    // With no Gamaken the camera focuses on the actor instead.
                    Func<Vector3> focus = () => { var b = Object.FindObjectsOfType<SummonActor>().FirstOrDefault(x => x.kind == SummonKind.Gamaken); return b ? b.transform.position + Vector3.up * 5f : actor.corePosition; };
                    Func<CharacterMaster[]> ranks = () => Ranks07(home);
                    Place(home); aim.Aim = aimForward; yield return new WaitForSeconds(0.3f);
                    var targets = ranks(); yield return new WaitForSeconds(0.5f);
                    weapon.SetNextState(new SagePrepare());
                    // FireAtKen runs as a separate coroutine on the plugin and is not awaited, so
                    // attacks land while Shoot records.
                    Plugin.Instance.StartCoroutine(FireAtKen(targets, 9f));
                    yield return Shoot("R3_Game", 8.6f, null, Vector3.zero, true, rec);
                    // Targets are destroyed after the capture, ending their attacks before the
                    // sage state is closed.
                    foreach (var item in targets) DestroyTarget(item);
                    if (sage.Active) sage.End();
                    yield return new WaitForSeconds(1f);
                    var views = new[] { "Side", "Front", "Quarter" };
                    for (int v = 0; v < views.Length; v++) {
                        string view = views[v];
                        Place(home); yield return new WaitForSeconds(0.2f);
                        // The Front view has no attackers; FireAtKen starts only when there are
                        // targets.
                        targets = view == "Front" ? new CharacterMaster[0] : ranks();
                        yield return new WaitForSeconds(0.3f);
                        SummonActor.Spawn(actor, SummonKind.Gamaken, Combat.Ground(home + aimForward * 10f), Quaternion.AngleAxis(-35f, Vector3.up) * aimForward, 0.68f);
                        if (targets.Length > 0) Plugin.Instance.StartCoroutine(FireAtKen(targets, 8.5f));
                        // Camera offsets per view: Side (30, 4, -2), Front (2, 3, 26), Quarter
                        // (-20, 9, -14).
                        var c = view == "Side" ? new Vector3(30f, 4f, -2f) : view == "Front" ? new Vector3(2f, 3f, 26f) : new Vector3(-20f, 9f, -14f);
                        // The last argument is 0 for Side and 0.05 for the other views.
                        yield return Shoot("R3_" + view, 8.1f, focus, c, false, rec, view == "Side" ? 0f : 0.05f);
                        foreach (var item in targets) DestroyTarget(item);
                        yield return new WaitForSeconds(0.5f);
                    }
                    // blocks counts across every R3 view, so one view with a block is enough to
                    // pass.
                    Check("R3_BlocksRecorded", blocks > 0, "blocks=" + blocks);
                }
                // R4 records the Bunta summon from three views, then on two tilted ramps.
                if (Pass07Section("R4")) {
                    Func<string> note = () => { var bunta = actor.GetComponent<SummonOwner>().bunta; return bunta ? "age=" + (SageController.Now - bunta.started).ToString("F2") + " landed=" + bunta.HasLanded + " slashed=" + bunta.HasSlashed : "none"; };
                    // One target 36 m ahead stays for all three views and is destroyed after them.
                    var target = Target("BeetleMaster", home + aimForward * 36f); yield return new WaitForSeconds(0.5f);
                    var views = new[] { "Game", "Side", "Quarter" };
                    for (int v = 0; v < views.Length; v++) {
                        string view = views[v];
                        Place(home); aim.Aim = aimForward; yield return new WaitForSeconds(0.3f);
                        if (view == "Game") {
                            // extraSecond is emptied and extraFirst given one stock before
                            // GamabuntaCast is entered.
                            extra.stock = 0; actor.GetComponent<ExtraSkillLocator>().extraFirst.stock = 1;
                            weapon.SetNextState(new GamabuntaCast());
                            yield return Shoot("R4_Game", 12f, null, Vector3.zero, true, note);
                        } else {
                            var origin = Combat.Ground(home + aimForward * 15f);
                            // The non-game views spawn Bunta directly 15 m ahead and frame a point
                            // 8 m above it.
                            owner.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, origin, aimForward);
                            yield return Shoot("R4_" + view, 11.4f, () => origin + Vector3.up * 8f, view == "Side" ? new Vector3(38f, 6f, 2f) : new Vector3(28f, 12f, -26f), false, note, 0.05f);
                        }
                        ClearOil(); yield return new WaitForSeconds(0.5f);
                    }
                    DestroyTarget(target);
                    // Two ramps, pitched +8 and -8 degrees, are built one after the other.
                    var slopes = new[] { 8f, -8f };
                    for (int i = 0; i < slopes.Length; i++) {
                        float tilt = slopes[i];
                        var ramp = GameObject.CreatePrimitive(PrimitiveType.Cube); ramp.layer = LayerIndex.world.intVal;
                        // The cube is faced along aimForward, then pitched about its own right
                        // axis by tilt degrees.
                        ramp.transform.position = home + aimForward * 70f + Vector3.up * 2f; ramp.transform.rotation = Quaternion.LookRotation(aimForward) * Quaternion.Euler(tilt, 0, 0);
                        ramp.transform.localScale = new Vector3(90f, 1f, 90f); ramp.GetComponent<Renderer>().material.color = new Color(.24f, .26f, .22f);
                        // Transforms are synced so the ground query on the next line hits the new
                        // ramp.
                        Physics.SyncTransforms();
                        var landing = Combat.Ground(home + aimForward * 70f); owner.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, landing, aimForward); var active = owner.bunta;
                        // k counts how many of these age marks the Bunta has passed; it rises by
                        // at most one per note call.
                        int k = 0; float[] ages = { .62f, 1.5f, 4f, 7f, 8.3f, 9.1f, 10.8f };
                        // The camera point lies 82% of the way from the landing spot to the actor,
                        // lifted 8 m and pulled 8 m back along aimForward.
                        yield return Shoot("R4_Slope" + (tilt > 0 ? "Up" : "Down"), 11.2f, () => Vector3.Lerp(landing, actor.corePosition, .82f) + Vector3.up * 8f - aimForward * 8f, new Vector3(36f, 4f, 0f), false, () => {
                            // active is the Bunta spawned for this ramp, so its fields are
                            // reported even if owner.bunta changes later.
                            var cat = active;
                            if (!cat) return note();
                            if (k < ages.Length && SageController.Now - cat.started >= ages[k]) k++;
                            return note() + " tilt=" + tilt + " mark=" + k + " B=" + cat.Height.ToString("F1") + " D=" + cat.Distance.ToString("F1") + " T=" + cat.Timer.ToString("F1") + " mode=" + cat.mode;
                        }, 0.1f);
                        // The ramp is destroyed after each run so the next tilt starts on the flat
                        // platform.
                        ClearOil(); Object.Destroy(ramp); yield return new WaitForSeconds(0.5f);
                    }
                }
                // R6 walks the HUD through normal form, sage form and the revert, taking
                // screenshots at each.
                if (Pass07Section("R6")) {
                    Place(home); aim.Aim = aimForward;
                    if (sage.Active) sage.End();
                    yield return new WaitForSeconds(0.5f);

                    // The half-second wait gives the screenshot time to be written before the
                    // scene changes.
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "R6_HUD_Normal.png"));
                    yield return new WaitForSeconds(0.5f);

                    var target = Target("BeetleMaster", home + aimForward * 6f); yield return new WaitForSeconds(0.5f);

                    Func<string> state = () => StateNote(sage);
                    // Holding Primary during the capture drives the combo chain through the aim
                    // component.
                    aim.Primary = true; yield return Shoot("R6_ComboChain", 3.4f, null, Vector3.zero, true, state, 0.1f);
                    aim.Primary = false; yield return new WaitForSeconds(0.4f);

                    yield return CastState("Volley", new Volley(), 1.2f, state);
                    yield return CastState("Volley2", new Volley(), 1.2f, state);
                    yield return CastState("Kichi", new GamakichiLeap(), 3f, state);
                    Place(home); yield return new WaitForSeconds(0.5f);
                    yield return CastState("Hair", new Hair(), 1.6f, state);

                    // extraFirst is stocked so the Bunta cast can start.
                    actor.GetComponent<ExtraSkillLocator>().extraFirst.stock = 1;
                    yield return CastState("Bunta", new GamabuntaCast(), 3f, state);
                    // Summons and oil are cleared and extraSecond stocked before entering sage.
                    owner.Clear(); ClearOil(); extra.stock = 1;
                    yield return CastState("SagePrepare", new SagePrepare(), 3.2f, state);
                    yield return new WaitForSeconds(0.4f);

                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "R6_HUD_Sage.png"));
                    yield return new WaitForSeconds(0.5f);

                    aim.Primary = true;
                    yield return Shoot("R6_SageComboChain", 3.8f, null, Vector3.zero, true, state, 0.1f);
                    aim.Primary = false; yield return new WaitForSeconds(0.4f);

                    yield return CastState("SageVolley", new Volley(), 1.2f, state);
                    yield return CastState("Goemon", new Goemon(), 3.2f, state);
                    ClearOil(); yield return CastState("FrogSong", new FrogSong(), 2.2f, state);

                    // Sage is ended by hand, and the revert is captured from the game camera.
                    sage.End();
                    yield return Shoot("R6_Revert", 1.2f, null, Vector3.zero, true, state, 0.1f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "R6_HUD_AfterRevert.png"));
                    yield return new WaitForSeconds(0.5f);
                    DestroyTarget(target); ClearOil();
                }
                // After every enabled section has run, no Flow object may remain in the scene.
                Check("Pass07_NoLingeringFlows", Object.FindObjectsOfType<Flow>().Length == 0, "");
            } finally {
                // Removing the hook here pairs with the add before the try.
                On.RoR2.HealthComponent.TakeDamage -= RecordDamage;
                Application.targetFrameRate = oldTarget;
                // Finish07 runs after the hook is removed and the frame rate restored.
                Finish07();
            }
        }
    }
}
