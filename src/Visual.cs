/*
 * Builds two skinned rigs, a normal one and a sage one, from model data and drives them each frame
 * as the visible body of a game character. Build strips the host model and adds a controller
 * Visual that parents both rigs under a presentation pivot and registers one SkinDef per Skins
 * entry. Spawn clones a template that MakeRig creates once per role from bones, meshes and legacy
 * clips. Each LateUpdate, Tick moves the pivot and swaps rigs when sage display changes. It then
 * layers the overlay pose, the face flash and the shoulder and mouth tweaks, and plays locomotion
 * once no one-shot lock is active. A controller forwards Play and Bone to whichever rig is shown,
 * while each rig owns its Animation and bone cache.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Linq;
using R2API;
using UnityEngine;
using UnityEngine.UI;
using EntityStates;
using BepInEx.Configuration;
using BepInEx;
using BepInEx.Bootstrap;
namespace JiraiyaMod
{
  /// <summary>
  /// Runs this component's callbacks after scripts with a lower execution order, so the pose edits
  /// made in LateUpdate follow their work.
  /// </summary>
  [DefaultExecutionOrder(1000)]
  public sealed class Visual : MonoBehaviour
  {
    /// <summary>
    /// Set by Spawn on rig instances; a controller leaves it null and forwards Play to a rig.
    /// </summary>
    public Animation Player;
    /// <summary>
    /// On a controller this is the bare role; on a rig it is the exact string it was played with,
    /// for example "Sage_Idle".
    /// </summary>
    public string Current;
    public Transform Rig;
    public Transform Presentation;
    /// <summary>
    /// Set once by BeginDeath; Tick does nothing afterwards.
    /// </summary>
    public bool Dying;
    CharacterBody body;
    /// <summary>
    /// Child rigs of a controller; the sage rig starts inactive and only one of the two is active
    /// at a time.
    /// </summary>
    public Visual normal;
    public Visual sage;
    /// <summary>
    /// Time until which a one-shot blocks locomotion; Play sets it to now plus duration, so a
    /// duration of 0 never blocks.
    /// </summary>
    float lockUntil;
    /// <summary>
    /// True only on the Visual that Build adds to the host model.
    /// </summary>
    public bool controller;
    bool shownSage;
    /// <summary>
    /// Shows the sage rig even without the sage buff.
    /// </summary>
    public bool PreviewSage;
    /// <summary>
    /// file lists the meshes of a non-default Normal skin, with null meaning the base model meshes;
    /// sage names the JSON patch for the sage rig.
    /// </summary>
    public sealed class SkinSpec{public string key,title,icon,file,sage;}
    /// <summary>
    /// The array index is the skin number used everywhere: holder names "Skin&lt;n&gt;", SkinDef
    /// order and sage patch keys.
    /// </summary>
    public static readonly SkinSpec[] Skins=new[]{
     new SkinSpec{key="Default",title="Default",icon="portrait",file=null},
     new SkinSpec{key="NoHeadband",title="No Headband",icon="skin_noheadband",file="NoHeadband.json",sage="SageNoHeadband.json"}};
    /// <summary>
    /// Replacement triangle list for the sage mesh of this name.
    /// </summary>
    [Serializable] public class SageMeshPatch{public string name;public int[]tri;}
    /// <summary>
    /// hide lists sage child names to turn off for the skin.
    /// </summary>
    [Serializable] public class SagePatch{public string[]hide=new string[0];public SageMeshPatch[]meshes=new SageMeshPatch[0];}
    static readonly Dictionary<int,SagePatch>sagePatches=new Dictionary<int,SagePatch>();
    /// <summary>
    /// Returns null for an out-of-range index or a skin without a sage file, so skin 0 gets null.
    /// Otherwise it reads the patch once, replaces null arrays with empty ones so callers can
    /// iterate them, and caches it by index.
    /// </summary>
    static SagePatch SagePatchFor(int s)
    {
      if(s<0||s>=Skins.Length||Skins[s].sage==null)return null;
      SagePatch p;
      if(!sagePatches.TryGetValue(s,out p))
      {
        p=Media.Read<SagePatch>(Path.Combine(Media.Assets,Skins[s].sage));
        if(p.hide==null)p.hide=new string[0];
        if(p.meshes==null)p.meshes=new SageMeshPatch[0];
        sagePatches[s]=p;
      }
      return p;
    }
    /// <summary>
    /// Yields every sage child any skin may toggle: hidden names, patched original meshes and their
    /// per-skin copies named "&lt;mesh&gt; Skin&lt;k&gt;". Duplicates can occur, so callers apply
    /// Distinct.
    /// </summary>
    static IEnumerable<string> SageToggleNames()
    {
      for(int k=0;k<Skins.Length;k++)
      {
        SagePatch p=SagePatchFor(k);
        if(p==null)continue;
        foreach(string h in p.hide)yield return h;
        foreach(SageMeshPatch m in p.meshes){yield return m.name;yield return m.name+" Skin"+k;}
      }
    }
    /// <summary>
    /// A per-skin copy is active only for its own skin. Any other name is shown when skin s has no
    /// patch, and otherwise hidden if s hides it or replaces it. Example: if skin 1 patches "face",
    /// then under skin 1 "face Skin1" is on and "face" is off; under skin 0 "face Skin1" is off and
    /// "face" is on.
    /// </summary>
    static bool SageActive(string name,int s)
    {
      for(int k=0;k<Skins.Length;k++)
      {
        SagePatch p=SagePatchFor(k);
        if(p!=null&&p.meshes.Any(m=>name==m.name+" Skin"+k))return k==s;
      }
      SagePatch q=SagePatchFor(s);
      return q==null||(!q.hide.Contains(name)&&!q.meshes.Any(m=>m.name==name));
    }
    /// <summary>
    /// Looks names up with transform.Find, which matches direct children; MakeRig parents every
    /// mesh object straight under the rig root.
    /// </summary>
    static void ApplySageSkin(Visual sage,int s)
    {
      if(!sage)return;
      foreach(string n in SageToggleNames().Distinct()){Transform t=sage.transform.Find(n);if(t)t.gameObject.SetActive(SageActive(n,s));}
    }
    /// <summary>
    /// Spawns an extra sage rig under this transform with only the renderers whose names contain
    /// the two body markers visible, and loops its idle clip.
    /// </summary>
    public Visual ShoulderArrival()
    {
      Visual v=Spawn("Sage",transform);
      foreach(Renderer r in v.GetComponentsInChildren<Renderer>())
        r.enabled=r.name.Contains("2fskbody")||r.name.Contains("2simbody");
      v.Play("Sage_Idle",0f,true);return v;
    }
    /// <summary>
    /// Stays 1 while the normal rig is shown; on the sage rig it eases toward 1.4 at rest or 1.85
    /// while emitting.
    /// </summary>
    float shoulderScale=1f;
    readonly Dictionary<string,Transform> shoulderBones=new Dictionary<string,Transform>();
    /// <summary>
    /// 0 at scale 1.4 or below and 1 at 1.85, for example 0.5 at 1.625.
    /// </summary>
    public float ShoulderEmit{get{return Mathf.InverseLerp(1.4f,1.85f,shoulderScale);}}
    /// <summary>
    /// Adds offsets on top of the pose that animation wrote this frame. Growth runs at 5 per second
    /// and shrinking at 1.1, so 1.4 to 1.85 takes about 0.09 s and the way back about 0.41 s.
    /// </summary>
    void Shoulders()
    {
      if(!shownSage){shoulderScale=1;return;}
      float target=EmittingGoemon?1.85f:1.4f;
      shoulderScale=Mathf.MoveTowards(shoulderScale,target,Time.deltaTime*(EmittingGoemon?5f:1.1f));
      float emit=ShoulderEmit;
      foreach(string side in new[]{"fsk","sim"})
      {
        Transform t;
        // The lookup result is cached even when it is null, so a missing bone is not searched
        // again.
        if(!shoulderBones.TryGetValue(side+"_trall",out t))shoulderBones[side+"_trall"]=t=sage.GetComponentsInChildren<Transform>().FirstOrDefault(x=>x.name=="2jrv00t0 "+side+"_trall");
        if(!t)continue;
        // The fsk bone moves along Presentation.right and the sim bone the opposite way, both
        // scaled by ShoulderEmit.
        float dir=side=="fsk"?1:-1;
        t.position+=(Presentation.up*0.15f+Presentation.right*dir*0.24f+Presentation.forward*0.07f)*emit;
        t.localScale*=shoulderScale;
      }
    }
    public bool EmittingGoemon;
    /// <summary>
    /// Runs the shoulder step first, then acts only on the sage rig while emitting or while a
    /// Goemon or Song one-shot still holds the lock. Emission opens the jaw bones and uses fixed
    /// lifts of 20° for heads and 42° otherwise. Song oscillates with sin(22t); any other case uses
    /// w=0.7, giving a head lift of 4.9° and others 12+6.3=18.3°.
    /// </summary>
    void Cooperate()
    {
      Shoulders();
      if(!shownSage||(!EmittingGoemon&&(Time.time>=lockUntil||(Current!="Goemon"&&Current!="Song"))))return;
      if(EmittingGoemon)
      {
        Transform d=Bone("2jrv00t0 kuti_down"),u=Bone("2jrv00t0 kuti_up");
        if(d)d.localRotation*=Quaternion.Euler(14f,0,0);
        if(u)u.localRotation*=Quaternion.Euler(-3f,0,0);
      }
      foreach(string side in new[]{"fsk_head","sim_head","fsk_kuti","sim_kuti"})
      {
        Transform t;
        if(!shoulderBones.TryGetValue(side,out t))shoulderBones[side]=t=sage.GetComponentsInChildren<Transform>().FirstOrDefault(x=>x.name=="2jrv00t0 "+side);
        if(!t)continue;
        float w=Current=="Song"?Mathf.Sin(Time.time*22f):0.7f;
        float lift=side.EndsWith("head")?(w*7f):(12f+w*9f);
        if(EmittingGoemon)lift=side.EndsWith("head")?20:42;
        t.localRotation*=Quaternion.Euler(lift,0,0);
      }
    }
    /// <summary>
    /// A timed pose blended over the active rig after its own animation, with a separate clip for
    /// each rig.
    /// </summary>
    public sealed class Overlay
    {
      public string normalClip,sageClip;public float started,length;public Func<float,float>map;
      public bool armsOnlyWhenMoving;
      /// <summary>
      /// stopAt records when EndOverlay cut the overlay short; fadeIn and fadeOut are in seconds.
      /// </summary>
      public float fadeIn=0.15f,fadeOut=0.25f,stopAt=-1f;
      //False reuses existing legs/basis under the pose mask; true animates
      //and resets the body like any normal one-shot.
      public bool fullBodyWhenStill=true;
      public float maxExtraLeanWhenMoving=-1f;
      //Foot-plant roll correction for locomotion under an upper-body pose
      public float maxRollWhenMoving=-1f;
    }
    /// <summary>
    /// Only one overlay exists at a time; BeginOverlay replaces it and stale handles are ignored.
    /// </summary>
    Overlay overlay;
    public Overlay CurrentOverlay{get{return overlay;}}
    /// <summary>
    /// map turns elapsed seconds into clip time; without it the clip plays in real time.
    /// </summary>
    public Overlay BeginOverlay(string normalClip,string sageClip,float length,Func<float,float>map=null){return overlay=new Overlay{normalClip=normalClip,sageClip=sageClip,started=Time.time,length=length,map=map};}
    /// <summary>
    /// Shortens the overlay so its fade-out starts now. Example: started 1 s ago with length 3 and
    /// fade 0.15, the length becomes 1.15 and the weight reaches 0 after 0.15 s.
    /// </summary>
    public void EndOverlay(Overlay o,float fade=0.15f)
    {
      if(o==null||overlay!=o)return;
      float p=Time.time-o.started;o.stopAt=p;o.fadeOut=fade;o.length=Mathf.Min(o.length,p+fade);
    }
    /// <summary>
    /// Starts the 0.25 s face emission pulse that Flash renders.
    /// </summary>
    public void SageFlash(){flashAt=Time.time;}
    float flashAt=-10f,legWeight;
    /// <summary>
    /// Per-rig caches of the bone list plus the upper-body and arm masks, in matching order.
    /// </summary>
    readonly Dictionary<Visual,Transform[]>rigBones=new Dictionary<Visual,Transform[]>();
    readonly Dictionary<Visual,bool[]>rigUpper=new Dictionary<Visual,bool[]>();
    readonly Dictionary<Visual,bool[]>rigArm=new Dictionary<Visual,bool[]>();
    /// <summary>
    /// Scratch buffers for the pre-overlay pose; they only ever grow.
    /// </summary>
    Vector3[]cachePos=new Vector3[0];
    Quaternion[]cacheRot=new Quaternion[0];
    /// <summary>
    /// Snapshots the rig's animated pose, samples the overlay clip over it and blends each bone
    /// back toward the snapshot by a mask weight. Lean and roll corrections run afterwards when
    /// enabled.
    /// </summary>
    void ApplyOverlay()
    {
      Overlay o=overlay;if(o==null)return;
      float p=Time.time-o.started;
      // An expired overlay is dropped here, which is the only place it is cleared.
      if(p>=o.length){overlay=null;return;}
      bool sage=shownSage;
      Visual t=sage?this.sage:normal;
      string clip=sage?o.sageClip:o.normalClip;
      if(clip==null||!t||!t.Player)return;
      AnimationClip a=t.Player.GetClip(clip);if(!a)return;
      // Product of fade-in and fade-out ramps. Example with length 1, fadeIn 0.15 and fadeOut
      // 0.25: p=0.05 gives 0.33 and p=0.9 gives 0.4.
      float w=Mathf.Clamp01(p/Mathf.Max(0.01f,o.fadeIn))*Mathf.Clamp01((o.length-p)/Mathf.Max(0.01f,o.fadeOut));
      //Fade the leg exclusion over a few frames: snapping it as soon as the
      //avatar stops would pose the feet before its locomotion basis returns.
      JiraiyaRemoteMotion lm=Motion;
      // Still means grounded with a horizontal speed below about 1.1 (squared 1.2).
      bool still=lm&&lm.Grounded&&Vector3.ProjectOnPlane(lm.Velocity,Vector3.up).sqrMagnitude<1.2f;
      // Moves at 6 per second, so a full switch between leg modes takes about 0.17 s.
      legWeight=Mathf.MoveTowards(legWeight,o.fullBodyWhenStill&&still?1f:0f,Time.deltaTime*6f);
      Transform[]bones;
      if(!rigBones.TryGetValue(t,out bones))
      {
        // Masks are built on first use. IsChildOf also matches the bone itself, so "upper" covers
        // the spine bone and everything below it, and "arm" covers each clavicle and its
        // descendants.
        bones=t.GetComponentsInChildren<Transform>(true);rigBones[t]=bones;
        Transform spineBone=bones.FirstOrDefault(x=>x.name.EndsWith(" spine"));
        rigUpper[t]=bones.Select(x=>spineBone&&x.IsChildOf(spineBone)).ToArray();
        Transform[]clav=bones.Where(x=>x.name.EndsWith(" clavicle")).ToArray();
        rigArm[t]=bones.Select(x=>clav.Any(c=>x.IsChildOf(c))).ToArray();
      }
      // If any cached bone was destroyed, the caches are dropped and this frame skipped; they are
      // rebuilt on the next call.
      foreach(Transform b in bones)if(!b){rigBones.Remove(t);rigUpper.Remove(t);rigArm.Remove(t);return;}
      bool[]upper=rigUpper[t],arm=rigArm[t];
      if(cachePos.Length<bones.Length){cachePos=new Vector3[bones.Length];cacheRot=new Quaternion[bones.Length];}
      for(int i=0;i<bones.Length;i++){cachePos[i]=bones[i].localPosition;cacheRot[i]=bones[i].localRotation;}
      // SampleAnimation may write the rig root, so its local pose is restored after sampling.
      Vector3 rootPosition=t.transform.localPosition;
      Quaternion rootRotation=t.transform.localRotation;
      // Lean limiting applies only when enabled and while the legs are not fully taken by the
      // overlay.
      Transform pelvis=null,spine=null,neck=null;bool lean=o.maxExtraLeanWhenMoving>=0&&legWeight<0.999f;
      if(lean)
      {
        pelvis=t.FindBone(BoneName(t," pelvis"));spine=t.FindBone(BoneName(t," spine"));neck=t.FindBone(BoneName(t," neck"));t.FindBone(BoneName(t," head"));
        lean=pelvis&&spine&&neck;
        if(lean)Lean(pelvis,neck);
      }
      float at=o.map!=null?o.map(p):p;
      // Clip time is clamped into the clip's range.
      a.SampleAnimation(t.gameObject,Mathf.Clamp(at,0,a.length));
      t.transform.localPosition=rootPosition;t.transform.localRotation=rootRotation;
      for(int i=0;i<bones.Length;i++)
        if(bones[i]!=t.transform)
        {
          // Upper-body bones, or only arm bones when armsOnlyWhenMoving is set, get weight w; the
          // rest get w scaled by legWeight. Example: w=1 and legWeight=0 leave the legs on
          // locomotion and the torso fully posed.
          float m=upper[i]&&(!o.armsOnlyWhenMoving||arm[i])?w:w*legWeight;
          // A weight near 1 keeps the sampled pose unchanged.
          if(m>=0.999f)continue;
          bones[i].localPosition=Vector3.Lerp(cachePos[i],bones[i].localPosition,m);
          bones[i].localRotation=Quaternion.Slerp(cacheRot[i],bones[i].localRotation,m);
        }
      // Measures the sideways tilt of the pelvis-to-neck line around the facing axis and rotates
      // the spine back by the excess. Example: roll 20°, limit 8°, legWeight 0 and w=1 give a
      // first correction of 12°.
      if(o.maxRollWhenMoving>=0f&&legWeight<0.999f)
      {
        Transform pr=t.FindBone(BoneName(t," pelvis")),sr=t.FindBone(BoneName(t," spine")),nr=t.FindBone(BoneName(t," neck"));
        if(pr&&sr&&nr)
        {
          //Two applications because the correction changes the upper axis it
          //measures; the first gets close, the second leaves no overhang.
          for(int pass=0;pass<2;pass++)
          {
            Vector3 axis=Presentation.forward;
            float roll=Vector3.SignedAngle(Presentation.up,Vector3.ProjectOnPlane(nr.position-pr.position,axis),axis);
            float amount=(Mathf.Abs(roll)-o.maxRollWhenMoving)*(1f-legWeight)*w;
            if(amount>0.2f)sr.rotation=Quaternion.AngleAxis(-Mathf.Sign(roll)*amount,axis)*sr.rotation;
          }
        }
      }
      // Bends the spine back around Presentation.right by the part of the signed lean above the
      // limit; a result of 0.5° or less is ignored.
      if(lean)
      {
        for(int pass=0;pass<2;pass++)
        {
          float bent=(Lean(pelvis,neck)-o.maxExtraLeanWhenMoving)*(1f-legWeight)*w;
          if(bent>0.5f)spine.rotation=Quaternion.AngleAxis(-bent,Presentation.right)*spine.rotation;
        }
      }
    }
    /// <summary>
    /// Signed angle in degrees from Presentation.up to the pelvis-to-neck line, projected on the
    /// plane normal to Presentation.right.
    /// </summary>
    float Lean(Transform pelvis,Transform neck)
    {
      Vector3 side=Presentation.right;
      return Vector3.SignedAngle(Presentation.up,Vector3.ProjectOnPlane(neck.position-pelvis.position,side),side);
    }
    readonly Dictionary<string,string>boneNames=new Dictionary<string,string>();
    /// <summary>
    /// Caches the full bone name per rig kind and suffix; a miss is cached too and is not searched
    /// again.
    /// </summary>
    string BoneName(Visual rig,string suffix)
    {
      string key=rig==sage?"S"+suffix:"N"+suffix,found;
      if(!boneNames.TryGetValue(key,out found))
      {
        Transform t=rig.GetComponentsInChildren<Transform>(true).FirstOrDefault(x=>x.name.EndsWith(suffix));
        found=t?t.name:"";boneNames[key]=found;
      }
      return found;
    }
    readonly List<Material>flashMaterials=new List<Material>();
    /// <summary>
    /// The pulse rises linearly to 0.5 within 0.04 s and falls to 0 by 0.25 s; at 0.145 s the level
    /// is 0.25. Outside that window the emission is reset to black and the collected materials are
    /// forgotten, so they are gathered again on the next flash.
    /// </summary>
    void Flash()
    {
      float p=Time.time-flashAt;
      if(p<0||p>0.25f)
      {
        if(flashMaterials.Count>0){foreach(Material m in flashMaterials)if(m){m.SetColor("_EmColor",Color.black);m.SetFloat("_EmPower",0);}flashMaterials.Clear();}
        return;
      }
      // Materials are taken from sage renderers whose names contain " kao" and whose shader
      // exposes _EmColor.
      if(flashMaterials.Count==0&&sage)foreach(Renderer r in sage.GetComponentsInChildren<Renderer>())if(r.name.Contains(" kao")&&r.sharedMaterial&&r.sharedMaterial.HasProperty("_EmColor"))flashMaterials.Add(r.sharedMaterial);
      float level=(p<0.04f?p/0.04f:1f-(p-0.04f)/0.21f)*0.5f;
      foreach(Material m in flashMaterials)if(m){m.SetColor("_EmColor",new Color(1f,0.93f,0.72f)*level);m.SetFloat("_EmPower",2.2f*level);}
    }
    /// <summary>
    /// V and Q read the first three or four floats of a pose array.
    /// </summary>
    static Vector3 V(float[] a){return new Vector3(a[0],a[1],a[2]);}
    static Quaternion Q(float[] a){return new Quaternion(a[0],a[1],a[2],a[3]);}
    /// <summary>
    /// Returns null when the body, its model locator or its model transform is missing.
    /// </summary>
    public static Visual Find(CharacterBody b)
    {
      return b&&b.modelLocator&&b.modelLocator.modelTransform?b.modelLocator.modelTransform.GetComponent<Visual>():null;
    }
    /// <summary>
    /// Needs the Normal template to exist already; the dictionary indexer and First throw
    /// otherwise.
    /// </summary>
    public static SkinnedMeshRenderer NativePonySurface()
    {
      return templates["Normal"].GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r=>r.name.EndsWith("kami_2"));
    }
    /// <summary>
    /// Destroys the host's renderers and disables its animators, then adds a controller with a
    /// pivot holding both rigs. With a CharacterModel present it also builds one SkinDef per Skins
    /// entry and hands them to the ModelSkinController.
    /// </summary>
    public static Visual Build(GameObject model)
    {
      foreach(Renderer r in model.GetComponentsInChildren<Renderer>(true))UnityEngine.Object.DestroyImmediate(r);
      foreach(Animator a in model.GetComponentsInChildren<Animator>(true))a.enabled=false;
      Visual v=model.AddComponent<Visual>();v.controller=true;
      v.Presentation=new GameObject("Jiraiya presentation pivot").transform;v.Presentation.SetParent(model.transform,false);
      v.normal=Spawn("Normal",v.Presentation);v.sage=Spawn("Sage",v.Presentation);v.sage.gameObject.SetActive(false);
      //The Skin0/Skin1 directories are real children of the Normal rig;
      //ModelSkinController is the documented switch for exactly one.
      CharacterModel cm=model.GetComponent<CharacterModel>();
      if(cm)
      {
        cm.itemDisplayRuleSet=null;
        // Collected after the rigs are spawned, so this lists exactly the new rig renderers.
        cm.baseRendererInfos=model.GetComponentsInChildren<Renderer>(true).Select(r=>new CharacterModel.RendererInfo{renderer=r,defaultMaterial=r.sharedMaterial,defaultShadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On,ignoreOverlays=false}).ToArray();
        GameObject[]siblings=Enumerable.Range(0,Skins.Length).Select(s=>v.normal.transform.Find("Skin"+s).gameObject).ToArray();
        //Cache the distinct Hide all toggles once per host model
        SkinDef[] skins=new SkinDef[Skins.Length];
        // The reflection lookup returns null when the game assembly has no such type, and
        // skinDefParams is then left unset.
        var skinMethod=typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")?.GetMethod("FromSkinDef",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static);
        // Sage children that any skin may toggle, resolved once for all skin definitions.
        GameObject[]sageGroups=SageToggleNames().Distinct().Select(n=>v.sage.transform.Find(n)).Where(t=>t).Select(t=>t.gameObject).ToArray();
        for(int s=0;s<Skins.Length;s++)
        {
          int i=s;
          // Roots to hide for skin i: the other Normal skin holders and every sage group inactive
          // for i.
          GameObject[]others=siblings.Where((g,j)=>j!=i).Concat(sageGroups.Where(g=>!SageActive(g.name,i))).ToArray();
          SkinDef def=ScriptableObject.CreateInstance<SkinDef>();def.name="Jiraiya"+Skins[s].key;
          def.nameToken="JIRAIYA_SKIN_"+Skins[s].key.ToUpperInvariant();def.icon=Media.Icon(Skins[s].icon);
          def.rootObject=model;def.baseSkins=new SkinDef[0];
          //Hide irrelevant sibling model roots, not individual renderers: the
          //selected rig owns both body and facial material/texture variants.
          def.rendererInfos=cm.baseRendererInfos.Where(i2=>!others.Any(g=>i2.renderer.transform.IsChildOf(g.transform))).ToArray();
          def.gameObjectActivations=siblings.Select((g,j)=>new SkinDef.GameObjectActivation{gameObject=g,shouldActivate=j==i}).Concat(sageGroups.Select(g=>new SkinDef.GameObjectActivation{gameObject=g,shouldActivate=SageActive(g.name,i)})).ToArray();
          def.meshReplacements=new SkinDef.MeshReplacement[0];
          def.projectileGhostReplacements=new SkinDef.ProjectileGhostReplacement[0];
          def.minionSkinReplacements=new SkinDef.MinionSkinReplacement[0];
          if(skinMethod!=null)typeof(SkinDef).GetField("skinDefParams")?.SetValue(def,skinMethod.Invoke(null,new object[]{def}));
          LanguageAPI.Add(def.nameToken,Skins[s].title);skins[s]=def;
        }
        // The default renderer set becomes skin 0's, so the other skin holders' renderers drop out
        // of it.
        cm.baseRendererInfos=skins[0].rendererInfos;
        (model.GetComponent<ModelSkinController>()??model.AddComponent<ModelSkinController>()).skins=skins;
      }
      return v;
    }
    /// <summary>
    /// Clamps the index, so skin 5 with two skins becomes 1, then shows that skin on every
    /// controller rig under root, including inactive ones.
    /// </summary>
    public static void ShowSkin(Transform root,uint skin)
    {
      if(!root)return;
      int s=(int)Mathf.Min(skin,Skins.Length-1);int n=0;
      foreach(Visual v in root.GetComponentsInChildren<Visual>(true))
        if(v.controller&&v.normal)
        {
          for(int i=0;i<Skins.Length;i++)
          {
            Transform skinRoot=v.normal.transform.Find("Skin"+i);
            if(skinRoot)skinRoot.gameObject.SetActive(i==s);
          }
          ApplySageSkin(v.sage,s);
          n++;
        }
      Plugin.Instance.Log.LogInfo("JIRAIYA_SKIN mannequin skin="+s+" ("+Skins[s].title+") rigs="+n);
    }
    /// <summary>
    /// Rotation of the named bone relative to the template root in rest pose; identity when the
    /// template is not built yet or the bone is absent.
    /// </summary>
    public static Quaternion RestRotation(string role,string bone)
    {
      GameObject t;if(!templates.TryGetValue(role,out t))return Quaternion.identity;
      Transform b=t.GetComponentsInChildren<Transform>(true).FirstOrDefault(x=>x.name==bone);
      return b?Quaternion.Inverse(t.transform.rotation)*b.rotation:Quaternion.identity;
    }
    static readonly Dictionary<string,GameObject>templates=new Dictionary<string,GameObject>();
    /// <summary>
    /// Forces the template for a role to be built by spawning one instance and destroying it.
    /// </summary>
    public static void Preload(string role){UnityEngine.Object.DestroyImmediate(Spawn(role,null).gameObject);}
    /// <summary>
    /// Builds each role's template once, keeps it inactive and DontDestroyOnLoad, and clones it for
    /// every call. A role absent from the contract throws.
    /// </summary>
    public static Visual Spawn(string role,Transform parent)
    {
      GameObject template;
      if(!templates.TryGetValue(role,out template))
      {
        ModelBinding bind=Media.Contract.models.FirstOrDefault(x=>x.role==role);
        if(bind==null)throw new InvalidDataException("Required source model missing: "+role);
        template=MakeRig(role,JiraiyaPack.Model(bind.file));template.transform.localScale=Vector3.one*bind.scale;
        template.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(template);templates[role]=template;
      }
      GameObject g=UnityEngine.Object.Instantiate(template,parent,false);g.name=role;g.SetActive(true);
      Visual v=g.AddComponent<Visual>();v.Player=g.GetComponent<Animation>();v.Rig=g.transform;
      if(role=="Normal"||role=="Sage")g.AddComponent<PonyHang>();
      return v;
    }
    /// <summary>
    /// Creates every bone first and then parents them by index, so parent order in the data does
    /// not matter. Normal rigs get one holder per skin with only Skin0 active. Sage rigs also get
    /// inactive per-skin copies of patched meshes that share the source vertices but use the patch
    /// triangles.
    /// </summary>
    static GameObject MakeRig(string role,ModelData data)
    {
      GameObject root=new GameObject("JiraiyaSource_"+role);Animation a=root.AddComponent<Animation>();a.cullingType=AnimationCullingType.AlwaysAnimate;
      Transform[]bones=data.bones.Select(b=>new GameObject(b.name).transform).ToArray();
      for(int i=0;i<bones.Length;i++)
      {
        BoneData b=data.bones[i];bones[i].SetParent(b.parent<0?root.transform:bones[b.parent],false);
        bones[i].localPosition=V(b.rest.p);bones[i].localRotation=Q(b.rest.q);bones[i].localScale=V(b.rest.s);
      }
      var holders=new List<KeyValuePair<Transform,MeshData[]>>();
      if(role=="Normal")
      {
        for(int s=0;s<Skins.Length;s++)
        {
          Transform holder=new GameObject("Skin"+s).transform;holder.SetParent(root.transform,false);
          if(s>0)holder.gameObject.SetActive(false);
          holders.Add(new KeyValuePair<Transform,MeshData[]>(holder,s==0?data.meshes:JiraiyaPack.Model(Skins[s].file).meshes));
        }
      }
      else holders.Add(new KeyValuePair<Transform,MeshData[]>(root.transform,data.meshes));
      List<string>hideMeshes=new List<string>();
      if(role=="Sage")
        for(int s=0;s<Skins.Length;s++)
        {
          SagePatch patch=SagePatchFor(s);if(patch==null)continue;
          List<MeshData>meshes=new List<MeshData>();
          foreach(SageMeshPatch pm in patch.meshes)
          {
            MeshData src=data.meshes.FirstOrDefault(x=>x.name==pm.name);
            if(src==null)throw new InvalidDataException("Sage patch mesh missing: "+pm.name);
            meshes.Add(new MeshData{name=src.name+" Skin"+s,texture=src.texture,color=src.color,v=src.v,n=src.n,uv=src.uv,bw=src.bw,bi=src.bi,tri=pm.tri});
            hideMeshes.Add(src.name+" Skin"+s);
          }
          holders.Add(new KeyValuePair<Transform,MeshData[]>(root.transform,meshes.ToArray()));
        }
      foreach(var mh in holders)foreach(MeshData m in mh.Value)
      {
        GameObject go=new GameObject(m.name);go.transform.SetParent(mh.Key,false);
        SkinnedMeshRenderer r=go.AddComponent<SkinnedMeshRenderer>();
        // 32-bit indices allow meshes with more than 65535 vertices; n is the vertex count, three
        // floats per vertex.
        Mesh mesh=new Mesh{name=role+"_"+m.name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};int n=m.v.Length/3;
        Vector3[]v=new Vector3[n],no=new Vector3[n];Vector2[]uv=new Vector2[n];BoneWeight[]w=new BoneWeight[n];
        for(int i=0;i<n;i++)
        {
          v[i]=new Vector3(m.v[i*3],m.v[i*3+1],m.v[i*3+2]);no[i]=new Vector3(m.n[i*3],m.n[i*3+1],m.n[i*3+2]);
          uv[i]=new Vector2(m.uv[i*2],m.uv[i*2+1]);
          w[i]=new BoneWeight{boneIndex0=m.bi[i*4],boneIndex1=m.bi[i*4+1],boneIndex2=m.bi[i*4+2],boneIndex3=m.bi[i*4+3],weight0=m.bw[i*4],weight1=m.bw[i*4+1],weight2=m.bw[i*4+2],weight3=m.bw[i*4+3]};
        }
        mesh.vertices=v;mesh.normals=no;mesh.uv=uv;mesh.triangles=m.tri;mesh.boneWeights=w;
        // Bind poses are taken from the rest pose at creation, relative to the rig root. r.bones
        // keeps the data's bone order, so the vertex bone indices address it directly.
        mesh.bindposes=bones.Select(b=>b.worldToLocalMatrix*root.transform.localToWorldMatrix).ToArray();mesh.RecalculateBounds();
        r.sharedMesh=mesh;r.bones=bones;r.rootBone=bones[0];r.updateWhenOffscreen=true;
        // Wide fixed bounds plus off-screen updates keep the animated mesh from being culled by
        // stale bounds.
        r.localBounds=new Bounds(Vector3.up,Vector3.one*100);
        Material mt=new Material(Shader.Find("Hopoo Games/Deferred/Standard")??Shader.Find("Standard"));
        // Vertex colour data is treated as linear and converted with .gamma; without three
        // components the material stays white.
        mt.color=m.color!=null&&m.color.Length>=3?new Color(m.color[0],m.color[1],m.color[2],1).gamma:Color.white;
        if(mt.HasProperty("_Cull"))mt.SetInt("_Cull",(int)UnityEngine.Rendering.CullMode.Off);
        if(mt.HasProperty("_SpecularStrength"))mt.SetFloat("_SpecularStrength",0.08f);
        if(!string.IsNullOrEmpty(m.texture)){Texture2D tx=new Texture2D(2,2);ImageConversion.LoadImage(tx,File.ReadAllBytes(Path.Combine(Media.Assets,m.texture)));mt.mainTexture=tx;}
        r.sharedMaterial=mt;
        // Per-skin sage copies start hidden; SageActive decides later which one shows.
        if(hideMeshes.Contains(m.name))go.SetActive(false);
      }
      // One legacy clip per ClipData with ten curves per bone, using the bone's full hierarchy
      // path. Clips ending in "Fall" clamp even when marked as looping.
      foreach(ClipData c in data.clips)
      {
        AnimationClip clip=new AnimationClip{legacy=true,frameRate=30,
          wrapMode=c.loop&&!c.name.EndsWith("Fall")?WrapMode.Loop:WrapMode.ClampForever};
        for(int bi=0;bi<bones.Length;bi++)
        {
          string path=data.bones[bi].name;int parent=data.bones[bi].parent;while(parent>=0){path=data.bones[parent].name+"/"+path;parent=data.bones[parent].parent;}
          for(int prop=0;prop<10;prop++)
          {
            string name=prop<3?"localPosition."+"xyz"[prop]:prop<7?"localRotation."+"xyzw"[prop-3]:"localScale."+"xyz"[prop-7];
            Keyframe[]frames=new Keyframe[c.frames.Length];
            // Frames are spread evenly over the duration, so 31 frames over 1 s sit 1/30 s apart.
            float step=c.frames.Length>1?c.duration/(c.frames.Length-1):1f/30f;
            for(int f=0;f<frames.Length;f++)
            {
              PoseData p=c.frames[f].bones[bi];
              frames[f]=new Keyframe(f*step,prop<3?p.p[prop]:prop<7?p.q[prop-3]:p.s[prop-7]);
            }
            for(int f=0;f<frames.Length;f++)
            {
              // Slopes toward each neighbour make the curves piecewise linear between frames.
              frames[f].inTangent=f>0?(frames[f].value-frames[f-1].value)/step:0;
              frames[f].outTangent=f+1<frames.Length?(frames[f+1].value-frames[f].value)/step:0;
            }
            clip.SetCurve(path,typeof(Transform),name,new AnimationCurve(frames));
          }
        }
        // Keeps neighbouring quaternion keys in the same hemisphere, so rotation does not swing
        // the long way.
        clip.EnsureQuaternionContinuity();a.AddClip(clip,c.name);
      }
      return root;
    }
    /// <summary>
    /// Only the controller acts here: it records its local position, finds the body, and plays
    /// Idle, or Select when no body is present. Warm-up failures are logged and do not stop the
    /// character from showing.
    /// </summary>
    void Start(){if(controller){baseModelPosition=transform.localPosition;CharacterModel model=GetComponent<CharacterModel>();body=model?model.body:null;Play(body?"Idle":"Select",0,true);
      if(body)
      {
        try{NeedleAssets.Warm(this);NeedleHair.For(body).Prewarm();}
        catch(Exception e){Plugin.Instance.Log.LogWarning("NEEDLE21 warm "+e.Message);}//never blocks appearance
      }}}
    /// <summary>
    /// A controller forwards to the shown rig with a "Sage_" prefix and sets the lock. A rig
    /// stretches the clip to fit a positive duration (length 1.1 over 0.55 s gives speed 2). With
    /// restart false, repeating the current role does nothing, so looping locomotion is not reset
    /// every frame.
    /// </summary>
    public void Play(string role,float duration=0,bool restart=true)
    {
      if(controller){(shownSage?sage:normal).Play((shownSage?"Sage_":"")+role,duration,restart);lockUntil=Time.time+duration;Current=role;return;}
      string name=Media.Clip(role);if(!Player||!Player[name])return;
      if((Current!=role||restart)){Player[name].time=0;Player[name].speed=duration>0?Player[name].length/duration:1;Player.CrossFade(name,0.075f);Current=role;}
    }
    /// <summary>
    /// On the sage rig the mapped bone name is rewritten to the sage prefix.
    /// </summary>
    public Transform Bone(string role)
    {
      Visual rig=controller?(shownSage?sage:normal):this;
      string name=Media.Bone(role);
      if(shownSage)name=name.Replace("2jry00t0","2jrv00t0");
      return rig.FindBone(name);
    }
    readonly Dictionary<string,Transform>boneCache=new Dictionary<string,Transform>();
    /// <summary>
    /// Searches inactive children too; entries whose transform was destroyed are looked up again.
    /// </summary>
    public Transform FindBone(string name)
    {
      Transform t;if(boneCache.TryGetValue(name,out t)&&t)return t;
      t=GetComponentsInChildren<Transform>(true).FirstOrDefault(x=>x.name==name);
      //Only positive hits are cached.
      if(t)boneCache[name]=t;return t;
    }
    /// <summary>
    /// Returns fallback when the role's bone is missing. The pa and ma mouths build their
    /// MouthOpening on the sage rig on first use.
    /// </summary>
    public Vector3 Socket(string role,Vector3 fallback)
    {
      Transform b=Bone(role);if(!b)return fallback;
      //Mouth attacks originate between both jaw bones, not on one jaw joint.
      if(role=="mouth")
      {Transform upper=Bone(shownSage?"2jrv00t0 lip_c10":"2jry00t0 lip_c10");return upper?(b.position+upper.position)*0.5f:b.position;}
      if(role=="pa_mouth")
      {
        if(paOpening==null)paOpening=new MouthOpening(sage,true);
        return paOpening.Position();
      }
      if(role=="ma_mouth")
      {
        if(maOpening==null)maOpening=new MouthOpening(sage,false);
        return maOpening.Position();
      }
      return b.position;
    }
    MouthOpening paOpening;MouthOpening maOpening;
    Vector3 baseModelPosition;
    /// <summary>
    /// Clears the lock so the next Tick plays locomotion.
    /// </summary>
    public void Release(){lockUntil=0;}
    /// <summary>
    /// Runs once: spawns the corpse from the shown rig and disables this component, which stops
    /// LateUpdate and Tick.
    /// </summary>
    public void BeginDeath()
    {
      if(Dying)return;
      Dying=true;Corpse.Spawn(body,this,shownSage?sage:normal);enabled=false;
    }
    /// <summary>
    /// Ignored while a lock holds; a double jump plays over 0.55 s and a single jump over 0.22 s.
    /// </summary>
    public void NativeJump(int count){if(Time.time<lockUntil)return;Play(count>1?"DoubleJump":"Jump",count>1?0.55f:0.22f,true);}
    /// <summary>
    /// Starts the clip at time 0 without a crossfade and samples it at once, so a freshly activated
    /// rig has a pose in this same frame.
    /// </summary>
    void ShowNow(Visual rig,string role)
    {
      string service=(rig==sage?"Sage_":"")+role;
      string name=Media.Clip(service);
      if(!rig||!rig.Player||!rig.Player[name])return;
      rig.Player.Play(name);rig.Player[name].time=0;rig.Player[name].speed=1;
      rig.Player.Sample();
      rig.Current=service;
    }
    Visual settle;
    /// <summary>
    /// Tick marks the rig it just switched to; its PonyHang is stepped after all of this frame's
    /// pose work.
    /// </summary>
    void LateUpdate()
    {
      settle=null;Tick();
      if(settle){PonyHang s=settle.GetComponent<PonyHang>();if(s)s.Step();settle=null;}
    }
    JiraiyaRemoteMotion motion;
    /// <summary>
    /// Fetched lazily and fetched again while still null.
    /// </summary>
    public JiraiyaRemoteMotion Motion{get{return motion?motion:(motion=JiraiyaRemoteMotion.For(body));}}
    int seenJumpSerial;
    /// <summary>
    /// Checked in order: wall, death, missing motion, grounded (squared speed of 1 or less is Idle,
    /// else Run or Walk), rising (Jump for one jump or fewer, else DoubleJump), then Fall.
    /// </summary>
    string LocomotionRole(WallRun wall,bool onWall)
    {
      if(onWall)return wall.ViewStanding?"Idle":"Run";
      JiraiyaRemoteMotion motion=Motion;
      if(!body.healthComponent.alive)return "Death";
      if(!motion)return "Idle";
      if(motion.Grounded)return motion.Velocity.sqrMagnitude<=1f?"Idle":(motion.Sprinting?"Run":"Walk");
      if(motion.Velocity.y>0)return motion.Jumps<=1?"Jump":"DoubleJump";
      return "Fall";
    }
    void Tick()
    {
      if(!controller||!body||Dying)return;
      if(!body.healthComponent.alive){BeginDeath();return;}
      WallRun wall=body.GetComponent<WallRun>();
      bool onWall=wall&&wall.ViewRunning;
      JiraiyaRemoteMotion motion=Motion;
      // Each new jump serial from a remote body triggers one jump clip, unless the body is on a
      // wall.
      if(motion&&motion.Remote&&motion.JumpSerial!=seenJumpSerial)
      {
        seenJumpSerial=motion.JumpSerial;
        if(!onWall)NativeJump(motion.JumpCount);
      }
      Quaternion facing=onWall?Quaternion.LookRotation(wall.ViewTravel,wall.ViewNormal)
        :(body.characterDirection?Util.QuaternionSafeLookRotation(body.characterDirection.forward):body.transform.rotation);
      // Exponential smoothing: at 60 fps each frame closes about 26% of the remaining angle.
      Presentation.rotation=Quaternion.Slerp(Presentation.rotation,facing,1-Mathf.Exp(-Time.deltaTime*18));
      Transform modelParent=body.modelLocator?body.modelLocator.modelParentTransform:null;
      // Places the pivot at the feet, offset by how far this model sits from its model parent.
      Presentation.position=modelParent?transform.position+(body.footPosition-modelParent.position):body.footPosition;
      if(onWall)
      {
        Transform fl=Bone("foot_l"),fr=Bone("foot_r");
        // Shifts the pivot along the wall normal so the feet's midpoint sits 0.1 off the contact
        // point, moving at most 1.2 per frame.
        if(fl&&fr){float penetration=Vector3.Dot(wall.ViewContact+wall.ViewNormal*0.1f-(fl.position+fr.position)*0.5f,wall.ViewNormal);Presentation.position+=wall.ViewNormal*Mathf.Clamp(penetration,-1.2f,1.2f);}
      }
      bool desired=body.HasBuff(Plugin.SageBuff)||PreviewSage;
      if(desired!=shownSage)
      {
        shownSage=desired;normal.gameObject.SetActive(!desired);sage.gameObject.SetActive(desired);
        //Show the target immediately so its posture recovery is always visible.
        lockUntil=0;sage.Current=null;normal.Current=null;Current=null;
        settle=desired?sage:normal;ShowNow(settle,LocomotionRole(wall,onWall));
      }
      ApplyOverlay();
      Flash();
      Cooperate();
      // Airborne clips are cut short as soon as the body is on a wall.
      if(onWall&&(Current=="Jump"||Current=="DoubleJump"||Current=="Fall"))lockUntil=0;
      if(Time.time<lockUntil)return;
      // restart false keeps an already playing locomotion clip running.
      Play(LocomotionRole(wall,onWall),0,false);
    }
  }
}
