using UnityEngine;
using RoR2;
using System.Collections.Generic;

namespace JiraiyaMod {
    // Lays a puddle's meshes over the ground beneath it, spoke by spoke.
    public sealed class OilHug : MonoBehaviour {
        public const int Rings = 4;
        public const int Spokes = 40;   // angular columns around the footprint of the pool
        public const int Samples = 9;   // samples out along each spoke, nearest first
        public const float Above = 4f;  // how high over a spot a floor can still be spoken for
        public const float MaxDrop = 4f;// the most a top may fall over one step outwards
        public const float Steep = 1f;  // a fall steeper than this per step ends the spoke
        public const float PatchLift = 0.06f; // the disc sits this far above the ground

        float radius;
        float[,] drop;      // [spoke, sample] how far the ground has fallen there
        float[] reach;      // [spoke] how far the pool actually covers along it
        bool profiled;
        public const float NearCam = 0.35f; // how close the camera may come to the surface, in model metres, before the puddle gives way

        bool guarded;       // true while the puddle is switched off, so it can be switched back cheaply

        readonly List<MeshFilter> filters = new List<MeshFilter>();
        readonly List<Vector3[]> flat = new List<Vector3[]>();
        readonly List<Vector3> laidScale = new List<Vector3>();

        public void Init(float r) {
            radius = r;
        }

        public void Add(MeshFilter mf) {
            if (!mf || !mf.sharedMesh) return;
            filters.Add(mf);
            flat.Add(mf.sharedMesh.vertices);
            // NaN never matches a real scale, so the first LateUpdate always lays this mesh.
            laidScale.Add(new Vector3(float.NaN, 0f, 0f));
            Lay(filters.Count - 1);
        }

        /// <summary>
        /// Eight steps cover 1.05 times the radius, reaching slightly past the edge. For example,
        /// radius 2 gives a step of 0.2625.
        /// </summary>
        float Step { get { return radius * 1.05f / (Samples - 1); } }

        /// <summary>
        /// A hit within 0.3 above to Above below the spot gives drop as the distance below it,
        /// floored at 0. Failing that, the spot still holds if a surface lies within Above over it
        /// that an upward ray from just above the spot does not hit. In that case drop stays 0.
        /// </summary>
        static bool Support(Vector3 q, Vector3 n, out float drop) {
            drop = 0f;
            int m = LayerIndex.world.mask;
            if (Physics.Raycast(q + n * 0.3f, -n, out RaycastHit d, Above + 0.3f, m, QueryTriggerInteraction.Ignore)) {
                drop = Mathf.Max(0f, d.distance - 0.3f);
                return true;
            }
            return Physics.Raycast(q + n * Above, -n, Above, m, QueryTriggerInteraction.Ignore)
                && !Physics.Raycast(q + n * 0.02f, n, Above, m, QueryTriggerInteraction.Ignore);
        }

        void Profile() { // once, when the pool is first drawn: read the ground at every angle and how far out it holds
            profiled = true;
            drop = new float[Spokes, Samples];
            reach = new float[Spokes];
            Vector3 n = transform.up;
            Quaternion rot = transform.rotation;
            Vector3 ctr = transform.position - n * PatchLift;
            float step = Step;
            for (int s = 0; s < Spokes; s++) {
                float ang = s * Mathf.PI * 2f / Spokes;
                Vector3 r = rot * new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                reach[s] = step * (Samples - 1);
                for (int k = 1; k < Samples; k++) {
                    // Sample 0 stays at drop 0, so the centre is taken as ground level. With Steep
                    // 1, a fall of more than one step per step ends the spoke.
                    if (!Support(ctr + r * (step * k), n, out float d) || d - drop[s, k - 1] > step * Steep) {
                        // a hole or a cliff: narrow down the edge between the last good sample and this one
                        float e = step * (k - 1), f = step * k;
                        float g = drop[s, k - 1];
                        // Four halvings narrow the edge to one sixteenth of a step.
                        for (int i = 0; i < 4; i++) {
                            float h = (e + f) * 0.5f;
                            if (Support(ctr + r * h, n, out float dd) && dd - drop[s, k - 1] <= (h - step * (k - 1) + step * 0.25f) * Steep) { e = h; g = dd; } else f = h;
                        }
                        float m = (e - step * (k - 1)) / step;
                        // The last slope is extrapolated to a full step: last 0.1, found 0.2 at m
                        // 0.5 gives 0.3. Below m 0.05 the last drop is kept, to avoid dividing by
                        // a tiny m.
                        float p = m > 0.05f ? drop[s, k - 1] + (g - drop[s, k - 1]) / m : drop[s, k - 1];
                        reach[s] = e;
                        // The rest of the samples are filled, so interpolation past reach still
                        // reads defined values.
                        for (int j = k; j < Samples; j++) drop[s, j] = p;
                        break;
                    }
                    drop[s, k] = d;
                }
            }
        }

