/*
 * Plays the character's voice lines through Wwise. Init must run first: it loads the voice
 * contract and the sound banks, and it hooks mannequin loadout application. That hook applies the
 * chosen skin and, for the local player only, starts the language-specific selection line. Per
 * body, Voice maps cues to roles, rotates support lines under a cooldown and lets a new line cut
 * in only if it outranks the one still gated. It posts the line on a child emitter.
 * RasenganSpeechGate, kept on the master when there is one, puts a cooldown on Rasengan lines once
 * one is heard. The cue classes stop or fade their own one-shot sounds.
 */
using R2API;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JiraiyaMod;


[Serializable]
public class VoiceBinding
{
    public string key;
    public string @file;
    public string role;
    public string language;
    public string source;
    public float duration;
    public float gate;
    public bool trimmed;
}

[Serializable]
public class VoiceContract
{
    public VoiceBinding[] bindings;
}

public sealed class Voice : MonoBehaviour
{
    /// <summary>
    /// Minimum seconds between two support lines.
    /// </summary>
    const float SupportGap = 2.2f;
    /// <summary>
    /// Index of the last support variant played, or -1 before the first, used to avoid an immediate
    /// repeat.
    /// </summary>
    int lastSupport = -1;
    private static VoiceContract contract;
    private GameObject emitter;
    /// <summary>
    /// until is when the current line's gate expires; supportAt is the earliest time for the next
    /// support line.
    /// </summary>
    private float until, supportAt;
    private int priority;
    public uint PlayingId;
    public string LastEvent;
    public static string LanguageFile => Path.Combine(Path.GetDirectoryName(Media.Assets), "VoiceLanguage.txt");

