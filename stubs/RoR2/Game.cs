// Stand-in for the game's content side (RoR2): content packs and the ContentManager running the
// providers, the catalogs built from them, language tokens, items and equipment, the game's own
// content (RoR2Content), skins and survivors, and RoR2Application's start-up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
namespace RoR2 {
  public class RoR2Application : MonoBehaviour {
    public static RoR2Application instance { get; private set; }
    public static event Action onLoad;
    public static bool loadFinished { get; private set; }
    void Awake() { instance = this; }
    // Stand-in's own: what the game does once content is loaded (catalogs ready, then onLoad).
    internal static void FinishLoad() { loadFinished = true; onLoad?.Invoke(); }
  }
  public class Language {
    internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    /// <summary>
    /// Every lookup here uses one table, filled by whatever writes into strings. The game keeps a
    /// string table per language, reads the current language's table and falls back to English.
    /// </summary>
    public static string GetString(string token) => token != null && strings.TryGetValue(token, out var s) ? s : token;
  }
  public enum BodyIndex { None = -1 }
  public enum SurvivorIndex { None = -1 }
  public enum MasterIndex { None = -1 }
  public enum ItemIndex { None = -1 }
  public enum EquipmentIndex { None = -1 }
  public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }
  public class ItemDef : ScriptableObject { public ItemIndex itemIndex { get; internal set; } = ItemIndex.None; public string nameToken, descriptionToken; public ItemTier tier; }
  public class EquipmentDef : ScriptableObject { public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None; public string nameToken, descriptionToken; public float cooldown; }
  // On the master: the items it carries. A change recalculates the body's stats.
  public class Inventory : MonoBehaviour {
    readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>(), permanent = new Dictionary<ItemIndex, int>();
    public int GetItemCount(ItemIndex itemIndex) => counts.TryGetValue(itemIndex, out var n) ? n : 0;
    public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;
    public void GiveItem(ItemIndex itemIndex, int count = 1) { if (itemIndex == ItemIndex.None || count == 0) return; counts[itemIndex] = Math.Max(0, GetItemCount(itemIndex) + count); Changed(); }
    public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) GiveItem(itemDef.itemIndex, count); }
    public void RemoveItem(ItemIndex itemIndex, int count = 1) => GiveItem(itemIndex, -Math.Min(count, GetItemCount(itemIndex)));
    public void RemoveItem(ItemDef itemDef, int count = 1) { if (itemDef) RemoveItem(itemDef.itemIndex, count); }
    public void GiveItemPermanent(ItemIndex itemIndex, int count) { permanent[itemIndex] = (permanent.TryGetValue(itemIndex, out var n) ? n : 0) + count; GiveItem(itemIndex, count); }
    public void RemoveItemPermanent(ItemIndex itemIndex, int count) { permanent[itemIndex] = Math.Max(0, (permanent.TryGetValue(itemIndex, out var n) ? n : 0) - count); RemoveItem(itemIndex, count); }
    public event Action onInventoryChanged;
    /// <summary>
    /// The body's stats are recalculated at once, on every change. In the game, an inventory change
    /// only marks the body's stats as dirty, and they are recalculated on its next fixed update.
    /// </summary>
    void Changed() { onInventoryChanged?.Invoke(); var body = GetComponent<CharacterMaster>()?.GetBody(); if (body) body.RecalculateStats(); }
  }
  public static class ItemCatalog {
    internal static readonly List<ItemDef> items = new List<ItemDef>();
    public static IEnumerable<ItemDef> allItemDefs => items;
    public static ItemIndex FindItemIndex(string itemName) => items.FirstOrDefault(i => i.name == itemName)?.itemIndex ?? ItemIndex.None;
    public static ItemDef GetItemDef(ItemIndex itemIndex) => (int)itemIndex >= 0 && (int)itemIndex < items.Count ? items[(int)itemIndex] : null;
    internal static void Register(ItemDef d) { if (items.Contains(d)) return; d.itemIndex = (ItemIndex)items.Count; items.Add(d); }
  }
  public static class EquipmentCatalog {
    internal static readonly List<EquipmentDef> defs = new List<EquipmentDef>();
    public static EquipmentIndex FindEquipmentIndex(string equipmentName) => defs.FirstOrDefault(i => i.name == equipmentName)?.equipmentIndex ?? EquipmentIndex.None;
    public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => (int)equipmentIndex >= 0 && (int)equipmentIndex < defs.Count ? defs[(int)equipmentIndex] : null;
    internal static void Register(EquipmentDef d) { if (defs.Contains(d)) return; d.equipmentIndex = (EquipmentIndex)defs.Count; defs.Add(d); }
  }
  public static class BodyCatalog {
    internal static readonly List<GameObject> bodies = new List<GameObject>();
    public static int bodyCount => bodies.Count;
    public static BodyIndex FindBodyIndex(string bodyName) { int i = bodies.FindIndex(b => b && b.name == bodyName); return (BodyIndex)i; }
    public static BodyIndex FindBodyIndex(GameObject bodyObject) { var b = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null; return b ? b.bodyIndex : BodyIndex.None; }
    public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
    public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < bodies.Count ? bodies[(int)bodyIndex] : null;
    public static string GetBodyName(BodyIndex bodyIndex) => GetBodyPrefab(bodyIndex)?.name;
    internal static void Register(GameObject prefab) { if (!prefab || bodies.Contains(prefab)) return; prefab.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)bodies.Count; bodies.Add(prefab); }
  }
  public static class MasterCatalog {
    internal static readonly List<GameObject> masters = new List<GameObject>();
    public static MasterIndex FindMasterIndex(string masterName) => (MasterIndex)masters.FindIndex(m => m && m.name == masterName);
    public static GameObject FindMasterPrefab(string masterName) => GetMasterPrefab(FindMasterIndex(masterName));
    public static GameObject GetMasterPrefab(MasterIndex masterIndex) => (int)masterIndex >= 0 && (int)masterIndex < masters.Count ? masters[(int)masterIndex] : null;
    internal static void Register(GameObject prefab) { if (prefab && !masters.Contains(prefab)) masters.Add(prefab); }
  }
  public static class SurvivorCatalog {
    internal static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
    public static IEnumerable<SurvivorDef> allSurvivorDefs => survivors;
    public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => survivors.FirstOrDefault(s => s.bodyPrefab == body);
    internal static void Register(SurvivorDef d) { if (!survivors.Contains(d)) { d.survivorIndex = (SurvivorIndex)survivors.Count; survivors.Add(d); } }
  }
  public static class BuffCatalog {
    internal static readonly List<BuffDef> buffs = new List<BuffDef>();
    public static int buffCount => buffs.Count;
    public static BuffDef GetBuffDef(BuffIndex buffIndex) => (int)buffIndex >= 0 && (int)buffIndex < buffs.Count ? buffs[(int)buffIndex] : null;
    public static BuffIndex FindBuffIndex(string buffName) => (BuffIndex)buffs.FindIndex(b => b.name == buffName);
    internal static void Register(BuffDef d) { if (!d || buffs.Contains(d)) return; d.buffIndex = (BuffIndex)buffs.Count; buffs.Add(d); }
  }
  public static class SkillCatalog {
    internal static readonly List<SkillDef> skills = new List<SkillDef>(); internal static readonly List<SkillFamily> families = new List<SkillFamily>();
    public static IEnumerable<SkillDef> allSkillDefs => skills;
    public static IEnumerable<SkillFamily> allSkillFamilies => families;
  }
  public static class EntityStateCatalog {
    internal static readonly List<Type> states = new List<Type>();
    public static Type FindState(string typeName) => states.FirstOrDefault(t => t.FullName == typeName || t.Name == typeName);
  }
  public static class EffectCatalog {
    internal static readonly List<EffectDef> effects = new List<EffectDef>();
    public static int effectCount => effects.Count;
  }
  public static class NetworkPrefabCatalog {
    internal static readonly List<GameObject> prefabs = new List<GameObject>();
    public static GameObject FindNetworkPrefab(string prefabName) => prefabs.FirstOrDefault(p => p && p.name == prefabName);
  }
  public static class ViewablesCatalog {
    public class Node {
      public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; parent?.children.Add(this); }
      public readonly string name; public readonly bool isFolder; public readonly Node parent; public readonly List<Node> children = new List<Node>();
      public string fullName => parent == null ? name : parent.fullName + name + (isFolder ? "/" : "");
    }
  }
  public class SurvivorDef : ScriptableObject {
    public GameObject bodyPrefab, displayPrefab; public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
    public Color primaryColor; public float desiredSortPosition; public bool hidden;
    public SurvivorIndex survivorIndex { get; internal set; } = SurvivorIndex.None;
  }
  public class SkinDef : ScriptableObject {
    [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
    [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
    [Serializable] public struct ProjectileGhostReplacement { public GameObject projectilePrefab, projectileGhostReplacementPrefab; }
    [Serializable] public struct MinionSkinReplacement { public GameObject minionBodyPrefab; public SkinDef minionSkin; }
    public SkinDef[] baseSkins; public Sprite icon; public string nameToken; public string unlockableName; public GameObject rootObject;
    public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
    public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0]; public MeshReplacement[] meshReplacements = new MeshReplacement[0];
    public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0]; public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
    public SkinDefParams skinDefParams;
    // Applies the skin to a model instance: renderer infos (by path) and object activations.
    public void Apply(GameObject modelObject) {
      var p = skinDefParams;
      foreach (var a in p ? p.gameObjectActivations : gameObjectActivations) { var t = Find(modelObject, a.gameObject); if (t) t.gameObject.SetActive(a.shouldActivate); }
      var model = modelObject.GetComponent<CharacterModel>();
      if (model) { var infos = p ? p.rendererInfos : rendererInfos; var list = new List<CharacterModel.RendererInfo>(); foreach (var r in infos) { var t = r.renderer ? Find(modelObject, r.renderer.gameObject) : null; var c = r; c.renderer = t ? t.GetComponent<Renderer>() : null; if (c.renderer) list.Add(c); } if (list.Count > 0) model.baseRendererInfos = list.ToArray(); }
    }
    // The skin names objects of its root; the same path is looked up under the instance.
    Transform Find(GameObject instance, GameObject inRoot) {
      if (!inRoot) return null; if (!rootObject || inRoot.transform.IsChildOf(instance.transform)) return inRoot.transform;
      var path = new List<string>(); for (var t = inRoot.transform; t && t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
      var r = instance.transform; foreach (var n in path) { r = r.Find(n); if (!r) return null; } return r;
    }
  }
  public class SkinDefParams : ScriptableObject {
    public CharacterModel.RendererInfo[] rendererInfos; public SkinDef.GameObjectActivation[] gameObjectActivations; public SkinDef.MeshReplacement[] meshReplacements;
    public SkinDef.ProjectileGhostReplacement[] projectileGhostReplacements; public SkinDef.MinionSkinReplacement[] minionSkinReplacements;
    static SkinDefParams FromSkinDef(SkinDef skinDef) {
      var p = CreateInstance<SkinDefParams>(); p.name = skinDef.name + "Params";
      p.rendererInfos = skinDef.rendererInfos; p.gameObjectActivations = skinDef.gameObjectActivations; p.meshReplacements = skinDef.meshReplacements;
      p.projectileGhostReplacements = skinDef.projectileGhostReplacements; p.minionSkinReplacements = skinDef.minionSkinReplacements; return p;
    }
  }
  // A player's choices per body: skin and skill variants.
  public class Loadout {
    public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
    public void Copy(Loadout dest) { dest.bodyLoadoutManager.CopyFrom(bodyLoadoutManager); }
    public class BodyLoadoutManager {
      readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>(); readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();
      public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out var s) ? s : 0u;
      public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) { if (bodyIndex != BodyIndex.None) skins[bodyIndex] = skinIndex; }
      public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) => variants.TryGetValue((bodyIndex, skillSlot), out var v) ? v : 0u;
      public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant) { if (bodyIndex != BodyIndex.None) variants[(bodyIndex, skillSlot)] = skillVariant; }
      internal void CopyFrom(BodyLoadoutManager o) { skins.Clear(); variants.Clear(); foreach (var kv in o.skins) skins[kv.Key] = kv.Value; foreach (var kv in o.variants) variants[kv.Key] = kv.Value; }
    }
  }
  /// <summary>
  /// Only these five buffs, four items and one equipment exist here, created in code with names and
  /// tokens set by hand. The game's RoR2Content holds far more and loads them from its assets.
  /// </summary>
  public static class RoR2Content {
    static BuffDef Buff(string name, bool debuff = false) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = name; b.isDebuff = debuff; return b; }
    static ItemDef Item(string name, ItemTier tier) { var i = ScriptableObject.CreateInstance<ItemDef>(); i.name = name; i.tier = tier; i.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME"; i.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC"; return i; }
    public static class Buffs {
      public static readonly BuffDef HiddenInvincibility = Buff("HiddenInvincibility"), Nullified = Buff("Nullified", true), Slow50 = Buff("Slow50", true), TeamWarCry = Buff("TeamWarCry"), WarCryBuff = Buff("WarCryBuff");
      internal static BuffDef[] all => new[] { HiddenInvincibility, Nullified, Slow50, TeamWarCry, WarCryBuff };
    }
    public static class Items {
      public static readonly ItemDef Hoof = Item("Hoof", ItemTier.Tier1), Feather = Item("Feather", ItemTier.Tier1), AlienHead = Item("AlienHead", ItemTier.Tier3), WarCryOnMultiKill = Item("WarCryOnMultiKill", ItemTier.Tier2);
      internal static ItemDef[] all => new[] { Hoof, Feather, AlienHead, WarCryOnMultiKill };
    }
    public static class Equipment {
      public static readonly EquipmentDef TeamWarCry = Make();
      static EquipmentDef Make() { var e = ScriptableObject.CreateInstance<EquipmentDef>(); e.name = "TeamWarCry"; e.nameToken = "EQUIPMENT_TEAMWARCRY_NAME"; e.cooldown = 90; return e; }
    }
  }
}
namespace RoR2.ContentManagement {
  public class NamedAssetCollection<T> : IEnumerable<T> {
    readonly List<T> items = new List<T>();
    public void Add(T[] newAssets) { foreach (var a in newAssets) if (a != null && !items.Contains(a)) items.Add(a); }
    public int Count => items.Count; public int Length => items.Count;
    public T this[int i] => items[i];
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator(); IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    internal void CopyTo(NamedAssetCollection<T> dest) => dest.Add(items.ToArray());
  }
  public class ContentPack {
    public string identifier { get; internal set; }
    public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>(), masterPrefabs = new NamedAssetCollection<GameObject>(), networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
    public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
    public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
    public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
    public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
    public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
    public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
    public static void Copy(ContentPack src, ContentPack dest) {
      dest.identifier = src.identifier;
      src.bodyPrefabs.CopyTo(dest.bodyPrefabs); src.masterPrefabs.CopyTo(dest.masterPrefabs); src.networkedObjectPrefabs.CopyTo(dest.networkedObjectPrefabs);
      src.survivorDefs.CopyTo(dest.survivorDefs); src.skillDefs.CopyTo(dest.skillDefs); src.skillFamilies.CopyTo(dest.skillFamilies);
      src.buffDefs.CopyTo(dest.buffDefs); src.effectDefs.CopyTo(dest.effectDefs); src.entityStateTypes.CopyTo(dest.entityStateTypes);
    }
  }
  public interface IContentPackProvider {
    string identifier { get; }
    IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
    IEnumerator GetContentPackAsync(GetContentPackAsyncArgs args);
    IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
  }
  public class ProgressReceiver : IProgress<float> { public float value; public void Report(float v) { value = v; } }
  public class LoadStaticContentAsyncArgs { public readonly IProgress<float> progressReceiver = new ProgressReceiver(); public void ReportProgress(float progress) => progressReceiver.Report(progress); }
  public class GetContentPackAsyncArgs { public readonly IProgress<float> progressReceiver = new ProgressReceiver(); public readonly ContentPack output = new ContentPack(); public int retriesRemaining; public void ReportProgress(float progress) => progressReceiver.Report(progress); }
  public class FinalizeAsyncArgs { public readonly IProgress<float> progressReceiver = new ProgressReceiver(); public void ReportProgress(float progress) => progressReceiver.Report(progress); }
  public static class ContentManager {
    public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
    public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
    public static event CollectContentPackProvidersDelegate collectContentPackProviders;
    static readonly List<ContentPack> loaded = new List<ContentPack>();
    public static IEnumerable<ContentPack> allLoadedContentPacks => loaded;
    // Stand-in's own: the game's loading pass. The game's pack first, then each collected provider's
    // three steps run to completion; the packs fill the catalogs, and onLoad fires.
    public static void LoadContent() {
      var providers = new List<IContentPackProvider> { new GameContent() };
      collectContentPackProviders?.Invoke(p => providers.Add(p));
      var packs = new List<ContentPack>();
      foreach (var p in providers) Drain(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
      foreach (var p in providers) { var a = new GetContentPackAsyncArgs(); Drain(p.GetContentPackAsync(a)); if (a.output.identifier == null) a.output.identifier = p.identifier; packs.Add(a.output); }
      foreach (var p in providers) Drain(p.FinalizeAsync(new FinalizeAsyncArgs()));
      foreach (var i in RoR2Content.Items.all) ItemCatalog.Register(i);
      EquipmentCatalog.Register(RoR2Content.Equipment.TeamWarCry);
      foreach (var b in RoR2Content.Buffs.all) BuffCatalog.Register(b);
      foreach (var pack in packs) {
        loaded.Add(pack);
        foreach (var b in pack.bodyPrefabs) BodyCatalog.Register(b);
        foreach (var m in pack.masterPrefabs) MasterCatalog.Register(m);
        foreach (var s in pack.survivorDefs) SurvivorCatalog.Register(s);
        foreach (var b in pack.buffDefs) BuffCatalog.Register(b);
        SkillCatalog.skills.AddRange(pack.skillDefs.Where(s => !SkillCatalog.skills.Contains(s))); SkillCatalog.families.AddRange(pack.skillFamilies.Where(s => !SkillCatalog.families.Contains(s)));
        EntityStateCatalog.states.AddRange(pack.entityStateTypes.Where(s => !EntityStateCatalog.states.Contains(s)));
        EffectCatalog.effects.AddRange(pack.effectDefs.Where(s => !EffectCatalog.effects.Contains(s)));
        NetworkPrefabCatalog.prefabs.AddRange(pack.networkedObjectPrefabs.Where(s => !NetworkPrefabCatalog.prefabs.Contains(s)));
      }
      RoR2Application.FinishLoad();
    }
    /// <summary>
    /// Nested IEnumerators are run depth-first to completion within the call. Any other yielded
    /// value, such as null or a WaitForSeconds, is passed over at once, unlike a Unity coroutine,
    /// which would wait a frame or the given time.
    /// </summary>
    static void Drain(IEnumerator e) { var stack = new Stack<IEnumerator>(); stack.Push(e); while (stack.Count > 0) { var top = stack.Peek(); if (!top.MoveNext()) stack.Pop(); else if (top.Current is IEnumerator inner) stack.Push(inner); } }
  }
}
namespace RoR2.Networking { static class NamespaceOnly {} }
