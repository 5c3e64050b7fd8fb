/*
 * Tracks a point between the lips by re-skinning two fixed vertices of a named skinned mesh each
 * time it is asked. The constructor chooses the mesh name and vertex indices from the flag and
 * records each vertex's four bone influences as bone, bind-space point and weight. Position then
 * poses those points with the bones' current transforms and blends them. The mesh must occur
 * exactly once under the given object, because Single throws otherwise.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using On.EntityStates;
using On.RoR2;
using On.RoR2.UI;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using RoR2.UI.SkinControllers;
using RoR2.Orbs;
using RoR2.HudOverlay;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod
{
    public sealed class MouthOpening
    {
        readonly Transform[][] bones = new Transform[2][];
        readonly Vector3[][] points = new Vector3[2][];
        readonly float[][] weights = new float[2][];
        public MouthOpening(Visual sage, bool pa)
        {
            var name = pa ? "2jrv00t0 2fskbody_0" : "2jrv00t0 2simbody_0";
            var r = sage.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(x => x.name == name);
            var m = r.sharedMesh; var v = m.vertices; var bws = m.boneWeights; var poses = m.bindposes;
            var ids = pa ? new[] { 127, 234 } : new[] { 919, 215 };
            for (int side = 0; side < 2; side++)
            {
                // An index beyond the vertex count means a different mesh than expected, so
                // construction fails instead of reading wrong data.
                int id = ids[side]; if (id >= v.Length) throw new InvalidOperationException("Jiraiya lip anchor source mesh mismatch: " + name);
                var bw = bws[id]; int[] i = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 }; weights[side] = new[] { bw.weight0, bw.weight1, bw.weight2, bw.weight3 }; bones[side] = new Transform[4]; points[side] = new Vector3[4];
                // The bindpose maps the mesh-space vertex into the bone's local space, so
                // TransformPoint in Position gives the current world position.
                for (int j = 0; j < 4; j++) { bones[side][j] = r.bones[i[j]]; points[side][j] = poses[i[j]].MultiplyPoint3x4(v[id]); }
            }
        }
        public Vector3 Position()
        {
            Vector3 total = Vector3.zero;
            // This is linear blend skinning for each vertex, and the .5 averages the two sides;
            // when each side's weights sum to 1 the result is their midpoint.
            for (int side = 0; side < 2; side++) for (int j = 0; j < 4; j++) if (weights[side][j] > 0f) total += bones[side][j].TransformPoint(points[side][j]) * weights[side][j] * .5f;
            return total;
        }
    }
}
