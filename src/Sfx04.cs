/*
 * Posts positioned sound events and counts how many the engine accepts. Play and Poof build event
 * names and gains and pass them to Native. Native creates a throwaway emitter object for each
 * call, posts the event on it and returns the playing id, or 0 when nothing was posted.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod
{
    /// Short-lived native Wwise emitters. Every sound posts to a fresh GameObject and
    /// never stops a shared emitter.
    public static class Sfx04
    {
        static readonly Queue<GameObject> emitters = new Queue<GameObject>();
        /// <summary>
        /// The index is the poof kind. Slot 0 is never read, because Poof rejects kind 0.
        /// </summary>
        static readonly string[] poofNames = { null, "Bunta", "Kichi", "Ken" };
        public static uint LastPosted;
        public static int Posts, PoofPosts;

        public static uint Play(string role, Vector3 position, float gain = .8f) =>
            Native("Play_Jiraiya04_SFX_" + role, position, gain);

        public static uint Poof(byte kind, bool arriving, Vector3 position)
        {
            if (kind < 1 || kind > 3) return 0;
            // Kind 1 leaving uses the Departure role. Other cases form names such as
            // Play_Jiraiya07_KichiIn, with gains 0.9, 0.8 and 0.85 for kinds 1 to 3.
            uint result = kind == 1 && !arriving
                ? Play("Departure", position, .9f)
                : Native("Play_Jiraiya07_" + poofNames[kind] + (arriving ? "In" : "Out"),
                    position,
                    kind == 1 ? .9f : kind == 2 ? .8f : .85f);
            if (result != 0) PoofPosts++;
            Plugin.Instance.Log.LogDebug("JIRAIYA_POOF kind=" + kind + " arriving=" + arriving + " id=" + result);
            return result;
        }

        public static uint Native(string cue, Vector3 position, float gain, string material = null)
        {
            // Returning 0 here is what SandalContacts treats as no sound played.
            if (!NetworkClient.active || string.IsNullOrEmpty(cue)) return 0;
            var emitter = new GameObject("Jiraiya positioned effect sound");
            emitter.transform.position = position; emitter.AddComponent<AkGameObj>();
            AkSoundEngine.SetGameObjectOutputBusVolume(emitter, null, gain);
            if (!string.IsNullOrEmpty(material)) AkSoundEngine.SetSwitch("material", material, emitter);
            LastPosted = AkSoundEngine.PostEvent(cue, emitter, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
            if (LastPosted != 0) Posts++;
            emitters.Enqueue(emitter);
            // At most 64 emitters stay queued, and the oldest is destroyed early if it still
            // exists. Every emitter is also destroyed after 1.2 seconds.
            while (emitters.Count > 64) { var old = emitters.Dequeue(); if (old) Object.Destroy(old); }
            Object.Destroy(emitter, 1.2f);
            return LastPosted;
        }
    }
}
