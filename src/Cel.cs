using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Cel forms: toon-shaded textures for flames, wind and a flood, banded with hard edges and flat fills rather
    /// than smooth gradients.
    /// </summary>
    public static class Cel
    {
        private static Texture2D oil, fire, wind, flood, coreTex;
        private static Material oilM, fireM, windM, floodM, coreM;

        /// <summary>
        /// Banded ribbon texture: hard edge, mid and core bands across the width, streaks running along it, and a
        /// thin band at the rim fading the alpha out so the edge has no hard seam.
        /// </summary>
        private static Texture2D Make(Color edge, Color mid, Color core, Color streak, float edgeAlpha = 1f)
        {
            const int W = 128;
            const int H = 256;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, true);
            var px = new Color[W * H];
            float[] streakAt = { -0.62f, -0.30f, 0.05f, 0.36f, 0.66f };
            float[] streakSeed = { 0f, 0.37f, 0.71f, 0.19f, 0.53f };
            int[] streakRows = { 3, 4, 5, 3, 4 };
            for (int y = 0; y < H; y++)
            {
                float d = y / (float)H;
                for (int x = 0; x < W; x++)
                {
                    // Maps the column to -1..1 across the width. Dividing by W - 1 puts the outer
                    // columns at exactly -1 and 1, and a is the distance from the centre line.
                    float c = x / (W - 1f) * 2f - 1f;
                    float a = Mathf.Abs(c);
                    // Bands by distance from the centre: core under 0.30, mid up to 0.64, edge up
                    // to 0.9, transparent beyond.
                    Color colour = a > 0.9f ? new Color(edge.r, edge.g, edge.b, 0f)
                        : a > 0.64f ? edge : (a > 0.30f ? mid : core);
                    for (int s = 0; s < streakAt.Length; s++)
                    {
                        // Each streak is a column within 0.035 of its position, about two pixels
                        // either side at 128 pixels wide.
                        if (Mathf.Abs(c - streakAt[s]) > 0.035f)
                        {
                            continue;
                        }
                        // Whole-number row counts repeat each streak an exact number of times down
                        // the texture, so it tiles without a seam under the repeat wrap along V.
                        // Each dash covers 55% of its cycle and is brightest in its middle.
                        float phase = Mathf.Repeat(d * streakRows[s] + streakSeed[s], 1f);
                        if (phase < 0.55f)
                        {
                            colour = Color.Lerp(colour, streak, 0.8f * Mathf.Sin(phase / 0.55f * Mathf.PI));
                        }
                    }
                    // an outer band fading the ramp toward the edge alpha
                    float alpha = a > 0.9f ? 0f : Mathf.Clamp01((0.9f - a) / 0.03f) * (a > 0.64f ? edgeAlpha : colour.a);
                    colour.a = alpha;
                    px[y * W + x] = colour;
                }
            }
            t.SetPixels(px);
            // Apply(true) rebuilds the mipmaps requested when the texture was created.
            t.Apply(true);
            // Clamped across, so the transparent rim does not wrap into the opposite edge.
            // Repeated along, so the scrolling UVs tile.
            t.wrapModeU = TextureWrapMode.Clamp;
            t.wrapModeV = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        private static Material Mat(Texture2D tex, int queue = 3010)
        {
            var m = Vfx.Transparent();
            m.mainTexture = tex;
            // Lower queues draw first: flood 3005, wind 3006, fire 3008, oil 3010, cores 3020. The
            // flood therefore sits behind every stream and each core draws over its sheath.
            m.renderQueue = queue;
            return m;
        }

        /// <summary>Golden oil stream.</summary>
        public static Material Oil
        {
            get
            {
                // Built on first use, and built again if the material has been destroyed.
                if (!oilM)
                {
                    oil = Make(new Color(0.66f, 0.44f, 0.13f), new Color(0.97f, 0.8f, 0.4f), new Color(1f, 0.95f, 0.74f), new Color(1f, 1f, 0.92f));
                    oilM = Mat(oil, 3010);
                }
                return oilM;
            }
        }

        /// <summary>Fire stream - hot orange edge with yellow streaks running through it.</summary>
        public static Material Fire
        {
            get
            {
                if (!fireM)
                {
                    fire = Make(new Color(0.7f, 0.13f, 0.03f), new Color(1f, 0.4f, 0.06f), new Color(1f, 0.66f, 0.2f), new Color(1f, 0.88f, 0.55f));
                    fireM = Mat(fire, 3008);
                }
                return fireM;
            }
        }

        /// <summary>Wind stream - pale blue with lines running through it like brush strokes.</summary>
        public static Material Wind
        {
            get
            {
                if (!windM)
                {
                    wind = Make(new Color(0.52f, 0.7f, 0.9f, 0.9f), new Color(0.82f, 0.92f, 1f, 0.95f), new Color(1f, 1f, 1f, 1f), new Color(0.75f, 0.9f, 1f), 0.9f);
                    windM = Mat(wind, 3006);
                }
                return windM;
            }
        }

        /// <summary>The flood - an orange banded surface drawn behind the streams.</summary>
        public static Material Flood
        {
            get
            {
                if (!floodM)
                {
                    flood = Make(new Color(0.7f, 0.28f, 0.04f), new Color(1f, 0.57f, 0.1f), new Color(1f, 0.83f, 0.34f), new Color(1f, 0.95f, 0.72f));
                    floodM = Mat(flood, 3010);
                    floodM.renderQueue = 3005;
                }
                return floodM;
            }
        }

        /// <summary>Each stream's hot core: a second banded ribbon inside the first, lighter and faster.</summary>
        public static Material Core
        {
            get
            {
                if (!coreM)
                {
                    // A zero-alpha edge colour and an edgeAlpha of zero leave the outer band
                    // invisible, so only the mid and core bands show. It is white, so the tint on
                    // each beam's copy sets the colour.
                    coreTex = Make(new Color(1f, 1f, 1f, 0f), new Color(1f, 1f, 1f, 0.7f), Color.white, new Color(1f, 1f, 1f, 0.6f), 0f);
                    coreM = Mat(coreTex, 3010);
                    coreM.renderQueue = 3020;
                }
                return coreM;
            }
        }

        /// <summary>Camera the ribbons face when set, taking precedence over the scene camera.</summary>
        public static Camera Override;

        private static int viewFrame = -1;
        private static Camera viewCam;

        /// <summary>
        /// Override wins. Otherwise the first active camera rig with a scene camera is used and
        /// cached for the rest of the frame, with Camera.main as the fallback. A missing result is
        /// searched for again on the next call.
        /// </summary>
        public static Camera View()
        {
            if (Override)
            {
                return Override;
            }
            if (viewFrame == Time.frameCount && viewCam)
            {
                return viewCam;
            }
            viewFrame = Time.frameCount;
            viewCam = null;
            foreach (var candidate in CameraRigController.readOnlyInstancesList)
            {
                if (candidate && candidate.isActiveAndEnabled && candidate.sceneCam)
                {
                    viewCam = candidate.sceneCam;
                    break;
                }
            }
            if (!viewCam)
            {
                viewCam = Camera.main;
            }
            return viewCam;
        }
    }
}
