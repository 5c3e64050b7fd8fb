/*
 * A channelled song skill fires once partway through its cast: it plays an effect on every peer,
 * and on the server it buffs, nullifies, stuns and damages everything within 35 units. A corpse
 * builder clones the active visual into a jointed ragdoll, hides the live renderers and resets the
 * body's weapon state. A static queue shared by all corpses keeps at most six. Other parts are a
 * one-time display setting coroutine, a fire field that scales its particles by nearby burning
 * pools and camera distance, and a procedural flame mesh that a parent Flow reshapes.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;
using HG.BlendableTypes;

namespace JiraiyaMod {
public sealed class FrogSong : Cast {
	bool sung;
	FrogSongCue chant;
	public override void OnEnter () { base.OnEnter (); Begin ("Song", 1.25F); chant = FrogSongCue.Begin (characterBody, duration); }
	public override void FixedUpdate () {
		// When the controller goes inactive, only the authority leaves the state. Every peer
		// returns early, so base.FixedUpdate is skipped for that tick.
		if (!controller.Active) { if (isAuthority) outer.SetNextStateToMain (); return; }
		// The sung flag makes the burst fire once, on the first tick at or past 65% of duration.
		// For example, a duration of 1.25 s would fire it at about 0.81 s.
		if (!sung && fixedAge >= duration * 0.65F) {
			sung = true; Vfx.Song (characterBody.corePosition, 35F);
			// The effect plays on every peer; buffs and damage run only on the server. Bosses get
			// the song buff for 3 s with no nullify or stun. Other bodies get it for 5 s, plus 4 s
			// nullified and a 4 s stun. The hit is applied even when the hurt box has no body.
			if (NetworkServer.active) foreach (HurtBox h in Combat.Around (characterBody, characterBody.corePosition, 35F, false)) { CharacterBody c = h.healthComponent.body; if (c) { c.AddTimedBuff (Plugin.SongBuff, c.isBoss ? 3 : 5); if (!c.isBoss) c.AddTimedBuff (RoR2Content.Buffs.Nullified, 4F); } SetStateOnHurt stun = h.healthComponent.GetComponent<SetStateOnHurt> (); if (stun && c && !c.isBoss) stun.SetStun (4F); Combat.Hit (characterBody, h, Combat.Point (h, characterBody.corePosition), 2F, .2F, Vector3.zero, false, DamageSource.Special); }
		} base.FixedUpdate ();
	}
	/// <summary>
	/// The cue is ended before base exit, both when the state finishes and when it is interrupted.
	/// </summary>
	public override void OnExit () { if (chant) chant.End (); base.OnExit (); }
}

// Keeps the hair aligned with its target by shifting this transform by the
// target's offset from the anchor every frame.
public sealed class ManeAttachment : MonoBehaviour {
	public Transform target, anchor;

	void LateUpdate () {
		// Runs in LateUpdate, after animation has posed both transforms, and does nothing if
		// either reference is missing.
		if (target && anchor) transform.position += target.position - anchor.position;
	}
}

// Articulated ragdoll copy of the active visual, built on the debris layer.
// At most six are kept alive and each expires after twelve seconds.
public sealed class Corpse : MonoBehaviour {
	/// <summary>
	/// The queue is shared by every corpse and is FIFO. Spawn trims it to six. An entry that has
	/// already destroyed itself stays queued until dequeued, which is why the dequeue checks it.
	/// </summary>
	static readonly System.Collections.Generic.Queue<Corpse> live = new System.Collections.Generic.Queue<Corpse> ();
	public Rigidbody[] Pieces;
	public bool SageForm;
	float expires;

	public static void Spawn (CharacterBody body, Visual controller, Visual active) {
		if (!body || !active) return;
		JiraiyaRemoteMotion remote = JiraiyaRemoteMotion.For (body);
		// Inherited velocity is capped at 12. For example, (30, 0, 0) becomes (12, 0, 0).
		Vector3 inheritedVelocity = remote ? Vector3.ClampMagnitude (remote.Velocity, 12F) : Vector3.zero;
		// These are disabled before cloning, so the clone copies them in the stopped state.
		active.Player.enabled = false; active.enabled = false;
		MonoBehaviour carry = active.GetComponent<PonyHang> (); if (carry) carry.enabled = false;
		GameObject clone = UnityEngine.Object.Instantiate (active.gameObject, active.transform.position, active.transform.rotation);
		clone.name = "Jiraiya articulated corpse";
		clone.transform.localScale = active.transform.lossyScale;
		// DestroyImmediate is used instead of Destroy so these objects are gone before the later
		// GetComponentsInChildren passes, which run in the same frame and collect renderers and
		// colliders.
		foreach (var spin in clone.GetComponentsInChildren<ChakraSpin> (true)) UnityEngine.Object.DestroyImmediate (spin.gameObject);
		foreach (var particles in clone.GetComponentsInChildren<ParticleSystem> (true)) UnityEngine.Object.DestroyImmediate (particles.gameObject);
		foreach (var trail in clone.GetComponentsInChildren<LineRenderer> (true)) UnityEngine.Object.DestroyImmediate (trail.gameObject);
		foreach (var visual in clone.GetComponentsInChildren<Visual> ()) visual.enabled = false;
		foreach (var animation in clone.GetComponentsInChildren<Animation> ()) animation.enabled = false;
		foreach (var hang in clone.GetComponentsInChildren<PonyHang> ()) hang.enabled = false;
		Corpse q = clone.AddComponent<Corpse> ();
		q.SageForm = active == controller.sage; q.expires = Time.time + 12F;
		// Renderers are forced on because the source visual's renderers may have been hidden.
		foreach (var r in clone.GetComponentsInChildren<Renderer> ()) { r.enabled = true; r.forceRenderingOff = false; }
		// Bones are keyed by the text after the first space, so "X l hand" becomes "l hand". Names
		// with no space are skipped, and duplicate keys keep the first match. Any of the fifteen
		// bones below, or "neck", missing from the map throws at lookup.
		var map = clone.GetComponentsInChildren<Transform> ().Where (t => t.name.Contains (" ")).GroupBy (t => t.name.Substring (t.name.IndexOf (' ') + 1)).ToDictionary (g => g.Key, g => g.First ());
		var bodies = new System.Collections.Generic.Dictionary<string, Rigidbody> ();
		foreach (string n in new [] { "pelvis","spine1","head","l upperarm","l forearm","l hand","r upperarm","r forearm","r hand","l thigh","l calf","l foot","r thigh","r calf","r foot" }) {
			// Torso pieces weigh 10, the head 4 and every limb 2. Continuous detection and high
			// solver counts keep small, light limbs from tunnelling or jittering.
			Transform t = map[n]; t.gameObject.layer = LayerIndex.debris.intVal; Rigidbody rb = t.gameObject.AddComponent<Rigidbody> (); rb.mass = n == "pelvis" || n == "spine1" ? 10F : n == "head" ? 4F : 2F; rb.drag = .15F; rb.angularDrag = 1F; rb.maxAngularVelocity = 9F; rb.maxDepenetrationVelocity = 3F; rb.interpolation = RigidbodyInterpolation.Interpolate; rb.collisionDetectionMode = CollisionDetectionMode.Continuous; rb.solverIterations = 12; rb.solverVelocityIterations = 4; bodies[n] = rb;
			// Each bone picks the next bone down its chain to size its capsule. Hands, feet and
			// the head have no child and get a sphere instead.
			string child = n.EndsWith ("upperarm") ? n.Replace ("upperarm", "forearm") : n.EndsWith ("forearm") ? n.Replace ("forearm", "hand") : n.EndsWith ("thigh") ? n.Replace ("thigh", "calf") : n.EndsWith ("calf") ? n.Replace ("calf", "foot") : n == "pelvis" ? "spine1" : n == "spine1" ? "neck" : null;
			GameObject proxy = new GameObject ("Corpse terrain collider"); proxy.layer = LayerIndex.debris.intVal; proxy.transform.SetParent (t, false);
			float radius = n == "head" ? .13F : n == "spine1" ? .15F : n == "pelvis" ? .13F : n.EndsWith ("thigh") ? .085F : .06F;
			// The capsule sits halfway to the child and its Y axis points at it. Height is 94% of
			// the gap but never below the diameter. For example, a child 0.4 away with radius .06
			// gives a height of .376, centred at 0.2.
			if (child != null) { Vector3 childPos = t.InverseTransformPoint (map[child].position); proxy.transform.localPosition = childPos * .5F; proxy.transform.localRotation = Quaternion.FromToRotation (Vector3.up, childPos.normalized); var cc = proxy.AddComponent<CapsuleCollider> (); cc.direction = 1; cc.radius = radius; cc.height = Mathf.Max (radius * 2F, childPos.magnitude * .94F); }
			else proxy.AddComponent<SphereCollider> ().radius = radius;
		}
		// Connect every limb to its nearest ancestor that carries a rigidbody,
		// falling back to the pelvis.
		foreach (var pair in bodies) { if (pair.Key == "pelvis") continue;
			// Walks up the hierarchy, past bones without rigidbodies, to the first transform that
			// has one.
			Transform physicalParent = pair.Value.transform.parent;
			while (physicalParent && !bodies.Values.Any (rb => rb.transform == physicalParent)) physicalParent = physicalParent.parent;
			if (!physicalParent) physicalParent = map["pelvis"];
			CharacterJoint joint = pair.Value.gameObject.AddComponent<CharacterJoint> ();
			joint.connectedBody = physicalParent.GetComponent<Rigidbody> (); joint.anchor = Vector3.zero; joint.autoConfigureConnectedAnchor = true; joint.enableCollision = false; joint.enablePreprocessing = false; joint.enableProjection = true; joint.projectionDistance = .03F; joint.projectionAngle = 8F;
			joint.axis = Vector3.right; joint.swingAxis = Vector3.forward;
			joint.lowTwistLimit = new SoftJointLimit { limit = -30F };
			joint.highTwistLimit = new SoftJointLimit { limit = 30F };
			// The calf gets a wide primary swing (70°) but only 8° on the other axis, so the knee
			// bends mostly in one plane. Other joints allow 45° and 30°.
			joint.swing1Limit = new SoftJointLimit { limit = pair.Key.EndsWith ("calf") ? 70F : 45F };
			joint.swing2Limit = new SoftJointLimit { limit = pair.Key.EndsWith ("calf") ? 8F : 30F };
		}
		// Every pair of clone colliders, the proxies and anything copied from the visual, ignores
		// each other. This stops the joints from fighting self-collision.
		foreach (Collider a in clone.GetComponentsInChildren<Collider> ()) foreach (Collider b in clone.GetComponentsInChildren<Collider> ()) if (a != b) Physics.IgnoreCollision (a, b, true);
		// Ignore all native character colliders as well as our own corpse pieces. The
		// replacement ragdoll must never become an invisible obstructing capsule.
		foreach (CharacterBody other in CharacterBody.readOnlyInstancesList) if (other) foreach (Collider oc in other.GetComponentsInChildren<Collider> ()) foreach (Collider cc in clone.GetComponentsInChildren<Collider> ()) Physics.IgnoreCollision (cc, oc, true);
		// Every piece starts with the same clamped velocity, so the ragdoll carries the body's
		// motion as one unit.
		q.Pieces = bodies.Values.ToArray (); foreach (Rigidbody rb in q.Pieces) rb.velocity = inheritedVelocity;
		foreach (Renderer live in controller.GetComponentsInChildren<Renderer> ()) {
			live.enabled = false; live.forceRenderingOff = true;
		}
		// Only state machines named "Weapon" are reset to main.
		foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine> ()) if (machine.customName == "Weapon") machine.SetNextStateToMain ();
		body.GetComponent<SummonOwner> ()?.Clear ();
		body.GetComponent<WallRun> ()?.Detach (false);
		Voice speech = body.GetComponent<Voice> (); if (speech) speech.enabled = false;
		// Once more than six exist, the oldest are destroyed first.
		live.Enqueue (q); while (live.Count > 6) { Corpse old = live.Dequeue (); if (old) Destroy (old.gameObject); }
		Plugin.Instance.Log.LogInfo ("JIRAIYA_CORPSE form=" + (q.SageForm ? "Sage" : "Normal") + " bodies=" + q.Pieces.Length + " inherited=" + inheritedVelocity);
	}
	/// <summary>
	/// Each corpse also disappears as soon as no run is active.
	/// </summary>
	void Update () { if (Time.time > expires || !Run.instance) Destroy (gameObject); }
}

// Once per isolated install, requests borderless fullscreen at the native resolution
// with an uncapped frame rate and VSync off, and saves it through the console archive.
public static class DisplayPreference {
	/// <summary>
	/// The coroutine runs on the plugin's MonoBehaviour after the game finishes loading.
	/// </summary>
	public static void Install () { RoR2Application.onLoad += delegate { Plugin.Instance.StartCoroutine (Apply ()); }; }
	static System.Collections.IEnumerator Apply () {
		yield return new WaitForSeconds (2F);
		bool qa = System.IO.File.Exists (System.IO.Path.Combine (Media.Assets, "RUN_JIRAIYA_QA"));
		string marker = System.IO.Path.Combine (System.IO.Path.GetDirectoryName (Media.Assets), "DisplayPreference05.applied");
		bool isolated = System.IO.File.Exists (System.IO.Path.Combine (Media.Assets, "ISOLATED_X_C"));
		// Applies only when the QA file is absent, the isolated file is present, and no marker
		// exists yet. The marker sits in the parent directory of Media.Assets.
		if (!qa && isolated && !System.IO.File.Exists (marker)) {
			Resolution nativeMode = Screen.currentResolution;
			// FullScreenWindow is borderless, and Screen.currentResolution gives the desktop's
			// native mode.
			Screen.SetResolution (nativeMode.width, nativeMode.height, FullScreenMode.FullScreenWindow, nativeMode.refreshRate);
			RoR2.Console.instance.SubmitCmd (null, "fps_max -1", false);
			RoR2.Console.instance.SubmitCmd (null, "vsync_count 0", false);
			yield return new WaitForSeconds (1F);
			RoR2.Console.instance.SaveArchiveConVars ();
			// The marker is written only after the save, so a run that stops early retries on the
			// next launch.
			System.IO.File.WriteAllText (marker, "Initial fullscreen/native-resolution/uncapped preference applied and saved through the native archive. Subsequent launches preserve native video settings.");
		}
		// Logged on every launch, whether or not settings were applied.
		Plugin.Instance.Log.LogInfo ("JIRAIYA_DISPLAY qa=" + qa + " width=" + Screen.width + " height=" + Screen.height + " mode=" + Screen.fullScreenMode + " native=" + Screen.currentResolution + " targetFrameRate=" + Application.targetFrameRate + " vSyncCount=" + QualitySettings.vSyncCount);
	}
}

// Floor fire over a burning oil slick. Sways its flame layers, scales emission by
// the number of nearby burning pools and by camera distance, and aims the rim
// toward the nearest connected burning pool.
public sealed class FireField : MonoBehaviour {
	public OilActor Owner;
	public ParticleSystem[] Cores;
	public ParticleSystem Rim, Embers, Smoke, Boil;
	public float Radius = 3F;
	public bool Released;
	static Camera viewCam;
	/// <summary>
	/// The camera cache is shared by all fields. Starting at -9 forces a lookup on the first check,
	/// and after that it refreshes at most once per second.
	/// </summary>
	static float viewAt = -9F;
	/// <summary>
	/// Base emission rates are captured by Init, index for index with Cores. Init must run before
	/// Update reaches the rate loop.
	/// </summary>
	float[] coreRates;
	float rimRate, emberRate, smokeRate, boilRate, next, seed;
	public void Init () {
		coreRates = Cores.Select (c => c.emission.rateOverTime.constant).ToArray ();
		rimRate = Rim.emission.rateOverTime.constant;
		emberRate = Embers ? Embers.emission.rateOverTime.constant : 0;
		smokeRate = Smoke ? Smoke.emission.rateOverTime.constant : 0;
		boilRate = Boil ? Boil.emission.rateOverTime.constant : 0;
		// A position-derived phase in [0, 2π) puts neighbouring fields out of step.
		Vector3 p = transform.position; seed = Mathf.Repeat (p.x * .37F + p.z * .53F, 6.283F);
		// Random offset of up to 0.3 s, so fields spawned together don't update rates on the same
		// frame.
		next = Time.time + UnityEngine.Random.value * .3F;
	}
	void Start () { if (!Owner) Owner = GetComponentInParent<OilActor> (); }
	/// <summary>
	/// Emission is a struct view over the system, so assigning to the copy writes through.
	/// </summary>
	static void Rate (ParticleSystem p, float r) { if (p) { var m = p.emission; m.rateOverTime = r; } }
	static void Sway (ParticleSystem p, float x, float z) { if (!p) return; var v = p.velocityOverLifetime; v.x = new ParticleSystem.MinMaxCurve (x, x); v.z = new ParticleSystem.MinMaxCurve (z, z); }

	void Update () {
		if (Cores == null) return;
		Vector3 p = transform.position;
		float wind = p.x * .1F + p.z * .07F - Time.time * 1.9F + seed;
		// wx stays within 0.08 to 0.52 and wz within 0.04 to 0.36.
		float wx = .3F + .22F * Mathf.Sin (wind), wz = .2F + .16F * Mathf.Cos (wind * .8F + seed);
		foreach (ParticleSystem c in Cores) Sway (c, wx, wz);
		Sway (Rim, wx * .6F, wz * .6F);
		// Sway runs every frame. Rate, colour and rim updates run about every 0.32 to 0.40 s and
		// stop once Released is set or the owner is gone.
		if (Released || Time.time < next || !Owner) return; next = Time.time + .32F + UnityEngine.Random.value * .08F;
		// Counts other burning oil actors within 12 units, since 144 is 12 squared.
		int burning = OilSystem.Actors.Count (a => a && a != Owner && a.kind == OilActor.Kind.Oil && a.burning && (a.transform.position - p).sqrMagnitude < 144F);
		// No neighbours gives 1. Four neighbours give 1/√2.12, about 0.69.
		float pileShare = 1F / Mathf.Sqrt (1F + burning * .28F);  // many pools share burn power
		// Fade emission with distance from the view camera.
		if (!viewCam || Time.time - viewAt > 1F) { viewCam = Cel.View (); viewAt = Time.time; }
		float dist = viewCam ? Vector3.Distance (viewCam.transform.position, p) : 0F;
		// Scale stays 1 up to 32 units and drops to .45 at 72 or more. For example, 52 units gives
		// .725.
		float far = Mathf.Lerp (1F, .45F, Mathf.InverseLerp (32F, 72F, dist));
		// Embers, smoke and boil only emit within 45 units.
		bool loop = dist < 45F;
		for (int i = 0; i < Cores.Length; i++) {
			Rate (Cores[i], coreRates[i] * pileShare * far);
			var cm = Cores[i].main; cm.startColor = new Color (1, 1, 1, .62F + .38F * pileShare);
		}
		// The rim is only partly damped. A share of .69 becomes about .80.
		Rate (Rim, rimRate * Mathf.Lerp (pileShare, 1, .35F) * far);
		var rm = Rim.main; rm.startColor = new Color (1, 1, 1, .7F + .3F * pileShare);
		Rate (Embers, loop ? emberRate * pileShare : 0);
		Rate (Smoke, loop ? smokeRate * pileShare : 0);
		Rate (Boil, loop ? boilRate : 0);
		// Only an actually burning neighbour is a directional lane.
		OilActor burningNeighbor = OilSystem.Actors.Where (a => a && a != Owner && a.kind == OilActor.Kind.Oil && a.burning && OilSystem.Connected (Owner, a)).OrderBy (a => (a.transform.position - p).sqrMagnitude).FirstOrDefault ();
		ParticleSystem.ShapeModule shape = Rim.shape;
		if (burningNeighbor) {
			Vector3 to = burningNeighbor.transform.position - p;
			Rim.transform.position = p + to * .35F;
			// The rim is laid flat in the owner's surface plane and faces the neighbour.
			Rim.transform.rotation = Quaternion.LookRotation (Vector3.ProjectOnPlane (to, Owner.normal).normalized, Owner.normal);
			shape.shapeType = ParticleSystemShapeType.Box; shape.rotation = Vector3.zero;
			// With Radius 3, the box is 3.9 wide and at most 4.5 long.
			shape.scale = new Vector3 (Radius * 1.3F, .05F, Mathf.Min (to.magnitude, Radius * 1.5F));
		}
		else {
			// With no lane, the rim returns to a flat ring of 0.88 × Radius around the pool.
			Rim.transform.localPosition = Vector3.up * .02F; Rim.transform.localRotation = Quaternion.identity;
			shape.shapeType = ParticleSystemShapeType.Circle; shape.rotation = new Vector3 (90F, 0, 0); shape.radius = Radius * .88F; shape.radiusThickness = .4F;
		}
	}
}

// Procedural turbulent flame core mesh, reshaped along a segment on demand.
public sealed class FlameCore : MonoBehaviour {
	/// <summary>
	/// Nineteen rings of six vertices each, read as three crossed two-vertex ribbons.
	/// </summary>
	const int Rows = 19, Sides = 6;
	Mesh mesh; Material material; Texture2D texture; Flow source;
	void Awake () {
		source = GetComponentInParent<Flow> (); mesh = new Mesh (); mesh.name = "Short turbulent flame core"; mesh.MarkDynamic ();
		gameObject.AddComponent<MeshFilter> ().sharedMesh = mesh; material = Vfx.Transparent ();
		// Alpha falls to zero at both side columns, through a sine curve, and is broken up by
		// Perlin noise.
		texture = new Texture2D (32, 64, TextureFormat.RGBA32, false); Color[] px = new Color[32 * 64];
		for (int y = 0; y < 64; y++) for (int x = 0; x < 32; x++) {
			float side = Mathf.Pow (Mathf.Sin (x / 31F * Mathf.PI), 1.7F), noise = .45F + .55F * Mathf.PerlinNoise (x * .19F, y * .14F); px[y * 32 + x] = new Color (1, 1, 1, side * noise);
		}
		texture.SetPixels (px); texture.Apply (); texture.wrapMode = TextureWrapMode.Repeat; material.mainTexture = texture; gameObject.AddComponent<MeshRenderer> ().sharedMaterial = material;
		// There are 18 ring gaps × 3 ribbons × 6 indices, which is 324.
		int[] tri = new int[18 * 18];
		int i = 0;
		// s steps by 2, so each quad joins one vertex pair to the same pair on the next ring. This
		// builds three separate strips rather than a closed tube.
		for (int r = 0; r < 18; r++) for (int s = 0; s < 6; s += 2) { int a = r * 6 + s, b = a + 1; tri[i++] = a; tri[i++] = a + 6; tri[i++] = b; tri[i++] = b; tri[i++] = a + 6; tri[i++] = b + 6; }
		// Every vertex stays at the origin until the first Shape call.
		mesh.vertices = vertices; mesh.triangles = tri;
	}
	readonly Vector2[] uv = new Vector2[19 * 6];
	readonly Vector3[] vertices = new Vector3[19 * 6];
	readonly Color[] colors = new Color[19 * 6];
	public void Shape (Vector3 start, Vector3 end, float width) {
		// Length is capped at 1.05. If the segment is vertical, the cross product collapses and
		// side falls back to world right.
		Vector3 delta = end - start; float len = Mathf.Min (delta.magnitude, 1.05F); Vector3 f = delta.normalized, side = Vector3.Cross (f, Vector3.up).normalized; if (side.sqrMagnitude < .1F) side = Vector3.right; Vector3 up = Vector3.Cross (side, f);
		for (int r = 0; r < Rows; r++) {
			// The radius grows from .012 to .075 of the width along the flame. The taper is zero
			// at both ends, which pins the spine wobble there.
			float t = r / 18F, taper = Mathf.Sin (t * Mathf.PI), radius = width * Mathf.Lerp (.012F, .075F, Mathf.Sqrt (t));
			Vector3 spine = start + f * (t * len) + (side * Mathf.Sin (t * 11 - Time.time * 16) + up * Mathf.Cos (t * 14 - Time.time * 19)) * width * .013F * taper;
			// Integer s/2 gives each ribbon an angle of 0°, 60° or 120°, plus a twist along t. The
			// paired vertices sit at opposite signs through the spine. Alpha holds at .65 up to t
			// = .6 and then fades to 0 at the tip.
			for (int s = 0; s < 6; s++) { float a = s / 2 * Mathf.PI / 3 + t * .8F, radial = 1F + .22F * Mathf.Sin (t * 21 - Time.time * 23 + s / 2); int i = r * 6 + s; vertices[i] = spine + (side * Mathf.Cos (a) + up * Mathf.Sin (a)) * radius * radial * (s % 2 == 0 ? -1 : 1); uv[i] = new Vector2 (s % 2, t * 2 - Time.time * 3); colors[i] = new Color (1, Mathf.Lerp (.75F, .25F, t), Mathf.Lerp (.16F, .015F, t), .65F * Mathf.Clamp01 ((1 - t) / .4F)); }
		}
		mesh.vertices = vertices; mesh.colors = colors; mesh.uv = uv; mesh.RecalculateBounds ();
	}
	/// <summary>
	/// The parent Flow gets a chance to prepare just before this mesh renders.
	/// </summary>
	void OnWillRenderObject () { if (source) source.PrepareRender (); }
	/// <summary>
	/// The mesh, material and texture were created at runtime, so they are freed here.
	/// </summary>
	void OnDestroy () { if (mesh) Destroy (mesh); if (material) Destroy (material); if (texture) Destroy (texture); }
}
}
