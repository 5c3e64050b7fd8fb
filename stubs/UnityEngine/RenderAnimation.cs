// Stand-in for Unity's animation types (legacy Animation, clips and states, Animator, curves and
// gradients). A clip's length is the end of the curves stored on it, as in Unity. Sampling is real
// and plain: a clip's Transform curves (localPosition/localRotation/localScale .x/.y/.z/.w)
// are evaluated by linear interpolation between keys (clamped outside them) and written to the
// transforms at their relative paths. Each frame, after Update and before LateUpdate (as in Unity),
// an active Animation advances its enabled states (time += speed * deltaTime, CrossFade weights
// move over the fade length) and samples them, blended by weight (normalised); Loop wraps the
// time, other wrap modes hold the last key.
using System; using System.Collections.Generic; using System.Linq;
namespace UnityEngine {
  public enum WrapMode { Loop = 2, ClampForever = 8 }
  public enum AnimationCullingType { AlwaysAnimate }
  public struct Keyframe {
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
  }
  [Serializable] public class AnimationCurve {
    internal Keyframe[] keys;
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
    internal float Sample(float t) {
      int n = keys.Length; if (n == 0) return 0;
      if (t <= keys[0].time) return keys[0].value;
      if (t >= keys[n - 1].time) return keys[n - 1].value;
      int i = 1; while (keys[i].time < t) i++;
      var a = keys[i - 1]; var b = keys[i]; float d = b.time - a.time;
      return d <= 0 ? b.value : a.value + (b.value - a.value) * (t - a.time) / d;
    }
  }
  public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
  public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
  [Serializable] public class Gradient {
    public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
    public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
  }

