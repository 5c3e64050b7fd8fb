/*
 * Registers a playable survivor with the game and adds test probes for scripted runs. Plugin.Awake
 * starts the subsystems and builds buffs, plus body, display and AI master prefabs cloned from
 * stock ones. It hooks stat recalculation and registers a Provider that copies the static lists
 * into a ContentPack when content loads. Probe writes audio play positions to a CSV file and
 * counts combo contact and mouth-socket samples. FrameProbe and FrameProbeEnd time each frame
 * through execution order, and FixtureAim feeds fixed aim, move and button values into the input
 * bank.
 */
using BepInEx;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using R2API;
using R2API.Utils;
using UnityEngine;
using EntityStates;
using EntityStates.Merc;
using BepInEx.Configuration;
using UnityEngine.Networking;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using Object = UnityEngine.Object;
using System.Linq;

namespace JiraiyaMod {
/// <summary>
/// The late execution order makes this LateUpdate run after default-order scripts, so each sample
/// sees that frame's state.
/// </summary>
[DefaultExecutionOrder(1400)]
public sealed class Probe : MonoBehaviour {
  public string Output; float nextAudio; public CharacterBody Body; public EntityStateMachine Weapon; public bool Turn;
  readonly FieldInfo hit = typeof(Combo).GetField("hit", BindingFlags.Instance | BindingFlags.NonPublic);
  public int ContactSamples, LateHeld, MouthSamples; public float MaxMouthError;
  void LateUpdate() {
    // Every 0.05 s, writes one CSV row per BuntaSound: time now, time since its owner started,
    // Posts, then three play positions. A slot whose playing id is 0 is written as -1.
    if (Time.time >= nextAudio) { nextAudio = Time.time + .05f; foreach (var b in FindObjectsOfType<BuntaSound>()) { int[] p = new int[3]; for (int i=0;i<3;i++){p[i]=-1;if(b.PlayingIds[i]!=0)AkSoundEngine.GetSourcePlayPosition(b.PlayingIds[i], out p[i], true);} File.AppendAllText(Output, SageController.Now+","+(SageController.Now-b.Owner.started)+","+b.Posts+","+string.Join(",",p)+"\n");} }
    // Yaw follows 35·sin(2t). At t≈0.785 s, sin(π/2)=1 gives +35°, so the sweep spans ±35° and
    // repeats about every 3.14 s.
    if (Turn) Body.GetComponent<FixtureAim>().Aim = Quaternion.Euler(0, Mathf.Sin(Time.time * 2f) * 35f, 0) * Vector3.forward;
    var c = Weapon.state as Combo;
    // Reads the non-public "hit" field by reflection. A sample counts only in stage 3 after
    // contact. LateHeld counts those samples where this body's RasenganDelivery is still active.
    if (c != null && c.stage == 3 && (bool)hit.GetValue(c)) {
      ContactSamples++;
      if (FindObjectsOfType<RasenganDelivery>().Any(x => x.Body == Body && x.gameObject.activeInHierarchy)) LateHeld++;
    }
  }
  /// <summary>
  /// Runs only while the body has a Visual and GoemonPresentation. Only flows of width ≤ 1.4 are
  /// measured. Kind 0 maps to "mouth", 1 to "pa_mouth" and anything else to "ma_mouth".
  /// MaxMouthError keeps the largest start-to-socket distance seen.
  /// </summary>
  void OnRenderObject() { var v = Visual.Find(Body); if (!v || !Body.GetComponent<GoemonPresentation>()) return; foreach (var f in FindObjectsOfType<Flow>()) if (f.Width <= 1.4f) { string tag = f.Kind==0?"mouth":f.Kind==1?"pa_mouth":"ma_mouth"; MaxMouthError = Mathf.Max(MaxMouthError, Vector3.Distance(f.StartPoint, v.Socket(tag, Vector3.zero))); MouthSamples++; } }
}
public sealed class DarkMark : MonoBehaviour { public float Intensity; }

/// <summary>
/// Runs before other scripts. Mark stores a timestamp only on the first call in a frame, whichever
/// of FixedUpdate or Update comes first.
/// </summary>
[DefaultExecutionOrder(-30000)]
public sealed class FrameProbe : MonoBehaviour { public int frame = -1; public long start; void Mark() { if (Time.frameCount != frame) { frame = Time.frameCount; start = Stopwatch.GetTimestamp(); } } void FixedUpdate() { Mark(); } void Update() { Mark(); } }
/// <summary>
/// Runs last and records milliseconds since Begin's mark, but only in frames Begin marked. With a
/// 10,000,000 Hz Stopwatch, 50,000 elapsed ticks record 5 ms.
/// </summary>
[DefaultExecutionOrder(32000)]
public sealed class FrameProbeEnd : MonoBehaviour { public FrameProbe Begin; public readonly List<float> Samples = new List<float>(); void LateUpdate() { if (Begin && Begin.frame == Time.frameCount) Samples.Add((Stopwatch.GetTimestamp() - Begin.start) * 1000f / Stopwatch.Frequency); } }

public sealed class FixtureAim : MonoBehaviour {
  /// <summary>
  /// lastJump and lastPrimary keep the button values last pushed, so the next push can give a
  /// correct previous state.
  /// </summary>
  public Vector3 Aim = Vector3.forward, Move; public bool Jump, Primary, Sprint; bool lastJump, lastPrimary; CharacterBody body;
  void Awake() { body = GetComponent<CharacterBody>(); }
  public void Apply(bool fixedInput) {
    if (!body || !body.inputBank) return;
    // Facing is the aim flattened onto the ground plane. An aim straight up or down projects to
    // zero, and normalizing that gives a zero forward vector.
    body.isSprinting = Sprint; body.inputBank.aimDirection = Aim; body.inputBank.moveVector = Move; body.characterDirection.forward = Vector3.ProjectOnPlane(Aim, Vector3.up).normalized;
    // Each button gets its previous value and then its new one. Its held and pressed-this-step
    // state then comes only from this fixture, whatever else pushed in between. Buttons change
    // only when a caller passes true.
    if (fixedInput) { body.inputBank.jump.PushState(lastJump); body.inputBank.jump.PushState(Jump); lastJump = Jump; body.inputBank.skill1.PushState(lastPrimary); body.inputBank.skill1.PushState(Primary); lastPrimary = Primary; }
  }
  /// <summary>
  /// Re-applies aim, move and sprint every frame without touching button states.
  /// </summary>
  void LateUpdate() { Apply(false); }
}

[BepInDependency("com.bepis.r2api.prefab")][BepInDependency("com.bepis.r2api.language")][BepInDependency("com.bepis.r2api.sound")][BepInDependency("com.bepis.r2api.recalculatestats")][BepInDependency("com.KingEnderBrine.ExtraSkillSlots")][NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
[BepInPlugin(Id, "Jiraiya", Version)]
public sealed class Plugin : BaseUnityPlugin {
  public const string Id = "garvedex.Jiraiya", Version = "1.4.4";
  public static Plugin Instance;
  public static GameObject Body, Display, Master;
  public static SurvivorDef Survivor;
  public static BuffDef SageBuff, OiledBuff, SongBuff, PrepareBuff;
  public static readonly List<SkillDef> Skills = new List<SkillDef>();
  public static readonly List<SkillFamily> Families = new List<SkillFamily>();
  public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
  public static readonly List<GameObject> Bodies = new List<GameObject>();
  public BepInEx.Logging.ManualLogSource Log { get { return base.Logger; } }

  /// <summary>
  /// Media.Load comes before Build because Buff and the prefab setup read icons from it. Build must
  /// finish before the content provider runs, since the provider copies the static fields and lists
  /// it fills.
  /// </summary>
  void Awake() {
    Instance = this;
    Media.Load();
    Voice.Init();
    Inputs.Install();
    WallRun.Install();
    NeedleSkill.Install();
    Build();
    SageCountdown.Install(); SageLanding.Install(); DisplayPreference.Install(); VoiceMigration.Install();
    ContentManager.collectContentPackProviders += add => add(new Provider());
    Playtest.Init();
    // R2API divides speed by one plus the reduction sum. Song alone gives 7/(1+4)=1.4 from a base
    // of 7, Oiled gives 1/1.25, i.e. 80% of speed, and Sage adds 30% to the multiplier.
    RecalculateStatsAPI.GetStatCoefficients += delegate(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) {
      if (body.HasBuff(SageBuff)) args.moveSpeedMultAdd += .3f;
      if (body.HasBuff(OiledBuff)) args.moveSpeedReductionMultAdd += .25f;
      if (body.HasBuff(SongBuff)) args.moveSpeedReductionMultAdd += 4f;
    };
    Logger.LogInfo("JIRAIYA_BUILD " + Version + " path=" + Info.Location);
    // Runs once catalogs are loaded and touches lazily built visuals and materials so they are
    // created then. The mats array exists only to run those getters. Any exception is logged as a
    // warning and does not stop loading.
    RoR2Application.onLoad += delegate { _ = Flood.Molten; try { RasenganVisuals.Warm(); M2Visuals.Warm(); OilBlob.Warm(); var mats = new[] { Cel.Oil, Cel.Fire, Cel.Wind, Cel.Flood, Cel.Core, Flames.Flame, Vfx.SoftGroundGlow, Vfx.GlowMaterial, Flow.GoldenOil }; } catch (Exception e) { Logger.LogWarning("JIRAIYA_WARM " + e); } };
    RoR2Application.onLoad += delegate { Logger.LogInfo("JIRAIYA_READY content catalogs loaded; source models=" + Media.Contract.models.Length + "; native voice bank registered"); };
  }
  /// <summary>
  /// Buffs made here do not stack. Callers set isHidden or isDebuff afterwards.
  /// </summary>
  static BuffDef Buff(string name, Color color, string icon) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = name; b.buffColor = color; b.iconSprite = Media.Icon(icon); b.canStack = false; return b; }
  static void Build() {
    LanguageAPI.Add("JIRAIYA_NAME", "Jiraiya");
    LanguageAPI.Add("JIRAIYA_SUBTITLE", "Toad Sage of Mount Myoboku");
    LanguageAPI.Add("JIRAIYA_DESCRIPTION", "Command legendary toads, gather enemies with living hair, and ignite fields of oil. Enter Sage Mode with Ma and Pa to unleash Giant Rasengan, Goemon, and Frog Song.");
    PrepareBuff = Buff("JiraiyaPreparation", new Color(.65f,.65f,.8f), "sage"); PrepareBuff.isHidden = true;
    SageBuff = Buff("JiraiyaSage", Color.white, "skill_sage"); OiledBuff = Buff("JiraiyaOiled", new Color(.35f,.25f,.1f), "oil"); OiledBuff.isDebuff = true; SongBuff = Buff("JiraiyaFrogSong", new Color(.6f,.35f,1f), "song"); SongBuff.isDebuff = true;

    // InstantiateClone without a flag registers the clone as a network prefab. The display clone
    // below passes false, so it is not networked.
    Body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "GarvedexJiraiyaBody");
    var info = Body.GetComponent<CharacterBody>();
    info.baseNameToken = "JIRAIYA_NAME"; info.subtitleNameToken = "JIRAIYA_SUBTITLE";
    info.baseMaxHealth = 160; info.levelMaxHealth = 48; info.baseDamage = 12; info.levelDamage = 2.4f;
    info.baseArmor = 20; info.baseRegen = 1; info.levelRegen = .2f; info.baseMoveSpeed = 7; info.sprintingSpeedMultiplier = 1.45f; info.baseAcceleration = 80;
    info.baseJumpPower = 15; info.baseJumpCount = 2; info.bodyColor = new Color(.7f,.12f,.13f); info.portraitIcon = Media.Icon("portrait")?.texture;
    Body.GetComponent<CharacterMotor>().airControl = .8f;
    Body.AddComponent<SageController>(); Body.AddComponent<SummonOwner>(); Body.AddComponent<WallRun>(); Body.AddComponent<SandalContacts>(); Body.AddComponent<JiraiyaRemoteMotion>();
    // Only the state machine named "Body" gets the custom main state. Others keep the states they
    // were cloned with.
    foreach (var m in Body.GetComponents<EntityStateMachine>()) if (m.customName == "Body") { m.mainStateType = new SerializableEntityStateType(typeof(JiraiyaMain)); }
    Body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(JiraiyaDeath));
    Visual.Build(Body.GetComponent<ModelLocator>().modelTransform.gameObject);
    SkillSetup.Build(Body);

