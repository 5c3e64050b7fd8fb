/*
 * Plays three timed sound cues for a summon. Each cue follows a point on the summoned body and is
 * posted to the Wwise sound engine once, when the summon's age enters that cue's window. Each cue
 * is stopped when its window ends or the owner is lost or dies. LateUpdate does all the timing,
 * Position supplies each emitter's location, and Stop/StopAll release the playing IDs and emitter
 * objects.
 */
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Runs after BuntaGround so emitters follow the planted hand and lips.
    /// </summary>
    [DefaultExecutionOrder(1200)]
    public sealed class BuntaSound : MonoBehaviour
    {
        public SummonActor Owner;
        public Visual Model;
        readonly GameObject[] emitters = new GameObject[3];
        readonly uint[] ids = new uint[3];
        /// <summary>
        /// Once a slot is marked posted it is never posted again, even after it has been stopped.
        /// </summary>
        readonly bool[] posted = new bool[3];
        bool resolvedOwner;
        public int Posts;
        public uint[] PlayingIds => ids;
        /// <summary>
        /// Time windows in seconds of summon age, one entry per cue in cues.
        /// </summary>
        static readonly float[] starts = { 0.45f, 0.84f, 6.65f };
        static readonly float[] ends = { 3.45f, 6.10f, 10.52f };
        static readonly string[] cues = { "Landing", "Oil", "Sword" };

        void LateUpdate()
        {
            if (!Owner || !Model || !RoR2.Run.instance) { StopAll(); return; }
            if (!Owner.owner)
            {
                // Only clean up after losing a resolved owner, not before the first one is seen.
                if (resolvedOwner) StopAll();
                return;
            }
            resolvedOwner = true;
            if (!Owner.owner.healthComponent.alive) { StopAll(); return; }
            // Only clients post sounds; the checks above still stop sounds everywhere.
            if (!UnityEngine.Networking.NetworkClient.active) return;
            float age = SageController.Now - Owner.started;
            for (int i = 0; i < 3; i++)
            {
                if (age >= ends[i]) { Stop(i); posted[i] = true; continue; }
                if (!posted[i] && age >= starts[i])
                {
                    posted[i] = true;
                    var go = new GameObject("Bunta06 " + cues[i] + " finite audio");
                    emitters[i] = go; go.transform.position = Position(i);
                    go.AddComponent<AkGameObj>(); AkSoundEngine.SetGameObjectOutputBusVolume(go, null, 0.85f);
                    ids[i] = AkSoundEngine.PostEvent("Play_Jiraiya06_" + cues[i], go, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
                    if (ids[i] != 0) Posts++;
                    float seek = age - starts[i];
                    // Catches up when a cue is posted late. Joining at age 1.0 posts the second
                    // cue 0.16 s into its window, so it seeks 160 ms.
                    if (seek > 0.08f) AkSoundEngine.SeekOnEvent("Play_Jiraiya06_" + cues[i], go, (int)(seek * 1000f), false, ids[i]);
                }
                if (emitters[i]) emitters[i].transform.position = Position(i);
            }
        }

        /// <summary>
        /// Cue 0 sits at the origin raised by the scale, cue 2 at the right hand bone, and cue 1 at
        /// the midpoint of two lip bones. Each falls back to the origin when its bone is missing.
        /// </summary>
        Vector3 Position(int i)
        {
            if (i == 0) return Owner.origin + Vector3.up * Owner.scale;
            if (i == 2) { var h = Model.Bone("2gbt00t0 r hand"); return h ? h.position : Owner.origin; }
            var a = Model.Bone("2gbt00t0 lip01"); var b = Model.Bone("2gbt00t0 lip10");
            return a && b ? (a.position + b.position) * 0.5f : Owner.origin;
        }

        void Stop(int i)
        {
            // Fades out over 60 ms; the emitter object outlives the fade slightly, being destroyed
            // after 0.08 s.
            if (ids[i] != 0) AkSoundEngine.StopPlayingID(ids[i], 60);
            ids[i] = 0;
            if (emitters[i]) { Destroy(emitters[i], 0.08f); emitters[i] = null; }
        }
        public void StopAll() { for (int i = 0; i < 3; i++) { Stop(i); posted[i] = true; } }
        void OnDestroy() { StopAll(); }
    }
}
