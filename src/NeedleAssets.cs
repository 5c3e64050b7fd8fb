/*
 * Loads the needle clip, shell and hair data plus the strand texture once, and everything else
 * checks Ok before using them, so Load must run first. Clip finds a rig by role and a clip by
 * name, binds each bone track to a same-named transform under the given Visual, and turns the flat
 * per-frame arrays into curves through Curve. Built clips are cached by role and name. Length
 * reads a duration without building anything. Warm prebuilds the pose clips for both rigs and the
 * hair material, and InnerMaterial derives a darker copy from that material.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// NEEDLE21 runtime half: loads the clip, shell and hair data plus the strand texture,
    /// builds legacy animation clips for the two rigs on demand, and provides the hair materials.
    /// </summary>
    public static class NeedleAssets
    {
        public static NeedleClips Clips;
        public static NeedleShell Shell;
        public static NeedleHairLayout Hair;   // mane + fan cards
        public static Texture2D Strands;
        public static bool Ok;
        public static float ShellTop;
        /// <summary>
        /// Cache keyed "role/name". Nothing in this class removes entries, so each clip is built
        /// once per key.
        /// </summary>
        static readonly Dictionary<string, AnimationClip> built = new Dictionary<string, AnimationClip>();
        public static float InnerK = 0.5f;   // inner strip colour = HairR*InnerK, HairG*InnerK, HairB*InnerK*0.97 (runtime tunable)
        public static float InnerEmK = 0.30f; // inner strip emission multiplier
        public static float HairEm = 0.35f;
        public static float HairEmR = 1f;
        public static float HairEmG = 0.95f;
        public static float HairEmB = 0.86f;
        public static float HairEmPower = 1f;
        public static float HairR = 1f;
        public static float HairG = 0.975f;
        public static float HairB = 0.91f;

        public static void Load()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Any missing file or parse error jumps to the catch and leaves Ok false, so Clip
                // returns null, Length returns 1 and Warm does nothing. Fields assigned before the
                // failure keep their values.
                Clips = Media.Read<NeedleClips>(Path.Combine(Media.Assets, "Needle21Clips.json"));
                Shell = Media.Read<NeedleShell>(Path.Combine(Media.Assets, "Needle21Shell.json"));
                Hair = Media.Read<NeedleHairLayout>(Path.Combine(Media.Assets, "Needle21Hair.json"));
                // LoadImage replaces the 2x2 size with the PNG's own size. Mipmaps are requested
                // so trilinear filtering has levels to blend.
                Strands = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                Strands.LoadImage(File.ReadAllBytes(Path.Combine(Media.Assets, "Needle21Strands.png")));
                Strands.wrapMode = TextureWrapMode.Repeat;
                Strands.filterMode = FilterMode.Trilinear; Strands.anisoLevel = 4;
                ShellTop = Shell.top; Ok = true;
                Plugin.Instance.Log.LogInfo(
                    "NEEDLE21 assets loaded shell verts=" + (Shell.v.Length / 3) + " tris=" + (Shell.tri.Length / 3) +
                    " mane=" + Hair.mane.Length + " fan=" + Hair.fan.Length + " ms=" + sw.ElapsedMilliseconds);
            }
            catch (Exception e) { Ok = false; Plugin.Instance.Log.LogError("NEEDLE21 assets failed: " + e); }
        }

        public static AnimationClip Clip(Visual rig, string role, string name)
        {
            if (!Ok || !rig) return null;
            string key = role + "/" + name;
            // Only clips that were actually built are cached, so a missing rig or clip is searched
            // again on every call and returns null each time.
            AnimationClip have; if (built.TryGetValue(key, out have)) return have;
            NeedleRig R = null;
            // There is no break, so the last rig with a matching role wins, and likewise the last
            // clip with a matching name.
            foreach (var r in Clips.rigs) if (r.role == role) R = r;
            if (R == null) return null;
            NeedleClip C = null;
            foreach (var c in R.clips) if (c.name == name) C = c;
            if (C == null) return null;
            var sw = Stopwatch.StartNew();
            var clip = new AnimationClip { legacy = true, frameRate = 30f, wrapMode = C.loop ? WrapMode.Loop : WrapMode.ClampForever, name = name };
            var root = rig.transform;
            var map = new Dictionary<string, Transform>();
            // When several transforms share a name, the first one returned by the search, inactive
            // ones included, is the one animated.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (!map.ContainsKey(t.name)) map[t.name] = t;
            // A zero duration becomes one 30 fps frame, about 0.033 s, so the keys never collapse
            // onto a single time.
            float len = Mathf.Max(C.duration, 1f / 30f);
            int n = 0;
            foreach (var bt in C.bones)
            {
                string bn = R.bones[bt.i];
                if (bn.Contains(" fsk_") || bn.Contains(" sim_"))
                    if (name.EndsWith("Jizo")) continue; // Jizo poses leave the shell and sim bones alone
                // Bones with no matching transform are skipped and not counted in n.
                Transform tr; if (!map.TryGetValue(bn, out tr)) continue;
                string path = tr.name; Transform up = tr.parent;
                // The binding path is relative to the rig root: root/Hips/Spine becomes
                // "Hips/Spine".
                while (up != null && up != root) { path = up.name + "/" + path; up = up.parent; }
                // The frame count comes from the rotation track, four floats per frame, and the
                // position and scale tracks are read with that same count.
                int frames = bt.q.Length / 4;
                Curve(clip, path, "localPosition", bt.p, 3, frames, len);
                Curve(clip, path, "localRotation", bt.q, 4, frames, len);
                if (bt.s != null && bt.s.Length > 0) Curve(clip, path, "localScale", bt.s, 3, frames, len);
                n++;
            }
            clip.EnsureQuaternionContinuity();
            built[key] = clip;
            Plugin.Instance.Log.LogInfo("NEEDLE21 clip " + key + " bones=" + n + " frames=" + C.frames + " ms=" + sw.ElapsedMilliseconds);
            return clip;
        }

        static void Curve(AnimationClip clip, string path, string prop, float[] v, int dim, int frames, float len)
        {
            string[] axes = dim == 4 ? new[] { "x", "y", "z", "w" } : new[] { "x", "y", "z" };
            for (int a = 0; a < dim; a++)
            {
                Keyframe[] ks;
                // A single-frame track still spans the clip, because the same value is keyed at 0
                // and at len.
                if (frames <= 1) ks = new[] { new Keyframe(0f, v[a]), new Keyframe(len, v[a]) };
                else
                {
                    // Keys are evenly spaced over len and given linear tangents. A key's in
                    // tangent is the slope from the previous key, its out tangent is the slope to
                    // the next, and both ends are 0. For 3 frames over 1 s, step is 0.5, and
                    // values 0, 1, 1 give the middle key tangents of 2 in and 0 out.
                    ks = new Keyframe[frames];
                    float step = len / (frames - 1);
                    for (int i = 0; i < frames; i++) ks[i] = new Keyframe(i * step, v[i * dim + a]);
                    for (int i = 0; i < frames; i++)
                    {
                        ks[i].inTangent = i > 0 ? (ks[i].value - ks[i - 1].value) / step : 0f;
                        ks[i].outTangent = i + 1 < frames ? (ks[i + 1].value - ks[i].value) / step : 0f;
                    }
                }
                clip.SetCurve(path, typeof(Transform), prop + "." + axes[a], new AnimationCurve(ks));
            }
        }

        public static float Length(string role, string name)
        {
            // Uses the same 1/30 s floor as Clip, and falls back to 1 s when assets are not loaded
            // or the clip is missing.
            if (!Ok) return 1f;
            foreach (var r in Clips.rigs) if (r.role == role)
                    foreach (var c in r.clips) if (c.name == name) return Mathf.Max(c.duration, 1f / 30f);
            return 1f;
        }

        public static void Warm(Visual controller)
        {
            // Both rigs are required. The Sage rig names its clips with a "Sage_" prefix on the
            // same poses.
            if (!Ok || !controller || !controller.normal || !controller.sage) return;
            string[] poses = { "Needle21_Jizo", "Needle21_Drop", "Needle21_Fours" };
            foreach (var p in poses) { Clip(controller.normal, "Normal", p); Clip(controller.sage, "Sage", "Sage_" + p); }
            HairMaterial();
        }

        /// <summary>
        /// Hair material: a copy of the native pony surface material with the strand
        /// texture, two-sided culling, low specular, optional emission and the tunable
        /// hair colour.
        /// </summary>
        static Material hairMat, innerMat; // innerMat: the inner strip uses a copy of the hair material with a darker tint

        public static Material HairMaterial()
        {
            // The material is built once and cached, and the tunable colour and emission fields
            // are read only at that point, so changing them later reaches neither this material
            // nor the inner copy.
            if (hairMat) return hairMat;
            Material m = new Material(Visual.NativePonySurface().sharedMaterial) { name = "needle21 hair" };
            hairMat = m;
            if (Strands) hairMat.mainTexture = Strands;
            if (hairMat.HasProperty("_Color")) hairMat.SetColor("_Color", new Color(1f, 0.975f, 0.91f, 1f));
            if (hairMat.HasProperty("_Cull")) hairMat.SetInt("_Cull", 0); // strands are two-sided geometry
            if (hairMat.HasProperty("_SpecularStrength")) hairMat.SetFloat("_SpecularStrength", 0.12f); // silky, not metal
            // When HairEm is zero or the shader lacks _EmColor, the copied material keeps the
            // native emission settings.
            if (HairEm > 0f && hairMat.HasProperty("_EmColor"))
            {
                hairMat.SetColor("_EmColor", new Color(HairEmR, HairEmG, HairEmB) * HairEm);
                if (hairMat.HasProperty("_EmPower")) hairMat.SetFloat("_EmPower", HairEmPower);
                if (Strands && hairMat.HasProperty("_EmTex")) hairMat.SetTexture("_EmTex", Strands);
            }
            if (hairMat.HasProperty("_Color")) hairMat.SetColor("_Color", new Color(HairR, HairG, HairB, 1f));
            hairMat.mainTextureScale = Vector2.one; // no tiling
            return hairMat;
        }

        public static Material InnerMaterial()
        {
            if (innerMat) return innerMat;
            // Calling HairMaterial here builds the hair material first if needed. With the
            // defaults, the inner tint is 0.5, 0.4875 and about 0.441, and the emission scale is
            // 0.35 * 0.30 = 0.105.
            Material m = new Material(HairMaterial()) { name = "needle23 inner hair" }; // same shader and settings as the hair
            innerMat = m;
            // slightly darker than the hair
            if (innerMat.HasProperty("_Color")) innerMat.SetColor("_Color", new Color(HairR * InnerK, HairG * InnerK, HairB * InnerK * 0.97f, 1f));
            if (innerMat.HasProperty("_EmColor")) innerMat.SetColor("_EmColor", new Color(HairEmR, HairEmG, HairEmB) * HairEm * InnerEmK);
            return innerMat;
        }
    }
}
