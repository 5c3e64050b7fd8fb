// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): objects, game objects,
// components, transforms, behaviours, coroutines, time and the player loop. Plain, not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine {
  public class Object {
    static int nextId;
    internal int id = ++nextId;
    internal bool destroyed;
    string objName = "";
    public virtual string name { get => objName; set => objName = value; }
    public int GetInstanceID() => id;
    static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) {
      if (ReferenceEquals(a, null)) return !Alive(b);
      if (ReferenceEquals(b, null)) return !Alive(a);
      return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
    public override int GetHashCode() => id;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    public static void Destroy(Object obj, float t = 0f) { if (Alive(obj)) PlayerLoop.QueueDestroy(obj, Time.now + t); }
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (Alive(obj)) obj.Kill(); }
    internal virtual void Kill() { destroyed = true; }
    public static void DontDestroyOnLoad(Object target) { var go = target as GameObject ?? (target as Component)?.gameObject; if (go) go.transform.root.gameObject.persistent = true; }

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, instantiateInWorldSpace, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));
    static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? pose) {
      var srcGo = original as GameObject ?? (original as Component)?.gameObject;
      // Instantiating a non-GameObject Object here is a shallow MemberwiseClone, so arrays, lists
      // and nested class instances stay shared with the original, whereas Unity's Instantiate
      // copies such an object's serialised fields.
      if (srcGo == null) { var copy = (Object)original.MemberwiseClone(); copy.id = ++nextId; copy.name = original.name + "(Clone)"; return copy; }
      var map = new Dictionary<Object, Object>();
      var root = GameObject.CopyTree(srcGo, map);
      root.name = srcGo.name + "(Clone)";
      Transform rt = root.transform, st = srcGo.transform;
      if (pose.HasValue) { rt.SetParent(parent, false); rt.position = pose.Value.p; rt.rotation = pose.Value.r; }
      else if (parent != null && worldStays) { rt.SetParent(parent, false); rt.position = st.position; rt.rotation = st.rotation; }
      else rt.SetParent(parent, false);
      foreach (var kv in map) if (kv.Key is Component c && !(c is Transform)) CopyFields(c, (Component)kv.Value, map);
      root.Activate();
      return original is GameObject ? root : map[original];
    }
    // Copies every field (as Unity serialises: values, strings, arrays and lists, [Serializable] classes,
    // Object references re-pointed into the copy); delegates and other classes keep their constructor value.
    static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
    /// <summary>
    /// Private fields are collected too, with no check for [SerializeField] or [NonSerialized], so
    /// a clone here keeps private runtime values that Unity's Instantiate would reset to their
    /// initialisers.
    /// </summary>
    static FieldInfo[] Fields(Type t) {
      if (fieldCache.TryGetValue(t, out var f)) return f;
      var list = new List<FieldInfo>();
      for (var k = t; k != null && k != typeof(Component) && k != typeof(Object) && k != typeof(object); k = k.BaseType)
        if (k != typeof(Behaviour) && k != typeof(MonoBehaviour)) list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
      return fieldCache[t] = list.ToArray();
    }
    static void CopyFields(Component from, Component to, Dictionary<Object, Object> map) {
      if (from is Behaviour b) ((Behaviour)to).enabledSelf = b.enabledSelf;
      foreach (var f in Fields(from.GetType())) { var v = f.GetValue(from); if (Copyable(f.FieldType, v)) f.SetValue(to, CopyValue(v, map)); }
    }
    static bool Copyable(Type t, object v) {
      if (v == null) return !typeof(Delegate).IsAssignableFrom(t);
      var vt = v.GetType();
      return vt.IsValueType || v is string || v is Object || v is MemberInfo || vt.IsArray || (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
        || vt.IsSerializable && !(v is Delegate) && vt.Assembly != typeof(object).Assembly && !(vt.Namespace ?? "").StartsWith("System");
    }
    static object CopyValue(object v, Dictionary<Object, Object> map, int depth = 0) {
      if (v == null || v is string || v is MemberInfo) return v;
      if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
      var t = v.GetType();
      if (t.IsPrimitive || t.IsEnum) return v;
      if (v is Array a) { var c = Array.CreateInstance(t.GetElementType(), a.Length); for (int i = 0; i < a.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i); return c; }
      if (v is IList l && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) { var c = (IList)Activator.CreateInstance(t); foreach (var e in l) c.Add(CopyValue(e, map, depth + 1)); return c; }
      if (t.IsValueType && !HasObjects(t)) return v;
      if (depth > 10) return t.IsValueType ? v : null;
      var copy = t.IsValueType ? v : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(t, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
      for (var k = t; k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType)
        foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) { var fv = f.GetValue(v); if (Copyable(f.FieldType, fv)) f.SetValue(copy, CopyValue(fv, map, depth + 1)); }
      return copy;
    }
    static readonly Dictionary<Type, bool> objCache = new Dictionary<Type, bool>();
    static bool HasObjects(Type t) {
      if (objCache.TryGetValue(t, out var r)) return r;
      objCache[t] = false;
      r = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (f.FieldType.IsValueType ? HasObjects(f.FieldType) : f.FieldType != typeof(string)));
      return objCache[t] = r;
    }

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object {
      var list = new List<T>();
      foreach (var go in GameObject.all.ToArray()) if (go.activeInHierarchy) foreach (var c in go.comps) if (c is T t && !c.destroyed) list.Add(t);
      return list.ToArray();
    }
  }

  public sealed class GameObject : Object {
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal readonly List<Component> comps = new List<Component>();
    internal Transform tr;
    internal bool self = true, persistent;
    public int layer;
    public string tag = "Untagged";
    public GameObject(string name) : this(name, new Type[0]) {}
    public GameObject(string name, params Type[] components) {
      this.name = name;
      tr = typeof(RectTransform).IsAssignableFrom(components.FirstOrDefault(x => typeof(Transform).IsAssignableFrom(x)) ?? typeof(Transform)) ? new RectTransform() : new Transform();
      tr.go = this; comps.Add(tr); all.Add(this);
      foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }
    GameObject(string name, Transform proto) { this.name = name; tr = (Transform)Activator.CreateInstance(proto.GetType()); tr.go = this; comps.Add(tr); all.Add(this); }
    public Transform transform => tr;
    public GameObject gameObject => this;
    public SceneManagement.Scene scene => new SceneManagement.Scene { name = persistent ? "DontDestroyOnLoad" : SceneManagement.SceneManager.active, isLoaded = !PlayerLoop.resetting && (persistent || !SceneManagement.SceneManager.unloading) };
    public bool activeSelf => self;
    public bool activeInHierarchy => self && !destroyed && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) {
      if (value == self || destroyed) return;
      bool was = activeInHierarchy; self = value;
      if (was && !activeInHierarchy) Deactivate(); else if (!was && activeInHierarchy) Activate();
    }
    // Awake and OnEnable for each behaviour newly active in this subtree; OnDisable the other way.
    internal void Activate() {
      if (!activeInHierarchy) return;
      foreach (var c in comps.ToArray()) if (c is MonoBehaviour mb && !mb.destroyed) mb.Wake();
      foreach (var ch in tr.children.ToArray()) if (ch.gameObject.self) ch.gameObject.Activate();
    }
    internal void Deactivate() {
      foreach (var c in comps.ToArray()) if (c is MonoBehaviour mb && mb.awoken) { PlayerLoop.StopCoroutines(mb); if (mb.enabledSelf) PlayerLoop.Call(mb, "OnDisable"); }
      foreach (var ch in tr.children.ToArray()) if (ch.gameObject.self) ch.gameObject.Deactivate();
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type) {
      if (typeof(Transform).IsAssignableFrom(type)) return null;
      var c = (Component)Activator.CreateInstance(type, true);
      c.go = this; comps.Add(c); c.Added();
      if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
      return c;
    }
    public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c.destroyed) return t; return default; }
    public T[] GetComponents<T>() => comps.Where(c => !c.destroyed).OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Collect(l, includeInactive); return l.ToArray(); }
    void Collect<T>(List<T> l, bool inactive) {
      if (!inactive && !activeInHierarchy) return;
      foreach (var c in comps) if (c is T t && !c.destroyed) l.Add(t);
      foreach (var ch in tr.children) ch.gameObject.Collect(l, inactive);
    }
    public T GetComponentInParent<T>() { for (var t = tr; t != null; t = t.parent) if (t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
    /// <summary>
    /// Only whole names are compared here, whereas Unity's GameObject.Find treats a name containing
    /// '/' as a path down the hierarchy.
    /// </summary>
    public static GameObject Find(string name) { foreach (var go in all) if (!go.destroyed && go.activeInHierarchy && go.name == name) return go; return null; }
    public static GameObject CreatePrimitive(PrimitiveType type) {
      var go = new GameObject(type.ToString());
      // Plane and Quad get a flattened BoxCollider in this stub, unlike Unity, where both
      // primitives come with a MeshCollider.
      go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type); go.AddComponent<MeshRenderer>().sharedMaterial = Material.DefaultPrimitive;
      switch (type) {
        case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
        case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
        case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
        case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f); break;
        case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f); break;
      }
      return go;
    }
    internal static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map) {
      var go = new GameObject(src.name, src.tr) { layer = src.layer, tag = src.tag, self = src.self };
      go.tr.CopyFrom(src.tr); map[src] = go; map[src.tr] = go.tr;
      foreach (var c in src.comps) if (!(c is Transform) && !c.destroyed) { var n = (Component)Activator.CreateInstance(c.GetType(), true); n.go = go; go.comps.Add(n); map[c] = n; }
      foreach (var ch in src.tr.children) { var k = CopyTree(ch.gameObject, map); k.tr.parent_ = go.tr; go.tr.children.Add(k.tr); }
      return go;
    }
    bool dying;
    internal override void Kill() {
      if (destroyed || dying) return;
      if (activeInHierarchy) Deactivate();
      // As in Unity, the whole hierarchy is still there while its OnDestroy callbacks run.
      CallOnDestroy(); KillTree();
      tr.parent?.children.Remove(tr);
    }
    void CallOnDestroy() {
      dying = true;
      foreach (var ch in tr.children.ToArray()) ch.gameObject.CallOnDestroy();
      foreach (var c in comps.ToArray()) if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) { PlayerLoop.StopCoroutines(mb); PlayerLoop.Call(mb, "OnDestroy"); }
    }
    void KillTree() {
      foreach (var ch in tr.children.ToArray()) ch.gameObject.KillTree();
      foreach (var c in comps) c.destroyed = true;
      destroyed = true; all.Remove(this);
    }
  }

  public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) {} }

  public class Component : Object {
    internal GameObject go;
    public GameObject gameObject => go;
    // As in the engine, a destroyed component's transform can't be read.
    public Transform transform => destroyed ? throw new MissingReferenceException("The " + GetType().Name + " has been destroyed.") : go.tr;
    public override string name { get => go.name; set => go.name = value; }
    internal virtual void Added() {}
    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    internal override void Kill() {
      // Destroying a Transform is silently ignored here, whereas Unity logs an error that
      // destroying the transform component is not permitted.
      if (destroyed || this is Transform) return;
      if (this is MonoBehaviour mb && mb.awoken) {
        if (mb.enabledSelf && go.activeInHierarchy) PlayerLoop.Call(mb, "OnDisable");
        PlayerLoop.StopCoroutines(mb); PlayerLoop.Call(mb, "OnDestroy");
      }
      destroyed = true; go.comps.Remove(this);
    }
  }

  public class Transform : Component, IEnumerable {
    internal Transform parent_;
    internal readonly List<Transform> children = new List<Transform>();
    Vector3 lp, ls = Vector3.one; Quaternion lr = Quaternion.identity;
    // World values are cached; a change marks this transform and everything below it dirty.
    bool dirty = true, invValid; Matrix4x4 l2w, w2l; Quaternion wr; Vector3 wsc;
    void Dirty() { if (dirty) return; dirty = true; invValid = false; foreach (var c in children) c.Dirty(); }
    void Clean() {
      if (!dirty) return;
      var m = Matrix4x4.TRS(lp, lr, ls);
      if (parent_ == null) { l2w = m; wr = lr; wsc = ls; }
      else { parent_.Clean(); l2w = parent_.l2w * m; wr = parent_.wr * lr; var p = parent_.wsc; wsc = new Vector3(p.x * ls.x, p.y * ls.y, p.z * ls.z); }
      dirty = invValid = false;
    }
    internal virtual void CopyFrom(Transform t) { lp = t.lp; lr = t.lr; ls = t.ls; Dirty(); }
    public Vector3 localPosition { get => lp; set { lp = value; Dirty(); } }
    public Quaternion localRotation { get => lr; set { lr = value.normalized; Dirty(); } }
    public Vector3 localScale { get => ls; set { ls = value; Dirty(); } }
    public Transform parent { get => parent_; set => SetParent(value); }
    public Transform root { get { var t = this; while (t.parent_ != null) t = t.parent_; return t; } }
    public int childCount => children.Count;
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    public Vector3 position { get { Clean(); return new Vector3(l2w.m03, l2w.m13, l2w.m23); } set => localPosition = parent_ == null ? value : parent_.worldToLocalMatrix.MultiplyPoint3x4(value); }
    public Quaternion rotation { get { Clean(); return wr; } set => localRotation = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value; }
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 lossyScale { get { Clean(); return wsc; } }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Matrix4x4 localToWorldMatrix { get { Clean(); return l2w; } }
    public Matrix4x4 worldToLocalMatrix { get { Clean(); if (!invValid) { w2l = l2w.inverse; invValid = true; } return w2l; } }
    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }
    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) { var q = Quaternion.Euler(eulers); if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays) {
      if (p == parent_ || (p != null && p.IsChildOf(this))) return;
      bool was = go.activeInHierarchy;
      Vector3 wp = position, sc = lossyScale; Quaternion wrot = rotation;
      parent_?.children.Remove(this);
      parent_ = p; p?.children.Add(this); dirty = false; Dirty();
      if (worldPositionStays) {
        position = wp; rotation = wrot;
        if (p != null) { var ps = p.lossyScale; localScale = new Vector3(ps.x != 0 ? sc.x / ps.x : 0, ps.y != 0 ? sc.y / ps.y : 0, ps.z != 0 ? sc.z / ps.z : 0); } else localScale = sc;
      }
      bool now = go.activeInHierarchy;
      if (was && !now) go.Deactivate(); else if (!was && now) go.Activate();
    }
    public bool IsChildOf(Transform t) { for (var x = this; x != null; x = x.parent_) if (x == t) return true; return false; }
    public Transform Find(string n) {
      var t = this;
      foreach (var part in n.Split('/')) { if (part.Length == 0) continue; t = t.children.FirstOrDefault(c => c.go.name == part); if (t == null) return null; }
      return t;
    }
  }

  public sealed class RectTransform : Transform {
    public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), anchoredPosition, sizeDelta = new Vector2(100f, 100f), pivot = new Vector2(.5f, .5f);
    internal override void CopyFrom(Transform t) { base.CopyFrom(t); if (t is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; pivot = r.pivot; } }
    public Vector2 offsetMin {
      get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
      set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
    }
    public Vector2 offsetMax {
      get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
      set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
    }
  }

  public class Behaviour : Component {
    internal bool enabledSelf = true;
    public bool enabled {
      get => enabledSelf;
      set {
        if (value == enabledSelf) return;
        enabledSelf = value;
        if (this is MonoBehaviour mb && mb.awoken && go.activeInHierarchy) PlayerLoop.Call(mb, value ? "OnEnable" : "OnDisable");
      }
    }
    public bool isActiveAndEnabled => enabledSelf && go.activeInHierarchy;
  }

  public class MonoBehaviour : Behaviour {
    internal bool awoken, started; internal int order;
    internal void Wake() {
      if (!awoken) { awoken = true; PlayerLoop.Register(this); PlayerLoop.Call(this, "Awake"); }
      if (enabledSelf && go.activeInHierarchy && !destroyed) PlayerLoop.Call(this, "OnEnable");
    }
    public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
  }

  public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) {
      var o = (ScriptableObject)Activator.CreateInstance(type, true);
      foreach (var m in new[] { "Awake", "OnEnable" }) PlayerLoop.Find(type, m, typeof(ScriptableObject))?.Invoke(o, null);
      return o;
    }
  }

  public static class Time {
    internal static double now;
    internal static float Step => 1f / 60f;
    public static float time => (float)now;
    public static float fixedTime => (float)now;
    public static float deltaTime => Step;
    /// <summary>
    /// Fixed and frame steps are the same 1/60 s here, unlike Unity, whose default fixed timestep
    /// is 0.02 s and which can run FixedUpdate zero or several times in one frame.
    /// </summary>
    public static float fixedDeltaTime => Step;
    public static float unscaledDeltaTime => Step;
    public static float smoothDeltaTime => Step;
    /// <summary>
    /// Real time follows the simulated frame clock here rather than the wall clock Unity uses.
    /// </summary>
    public static float realtimeSinceStartup => (float)now;
    public static int frameCount { get; internal set; }
  }

  public static class Application {
    /// <summary>
    /// Quit only raises a flag for whatever drives the loop; Unity's Application.Quit ends the
    /// player.
    /// </summary>
    public static void Quit() { PlayerLoop.QuitRequested = true; }
    /// <summary>
    /// Focus is always reported and the target frame rate is stored but ignored here, since frames
    /// advance only when Frame or Run is called.
    /// </summary>
    public static bool isFocused => true;
    public static int targetFrameRate { get; set; } = -1;
  }
  /// <summary>
  /// Both classes have no members in this stub, unlike Unity, so calls such as Debug.Log or
  /// Resources.Load are not available.
  /// </summary>
  public static class Debug {} public static class Resources {}

  public class YieldInstruction {}
  public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
  public sealed class WaitForFixedUpdate : YieldInstruction {}
  public sealed class WaitForEndOfFrame : YieldInstruction {}
  public sealed class Coroutine : YieldInstruction {
    internal MonoBehaviour owner; internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    internal bool done; internal int kind, frame; internal double until; internal Coroutine waitOn;
  }
  [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { this.order = order; } public int order { get; } }
  public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
  public enum Space { World, Self }

  // The stand-in's own API (not Unity's): steps the engine the way Unity's player loop does.
  // Frame(): time advances by 1/60 (deltaTime == fixedDeltaTime, one FixedUpdate per frame); Start for
  // behaviours not yet started; FixedUpdate; rigidbody step; WaitForFixedUpdate coroutines; Start again
  // for behaviours added meanwhile; Update; coroutines (null, WaitForSeconds, nested, Coroutine); Animation step;
  // Start for behaviours added in Update (as in Unity, they get Start and LateUpdate that frame); LateUpdate;
  // OnWillRenderObject/OnRenderObject; WaitForEndOfFrame coroutines; then due Destroy calls.
  public static class PlayerLoop {
    public static bool QuitRequested;
    public static readonly List<Exception> Errors = new List<Exception>();
    public static void Run(float seconds) { var end = Time.now + seconds - 1e-6; while (Time.now < end) Frame(); }
    public static void Frame() { stepping = true; try { Tick(); } finally { stepping = false; } }
    static void Tick() {
      Time.frameCount++; Time.now = Time.frameCount * (double)Time.Step;
      StartPending();
      Each("FixedUpdate");
      Physics.Step(Time.Step);
      fixedFrame = Time.frameCount; Resume(c => c.kind == 1 && c.frame <= Time.frameCount);
      StartPending();
      Each("Update");
      Resume(c => c.kind == 0 && c.frame <= Time.frameCount || c.kind == 3 && c.frame <= Time.frameCount && Time.now >= c.until - 1e-5 || c.kind == 4 && c.waitOn.done);
      Animation.StepAll(Time.Step);
      StartPending();
      Each("LateUpdate");
      foreach (var mb in Live()) if (mb.GetComponent<Renderer>() is Renderer r && r.enabled) Call(mb, "OnWillRenderObject");
      Each("OnRenderObject");
      endFrame = Time.frameCount; Resume(c => c.kind == 2 && c.frame <= Time.frameCount);
      var due = pending.Where(p => p.Value <= Time.now + 1e-6).Select(p => p.Key).ToList();
      foreach (var o in due) { pending.Remove(o); if (o) o.Kill(); }
    }
    internal static bool resetting;
    public static void Reset() {
      resetting = true;
      foreach (var go in GameObject.all.ToArray()) if (go.transform.parent == null && go) go.Kill();
      foreach (var go in GameObject.all.ToArray()) go.Kill();
      behaviours.Clear(); sorted = true; coroutines.Clear(); pending.Clear(); Errors.Clear(); Physics.ignored.Clear();
      SceneManagement.SceneManager.active = ""; Time.now = 0; Time.frameCount = 0; fixedFrame = endFrame = 0; QuitRequested = false; resetting = false;
    }

    static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    static readonly List<Coroutine> coroutines = new List<Coroutine>();
    static readonly Dictionary<Object, double> pending = new Dictionary<Object, double>();
    static int fixedFrame, endFrame;
    static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
    static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
    internal static void QueueDestroy(Object o, double at) { if (!pending.TryGetValue(o, out var t) || at < t) pending[o] = at; }
    internal static void Register(MonoBehaviour mb) { mb.order = Order(mb.GetType()); behaviours.Add(mb); sorted = false; }
    static int Order(Type t) { if (!orders.TryGetValue(t, out var o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0; return o; }
    static bool sorted;
    static List<MonoBehaviour> Live() {
      if (!sorted) { behaviours.RemoveAll(b => b.destroyed); behaviours.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.id.CompareTo(b.id)); sorted = true; }
      var live = new List<MonoBehaviour>(behaviours.Count);
      foreach (var b in behaviours) if (!b.destroyed && b.enabledSelf && b.go.activeInHierarchy) live.Add(b);
      return live;
    }
    static void StartPending() {
      foreach (var mb in Live()) if (!mb.started && mb.enabledSelf && mb.go.activeInHierarchy && !mb.destroyed) {
        mb.started = true;
        var m = Find(mb.GetType(), "Start", typeof(MonoBehaviour));
        if (m == null) continue;
        try { if (m.Invoke(mb, null) is IEnumerator e) StartCoroutine(mb, e); } catch (Exception ex) { Report(mb, "Start", ex); }
      }
    }
    static void Each(string name) { foreach (var mb in Live()) if (mb.started && mb.enabledSelf && mb.go.activeInHierarchy && !mb.destroyed) Call(mb, name); }
    internal static MethodInfo Find(Type t, string name, Type stop) {
      if (methods.TryGetValue((t, name), out var m)) return m;
      for (var k = t; k != null && k != stop && m == null; k = k.BaseType)
        m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethod);
      return methods[(t, name)] = m;
    }
    internal static void Call(MonoBehaviour mb, string name) {
      var m = Find(mb.GetType(), name, typeof(MonoBehaviour));
      if (m == null) return;
      try { m.Invoke(mb, null); } catch (Exception ex) { Report(mb, name, ex); }
    }
    static void Report(Object o, string where, Exception ex) {
      if (ex is TargetInvocationException t && t.InnerException != null) ex = t.InnerException;
      Errors.Add(ex); Console.Error.WriteLine("[" + o.GetType().Name + "." + where + "] " + ex);
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
      var c = new Coroutine { owner = owner };
      // An inactive owner gives a finished coroutine silently here, whereas Unity logs an error
      // that the coroutine couldn't be started because the game object is inactive.
      if (routine == null || !owner || !owner.go.activeInHierarchy) { c.done = true; return c; }
      c.stack.Push(routine); coroutines.Add(c); Step(c);
      return c;
    }
    internal static void StopCoroutines(MonoBehaviour mb) { foreach (var c in coroutines) if (c.owner == (object)mb) c.done = true; }
    static void Resume(Func<Coroutine, bool> ready) {
      for (int pass = 0; pass < 100; pass++) {
        var now = coroutines.Where(c => !c.done && ready(c)).ToList();
        if (now.Count == 0) break;
        foreach (var c in now) if (!c.done && ready(c)) Step(c);
        coroutines.RemoveAll(c => c.done);
      }
    }
    // Runs a coroutine to its next yield and records what it waits for.
    static void Step(Coroutine c) {
      if (!c.owner || !c.owner.go.activeInHierarchy) { c.done = true; return; }
      while (c.stack.Count > 0) {
        var top = c.stack.Peek();
        bool more;
        try { more = top.MoveNext(); } catch (Exception ex) { Report(c.owner, "coroutine", ex); c.done = true; return; }
        if (!more) { c.stack.Pop(); continue; }
        int f = Time.frameCount;
        switch (top.Current) {
          case null: c.kind = 0; c.frame = f + 1; return;
          case WaitForSeconds w: c.kind = 3; c.frame = f + 1; c.until = Time.now + w.seconds; return;
          case WaitForFixedUpdate _: c.kind = 1; c.frame = stepping && fixedFrame < f ? f : f + 1; return;
          case WaitForEndOfFrame _: c.kind = 2; c.frame = stepping && endFrame < f ? f : f + 1; return;
          case Coroutine w: if (w.done) continue; c.kind = 4; c.waitOn = w; return;
          case IEnumerator e: c.stack.Push(e); continue;
          default: c.kind = 0; c.frame = f + 1; return;
        }
      }
      c.done = true;
    }
    static bool stepping;
  }
}
namespace UnityEngine.SceneManagement {
  public struct Scene { public string name; public bool isLoaded; }
  public static class SceneManager {
    internal static string active = "";
    public static Scene GetActiveScene() => new Scene { name = active, isLoaded = true };
    // Loads at once: every root object not kept by DontDestroyOnLoad is destroyed (OnDisable, OnDestroy).
    // While the old scene unloads, its objects' scene reports isLoaded false, as in Unity.
    internal static bool unloading;
    /// <summary>
    /// Any scene name is accepted here, whereas Unity reports an error for a scene that isn't in
    /// the build settings.
    /// </summary>
    public static void LoadScene(string sceneName) {
      unloading = true;
      try { foreach (var go in GameObject.all.ToArray()) if (go && go.transform.parent == null && !go.persistent) go.Kill(); }
      finally { unloading = false; }
      active = sceneName;
    }
  }
} namespace UnityEngine.Events { static class NamespaceOnly {} }
