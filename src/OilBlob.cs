/*
 * Builds, caches and hands out the shared meshes and materials for an oil-glob effect, and
 * assembles them into object hierarchies. The public static fields are tuning values that the
 * getters and builders read. Each texture getter rebuilds its procedural texture only when a float
 * fingerprint of the fields it uses changes, and most getters reapply colors on every access.
 * BuildParts hangs the visible parts under a root, Flight creates that root with an OilBlobFlight
 * component, and Spit spawns a one-shot burst whose glob OilSpit animates. Every cached object is
 * static and shared by all callers, so editing one affects every part already built from it.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod {
  // The oil spell shows as a teardrop: a glob with a tail stretched behind it along its travel
  // path, drawn in the 3D world.
  //   body  = the teardrop mesh, opaque deferred, shaded by a dark core ramp + amber emission ramp.
  //   shell = the translucent oil around it: a radial core -> feather -> fade map.
  //   glint = small bright specks over the surface (glint + streak).
  //   rim   = an optional amber ring quad around the silhouette.
  public static class OilBlob {
    /// <summary>
    /// Multiplies trail width, trail offset and drip emitter radius in BuildParts; the meshes
    /// themselves stay unit-sized, built from the 0.5-radius sphere.
    /// </summary>
    public static float Size = 0.46f;        // world size of the glob
    public static float RevealDistance = 1.2f;
    /// <summary>
    /// Read by Tear: rear vertices are stretched by up to 1 + TailLength, so at 0.55 the rear pole
    /// moves from z -0.5 to -0.775.
    /// </summary>
    public static float TailLength = 0.55f;  // how far the tail is stretched
    /// <summary>
    /// Also read by Tear: at the rear pole the cross-section is scaled by 1 - TailTaper, which is
    /// 0.45 at the default.
    /// </summary>
    public static float TailTaper = 0.55f;   // the tail's width collapses toward its tip
    /// <summary>
    /// BuildParts creates the shell only when this is above zero; RimOn gates the rim the same way.
    /// </summary>
    public static float ShellOn = 1f;         // the translucent shell
    public static float ShellScale = 1f;
    public static float CoreScale = 0.74f;
    public static float ShellCoreA = 0.55f;  // shell core opacity — translucent
    public static float ShellFeather = 0.5f; // where the fringe begins, in radius
    public static float ShellInR = 0.36f, ShellInG = 0.17f, ShellInB = 0.03f;  // dark burnt-orange seed
    public static float ShellOutR = 1f, ShellOutG = 0.6f, ShellOutB = 0.16f;   // brighter orange-amber edge
    public static float DropR = 0.62f, DropG = 0.33f, DropB = 0.06f; public static float DropEm = 0.8f; // drip color and emission
    public static float RippleAmp = 0.11f;
    public static float RippleHz = 3.2f;
    public static float BodyR = 0.24f, BodyG = 0.12f, BodyB = 0.03f;  // body color
    public static float EmR = 0.9f,  EmG = 0.5f,  EmB = 0.12f;       // the amber emission
    public static float EmPower = 0.5f;
    public static float EmMask = 0.2f;
    public static float SpecStrength = 1f;   // deferred _SpecularStrength
    public static float SpecExponent = 90f;  // higher exponent = tighter highlight
    public static float ShadeTop = 1f, ShadeBottom = 0.55f;
    public static float FresnelOn = 1f, FresnelPower = 2.4f, FresnelBoost = 1.6f;
    public static float FresR = 1f, FresG = 0.55f, FresB = 0.12f; // fresnel ramp tint
    public static float EdgeStart = 0.35f, EdgePow = 1.3f, EdgeBase = 0.05f;  // radial amber emission ramp
    public static float CoreShade = 0.45f;   // dark core of the shading ramp
    public static float RimOn = 0f;          // the amber rim quad — off by default
    public static float RimInner = 0.58f;     // in silhouette-radius units
    public static float RimPeak = 0.88f;
    public static float RimOuter = 0.97f;
    public static float RimAlpha = 0.42f;
    public static float RimForward = 1.05f;
    public static float RimR = 1f, RimG = 0.5f, RimB = 0.1f;

    // glint: two tiny specks riding the silhouette
    public static float GlintOut = 1.0f;
    public static float GlintSize = 0.16f, GlintLift = 0.55f, GlintEm = 3f;
    public static float StreakSize = 0.11f;
    public static float WobbleAmp = 0.2f;
    public static float WobbleHz = 7f;
    public static float WobbleSpin = 160f;
    public static float LaunchStretch = 0.45f;

    public static float TrailTime = 0.06f;
    public static float TrailWidth = 0.8f;   // ×Size
    public static float TrailAlpha = 0.3f;
    public static float TrailR = 0.85f, TrailG = 0.48f, TrailB = 0.12f;
    public static float TrailBack = 0.35f;   // trail sits this far behind the glob (×Size)

    // mesh drip particles
    public static float DropRate = 90f;
    public static float DropSizeMin = 0.07f, DropSizeMax = 0.14f, DropLife = 0.35f, DropGravity = 1.4f;

    public static float SpitDrops = 12f, SpitSpeedMin = 5f, SpitSpeedMax = 11f;
    public static float SpitGlob = 0.32f, SpitTime = 0.14f;
    public static float SplatDrops = 26f, SplatSpeedMin = 4.5f, SplatSpeedMax = 9.5f;
    public static float SplatSizeMin = 0.05f, SplatSizeMax = 0.13f, SplatUp = 0.32f, SplatGravity = 1.6f, SplatLife = 0.38f;
    public static float SheetStart = 0.4f, SheetRadius = 2.8f, SheetGrow = 0.14f, SheetFade = 0.4f, SheetAlpha = 1f;
    public static float PoolR = 0.86f, PoolG = 0.48f, PoolB = 0.1f;
    public static float PuddleGrow = 0.25f, PuddleStart = 0.4f;        // lingering ground puddle

    static Material blob, glint, trail, rimMat, shell, drop;
    static Texture2D shellTex;
    static Mesh rimQuad, sphere, tear, sheet;
    static Texture2D rimTex;
    static Texture2D fresRamp, shadeTex, bandTex, emTex;
    static Color fresShown;
    /// <summary>
    /// Fingerprints of the fields each texture was last built from; -1 makes the first access
    /// rebuild.
    /// </summary>
    static float shellShown = -1f, rimShown = -1f, emShown = -1f, shadeShown = -1f;
    static float tearBuilt = -1f;

    public static Material Shell {
      get {
        if (!shell) { shell = Vfx.Transparent(); shell.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back); shell.renderQueue = 3005; }
        // Packs the shell fields into one float as a change check; a field edit that changes this
        // sum triggers a rebuild on the next access.
        var code = ShellCoreA * 1000f + ShellFeather * 100f + ShellInR * 10f + ShellOutG
                   + ShellInG * 0.1f + ShellOutR * 0.01f + ShellInB * 0.03f + ShellOutB * 0.003f;
        if (!shellTex || shellShown != code) {
          shellShown = code;
          if (!shellTex) shellTex = new Texture2D(4, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
          // 4 columns by 64 rows; pixel index is row * 4 + column, so only the row (radius)
          // varies.
          var px = new Color[256]; // texture y = radius r 0..1; x never varies
          const int h = 64;
          for (var y = 0; y < h; y++) {
            var r = y / (float)(h - 1);
            // Color stays at the inner seed up to r 0.15 and reaches the outer edge color at r
            // 0.9.
            var rgb = Color.Lerp(new Color(ShellInR, ShellInG, ShellInB), new Color(ShellOutR, ShellOutG, ShellOutB), Mathf.SmoothStep(0f, 1f, (r - 0.15f) / 0.75f));
            // core opacity fading past the feather, plus a warm ring near the edge
            var a = ShellCoreA * (1f - Mathf.SmoothStep(0f, 1f, (r - ShellFeather) / (1f - ShellFeather)))
                    + 0.25f * Mathf.Exp(-Mathf.Pow((r - 0.8f) / 0.12f, 2f));
            // The ring adds on top of the core, so the sum can pass 1 when ShellCoreA is high;
            // clamping keeps it a valid alpha.
            rgb.a = Mathf.Clamp01(a);
            for (var x = 0; x < 4; x++) px[y * 4 + x] = rgb;
          }
          shellTex.SetPixels(px);
          shellTex.Apply();
          shell.mainTexture = shellTex;
          shell.SetTexture("_MainTex", shellTex);
        }
        // Reset on every access, so a tint set elsewhere on this shared material is overwritten.
        shell.SetColor("_TintColor", Color.white);
        shell.color = Color.white;
        return shell;
      }
    }
    // mesh-drip tint, shared by every drip system (drips / spit)
    public static Material Drop {
      get {
        if (!drop) {
          drop = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
          drop.SetFloat("_SpecularStrength", 1f); drop.SetFloat("_SpecularExponent", 60f);
        }
        // Reapplied on every read, so edits to the drop fields reach every drip system that shares
        // this material.
        drop.color = new Color(DropR, DropG, DropB);
        drop.SetColor("_EmColor", new Color(DropR * 0.8f, DropG * 0.75f, DropB * 0.6f)); drop.SetFloat("_EmPower", DropEm);
        return drop;
      }
    }
    public static Material Rim {
      get {
        // Rim color and alpha are left out because they go through the tint below, not the
        // texture.
        var code = RimInner * 100f + RimPeak * 10f + RimOuter;
        if (!rimMat) { rimMat = Vfx.Transparent(); rimMat.renderQueue = 3010; } // on top of body/shell
        if (!rimTex || rimShown != code) {
          rimShown = code;
          if (!rimTex) rimTex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
          var px = new Color[128 * 128];
          for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++) {
              // Distance from the texture centre, normalized so the middle of an edge maps to
              // RimOuter; a pixel 32 texels out gives 0.5 × 0.97 ≈ 0.485.
              var r = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(64, 64)) / 64f * RimOuter;
              // Alpha rises from 0 at RimInner to 1 at RimPeak, then falls to 0 at RimOuter;
              // Max(0.01) keeps a zero-width band from dividing by zero, and corners past RimOuter
              // clamp to 0.
              var rim = r < RimPeak ? Mathf.SmoothStep(0f, 1f, (r - RimInner) / Mathf.Max(0.01f, RimPeak - RimInner))
                                    : 1f - Mathf.SmoothStep(0f, 1f, (r - RimPeak) / Mathf.Max(0.01f, RimOuter - RimPeak));
              px[y * 128 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(rim));
            }
          rimTex.SetPixels(px);
          rimTex.Apply();
          rimMat.mainTexture = rimTex;
          rimMat.SetTexture("_MainTex", rimTex);
        }
        var rgb = new Color(RimR, RimG, RimB, RimAlpha);
        rimMat.SetColor("_TintColor", rgb);
        rimMat.color = rgb;
        return rimMat;
      }
    }

    // 4-vertex quad: UV (0,0) -> (1,1) once
    public static Mesh RimQuad() {
      if (rimQuad) return rimQuad;
      rimQuad = new Mesh() { name = "Jiraiya oil rim quad" };
      rimQuad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
      rimQuad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
      rimQuad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
      // Both triangles wind clockwise when viewed from negative z.
      rimQuad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
      rimQuad.RecalculateBounds();
      return rimQuad;
    }
    // smooth oil sphere — glint / streak
    public static Mesh Sphere() {
      if (!sphere) {
        // The primitive is created only to borrow Unity's built-in sphere mesh; the GameObject is
        // destroyed at once, while the built-in mesh asset remains.
        var s = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphere = s.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(s);
      }
      return sphere;
    }
    // teardrop = sphere stretched along its travel axis (-z), built from the sphere
    public static Mesh Tear() {
      // Defaults give 0.55 × 7 + 0.55 = 4.4; the mesh is rebuilt only when this value changes.
      var code = TailLength * 7f + TailTaper;
      if (tear && tearBuilt == code) return tear;
      tearBuilt = code;
      var s = Sphere();
      // Mesh.vertices returns a copy, so deforming v leaves the shared sphere mesh untouched.
      var v = s.vertices;
      for (var i = 0; i < v.Length; i++) {
        if (v[i].z < 0) { // taper the rear half only, narrowing toward the rear point
          // t is 0 at the equator and 1 at the rear pole; at z -0.25, t is 0.5, z becomes -0.319
          // and the width scale is 1 - 0.55 × 0.25 ≈ 0.86.
          var t = Mathf.Clamp01(-v[i].z / 0.5f);
          v[i].z *= 1f + TailLength * t;                  // elongate the tail
          var k = 1f - TailTaper * t * t;
          v[i].x *= k;
          v[i].y *= k;
        }
      }
      // A second, undeformed copy, so the UVs follow the sphere directions rather than the
      // stretched shape.
      var normals = s.vertices; // directions from the center of the original sphere
      var uv = new Vector2[v.Length];
      // v is 1 at the equator and 0 at both poles, which selects the t = 1 and t = 0 ends of the
      // shading and emission ramps read by Blob.
      for (var i = 0; i < uv.Length; i++) { var n = normals[i].normalized; uv[i] = new Vector2(0.5f, 1f - Mathf.Abs(n.z)); }
      var cols = new Color[v.Length];
      for (var i = 0; i < cols.Length; i++) cols[i] = Color.white;
      // The same Mesh object is refilled, so MeshFilters already holding it pick up the new shape.
      if (!tear) tear = new Mesh { name = "Jiraiya oil teardrop" };
      tear.vertices = v;
      tear.uv = uv;
      tear.colors = cols;
      tear.triangles = s.triangles;
      // Normals come from the deformed positions, so lighting follows the tail.
      tear.RecalculateNormals();
      tear.RecalculateBounds();
      return tear;
    }
    public static Material Blob {
      get {
        if (!blob) blob = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
        var edge = new Color(FresR, FresG, FresB);
        // Rebuilt only when the fresnel color changes.
        if (!fresRamp || fresShown != edge) {
          fresShown = edge;
          if (!fresRamp) fresRamp = new Texture2D(64, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
          // 64 columns by 4 rows, indexed row * 64 + column, so t runs along the texture's u.
          var rf = new Color[256];
          for (var x = 0; x < 64; x++) {
            var t = x / 63f; // black core -> amber -> warm cream lip
            // Black until t 0.2, full edge color from t 0.8; over the last 12% it blends up to
            // half way toward cream.
            var hot = Color.Lerp(Color.black, edge, Mathf.SmoothStep(0f, 1f, (t - 0.2f) / 0.6f));
            hot = Color.Lerp(hot, new Color(1f, 0.85f, 0.5f), Mathf.Clamp01((t - 0.88f) / 0.12f) * 0.5f);
            for (var y = 0; y < 4; y++) rf[y * 64 + x] = hot;
          }
          fresRamp.SetPixels(rf);
          fresRamp.Apply();
        }
        // CoreShade is in this fingerprint because the shade ramp is rebuilt together with the
        // emission ramp.
        var emcode = EdgeStart * 100f + EdgePow * 10f + EdgeBase + CoreShade * 1000f;
        if (!emTex || emShown != emcode) {
          emShown = emcode;
          if (!emTex) emTex = new Texture2D(4, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
          if (!shadeTex) shadeTex = new Texture2D(4, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
          var ramp = new Color[256];   // EMISSION: the amber ramp
          var shade = new Color[256];  // SHADING: dark core brightening toward the edge
          for (var x = 0; x < 64; x++) {
            var t = x / 63f;
            // Defaults: 0.05 up to t 0.35, then rising to 1 at t 1; EdgePow 1.3 holds the rise
            // back near its start.
            var em = EdgeBase + (1f - EdgeBase) * Mathf.Pow(Mathf.SmoothStep(0f, 1f, (t - EdgeStart) / (1f - EdgeStart)), EdgePow);
            var sh = Mathf.Lerp(CoreShade, 1f, t);       // dark gradient: core -> rim
            // Index x * 4 + y on a 4-wide texture puts t along the rows, matching the v that Tear
            // writes.
            for (var y = 0; y < 4; y++) { ramp[x * 4 + y] = new Color(em, em, em, 1f); shade[x * 4 + y] = new Color(sh, sh, sh, 1f); }
          }
          emTex.SetPixels(ramp);
          emTex.Apply();
          shadeTex.SetPixels(shade);
          shadeTex.Apply();
          shadeShown = -2f; // shade ramp changed — re-apply it
        }
        blob.mainTexture = shadeTex;       // SHADING reads the dark core ramp
        blob.SetTexture("_EmTex", emTex);  // EMISSION reads the amber ramp
        _ = FresnelOn;
        // Fresnel emission is switched off here on every access, whatever FresnelOn holds.
        blob.SetFloat("_FEON", 0f);
        blob.SetColor("_EmColor", new Color(EmR, EmG, EmB));
        blob.SetFloat("_EmPower", EmPower);
        blob.DisableKeyword("FRESNEL_EMISSION");
        blob.color = new Color(BodyR, BodyG, BodyB);
        blob.SetFloat("_SpecularStrength", SpecStrength);
        blob.SetFloat("_SpecularExponent", SpecExponent);
        return blob;
      }
    }

    public static Material Glint {
      get {
        if (!glint) {
          // deferred body so the specks are lit and write into the opaque scene
          glint = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
          // Set only at creation, since nothing later changes it.
          glint.SetFloat("_SpecularStrength", 0f); // never specular
        }
        glint.color = Color.white;
        glint.SetColor("_EmColor", new Color(1f, 0.95f, 0.85f));
        glint.SetFloat("_EmPower", GlintEm);
        return glint;
      }
    }

    public static Material Trail {
      get {
        if (!trail) {
          trail = Vfx.Transparent();
          // sine-power band across the trail ribbon
          bandTex = new Texture2D(4, 32, TextureFormat.RGBA32, false);
          var bp = new Color[128];
          for (var y = 0; y < 32; y++) {
            // Alpha is near 0 at both ribbon edges (about 0.027 on the first row) and 1 at the
            // centre.
            var a = Mathf.Pow(Mathf.Sin(Mathf.PI * (y + 0.5f) / 32f), 1.2f);
            for (var x = 0; x < 4; x++) bp[y * 4 + x] = new Color(1f, 1f, 1f, a); // white, so the tint stays clean
          }
          bandTex.SetPixels(bp);
          bandTex.Apply();
          bandTex.wrapMode = TextureWrapMode.Clamp;
          trail.mainTexture = bandTex;
          trail.SetTexture("_MainTex", bandTex);
        }
        return trail;
      }
    }

    // the splash sheet: a flat star-shaped fan on the ground, opaque center fading out at the rim
    public static Mesh Sheet() {
      if (sheet) return sheet;
      const int segments = 36;
      // One centre vertex, one inner ring and one rim ring: 1 + 36 + 36 = 73 vertices.
      var v = new Vector3[1 + segments * 2];
      var cols = new Color[v.Length];
      // Three triangles per segment: a centre fan wedge and two forming the quad between the
      // rings.
      var tri = new int[segments * 9];
      cols[0] = Color.white;
      for (var i = 0; i < segments; i++) {
        var a = i * Mathf.PI * 2f / segments;
        // Even segments reach full radius and odd ones 0.72, giving the star lobes; the sine
        // factor jitters each between 0.92 and 1.08.
        var scale = (i % 2 == 0 ? 1f : 0.72f) * (0.92f + 0.16f * Mathf.Sin(i * 2.7f)); // star lobes + jitter
        var u = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        v[1 + i] = u * 0.55f * scale;                 // inner ring
        v[1 + segments + i] = u * scale;              // rim
        cols[1 + i] = new Color(1, 1, 1, 0.85f);
        // Alpha goes 1 at the centre, 0.85 on the inner ring and 0 at the rim, so vertex colors
        // produce the fade.
        cols[1 + segments + i] = new Color(1, 1, 1, 0f);
        // Wraps the last segment back to the first so the fan closes.
        var n = (i + 1) % segments;
        var o = i * 9;
        tri[o + 0] = 0; tri[o + 1] = 1 + n; tri[o + 2] = 1 + i;
        tri[o + 3] = 1 + i; tri[o + 4] = 1 + n; tri[o + 5] = 1 + segments + i;
        tri[o + 6] = 1 + n; tri[o + 7] = 1 + segments + n; tri[o + 8] = 1 + segments + i;
      }
      var uv = new Vector2[v.Length];
      // Every UV sits at the texture centre, so the whole sheet samples one texel and its shape
      // comes only from vertex colors.
      for (var i = 0; i < uv.Length; i++) uv[i] = Vector2.one * 0.5f;
      sheet = new Mesh { name = "Jiraiya oil splash sheet" };
      sheet.vertices = v;
      sheet.colors = cols;
      sheet.uv = uv;
      sheet.triangles = tri;
      sheet.RecalculateBounds();
      return sheet;
    }

    // builds every shared material and mesh up front
    public static void Warm() {
      // Reading each getter is what creates and configures it; the results are discarded. The rim
      // material and quad are not built here.
      _ = Blob; _ = Glint; _ = Trail; _ = Shell; _ = Drop;
      Sphere();
      Tear();
      Sheet();
    }

    // The glob that lives on the player's hand — the root holds position/rotation,
    // OilBlobFlight owns the visible part.
    public static GameObject Flight(Transform parent) {
      var o = new GameObject("Jiraiya oil blob");
      o.transform.SetParent(parent, false);
      o.transform.localPosition = Vector3.zero;
      o.transform.localRotation = Quaternion.identity;
      o.AddComponent<OilBlobFlight>();
      return o;
    }
    /// <summary>
    /// Mesh and material are assigned as shared, so every part built from them changes together;
    /// shadows are off both ways.
    /// </summary>
    static Transform Part(Transform parent, string name, Mesh mesh, Material m) {
      var go = new GameObject(name);
      go.transform.SetParent(parent, false);
      go.AddComponent<MeshFilter>().sharedMesh = mesh;
      var r = go.AddComponent<MeshRenderer>();
      r.sharedMaterial = m;
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      r.receiveShadows = false;
      return go.transform;
    }
    public static void BuildParts(Transform root, out Transform vis, out Transform body, out Transform glintT,
        out Transform streakT, out TrailRenderer tr, out ParticleSystem drops, out Transform rim, out Transform shellT) {
      vis = new GameObject("visual").transform;
      vis.SetParent(root, false);
      body = Part(vis, "oil glob", Tear(), Blob);
      // shellT and rim come back null when their switches are off, so callers must check them.
      shellT = ShellOn > 0f ? Part(vis, "translucent oil shell", Tear(), Shell) : null; // translucent membrane around the core
      rim = RimOn > 0f ? Part(vis, "amber rim", RimQuad(), Rim) : null;
      glintT = Part(vis, "specular glint", Sphere(), Glint);
      streakT = Part(vis, "specular streak", Sphere(), Glint);
      tr = null;
      if (TrailAlpha > 0f) {
        var tgo = new GameObject("oil smear trail");
        tgo.transform.SetParent(vis, false);
        // Defaults put the trail 0.46 × 0.35 ≈ 0.16 units behind the glob.
        tgo.transform.localPosition = Vector3.back * Size * TrailBack;
        tr = tgo.AddComponent<TrailRenderer>();
        tr.sharedMaterial = Trail;
        tr.time = TrailTime;
        tr.startWidth = Size * TrailWidth;
        tr.endWidth = 0.02f;
        tr.minVertexDistance = 0.1f;
        tr.startColor = new Color(TrailR, TrailG, TrailB, TrailAlpha);
        tr.endColor = new Color(TrailR*0.45f, TrailG*0.4f, TrailB*0.4f, 0f);
        // The trail starts switched off and stays that way until something sets emitting.
        tr.emitting = false;
        tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      }
      // mesh drip particles
      drops = MeshDrops(vis, "oil drips", 64);
      var dem = drops.emission;
      dem.rateOverTime = new ParticleSystem.MinMaxCurve(DropRate);
      var dm = drops.main;
      // Defaults give lifetimes between 0.245 and 0.35 seconds.
      dm.startLifetime = new ParticleSystem.MinMaxCurve(DropLife * 0.7f, DropLife);
      dm.startSize = new ParticleSystem.MinMaxCurve(DropSizeMin, DropSizeMax);
      dm.gravityModifier = new ParticleSystem.MinMaxCurve(DropGravity);
      dm.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.5f);
      var shape = drops.shape;
      shape.enabled = true;
      shape.shapeType = ParticleSystemShapeType.Sphere;
      shape.radius = Size*0.3f;
    }
    // drip particles rendered as the shared sphere mesh with the drip material,
    // colliding with the world and dying on contact
    public static ParticleSystem MeshDrops(Transform parent, string name, int max) {
      var go = new GameObject(name);
      go.transform.SetParent(parent, false);
      var ps = go.AddComponent<ParticleSystem>();
      // Stopped and cleared right after creation; with playOnAwake off it stays idle until Play is
      // called.
      ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var dm = ps.main;
      dm.loop = true;
      dm.playOnAwake = false;
      dm.maxParticles = max;
      // World space keeps emitted drops where they fell as the parent moves.
      dm.simulationSpace = ParticleSystemSimulationSpace.World;
      dm.startColor = Color.white;
      var dem = ps.emission;
      dem.rateOverTime = new ParticleSystem.MinMaxCurve(0f); // explicit zero
      var dsh = ps.shape;
      dsh.enabled = false;
      var dsz = ps.sizeOverLifetime;
      dsz.enabled = true;
      // Each particle's size multiplier goes from 0.8 to 1 at a quarter of its life, then shrinks
      // to 0.
      dsz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
          new Keyframe(0,0.8f), new Keyframe(0.25f,1f), new Keyframe(1,0f)));
      var col = ps.collision;
      col.enabled = true;
      col.type = ParticleSystemCollisionType.World;
      col.mode = ParticleSystemCollisionMode.Collision3D;
      col.collidesWith = LayerIndex.world.mask;
      // Losing all lifetime on a hit kills a drop on its first contact with world geometry.
      col.lifetimeLoss = new ParticleSystem.MinMaxCurve(1f);
      col.quality = ParticleSystemCollisionQuality.Medium;
      col.radiusScale = 0.5f;
      var rend = go.GetComponent<ParticleSystemRenderer>();
      rend.renderMode = ParticleSystemRenderMode.Mesh;
      rend.mesh = Sphere();
      rend.sharedMaterial = Drop;
      rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      rend.receiveShadows = false;
      return ps;
    }

    // the camera the player is actually looking through
    public static Camera View() {
      // Returns the scene camera of the first rig that is set and active, otherwise Camera.main.
      var rigs = CameraRigController.readOnlyInstancesList;
      for (var i = 0; i < rigs.Count; i++)
        if (rigs[i] && rigs[i].sceneCam && rigs[i].isActiveAndEnabled) return rigs[i].sceneCam;
      return Camera.main;
    }

    public static void Spit(Vector3 mouth, Vector3 aim) {
      // Aim shorter than 0.1 falls back to world forward, so LookRotation below never gets a
      // near-zero vector.
      aim = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector3.forward;
      var root = new GameObject("Jiraiya oil spit");
      root.transform.position = mouth + aim * 0.2f;
      root.transform.rotation = Quaternion.LookRotation(aim);
      // Everything under the root, glob and particles, is removed after 0.9 s, longer than any
      // droplet's 0.38 s lifetime.
      Object.Destroy(root, 0.9f);
      var gob = Part(root.transform, "spit glob", Tear(), Drop); // the mouth glob, stretches as it flies
      // OilSpit stretches and moves the glob over SpitTime.
      root.AddComponent<OilSpit>().glob = gob;
      var ps = MeshDrops(root.transform, "spit droplets", 24);
      var dm = ps.main;
      dm.loop = false;
      dm.gravityModifier = new ParticleSystem.MinMaxCurve(1.2f); // droplets have their own weight
      ps.Play();
      // The float count is truncated, so 12.7 would emit 12 droplets.
      for (var i = 0; i < (int)SpitDrops; i++) {
        // Spreads each droplet up to 0.28 off the aim before normalizing, giving a cone instead of
        // a line.
        var dir = (aim + Random.insideUnitSphere * 0.28f).normalized;
        ps.Emit(new ParticleSystem.EmitParams {
          position = root.transform.position,
          velocity = dir * Random.Range(SpitSpeedMin, SpitSpeedMax),
          startLifetime = Random.Range(0.2f, 0.38f),
          startSize = Random.Range(0.04f, 0.1f),
        }, 1);
      }
      // a short glowing burst at the mouth
      var burst = Vfx.Particles(root.transform, new Color(0.32f, 0.17f, 0.04f), 0.08f, 0.18f, 0f, 0f);
      var bm = burst.main;
      bm.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.32f);
      bm.simulationSpace = ParticleSystemSimulationSpace.World;
      burst.GetComponent<ParticleSystemRenderer>().sharedMaterial = Vfx.GlowMaterial;
      // Velocity is not normalized, so speeds vary a little around the 2–4 range.
      for (var i = 0; i < 5; i++) burst.Emit(new ParticleSystem.EmitParams {
        position = root.transform.position,
        velocity = (aim + Random.insideUnitSphere * 0.35f) * Random.Range(2f, 4f),
        startLifetime = Random.Range(0.12f, 0.2f),
      }, 1);
    }


  }

  /// <summary>
  /// Animates the spit glob once: it swells and stretches along the root's forward, then is hidden
  /// after SpitTime.
  /// </summary>
  public sealed class OilSpit : MonoBehaviour {
    public Transform glob;
    private float t0;
    void Start() { t0 = Time.time; }
    void LateUpdate() {
      if (!glob) return;
      // k runs from 0 to 1 over SpitTime; Max(0.02) avoids dividing by zero when SpitTime is 0.
      var k = (Time.time - t0) / Mathf.Max(0.02f, OilBlob.SpitTime);
      // The glob is hidden, not destroyed; the root's timed destroy in Spit removes it.
      if (k >= 1f) { glob.gameObject.SetActive(false); return; }
      // Zero at both ends, peaking where k^0.6 is 0.5 (k ≈ 0.315), where len equals SpitGlob, 0.32
      // by default, giving a scale of 0.224 × 0.224 × 0.512.
      var len = OilBlob.SpitGlob * Mathf.Sin(Mathf.PI * Mathf.Pow(k, 0.6f));
      glob.localScale = new Vector3(len * 0.7f, len * 0.7f, len * 1.6f); // elongated along travel
      // Local forward is the aim direction set on the root, so the glob travels 1.1 units along
      // the aim by the time it is hidden.
      glob.localPosition = Vector3.forward * k * 1.1f;
    }
  }
}
