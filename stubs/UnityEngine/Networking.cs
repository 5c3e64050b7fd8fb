// Stand-in for UNet (UnityEngine.Networking): one process acting as host. The server and client are
// both active once a game is hosted; Spawn hands out net ids, FindLocalObject finds by them, and the
// writer/reader really write and read bytes.
using System.Collections.Generic;
using System.IO;
namespace UnityEngine.Networking {
  public struct NetworkInstanceId : System.IEquatable<NetworkInstanceId> {
    public NetworkInstanceId(uint value) { Value = value; }
    public uint Value { get; }
    public bool IsEmpty() => Value == 0;
    public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
    public bool Equals(NetworkInstanceId o) => Value == o.Value;
    public override bool Equals(object o) => o is NetworkInstanceId n && n.Value == Value;
    public override int GetHashCode() => (int)Value;
    public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
    public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
    public override string ToString() => Value.ToString();
  }
  public sealed class NetworkIdentity : MonoBehaviour {
    public NetworkInstanceId netId { get; internal set; }
    public bool isServer => NetworkServer.active && !netId.IsEmpty();
    public bool isClient => NetworkClient.active;
    /// <summary>
    /// Always true in this stub, whatever the object's owner; in UNet, hasAuthority is true only on
    /// the side that owns the object, such as the server for objects without local player authority
    /// or the client for its own player.
    /// </summary>
    public bool hasAuthority => true;
    public bool isLocalPlayer { get; internal set; }
    public bool localPlayerAuthority;
    public bool serverOnly;
    void OnDestroy() { NetworkServer.Forget(this); }
  }
  public class NetworkBehaviour : MonoBehaviour {
    NetworkIdentity identity;
    public NetworkIdentity netIdentity => identity ? identity : (identity = GetComponent<NetworkIdentity>());
    public NetworkInstanceId netId => netIdentity ? netIdentity.netId : default;
    public bool isServer => NetworkServer.active;
    public bool isClient => NetworkClient.active;
    /// <summary>
    /// Also always true here, unlike UNet, where only the owning side has authority.
    /// </summary>
    public bool hasAuthority => true;
    public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;
    public bool localPlayerAuthority => netIdentity && netIdentity.localPlayerAuthority;
    public uint syncVarDirtyBits { get; private set; }
    public void SetDirtyBit(uint dirtyBit) { syncVarDirtyBits |= dirtyBit; }
    public void ClearAllDirtyBits() { syncVarDirtyBits = 0; }
    public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
    public virtual void OnDeserialize(NetworkReader reader, bool initialState) {}
  }
  public class NetworkWriter {
    readonly MemoryStream stream = new MemoryStream(); readonly BinaryWriter w;
    public NetworkWriter() { w = new BinaryWriter(stream); }
    public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
    public short Position => (short)stream.Position;
    public void Write(bool v) { w.Write(v); } public void Write(byte v) { w.Write(v); } public void Write(int v) { w.Write(v); } public void Write(uint v) { w.Write(v); }
    public void Write(float v) { w.Write(v); } public void Write(string v) { w.Write(v != null); if (v != null) w.Write(v); }
    public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    public void Write(NetworkInstanceId v) { w.Write(v.Value); }
  }
  public class NetworkReader {
    readonly BinaryReader r;
    public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }
    public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) {}
    public bool ReadBoolean() => r.ReadBoolean(); public byte ReadByte() => r.ReadByte(); public int ReadInt32() => r.ReadInt32(); public uint ReadUInt32() => r.ReadUInt32();
    public float ReadSingle() => r.ReadSingle(); public string ReadString() => r.ReadBoolean() ? r.ReadString() : null;
    public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
  }
  public static class NetworkServer {
    static bool on; static uint next = 1;
    internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();
    public static bool active => on;
    // Stand-in's own: hosting turns the server (and the local client) on; shutting down turns it off.
    public static void Listen() { on = true; NetworkClient.Connect(); }
    public static void Shutdown() { on = false; NetworkClient.Disconnect(); foreach (var i in new List<NetworkIdentity>(objects.Values)) if (i) Object.Destroy(i.gameObject); objects.Clear(); }
    public static void Spawn(GameObject obj) {
      // This stub adds a NetworkIdentity when the object has none; UNet's Spawn instead logs an
      // error and spawns nothing for such an object.
      var id = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
      if (id.netId.IsEmpty()) { id.netId = new NetworkInstanceId(next++); objects[id.netId] = id; }
      if (!obj.activeSelf) obj.SetActive(true);
    }
    public static void Destroy(GameObject obj) { if (!obj) return; var id = obj.GetComponent<NetworkIdentity>(); if (id) objects.Remove(id.netId); Object.Destroy(obj); }
    public static GameObject FindLocalObject(NetworkInstanceId netId) => objects.TryGetValue(netId, out var i) && i ? i.gameObject : null;
    internal static void Forget(NetworkIdentity id) { if (objects.TryGetValue(id.netId, out var i) && i == id) objects.Remove(id.netId); }
  }
  public class NetworkClient {
    static bool on;
    public static bool active => on;
    internal static void Connect() { on = true; }
    internal static void Disconnect() { on = false; }
  }
  public static class ClientScene {
    public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
  }
}
