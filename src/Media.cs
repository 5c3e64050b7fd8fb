/*
 * Loads a JSON media contract from an Assets folder beside the plugin and answers lookups by role:
 * clip name, duration, contact time, socket bone and icon sprite. Load must run before any lookup,
 * because every lookup reads the static Contract. Every lookup takes the first entry that matches
 * the role and falls back when there is none. For clip and bone the fallback is the role name
 * itself, and for duration and contact it is the caller's value. Icons come from image files when
 * the contract lists one and are otherwise drawn by NativeIcons; both kinds are cached per role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// These types mirror the JSON: field names are the keys. The reader needs every key not marked
    /// optional, and skips field initializers, so optional keys get their defaults before it reads.
    /// </summary>
    [Serializable] public class PoseData { public float[] p; public float[] q; public float[] s; }
    [Serializable] public class BoneData { public string name; public int parent; public PoseData rest; }
    [Serializable] public class MeshData { public string name; public string texture; public float[] color; public float[] v; public float[] n; public float[] uv; public float[] bw; public int[] bi; public int[] tri; }
    [Serializable] public class FrameData { public PoseData[] bones; }
    [Serializable] public class ClipData { public string name; public float duration; public bool loop; public FrameData[] frames; }
    [Serializable] public class ModelData { public BoneData[] bones; public MeshData[] meshes; public ClipData[] clips; }
    /// <summary>
    /// OnDeserializing runs before any field is read, so a missing "scale" key leaves 1 instead of
    /// 0.
    /// </summary>
    [Serializable] public class ModelBinding { public string role; public string file; [OptionalField] public float scale = 1f; [OnDeserializing] void Defaults(StreamingContext c) { scale = 1f; } }
    [Serializable] public class RoleBinding { public string role; public string clip; public float duration; public float[] contacts; }
    [Serializable] public class SocketBinding { public string role; public string bone; }
    [Serializable] public class IconBinding { public string role; public string file; }
    [Serializable] public class AudioBinding { public string role; public string file; }
    /// <summary>
    /// Defaults turns every missing section into an empty array, so the FirstOrDefault lookups
    /// below need no null checks.
    /// </summary>
    [Serializable] public class MediaContract { [OptionalField] public ModelBinding[] models = new ModelBinding[0]; [OptionalField] public RoleBinding[] roles = new RoleBinding[0]; [OptionalField] public SocketBinding[] sockets = new SocketBinding[0]; [OptionalField] public IconBinding[] icons = new IconBinding[0]; [OptionalField] public AudioBinding[] audio = new AudioBinding[0];
        [OnDeserializing] void Defaults(StreamingContext c) { models = new ModelBinding[0]; roles = new RoleBinding[0]; sockets = new SocketBinding[0]; icons = new IconBinding[0]; audio = new AudioBinding[0]; } }

    public static class Media
    {
        public static MediaContract Contract;
        /// <summary>
        /// The path is the Assets directory next to the plugin's own assembly file.
        /// </summary>
        public static string Assets { get { return Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets"); } }
        /// <summary>
        /// Reads the whole file as one T; a missing file or malformed JSON throws.
        /// </summary>
        public static T Read<T>(string path) { using (var stream = File.OpenRead(path)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream); }
        public static void Load()
        { Contract = Read<MediaContract>(Path.Combine(Assets, "JiraiyaMedia.json")); }
        public static string Clip(string role) { var r = Contract.roles.FirstOrDefault(x => x.role == role); return r != null && r.clip != null ? r.clip : role; }
        /// <summary>
        /// A matching entry wins even when its duration is 0 or absent; the fallback is used only
        /// when no entry names the role.
        /// </summary>
        public static float Duration(string role, float fallback) { var r = Contract.roles.FirstOrDefault(x => x.role == role); return r != null ? r.duration : fallback; }
        /// <summary>
        /// Only the first contact time is returned; an empty or missing array gives the fallback.
        /// </summary>
        public static float Contact(string role, float fallback) { var r = Contract.roles.FirstOrDefault(x => x.role == role); return r != null && r.contacts != null && r.contacts.Length > 0 ? r.contacts[0] : fallback; }
        public static string Bone(string role) { var r = Contract.sockets.FirstOrDefault(x => x.role == role); return r != null && r.bone != null ? r.bone : role; }
        /// <summary>
        /// Sprites stay cached for the life of the process, so each role's file is read or drawn at
        /// most once.
        /// </summary>
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        public static Sprite Icon(string role)
        {
            Sprite cached; if (icons.TryGetValue(role, out cached)) return cached;
            var b = Contract.icons.FirstOrDefault(x => x.role == role);
            // Drawn fallback icons are cached too.
            if (b == null) return icons[role] = NativeIcons.Make(role);
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // decoded image.
            var tex = new Texture2D(2, 2);
            tex.LoadImage(File.ReadAllBytes(Path.Combine(Assets, b.file))); tex.wrapMode = TextureWrapMode.Clamp;
            // The image is cropped to a centered square: a 300x200 image gives s=200 and a rect
            // starting at (50, 0).
            int s = Math.Min(tex.width, tex.height); return icons[role] = Sprite.Create(tex, new Rect((tex.width - s) / 2, (tex.height - s) / 2, s, s), Vector2.one * .5f);
        }
    }
}
