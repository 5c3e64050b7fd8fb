/*
 * Drives a character through scripted skill use, records frame sequences from an offscreen review
 * camera, and writes pass/fail checks and measurements to an evidence folder. Shared static fields
 * hold the actor body, its Weapon state machine, the evidence path and the lazily created render
 * targets, so these must be set before any sequence runs. Review produces the numbered JPEG frames
 * and a timing CSV, and for reviews named with "Bunta" it also logs landing, slash and ground-gap
 * samples through SampleBuntaGround. After a respawn, BindRespawn must run so that later steps act
 * on the new body.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using RoR2;
using ExtraSkillSlots;
using EntityStates;

namespace JiraiyaMod;
public static partial class Playtest
{
    /// <summary>
    /// Runs the regression steps in a fixed order, putting Weapon back to main after each captured
    /// move so the next state starts clean.
    /// </summary>
    static System.Collections.IEnumerator Pass04Preserved(Vector3 home)
    {
        Place(home);
        // Primary stays held so the combo keeps chaining for the whole 3.3 s capture.
        var input=actor.GetComponent<FixtureAim>(); input.Move=Vector3.zero;input.Primary=true;
        actor.skillLocator.primary.ExecuteIfReady();
        yield return Review("NormalComboRegression",3.3f,home+Vector3.up,new(3,1,5));
        input.Primary=false;weapon.SetNextStateToMain();weapon.SetNextState(new Hair());
        yield return Review("ManeRegression",1.5f,home+Vector3.up,new(4,2,7));weapon.SetNextStateToMain();
        // One stock is given so Begin has something to spend, and the check expects it to be gone
        // after 0.3 s. The check also expects more than 44 s left and a recharge interval of 80.
        var sage=actor.GetComponent<SageController>();var c=actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond;c.stock=1;
        sage.Begin();yield return new WaitForSeconds(.3f);Check("Sage45_C80_Preserved",sage.Active&&sage.EndAt-SageController.Now>44&&c.stock==0&&c.finalRechargeInterval==80,"");
        ScreenCapture.CaptureScreenshot(Path.Combine(evidence,"SageHUDRegression.png"));
        weapon.SetNextState(new Combo{stage=3});yield return Review("SageFinisherRegression",1.4f,home+Vector3.up,new(4,1,6));weapon.SetNextStateToMain();
        // The summon starts 25 units above home, so it is airborne. After 4.7 s it should be in
        // phase 4, and 3.3 s later (8 s in all) it should be destroyed.
        sage.End();actor.GetComponent<SummonOwner>().Kichi(home+Vector3.up*25,Vector3.forward,false);
        var kichi=actor.GetComponent<SummonOwner>().kichi;yield return new WaitForSeconds(4.7f);
        Check("AirborneKichi_ThreeHopsComplete",kichi&&kichi.phase==4,"phase="+(kichi?kichi.phase:255));
        yield return new WaitForSeconds(3.3f);Check("AirborneKichi_Cleanup",!kichi,"");
        // The master is kept before the body dies because the respawn goes through it.
        var master=actor.master;actor.healthComponent.Suicide();yield return new WaitForSeconds(.15f);
        // Takes the last Corpse found and expects it to have 15 pieces. The corpse review only
        // runs if one exists.
        var corpse=Object.FindObjectsOfType<Corpse>().LastOrDefault();Check("ArticulatedCorpse_Preserved",corpse&&corpse.Pieces.Length==15,"");
        BindRespawn(master.Respawn(home+Vector3.up,Quaternion.identity));yield return new WaitForSeconds(.2f);
        if(corpse)yield return Review("CorpseRegression",2,home+Vector3.up,new(4,2,5));
        Check("Respawn_Preserved",actor&&actor.healthComponent.alive,"");
    }
    /// <summary>
    /// For each of the left and right hands and feet, finds the lowest skinned vertex belonging to
    /// that limb and logs its height above the world floor. A hit is sought within 6 units,
    /// starting 3 units above the vertex.
    /// </summary>
    static void SampleBuntaGround(SummonActor b,string label)
    {
        var skin=b.GetComponentsInChildren<SkinnedMeshRenderer>().First(x=>x.name.Contains(" body_"));
        // Baking captures the current animated pose, and the temporary mesh is destroyed at the
        // end.
        var snapshot=new Mesh();skin.BakeMesh(snapshot);
        var vertices=snapshot.vertices;var weights=skin.sharedMesh.boneWeights;
        foreach(string side in new[]{"l","r"})foreach(string page in new[]{"hand","foot"})
        {
            var pageBones=new HashSet<int>();
            for(int i=0;i<skin.bones.Length;i++)
            {
                string n=skin.bones[i].name;
                // A bone counts toward a limb when it is the limb bone itself or starts with the
                // finger or toe prefix, for example the l hand plus every l finger bone.
                if(n==$"2gbt00t0 {side} {page}"||n.StartsWith($"2gbt00t0 {side} {(page=="hand"?"finger":"toe")}"))pageBones.Add(i);
            }
            Vector3 lowest=Vector3.up*100000;
            for(int i=0;i<weights.Length;i++)
            {
                // Adds up the weight this vertex gives to the limb's bones. For weights of 0.4 and
                // 0.3 the share is 0.7, which passes the 0.65 cut.
                var w=weights[i];float share=(pageBones.Contains(w.boneIndex0)?w.weight0:0)+(pageBones.Contains(w.boneIndex1)?w.weight1:0)+(pageBones.Contains(w.boneIndex2)?w.weight2:0)+(pageBones.Contains(w.boneIndex3)?w.weight3:0);
                if(share>.65f){var p=skin.transform.TransformPoint(vertices[i]);if(p.y<lowest.y)lowest=p;}
            }
            if(Physics.Raycast(lowest+Vector3.up*3,Vector3.down,out var hit,6,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                Log("BUNTA_SKIN "+label+" age="+(SageController.Now-b.started)+" part="+side+page+" gap="+(lowest.y-hit.point.y)+" low="+lowest+" floor="+hit.point);
        }
        Object.Destroy(snapshot);
    }
    /// <summary>
    /// The camera is built once, left disabled so it renders only on explicit Render calls, and
    /// reused by later reviews. Each loop renders into the 960x720 target, reads the pixels back,
    /// and writes one JPEG and one timing row. Capture stops once the given seconds have elapsed.
    /// </summary>
    static System.Collections.IEnumerator Review(string name,float seconds,Vector3 center,Vector3 offset,Transform moving=null)
    {
        if(!reviewCam)
        {
            reviewCam=new GameObject("Pass04 review camera").AddComponent<Camera>();
            reviewCam.transform.SetParent(Object.FindObjectOfType<CameraRigController>().transform,false);
            reviewCam.gameObject.AddComponent<SceneCamera>();reviewCam.enabled=false;
            reviewCam.fieldOfView=48;reviewCam.nearClipPlane=.05f;
            reviewRT=new(960,720,24);reviewCam.targetTexture=reviewRT;
            reviewTex=new(960,720,TextureFormat.RGB24,false);
        }
        var cam=reviewCam;var rt=reviewRT;var tex=reviewTex;
        float start=Time.time;int i=0;bool contact=false,cut=false;
        // These are summon ages in seconds. Each is sampled once as it is passed, and 10.65 is
        // only reached by a long enough review.
        int groundSamples=0;float[] groundTimes={.47f,.62f,1.5f,10.65f};
        var times=new List<string>{"frame,elapsed,gameTime"};
        while(Time.time-start<seconds)
        {
            yield return new WaitForEndOfFrame();
            if(name.StartsWith("Bunta"))
            {
                var b=actor.GetComponent<SummonOwner>().bunta;
                if(b){float age=SageController.Now-b.started;
                    // From age 3 onward, the aim target is moved to targetAfter on every frame.
                    if(name=="BuntaAimFull"&&aimTarget&&age>=3f)aimTarget.transform.position=targetAfter;
                    if(name=="BuntaAimFull"&&i%15==0)
                    {
                        var v=b.GetComponentInChildren<Visual>();
                        Log("BUNTA_AIM age="+age+" target="+b.target+" lips="+v.Bone("2gbt00t0 lip01").position+" feet="+v.Bone("2gbt00t0 l foot").position+"/"+v.Bone("2gbt00t0 r foot").position);
                    }
                    // The flags make each landing or slash log line appear at most once per
                    // review.
                    if(b.HasLanded&&!contact){contact=true;Log("BUNTA_CONTACT "+name+" age="+age);}
                    if(b.HasSlashed&&!cut){cut=true;Log("BUNTA_CUT "+name+" age="+age);}
                    if(groundSamples<4&&age>=groundTimes[groundSamples])
                    {
                        SampleBuntaGround(b,name);
                        groundSamples++;
                    }
                }
            }
            // A moving transform overrides the fixed center on every frame.
            var p=moving?moving.position:center;cam.transform.position=p+offset;cam.transform.LookAt(p);
            cam.Render();var old=RenderTexture.active;RenderTexture.active=rt;
            tex.ReadPixels(new(0,0,960,720),0,0);tex.Apply();
            times.Add(i+","+(Time.time-start).ToString("F6")+","+SageController.Now.ToString("F6"));
            // The index is used before it is incremented, so the first file ends in _0000.
            File.WriteAllBytes(Path.Combine(evidence,name+"_"+(i++).ToString("D4")+".jpg"),tex.EncodeToJPG(90));
            // The previous active render texture is restored before yielding.
            RenderTexture.active=old;yield return new WaitForSeconds(.016f);
        }
        File.WriteAllLines(Path.Combine(evidence,name+"-times.csv"),times);
        Log("MOTION04 "+name+" frames="+i+" seconds="+(Time.time-start));
    }
    static CharacterBody actor,victim,aimTarget;static EntityStateMachine weapon;static string evidence;static Vector3 naturalHome,targetAfter;
    static Camera reviewCam,shotCam;static RenderTexture reviewRT,shotRT;static Texture2D reviewTex,shotTex;static int hits,waves,comboStages;static bool traceCombo;
    // Puts the actor 1 above p at rest, as RunTest's first teleport does.
    static void Place(Vector3 p){actor.characterMotor.Motor.SetPosition(p+Vector3.up,true);actor.characterMotor.velocity=Vector3.zero;}
    /// <summary>
    /// Spawns the named master from the legacy prefab path on the Monster team, ignoring the team
    /// member limit.
    /// </summary>
    static CharacterMaster Target(string master,Vector3 p)=>new MasterSummon{masterPrefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/"+master),position=p,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();
    /// <summary>
    /// Iterates a ToArray snapshot and skips entries that are already destroyed.
    /// </summary>
    static void ClearOil(){foreach(OilActor old in OilSystem.Actors.ToArray())if(old)UnityEngine.Networking.NetworkServer.Destroy(old.gameObject);}
    // The respawned body becomes the actor with the fixture input, the QA health and its Weapon machine.
    static void BindRespawn(CharacterBody body){actor=body;body.gameObject.AddComponent<FixtureAim>();body.baseMaxHealth=100000f;body.baseRegen=10000f;body.RecalculateStats();body.healthComponent.health=body.maxHealth;weapon=body.GetComponents<EntityStateMachine>().First(m=>m.customName=="Weapon");}
    /// <summary>
    /// The center is the actor's core position at call time and does not follow later movement.
    /// </summary>
    static System.Collections.IEnumerator Motion(string name,float seconds,Vector3 offset,Vector3 look=default)=>Capture(name,seconds,actor.corePosition+look,offset);
    /// <summary>
    /// Taps jump three times, each held 0.13 s and released 0.08 s, for about 0.63 s in total.
    /// </summary>
    static System.Collections.IEnumerator ThreeJumps(FixtureAim aim){for(int i=0;i<3;i++){aim.Jump=true;yield return new WaitForSeconds(.13f);aim.Jump=false;yield return new WaitForSeconds(.08f);}}
    // With no transform given the review follows the actor.
    static System.Collections.IEnumerator ReviewActor(string name,float seconds,Vector3 offset,Transform follow)=>Review(name,seconds,actor.corePosition,offset,follow?follow:actor.transform);
    static System.Collections.IEnumerator PlayCombo(bool sage,float attackSpeed,FixtureAim aim)
    {
        // The attack speed set here stays on the actor after the combo ends.
        actor.baseAttackSpeed=attackSpeed;actor.RecalculateStats();aim.Primary=true;actor.skillLocator.primary.ExecuteIfReady();
        // Capture time shrinks with attack speed. For example, a normal combo at speed 2 records
        // for 3.1/2 = 1.55 s under the name NormalCombo2.
        yield return Motion((sage?"Sage":"Normal")+"Combo"+attackSpeed,(sage?3.4f:3.1f)/attackSpeed,new Vector3(3.5f,1f,-4f));aim.Primary=false;weapon.SetNextStateToMain();
    }
}
