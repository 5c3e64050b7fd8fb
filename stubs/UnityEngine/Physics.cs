// Stand-in for Unity's physics (PhysicsModule) as plain geometry: box/sphere/capsule colliders on
// layers, ray, line, sphere casts and overlaps; rigidbodies and joints keep their values, and a
// non-kinematic rigidbody falls, moves by its velocity and stops on colliders in the fixed step.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine {
  public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
  public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
  public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

  public struct RaycastHit {
    internal Collider c;
    public Vector3 point, normal;
    public float distance;
    public Collider collider => c;
    public Transform transform => c != null ? c.transform : null;
  }

  public static class Physics {
    public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
    public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    internal static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
    public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { var k = a.id < b.id ? (a.id, b.id) : (b.id, a.id); if (ignore) ignored.Add(k); else ignored.Remove(k); }
    internal static bool Ignored(Collider a, Collider b) => ignored.Contains(a.id < b.id ? (a.id, b.id) : (b.id, a.id));
    /// <summary>
    /// Empty here because queries read each collider's transform when they run, so there is nothing
    /// to push; in Unity this call sends transform changes to the physics engine before the next
    /// query.
    /// </summary>
    public static void SyncTransforms() {}

    static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q) {
      // UseGlobal is taken as Collide here, so triggers are hit by default; Unity instead follows
      // Physics.queriesHitTriggers, which defaults to hitting them but can be switched off.
      bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal;
      Collider.all.RemoveAll(c => c.destroyed);
      var list = new List<Collider>();
      foreach (var c in Collider.all) if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger) && c.gameObject.activeInHierarchy) list.Add(c);
      return list;
    }
    // Every collider the sphere of the given radius (0 for a ray) meets moving from origin along direction.
    static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool overlaps) {
      var hits = new List<RaycastHit>();
      if (direction.sqrMagnitude < 1e-12f) return hits;
      var d = direction.normalized;
      float reach = Math.Min(maxDistance, 1e7f);
      foreach (var c in Candidates(layerMask, q)) {
        c.Bound(out var bc, out var br);
        var along = origin + d * Mathf.Clamp(Vector3.Dot(bc - origin, d), 0f, reach);
        if ((along - bc).sqrMagnitude > (br + radius) * (br + radius)) continue;
        if (c.Overlaps(origin, radius)) { if (overlaps) hits.Add(new RaycastHit { c = c, point = Vector3.zero, normal = -d, distance = 0f }); continue; }
        if (c.Sweep(origin, d, radius, out var t, out var n) && t <= maxDistance) {
          var center = origin + d * t;
          hits.Add(new RaycastHit { c = c, distance = t, normal = n, point = center - n * radius });
        }
      }
      // Hits come back nearest first here; Unity gives no order for the hits of a cast-all query.
      hits.Sort((a, b) => a.distance.CompareTo(b.distance));
      return hits;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
      var h = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
      hitInfo = h.FirstOrDefault(); return h.Count > 0;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
      var h = Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
      hitInfo = h.FirstOrDefault(); return h.Count > 0;
    }
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Candidates(layerMask, queryTriggerInteraction).Where(c => c.Overlaps(position, radius)).ToArray();
    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Candidates(layerMask, queryTriggerInteraction).Any(c => c.Overlaps(position, radius));

    // The fixed step for non-kinematic rigidbodies (those not carried by a moving ancestor or held by a
    // joint): gravity, drag, velocity, and a stop against solid colliders outside the body's own hierarchy.
    internal static void Step(float dt) {
      Rigidbody.all.RemoveAll(r => r.destroyed);
      foreach (var rb in Rigidbody.all.ToArray()) {
        // A body with a Joint is left where it is in this stub, whereas Unity simulates it under
        // the joint's limits; nor does this step use angularVelocity, mass or the solver settings.
        if (rb.destroyed || rb.isKinematic || !rb.gameObject.activeInHierarchy || rb.GetComponent<Joint>() != null) continue;
        bool carried = false;
        for (var p = rb.transform.parent; p != null && !carried; p = p.parent) { var o = p.GetComponent<Rigidbody>(); carried = o != null && !o.isKinematic; }
        if (carried) continue;
        if (rb.useGravity) rb.velocity += gravity * dt;
        if (rb.drag > 0f) rb.velocity *= 1f / (1f + rb.drag * dt);
        var move = rb.velocity * dt; float len = move.magnitude;
        if (len < 1e-7f) continue;
        var own = rb.GetComponentsInChildren<Collider>(true);
        var from = rb.transform.position;
        var hit = Cast(from, 0f, move, len, AllLayers, QueryTriggerInteraction.Ignore, false)
          .FirstOrDefault(h => !h.c.transform.IsChildOf(rb.transform) && !own.Any(c => Ignored(c, h.c)));
        if (hit.c != null) {
          rb.transform.position = hit.point + hit.normal * .001f;
          // On contact only the velocity into the surface is removed, so the body neither bounces
          // nor loses speed along it; Unity also applies the colliders' physic material friction
          // and bounciness.
          rb.velocity -= hit.normal * Math.Min(0f, Vector3.Dot(rb.velocity, hit.normal));
        } else rb.transform.position = from + move;
      }
    }
  }

  public abstract class Collider : Component {
    internal static readonly List<Collider> all = new List<Collider>();
    protected Collider() { all.Add(this); }
    public bool enabled = true, isTrigger;
    // Closest point on (or in) the collider to p; p itself when inside.
    public abstract Vector3 ClosestPoint(Vector3 position);
    internal bool Overlaps(Vector3 p, float r) { Bound(out var c, out var br); return (c - p).sqrMagnitude <= (br + r) * (br + r) && (ClosestPoint(p) - p).sqrMagnitude <= r * r; }
    // A sphere around the whole collider, for a quick rejection.
    internal abstract void Bound(out Vector3 c, out float r);
    // First contact of a sphere of radius r moving from o along unit d: distance t and the surface normal.
    internal abstract bool Sweep(Vector3 o, Vector3 d, float r, out float t, out Vector3 n);

    internal static bool SweepSphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t) {
      var oc = o - c; float b = Vector3.Dot(oc, d), k = oc.sqrMagnitude - r * r, h = b * b - k;
      t = 0f; if (h < 0f) return false;
      t = -b - (float)Math.Sqrt(h); return t >= 0f;
    }
    internal static bool SweepCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t) {
      t = float.MaxValue; bool any = false;
      if (SweepSphere(o, d, a, r, out var ta)) { t = ta; any = true; }
      if (SweepSphere(o, d, b, r, out var tb) && tb < t) { t = tb; any = true; }
      Vector3 ba = b - a, oa = o - a; float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
      float A = baba - bard * bard, B = baba * Vector3.Dot(d, oa) - baoa * bard, C = baba * oa.sqrMagnitude - baoa * baoa - r * r * baba, h = B * B - A * C;
      if (baba > 1e-12f && A > 1e-9f && h >= 0f) {
        float tc = (-B - (float)Math.Sqrt(h)) / A, y = baoa + tc * bard;
        if (tc >= 0f && y > 0f && y < baba && tc < t) { t = tc; any = true; }
      }
      return any;
    }
    internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b) { var ab = b - a; float l = ab.sqrMagnitude; return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l); }
    internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
  }

  public class BoxCollider : Collider {
    public Vector3 center, size = Vector3.one;
    Vector3 Half { get { var s = transform.lossyScale; return new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * .5f; } }
    Vector3 Centre => transform.TransformPoint(center);
    internal override void Bound(out Vector3 c, out float r) { c = Centre; r = Half.magnitude; }
    public override Vector3 ClosestPoint(Vector3 p) {
      var q = transform.rotation; var e = Half; var l = Quaternion.Inverse(q) * (p - Centre);
      return Centre + q * new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z));
    }
    internal override bool Sweep(Vector3 o, Vector3 d, float r, out float t, out Vector3 n) {
      var q = transform.rotation; var iq = Quaternion.Inverse(q); var e = Half; var c = Centre;
      Vector3 lo = iq * (o - c), ld = iq * d;
      // The swept shape is the box grown by r: three slabs each grown along one axis, and capsules on the 12 edges.
      t = float.MaxValue; n = Vector3.zero; bool any = false;
      for (int ax = 0; ax < 3; ax++) {
        var g = e; if (r > 0f) g[ax] += r; else if (ax > 0) break;
        if (Slab(lo, ld, g, out var ts, out var ns) && ts < t) { t = ts; n = ns; any = true; }
      }
      if (r > 0f) for (int ax = 0; ax < 3; ax++) for (int s = 0; s < 4; s++) {
        Vector3 a = new Vector3((s & 1) == 0 ? -e.x : e.x, (s & 2) == 0 ? -e.y : e.y, 0f), b;
        if (ax == 0) { a = new Vector3(-e.x, (s & 1) == 0 ? -e.y : e.y, (s & 2) == 0 ? -e.z : e.z); b = new Vector3(e.x, a.y, a.z); }
        else if (ax == 1) { a = new Vector3((s & 1) == 0 ? -e.x : e.x, -e.y, (s & 2) == 0 ? -e.z : e.z); b = new Vector3(a.x, e.y, a.z); }
        else { a = new Vector3((s & 1) == 0 ? -e.x : e.x, (s & 2) == 0 ? -e.y : e.y, -e.z); b = new Vector3(a.x, a.y, e.z); }
        if (SweepCapsule(lo, ld, a, b, r, out var tc) && tc < t) { t = tc; var hc = lo + ld * tc; n = (hc - OnSegment(hc, a, b)).normalized; any = true; }
      }
      if (any) { if (r > 0f) { var hc = lo + ld * t; var cl = new Vector3(Mathf.Clamp(hc.x, -e.x, e.x), Mathf.Clamp(hc.y, -e.y, e.y), Mathf.Clamp(hc.z, -e.z, e.z)); if ((hc - cl).sqrMagnitude > 1e-10f) n = (hc - cl).normalized; } n = q * n; }
      return any;
    }
    static bool Slab(Vector3 o, Vector3 d, Vector3 e, out float t, out Vector3 n) {
      float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; n = Vector3.zero; t = 0f; int axis = -1; float sign = 0f;
      for (int i = 0; i < 3; i++) {
        if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < -e[i] || o[i] > e[i]) return false; continue; }
        float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i], s = -1f;
        if (t1 > t2) { var x = t1; t1 = t2; t2 = x; s = 1f; }
        if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
        tmax = Math.Min(tmax, t2);
      }
      if (tmin > tmax || tmin < 0f || axis < 0) return false;
      t = tmin; n[axis] = sign; return true;
    }
  }

  public class SphereCollider : Collider {
    public Vector3 center;
    public float radius = .5f;
    Vector3 Centre => transform.TransformPoint(center);
    float R { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), MaxAbs(s.y, s.z)); } }
    internal override void Bound(out Vector3 c, out float r) { c = Centre; r = R; }
    public override Vector3 ClosestPoint(Vector3 p) { var c = Centre; var v = p - c; float r = R; return v.sqrMagnitude <= r * r ? p : c + v.normalized * r; }
    internal override bool Sweep(Vector3 o, Vector3 d, float r, out float t, out Vector3 n) {
      var c = Centre; n = Vector3.zero;
      if (!SweepSphere(o, d, c, R + r, out t)) return false;
      n = (o + d * t - c).normalized; return true;
    }
  }

  public class CapsuleCollider : Collider {
    public Vector3 center;
    public float radius = .5f, height = 2f;
    public int direction = 1;
    void Segment(out Vector3 a, out Vector3 b, out float r) {
      var s = transform.lossyScale; var c = transform.TransformPoint(center);
      float along = Math.Abs(s[direction]); r = radius * MaxAbs(s[(direction + 1) % 3], s[(direction + 2) % 3]);
      var axis = Vector3.zero; axis[direction] = 1f; axis = transform.rotation * axis;
      float h = Math.Max(0f, height * along * .5f - r);
      a = c - axis * h; b = c + axis * h;
    }
    internal override void Bound(out Vector3 c, out float r) { Segment(out var a, out var b, out r); c = (a + b) * .5f; r += (b - a).magnitude * .5f; }
    public override Vector3 ClosestPoint(Vector3 p) { Segment(out var a, out var b, out var r); var q = OnSegment(p, a, b); var v = p - q; return v.sqrMagnitude <= r * r ? p : q + v.normalized * r; }
    internal override bool Sweep(Vector3 o, Vector3 d, float r, out float t, out Vector3 n) {
      Segment(out var a, out var b, out var cr); n = Vector3.zero;
      if (!SweepCapsule(o, d, a, b, cr + r, out t)) return false;
      var hc = o + d * t; n = (hc - OnSegment(hc, a, b)).normalized; return true;
    }
  }

  public class Rigidbody : Component {
    internal static readonly List<Rigidbody> all = new List<Rigidbody>();
    internal Rigidbody() { all.Add(this); }
    public Vector3 velocity, angularVelocity;
    public float mass = 1f, drag, angularDrag = .05f, maxAngularVelocity = 7f, maxDepenetrationVelocity = 1e10f;
    public bool isKinematic, useGravity = true;
    public int solverIterations = 6, solverVelocityIterations = 1;
    public RigidbodyInterpolation interpolation;
    public CollisionDetectionMode collisionDetectionMode;
  }
  public class Joint : Component {
    public Rigidbody connectedBody;
    public Vector3 anchor, axis = Vector3.right;
    public bool autoConfigureConnectedAnchor = true, enableCollision, enablePreprocessing = true;
  }
  public class CharacterJoint : Joint {
    public Vector3 swingAxis = Vector3.up;
    public SoftJointLimit lowTwistLimit = new SoftJointLimit { limit = -20f }, highTwistLimit = new SoftJointLimit { limit = 70f }, swing1Limit = new SoftJointLimit { limit = 40f }, swing2Limit = new SoftJointLimit { limit = 40f };
    public bool enableProjection;
    public float projectionDistance = .1f, projectionAngle = 180f;
  }
  public struct SoftJointLimit { public float limit; }
}
