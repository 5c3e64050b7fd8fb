/*
 * On the server, Send turns an absorbed hit into a spawned effect whose data carries the hit body
 * as a networked object reference. Each instance of that effect runs Spawn.Start, which follows
 * the reference back to the body and calls Flinch on its NeedleHair with the effect origin. Build
 * must run before Send, which does nothing while Prefab is null.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod
{
    /// <summary>
    /// NEEDLE21: one short-lived networked effect per absorbed needle hit (at most one
    /// every 0.06s, server only). Its Start() resolves the character body from the
    /// effect's networked object reference and runs the client hair flinch.
    /// </summary>
    public static class NeedleDeflect
    {
        public static GameObject Prefab;
        public static EffectDef Def;
        /// <summary>
        /// last is static, so the 0.06 s throttle is shared by all bodies. A hit on any body within
        /// 0.06 s of the last sent effect is dropped, not delayed.
        /// </summary>
        static float last;
        static int sent;

        public static void Build()
        {
            var src = new GameObject("JiraiyaNeedleDeflect");
            var ec = src.AddComponent<EffectComponent>();
            ec.applyScale = false;
            var vf = src.AddComponent<VFXAttributes>();
            // With pooling off, each spawn is a fresh instance whose Start runs, and Spawn removes
            // it after 0.1 s.
            vf.DoNotPool = true;
            src.AddComponent<Spawn>();
            Prefab = R2API.PrefabAPI.InstantiateClone(src, "JiraiyaNeedleDeflect", false);
            UnityEngine.Object.DestroyImmediate(src);
            Def = new EffectDef(Prefab);
        }

        public static void Send(CharacterBody body, DamageInfo di)
        {
            if (!NetworkServer.active || !Prefab || !body) return;
            float now = Time.time;
            if (now - last < 0.06f) return;
            last = now;
            // without a usable hit position, place the effect just off the body toward the attacker
            Vector3 pos = di.position;
            // A hit position of exactly zero, or one more than 6 units from the core (36 is 6
            // squared), is replaced. An attacker 10 units straight ahead at the same height gives
            // along (0,0,10), which places the effect 1.2 units toward them. Halving y keeps the
            // effect nearer body height for attackers above or below.
            if (pos == Vector3.zero || (pos - body.corePosition).sqrMagnitude > 36f)
            {
                Vector3 along = (di.attacker ? di.attacker.transform.position : body.corePosition + body.transform.forward) - body.corePosition;
                along.y *= 0.5f;
                pos = body.corePosition + (along.sqrMagnitude > 0.01f ? along.normalized : body.transform.forward) * 1.2f;
            }
            EffectData data = new EffectData { origin = pos, rotation = Quaternion.identity };
            data.SetNetworkedObjectReference(body.gameObject);
            EffectManager.SpawnEffect(Prefab, data, true);
            sent++;
            if (NeedleSkill.Verbose) Plugin.Instance.Log.LogInfo("NEEDLE21 deflect sent #" + sent + " at " + pos.ToString("F2"));
        }

        private sealed class Spawn : MonoBehaviour
        {
            void Start()
            {
                try
                {
                    var ec = GetComponent<EffectComponent>();
                    var data = ec ? ec.effectData : null;
                    // A null anywhere along the chain (component, data, object, body or
                    // NeedleHair) means no flinch, and the instance is still destroyed after 0.1
                    // s.
                    GameObject go = data != null ? data.ResolveNetworkedObjectReference() : null;
                    var body = go ? go.GetComponent<CharacterBody>() : null;
                    var hair = body ? body.GetComponent<NeedleHair>() : null;
                    if (hair) hair.Flinch(data.origin);
                }
                catch (Exception e) { Plugin.Instance.Log.LogWarning("NEEDLE21 deflect " + e.Message); }
                UnityEngine.Object.Destroy(gameObject, 0.1f);
            }
        }
    }
}
