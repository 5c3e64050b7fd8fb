/*
 * Checks that the Rasengan delivery object exists while a stage-3 combo is held, and is gone after
 * the target dies, the stage changes or the owner dies. Capture helpers save review frames with
 * CSV timings, note builders format per-frame state strings, and reflection and lighting helpers
 * change camera pitch and scene brightness. All of them share the static actor, weapon state
 * machine, evidence folder and review camera, so after a stage change actor and weapon must be
 * fetched again before anything uses them. Shoot builds the review camera lazily, and after
 * Finish07 releases it the next Shoot builds a fresh one.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace JiraiyaMod {
	public static partial class Playtest {
		/// <summary>
		/// Runs its checks at a fixed 60 fps with combo tracing on. The finally block restores the
		/// old frame-rate target and turns tracing off, which in an iterator happens when the
		/// coroutine ends or is disposed.
		/// </summary>
		static IEnumerator Pass06Lifecycle(Vector3 home) {
			int fps=Application.targetFrameRate;Application.targetFrameRate=60;traceCombo=true;
			try {
				Place(home);ClearTargets();
				var f=actor.GetComponent<FixtureAim>();f.Move=Vector3.zero;f.Aim=Vector3.forward;f.Primary=false;
				var sage=actor.GetComponent<SageController>();
				// The first round runs outside sage form and the second inside it. Before Begin,
				// sage is given one stock in the extra second slot.
				foreach(bool form in new[]{false,true}) {
					if(form){actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.stock=1;sage.Begin();}else sage.End();
					// The target spawns 3 units ahead, gets 2.5 s, then is frozen at that same
					// spot so combo stage 3 has it in front.
					var t=Target("BeetleMaster",actor.corePosition+Vector3.forward*3);
					yield return new WaitForSeconds(2.5f);
					var b=t.GetBody();Freeze(b,actor.corePosition+Vector3.forward*3);
					weapon.SetNextState(new Combo{stage=3});
					yield return new WaitForSeconds(.15f);
					// 0.15 s into stage 3, a RasenganDelivery owned by actor must exist, or the
					// cleanup check below proves nothing.
					Check("Lifecycle06_HeldBeforeTargetDeath_"+form,UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Any(x=>x.Body==actor),"");
					b.healthComponent.Suicide(null,null,default);
					yield return Review("Rasengan06TargetDied_"+form,1f,actor.corePosition,new Vector3(4,1,6),null);
					Check("Lifecycle06_TargetDiedClean_"+form,!UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Any(x=>x.Body==actor),"");
					DestroyTarget(t);
				}
				sage.End();
				weapon.SetNextState(new Combo{stage=3});
				yield return new WaitForSeconds(.15f);
				Check("Lifecycle06_HeldBeforeStage",UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Any(x=>x.Body==actor),"");
				// The master is kept because the body is replaced on a stage change, and actor is
				// fetched from it again afterwards.
				var master=actor.master;
				var stage=SceneCatalog.allSceneDefs.First(x=>x.baseSceneName=="blackbeach");
				Run.instance.AdvanceStage(stage);
				// Polls once a second, up to 60 times, until the loaded scene's def is blackbeach,
				// then waits 4 more seconds before reading the new body.
				for(int i=0;i<60&&(!SceneInfo.instance||SceneInfo.instance.sceneDef!=stage);i++)yield return new WaitForSeconds(1f);
				yield return new WaitForSeconds(4);actor=master?master.GetBody():null;
				// Passes only if the scene arrived, a new body exists and no RasenganDelivery of
				// any owner is left.
				Check("Lifecycle06_StageClean",SceneInfo.instance&&SceneInfo.instance.sceneDef==stage&&actor&&UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Length==0,"");
				if(actor) {
					// The old weapon machine and sage controller belonged to the replaced body, so
					// both are looked up on the new one.
					weapon=actor.GetComponents<EntityStateMachine>().First(m=>m.customName=="Weapon");sage=actor.GetComponent<SageController>();
					actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.stock=1;sage.Begin();
					weapon.SetNextState(new Combo{stage=3});yield return new WaitForSeconds(.15f);
					Check("Lifecycle06_HeldBeforeOwnerDeath",UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Any(x=>x.Body==actor),"");
					actor.healthComponent.Suicide(null,null,default);yield return new WaitForSeconds(.25f);
					Check("Lifecycle06_OwnerDeathClean",UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Length==0,"");
				}
			} finally { traceCombo=false;Application.targetFrameRate=fps; }
		}
		/// <summary>
		/// True only when RUN_JIRAIYA_PASS07 exists in Media.Assets and one of its comma-separated,
		/// trimmed entries equals s exactly. For example, "a, b" matches "b" but not "B"; a missing
		/// file gives false.
		/// </summary>
		static bool Pass07Section(string s){
		    var f=Path.Combine(Media.Assets,"RUN_JIRAIYA_PASS07");return File.Exists(f)&&File.ReadAllText(f).Split(',').Select(x=>x.Trim()).Contains(s);
		}
		/// <summary>
		/// Saves JPG frames name_000, name_001 and so on to evidence over seconds of game time, one
		/// each every seconds (0 means every frame), plus name-times.csv of frame, elapsed time and
		/// note. Gameplay mode grabs the screen; otherwise the review camera looks at center() from
		/// offset.
		/// </summary>
		static IEnumerator Shoot(string name,float seconds,Func<Vector3> center,Vector3 offset,bool gameplay=false,Func<string>note=null,float every=0){
			// The review camera is built once and stays disabled, so it draws only on the explicit
			// Render below into a 960x540 target that the readback texture matches.
			if(!shotCam) {
				shotCam=new GameObject("Pass07 review camera").AddComponent<Camera>();
				var rig=UnityEngine.Object.FindObjectOfType<CameraRigController>();
				shotCam.transform.SetParent(rig.transform,false);
				shotCam.gameObject.AddComponent<SceneCamera>();shotCam.enabled=false;
				shotCam.nearClipPlane=.05f;shotRT=new RenderTexture(960,540,24);
				shotTex=new Texture2D(960,540,TextureFormat.RGB24,false);
			}
			UnityEngine.Object.FindObjectOfType<CameraRigController>();
			var times=new System.Collections.Generic.List<string>{"frame,elapsed,note"};
			Cel.Override=gameplay?null:shotCam;
			float start=Time.time,next=0;int frame=0;
			while(Time.time-start<seconds) {
				yield return new WaitForEndOfFrame();
				if(Time.time-start>=next) {
					// The next sample is timed from the current elapsed time. For example, with
					// every=0.5 and a frame at 0.52 s, the next is due at 1.02 s, so late frames
					// shift the schedule rather than catching up.
					next=Time.time-start+every;
					if(gameplay) {
						var im=ScreenCapture.CaptureScreenshotAsTexture();
						File.WriteAllBytes(Path.Combine(evidence,name+"_"+frame.ToString("D3")+".jpg"),im.EncodeToJPG(80));
						UnityEngine.Object.Destroy(im);times.Add(frame+","+(Time.time-start).ToString("F3")+","+note?.Invoke());frame++;
					} else {
						var cam=shotCam;
						if(gameplay) {
							var f=Vector3.ProjectOnPlane(actor.inputBank.aimDirection,Vector3.up).normalized;
							var right=Vector3.Cross(Vector3.up,f);
							var d=Quaternion.AngleAxis(10+Mathf.Max(0,-Mathf.Asin(Mathf.Clamp(actor.inputBank.aimDirection.normalized.y,-1,1))*57.29578f),right)*f;
							cam.fieldOfView=60;cam.transform.position=actor.footPosition+Vector3.up*1.6f-d*8.9f;cam.transform.rotation=Quaternion.LookRotation(d);
						} else {
							// The offset is rotated into aimForward's frame, so it stays relative to
							// that facing.
							cam.fieldOfView=50;var k=center();var o=k+Quaternion.LookRotation(aimForward)*offset;cam.transform.position=o;cam.transform.LookAt(k);
						}
						cam.targetTexture=shotRT;cam.Render();
						// ReadPixels reads the active RenderTexture, so the target is made active
						// for the read and the previous one put back.
						var old=RenderTexture.active;RenderTexture.active=shotRT;shotTex.ReadPixels(new Rect(0,0,960,540),0,0);shotTex.Apply();RenderTexture.active=old;
						File.WriteAllBytes(Path.Combine(evidence,name+"_"+frame.ToString("D3")+".jpg"),shotTex.EncodeToJPG(88));
						times.Add(frame+","+(Time.time-start).ToString("F3")+","+note?.Invoke());frame++;
					}
				}
			}
			Cel.Override=null;
			File.WriteAllLines(Path.Combine(evidence,name+"-times.csv"),times);Log("SHOT07 "+name+" frames="+frame);
		}
		/// <summary>
		/// Builds one note line for Shoot. t is fixedAge over Cast's private duration read by
		/// reflection, or -1 when the weapon state is not a Combo. ball is true only for a visible
		/// delivery that has children. handZ is the right hand's offset from the core along
		/// aimForward, or 0 without that bone.
		/// </summary>
		static string RasenganNote(){
			var c=weapon.state as Combo;var d=UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().FirstOrDefault(x=>x.Body==actor);
			// The 0.001 floor keeps a zero duration from dividing by zero.
			float age=c is null?-1:c.fixedAge/Mathf.Max(.001f,(float)typeof(Cast).GetField("duration",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(c));
			var vis=Visual.Find(actor);var hand=vis?vis.Bone("hand_r"):null;float z=hand?Vector3.Dot(hand.position-actor.corePosition,aimForward):0;
			return "t="+age.ToString("F3")+" ball="+(d && d.BallVisible && d.transform.childCount>0)+" scale="+(d?d.transform.localScale.x.ToString("F2"):"-")+" handZ="+z.ToString("F2")+" hits="+hits;
		}
		static int blocks=>SummonActor.TotalBlocks;
		/// <summary>
		/// Falls back to world forward when there is no rig or scene camera, logging the camera's
		/// offset from the actor and its field of view.
		/// </summary>
		static Vector3 CameraAim(){
			var rig=UnityEngine.Object.FindObjectOfType<CameraRigController>();
			bool has=rig&&rig.sceneCam;
			var aim=has?rig.sceneCam.transform.forward:Vector3.forward;
			Log("CAMERA_AIM "+aim+" pos="+(has?rig.sceneCam.transform.position-actor.corePosition:Vector3.zero)+" fov="+(has?rig.sceneCam.fieldOfView:0f));
			return aim;
		}
		/// <summary>
		/// Sets pitch, keeping yaw, on the rig's camera-mode instance data found by reflection. Any
		/// exception is logged and swallowed.
		/// </summary>
		static void CameraPitch(float pitch){
			var rig=UnityEngine.Object.FindObjectOfType<CameraRigController>();
			if(!rig){Log("CAMERA_PITCH no rig");return;}
			try {
				const BindingFlags all=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public;
				var modeField=typeof(CameraRigController).GetFields(all).FirstOrDefault(f=>typeof(RoR2.CameraModes.CameraModeBase).IsAssignableFrom(f.FieldType));
				object mode=modeField!=null?modeField.GetValue(rig):typeof(CameraRigController).GetProperty("cameraMode",all)?.GetValue(rig);
				// Per-rig data comes from the first dictionary-typed field on CameraModeBase.
				var dict=typeof(RoR2.CameraModes.CameraModeBase).GetFields(all).FirstOrDefault(f=>typeof(IDictionary).IsAssignableFrom(f.FieldType))?.GetValue(mode) as IDictionary;
				object data=dict!=null&&dict.Contains(rig)?dict[rig]:null;
				// Without a direct key hit, each entry is logged and matched by key equality with
				// the rig or by a key field holding the rig.
				if(data==null&&dict!=null)
					foreach(DictionaryEntry e in dict) {
						Log("CAMERA_PITCH key="+e.Key+" ("+e.Key?.GetType().Name+") value="+e.Value?.GetType().Name);
						if(e.Key is UnityEngine.Object k&&k==rig||e.Key==(object)rig)data=e.Value;
						else if(e.Key!=null&&e.Key.GetType().GetFields(all).Any(f=>f.FieldType==typeof(CameraRigController)&&(UnityEngine.Object)f.GetValue(e.Key)==rig))data=e.Value;
					}
				// A dictionary with exactly one entry is taken as this rig's data.
				if(data==null&&dict!=null&&dict.Count==1)foreach(DictionaryEntry e in dict)data=e.Value;
				if(data==null) {
					Log("CAMERA_PITCH no instance data mode="+mode+" dict="+(dict==null?"null":dict.Count.ToString())+" fields="+string.Join(",",typeof(RoR2.CameraModes.CameraModeBase).GetFields(all|BindingFlags.Static).Select(f=>f.Name+":"+f.FieldType.Name)));
					return;
				}
				foreach(var field in data.GetType().GetFields(all))if(field.FieldType==typeof(PitchYawPair)) {
					var p=(PitchYawPair)field.GetValue(data);
					Log("CAMERA_PITCH "+field.Name+" before pitch="+p.pitch+" yaw="+p.yaw);
					field.SetValue(data,new PitchYawPair(pitch,p.yaw));
				}
			} catch(Exception ex){Log("CAMERA_PITCH failed "+ex.Message);}
		}
		/// <summary>
		/// Fires at the Gamaken summon every 0.85 s after a 1.2 s delay, stopping once elapsed time
		/// reaches seconds minus 1. For example, seconds=6 gives shots near 1.2, 2.05, 2.9, 3.75
		/// and 4.6 s.
		/// </summary>
		static IEnumerator FireAtKen(CharacterMaster[] shooters,float seconds){
			var prefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball");
			if(!prefab){Log("NOT_TESTED fireball prefab missing");yield break;}
			float start=Time.time;int i=0;
			yield return new WaitForSeconds(1.2f);
			while(Time.time-start<seconds-1f) {
				var s=UnityEngine.Object.FindObjectsOfType<SummonActor>().FirstOrDefault(x=>x.kind==SummonKind.Gamaken);
				if(s && shooters.Length>0) {
					// Shooters take turns: with three, i picks 0,1,2,0… and advances only while a
					// Gamaken exists. A master without a body uses up its turn without firing.
					var m=shooters[i++%shooters.Length];var b=m?m.GetBody():null;
					if(b) {
						var from=b.corePosition+Vector3.up;
						// Aims 6 units times the summon's scale above its position, from one unit
						// above the shooter's core.
						var to=s.transform.position+Vector3.up*6*s.scale;
ProjectileManager.instance.FireProjectile(prefab,from,Util.QuaternionSafeLookRotation(to-from),b.gameObject,1,0,false,DamageColorIndex.Default,null,-1);
					}
				}
				yield return new WaitForSeconds(.85f);
			}
		}
		/// <summary>
		/// Same rule as Pass07Section, against RUN_JIRAIYA_PASS08.
		/// </summary>
		static bool Pass08Section(string s){
		    var f=Path.Combine(Media.Assets,"RUN_JIRAIYA_PASS08");return File.Exists(f)&&File.ReadAllText(f).Split(',').Select(x=>x.Trim()).Contains(s);
		}
		static string GoemonNote(){
			var g=actor.GetComponent<GoemonPresentation>();var vis=Visual.Find(actor);var o=vis?vis.CurrentOverlay:null;
			// Without a GoemonPresentation the note is just "none" and the overlay clip.
			if(!g)return "none overlay="+(o!=null?o.sageClip:"-");
			return "age="+g.Age.ToString("F2")+" ignited="+g.Ignited+" C="+g.Convergence+" overlay="+(o!=null?o.sageClip:"-");
		}
		static string TransformNote(){
			var t=actor.GetComponent<SageTransform>();Visual.Find(actor);
			// Only horizontal velocity counts, so vertical motion is left out of speed.
			float speed=Vector3.ProjectOnPlane(actor.characterMotor.velocity,Vector3.up).magnitude;
			return "age="+(t?t.Age.ToString("F2"):"-")+" burst="+(t&&t.Burst)+" sprint="+actor.isSprinting+" speed="+speed.ToString("F2")+" moveSpeed="+actor.moveSpeed.ToString("F2")+" sage="+actor.HasBuff(Plugin.SageBuff)+" prep="+actor.HasBuff(Plugin.PrepareBuff);
		}
		/// <summary>
		/// Dark(true) dims each directional light to 12% and ambient intensity to 20%, saving the
		/// originals on a DarkMark and in darkAmbient. Dark(false) restores only lights carrying a
		/// mark. Calls must alternate, since a repeated Dark(true) saves the dimmed ambient as the
		/// original.
		/// </summary>
		static IEnumerator Dark(bool dark){
			foreach(var l in UnityEngine.Object.FindObjectsOfType<Light>()) {
				if(l.type!=LightType.Directional)continue;
				if(dark){l.gameObject.AddComponent<DarkMark>().Intensity=l.intensity;l.intensity*=.12f;}
				else{var mark=l.GetComponent<DarkMark>();if(mark){l.intensity=mark.Intensity;UnityEngine.Object.Destroy(mark);}}
			}
			if(dark){darkAmbient=RenderSettings.ambientIntensity;RenderSettings.ambientIntensity*=.2f;}
			else RenderSettings.ambientIntensity=darkAmbient;
			yield return null;
		}
		/// <summary>
		/// Appends the actor's horizontal speed about every 0.1 s, roughly ten samples per second,
		/// into the caller's list.
		/// </summary>
		static IEnumerator SampleSpeed(System.Collections.Generic.List<float> speeds,float seconds){
			float t=Time.time;
			while(Time.time-t<seconds) {
				speeds.Add(Vector3.ProjectOnPlane(actor.characterMotor.velocity,Vector3.up).magnitude);
				yield return new WaitForSeconds(.1f);
			}
		}
		// The R3 shooters at Ken: a monster wave 8 ahead along aimForward.
		static CharacterMaster[] Ranks07(Vector3 home)=>MonsterWave.Start(actor,home+aimForward*8f);
		static string StateNote(SageController sage)=>"sage="+sage.Active+" state="+(weapon.state!=null?weapon.state.GetType().Name:"none");
		// Pass07's end, even after a throw: the override is dropped, any audio capture stops and the
		// review camera is released with its textures, as Capture does at its end.
		static void Finish07(){
			Cel.Override=null;AkSoundEngine.StopOutputCapture();
			// The target texture is detached before the textures are destroyed. Once shotCam is
			// gone, the next Shoot builds a new camera and textures.
			if(shotCam){shotCam.targetTexture=null;UnityEngine.Object.Destroy(shotCam.gameObject);UnityEngine.Object.Destroy(shotRT);UnityEngine.Object.Destroy(shotTex);}
		}
	}
}
