// Small working replacement for R2API (outside code): language tokens into Language, prefab clones
// kept as inactive templates and registered as network prefabs, the stat hook that RecalculateStats
// runs, sound banks handed to the Wwise stand-in, and the network compatibility attributes.
using System.Collections.Generic;
using UnityEngine;
namespace R2API {
  public static class LanguageAPI {
    public static void Add(string key, string value) { RoR2.Language.strings[key] = value; }
  }
  public static class PrefabAPI {
    static GameObject holder;
    internal static readonly List<GameObject> networkPrefabs = new List<GameObject>();
    // Templates live under an inactive holder, so a clone neither wakes nor updates; Instantiate from
    // it makes the live copy.
    internal static Transform Holder { get { if (!holder) { holder = new GameObject("R2API prefab templates"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); } return holder.transform; } }
    public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true) {
      var clone = Object.Instantiate(g, Holder); clone.name = nameToSet;
      if (registerNetwork) RegisterNetworkPrefab(clone);
      return clone;
    }
    public static void RegisterNetworkPrefab(GameObject prefab) {
      if (!prefab.GetComponent<UnityEngine.Networking.NetworkIdentity>()) prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
      if (!networkPrefabs.Contains(prefab)) networkPrefabs.Add(prefab);
    }
  }
  public static class RecalculateStatsAPI {
    public class StatHookEventArgs { public float baseHealthAdd, healthMultAdd, baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd, baseDamageAdd, damageMultAdd, baseAttackSpeedAdd, attackSpeedMultAdd, armorAdd, critAdd, baseRegenAdd, regenMultAdd, jumpPowerMultAdd, cooldownMultAdd; }
    public delegate void StatHookEventHandler(RoR2.CharacterBody sender, StatHookEventArgs args);
    public static event StatHookEventHandler GetStatCoefficients;
    // Called by CharacterBody.RecalculateStats: every handler adds into one fresh args object.
    internal static StatHookEventArgs Collect(RoR2.CharacterBody body) {
      var args = new StatHookEventArgs();
      if (GetStatCoefficients != null) foreach (StatHookEventHandler h in GetStatCoefficients.GetInvocationList()) h(body, args);
      return args;
    }
  }
  public static class SoundAPI {
    public static class SoundBanks { public static uint Add(byte[] bank) => AkSoundEngine.LoadBank(bank); }
  }
}
namespace R2API.Utils {
  [System.AttributeUsage(System.AttributeTargets.Assembly | System.AttributeTargets.Class)] public class NetworkCompatibility : System.Attribute {
    public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk) { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    public CompatibilityLevel CompatibilityLevel { get; } public VersionStrictness VersionStrictness { get; }
  }
  public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
  public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
}
