using System;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Field names are the JSON keys; a key with no matching field is ignored on load, and a
    /// renamed field stays at its default.
    /// </summary>
    [Serializable] public class N21Track { public int i; public float[] p; public float[] q; public float[] s; }
    [Serializable] public class N21Clip { public string name; public bool loop; public int frames; public float duration; public N21Track[] bones; }
    [Serializable] public class N21Rig { public string role; public string[] bones; public N21Clip[] clips; }
    [Serializable] public class N21Clips { public N21Rig[] rigs; }
    [Serializable] public class N21Shell { public float[] v; public float[] n; public float[] uv; public float[] b; public float[] h; public int[] tri; public int[] s; public int[] tri2; public float top; public float yc; }
    [Serializable] public class N21Spike { public float[] r; public float[] d; public float[] c; public float l; public float w; public float roll; public float bend; public float m; public int layer; }
    [Serializable] public class N21Hair { public N21Spike[] mane; public N21Spike[] fan; public float[] maneAnchor; public float[] fanAnchor; public float scale; }
}
