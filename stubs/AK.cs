// Stand-in for Wwise (AkSoundEngine, AK, AkGameObj, AkAudioListener): posting an event hands back a
// new playing id and the stand-in keeps what was posted (Posted, for the example to print) and where
// each id's playback stands (game time since the post, plus seeks), which only a post with
// AK_EnableGetSourcePlayPosition lets the caller read; nothing is heard.
using System.Collections.Generic;
using UnityEngine;
namespace AK { static class NamespaceOnly {} }
public enum AKRESULT { AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2, AK_PartialSuccess = 3, AK_NotCompatible = 4, AK_IDNotFound = 15, AK_InvalidParameter = 31 }
[System.Flags] public enum AkCallbackType : uint { AK_EndOfEvent = 0x1, AK_Marker = 0x4, AK_Duration = 0x8, AK_EnableGetSourcePlayPosition = 0x100000 }
public class AkCallbackInfo {}
public static class AkCallbackManager { public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info); }
public class AkGameObj : MonoBehaviour {}
public class AkAudioListener : MonoBehaviour {}
public static class AkSoundEngine {
  public sealed class Post { public uint playingId; public string eventName; public string gameObject; public float time; public bool stopped; internal float start; internal uint flags; }
  // Every post, in order (stand-in's own record, printed by the example).
  public static readonly List<Post> Posted = new List<Post>();
  public static readonly List<byte[]> LoadedBanks = new List<byte[]>();
  public static readonly Dictionary<(GameObject, string), string> Switches = new Dictionary<(GameObject, string), string>();
  public static readonly Dictionary<GameObject, float> OutputBusVolumes = new Dictionary<GameObject, float>();
  public static string CapturePath { get; private set; }
  static readonly Dictionary<uint, Post> live = new Dictionary<uint, Post>();
  static uint next = 1;
  public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) => PostEvent(in_pszEventName, in_gameObjectID, 0, null, null);
  public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie) {
    var p = new Post { playingId = next++, eventName = in_pszEventName, gameObject = in_gameObjectID ? in_gameObjectID.name : null, time = Time.time, start = Time.time, flags = in_uFlags };
    Posted.Add(p); live[p.playingId] = p; return p.playingId;
  }
  public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration) { if (live.TryGetValue(in_playingID, out var p)) { p.stopped = true; live.Remove(in_playingID); } }
  public static void StopPlayingID(uint in_playingID) => StopPlayingID(in_playingID, 0);
  public static AKRESULT GetSourcePlayPosition(uint in_PlayingID, out int out_puPosition, bool in_bExtrapolate = true) {
    out_puPosition = 0; if (!live.TryGetValue(in_PlayingID, out var p) || (p.flags & (uint)AkCallbackType.AK_EnableGetSourcePlayPosition) == 0) return AKRESULT.AK_Fail;
    out_puPosition = System.Math.Max(0, (int)System.Math.Round((Time.time - p.start) * 1000.0)); return AKRESULT.AK_Success;
  }
  public static AKRESULT SeekOnEvent(string in_pszEventName, GameObject in_gameObjectID, int in_iPosition, bool in_bSeekToNearestMarker, uint in_PlayingID) {
    if (!live.TryGetValue(in_PlayingID, out var p) || p.eventName != in_pszEventName) return AKRESULT.AK_Fail;
    p.start = Time.time - in_iPosition / 1000f; return AKRESULT.AK_Success;
  }
  public static AKRESULT SetSwitch(string in_pszSwitchGroup, string in_pszSwitchState, GameObject in_gameObjectID) { Switches[(in_gameObjectID, in_pszSwitchGroup)] = in_pszSwitchState; return AKRESULT.AK_Success; }
  public static AKRESULT SetGameObjectOutputBusVolume(GameObject in_emitterID, GameObject in_listenerID, float in_fControlValue) { OutputBusVolumes[in_emitterID] = in_fControlValue; return AKRESULT.AK_Success; }
  public static AKRESULT StartOutputCapture(string in_CaptureFileName) { CapturePath = in_CaptureFileName; return AKRESULT.AK_Success; }
  public static AKRESULT StopOutputCapture() { if (CapturePath == null) return AKRESULT.AK_Fail; CapturePath = null; return AKRESULT.AK_Success; }
  // Stand-in's own: what R2API's SoundAPI hands over; the bank's bytes are kept, not parsed.
  public static uint LoadBank(byte[] bank) { LoadedBanks.Add(bank); return (uint)LoadedBanks.Count; }
}
