/*
 * Data contracts for needle JSON, with field names matching the keys. NeedleClips holds one rig
 * per role, each with bone names and clips made of tracks. NeedleShell holds flat mesh arrays plus
 * two scalars, and NeedleHairLayout holds two spike lists with their anchors and a scale.
 */
using System;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace JiraiyaMod
{
    [Serializable] public class NeedleTrack { public int i; public float[] p; public float[] q; public float[] s; }
    /// <summary>
    /// A clip stores both a frame count and a duration, and its tracks sit in the bones array.
    /// </summary>
    [Serializable] public class NeedleClip { public string name; public bool loop; public int frames; public float duration; public NeedleTrack[] bones; }
    [Serializable] public class NeedleRig { public string role; public string[] bones; public NeedleClip[] clips; }
    [Serializable] public class NeedleClips { public NeedleRig[] rigs; }
    [Serializable] public class NeedleShell { public float[] v; public float[] n; public float[] uv; public float[] b; public float[] h; public int[] tri; public int[] s; public int[] tri2; public float top; public float yc; }
    [Serializable] public class NeedleSpike { public float[] r; public float[] d; public float[] c; public float l; public float w; public float roll; public float bend; public float m; public int layer; }
    [Serializable] public class NeedleHairLayout { public NeedleSpike[] mane; public NeedleSpike[] fan; public float[] maneAnchor; public float[] fanAnchor; public float scale; }
}
