/*
 * Coroutine playtest that runs the same checks twice, first in normal form and then with the sage
 * form started. Each pass checks item speed, drop entries from a ledge, attaching to a wall in the
 * air, summon expiry, and the corpse left on death. After both passes it checks corpse cleanup,
 * then advances the stage and checks what the new body keeps. The playtest shares the class's
 * static actor, weapon and evidence fields and its Check, Place and ReviewActor helpers, and it
 * replaces actor with the respawned body after each death.
 */
using BepInEx;
using System;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Security;
using System.Security.Permissions;
using Object = UnityEngine.Object;

using ExtraSkillSlots;


namespace JiraiyaMod
{
    public static partial class Playtest
    {
        private static System.Collections.IEnumerator Pass03Air(Vector3 home)
        {
            Application.targetFrameRate = 60;
            // Pass 0 records moveSpeed with one Hoof as the baseline. Pass 1 must exceed it by
            // exactly 2.1 within 0.03, so a baseline of 8.4 passes only between 10.47 and 10.53.
            // The fixed-update wait lets the item take effect before stats are recalculated.
            float item = 0; for (int pass = 0; pass < 2; pass++) { var sage = actor.GetComponent<SageController>(); var sh = actor.GetComponent<FixtureAim>(); var sageSkill = actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond; if (pass == 1) { sageSkill.stock = 1; sage.Begin(); } sh.Sprint = false; actor.isSprinting = false; actor.inventory.GiveItem(RoR2.RoR2Content.Items.Hoof.itemIndex,1); yield return new WaitForFixedUpdate(); actor.RecalculateStats(); if (pass == 0) item = actor.moveSpeed; else Check("Sage_Item_Additive_Once",Mathf.Abs(actor.moveSpeed - item - 2.1f) < .03f,"normalItem="+item+" sageItem="+actor.moveSpeed); actor.inventory.RemoveItem(RoR2.RoR2Content.Items.Hoof.itemIndex,1); actor.RecalculateStats();
            // The ledge sits 180 units above home and the actor is placed 0.6 above it. Shift
            // forces utility stock to 1 so it can fire. Double adds a second jump press after a
            // 0.08 s release.
            var drops = new[] { "First", "Double", "Shift" }; for (int di = 0; di < drops.Length; di++) { string drop = drops[di]; GameObject ledge = GameObject.CreatePrimitive(PrimitiveType.Cube); ledge.layer = LayerIndex.world.intVal; ledge.transform.position = home + Vector3.up*180; ledge.transform.localScale=new Vector3(5,1,5); Physics.SyncTransforms(); Place(ledge.transform.position + Vector3.up*.6f); sh.Jump=false; yield return new WaitForSeconds(.6f); if (drop == "Shift") { actor.skillLocator.utility.stock=1; actor.skillLocator.utility.ExecuteIfReady(); yield return new WaitForSeconds(.18f); } else { sh.Jump = true; yield return new WaitForSeconds(.13f); sh.Jump=false; if(drop=="Double"){yield return new WaitForSeconds(.08f); sh.Jump=true; yield return new WaitForSeconds(.13f);} } sh.Jump=false;
                // Shift passes if upward velocity is above 10. The jump drops must show a
                // jumpCount of exactly 1 or 2.
                Check("Native_Drop_Entry_"+pass+"_"+drop,drop=="Shift"?actor.characterMotor.velocity.y>10:actor.characterMotor.jumpCount==(drop=="Double"?2:1),"jumpCount="+actor.characterMotor.jumpCount+" vy="+actor.characterMotor.velocity.y);
                // The ledge is destroyed before the review, so the actor falls during the 7-second
                // recording.
                UnityEngine.Object.Destroy(ledge); yield return ReviewActor("NativeDrop"+pass+drop,7,new Vector3(3.8f,.15f,-1),null); sh.Jump=false; Place(home); yield return new WaitForSeconds(.5f); }
            // SyncTransforms makes the new wall collidable at once, without waiting for the next
            // physics step.
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal; wall.transform.position = home + new Vector3(0,30,8); wall.transform.localScale = new Vector3(50,60,1); wall.GetComponent<Renderer>().material.color = new Color(.48f,.42f,.31f); Physics.SyncTransforms();
            Place(home + Vector3.forward*5.3f); yield return new WaitForSeconds(.4f); sh.Jump = true; yield return new WaitForSeconds(.12f); sh.Jump = false; yield return new WaitForSeconds(.07f); sh.Jump = true; yield return new WaitForSeconds(.08f);
            // The wall is 1 unit thick and centred 8 forward, so its face is at 7.5. Teleporting
            // to 6.8 and pushing forward presses the actor into it mid-air.
            actor.characterMotor.Motor.SetPosition(home + new Vector3(0,3,6.8f)); sh.Move = Vector3.forward; yield return ReviewActor("WallAttachAir"+pass,1.4f,new Vector3(4,.7f,-1.5f),null);
                // Both the wall run and the "Run" animation must be active.
                Check("Wall_Attach_Clears_Air_"+pass,actor.GetComponent<WallRun>().Running&&Visual.Find(actor).Current=="Run","");
            sh.Move = Vector3.zero; yield return ReviewActor("WallStandingFinal"+pass,1,new Vector3(4,.7f,-1.5f),null); yield return ReviewActor("WallRearFinal"+pass,.8f,new Vector3(.3f,.7f,-4),null);
            sh.Jump=false;
            Object.Destroy(wall); Place(home); yield return new WaitForSeconds(.4f); actor.GetComponent<SummonOwner>().Kichi(home + Vector3.forward * 4, Vector3.forward, pass==1); var kichi = actor.GetComponent<SummonOwner>().kichi;
            // After 8.1 s the summon must be gone; Unity's null check treats a destroyed object as
            // false.
            yield return ReviewActor("KichiGroundedFinal"+pass,8.1f,new Vector3(2.8f,1,3),kichi.transform); Check("Kichi_Grounded_Final_Expiry_"+pass,!kichi,"");
            // Pass 0 dies mid combo stage 3, and pass 1 dies while sprinting.
            if (pass == 0) { weapon.SetNextState(new Combo{stage=3}); yield return new WaitForSeconds(.3f); } else { sh.Sprint = true; sh.Move = Vector3.forward; yield return new WaitForSeconds(.3f); }
            // The master is kept before the suicide so the body can be respawned afterwards.
            var victim = actor.master; actor.healthComponent.Suicide(); yield return new WaitForSeconds(.15f);
            var deathCorpse = Object.FindObjectsOfType<Corpse>().LastOrDefault();
            // The corpse's SageForm must match the pass: false in pass 0, true in pass 1.
            Check("Death_Extra_Form_"+pass,deathCorpse&&deathCorpse.SageForm==(pass==1),"");
            if(deathCorpse) Check("Corpse_No_Transient_Effects_"+pass,deathCorpse.GetComponentsInChildren<ChakraSpin>(true).Length==0&&deathCorpse.GetComponentsInChildren<ParticleSystem>(true).Length==0&&deathCorpse.GetComponentsInChildren<LineRenderer>(true).Length==0,"");
            // The respawn point is 12 units left, clear of the corpse, which is then filmed.
            BindRespawn(victim.Respawn(home + Vector3.left * 12 + Vector3.up, Quaternion.identity, false)); yield return new WaitForSeconds(.2f); if(deathCorpse) yield return ReviewActor("DeathFinal"+pass,4,new Vector3(3,1.6f,-3),deathCorpse.Pieces[0].transform); Place(home); yield return new WaitForSeconds(.3f); }
            yield return new WaitForSeconds(9); Check("Corpse_TwelveSecond_Cleanup",Object.FindObjectsOfType<Corpse>().Length==0,"");
            actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.stock=1;
            actor.GetComponent<SageController>().Begin(); yield return new WaitForSeconds(.3f);
            // The sage form is started again just before the stage change, so the next check can
            // show that the change clears it.
            var stage=RoR2.SceneCatalog.allSceneDefs.First(s=>s.baseSceneName=="blackbeach"); var m=actor.master; RoR2.Run.instance.AdvanceStage(stage);
            // Polls once a second for up to 60 seconds until the blackbeach scene is loaded.
            for(int i=0;i<60 && (!SceneInfo.instance || SceneInfo.instance.sceneDef!=stage);i++) yield return new WaitForSeconds(1);
            // The stage change makes a new body, so actor is fetched again from the master.
            yield return new WaitForSeconds(3); actor=m.GetBody();
            Check("Stage_Clears_Sage_And_Corpses",actor&&!actor.GetComponent<SageController>().Active&&!actor.HasBuff(Plugin.SageBuff)&&Object.FindObjectsOfType<Corpse>().Length==0,"");
            // Stock was set to 1 before Begin, and it must read 0 after the stage change.
            Check("Stage_Preserves_C_Recovery",actor&&actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.stock==0,"");
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(evidence,"StageHUD_NoSage.png")); yield return new WaitForSeconds(.3f);
        }
    }
}
