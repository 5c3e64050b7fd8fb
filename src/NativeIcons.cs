/*
 * Draws 128-pixel fallback icon sprites in code, chosen by role name. Make creates a new texture,
 * fills it with a dark radial gradient, frames it, then draws shapes for the role and turns the
 * texture into a sprite. Line, Ring, Drop and Toad all paint on the static canvas with the static
 * ink colour, so they only work during a Make call and use whatever colour was set last. Every
 * segment scans the full inner area, so cost grows with the number of segments.
 */
using System.Runtime.Serialization.Json;
using System.IO;
using UnityEngine;

namespace JiraiyaMod
{
    public static class NativeIcons
    {
        /// <summary>
        /// canvas and ink are scratch state that Make replaces on each call.
        /// </summary>
        static Texture2D canvas; static Color ink; const int N = 128;
        /// <summary>
        /// For each pixel from 4 to 123 the point is projected onto the segment, clamped to its
        /// ends, and ink is blended by coverage width+.6-distance clamped to 0..1. With width 3, a
        /// pixel 3 away gets .6 and one 3.6 away gets none. The outer 4-pixel strip is never
        /// touched.
        /// </summary>
        static void Line(Vector2 a, Vector2 b, float width)
        {
            for (int y = 4; y < 124; y++) for (int x = 4; x < 124; x++)
                {
                    var p = new Vector2(x, y); var f = Mathf.Clamp01(Vector2.Dot(p - a, b - a) / (b - a).sqrMagnitude);
                    var v = Mathf.Clamp01(width + .6f - Vector2.Distance(p, Vector2.Lerp(a, b, f)));
                    if (v > 0) canvas.SetPixel(x, y, Color.Lerp(canvas.GetPixel(x, y), ink, v));
                }
        }
        /// <summary>
        /// A circle is drawn as 100 straight segments around the centre.
        /// </summary>
        static void Ring(Vector2 p, float radius, float width)
        { for (int i = 0; i < 100; i++) { float a = i * Mathf.PI * 2 / 100, b = (i + 1) * Mathf.PI * 2 / 100; Line(p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, p + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius, width); } }
        /// <summary>
        /// A teardrop: two strokes run from the tip to points .65*size out and .25*size below (x,
        /// y), closed by a 30-segment lower half-arc from angle π to 2π.
        /// </summary>
        static void Drop(float x, float y, float size)
        { var tip = new Vector2(x, y + size); var l = new Vector2(x - size * .65f, y - size * .25f); var r = new Vector2(x + size * .65f, y - size * .25f); Line(tip, l, 3f); Line(tip, r, 3f); for (int i = 0; i < 30; i++) { float a = Mathf.PI + i * Mathf.PI / 30f, b = Mathf.PI + (i + 1) * Mathf.PI / 30f; Line(new Vector2(x, y - size * .25f) + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * size * .65f, new Vector2(x, y - size * .25f) + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * size * .65f, 3f); } }
        static void Toad()
        {
            // Texture y grows upward, so the eye rings at y 86 sit above the body ring centred at
            // 60.
            Ring(new Vector2(64, 60), 29, 3); Ring(new Vector2(45, 86), 10, 3); Ring(new Vector2(83, 86), 10, 3);
            Line(new Vector2(46, 55), new Vector2(82, 55), 3); Line(new Vector2(40, 40), new Vector2(23, 23), 5); Line(new Vector2(88, 40), new Vector2(105, 23), 5);
        }
        public static Sprite Make(string role)
        {
            // Skills ask for "skill_" + key; apart from the needle, the drawings go by the bare key.
            if (role != "skill_needle" && role.StartsWith("skill_")) role = role.Substring(6);
            canvas = new Texture2D(N, N, TextureFormat.RGBA32, false);
            // "fire" and "goemon" share orange, "sage" and "kata" share salmon, and any other role
            // gets the pale blue default.
            ink = role == "oil" ? new Color(.95f, .7f, .25f) : role == "fire" || role == "goemon" ? new Color(1f, .45f, .12f) : role == "song" ? new Color(.8f, .55f, 1f) : role == "sage" || role == "kata" ? new Color(1f, .48f, .35f) : new Color(.65f, .9f, 1f);
            // r falls from 1 at the centre to about 0 at the corners, since 64√2 is about 90.5, so
            // the background darkens outward.
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
                {
                    float r = 1f - Vector2.Distance(new Vector2(x, y), Vector2.one * 64) / 90f;
                    canvas.SetPixel(x, y, new Color(.025f + r * .035f, .04f + r * .055f, .065f + r * .08f));
                }
            // The frame is drawn at half ink, which also halves alpha and so halves blend
            // strength, and the full colour is restored afterwards.
            var old = ink; ink *= .5f; Line(new Vector2(5, 5), new Vector2(123, 5), 1); Line(new Vector2(123, 5), new Vector2(123, 123), 1); Line(new Vector2(123, 123), new Vector2(5, 123), 1); Line(new Vector2(5, 123), new Vector2(5, 5), 1); ink = old;
            if (role == "primary" || role == "kata")
            {
                // In this spiral the radius is the angle times 2.2, and 160 steps of .1 rad end
                // near 35 pixels from the centre.
                for (int i = 1; i < 160; i++) { float a = i * .1f, b = (i - 1) * .1f; Line(Vector2.one * 64 + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * a * 2.2f, Vector2.one * 64 + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * b * 2.2f, 3); }
                Ring(Vector2.one * 64, 43, 2);
            }
            else if (role == "oil") { Drop(46, 62, 28); Drop(88, 69, 16); Line(new Vector2(24, 24), new Vector2(104, 24), 3); }
            else if (role == "fire" || role == "goemon")
            {
                var pts = new[] { new Vector2(26, 28), new Vector2(20, 57), new Vector2(43, 80), new Vector2(47, 57), new Vector2(73, 109), new Vector2(76, 66), new Vector2(102, 87), new Vector2(105, 46), new Vector2(90, 25), new Vector2(26, 28) };
                for (int i = 1; i < pts.Length; i++) Line(pts[i - 1], pts[i], 4);
                // Goemon adds three strokes in cyan, gold and white above the shared flame
                // outline.
                if (role == "goemon") { ink = Color.cyan; Line(new Vector2(22, 14), new Vector2(48, 46), 3); ink = new Color(.95f, .7f, .25f); Line(new Vector2(64, 10), new Vector2(64, 52), 3); ink = Color.white; Line(new Vector2(106, 14), new Vector2(80, 46), 3); }
            }
            else if (role == "hair")
            {
                ink = Color.white;
                // Five strands fan out from the top: the offset (b-2)*y*20 reaches ±40 pixels at
                // the bottom, with a sine wobble.
                for (int b = 0; b < 5; b++) for (int s = 1; s < 24; s++) { float y = s / 23f, py = (s - 1) / 23f; Line(new Vector2(64 + (b - 2) * y * 20, 20 + y * 85 + Mathf.Sin(y * 6 + b) * 7), new Vector2(64 + (b - 2) * py * 20, 20 + py * 85 + Mathf.Sin(py * 6 + b) * 7), 2); }
            }
            else if (role == "skill_needle" || role == "needle_shelter" || role == "needle_fire")
            {
                ink = Color.white; bool fire = role == "needle_fire"; Vector2 hub = fire ? new Vector2(40, 34) : new Vector2(64, 30);
                // Spokes alternate long and thick with short and thin; the fire version uses 13
                // spokes from an off-centre hub over -.2 to 2.1 rad, and the others use 17 over
                // slightly more than a half turn.
                int count = fire ? 13 : 17; for (int a = 0; a < count; a++) { float t = fire ? Mathf.Lerp(-.2f, 2.1f, a / (float)(count - 1)) : Mathf.Lerp(-.05f, Mathf.PI + .05f, a / (float)(count - 1)); float len = (a % 2 == 0 ? 52 : 38) * (fire ? 1.05f : 1); Vector2 d = new Vector2(Mathf.Cos(t), Mathf.Sin(t)); Line(hub + d * 12, hub + d * len, a % 2 == 0 ? 3.2f : 2.2f); }
                if (!fire) { for (int s = 0; s < 60; s++) { float a = s / 60f * Mathf.PI; Line(hub + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 24, hub + new Vector2(Mathf.Cos(a + .06f), Mathf.Sin(a + .06f)) * 24, 3); } if (role == "needle_shelter") { ink = new Color(.65f, .9f, 1f); Ring(hub + new Vector2(0, 10), 8, 2); } }
                else { ink = new Color(.85f, .95f, 1f); for (int i = 0; i < 7; i++) { float x = 46 + i * 9; Line(new Vector2(70, x), new Vector2(120, x + 6 + i), 1.4f); } }
            }
            else if (role == "song") { Ring(Vector2.one * 64, 15, 4); Ring(Vector2.one * 64, 30, 3); Ring(Vector2.one * 64, 47, 2); }
            else
            {
                // Any role not matched above, including unknown ones, gets the toad; "bunta",
                // "leap" and "sage" add their own marks on top.
                Toad(); if (role == "bunta") { ink = Color.white; Line(new Vector2(25, 17), new Vector2(106, 107), 4); } if (role == "leap") { Line(new Vector2(58, 105), new Vector2(64, 116), 3); Line(new Vector2(64, 116), new Vector2(70, 105), 3); }
                if (role == "sage") { ink = new Color(.9f, .15f, .1f); Line(new Vector2(45, 73), new Vector2(40, 51), 4); Line(new Vector2(83, 73), new Vector2(88, 51), 4); }
            }
            // Apply uploads the SetPixel changes; without it the sprite would not show the
            // drawing.
            canvas.Apply(); canvas.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(canvas, new Rect(0, 0, N, N), Vector2.one * .5f);
        }
    }
}
