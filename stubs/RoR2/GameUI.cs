// Stand-in for what the game shows the player (RoR2): the camera rig following the local body with
// its camera mode's pitch and yaw, the HUD with its buff display and icons, and the character-select
// mannequins. Values are kept and positions computed; nothing is drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.CameraModes;
using UnityEngine;
namespace RoR2 {
  public struct PitchYawPair {
    public PitchYawPair(float pitch, float yaw) { this.pitch = pitch; this.yaw = yaw; }
    public float pitch, yaw;
  }
  public class SceneCamera : MonoBehaviour { public Camera camera => GetComponent<Camera>(); }
  // Follows the local user's body: behind and above it, turned by the mode's pitch and yaw, which
  // the user's aim axes change.
  public class CameraRigController : MonoBehaviour {
    static readonly List<CameraRigController> all = new List<CameraRigController>();
    public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = all.AsReadOnly();
    public Camera sceneCam;
    public LocalUser localUserViewer;
    public GameObject target { get; private set; }
    public CharacterBody targetBody { get; private set; }
    CameraModeBase _cameraMode = CameraModePlayerBasic.playerBasic;
    CameraModeBase cameraMode { get => _cameraMode; set => _cameraMode = value; }
    public Vector3 aimDirection => Quaternion.Euler(cameraMode.Get(this).currentPitchYaw.pitch, cameraMode.Get(this).currentPitchYaw.yaw, 0f) * Vector3.forward;
    public float yaw => cameraMode.Get(this).currentPitchYaw.yaw;
    void Awake() { all.Add(this); }
    void OnDestroy() { all.Remove(this); }
    void LateUpdate() {
      targetBody = localUserViewer != null ? localUserViewer.cachedBody : null; target = targetBody ? targetBody.gameObject : null;
      var data = cameraMode.Get(this); var p = localUserViewer?.inputPlayer;
      // Only the two mouse aim actions are read, unscaled; the game itself also takes stick aim
      // input and applies the user's look sensitivity.
      if (p != null) { data.currentPitchYaw.yaw += p.GetAxis(RewiredConsts.Action.AimHorizontalMouse); data.currentPitchYaw.pitch = Mathf.Clamp(data.currentPitchYaw.pitch - p.GetAxis(RewiredConsts.Action.AimVerticalMouse), -70f, 70f); }
      if (!targetBody || !sceneCam) return;
      var rot = Quaternion.Euler(data.currentPitchYaw.pitch, data.currentPitchYaw.yaw, 0f);
      sceneCam.transform.position = targetBody.corePosition + Vector3.up * 1.5f + rot * new Vector3(0f, 0f, -8f); sceneCam.transform.rotation = rot;
    }
  }
}
namespace RoR2.CameraModes {
  public abstract class CameraModeBase {
    public class InstanceData { public PitchYawPair currentPitchYaw; }
    // Per-rig state of the mode, keyed by the rig.
    readonly Dictionary<object, InstanceData> camToRawInstanceData = new Dictionary<object, InstanceData>();
    internal InstanceData Get(CameraRigController rig) { if (!camToRawInstanceData.TryGetValue(rig, out var d)) camToRawInstanceData[rig] = d = new InstanceData(); return d; }
  }
  public class CameraModePlayerBasic : CameraModeBase { public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic(); }
}
namespace RoR2.UI {
  // The local user's HUD: follows the user's body and feeds its buff display.
  public class HUD : MonoBehaviour {
    static readonly List<HUD> all = new List<HUD>();
    public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = all.AsReadOnly();
    public GameObject mainContainer;
    public LocalUser localUserViewer;
    public CameraRigController cameraRigController;
    public BuffDisplay buffDisplay;
    public GameObject targetBodyObject { get; private set; }
    public CharacterMaster targetMaster => localUserViewer?.cachedMaster;
    void Awake() {
      all.Add(this);
      mainContainer = new GameObject("MainContainer", typeof(RectTransform)); mainContainer.transform.SetParent(transform, false);
      var b = new GameObject("BuffDisplayRoot", typeof(RectTransform)); b.transform.SetParent(mainContainer.transform, false); buffDisplay = b.AddComponent<BuffDisplay>();
    }
    void OnDestroy() { all.Remove(this); }
    void Update() {
      var body = localUserViewer?.cachedBody; var obj = body ? body.gameObject : null;
      if (obj != targetBodyObject) { targetBodyObject = obj; buffDisplay.SetSource(body); }
    }
  }
  // One icon per buff the source body has, refreshed each frame.
  public class BuffDisplay : MonoBehaviour {
    public CharacterBody source { get; private set; }
    public readonly List<BuffIcon> buffIcons = new List<BuffIcon>();
    public void SetSource(CharacterBody newSource) => On.RoR2.UI.BuffDisplay.Run_SetSource((self, b) => self.source = b, this, newSource);
    void Update() {
      var shown = source ? BuffCatalog.buffs.Where(d => !d.isHidden && source.GetBuffCount(d) > 0).ToList() : new List<BuffDef>();
      while (buffIcons.Count < shown.Count) { var go = new GameObject("BuffIcon", typeof(RectTransform)); go.transform.SetParent(transform, false); buffIcons.Add(go.AddComponent<BuffIcon>()); }
      while (buffIcons.Count > shown.Count) { Destroy(buffIcons[buffIcons.Count - 1].gameObject); buffIcons.RemoveAt(buffIcons.Count - 1); }
      for (int i = 0; i < shown.Count; i++) { var icon = buffIcons[i]; icon.buffDef = shown[i]; icon.buffCount = source.GetBuffCount(shown[i]); icon.UpdateIcon(); }
    }
  }
  public class BuffIcon : MonoBehaviour {
    public BuffDef buffDef; public int buffCount;
    public UnityEngine.UI.Image iconImage; public TMPro.TextMeshProUGUI stackCount;
    void Awake() {
      iconImage = gameObject.AddComponent<UnityEngine.UI.Image>();
      var s = new GameObject("StackCount", typeof(RectTransform)); s.transform.SetParent(transform, false); stackCount = s.AddComponent<TMPro.TextMeshProUGUI>();
    }
    public void UpdateIcon() => On.RoR2.UI.BuffIcon.Run_UpdateIcon(self => {
      if (!self.buffDef) return;
      self.iconImage.color = self.buffDef.buffColor;
      self.stackCount.enabled = self.buffDef.canStack && self.buffCount > 1; self.stackCount.text = "x" + self.buffCount;
    }, this);
  }
}
namespace RoR2.SurvivorMannequins {
  // A character-select slot: shows the user's chosen survivor's display, with the user's skin.
  public class SurvivorMannequinSlotController : MonoBehaviour {
    public NetworkUser networkUser;
    public SurvivorDef currentSurvivorDef { get; private set; }
    Loadout currentLoadout = new Loadout();
    Transform mannequinInstanceTransform;
    int seenVersion = -1; BodyIndex seenBody = BodyIndex.None;
    void Update() {
      if (!networkUser || (networkUser.loadoutVersion == seenVersion && networkUser.bodyIndexPreference == seenBody)) return;
      seenVersion = networkUser.loadoutVersion;
      var survivor = SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.GetBodyPrefab(networkUser.bodyIndexPreference)) ?? SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("CommandoBody"));
      if (survivor != currentSurvivorDef || networkUser.bodyIndexPreference != seenBody) {
        seenBody = networkUser.bodyIndexPreference; currentSurvivorDef = survivor;
        if (mannequinInstanceTransform) Destroy(mannequinInstanceTransform.gameObject);
        mannequinInstanceTransform = survivor && survivor.displayPrefab ? Instantiate(survivor.displayPrefab, transform).transform : null;
      }
      networkUser.CopyLoadout(currentLoadout);
      ApplyLoadoutToMannequinInstance();
    }
    void ApplyLoadoutToMannequinInstance() => On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController.Run_ApplyLoadoutToMannequinInstance(self => {
      if (!self.mannequinInstanceTransform || !self.currentSurvivorDef) return;
      var skins = self.mannequinInstanceTransform.GetComponentInChildren<ModelSkinController>(true);
      uint skin = self.currentLoadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(self.currentSurvivorDef.bodyPrefab));
      if (skins && skins.skins != null && skin < skins.skins.Length) skins.skins[skin].Apply(skins.gameObject);
    }, this);
  }
}
namespace RoR2.UI.SkinControllers { static class NamespaceOnly {} } namespace RoR2.HudOverlay { static class NamespaceOnly {} }
