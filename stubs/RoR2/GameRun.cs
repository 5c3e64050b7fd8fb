// Stand-in for the game's run flow (RoR2): the console, users and profiles, the lobby and character
// select, the run with its stages (flat world ground), player masters and their controllers, the
// global events (fall damage), and StandIn, the start-up the game does before a plug-in's player sees
// anything. Plain, one process acting as host.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Networking;
namespace RoR2 {
  // Stand-in's own entry point: what the game does at start-up (the plug-ins, content, onLoad, then
  // a signed-in user). The example and tests then go on with the game's own API (console "host 1",
  // NetworkUser.SetBodyPreference, PreGameController.StartRun) and step the player loop.
  public static class StandIn {
    public static void Boot(string pluginAssemblyPath) {
      Physics.gravity = new Vector3(0f, -30f, 0f); // the game's physics setting
      var app = new GameObject("RoR2Application"); UnityEngine.Object.DontDestroyOnLoad(app);
      app.AddComponent<RoR2Application>(); app.AddComponent<Console>(); app.AddComponent<GlobalEventManager>();
      // As in the game: plug-ins load first, then content, then the profile signs in (title screen).
      if (pluginAssemblyPath != null) BepInEx.Bootstrap.Chainloader.LoadPlugins(pluginAssemblyPath);
      ContentManager.LoadContent();
      UserProfile.LoadDefaultProfile();
      if (!LocalUserManager.isAnyUserSignedIn) LocalUserManager.AddMainUser(new UserProfile(UserProfile.defaultProfile) { name = "Player", fileName = "Player" });
    }
    public static LocalUser LocalUser => LocalUserManager.readOnlyLocalUsersList.FirstOrDefault();
    public static NetworkUser LocalNetworkUser => NetworkUser.readOnlyLocalPlayersList.FirstOrDefault();
  }

