// Stand-in for Unity's animation types (legacy Animation, clips and states, Animator, curves and
// gradients). They keep their values and play nothing: sampling leaves the bones as they are. A
// clip's length is the end of the curves stored on it, as in Unity.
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
    public float length => curves.Count == 0 ? 0 : curves.Max(c => c.curve.keys.Length == 0 ? 0 : c.curve.keys.Max(k => k.time));
    public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName); if (curve != null) curves.Add((relativePath, type, propertyName, curve)); }
    public void EnsureQuaternionContinuity() {}
    public void SampleAnimation(GameObject go, float time) {}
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
    public AnimationCullingType cullingType { get; set; }
    public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
    public void AddClip(AnimationClip clip, string newName) { states.RemoveAll(s => s.name == newName); states.Add(new AnimationState { clip = clip, name = newName }); }
    public AnimationClip GetClip(string name) => this[name]?.clip;
    // Play and CrossFade make the named state the one playing; nothing is sampled.
    public bool Play(string animation) {
      var s = this[animation]; if (s == null) return false;
      foreach (var o in states) { o.enabled = o == s; o.weight = o == s ? 1 : 0; }
      return true;
    }
    public void CrossFade(string animation, float fadeLength) => Play(animation);
    public void Sample() {}
  }
  public class RuntimeAnimatorController : Object {}
  public class Animator : Behaviour {
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
  }
}