    Display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "JiraiyaDisplay", false);
    Visual.Build(Display);
    // Turns off every animator and removes sound components, matched by type name, so the preview
    // keeps none of the stock Commando animation or sound events.
    foreach (var a in Display.GetComponentsInChildren<Animator>(true)) { a.enabled = false; a.runtimeAnimatorController = null; }
    foreach (var c in Display.GetComponentsInChildren<Component>(true)) if (c && (c.GetType().Name == "AkEvent" || c.GetType().Name == "AkAmbient" || c.GetType().Name == "PlaySoundOnEvent")) DestroyImmediate(c);
    Survivor = ScriptableObject.CreateInstance<SurvivorDef>(); Survivor.name = "JiraiyaSurvivor"; Survivor.cachedName = "Jiraiya"; Survivor.bodyPrefab = Body; Survivor.displayPrefab = Display; Survivor.displayNameToken = "JIRAIYA_NAME"; Survivor.descriptionToken = "JIRAIYA_DESCRIPTION"; Survivor.primaryColor = info.bodyColor; Survivor.desiredSortPosition = 109;
    // The AI master comes from the Merc monster master with its body swapped for this survivor's
    // body.
    Master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"), "JiraiyaMonsterMaster");
    Master.GetComponent<CharacterMaster>().bodyPrefab = Body;
    OilSystem.Build(); SummonActor.Build(); Visual.Preload("Gamabunta"); Visual.Preload("Gamakichi");
  }
  sealed class Provider : IContentPackProvider {
    readonly ContentPack pack = new ContentPack();
    public string identifier { get { return Id; } }
    public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
      // ContentPack.identifier has no public setter, so it is set through reflection before any
      // content is added.
      typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[] { Id });
      // Extra bodies come from whatever the Bodies list holds when loading runs.
      pack.bodyPrefabs.Add(new[] { Body }); pack.bodyPrefabs.Add(Bodies.ToArray());
      pack.survivorDefs.Add(new[] { Survivor }); pack.masterPrefabs.Add(new[] { Master });
      pack.skillDefs.Add(Skills.ToArray()); pack.skillFamilies.Add(Families.ToArray());
      pack.buffDefs.Add(new[] { SageBuff, OiledBuff, SongBuff, PrepareBuff, NeedleSkill.ShelterBuff });
      // The effect def is added only when it exists. Every entity state the survivor uses is
      // listed so the state catalog knows its type.
      pack.networkedObjectPrefabs.Add(NetworkPrefabs.ToArray()); if (NeedleDeflect.Def != null) pack.effectDefs.Add(new[] { NeedleDeflect.Def }); pack.entityStateTypes.Add(new[] { typeof(JiraiyaMain),typeof(JiraiyaDeath),typeof(Combo),typeof(Volley),typeof(GamakichiLeap),typeof(Hair),typeof(GamabuntaCast),typeof(SagePrepare),typeof(SageBegin),typeof(Goemon),typeof(FrogSong),typeof(NeedleJizo),typeof(NeedleEruption),typeof(NeedleHell),typeof(NeedleRoot) });
      args.ReportProgress(1f); yield break;
    }
    /// <summary>
    /// Hands the pack filled in LoadStaticContentAsync to the game by copying it into args.output.
    /// </summary>
    public System.Collections.IEnumerator GetContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
    public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
  }
}
/// <summary>
/// Overrides without calling the base, so no stock death animation plays. It starts the model's
/// death visuals, ends Sage Mode and clears summons.
/// </summary>
public sealed class JiraiyaDeath : GenericCharacterDeath { public override void PlayDeathAnimation(float duration) { Visual.Find(characterBody)?.BeginDeath(); GetComponent<SageController>()?.End(); GetComponent<SummonOwner>()?.Clear(); } }

/// <summary>
/// Vertex and UV data are flat float arrays, and tri holds triangle indices.
/// </summary>
[Serializable] public class StormMesh { public string name; public float[] v,uv; public int[] tri; public float radius; }
[Serializable] public class StormMeshes { public StormMesh[] meshes; }
}