  public sealed class AnimationClip : Object {
    internal readonly List<(string path, Type type, string property, AnimationCurve curve)> curves = new List<(string, Type, string, AnimationCurve)>();
    public bool legacy { get; set; }
    public float frameRate { get; set; } = 60f;
    public WrapMode wrapMode { get; set; }
    float? lengthCache;
    public float length => lengthCache ??= curves.Count == 0 ? 0 : curves.Max(c => c.curve.keys.Length == 0 ? 0 : c.curve.keys.Max(k => k.time));
    public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { lengthCache = null; curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName); if (curve != null) curves.Add((relativePath, type, propertyName, curve)); }
    public void EnsureQuaternionContinuity() {}
    public void SampleAnimation(GameObject go, float time) => Animation.Blend(go.transform, null, new[] { (this, time, 1f) });
  }
  [Serializable] public sealed class AnimationState {
    internal AnimationClip clip; internal string name;
    public bool enabled { get; set; }
    public float weight { get; set; }
    public float speed { get; set; } = 1f;
    public float time { get; set; }
    public float length => clip.length;
    public static implicit operator bool(AnimationState state) => state != null;
  }
  public sealed class Animation : Behaviour {
    List<AnimationState> states = new List<AnimationState>();
    internal float fade; internal AnimationState fadeTo;
    static readonly List<Animation> all = new List<Animation>();
    readonly Dictionary<string, Transform> paths = new Dictionary<string, Transform>();
    Animation() { all.Add(this); }
    public AnimationCullingType cullingType { get; set; }
    public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
    public void AddClip(AnimationClip clip, string newName) { states.RemoveAll(s => s.name == newName); states.Add(new AnimationState { clip = clip, name = newName }); }
    public AnimationClip GetClip(string name) => this[name]?.clip;
    // Play makes the named state the only one playing, at full weight.
    public bool Play(string animation) {
      var s = this[animation]; if (s == null) return false;
      foreach (var o in states) { o.enabled = o == s; o.weight = o == s ? 1 : 0; }
      fadeTo = null; return true;
    }
    // CrossFade enables the named state and moves its weight to 1 (the others' to 0, then disabled)
    // over fadeLength.
    public void CrossFade(string animation, float fadeLength) {
      var s = this[animation]; if (s == null) return;
      if (fadeLength <= 0) { Play(animation); return; }
      if (!s.enabled) { s.enabled = true; s.weight = 0; }
      fadeTo = s; fade = fadeLength;
    }
    // Samples the enabled states at their times and weights, without advancing them.
    public void Sample() => Blend(transform, paths, states.Where(s => s.enabled && s.weight > 0 && s.clip).Select(s => (s.clip, Wrapped(s), s.weight)).ToArray());
    static float Wrapped(AnimationState s) {
      float len = s.clip.length;
      if (len <= 0) return 0;
      return s.clip.wrapMode == WrapMode.Loop ? s.time - (float)Math.Floor(s.time / len) * len : Mathf.Clamp(s.time, 0, len);
    }
    // The stand-in's own per-frame step (PlayerLoop calls it between Update and LateUpdate).
    internal static void StepAll(float dt) {
      all.RemoveAll(a => a.destroyed);
      foreach (var a in all.ToArray()) if (!a.destroyed && a.isActiveAndEnabled) a.Step(dt);
    }
    void Step(float dt) {
      if (fadeTo != null) {
        float d = dt / fade;
        foreach (var s in states) if (s.enabled) s.weight = s == fadeTo ? Mathf.Min(1, s.weight + d) : Mathf.Max(0, s.weight - d);
        foreach (var s in states) if (s != fadeTo && s.weight <= 0) s.enabled = false;
        if (fadeTo.weight >= 1 && states.All(s => s == fadeTo || !s.enabled)) fadeTo = null;
      }
      if (!states.Any(s => s.enabled)) return;
      foreach (var s in states) if (s.enabled) s.time += s.speed * dt;
      Sample();
    }
    // Writes the weighted blend of the clips' Transform curves onto the transforms under root
    // (path relative to root; "" is root itself). Components no clip animates keep their value.
    internal static void Blend(Transform root, Dictionary<string, Transform> cache, (AnimationClip clip, float time, float weight)[] parts) {
      float total = parts.Sum(p => p.weight); if (total <= 0) return;
      var acc = new Dictionary<(Transform, string), (float[] sum, float[] w)>();
      foreach (var (clip, time, weight) in parts)
        foreach (var c in clip.curves) {
          if (c.type != typeof(Transform)) continue;
          int dot = c.property.LastIndexOf('.'); if (dot < 0) continue;
          int axis = "xyzw".IndexOf(c.property[dot + 1]); if (axis < 0) continue;
          Transform t = null;
          if (cache == null || !cache.TryGetValue(c.path, out t) || !t) { t = c.path.Length == 0 ? root : root.Find(c.path); if (cache != null && t) cache[c.path] = t; }
          if (!t) continue;
          var key = (t, c.property.Substring(0, dot));
          if (!acc.TryGetValue(key, out var a)) acc[key] = a = (new float[4], new float[4]);
          a.sum[axis] += c.curve.Sample(time) * weight / total; a.w[axis] += weight / total;
        }
      foreach (var kv in acc) {
        var (t, prop) = kv.Key; var (sum, w) = kv.Value;
        float V(float cur, int i) => w[i] > 0 ? sum[i] / w[i] : cur;
        switch (prop) {
          case "localPosition": { var v = t.localPosition; t.localPosition = new Vector3(V(v.x, 0), V(v.y, 1), V(v.z, 2)); break; }
          case "localScale": { var v = t.localScale; t.localScale = new Vector3(V(v.x, 0), V(v.y, 1), V(v.z, 2)); break; }
          case "localRotation": {
            var q = t.localRotation; float x = V(q.x, 0), y = V(q.y, 1), z = V(q.z, 2), ww = V(q.w, 3);
            float m = Mathf.Sqrt(x * x + y * y + z * z + ww * ww);
            if (m > 1e-6f) t.localRotation = new Quaternion(x / m, y / m, z / m, ww / m);
            break;
          }
        }
      }
    }
  }
  public class RuntimeAnimatorController : Object {}
  public class Animator : Behaviour {
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
  }
}