    /// <summary>
    /// Looked up by reflection; MannequinOf falls back to the slot's own transform when this is
    /// missing or empty.
    /// </summary>
    private static readonly FieldInfo mannequinField = typeof(SurvivorMannequinSlotController).GetField("mannequinInstanceTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    public static void Init()
    {
        contract = Media.Read<VoiceContract>(Path.Combine(Media.Assets, "Audio", "Voice04.json"));
        SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Media.Assets, "Audio", "Jiraiya04.bnk")));
        SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Media.Assets, "Audio", "Jiraiya06.bnk")));
        SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Media.Assets, "Audio", "Jiraiya07.bnk")));
        SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Media.Assets, "Audio", "Jiraiya11.bnk")));
        SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Media.Assets, "Audio", "Jiraiya20.bnk")));
        var loadout = typeof(SurvivorMannequinSlotController).GetField("currentLoadout", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController.ApplyLoadoutToMannequinInstance += (orig, slot) =>
        {
            // The original runs first so the mannequin instance and loadout exist before the skin
            // and voice are handled.
            orig(slot);
            try
            {
                if (slot.currentSurvivorDef == Plugin.Survivor)
                {
                    var chosen = (Loadout)loadout.GetValue(slot);
                    if (chosen != null) Visual.ShowSkin(MannequinOf(slot), chosen.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex("GarvedexJiraiyaBody")));
                }
            }
            catch (Exception e) { Plugin.Instance.Log.LogWarning("JIRAIYA_SKIN mannequin " + e.Message); }
            var voice = slot.GetComponent<JiraiyaSelectionVoice>();
            // Any other player or survivor clears a running selection line instead of starting
            // one.
            if (!slot.networkUser || !slot.networkUser.isLocalPlayer || slot.currentSurvivorDef != Plugin.Survivor)
            {
                if (voice) voice.Clear();
                return;
            }
            uint index = VoiceLoadout.Get((Loadout)loadout.GetValue(slot), BodyCatalog.FindBodyIndex("GarvedexJiraiyaBody")) == VoiceLoadout.Lang.English ? 1u : 0u;
            if (!voice) voice = slot.gameObject.AddComponent<JiraiyaSelectionVoice>();
            // Select ignores a repeat of the same index, so reapplying an unchanged loadout does
            // not restart the line.
            voice.Select(index);
            // The language choice is written out only when a file with this name exists in the
            // assets folder.
            if (File.Exists(Path.Combine(Media.Assets, "ISOLATED_X_C"))) File.WriteAllText(LanguageFile, index == 1u ? "EN" : "JP");
        };
    }
    private static Transform MannequinOf(SurvivorMannequinSlotController slot)
    {
        var value = mannequinField != null ? mannequinField.GetValue(slot) as Transform : null;
        return value ? value : slot.transform;
    }

    public static string Language(CharacterBody body) =>
        body && VoiceLoadout.Get(body) == VoiceLoadout.Lang.English ? "EN" : "JP";
    public static string Event(string language, string role, bool local) =>
        $"Play_Jiraiya04_{language}_{role}{(local ? "_local" : "")}";
    public static bool Playing(uint id)
    {
        // True only once the sound has actually started producing audio; the position query relies
        // on the AK_EnableGetSourcePlayPosition flag passed when posting.
        return id != 0 && AkSoundEngine.GetSourcePlayPosition(id, out var position)==AKRESULT.AK_Success && position > 0;
    }
    public static void Play(CharacterBody body, int cue)
    {
        string role = cue switch { 1 => "Bark1", 5 => "Bark5", 10 => "Mane", 13 => "Rasengan", 14 => "Gamaken", 23 => "Prepare", 24 => "Sage", 25 => "Revert", 40 => "Goemon", _ => "Support"};
        // Under the Sage buff, cues 1 and 5 become SageBark1 and SageBark5; any unlisted cue plays
        // as Support.
        if (body && body.HasBuff(Plugin.SageBuff) && (cue==1 || cue==5)) role="Sage"+role;
        Play(body,role);
    }
    public static void Play(CharacterBody body, string role)
    {
        if (!body || !NetworkClient.active) return;
        (body.GetComponent<Voice>() ?? body.gameObject.AddComponent<Voice>()).Speak(role);
    }
    void Awake()
    {
        // A separate child emitter lets the bus volume below apply to the voice alone.
        emitter=new("Jiraiya selected-language voice");
        emitter.transform.SetParent(transform,false);
        emitter.AddComponent<AkGameObj>();
    }
    void Speak(string role)
    {
        var body = GetComponent<CharacterBody>();
        var owner = body && body.master ? body.master.gameObject : gameObject;
        // Kept on the master when there is one, so the Rasengan cooldown is not tied to a single
        // body object.
        var speech = owner.GetComponent<RasenganSpeechGate>() ?? owner.AddComponent<RasenganSpeechGate>();
        if (role == "Rasengan" && speech.Blocked) return;
        if (role == "Support")
        {
            // Support waits out both its own cooldown and any gated line.
            if (Time.time < supportAt || Time.time < until) return;
            var roles = new[] { "Support", "SupportFocus", "SupportGuard", "SupportTeam", "SupportFinish" };
            // After the first pick, one slot is dropped from the roll and indexes at or above the
            // last one shift up. With lastSupport 2, a roll of 2 becomes 3, so the same variant
            // never plays twice in a row.
            int index = UnityEngine.Random.Range(0, lastSupport < 0 ? roles.Length : roles.Length - 1);
            if (lastSupport >= 0 && index >= lastSupport) index++;
            lastSupport = index;
            role = roles[index];
            supportAt = Time.time + SupportGap;
        }
        // Sage 4; Prepare, Gamaken and Revert 3; any Bark (SageBark too) or Support variant 0;
        // everything else 2.
        int heardPriority = role == "Sage" ? 4 : role=="Prepare" || role=="Gamaken" || role=="Revert" ? 3 : role.Contains("Bark") || role.StartsWith("Support") ? 0 : 2;
        // During a gate only a strictly higher priority interrupts: a Bark is dropped while Mane
        // plays, but Sage cuts in.
        if (Time.time < until && heardPriority <= priority) return;
        if (PlayingId != 0) AkSoundEngine.StopPlayingID(PlayingId, 80);
        var body2 = GetComponent<CharacterBody>();
        var language = Language(body2);
        // The contract acts as the list of playable lines; a role with no binding for this
        // language plays nothing.
        var binding = contract.bindings.FirstOrDefault(b => b.language==language && b.role==role);
        if (binding == null) return;
        // The controlling player's own body uses the "_local" event variant.
        var local = body2 && body2.isPlayerControlled && Util.HasEffectiveAuthority(body2.gameObject);
        LastEvent = Event(language, role, local);
        AkSoundEngine.SetGameObjectOutputBusVolume(emitter, null, 0.8f);
        PlayingId = AkSoundEngine.PostEvent(LastEvent, emitter, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
        // The gate and the Rasengan check are armed only if Wwise returned a playing id.
        if (PlayingId != 0) { until = Time.time + binding.gate; priority=heardPriority; if (role=="Rasengan") speech.Observe(PlayingId); }
    }
    public void ResetGate() { Stop(); }

    public static GameObject Chant(Transform parent)
    {
        var obj = new GameObject("Ma and Pa authored chant");
        obj.transform.SetParent(parent, false);
        obj.AddComponent<AkGameObj>();
        obj.AddComponent<ChantCue>().PlayingId = AkSoundEngine.PostEvent("Play_Jiraiya04_chant", obj, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
        Object.Destroy(obj, 2f);
        return obj;
    }
    void Update()
    { var body=GetComponent<CharacterBody>(); if(body && !body.healthComponent.alive) Stop(); }
    void Stop() { if (PlayingId!=0) AkSoundEngine.StopPlayingID(PlayingId, 80); PlayingId=0; until=0; priority=0; }
    void OnDisable() { Stop(); }
}

public sealed class RasenganSpeechGate : MonoBehaviour
{
    /// <summary>
    /// Time before which Rasengan lines stay blocked.
    /// </summary>
    public float ReadyAt;
    uint pending;
    float pendingUntil;
    /// <summary>
    /// Also blocks while a posted Rasengan line is waiting to be confirmed.
    /// </summary>
    public bool Blocked => pending != 0u || Time.time < ReadyAt;
    public void Observe(uint id)
    {
        if (id == 0u) return;
        pending = id;
        pendingUntil = Time.time + 1f;
    }
    void Update()
    {
        if (pending == 0u) return;
        // Once the line is confirmed audible, Rasengan is blocked for 15 s. If it is not heard
        // within 1 s, the wait is dropped without any cooldown.
        if (Voice.Playing(pending))
        {
            ReadyAt = Time.time + 15f;
            pending = 0u;
        }
        else if (Time.time > pendingUntil) pending = 0u;
    }
}

public sealed class JiraiyaSelectionVoice : MonoBehaviour
{
    public uint PlayingId;
    /// <summary>
    /// uint.MaxValue means nothing is selected, so the first Select, or one after Clear, always
    /// plays.
    /// </summary>
    private uint selected=uint.MaxValue;
    public void Select(uint index)
    {
        if (index == selected) return;
        Clear(); selected=index;
        if(!GetComponent<AkGameObj>()) gameObject.AddComponent<AkGameObj>();
        var language = index == 1u ? "EN" : "JP";
        var name = Voice.Event(language,"Select",true);
        PlayingId = AkSoundEngine.PostEvent(name, gameObject, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
        Plugin.Instance.Log.LogInfo("JIRAIYA_SELECTION voice=" + (index == 1u ? "English" : "Japanese") + " event=" + name + " id=" + PlayingId);
    }
    public void Clear() { if (PlayingId!=0) AkSoundEngine.StopPlayingID(PlayingId,80); PlayingId=0; selected=uint.MaxValue; }
    void OnDisable() { Clear(); }
}

public sealed class ChantCue : MonoBehaviour
{
    public uint PlayingId;
    void OnDestroy() { if (PlayingId != 0) AkSoundEngine.StopPlayingID(PlayingId, 70); }
}

public sealed class FrogSongCue : MonoBehaviour
{
    public uint PlayingId;
    public string EventName;
    float fadeAt, fade; bool fading;
    /// <summary>
    /// Returns null when there is no body or no active client.
    /// </summary>
    public static FrogSongCue Begin(CharacterBody body, float window)
    {
        if (!body || !NetworkClient.active) return null;
        var obj = new GameObject("Frog Song chant");
        obj.transform.SetParent(body.transform, false);
        obj.AddComponent<AkGameObj>();
        var cue = obj.AddComponent<FrogSongCue>();
        bool local = body.isPlayerControlled && Util.HasEffectiveAuthority(body.gameObject);
        cue.EventName = "Play_Jiraiya11_FrogSong" + (local ? "_local" : "");
        AkSoundEngine.SetGameObjectOutputBusVolume(obj, null, 0.8f);
        cue.PlayingId = AkSoundEngine.PostEvent(cue.EventName, obj);
        // Fade is 40% of the window, at most 0.25 s. A 2 s window fades at 1.75 s over 250 ms; a
        // 0.5 s window fades at 0.3 s over 200 ms.
        cue.fade = Mathf.Min(0.25f, window * 0.4f);
        cue.fadeAt = Time.time + Mathf.Max(0f, window - cue.fade);
        Plugin.Instance.Log.LogInfo("JIRAIYA_FROGSONG start event=" + cue.EventName + " id=" + cue.PlayingId
            + " window=" + window.ToString("0.00") + " fade=" + cue.fade.ToString("0.00"));
        return cue;
    }
    void Update() { if (!fading && Time.time >= fadeAt) FadeOut("end"); }
    void FadeOut(string why)
    {
        // FadeOut and End share the fading flag, so only the first stop request takes effect.
        if (fading) return;
        fading = true;
        if (PlayingId != 0) AkSoundEngine.StopPlayingID(PlayingId, Mathf.RoundToInt(fade * 1000f));
        Plugin.Instance.Log.LogInfo("JIRAIYA_FROGSONG fade reason=" + why + " ms=" + Mathf.RoundToInt(fade * 1000f));
        Object.Destroy(gameObject, fade + 0.1f);
    }
    public void End()
    {
        if (fading) return;
        fading = true;
        if (PlayingId != 0) AkSoundEngine.StopPlayingID(PlayingId, 60);
        Plugin.Instance.Log.LogInfo("JIRAIYA_FROGSONG stop reason=cancel ms=60");
        Object.Destroy(gameObject, 0.15f);
    }
    void OnDestroy()
    {
        // Covers destruction before any fade or cancel, such as the parent body being removed.
        if (PlayingId != 0 && !fading) AkSoundEngine.StopPlayingID(PlayingId, 60);
        PlayingId = 0;
    }
}