  public class Console : MonoBehaviour {
    public static Console instance { get; private set; }
    internal static readonly Dictionary<string, BaseConVar> convars = new Dictionary<string, BaseConVar>();
    public readonly List<string> log = new List<string>();
    void Awake() { instance = this; }
    // Runs one command line: "host 1" opens the lobby; "name value" sets a console variable.
    public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false) {
      var parts = cmd.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); if (parts.Length == 0) return;
      if (recordSubmit) log.Add(cmd);
      switch (parts[0]) {
        case "host": Host(parts.Length > 1 ? parts[1] : "1"); return;
        // Ends the run: its masters go, the stage unloads and the host is back at character select.
        case "run_end": if (Run.instance) { UnityEngine.Object.Destroy(Run.instance.gameObject); UnityEngine.SceneManagement.SceneManager.LoadScene("lobby"); Lobby(); } return;
        case "fps_max": Application.targetFrameRate = int.Parse(parts[1]); return;
        case "vsync_count": QualitySettings.vSyncCount = int.Parse(parts[1]); return;
      }
      if (convars.TryGetValue(parts[0], out var cv)) { if (parts.Length > 1) cv.SetString(string.Join(" ", parts.Skip(1))); log.Add(cv.name + " = " + cv.GetString()); }
      else log.Add("\"" + parts[0] + "\" is not a recognized command.");
    }
    /// <summary>
    /// This keeps every console variable's value in memory, not only those flagged Archive, and
    /// writes no file, whereas the game saves its Archive variables to its config file.
    /// </summary>
    public void SaveArchiveConVars() { savedArchive = convars.Values.ToDictionary(c => c.name, c => c.GetString()); }
    internal Dictionary<string, string> savedArchive;
    static void Host(string players) {
      if (PreGameController.instance || Run.instance) return;
      NetworkServer.Listen(); Lobby();
      foreach (var local in LocalUserManager.readOnlyLocalUsersList) {
        if (local.currentNetworkUser) continue;
        var go = new GameObject("NetworkUser"); UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<NetworkIdentity>().isLocalPlayer = true;
        var user = go.AddComponent<NetworkUser>(); user.localUser = local; local.currentNetworkUser = user;
        NetworkServer.Spawn(go); user.PullLoadoutFromUserProfile();
      }
    }
    static void Lobby() { var lobby = new GameObject("PreGameController"); UnityEngine.Object.DontDestroyOnLoad(lobby); lobby.AddComponent<PreGameController>(); NetworkServer.Spawn(lobby); }
  }
  public class UserProfile {
    internal static UserProfile defaultProfile;
    public string name, fileName;
    public bool canSave;
    public Rewired.KeyboardMap keyboardMap;
    readonly Loadout loadout = new Loadout();
    public int saveRequests { get; private set; }
    UserProfile() {}
    internal UserProfile(UserProfile source) { name = source.name; fileName = source.fileName; keyboardMap = new Rewired.KeyboardMap(source.keyboardMap); source.loadout.Copy(loadout); }
    // The game's default bindings; the extra slots start on 1 and 2.
    internal static void LoadDefaultProfile() {
      var map = new Rewired.KeyboardMap();
      foreach (var (action, key) in new[] { (RewiredConsts.Action.Jump, 32), (RewiredConsts.Action.Sprint, 306), (RewiredConsts.Action.UtilitySkill, 304), (RewiredConsts.Action.SpecialSkill, 114),
        (RewiredConsts.Action.Interact, 101), (RewiredConsts.Action.Equipment, 113), (ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId, 49), (ExtraSkillSlots.RewiredAction.SecondExtraSkill.ActionId, 50) })
        map.CreateElementMap(action, Rewired.Pole.Positive, (KeyCode)key, Rewired.ModifierKeyFlags.None);
      defaultProfile = new UserProfile { name = "Default", fileName = "Default", keyboardMap = map };
    }
    public void CopyLoadout(Loadout dest) => loadout.Copy(dest);
    public static event Action<UserProfile> onLoadoutChangedGlobal;
    public void SetLoadout(Loadout newLoadout) { newLoadout.Copy(loadout); RequestEventualSave(); onLoadoutChangedGlobal?.Invoke(this); }
    /// <summary>
    /// This only counts requests while canSave is set and never writes anything, whereas the game
    /// saves the profile to disk later.
    /// </summary>
    public void RequestEventualSave() { if (canSave) saveRequests++; }
  }
  public class LocalUser {
    public UserProfile userProfile { get; internal set; }
    public Rewired.Player inputPlayer { get; internal set; }
    public NetworkUser currentNetworkUser { get; internal set; }
    public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
    public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    public void ApplyUserProfileBindingsToRewiredPlayer() => On.RoR2.LocalUser.Run_ApplyUserProfileBindingsToRewiredPlayer(self => self.inputPlayer.keyboardMap = userProfile.keyboardMap == null ? null : new Rewired.KeyboardMap(userProfile.keyboardMap), this);
  }
  public static class LocalUserManager {
    static readonly List<LocalUser> users = new List<LocalUser>();
    public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
    public static bool isAnyUserSignedIn => users.Count > 0;
    public static event Action<LocalUser> onUserSignIn;
    public static void AddMainUser(UserProfile userProfile) {
      var u = new LocalUser { userProfile = userProfile, inputPlayer = new Rewired.Player(users.Count, "Player" + users.Count) };
      users.Add(u); onUserSignIn?.Invoke(u); u.ApplyUserProfileBindingsToRewiredPlayer();
    }
  }
  public class NetworkUser : NetworkBehaviour {
    static readonly List<NetworkUser> all = new List<NetworkUser>();
    public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = all.AsReadOnly();
    public static IEnumerable<NetworkUser> readOnlyLocalPlayersList => all.Where(u => u.isLocalPlayer);
    public LocalUser localUser { get; internal set; }
    public BodyIndex bodyIndexPreference { get; private set; } = BodyIndex.None;
    public GameObject masterObject { get; internal set; }
    public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
    public string userName => localUser != null ? localUser.userProfile.name : "Player";
    internal readonly Loadout networkLoadout = new Loadout(); internal int loadoutVersion;
    public static event Action<NetworkUser> onLoadoutChangedGlobal;
    void Awake() { all.Add(this); UserProfile.onLoadoutChangedGlobal += OnProfileLoadoutChanged; }
    void OnDestroy() { all.Remove(this); UserProfile.onLoadoutChangedGlobal -= OnProfileLoadoutChanged; }
    void OnProfileLoadoutChanged(UserProfile profile) { if (localUser != null && localUser.userProfile == profile) PullLoadoutFromUserProfile(); }
    public void SetBodyPreference(BodyIndex newBodyIndexPreference) { bodyIndexPreference = newBodyIndexPreference; loadoutVersion++; }
    public void PullLoadoutFromUserProfile() { if (localUser == null) return; localUser.userProfile.CopyLoadout(networkLoadout); loadoutVersion++; onLoadoutChangedGlobal?.Invoke(this); }
    public void CopyLoadout(Loadout dest) => networkLoadout.Copy(dest);
    public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;
  }
  // The lobby: one character-select slot per user; StartRun makes the run.
  public class PreGameController : NetworkBehaviour {
    public static PreGameController instance { get; private set; }
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() {
      foreach (var u in NetworkUser.readOnlyInstancesList)
        if (!GetComponentsInChildren<SurvivorMannequins.SurvivorMannequinSlotController>().Any(s => s.networkUser == u)) {
          var slot = new GameObject("MannequinSlot " + u.userName); slot.transform.SetParent(transform, false);
          slot.AddComponent<SurvivorMannequins.SurvivorMannequinSlotController>().networkUser = u;
        }
    }
    public void StartRun() {
      var go = new GameObject("Run"); UnityEngine.Object.DontDestroyOnLoad(go);
      go.AddComponent<Run>(); NetworkServer.Spawn(go);
      NetworkServer.Destroy(gameObject);
    }
  }
  public class Run : NetworkBehaviour {
    public static Run instance { get; private set; }
    public static readonly StringConVar cvRunSceneOverride = new StringConVar("run_scene_override", ConVarFlags.Cheat, "", "The first stage of a run.");
    public float time { get; private set; }
    public float fixedTime { get; private set; }
    public int stageClearCount { get; private set; }
    public SceneDef startingScene;
    public struct FixedTimeStamp {
      public readonly float t;
      public FixedTimeStamp(float t) { this.t = t; }
      public static FixedTimeStamp now => new FixedTimeStamp(instance ? instance.fixedTime : 0f);
      public float timeSince => now.t - t;
    }
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; foreach (var pc in PlayerCharacterMasterController.instances) NetworkServer.Destroy(pc.gameObject); }
    void Start() {
      foreach (var user in NetworkUser.readOnlyInstancesList) SpawnMaster(user);
      var first = SceneCatalog.FindSceneDef(cvRunSceneOverride.value) ?? SceneCatalog.FindSceneDef("golemplains");
      AdvanceStage(first, false);
    }
    void FixedUpdate() { fixedTime += Time.fixedDeltaTime; time += Time.fixedDeltaTime; }
    static void SpawnMaster(NetworkUser user) {
      var go = UnityEngine.Object.Instantiate(GameContent.PlayerMaster); go.name = "PlayerMaster"; UnityEngine.Object.DontDestroyOnLoad(go);
      var master = go.GetComponent<CharacterMaster>();
      master.bodyPrefab = BodyCatalog.GetBodyPrefab(user.bodyIndexPreference) ?? BodyCatalog.FindBodyPrefab("CommandoBody");
      if (master.loadout == null) master.loadout = new Loadout(); user.CopyLoadout(master.loadout);
      go.GetComponent<PlayerCharacterMasterController>().networkUser = user; user.masterObject = go;
      NetworkServer.Spawn(go);
    }
    public void AdvanceStage(SceneDef nextScene) => AdvanceStage(nextScene, true);
    void AdvanceStage(SceneDef nextScene, bool cleared) {
      if (!nextScene) return; if (cleared) stageClearCount++;
      UnityEngine.SceneManagement.SceneManager.LoadScene(nextScene.baseSceneName);
      Stage.Build(nextScene);
    }
  }
  public class SceneDef : ScriptableObject { public string baseSceneName, cachedName, nameToken; public int stageOrder; }
  public static class SceneCatalog {
    static readonly List<SceneDef> scenes = new List<SceneDef>();
    /// <summary>
    /// Only these five stages exist here, with stageOrder 1 to 5 in this order, whereas the game's
    /// SceneCatalog is filled from the content packs' scene definitions.
    /// </summary>
    static SceneCatalog() { int i = 1; foreach (var n in new[] { "golemplains", "blackbeach", "foggyswamp", "goolake", "frozenwall" }) { var d = ScriptableObject.CreateInstance<SceneDef>(); d.name = d.baseSceneName = d.cachedName = n; d.nameToken = "MAP_" + n.ToUpperInvariant() + "_TITLE"; d.stageOrder = i++; scenes.Add(d); } }
    public static IEnumerable<SceneDef> allSceneDefs => scenes;
    public static SceneDef FindSceneDef(string sceneName) => scenes.FirstOrDefault(s => s.baseSceneName == sceneName);
  }
  public class SceneInfo : MonoBehaviour {
    public static SceneInfo instance { get; private set; }
    public SceneDef sceneDef;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
  }
  // A stage: flat world ground, a combat director, a zone under the world, the players' bodies, and
  // for the local player a camera rig and a HUD.
  public class Stage : MonoBehaviour {
    public static Stage instance { get; private set; }
    public SceneDef sceneDef;
    public static Vector3 spawnPosition = Vector3.zero;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    internal static void Build(SceneDef def) {
      var info = new GameObject("SceneInfo"); info.AddComponent<SceneInfo>().sceneDef = def;
      var ground = new GameObject("World"); ground.layer = LayerIndex.world.intVal;
      var box = ground.AddComponent<BoxCollider>(); box.size = new Vector3(2000f, 10f, 2000f); ground.transform.position = new Vector3(0f, -5f, 0f);
      var zone = new GameObject("MapZone"); zone.AddComponent<MapZone>(); var zc = zone.AddComponent<BoxCollider>(); zc.isTrigger = true; zc.size = new Vector3(4000f, 100f, 4000f); zone.transform.position = new Vector3(0f, -250f, 0f);
      new GameObject("Director").AddComponent<CombatDirector>();
      var stage = new GameObject("Stage").AddComponent<Stage>(); stage.sceneDef = def;
      int n = 0;
      foreach (var pc in PlayerCharacterMasterController.instances) {
        var master = pc.master; if (!master) continue;
        // Players appear in a row 2 m apart along x from spawnPosition, so the third is placed at
        // spawnPosition + (4, 0, 0); the game places them at the stage's spawn points.
        master.Respawn(spawnPosition + Vector3.right * 2f * n++, Quaternion.identity);
        if (pc.networkUser && pc.networkUser.localUser != null) {
          var rig = new GameObject("Main Camera"); rig.tag = "MainCamera"; var cam = rig.AddComponent<Camera>(); rig.AddComponent<SceneCamera>(); rig.AddComponent<AkAudioListener>();
          var crc = new GameObject("CameraRig").AddComponent<CameraRigController>(); crc.sceneCam = cam; crc.localUserViewer = pc.networkUser.localUser; rig.transform.SetParent(crc.transform, false);
          var hud = new GameObject("HUDSimple", typeof(RectTransform)).AddComponent<UI.HUD>(); hud.localUserViewer = pc.networkUser.localUser; hud.cameraRigController = crc;
        }
      }
    }
  }
  /// <summary>
  /// This is empty here, whereas the game's MapZone deals with characters that leave the playable
  /// area, returning or killing them.
  /// </summary>
  public class MapZone : MonoBehaviour {}
  /// <summary>
  /// This is empty here, whereas the game's CombatDirector spends credits to spawn monsters, so in
  /// this stub no monsters appear on a stage on their own.
  /// </summary>
  public class CombatDirector : MonoBehaviour {}
  public class PlayerCharacterMasterController : NetworkBehaviour {
    static readonly List<PlayerCharacterMasterController> all = new List<PlayerCharacterMasterController>();
    public static ReadOnlyCollection<PlayerCharacterMasterController> instances => all.AsReadOnly();
    public NetworkUser networkUser { get; internal set; }
    CharacterMaster cached;
    public CharacterMaster master => cached ? cached : (cached = GetComponent<CharacterMaster>());
    void Awake() { all.Add(this); NetworkUser.onLoadoutChangedGlobal += OnLoadoutChanged; }
    void OnDestroy() { all.Remove(this); NetworkUser.onLoadoutChangedGlobal -= OnLoadoutChanged; }
    // The user's new loadout goes to the master; the next body spawned wears it.
    void OnLoadoutChanged(NetworkUser user) { if (user == networkUser && master) { var l = new Loadout(); user.CopyLoadout(l); master.SetLoadoutServer(l); } }
    // Per frame: aim and movement from the user's camera and axes.
    void Update() => On.RoR2.PlayerCharacterMasterController.Run_Update(self => self.PlainUpdate(), this);
    // Per fixed step: the user's buttons into the body's input bank.
    void FixedUpdate() => On.RoR2.PlayerCharacterMasterController.Run_FixedUpdate(self => self.PlainFixedUpdate(), this);
    Rewired.Player Player => networkUser && networkUser.localUser != null ? networkUser.localUser.inputPlayer : null;
    void PlainUpdate() {
      var body = master ? master.GetBody() : null; var p = Player; if (!body || p == null || !body.inputBank) return;
      var rig = CameraRigController.readOnlyInstancesList.FirstOrDefault(r => r && r.localUserViewer == networkUser.localUser);
      float yaw = rig ? rig.yaw : body.transform.eulerAngles.y;
      var move = new Vector3(p.GetAxis(RewiredConsts.Action.MoveHorizontal), 0f, p.GetAxis(RewiredConsts.Action.MoveVertical));
      body.inputBank.moveVector = Quaternion.Euler(0f, yaw, 0f) * Vector3.ClampMagnitude(move, 1f);
      body.inputBank.aimDirection = rig ? rig.aimDirection : body.transform.forward;
    }
    void PlainFixedUpdate() {
      var body = master ? master.GetBody() : null; var p = Player; if (!body || p == null || !body.inputBank) return;
      var bank = body.inputBank;
      bank.skill1.PushState(p.GetButton(RewiredConsts.Action.PrimarySkill)); bank.skill2.PushState(p.GetButton(RewiredConsts.Action.SecondarySkill));
      bank.skill3.PushState(p.GetButton(RewiredConsts.Action.UtilitySkill)); bank.skill4.PushState(p.GetButton(RewiredConsts.Action.SpecialSkill));
      bank.jump.PushState(p.GetButton(RewiredConsts.Action.Jump)); bank.sprint.PushState(p.GetButton(RewiredConsts.Action.Sprint));
      if (p.GetButton(RewiredConsts.Action.Sprint) && bank.moveVector.sqrMagnitude > .01f) body.isSprinting = true;
      else if (bank.moveVector.sqrMagnitude <= .01f) body.isSprinting = false;
    }
  }
  public class GlobalEventManager : MonoBehaviour {
    public static GlobalEventManager instance { get; private set; }
    void Awake() { instance = this; }
    /// <summary>
    /// Both hit callbacks do nothing here, whereas in the game they apply on-hit item effects, so
    /// items that react to hits do nothing in this stub.
    /// </summary>
    public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) {}
    public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) {}
    public bool IsImmuneToFallDamage(CharacterBody body) => On.RoR2.GlobalEventManager.Run_IsImmuneToFallDamage((self, b) => (b.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0, this, body);
    // Landing faster than jump power + 20 m/s costs up to the whole max health (never lethal).
    public void OnCharacterHitGroundServer(CharacterBody characterBody, CharacterMotor.HitGroundInfo hitGroundInfo) => On.RoR2.GlobalEventManager.Run_OnCharacterHitGroundServer((self, body, info) => {
      if (!body || self.IsImmuneToFallDamage(body) || !body.healthComponent) return;
      float excess = Mathf.Abs(info.velocity.y) - (body.jumpPower + 20f); if (excess <= 0f) return;
      body.healthComponent.TakeDamage(new DamageInfo { damage = Mathf.Clamp01(excess / 60f) * body.maxHealth, position = info.position, damageType = DamageType.NonLethal | DamageType.FallDamage, procCoefficient = 0f });
    }, this, characterBody, hitGroundInfo);
  }
  public class InputBindingDisplayController : MonoBehaviour { public static Action onBindingsChanged; }
}
namespace RoR2.ConVar {
  [Flags] public enum ConVarFlags { None = 0, ExecuteOnServer = 1, SenderMustBeServer = 2, Archive = 4, Cheat = 8, Engine = 16 }
  public abstract class BaseConVar {
    protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText) { this.name = name; this.flags = flags; this.defaultValue = defaultValue; this.helpText = helpText; global::RoR2.Console.convars[name] = this; }
    public readonly string name, defaultValue, helpText; public readonly ConVarFlags flags;
    public abstract void SetString(string newValue);
    public abstract string GetString();
  }
  public class StringConVar : BaseConVar {
    public StringConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText) { value = defaultValue; }
    public string value { get; protected set; }
    public override void SetString(string newValue) { value = newValue; }
    public override string GetString() => value;
  }
}
// The game's Rewired action ids.
public static class RewiredConsts {
  public static class Action { public const int MoveHorizontal = 0, MoveVertical = 1, AimHorizontalMouse = 2, AimVerticalMouse = 3, Jump = 4, Interact = 5, Equipment = 6, PrimarySkill = 7, SecondarySkill = 8, UtilitySkill = 9, SpecialSkill = 10, Sprint = 18; }
}
