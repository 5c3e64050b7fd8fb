/*
 * Drives one unattended QA session for the GarvedexJiraiyaBody character as a single coroutine. It
 * signs in a non-saving profile if needed, hosts a lobby, picks the body, and runs optional
 * selection-screen checks chosen by marker files in Media.Assets. It then starts a run, clears
 * enemies, makes the actor nearly unkillable and places it on a raised platform. Next it either
 * hands off to the first matching fixture coroutine and quits, or runs the default benchmark of
 * skill states with Capture frame sequences and Check results. The statics actor, weapon,
 * naturalHome and evidence carry state between RunTest, Capture and the fixtures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using UnityEngine;
using RoR2;
using UnityEngine.Networking;

namespace JiraiyaMod
{
    public static partial class Playtest
    {
        static IEnumerator RunTest()
        {
            // A fixed 10-second delay comes before any user or console work.
            yield return new WaitForSeconds(10f);
            // Clears canSave on every local user's profile before the loadouts further down are
            // rewritten.
            var guest = LocalUserManager.readOnlyLocalUsersList; foreach (var u in guest) u.userProfile.canSave = false;
            // Only when nobody is signed in: a fresh profile is built by reflection from the
            // default profile and registered as the main user.
            if (!LocalUserManager.isAnyUserSignedIn)
            {
                // Loads the default profile through a non-public static method; if the method
                // can't be found, GetMethod returns null and Invoke throws.
                typeof(UserProfile).GetMethod("LoadDefaultProfile", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
                var defaultProfile = (UserProfile)typeof(UserProfile).GetField("defaultProfile", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
                // Must follow the two lines above, because the constructor is handed the
                // defaultProfile value they load and read.
                var qaProfile = (UserProfile)Activator.CreateInstance(typeof(UserProfile), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { defaultProfile }, null);
                qaProfile.canSave = false;
                qaProfile.name = "Jiraiya isolated QA";
                LocalUserManager.AddMainUser(qaProfile);
            }
            // Puts the plugin's DLL location in the log, so each log shows which build ran.
            Log("BUILD 1.4.4 " + Plugin.Instance.Info.Location);
            RoR2.Console.instance.SubmitCmd(null, "host 1", false);
            // Polls once per second, up to 60 times, for the lobby that "host 1" creates, and
            // stops early once PreGameController exists.
            for (int i = 0; i < 60 && !PreGameController.instance; i++) yield return new WaitForSeconds(1f);
            if (!PreGameController.instance) { Log("FAIL no lobby"); yield break; }
            // Only local-player NetworkUsers get the body preference; other connected users are
            // left alone.
            foreach (var user in UnityEngine.Object.FindObjectsOfType<NetworkUser>()) if (user.isLocalPlayer) user.SetBodyPreference(BodyCatalog.FindBodyIndex("GarvedexJiraiyaBody"));
            // This if's body is the for loop below, so skins 0 and 1 are cycled only when the
            // CLOSURE02 marker exists.
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_CLOSURE02")))
            for (uint skin = 0; skin < 2; skin++)
            {
                // Copies each user's current loadout into a fresh Loadout, changes only this
                // body's skin index and writes the result back.
                foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                {
                    var loadout = new Loadout(); user.userProfile.CopyLoadout(loadout);
                    loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("GarvedexJiraiyaBody"), skin); user.userProfile.SetLoadout(loadout);
                }
                // Pushes the updated profile loadout onto the network users, so the lobby picks up
                // the new skin.
                foreach (var user in UnityEngine.Object.FindObjectsOfType<NetworkUser>()) if (user.isLocalPlayer) user.PullLoadoutFromUserProfile();
                yield return new WaitForSeconds(.4f);
                // Records Selection_Voice_0 or Selection_Voice_1 as passing when any
                // JiraiyaSelectionVoice reports its PlayingId as playing, 0.4 s after the skin
                // change.
                Check("Selection_Voice_" + skin, UnityEngine.Object.FindObjectsOfType<JiraiyaSelectionVoice>().Any(v => Voice.Playing(v.PlayingId)), "");
            }
            // Only forces skin 0 and waits half a second; the face-audio fixture itself runs
            // later, after the run has started.
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_FACE_AUDIO02"))) { foreach (var user in LocalUserManager.readOnlyLocalUsersList) { var face = new Loadout(); user.userProfile.CopyLoadout(face); face.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("GarvedexJiraiyaBody"), 0); user.userProfile.SetLoadout(face); } foreach (var face in UnityEngine.Object.FindObjectsOfType<NetworkUser>()) if (face.isLocalPlayer) face.PullLoadoutFromUserProfile(); yield return new WaitForSeconds(.5f); }
            // Saves one lobby screenshot per skin, NativeSelection0.png and NativeSelection1.png,
            // each taken 0.6 s after the loadout push.
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_PASS03")))
            {
                foreach (var skin in new uint[]{0u,1u})
                {
                    foreach (var user in LocalUserManager.readOnlyLocalUsersList) { var selection = new Loadout(); user.userProfile.CopyLoadout(selection); selection.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("GarvedexJiraiyaBody"), skin); user.userProfile.SetLoadout(selection); }
                    foreach (var user in UnityEngine.Object.FindObjectsOfType<NetworkUser>()) if (user.isLocalPlayer) user.PullLoadoutFromUserProfile();
                    yield return new WaitForSeconds(.6f); ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "NativeSelection" + skin + ".png"));
                }
            }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_CLOSURE03")))
            {
                // Shoots the lobby with PonyHang.SelectionSide at -1 and then 1; the float formats
                // as "-1" and "1", giving SelectionPonySide-1.png and SelectionPonySide1.png.
                foreach (var side in new[]{-1f,1f})
                {
                    PonyHang.SelectionSide = side;
                    yield return new WaitForSeconds(.7f); ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "SelectionPonySide" + side + ".png"));
                    // Logs the current value of each Visual that has a controller, next to its
                    // normal's current value, for each side.
                    foreach (var v in UnityEngine.Object.FindObjectsOfType<Visual>().Where(c=>c.controller)) Log("SELECT_ROLE controller=" + v.Current + " normal=" + v.normal.Current);
                }
                // Leaves the side at 1 once this block is done.
                PonyHang.SelectionSide = 1f;
            }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_FINAL03")))
            {
                foreach (var side in new[]{-1f,1f})
                {
                    // Waits a full second and then an end-of-frame after each side change, before
                    // the screenshot is requested.
                    PonyHang.SelectionSide = side; yield return new WaitForSeconds(1f); yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "SelectionExplicit" + side + ".png")); Log("SELECT_EXPLICIT side=" + PonyHang.SelectionSide);
                    yield return new WaitForEndOfFrame(); yield return new WaitForSeconds(.3f);
                }
                // This block runs after the CLOSURE03 one, so when both markers exist the side
                // ends at -1.
                PonyHang.SelectionSide = -1f;
            }
            yield return new WaitForSeconds(3f);
            // Taken on every run, whatever markers exist, 3 s after the optional lobby blocks.
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "Selection.png"));
            string stagePath = Path.Combine(Media.Assets, "RUN_JIRAIYA_STAGE");
            // The stage comes from the trimmed text of the RUN_JIRAIYA_STAGE file if it exists,
            // otherwise golemplains.
            Run.cvRunSceneOverride.SetString(File.Exists(stagePath) ? File.ReadAllText(stagePath).Trim() : "golemplains");
            PreGameController.instance.StartRun();
            // Polls once per second, up to 75 times, until both Run.instance and
            // SceneInfo.instance exist; a fixed 8 s wait follows either way.
            for (int i = 0; i < 75 && (!Run.instance || !SceneInfo.instance); i++) yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(8f);
            var local = UnityEngine.Object.FindObjectsOfType<NetworkUser>().FirstOrDefault(x => x.isLocalPlayer);
            // actor stays null when there is no local user or it has no master; the next line then
            // stops the test.
            actor = local && local.master ? local.master.GetBody() : null;
            if (!actor) { Log("FAIL no actor"); yield break; }
            var seat = UnityEngine.Object.FindObjectsOfType<VehicleSeat>().FirstOrDefault(s => s.currentPassengerBody == actor);
            // If the actor starts out seated, it is ejected and given 2 s before any positioning.
            if (seat) { seat.EjectPassenger(); yield return new WaitForSeconds(2f); }
            // Turning off every CombatDirector stops new monster spawns, so only the destroyed set
            // below needs clearing.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) d.enabled = false;
            // Iterates a copied array, so removals from the live body list can't disturb the loop;
            // the actor and Player-team bodies are kept.
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray()) if (body != actor && body.teamComponent.teamIndex != TeamIndex.Player) NetworkServer.Destroy(body.gameObject);
            // RecalculateStats must run before health is set, so that maxHealth already reflects
            // the new base values when health is filled.
            actor.baseMaxHealth = 100000f; actor.baseRegen = 10000f; actor.RecalculateStats(); actor.healthComponent.health = actor.maxHealth;
            // Records the ground position before the actor is moved onto the platform.
            naturalHome = actor.footPosition;
            var platform = GameObject.CreatePrimitive(PrimitiveType.Cube); platform.name = "Jiraiya isolated QA platform";
            // A unit-tall cube centred 150 units above the feet, 180 by 180 wide, on the world
            // layer so the character can stand on it; its top sits 0.5 above its centre.
            platform.layer = LayerIndex.world.intVal; platform.transform.position = actor.footPosition + Vector3.up * 150f; platform.transform.localScale = new Vector3(180f, 1f, 180f);
            // Every collider on each MapZone is disabled, so zone triggers can't act on the actor
            // while it is away from the level geometry.
            foreach (var zone in UnityEngine.Object.FindObjectsOfType<MapZone>()) foreach (var collider in zone.GetComponents<Collider>()) collider.enabled = false;
            // home is 0.6 above the cube centre, just over its top surface; the actor is placed
            // one unit above that, with velocity cleared.
            Vector3 home = platform.transform.position + Vector3.up * .6f;
            actor.characterMotor.Motor.SetPosition(home + Vector3.up, true); actor.characterMotor.velocity = Vector3.zero;
            // Aim and facing are set to world forward; the capture focus points built as home plus
            // Vector3.forward rely on this.
            actor.inputBank.aimDirection = Vector3.forward; actor.characterDirection.forward = Vector3.forward;
            platform.GetComponent<Renderer>().material.color = new Color(.2f, .23f, .27f);
            actor.gameObject.AddComponent<FixtureAim>();
            // First throws if the actor has no EntityStateMachine named "Weapon"; every state
            // change below goes through this machine.
            weapon = actor.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            yield return new WaitForSeconds(.5f);
            // Only the first marker found runs, and the run then quits, so the order of these
            // checks decides which fixture wins when several marker files exist. FIRE04 runs only
            // Pass04Preserved: its fire fixture has no body.
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_PASS08"))) { yield return Pass08Fixture(home); Log("PASS08_FIXTURE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_PASS07"))) { yield return Pass07Fixture(home); Log("PASS07_FIXTURE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_LIFECYCLE06"))) { yield return Pass06Lifecycle(home); Log("PASS06_LIFECYCLE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_FINAL06"))) { yield return Pass06Final(home); Log("PASS06_FINAL_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_CLOSE06"))) { yield return Pass06Closure(home); Log("PASS06_CLOSURE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_PASS06"))) { yield return Pass06Fixture(home); Log("PASS06_FIXTURE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_ORIGINS05"))) { yield return Pass05Origins(home); Log("PASS05_ORIGINS_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_FINAL05"))) { yield return Pass05Final(home); Log("PASS05_FINAL_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_CLOSE05"))) { yield return Pass05Closure(home); Log("PASS05_CLOSURE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_CAMERA05"))) { yield return Pass05Camera(home); Log("PASS05_CAMERA_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_PASS05"))) { yield return Pass05Fixture(home); Log("PASS05_FIXTURE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_FIRE04"))) { yield return Pass04Preserved(home); Log("PASS04_FIRE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_CLOSE04"))) { yield return Pass04Closure(home); Log("PASS04_CLOSURE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_PASS04"))) { yield return Pass04Fixture(home); Log("PASS04_FIXTURE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_FINAL03"))) { yield return Pass03Final(home); Log("PASS03_FINAL_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_AIR03"))) { yield return Pass03Air(home); Log("PASS03_AIR_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_PASS03"))) { yield return Pass03Motion(home); Log("PASS03_MOTION_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_MOVEMENT_CLOSE02"))) { yield return MovementClose02(home); Log("PASS02_MOVEMENT_CLOSE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_FACE_AUDIO02"))) { yield return FaceAudio02(home); Log("PASS02_FACE_AUDIO_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_CLOSURE02"))) { yield return Closure02(home); Log("PASS02_CLOSURE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_PASS02"))) { yield return Pass02Fixture(home); Log("PASS02_FIXTURE_COMPLETE"); Application.Quit(); yield break; }
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_EDGE"))) { yield return EdgeFixture(home); Log("EDGE_FIXTURE_COMPLETE"); Application.Quit(); yield break; }
            // Default benchmark, reached only when no fixture marker exists.
            Check("SelectableBody", actor.name.Contains("Jiraiya"), "name=" + actor.name);
            Check("SixSlots", actor.GetComponents<GenericSkill>().Length >= 6, "");
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD.png"));

            yield return Capture("Idle", .4f, actor.corePosition, new Vector3(2.8f, 1.1f, 4f));
            // Stages 0 to 3 are captured as Combo1 to Combo4, 0.8 s each.
            for (int i = 0; i < 4; i++) { weapon.SetNextState(new Combo { stage = i }); yield return Capture("Combo" + (i + 1), .8f, actor.corePosition, new Vector3(2.8f, 1.1f, 4f)); }
            weapon.SetNextState(new Volley()); yield return Capture("Oil", 1.2f, actor.corePosition + Vector3.forward * 5f, new Vector3(9f, 5f, 12f));
            // Two Volleys run back to back; FireNext is expected true after the first and false
            // after the second, so each volley flips it.
            Check("OilAlternation", actor.GetComponent<SageController>().FireNext, "");
            weapon.SetNextState(new Volley()); yield return Capture("Fire", 1.2f, actor.corePosition + Vector3.forward * 5f, new Vector3(9f, 5f, 12f));
            Check("FireAlternation", !actor.GetComponent<SageController>().FireNext, "");
            // The patch is created, and 0.1 s later an ignition is placed at the same point;
            // PatchIgnition passes only if that patch exists and is burning.
            OilActor patch = OilSystem.Patch(actor, home + Vector3.forward * 6f, 5f, false, -1f, DamageSource.Secondary);
            yield return new WaitForSeconds(.1f);
            OilSystem.Ignite(actor, home + Vector3.forward * 6f, 3f, 12, DamageSource.Secondary);
            Check("PatchIgnition", patch && patch.burning, "");
            actor.GetComponent<SummonOwner>().Bunta();
            yield return Capture("Gamabunta", 11.3f, home + Vector3.forward * 18f + Vector3.up * 8f, new Vector3(32f, 10f, 35f));
            weapon.SetNextState(new GamakichiLeap());
            yield return Capture("Gamakichi", 3.2f, home + Vector3.forward * 5f, new Vector3(12f, 6f, 14f));
            // Puts the actor back on the platform and clears every remaining oil actor, skipping
            // destroyed ones, before the hair and sage captures.
            actor.characterMotor.Motor.SetPosition(home + Vector3.up, true); actor.characterMotor.velocity = Vector3.zero;
            foreach (OilActor old in OilSystem.Actors.ToArray()) if (old) NetworkServer.Destroy(old.gameObject);
            weapon.SetNextState(new Hair()); yield return Capture("HairSource", 1.4f, actor.corePosition, new Vector3(4f, 1f, 6f));
            weapon.SetNextState(new SagePrepare());
            yield return Capture("SagePreparation", 2.8f, home + Vector3.forward * 2f + Vector3.up * 4f, new Vector3(13f, 4f, 15f));
            var sage = actor.GetComponent<SageController>();
            Check("SageActive", sage.Active, "");
            // Passes when EndAt minus Now lies within 0.7 of 44.7, that is, between 44.0 and 45.4
            // seconds remaining.
            Check("Sage45Seconds", Mathf.Abs(sage.EndAt - SageController.Now - 44.7f) < .7f, "");
            // Passes only if the extra second slot's recharge stopwatch has passed 0.1 s while
            // sage mode is active.
            Check("Concurrent80Cooldown", actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.rechargeStopwatch > .1f, "");
            yield return Capture("SageIdle", .5f, actor.corePosition, new Vector3(2.2f, .5f, 3.2f));
            weapon.SetNextState(new Combo { stage = 3 }); yield return Capture("GiantRasengan", 1f, actor.corePosition, new Vector3(5f, 2f, 7f));
            weapon.SetNextState(new Goemon()); yield return Capture("GoemonClose", 1.4f, actor.corePosition + Vector3.forward * 3f, new Vector3(7f, 2f, 7f));
            yield return Capture("GoemonField", 2f, home + Vector3.forward * 25f + Vector3.up * 6f, new Vector3(35f, 18f, 35f));
            foreach (OilActor old in OilSystem.Actors.ToArray()) if (old) NetworkServer.Destroy(old.gameObject);
            yield return new WaitForSeconds(.3f);
            weapon.SetNextState(new FrogSong()); yield return Capture("FrogSong", 2f, actor.corePosition, new Vector3(3f, 1f, 4f));
            // Ends sage mode by hand, then expects the primary and secondary slots to hold
            // SkillSetup.Primary and SkillSetup.Oil again.
            sage.End(); Check("Reversion", !sage.Active && actor.skillLocator.primary.skillDef == SkillSetup.Primary && actor.skillLocator.secondary.skillDef == SkillSetup.Oil, "");
            // Mechanics runs last, after all captures; the quit follows once it finishes.
            yield return Mechanics(home);
            Log("BENCHMARK_COMPLETE isolated automated fixture; physical keyboard/gamepad and multiplayer NOT TESTED");
            Application.Quit();
        }

        /// <summary>
        /// Writes numbered JPG frames named name_000.jpg, name_001.jpg and so on into evidence for
        /// duration seconds, from a camera at focus plus offset looking at focus.
        /// </summary>
        static IEnumerator Capture(string name, float duration, Vector3 focus, Vector3 offset)
        {
            var camObject = new GameObject("Jiraiya QA camera"); var cam = camObject.AddComponent<Camera>();
            // The camera is disabled, so it draws only on the explicit Render calls below and
            // never to the screen.
            cam.enabled = false; cam.fieldOfView = 48f; cam.depthTextureMode = DepthTextureMode.Depth;
            cam.transform.position = focus + offset; cam.transform.LookAt(focus);
            var rt = new RenderTexture(960, 540, 24); cam.targetTexture = rt; var tex = new Texture2D(960, 540, TextureFormat.RGB24, false);
            float start = Time.time; int frame = 0;
            Vector3 anchor = actor ? actor.corePosition : Vector3.zero;
            // The camera stays fixed for names containing "Bunta", "Gamaken" or "SagePreparation";
            // any other capture moves with the actor.
            bool follow = !name.Contains("Bunta") && !name.Contains("Gamaken") && !name.Contains("SagePreparation");
            // Each pass waits an end-of-frame and then 0.12 s, so a 0.8 s capture gives roughly
            // six frames.
            while (Time.time - start < duration)
            {
                yield return new WaitForEndOfFrame();
                // Shifts both camera and look target by how far the actor has moved from its
                // starting core position, keeping the framing the same.
                if (follow && actor) { var delta = actor.corePosition - anchor; cam.transform.position = focus + offset + delta; cam.transform.LookAt(focus + delta); }
                cam.Render();
                // ReadPixels reads from the active RenderTexture, so rt is made active for the
                // read and the previous target is restored after the write.
                var prior = RenderTexture.active; RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, 960, 540), 0, 0); tex.Apply();
                File.WriteAllBytes(Path.Combine(evidence, name + "_" + frame++.ToString("D3") + ".jpg"), tex.EncodeToJPG(85));
                RenderTexture.active = prior;
                yield return new WaitForSeconds(.12f);
            }
            // Detaches and destroys the texture, readback buffer and camera object once the loop
            // ends.
            cam.targetTexture = null; UnityEngine.Object.Destroy(rt); UnityEngine.Object.Destroy(tex); UnityEngine.Object.Destroy(camObject);
        }


        static readonly List<float> coefficients = new List<float>();
        static Vector3 aimForward = Vector3.forward;
        static Vector3 aimSide = Vector3.right;
        static float darkAmbient = 1f;
        static readonly string[] markers09 = { "Main Thread", "Render Thread", "PlayerLoop", "Gfx.WaitForPresentOnGfxThread", "Gfx.WaitForGfxCommandsFromMainThread", "ParticleSystem.EndUpdateAll", "ParticleSystem.ScheduleGeometryJobs", "Camera.Render" };
        static readonly List<float> rollT10 = new List<float>();

        /// <summary>
        /// Not an iterator, so SetNextState takes effect as soon as CastState is called, before the
        /// caller yields the Shoot enumerator; frames are tagged "R6_" plus tag.
        /// </summary>
        static IEnumerator CastState(string tag, EntityStates.EntityState s, float seconds, ref CastClosure a) { weapon.SetNextState(s); return Shoot("R6_" + tag, seconds, null, Vector3.zero, true, a.state, 0.1f); }
        /// <summary>
        /// Same as CastState, but with the "X_" prefix; the state also changes at call time.
        /// </summary>
        static IEnumerator RunState(string tag, EntityStates.EntityState s, float seconds, ref RunStateClosure a) { weapon.SetNextState(s); return Shoot("X_" + tag, seconds, null, Vector3.zero, true, a.state, 0.1f); }
        // CastClosure and RunStateClosure are the closures that carry the caller's state note; callers hand over the note itself.
        struct CastClosure { public Func<string> state; }
        struct RunStateClosure { public Func<string> state; }
        /// <summary>
        /// Wraps the note function in a CastClosure and forwards to the ref overload above.
        /// </summary>
        static IEnumerator CastState(string tag, EntityStates.EntityState s, float seconds, Func<string> state) { var a = new CastClosure { state = state }; return CastState(tag, s, seconds, ref a); }
        /// <summary>
        /// Wraps the note function in a RunStateClosure and forwards to the ref overload above.
        /// </summary>
        static IEnumerator RunState(string tag, EntityStates.EntityState s, float seconds, Func<string> state) { var a = new RunStateClosure { state = state }; return RunState(tag, s, seconds, ref a); }
    }
}
