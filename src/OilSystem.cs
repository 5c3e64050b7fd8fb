/*
 * Runs oil abilities as networked OilActor objects spawned from one prefab. Kind 1 is an oil shot,
 * kind 2 a fire shot, kind 3 a wave and kind 0 a ground patch. The server spawns and simulates
 * them, and every machine keeps its copies in Actors. Patches snap to ground, merge or are trimmed
 * per owner, and are lit through a queue that spreads fire patch to patch across Connected
 * neighbours. Unlit patches coat bodies with the Oiled buff, which Ignite consumes for a hit and a
 * burn. Burning patches damage through BurnTick, rate-limited per owner and target. OilActor sends
 * its whole state each serialization, and clients build visuals from it in Start and Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod
{
    public static class OilSystem
    {
        /// <summary>
        /// Set by Build, and Spawn instantiates it, so Build must run before any oil is spawned.
        /// </summary>
        public static GameObject Prefab;
        /// <summary>
        /// Spawn adds actors on the server, OilActor.Start adds them on clients, and Forget removes
        /// them when they are destroyed.
        /// </summary>
        public static readonly List<OilActor> Actors = new List<OilActor>();
        /// <summary>OilActor.kind values: 0 a ground patch, 3 a Goemon wave.</summary>
        public static class Kind { public const byte Patch = 0, Wave = 3; }
        /// <summary>
        /// Per-owner cap, kept by Patch removing the oldest patches.
        /// </summary>
        public const int MaximumPatches = 48;
        /// <summary>
        /// Also sets a shot's lifetime: 180/70 + 0.04 ≈ 2.61 s for a fire shot and 180/45 + 0.04 =
        /// 4.04 s for an oil shot.
        /// </summary>
        public const float ProjectileRange = 180f;
        /// <summary>
        /// Time at which BurnTick next prunes lastBurn.
        /// </summary>
        private static float cleanup;
        // Two patches connect when they are close, face the same way, lie on
        // one surface and no world geometry stands between them.
        internal static bool Connected(OilActor a, OilActor b)
        {
            var d = b.transform.position - a.transform.position;
            // Example: two patches of radius 5 may be up to 12 apart, and their normals must be
            // within about 49° (dot ≥ 0.65).
            if (d.magnitude > a.radius + b.radius + 2f || Vector3.Dot(a.normal, b.normal) < 0.65f) return false;
            // An offset of more than 1.2 along either normal means a step or ledge, not the same
            // surface.
            if (Mathf.Abs(Vector3.Dot(d, a.normal)) > 1.2f || Mathf.Abs(Vector3.Dot(d, b.normal)) > 1.2f) return false;
            // Both ends are lifted 0.3 along their normals so the ray does not start inside the
            // ground it lies on.
            return !Physics.Linecast(a.transform.position + a.normal * 0.3f, b.transform.position + b.normal * 0.3f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
        private static readonly Queue<OilActor> ignitionWork = new Queue<OilActor>();
        /// <summary>
        /// The set keeps each patch in the queue at most once.
        /// </summary>
        private static readonly HashSet<OilActor> queued = new HashSet<OilActor>();
        /// <summary>
        /// Fixed time of the last processed batch, so only one batch runs per physics step however
        /// many callers there are.
        /// </summary>
        private static float advancedAt = -1f;
        private static void QueueIgnition(OilActor a)
        {
            // A patch that is burning but has not yet spread is still accepted, so it can light
            // its neighbours.
            if (!a || a.kind != Kind.Patch || (a.burning && a.propagated)) return;
            if (queued.Add(a)) ignitionWork.Enqueue(a);
        }
        // A new patch that is burning, or that touches a burning patch, joins
        // the spreading fire.
        private static void JoinBurningField(OilActor fresh)
        {
            // A patch spawned burning is queued so it spreads to its neighbours.
            if (fresh.burning) { QueueIgnition(fresh); return; }
            foreach (OilActor a in Actors)
                if (a && a != fresh && a.kind == Kind.Patch && a.burning && Connected(a, fresh)) { QueueIgnition(fresh); return; }
        }
        /// <summary>
        /// Every OilActor's FixedUpdate calls this, and so does Ignite. Only the first call in each
        /// fixed step does work, handling between 1 and 12 queued patches. Spread beyond the budget
        /// continues on later steps.
        /// </summary>
        public static void AdvanceIgnition(int budget = 12)
        {
            if (!NetworkServer.active || advancedAt == Time.fixedTime) return;
            advancedAt = Time.fixedTime;
            for (int done = 0; ignitionWork.Count > 0 && done < Mathf.Clamp(budget, 1, 12); done++)
            {
                var a = ignitionWork.Dequeue();
                queued.Remove(a);
                // Patches whose owner is gone or dead, or that have expired, are dropped from the
                // queue for good.
                if (!a || !a.owner || !a.owner.healthComponent.alive || SageController.Now >= a.expires) continue;
                // Lighting replaces the expiry with 7 s from now, marks the state for sync, and
                // blasts radius + 2 around a point one unit up.
                if (!a.burning) { a.burning = true; a.expires = SageController.Now + 7f; a.SetDirtyBit(1); Combat.Blast(a.owner, a.transform.position + Vector3.up, a.radius + 2f, 3, .25f, 150f, false, a.source); }
                if (a.propagated) continue;
                // Marking before the loop means each patch spreads once. Neighbours are queued and
                // lit on later iterations, so fire advances one hop per processed patch.
                a.propagated = true;
                foreach (var b in Actors)
                    if (b && b != a && b.kind == Kind.Patch && !b.burning && Connected(a, b)) QueueIgnition(b);
            }
        }
        /// <summary>
        /// Called from OilActor.OnDestroy. A destroyed patch left in ignitionWork is skipped by the
        /// null check when dequeued. Once the last actor is gone, the queue, set and step guard are
        /// reset.
        /// </summary>
        public static void Forget(OilActor a)
        {
            Actors.Remove(a);
            queued.Remove(a);
            if (Actors.Count == 0) { ignitionWork.Clear(); queued.Clear(); advancedAt = -1f; }
        }
        public static void Build()
        {
            var template = new GameObject("JiraiyaOilTemplate");
            // The template stays inactive so its OilActor never runs. The clone is registered as a
            // network prefab so clients can spawn copies.
            template.SetActive(false);
            template.AddComponent<NetworkIdentity>();
            template.AddComponent<OilActor>();
            Prefab = PrefabAPI.InstantiateClone(template, "JiraiyaOilActor", true);
            UnityEngine.Object.DestroyImmediate(template);
            Plugin.NetworkPrefabs.Add(Prefab);
        }
        private static OilActor Spawn(CharacterBody owner, byte kind, Vector3 point, Vector3 velocity, float radius, float life,
            DamageSource source = DamageSource.Secondary)
        {
            var o = UnityEngine.Object.Instantiate(Prefab, point, Quaternion.identity);
            var a = o.GetComponent<OilActor>();
            // Every field is set before activation and NetworkServer.Spawn, so Start and the first
            // serialization already see the full state. Callers check NetworkServer.active first.
            a.owner = owner; a.ownerId = owner.netId; a.kind = kind; a.source = source;
            a.velocity = velocity; a.radius = radius; a.started = SageController.Now; a.expires = a.started + life;
            Actors.Add(a); o.SetActive(true); NetworkServer.Spawn(o); return a;
        }
        public static void Projectile(CharacterBody owner, Ray aim, bool fire)
        {
            if (!NetworkServer.active) return;
            // Fire shot: kind 2, speed 70, radius 4. Oil shot: kind 1, speed 45, radius 5. Both
            // start 0.8 ahead of the aim origin, and Label lets a check find the shot.
            Spawn(owner, fire ? (byte)2 : (byte)1, aim.origin + aim.direction * .8f, aim.direction * (fire ? 70 : 45), fire ? 4 : 5,
                ProjectileRange / (fire ? 70 : 45) + .04f, DamageSource.Secondary).Label = "Far_" + fire;
        }
        public static void Wave(CharacterBody owner, Ray aim)
        {
            Playtest.TraceWave();
            if (!NetworkServer.active) return;
            // Reject the wave when its start point is embedded in an obstacle.
            foreach (var h in Physics.OverlapSphere(aim.origin, 1.25f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Zero length means the origin lies inside the collider. A push-away direction
                // with y under 0.45 means a wall or ceiling, so only ground below the start lets
                // the wave through.
                var away = aim.origin - h.ClosestPoint(aim.origin);
                if (away.sqrMagnitude < .000001f || away.normalized.y < .45f) return;
            }
            // At speed 28 for 2.2 s, a wave covers about 61.6 units.
            Spawn(owner, Kind.Wave, aim.origin, aim.direction * 28f, 12f, 2.2f, DamageSource.Secondary);
        }
        public static OilActor Patch(CharacterBody owner, Vector3 point, float radius, bool burning, float life = -1f,
            DamageSource source = DamageSource.Secondary)
        {
            if (!NetworkServer.active) return null;
            // When no life is given, it defaults to 12 s for burning oil and 24 s for unlit oil.
            if (life < 0) life = burning ? 12 : 24;
            // Casts down from 8 units above across 80 units. Surfaces steeper than about 69°
            // (normal y < 0.35) get no patch, and the method returns null.
            if (!Physics.Raycast(point + Vector3.up * 8, Vector3.down, out var hit, 80, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                || hit.normal.y < .35f) return null;
            // This owner's patches, oldest first, used for merging and for trimming.
            var old = Actors.Where(x => x && x.owner == owner && x.kind == Kind.Patch).OrderBy(x => x.started).ToList();
            // Unlit oil landing on an existing unlit stain merges into it. This is
            // checked before trimming old patches.
            var existing = burning ? null : old.FirstOrDefault(existing => !existing.burning
                && Mathf.Abs(existing.transform.position.y - hit.point.y) < .65f
                && Vector3.Distance(existing.transform.position, hit.point) < Mathf.Min(radius, existing.radius) * .5f);
            if (existing)
            {
                // A merge can only extend the stain's life. Its radius and position stay the same.
                existing.expires = Mathf.Max(existing.expires, SageController.Now + life);
                existing.ShowFall(point, hit.point);
                existing.SetDirtyBit(1);
                JoinBurningField(existing);
                return existing;
            }
            // With 48 patches, the oldest is removed from Actors and destroyed, leaving room so
            // the new one makes 48 again.
            while (old.Count >= MaximumPatches) { Actors.Remove(old[0]); NetworkServer.Destroy(old[0].gameObject); old.RemoveAt(0); }
            // The patch is lifted 0.06 off the surface along its normal.
            var a = Spawn(owner, Kind.Patch, hit.point + hit.normal * .06f, Vector3.zero, radius, life, source);
            a.normal = hit.normal; a.burning = burning;
            if (!burning) a.ShowFall(point, hit.point);
            a.SetDirtyBit(1);
            JoinBurningField(a);
            return a;
        }
        public static void Coat(CharacterBody owner, Vector3 p, float radius)
        {
            // Each body found gets a 12 s Oiled buff.
            foreach (var h in Combat.Around(owner, p, radius, true))
            {
                var b = h.healthComponent.body;
                if (b) b.AddTimedBuff(Plugin.OiledBuff, 12f);
            }
        }
        public static void Ignite(CharacterBody owner, Vector3 p, float radius, int budget = 12,
            DamageSource source = DamageSource.Secondary)
        {
            if (!NetworkServer.active) return;
            foreach (var a in Actors)
                // Ignition does not pass through world geometry.
                if (a && a.kind == Kind.Patch && !a.burning && Vector3.Distance(a.transform.position, p) <= a.radius + radius
                    && !Physics.Linecast(p + Vector3.up * .2f, a.transform.position + a.normal * .3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) QueueIgnition(a);
            // Lights the queued patches now, subject to the once-per-step guard.
            AdvanceIgnition(budget);
            foreach (var h in Combat.Around(owner, p, radius, true))
            {
                var b = h.healthComponent.body;
                if (!b || !b.HasBuff(Plugin.OiledBuff)) continue;
                // The buff is cleared before the hit, so each coating yields one hit and one burn.
                b.ClearTimedBuffs(Plugin.OiledBuff);
                Combat.Hit(owner, h, Combat.Point(h, p), 3f, .3f, Vector3.up * 80, false, source);
                DotController.InflictDot(h.healthComponent.gameObject, owner.gameObject, h, DotController.DotIndex.Burn, 6);
            }
        }
        // Each owner burns each target at most once every 0.2 s, however many
        // burning patches overlap it.
        private static readonly Dictionary<(CharacterBody, HealthComponent), float> lastBurn = new Dictionary<(CharacterBody, HealthComponent), float>();
        public static void BurnTick(OilActor source)
        {
            float now = SageController.Now;
            // Every 2 s, drops entries whose owner or target is destroyed or whose last burn is
            // more than 1 s old.
            if (now > cleanup)
            {
                cleanup = now + 2;
                foreach (var k in lastBurn.Keys.ToArray())
                    if (!k.Item1 || !k.Item2 || lastBurn[k] < now - 1) lastBurn.Remove(k);
            }
            // Searches radius + 3 around a point 2 above the patch, then skips targets more than 5
            // units above or below it.
            foreach (var h in Combat.Around(source.owner, source.transform.position + Vector3.up * 2, source.radius + 3, true))
            {
                var p = Combat.Point(h, source.transform.position);
                if (Mathf.Abs(p.y - source.transform.position.y) > 5) continue;
                var key = (source.owner, h.healthComponent);
                // Each patch ticks every 0.25 s. When patches overlap, the first to tick in a 0.2
                // s window hits, and the rest skip that target.
                if (lastBurn.TryGetValue(key, out float then) && now - then < .2f) continue;
                lastBurn[key] = now;
                Combat.Hit(source.owner, h, p, .6f, .05f, Vector3.zero, false, source.source);
            }
        }
    }

    /// <summary>
    /// One networked oil object. The server moves and ticks it, and clients rebuild its visuals
    /// from the synced fields.
    /// </summary>
    public sealed class OilActor : NetworkBehaviour
    {
        /// <summary>
        /// ownerId is synced. owner is resolved from it by Bind on each machine.
        /// </summary>
        public CharacterBody owner; public NetworkInstanceId ownerId; public byte kind;
        /// <summary>Every ground patch is kind 0, whichever name a check reads it by.</summary>
        public static class Kind { public const byte Oil = 0, Gasoline = 0, Placed = 0; }
        /// <summary>"Far_" + fire on a shot from OilSystem.Projectile, so a check can find its own shot.</summary>
        public string Label;
        public DamageSource source = DamageSource.Secondary;
        public Vector3 velocity, normal = Vector3.up; public float radius, started, expires;
        public bool burning, propagated;
        /// <summary>
        /// fallSerial counts streams started on the server, and shownFall is the last one played
        /// here. A revealAt of -1 means the visual is not delayed.
        /// </summary>
        float travelled; Vector3 fallSource, fallEnd; uint fallSerial, shownFall; float nextTick, nextPatch; float revealAt = -1;
        /// <summary>
        /// ready is set by the first Refresh. shownBurn records the burning state the current
        /// visual was built with.
        /// </summary>
        GameObject visual; bool shownBurn, ready;
        bool waveBirth, waveShown; Vector3 birthPoint;
        public void ShowFall(Vector3 source, Vector3 endpoint)
        {
            // Only long, unobstructed drops are shown as a falling stream.
            if (source.y - endpoint.y <= 3f) return;
            if (Physics.Linecast(source + Vector3.up * .04f, endpoint + Vector3.up * .08f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return;
            // Bumping a serial, instead of using a flag, lets every client play each new drop
            // exactly once.
            fallSource = source; fallEnd = endpoint; fallSerial++; SetDirtyBit(1);
        }
        // Clients register their own copies in the shared list as well.
        void Start()
        {
            // On the server, Spawn has already added this actor, so the check prevents a
            // duplicate.
            if (!OilSystem.Actors.Contains(this)) OilSystem.Actors.Add(this);
            Bind();
            if (owner && (kind == OilSystem.Kind.Wave || (kind == OilSystem.Kind.Patch && burning)))
            {
                // For a wave, or a burning patch, that has a birth point from FindBirth, the
                // reveal is timed from that point.
                if (GoemonPresentation.FindBirth(owner, transform.position, kind == OilSystem.Kind.Wave ? 1.5f : 2.8f, out var b))
                {
                    birthPoint = b.point;
                    if (kind == OilSystem.Kind.Wave) waveBirth = true;
                    else { float d = Vector3.ProjectOnPlane(transform.position - b.point, Vector3.up).magnitude;
                        // A patch is revealed when a front moving at wave speed 28 would reach it.
                        // For example, a patch 14 units away appears 0.5 s after b.time.
                        revealAt = b.time + d / 28; }
                }
            }
            // A future reveal leaves the first Refresh to Update.
            if (revealAt > Time.time) return;
            Refresh();
        }
        void Bind()
        {
            if (owner) return;
            var go = NetworkServer.active ? NetworkServer.FindLocalObject(ownerId) : ClientScene.FindLocalObject(ownerId);
            if (go) owner = go.GetComponent<CharacterBody>();
        }
        void Refresh()
        {
            // Refresh replaces any current visual. An old patch decal fades over 0.6 s, and other
            // visuals are destroyed at once.
            if (visual) { if (kind == OilSystem.Kind.Patch) PatchFade.Release(visual, .6f); else Destroy(visual); }
            shownBurn = burning;
            // Shot visuals use size 0.7 for kind 1 and 0.9 for kind 2, and a wave uses its radius.
            // The last flag is false only for the oil shot.
            visual = kind == OilSystem.Kind.Patch ? Vfx.Patch(transform, radius, normal, burning) : Vfx.Projectile(transform, kind == OilSystem.Kind.Wave ? radius : kind == 1 ? .7f : .9f, kind != 1);
            if (kind == OilSystem.Kind.Patch)
            {
                if (!burning) OilSplat.Patch(visual);
                // Detached so the decal stays put and can outlive the actor while PatchFade fades
                // it.
                visual.transform.SetParent(null, true);
                var field = visual.GetComponent<FireField>();
                if (field) field.Owner = this;
            }
            // The oil shot's visual points along its flight.
            if (kind == 1 && velocity.sqrMagnitude > .01f) visual.transform.rotation = Quaternion.LookRotation(velocity);
            ready = true;
        }
        void FixedUpdate()
        {
            // Retried every step in case the owner object could not be found at Start.
            Bind();
            if (!NetworkServer.active) return;
            OilSystem.AdvanceIgnition();
            // The actor is destroyed when its owner is gone or dead, the run has ended, or it has
            // expired. This also ends patches whose 7 s burn has run out.
            if (!owner || !owner.healthComponent.alive || !Run.instance || SageController.Now >= expires) { NetworkServer.Destroy(gameObject); return; }
            if (kind == 1 || kind == 2)
            {
                // The step is capped by the remaining range, so a shot never travels past 180.
                Vector3 step = velocity.normalized * Mathf.Min(velocity.magnitude * Time.fixedDeltaTime, OilSystem.ProjectileRange - travelled);
                // Shots pass through the caster and stop at anything that is
                // not a hurtbox, or at a hostile hurtbox.
                foreach (var h in Physics.SphereCastAll(transform.position, .3f, velocity.normalized, step.magnitude,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
                {
                    // Hits are handled nearest first, and the caster's own colliders are skipped.
                    if (h.collider.transform.IsChildOf(owner.transform)) continue;
                    var t = h.collider.GetComponent<HurtBox>();
                    if (!t || Combat.Target(t, owner))
                    { transform.position = h.point; Impact(); return; }
                }
                // Reaching full range destroys the shot without Impact, so no patch is left.
                transform.position += step; travelled += step.magnitude; if (travelled >= OilSystem.ProjectileRange - .001f) NetworkServer.Destroy(gameObject);
            }
            else if (kind == OilSystem.Kind.Wave)
            {
                var next = transform.position + velocity * Time.fixedDeltaTime;
                // A level wave rides over walkable ground instead of sinking into it.
                if (velocity.normalized.y < .35f && Physics.Raycast(next + Vector3.up * 6, Vector3.down, out var ground, 14, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && ground.normal.y > .45f && ground.point.y > next.y - 6) next.y = Mathf.Max(next.y, ground.point.y + 1.7f);
                var move = next - transform.position;
                if (Physics.SphereCast(transform.position, 1.25f, move.normalized, out var obstacle, move.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // A sloped hit lifts the wave over the obstacle. A wall ignites oil at the
                    // wall and ends the wave.
                    if (obstacle.normal.y > .45f) next = obstacle.point + Vector3.up * 1.7f;
                    else { OilSystem.Ignite(owner, obstacle.point, radius, 6, source); NetworkServer.Destroy(gameObject); return; }
                }
                transform.position = next;
                // Every 0.2 s the wave resyncs its position, blasts, and lights patches and oiled
                // bodies in its radius with a budget of 6.
                if (SageController.Now >= nextTick)
                {
                    nextTick = SageController.Now + .2f;
                    SetDirtyBit(1);
                    Combat.Blast(owner, transform.position, radius, 1.8f, .08f, 50, false, source);
                    OilSystem.Ignite(owner, transform.position, radius, 6, source);
                }
                if (SageController.Now >= nextPatch)
                {
                    nextPatch = SageController.Now + .28f;
                    // Every 0.28 s, three burning patches of radius 7 lasting 10 s are laid at −8,
                    // 0 and +8 across the direction of travel.
                    for (int k = -1; k <= 1; k++)
                        OilSystem.Patch(owner, transform.position + Vector3.Cross(velocity.normalized, Vector3.up) * k * 8f, 7f, true, 10, source);
                }
            }
            else if (SageController.Now >= nextTick) { nextTick = SageController.Now + .25f; if (burning) OilSystem.BurnTick(this); else OilSystem.Coat(owner, transform.position + Vector3.up, radius + 1); }
        }
        void Impact()
        {
            // An oil shot gives a light blast with no force, coats, and leaves an unlit patch of
            // default life. A fire shot blasts harder, ignites, and leaves a 3-radius burning
            // patch for 7 s.
            if (kind == 1) { Combat.Blast(owner, transform.position, radius, 1.2f, .6f, 0, false, source); OilSystem.Coat(owner, transform.position, radius); OilSystem.Patch(owner, transform.position, radius, false, -1, source); }
            else { Combat.Blast(owner, transform.position, radius, 2.8f, .8f, 130, false, source); OilSystem.Ignite(owner, transform.position, radius, 12, source); OilSystem.Patch(owner, transform.position, 3f, true, 7f, source); }
            NetworkServer.Destroy(gameObject);
        }
        void Update()
        {
            if (!ready && revealAt > 0 && Time.time >= revealAt) Refresh();
            // Rebuilds the visual when the synced burning state changes.
            if (ready && shownBurn != burning) Refresh();
            if (waveBirth && visual && !waveShown)
            {
                // The wave stays hidden until its front has passed the point
                // where it was cast.
                var forward = Vector3.ProjectOnPlane(velocity, Vector3.up).normalized;
                // The 1.5 tolerance shows the wave slightly before its centre passes the birth
                // point.
                bool visible = Vector3.Dot(Vector3.ProjectOnPlane(transform.position - birthPoint, Vector3.up), forward) >= -1.5f;
                if (visible) { waveShown = true; Vfx.WaveFront(birthPoint, forward, radius); }
                visual.SetActive(visible);
            }
            // Plays each new falling stream once, as soon as the owner is known.
            if (fallSerial != shownFall && owner) { shownFall = fallSerial; OilFall.Create(owner, fallSource, fallEnd); }
            // Clients extrapolate moving kinds between server updates. Patches have zero velocity.
            if (!NetworkServer.active && kind > 0) transform.position += velocity * Time.deltaTime;
        }
        void OnDestroy()
        {
            // Runs on every machine, removing this actor from that machine's Actors.
            OilSystem.Forget(this);
            // A patch fades out while the run is still going; otherwise its
            // decal is removed at once.
            if (kind == OilSystem.Kind.Patch && visual)
            {
                if (gameObject.scene.isLoaded && Run.instance) PatchFade.Release(visual, .9f);
                else Destroy(visual);
            }
            // Destroy effects for shots play wherever the copy is destroyed, whether at range end
            // or on impact.
            if (kind == 1) OilSplat.Create(transform.position, radius);
            if (kind == 2) M2Visuals.FireBurst(transform.position, radius);
        }
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            // The full state is written every time, in the exact order OnDeserialize reads it, so
            // any added field must go in the same place in both methods.
            w.Write(ownerId); w.Write(kind); w.Write(transform.position); w.Write(velocity); w.Write(normal); w.Write(radius); w.Write(started); w.Write(expires); w.Write(burning); w.Write(fallSerial); w.Write(fallSource); w.Write(fallEnd); return true;
        }
        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            ownerId = r.ReadNetworkId(); kind = r.ReadByte(); transform.position = r.ReadVector3(); velocity = r.ReadVector3(); normal = r.ReadVector3(); radius = r.ReadSingle(); started = r.ReadSingle(); expires = r.ReadSingle(); burning = r.ReadBoolean(); fallSerial = r.ReadUInt32(); fallSource = r.ReadVector3(); fallEnd = r.ReadVector3();
            // A late joiner receiving an actor more than 2 s old marks the current stream as
            // already shown, so an old drop is not replayed.
            if (initial && SageController.Now - started > 2f) shownFall = fallSerial;
        }
    }
}
