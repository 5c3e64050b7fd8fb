using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace JiraiyaMod
{
    // Needle pose on the playback rigs: LateUpdate samples the Needle21 clips directly and blends
    // them over the animated pose by weight. Assist scales the ma pa da da rhythm on the sage rig;
    // BeatFsk / BeatSim carry each toad's beat strength.
    [DefaultExecutionOrder(1050)]
    public sealed class NeedlePose : MonoBehaviour
    {
        /// <summary>
        /// Off fades out whichever clip last played. Jizo and Fours pick the clip set.
        /// </summary>
        public enum Mode { Off, Jizo, Fours }

        public static float PitchUp = 32f, PitchDown = 26f;
        public static float InTime = 0.16f, OutTime = 0.28f;
        public static float MaPaBob = 0.025f, ToadScale = 1.2f, ToadYaw = 55f;
        // The beat: lift, lunge and a scale punch on the toad trunk, plus head and mouth tilt.
        public static float BeatPop = 0.15f, BeatLunge = 0.14f;
        public static float BeatHead = 34f, BeatMouth = 34f;
        // The sleeves rest out at 24 deg; on the beat they swing further.
        public static float BeatSleeve = 62f;

        public Mode Current { get; private set; }
        public float Weight => w;
        public float Assist;   // 1 plays the ma pa da da rhythm, 0 holds the pose still
        public float AimPitch; // upward look at the needles, separate from the velocity assist
        public float BeatFsk, BeatSim;   // per-toad beat strength
        private float w, modeAt, a;
        /// <summary>
        /// modeAt resets only on a real change, so setting the same mode again does not restart the
        /// clip.
        /// </summary>
        public void Set(Mode m) { if (m != Current) { Current = m; modeAt = Time.time; } }

        public static bool Holding(Visual rig)
        {
            var pose = rig && rig.transform.parent && rig.transform.parent.parent
                ? rig.transform.parent.parent.GetComponent<NeedlePose>() : null;
            // The pose component sits on the rig's grandparent. It counts as holding only above
            // half weight.
            return pose && pose.w > 0.5f;
        }

        private Transform[] Bones(Visual rig)
        {
            // A cached set is dropped if any bone in it is destroyed, and the set is rebuilt.
            if (bones.TryGetValue(rig, out var b))   // animator rebinds can destroy bone GOs -> never return a destroyed set
                foreach (var x in b) if (!x) { b = null; break; }
            if (b != null) return b;
            var list = new List<Transform>();
            foreach (var t in rig.GetComponentsInChildren<Transform>(true))
                if (t != rig.transform
                    && (t.name.StartsWith("2jry00t0") || t.name.StartsWith("2jrv00t0"))) list.Add(t);
            b = list.ToArray(); bones[rig] = b; return b;
        }
        private readonly Dictionary<Visual, Transform[]> bones = new Dictionary<Visual, Transform[]>();
        private Vector3[] cp = new Vector3[0]; private Quaternion[] cq = new Quaternion[0];
        private Vector3[] cs = new Vector3[0];
        string last = "Jizo";

        private Visual v;
        private void LateUpdate()
        {
            if (!v) v = GetComponent<Visual>();
            if (!v || v.Dying || !v.Presentation || !v.normal || !v.sage) return;
            float dt = Time.deltaTime;
            int target = Current == Mode.Off ? 0 : 1;
            // w rises at 1/InTime per second and falls at 1/OutTime. With 0.16 s and 0.28 s, a
            // full fade in takes 0.16 s and a full fade out 0.28 s.
            w = Mathf.MoveTowards(w, target, dt / (target > w ? InTime : OutTime));
            // a follows Assist at 4 per second, so a full swing takes 0.25 s.
            a = Mathf.MoveTowards(a, Assist, dt * 4f);
            // Near zero weight, nothing is sampled and the animated pose is left untouched.
            if (w < 0.001f) return;

            bool sage = v.sage.gameObject.activeInHierarchy;
            Visual rig = sage ? v.sage : v.normal;
            string plan = sage ? "Sage" : "Normal", pre = sage ? "Sage_" : "";
            float age = Time.time - modeAt;
            string clip;
            float t;
            // While fading out after Fours, the Fours clip keeps playing, so the fade does not
            // jump to Jizo. last records which clip that was.
            if (Current == Mode.Fours || (Current == Mode.Off && last == "Fours"))
            {
                // Drop plays from the moment the mode is set, then Fours starts from zero. A
                // fade-out uses free-running time.
                float drop = NeedleAssets.Length(plan, pre + "Needle21_Drop");
                (clip, t) = Current == Mode.Fours && age < drop
                    ? ("Needle21_Drop", age) : ("Needle21_Fours", Current == Mode.Fours ? age - drop : Time.time);
                if (Current == Mode.Fours) last = "Fours";
            }
            else
            {
                (clip, t) = ("Needle21_Jizo", Current == Mode.Jizo ? age : Time.time);
                if (Current == Mode.Jizo) last = "Jizo";
            }
            var ac = NeedleAssets.Clip(rig, plan, pre + clip);
            if (!ac) return;
            float len = ac.length;
            // Looping clips wrap. Other clips hold their first or last frame.
            if (ac.wrapMode == WrapMode.Loop) t = Mathf.Repeat(t, len);
            else t = Mathf.Clamp(t, 0f, len);
            var bs = Bones(rig);
            if (cp.Length < bs.Length) { cp = new Vector3[bs.Length]; cq = new Quaternion[bs.Length]; cs = new Vector3[bs.Length]; }
            // The animated pose is saved before SampleAnimation overwrites the bones, so it can be
            // blended back.
            for (int i = 0; i < bs.Length; i++) { cp[i] = bs[i].localPosition; cq[i] = bs[i].localRotation; cs[i] = bs[i].localScale; }
            var rt = rig.transform.localPosition; var qt = rig.transform.localRotation;
            ac.SampleAnimation(rig.gameObject, t);
            // Sampling may move the rig root; its local transform is put back.
            rig.transform.localPosition = rt; rig.transform.localRotation = qt;

            // Smoothstep of w: 0.25 gives 0.156 and 0.5 gives 0.5.
            float blend = w * w * (3f - 2f * w);
            // At full blend the sampled pose stands unchanged.
            if (blend < 0.999f)
                for (int i = 0; i < bs.Length; i++)
                {
                    bs[i].localPosition = Vector3.Lerp(cp[i], bs[i].localPosition, blend);
                    bs[i].localRotation = Quaternion.Slerp(cq[i], bs[i].localRotation, blend);
                    bs[i].localScale = Vector3.Lerp(cs[i], bs[i].localScale, blend);
                }
            if (clip != "Needle21_Jizo")
            {
                // The look pitch eases in over the first 0.4 s of Drop.
                float ease = clip == "Needle21_Drop" ? Mathf.Clamp01(t / 0.4f) : 1f;
                // Clamped to [-26, 32]. The neck takes 40 % and the head 60 %, so 50 becomes 32,
                // which is 12.8 on the neck and 19.2 on the head at full blend.
                float pitch = Mathf.Clamp(AimPitch, -PitchDown, PitchUp) * blend * ease;
                Vector3 axis = v.Presentation.right;
                var neck = rig.FindBone((sage ? "2jrv00t0" : "2jry00t0") + " neck");
                var head = rig.FindBone((sage ? "2jrv00t0" : "2jry00t0") + " head");
                if (neck) neck.rotation = Quaternion.AngleAxis(-pitch * 0.4f, axis) * neck.rotation;
                if (head) head.rotation = Quaternion.AngleAxis(-pitch * 0.6f, axis) * head.rotation;
            }
            // The toad rhythm runs only on the sage rig.
            if (sage && a > 0.001f) MaPa(rig);
        }

        // Per toad: trunk bob, lunge, lean and scale, plus head and mouth tilt and the sleeves,
        // each driven by the toad's beat strength and the assist weight.
        private void MaPa(Visual rig)
        {
            var pr = v.Presentation;
            foreach (string prefix in new[] { "fsk", "sim" })
            {
                float b = prefix == "fsk" ? BeatFsk : BeatSim;
                var tr = rig.FindBone("2jrv00t0 " + prefix + "_trall");
                if (tr)
                {
                    tr.position += (pr.up * MaPaBob + pr.forward * BeatLunge) * b * a;
                    // Mirrored yaw: fsk turns +55 deg and sim -55 deg at full assist.
                    tr.rotation = Quaternion.AngleAxis((prefix == "fsk" ? 1 : -1) * ToadYaw * a, pr.up) * tr.rotation;
                    // At a = 1 and b = 1 the trunk scales by 1.2 × 1.15 = 1.38.
                    tr.localScale *= (1f + (ToadScale - 1f) * a)
                        * (1f + BeatPop * b * a);
                }
                var head = rig.FindBone("2jrv00t0 " + prefix + "_head");
                if (head) head.localRotation *= Quaternion.Euler((10f + b * BeatHead) * a, 0f, 0f);
                var kuti = rig.FindBone("2jrv00t0 " + prefix + "_kuti");
                if (kuti) kuti.localRotation *= Quaternion.Euler((14f + b * BeatMouth) * a, 0f, 0f);
                // Sleeves: out at rest, swinging further on the beat.
                foreach (string s in new[] { "_cloth_l", "_cloth_r" })
                {
                    var cloth = rig.FindBone("2jrv00t0 " + prefix + s);
                    // Mirrored per side: 24 deg at rest, up to 24 + 62 = 86 deg at full beat.
                    if (cloth) cloth.localRotation *= Quaternion.Euler(
                        0f, 0f, (s == "_cloth_l" ? 1 : -1) * (24f + b * BeatSleeve) * a);
                }
            }
        }
    }
}