        void Lay(int k) {
            MeshFilter mf = filters[k];
            if (!mf || !mf.sharedMesh) return;
            Transform t = mf.transform;
            Vector3 ls = t.lossyScale;
            laidScale[k] = ls;
            // The scale is recorded before this check, so a flat mesh is retried only when its
            // scale changes.
            if (Mathf.Abs(ls.x) < 1e-4f || Mathf.Abs(ls.z) < 1e-4f) return;
            // The ground is read only once, at the pose of the first nonzero lay, and never
            // re-read.
            if (!profiled) Profile();
            // Laying always starts from the original vertices kept in flat, so repeated lays do
            // not compound.
            Vector3[] src = flat[k];
            Vector3[] dst = new Vector3[src.Length];
            Quaternion iRot = Quaternion.Inverse(transform.rotation);
            Quaternion rot = transform.rotation;
            Vector3 ctr = transform.position;
            float step = Step;
            for (int i = 0; i < src.Length; i++) {
                Vector3 q = iRot * (t.TransformPoint(src[i]) - ctr); // out along the surface, down through it
                float r = new Vector2(q.x, q.z).magnitude;
                if (r < 1e-4f) { dst[i] = src[i]; continue; }
                float a = Mathf.Repeat(Mathf.Atan2(q.z, q.x), Mathf.PI * 2f) / (Mathf.PI * 2f) * Spokes;
                int s = (int)a % Spokes, s2 = (s + 1) % Spokes;
                float u = a - (int)a;
                float rch = Mathf.Min(reach[s], reach[s2]); // a point farther out than the nearer spoke reached is pulled back to it
                float rr = Mathf.Min(r, rch);
                // The cap at Samples - 1.001 keeps k2 + 1 within the array.
                float f = Mathf.Clamp(rr / step, 0f, Samples - 1.001f);
                int k2 = (int)f;
                float g = f - k2;
                float h = Mathf.Lerp(Mathf.Lerp(drop[s, k2], drop[s, k2 + 1], g),
                                     Mathf.Lerp(drop[s2, k2], drop[s2, k2 + 1], g), u);
                Vector3 lr = new Vector3(q.x * rr / r, q.y - h, q.z * rr / r);
                dst[i] = t.InverseTransformPoint(ctr + rot * lr);
            }
            mf.sharedMesh.vertices = dst;
            mf.sharedMesh.RecalculateBounds();
        }

        void LateUpdate() {
            for (int i = 0; i < filters.Count; i++) {
                MeshFilter mf = filters[i];
                if (mf) {
                    Vector3 cur = mf.transform.lossyScale, old = laidScale[i];
                    // This re-lays only on a relative scale change of about 0.1% or more.
                    if (float.IsNaN(old.x) || (cur - old).sqrMagnitude > 1e-6f * Mathf.Max(1e-4f, old.sqrMagnitude)) Lay(i);
                }
            }
            Guard();
        }

        // The puddle's renderers are switched off while any camera is close to its surface.
        void Guard() {
            // Drop and reach exist only after profiling.
            if (!profiled) return;
            bool near = false;
            Quaternion iRot = Quaternion.Inverse(transform.rotation);
            float step = Step;
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList) {
                if (!rig || !rig.sceneCam) continue;
                Vector3 q = iRot * (rig.sceneCam.transform.position - transform.position); // out along the ground, down through it
                float r = new Vector2(q.x, q.z).magnitude;
                float a = Mathf.Repeat(Mathf.Atan2(q.z, q.x), Mathf.PI * 2f) / (Mathf.PI * 2f) * Spokes;
                int s = (int)a % Spokes, s2 = (s + 1) % Spokes;
                float u = a - (int)a;
                // Reach is interpolated here, while Lay takes the nearer spoke.
                float rch = Mathf.Lerp(reach[s], reach[s2], u);
                if (r > rch + NearCam) continue; // off to the side of the pool: the top never comes near the view from here
                float f = Mathf.Clamp(Mathf.Min(r, rch) / step, 0f, Samples - 1.001f);
                int k = (int)f;
                float g = f - k;
                float h = Mathf.Lerp(Mathf.Lerp(drop[s, k], drop[s, k + 1], g), Mathf.Lerp(drop[s2, k], drop[s2, k + 1], g), u);
                // q.y + h is the camera's height above the ground under it.
                if (q.y + h < NearCam) { near = true; break; }
            }
            // Renderers are touched only when the state flips.
            if (near == guarded) return;
            guarded = near;
            foreach (MeshFilter mf in filters) {
                if (!mf) continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr) mr.enabled = !near;
            }
        }
    }
}
