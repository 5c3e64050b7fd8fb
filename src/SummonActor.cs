/*
 * Runs one of three summoned creatures as a networked object, chosen by kind. The large one lands
 * with a blast, sprays oil patches toward the nearest foe, then makes one slash. The small one
 * falls to the ground and hops onto nearby foes, blasting each landing. The guard removes enemy
 * projectiles near it and turns nearby enemy AI toward an invisible decoy body. The server's
 * FixedUpdate decides timing, damage, phase and target, marks dirty bit 1, and OnSerialize sends
 * the whole state. Update and LateUpdate on every peer rebuild the pose from age
 * (SageController.Now minus started), so all peers draw the same motion; Build must run before
 * Spawn.
 */
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace JiraiyaMod {
    /// <summary>
    /// Unity runs this component's Update and LateUpdate after scripts with a lower execution
    /// order, so the bone edits made here are applied after theirs in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1050)]
    public sealed class SummonActor : NetworkBehaviour {
        /// <summary>
        /// Both stay null until Build has run; Spawn instantiates prefab, and the server side of
        /// Start instantiates guardPrefab.
        /// </summary>
        private static GameObject prefab, guardPrefab;
        public CharacterBody owner;
        public NetworkInstanceId ownerId;
        /// <summary>
        /// kind picks one of the three behaviour branches. phase is written only on the server, is
        /// serialized, and chooses clips and oil on every peer.
        /// </summary>
        public byte kind, phase;
        /// <summary>
        /// started is the SageController.Now value at spawn; every peer measures age from it.
        /// </summary>
        public float scale = 1f, started;
        /// <summary>
        /// Starts at -1, a value phase never takes, so the first Update always plays a clip for the
        /// small summon.
        /// </summary>
        private int displayed = -1;
        /// <summary>
        /// KichiPresentation eases the small model's scale from this value up to 1 over the first
        /// HopAnticipation seconds of age.
        /// </summary>
        public float appearScale = 1f;
        /// <summary>
        /// -9 keeps the 0.45 s landing-wobble window closed until a real air-to-ground change sets
        /// it.
        /// </summary>
        private float kichiLandAt = -9f;
        /// <summary>
        /// origin is the spawn point and, for the small summon, becomes the ground point once its
        /// fall ends. target starts 25 units along aim, and the server replaces it with foe
        /// positions.
        /// </summary>
        public Vector3 origin, aim, target;
        /// <summary>
        /// When hopStart equals hopEnd, KichiPresentation treats the summon as having no hop to
        /// draw.
        /// </summary>
        Vector3 hopStart, hopEnd;
        public bool sage;
        /// <summary>
        /// If this is above zero and kind is the large summon, Bind charges it once through
        /// SummonOwner.Pay.
        /// </summary>
        public uint generation;
        Visual model, shield, weapon;
        /// <summary>
        /// The decoy body exists only on the server; OnDestroy removes it.
        /// </summary>
        CharacterBody guard;
        int hop;
        /// <summary>
        /// next is the age at which the next server scan may run.
        /// </summary>
        float next;
        /// <summary>
        /// stepAt -1 means no turn step is in progress. recoilAt -10 puts the recoil curve past its
        /// 0.7 s window.
        /// </summary>
        float stepAt = -1f, recoilAt = -10f;
        bool landed, slashed;
        /// <summary>
        /// lastImpact -10 lets the first Impact count. shownFade 1 is the fully visible value that
        /// CameraClearance compares against.
        /// </summary>
        float hopAt, lastImpact = -10f, shownFade = 1f;
        Flow oilStream;
        /// <summary>
        /// bound makes the Pay call happen at most once. contactShown makes the landing effect play
        /// once.
        /// </summary>
        bool bound, contactShown;
        float aimYaw, aimPitch;
        public bool fallComplete;
        public const string GuardClip = "Ken08_Guard";
        public const float GuardLife = 7.8f;
        public const float GuardDistance = 10f;
        public const float GuardScale = 0.68f;
        public const float GuardTurn = -35f;
        /// <summary>
        /// Static count shared by every guard; each peer adds to it in LivingGuard when it sees a
        /// new hit.
        /// </summary>
        public static int TotalBlocks;
        /// <summary>
        /// The server adds one per counted Impact. Since the byte wraps at 256, LivingGuard tests
        /// for change with != and not with greater-than.
        /// </summary>
        public byte guardHits;
        /// <summary>
        /// The local copy of guardHits already shown. The initial OnDeserialize sets it equal, so a
        /// late joiner does not flash for older blocks.
        /// </summary>
        byte shownHits;
        /// <summary>
        /// guardYaw is the smoothed upper-body turn toward a threat. nextScan spaces FindThreat
        /// calls 0.15 s apart.
        /// </summary>
        float guardYaw, nextScan;
        Vector3 threat;
        bool hasThreat;
        public int Blocks;
        /// <summary>
        /// The fade caches are built on the first CameraClearance call and reused after that.
        /// </summary>
        Transform[] fadeBones;
        Renderer[] fadeRenderers;
        MaterialPropertyBlock fadeBlock;
        public bool HasLanded { get { return landed; } }
        public bool HasSlashed { get { return slashed; } }
        /// <summary>
        /// Diagnostics: the model's height over origin, the distance from origin to target, the age,
        /// and the phase.
        /// </summary>
        public float Height => model ? model.transform.position.y - origin.y : 0f; public float Distance => Vector3.Distance(origin, target); public float Timer => SageController.Now - started; public byte mode => phase;
        /// <summary>
        /// Builds both prefabs. The summon prefab is a disabled template with NetworkIdentity and
        /// this component, cloned as a network prefab, after which the template is destroyed. The
        /// decoy is a cloned beetle body made invisible and immovable, with huge health and regen,
        /// zero damage, and the player team. It also hooks TakeDamage so hits on the decoy count as
        /// blocks; each call adds another hook and more clones, so it is meant to run once.
        /// </summary>
        public static void Build() {
            GameObject t = new GameObject("JiraiyaSummonTemplate");
            // The template is inactive, so its clones are inactive too; Start only runs when Spawn
            // activates the clone after filling its fields.
            t.SetActive(false);
            t.AddComponent<NetworkIdentity>();
            t.AddComponent<SummonActor>();
            prefab = PrefabAPI.InstantiateClone(t, "JiraiyaSummonActor", true);
            UnityEngine.Object.DestroyImmediate(t);
            Plugin.NetworkPrefabs.Add(prefab);
            guardPrefab = PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/BeetleBody"),
                "JiraiyaGamakenGuardBody", true);
            foreach (Renderer r in guardPrefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (CharacterModel r in guardPrefab.GetComponentsInChildren<CharacterModel>(true)) r.enabled = false;
            // Hurtbox colliders stay as triggers so the decoy can still be targeted and hit
            // without blocking movement. All other colliders are turned off.
            foreach (Collider c in guardPrefab.GetComponentsInChildren<Collider>(true)) {
                HurtBox hb = c.GetComponent<HurtBox>();
                if (hb) {
                    c.isTrigger = true;
                    SphereCollider s = c as SphereCollider;
                    // A sphere hurtbox radius of 3 widens the area that takes hits.
                    if (s != null) s.radius = 3f;
                } else c.enabled = false;
            }
            // With the motor, the kinematic motor and gravity off, the decoy stays where Start
            // places it.
            CharacterMotor motor = guardPrefab.GetComponent<CharacterMotor>();
            if (motor) {
                motor.enabled = false;
                KinematicCharacterMotor k = guardPrefab.GetComponent<KinematicCharacterMotor>();
                if (k) k.enabled = false;
            }
            Rigidbody body = guardPrefab.GetComponent<Rigidbody>();
            if (body) { body.isKinematic = true; body.useGravity = false; }
            CharacterBody stats = guardPrefab.GetComponent<CharacterBody>();
            // Start also adds HiddenInvincibility on the server, so in practice the decoy never
            // dies within the guard's 7.8 s life.
            stats.baseMaxHealth = 1000000f;
            stats.baseRegen = 1000000f;
            stats.baseMoveSpeed = 0f;
            stats.baseDamage = 0f;
            stats.baseNameToken = "JIRAIYA_GUARD_NAME";
            LanguageAPI.Add("JIRAIYA_GUARD_NAME", "Gamaken");
            guardPrefab.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            Plugin.Bodies.Add(guardPrefab);
            // Hits on a body carrying GuardLink count as an Impact only when they have an
            // attacker; damage then proceeds through orig either way. Impact itself rejects
            // repeats within 0.12 s.
            On.RoR2.HealthComponent.TakeDamage += delegate(On.RoR2.HealthComponent.orig_TakeDamage orig,
                                                          HealthComponent self, DamageInfo info) {
                GuardLink link = self ? self.GetComponent<GuardLink>() : null;
                if (link && link.Actor && info != null && info.attacker != null)
                    link.Actor.Impact(info.position);
                orig(self, info);
            };
        }
        /// <summary>
        /// Must run on the server, because it calls NetworkServer.Spawn. The fields are set while
        /// the object is inactive, so Start and the first serialization see them. aim is flattened:
        /// (3,4,0) becomes (1,0,0), putting target 25 units along x. A vertical aim flattens to
        /// zero, so target equals point.
        /// </summary>
        public static SummonActor Spawn(CharacterBody b, byte kind, Vector3 point, Vector3 aim,
                                        float scale = 1f, bool sage = false, float appearanceScale = 1f) {
            GameObject obj = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
            SummonActor r = obj.GetComponent<SummonActor>();
            r.owner = b; r.ownerId = b.netId; r.kind = kind;
            r.origin = point; r.started = SageController.Now;
            r.scale = scale; r.sage = sage; r.appearScale = appearanceScale;
            r.aim = Vector3.ProjectOnPlane(aim, Vector3.up).normalized;
            r.target = point + r.aim * 25f;
            obj.SetActive(true);
            NetworkServer.Spawn(obj);
            return r;
        }
        /// <summary>
        /// Tries 6 angles × 3 ranges around the owner's flattened aim. A downward ray from 18 units
        /// up finds ground, and slopes with normal.y under 0.30 are rejected. Each of three sizes
        /// then tests a body centre 12×size above the ground, counting free spheres among six
        /// offsets (room, 0–6), and needs a free core and room of at least 3. Returns false, with
        /// point zero and scale 1, when nothing passes.
        /// </summary>
        public static bool Placement(CharacterBody b, out Vector3 point, out float scale) {
            point = Vector3.zero; scale = 1f; float best = -1f;
            Vector3 forward = Vector3.ProjectOnPlane(Combat.Aim(b), Vector3.up).normalized;
            float[] ranges = { 15f, 23f, 9f }, angles = { 0f, 45f, -45f, 90f, -90f, 180f };
            float[] sizes = { 1f, 0.85f, 0.72f };
            foreach (float angle in angles)
            foreach (float range in ranges) {
                Vector3 ray = b.footPosition + Quaternion.AngleAxis(angle, Vector3.up) * forward * range
                              + Vector3.up * 18f;
                if (!Physics.Raycast(ray, Vector3.down, out RaycastHit h, 70f, LayerIndex.world.mask,
                                     QueryTriggerInteraction.Ignore) || h.normal.y < 0.30f) continue;
                foreach (float size in sizes) {
                    Vector3 centre = h.point + Vector3.up * 12f * size + forward * 3f;
                    float room = 0f;
                    foreach (Vector3 o in new[] { Vector3.zero, Vector3.up * 5f, forward * 4f,
                                                 -forward * 3f, Vector3.Cross(Vector3.up, forward) * 6f,
                                                 -Vector3.Cross(Vector3.up, forward) * 6f })
                        if (!Physics.CheckSphere(centre + o * size, 2f * size, LayerIndex.world.mask,
                                                 QueryTriggerInteraction.Ignore)) room++;
                    bool center = !Physics.CheckSphere(centre, 2.2f * size, LayerIndex.world.mask,
                                                      QueryTriggerInteraction.Ignore);
                    // With room 6 at range 15, size 1 scores 6+3-0.08=8.92 and size 0.85 scores
                    // 8.47. So when room is equal the larger size wins, and the range penalty (at
                    // most 0.14) only breaks ties. Strict > keeps the first of equal scores.
                    float score = room + size * 3f - Mathf.Abs(range - 23f) * 0.01f;
                    if (center && room >= 3f && score > best) { best = score; point = h.point; scale = size; }
                }
            }
            return best >= 0f;
        }
        /// <summary>
        /// The owner reference itself is not serialized, so clients find the body from ownerId.
        /// Start and every FixedUpdate call Bind, so this retries until the owner's object exists
        /// locally.
        /// </summary>
        void Bind() {
            if (!owner) {
                GameObject found = NetworkServer.active ? NetworkServer.FindLocalObject(ownerId) :
                                                          ClientScene.FindLocalObject(ownerId);
                if (found) owner = found.GetComponent<CharacterBody>();
            }
            if (owner && kind == SummonKind.Bunta && generation > 0u && !bound) {
                bound = true;
                // The charge happens only on a non-server peer that has effective authority over
                // the owner.
                if (!NetworkServer.active && Util.HasEffectiveAuthority(owner.gameObject))
                    owner.GetComponent<SummonOwner>().Pay(generation);
            }
        }
        /// <summary>
        /// Runs on every peer. It spawns the model that matches kind and scales it. The large
        /// summon's performance clip is frozen at time 0, because LateUpdate drives its time from
        /// age. The guard freezes its clip on all three visuals, and on the server it spawns the
        /// decoy on the owner's team. Facing, arrival effects and sound follow.
        /// </summary>
        void Start() {
            // startT0 feeds the startTotal timing written to the log below.
            startT0 = Time.realtimeSinceStartup;
            Bind();
            model = Visual.Spawn(kind == SummonKind.Bunta ? "Gamabunta" : kind == SummonKind.Gamakichi ? "Gamakichi" : "Gamaken", transform);
            model.transform.localScale *= scale;
            if (kind == SummonKind.Bunta) {
                model.Play(BuntaClip, 0f, true);
                model.Player.Play(Media.Clip(BuntaClip));
                // Speed 0 stops playback, so the clip only changes when LateUpdate sets its time
                // and calls Sample.
                model.Player[Media.Clip(BuntaClip)].speed = 0f;
                model.Player.Sample();
                model.transform.position += Vector3.up * (ArrivalFall.Fall(0f) * scale);
                BuntaGround busker = model.gameObject.AddComponent<BuntaGround>();
                if (!QaNoFx) {
                    List<Renderer> hidden = new List<Renderer>();
                    foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
                        if (r.enabled) { r.enabled = false; hidden.Add(r); }
                    busker.hidden = hidden.ToArray();
                }
                if (!QaNoFx) model.gameObject.AddComponent<PipeSmoke>();
                BuntaSound voice = gameObject.AddComponent<BuntaSound>();
                voice.Owner = this;
                voice.Model = model;
            }
            if (kind == SummonKind.Gamakichi) {
                // 0.425×appearScale matches the offset KichiPresentation computes at entry =
                // appearScale with squash 1, so the first presented frame does not jump.
                model.transform.localPosition = Vector3.down * (0.425f * appearScale);
                model.transform.localScale *= appearScale;
                model.Play("Kichi_Ready", 0f, true);
                model.Player.Play(Media.Clip("Kichi_Ready"));
                model.Player.Sample();
            }
            if (kind == SummonKind.Gamaken) {
                shield = Visual.Spawn("GamakenShield", transform);
                weapon = Visual.Spawn("GamakenWeapon", transform);
                shield.transform.localScale *= scale; weapon.transform.localScale *= scale;
                foreach (Visual v in new[] { model, shield, weapon }) {
                    string clip = Media.Clip(GuardClip);
                    // Visuals without the guard clip are skipped.
                    if (v.Player[clip]) { v.Player.Play(clip); v.Player[clip].speed = 0f; v.Player.Sample(); }
                }
                if (NetworkServer.active) {
                    GameObject body = UnityEngine.Object.Instantiate(guardPrefab,
                        origin + Vector3.up * 3f, Quaternion.identity);
                    guard = body.GetComponent<CharacterBody>();
                    // Relies on owner being set, which Spawn does on the server.
                    guard.teamComponent.teamIndex = owner.teamComponent.teamIndex;
                    body.AddComponent<GuardLink>().Actor = this;
                    NetworkServer.Spawn(body);
                    guard.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                }
            }
            // The large summon is rotated BuntaTurn (90°) away from its aim; Update keeps the same
            // offset while it turns.
            transform.rotation = Util.QuaternionSafeLookRotation(
                kind == SummonKind.Bunta ? Quaternion.AngleAxis(BuntaTurn, Vector3.up) * aim : aim);
            if (kind == SummonKind.Bunta) {
                Stopwatch appear = Stopwatch.StartNew();
                if (!QaNoFx) ArrivalFall.Appear(origin, scale);
                if (BladeCut.LogEvents)
                    Plugin.Instance.Log.LogInfo("BUNTA19_APPEAR_MS " +
                        appear.Elapsed.TotalMilliseconds.ToString("0.00") + " startTotal=" +
                        ((Time.realtimeSinceStartup - startT0) * 1000f).ToString("0.0"));
            } else Vfx.Smoke(origin, kind == SummonKind.Gamakichi ? 3 : 8);
            // The poof sits 3 units up for the large summon and 1 unit up for the others.
            Sfx04.Poof(kind, true, origin + Vector3.up * (kind == SummonKind.Bunta ? 3 : 1));
        }
        /// <summary>
        /// Bind runs on every peer; everything after it is server-only. The summon is destroyed
        /// when the owner is gone or dead, when there is no run, or when age passes its life: 11 s
        /// for the large one, 7.85 s for the small one, and GuardLife (7.8 s) for the guard.
        /// </summary>
        void FixedUpdate() {
            Bind();
            if (!NetworkServer.active) return;
            float age = SageController.Now - started;
            if (!owner || !owner.healthComponent.alive || !Run.instance ||
                age > (kind == SummonKind.Bunta ? 11f : kind == SummonKind.Gamakichi ? 7.85f : GuardLife)) { NetworkServer.Destroy(gameObject); return; }
            if (kind == SummonKind.Bunta) {
                byte old = phase;
                // Phase from age: under 1.2 s is 0, under 6 s is 1, under 9.5 s is 2, otherwise 3.
                // For example, age 7 gives phase 2 (slash stance).
                phase = (byte)(age < 1.2f ? 0 : age < 6f ? 1 : age < 9.5f ? 2 : 3);
                // The landing blast fires once, at age 0.45, the same age at which LateUpdate
                // shows the ground contact.
                if (!landed && age >= 0.45f) {
                    landed = true;
                    if (BladeCut.LogEvents) Plugin.Instance.Log.LogInfo("BUNTA20_IMPACT age=" +
                        age.ToString("0.000") + " fallOffset=" + ArrivalFall.Fall(age).ToString("0.000"));
                    Combat.Blast(owner, origin + Vector3.up * 2f, 18f * scale, 9f, 0.7f, 900f, true, DamageSource.Special);
                }
                // Every 0.4 s the target moves to the first foe Combat.Around returns within 65
                // units; with no foe it keeps its last value. During phase 1, three patches sit 7
                // units apart across the aim line and slide out 4 units per second of age: at age
                // 2 they are 20 units out.
                if (age >= next) {
                    next = age + 0.4f;
                    List<HurtBox> foes = Combat.Around(owner, origin + Vector3.up * 8f, 65f, true);
                    if (foes.Count > 0) target = Combat.Point(foes[0], origin + Vector3.up * 8f);
                    if (phase == 1) {
                        Vector3 d = Vector3.ProjectOnPlane(target - origin, Vector3.up), u = d.normalized;
                        for (int i = 0; i < 3; i++) {
                            Vector3 p = origin + u * (12f + age * 4f) +
                                        Vector3.Cross(u, Vector3.up) * (i - 1) * 7f;
                            OilSystem.Coat(owner, p + Vector3.up * 5f, 12f);
                            OilSystem.Patch(owner, p, 8f, false, 32f, DamageSource.Special);
                        }
                    }
                    // Marks dirty on every scan so clients receive the new target for aiming and
                    // the oil stream.
                    SetDirtyBit(1u);
                }
                // The slash fires once at age 8. Dot > -0.25 hits foes within about 104° of the
                // target direction, up to 38 units away. If target equals origin, f is zero, every
                // dot is 0, and all foes in range are hit.
                if (!slashed && age >= 8f) {
                    slashed = true;
                    Vector3 d = target - origin, f = d.normalized;
                    foreach (HurtBox hurt in Combat.Around(owner, origin + Vector3.up * 8f, 38f, true)) {
                        Vector3 p = Combat.Point(hurt, origin + Vector3.up * 8f), v = p - origin;
                        if (Vector3.Dot(v.normalized, f) > -0.25f)
                            Combat.Hit(owner, hurt, p, 18f, 1f, (p - origin).normalized * 1400f, true, DamageSource.Special);
                    }
                }
                if (old != phase) SetDirtyBit(1u);
            } else if (kind == SummonKind.Gamakichi) {
                // Until grounded, the body follows FallDistance below origin. After
                // HopAnticipation, a ray reaching just past this step's movement looks for
                // walkable ground (normal.y over 0.35). On a hit it snaps origin and both hop
                // points there, sets fallComplete, and allows the first foe scan 0.02 s later.
                if (!fallComplete) {
                    Vector3 airborne = origin - Vector3.up * FallDistance(age);
                    float traveled = Mathf.Max(0f, transform.position.y - airborne.y);
                    if (age >= HopAnticipation &&
                        Physics.Raycast(transform.position + Vector3.up * 0.15f, Vector3.down,
                                        out RaycastHit ground, traveled + 0.17f, LayerIndex.world.mask,
                                        QueryTriggerInteraction.Ignore) && ground.normal.y > 0.35f) {
                        transform.position = ground.point;
                        origin = ground.point;
                        hopEnd = hopStart = ground.point;
                        hopAt = SageController.Now; fallComplete = true; next = age + 0.02f;
                        SetDirtyBit(1u);
                    } else transform.position = airborne;
                } else if (age >= next) {
                    // Scans every 0.2 s, but only before the first hop or after a landing. The
                    // first foe within 15 units (225 squared) whose landing KichiDestination
                    // accepts starts a 0.65 s hop. Phase cycles 1, 2, 3 by hop count, so hop 4
                    // shows phase 1 again.
                    if (hop == 0 || landed) {
                        next = age + 0.2f;
                        foreach (HurtBox hurt in Combat.Around(owner, origin + Vector3.up * 2f, 17f, true)) {
                            Vector3 foe = Combat.Point(hurt, origin + Vector3.up * 2f);
                            if ((foe - origin).sqrMagnitude <= 225f && KichiDestination(foe, out Vector3 landing)) {
                                hop++; hopAt = SageController.Now; hopStart = transform.position;
                                hopEnd = landing; target = hopEnd; landed = false;
                                phase = (byte)(1 + (hop - 1) % 3); next = age + 0.82f;
                                SetDirtyBit(1u); break;
                            }
                        }
                        // Phase 4 is the idle pose; with no hop yet, it replaces the initial phase
                        // 0.
                        if (hop == 0 && phase != 4) { phase = 4; SetDirtyBit(1u); }
                    }
                }
                if (hop > 0) {
                    // t covers the hop over 0.65 s. At t = 1 the hop lands once, with a radius 5
                    // blast dealing 5 with sage or 3 without, and phase returns to idle.
                    float t = Mathf.Clamp01((SageController.Now - hopAt) / 0.65f);
                    transform.position = HopPos(hopStart, hopEnd, t);
                    if (t >= 1f && !landed) {
                        landed = true; Combat.Blast(owner, hopEnd + Vector3.up, 5f, sage ? 5 : 3, 0.5f, 300f, false, DamageSource.Utility);
                        phase = 4; SetDirtyBit(1u);
                    }
                }
            } else if (age >= next) {
                // Every 0.15 s, enemy-team projectiles within 10 units (100 squared) of a point 4
                // units up are destroyed, each counting as an Impact. Projectiles without a
                // TeamFilter are left alone. AI of foes within 15 units is pointed at the decoy,
                // but only while the decoy exists.
                next = age + 0.15f;
                foreach (ProjectileController p in UnityEngine.Object.FindObjectsOfType<ProjectileController>()) {
                    TeamFilter tf = p.GetComponent<TeamFilter>();
                    if (tf && tf.teamIndex != owner.teamComponent.teamIndex &&
                        (p.transform.position - (origin + Vector3.up * 4f)).sqrMagnitude < 100f) {
                        Impact(p.transform.position); NetworkServer.Destroy(p.gameObject);
                    }
                }
                foreach (HurtBox h in Combat.Around(owner, origin + Vector3.up * 3f, 15f, true)) {
                    BaseAI ai = h.healthComponent.body?.master?.GetComponent<BaseAI>();
                    if (ai && guard) { ai.currentEnemy.gameObject = guard.gameObject; ai.currentEnemy.bestHurtBox = guard.mainHurtBox; }
                }
            }
        }
        /// <summary>
        /// Server-only. Hits within HopAnticipation (0.12 s) of the last counted one are ignored,
        /// so a projectile removal and a damage hook at the same moment add only one block. The
        /// dirty bit sends the new count to clients.
        /// </summary>
        public void Impact(Vector3 point) {
            if (!NetworkServer.active || SageController.Now - lastImpact < HopAnticipation) return;
            lastImpact = SageController.Now; guardHits++; SetDirtyBit(1u);
        }
        /// <summary>
        /// Returns the nearest projectile not on the owner's side within 35 units of a core 4×scale
        /// up; a projectile without a TeamFilter counts here. Only when there is none does it look
        /// for the nearest living body not on that side or Neutral within 45 units. The side
        /// defaults to Player when the owner is missing.
        /// </summary>
        bool FindThreat(out Vector3 point) {
            point = Vector3.zero; float best = float.MaxValue;
            TeamIndex side = owner ? owner.teamComponent.teamIndex : TeamIndex.Player;
            Vector3 core = origin + Vector3.up * 4f * scale;
            foreach (ProjectileController p in UnityEngine.Object.FindObjectsOfType<ProjectileController>()) {
                if (!p) continue;
                TeamFilter tf = p.GetComponent<TeamFilter>();
                if (tf && tf.teamIndex == side) continue;
                float d = (p.transform.position - core).sqrMagnitude;
                if (d < 35f * 35f && d < best) { best = d; point = p.transform.position; }
            }
            if (best < float.MaxValue) return true;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) {
                if (!body || !body.healthComponent || !body.healthComponent.alive ||
                    !body.teamComponent || body.teamComponent.teamIndex == side ||
                    body.teamComponent.teamIndex == TeamIndex.Neutral) continue;
                float d = (body.corePosition - core).sqrMagnitude;
                if (d < 45f * 45f && d < best) { best = d; point = body.corePosition; }
            }
            return best < float.MaxValue;
        }
        /// <summary>
        /// Runs on every peer from LateUpdate. It samples the frozen guard clip at age, then layers
        /// procedural motion: feet planted to the ground, a turn toward the threat, block reaction,
        /// recoil, a small step back, idle sway, and leg IK that keeps the feet where they were.
        /// Hand matrices captured before these edits let the shield and weapon follow the hands.
        /// </summary>
        void LivingGuard(float age) {
            float clip = Mathf.Clamp(age, 0f, GuardLife);
            foreach (Visual v in new[] { model, shield, weapon }) {
                if (!v) continue;
                v.transform.localPosition = Vector3.zero; v.transform.localRotation = Quaternion.identity;
                AnimationState state = v.Player[Media.Clip(GuardClip)];
                if (state) { state.enabled = true; state.speed = 0f; state.weight = 1f; state.time = clip; v.Player.Sample(); }
            }
            Transform lHand = model.Bone("2gkn01t0 l hand"), rHand = model.Bone("2gkn01t0 r hand");
            if (!lHand || !rHand) return;
            // The hand matrices are taken right after sampling; AttachGuard applies each hand's
            // change from this point.
            Matrix4x4 lOld = lHand.localToWorldMatrix, rOld = rHand.localToWorldMatrix;
            Transform lt = model.Bone("2gkn01t0 l foot"), rt = model.Bone("2gkn01t0 r foot");
            // Feet are captured after sampling so the IK below can pin them after the spine and
            // sway have moved the body.
            Vector3 lf = lt.position, rf = rt.position;
            Quaternion lr = lt.rotation, rr = rt.rotation;
            Transform headBone = model.Bone("2gkn01t0 head");
            Quaternion headRest = headBone ? headBone.rotation : Quaternion.identity;
            if (age > .4f) { Plant(ref lf, ref lr); Plant(ref rf, ref rr); }
            if (Time.time >= nextScan) { nextScan = Time.time + .15f; hasThreat = FindThreat(out threat); }
            // enter rises from 0 to 1 over 0.55–1.0 s and falls back over 7.2–7.65 s. At age
            // 0.775, SmoothStep(0.5) gives 0.5.
            float enter = Mathf.SmoothStep(0f, 1f, (age - .55f) / .45f) *
                          (1f - Mathf.SmoothStep(0f, 1f, (age - 7.2f) / .45f));
            float wanted = 0f;
            if (hasThreat) {
                Vector3 to = Vector3.ProjectOnPlane(threat - transform.position, Vector3.up);
                if (to.sqrMagnitude > 1f) {
                    float angle = Vector3.SignedAngle(transform.forward, to, Vector3.up);
                    // Threats more than 100° off the facing get no turn; others are clamped, so a
                    // threat at 70° asks for 45°.
                    if (Mathf.Abs(angle) < 100f) wanted = Mathf.Clamp(angle, -45f, 45f);
                }
            }
            // This is frame-rate independent smoothing at rate 5/s: at 60 fps it moves about 8% of
            // the gap each frame.
            guardYaw = Mathf.Lerp(guardYaw, wanted * enter, 1f - Mathf.Exp(-Time.deltaTime * 5f));
            // Each new server hit count gives one flash, light, sound and count increase on this
            // peer.
            if (guardHits != shownHits) {
                shownHits = guardHits; recoilAt = Time.time; Blocks++; TotalBlocks++;
                Vector3 flashAt = lHand.position + transform.forward * 1.4f * scale + Vector3.up * .4f * scale;
                Vfx.Burst(flashAt, 3.4f * scale, new Color(1f, .9f, .55f));
                Vfx.Burst(flashAt, 1.6f * scale, Color.white);
                Light flash = new GameObject("Gamaken block flash").AddComponent<Light>();
                flash.transform.position = flashAt; flash.type = LightType.Point;
                flash.color = new Color(1f, .85f, .55f); flash.range = 14f * scale; flash.intensity = 5f;
                flash.gameObject.AddComponent<LightFade>().Duration = .25f;
                Sfx04.Native("Play_merc_sword_impact", flashAt, .7f, null);
            }
            float since = Time.time - recoilAt;
            float recoil = since < 0f || since > .7f ? 0f : since < .05f ? since / .05f :
                Mathf.Exp(-(since - .05f) * 7f) * Mathf.Cos((since - .05f) * 8f);
            recoil *= enter;
            float advance = since >= 0f && since <= .75f ?
                Mathf.Clamp01(since / HopAnticipation) * Mathf.Clamp01((.75f - since) / .5f) : 0f;
            advance *= enter;
            foreach (Visual v in new[] { model, shield, weapon })
                if (v) v.transform.position -= transform.forward * (.32f * scale * advance);
            // ready fades the idle sway in over 1.4–2.0 s and out over 7.0–7.3 s.
            float ready = Mathf.SmoothStep(0f, 1f, (age - 1.4f) / .6f) *
                          (1f - Mathf.SmoothStep(0f, 1f, (age - 7f) / .3f));
            // The sway is 0.24 sideways with a 2.6 s period and 0.07 vertically with a 1.3 s
            // period.
            Vector3 weight = transform.right * Mathf.Sin(age * 2f * Mathf.PI / 2.6f) * .24f +
                             Vector3.up * Mathf.Sin(age * 2f * Mathf.PI / 1.3f) * .07f;
            weight *= scale * ready;
            foreach (Visual v in new[] { model, shield, weapon })
                if (v) v.transform.position += weight;
            Transform spine = model.Bone("2gkn01t0 spine");
            // The spine takes half of guardYaw plus a ±6° sway with a 3.4 s period, and recoil
            // tips it back by up to 16°.
            spine.rotation = Quaternion.AngleAxis(guardYaw * .5f + Mathf.Sin(age * 2f * Mathf.PI / 3.4f) * 6f * ready, Vector3.up) *
                             Quaternion.AngleAxis(-16f * recoil, transform.right) * spine.rotation;
            Transform arm = model.Bone("2gkn01t0 l upperarm");
            arm.rotation = Quaternion.AngleAxis(-26f * recoil + Mathf.Sin(age * 2f * Mathf.PI / 1.7f) * 8f * ready, transform.right) *
                           Quaternion.AngleAxis(Mathf.Sin(age * 2f * Mathf.PI / 2.3f + 1f) * 7f * ready, Vector3.up) * arm.rotation;
            if (headBone) headBone.rotation = Quaternion.AngleAxis(guardYaw * .5f + Mathf.Sin(age * 2f * Mathf.PI / 3.4f) * 6f * ready, Vector3.up) *
                                              Quaternion.AngleAxis(-4f * recoil, transform.right) * headRest;
            // The IK puts the feet back at the captured or planted positions, then restores their
            // rotations.
            BuntaGround.Solve(model.Bone("2gkn01t0 l thigh"), model.Bone("2gkn01t0 l calf"), lt, lf);
            lt.rotation = lr;
            BuntaGround.Solve(model.Bone("2gkn01t0 r thigh"), model.Bone("2gkn01t0 r calf"), rt, rf);
            rt.rotation = rr;
            // The shield follows the left hand and the weapon follows the right.
            AttachGuard(shield, lHand.localToWorldMatrix * lOld.inverse);
            AttachGuard(weapon, rHand.localToWorldMatrix * rOld.inverse);
        }
        /// <summary>
        /// Fades the guard when the camera comes near any of its bones. Visibility is (distance -
        /// 2.5)/2.5, clamped: 2.5 units or less hides it, 5 or more shows it fully, and 3.75 gives
        /// 0.5. Changes under 0.01 are skipped. Renderers with a _Fade property get the value
        /// through a property block and are turned off below 0.02; others switch off below 0.5.
        /// </summary>
        void CameraClearance() {
            Camera view = Cel.View();
            if (!view) return;
            if (fadeBones == null) {
                // The caches hold the visuals that exist on the first call plus this object's
                // child renderers, with Distinct dropping any overlap.
                fadeBones = new[] { model, shield, weapon }.Where(v => v).SelectMany(v => v.GetComponentsInChildren<Transform>(true)).ToArray();
                fadeRenderers = new[] { model, shield, weapon }.Where(v => v).SelectMany(v => v.GetComponentsInChildren<Renderer>(true))
                    .Concat(GetComponentsInChildren<Renderer>(true)).Distinct().ToArray();
                fadeBlock = new MaterialPropertyBlock();
            }
            Vector3 point = view.transform.position; float best = float.MaxValue;
            foreach (Transform bone in fadeBones) if (bone) { float d = (bone.position - point).sqrMagnitude; if (d < best) best = d; }
            float hidden = Mathf.Clamp01((Mathf.Sqrt(best) - 2.5f) / 2.5f);
            if (Mathf.Abs(hidden - shownFade) < .01f) return;
            shownFade = hidden;
            foreach (Renderer renderer in fadeRenderers) {
                if (!renderer) continue;
                renderer.enabled = hidden > .02f;
                Material material = renderer.sharedMaterial;
                if (material && material.HasProperty("_Fade")) {
                    // sharedMaterial is the material asset, so the keyword is turned on for every
                    // renderer that uses it.
                    if (!material.IsKeywordEnabled("DITHER")) material.EnableKeyword("DITHER");
                    // The property block keeps the fade value per renderer without creating
                    // material copies.
                    renderer.GetPropertyBlock(fadeBlock); fadeBlock.SetFloat("_Fade", hidden);
                    renderer.SetPropertyBlock(fadeBlock);
                } else renderer.enabled = hidden > .5f;
            }
        }
        /// <summary>
        /// Casts from 2.5×scale above the foot down 5×scale. The foot keeps its height above origin
        /// but relative to the hit ground: a foot 0.3 up over ground 1 unit higher ends 1.3 up. It
        /// tilts to the surface only when the slope is under 35°.
        /// </summary>
        void Plant(ref Vector3 foot, ref Quaternion rotation) {
            if (!Physics.Raycast(foot + Vector3.up * 2.5f * scale, Vector3.down, out RaycastHit hit,
                                 5f * scale, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return;
            float dy = foot.y - origin.y; foot.y = hit.point.y + dy;
            Quaternion align = Quaternion.FromToRotation(Vector3.up, hit.normal);
            if (Quaternion.Angle(Quaternion.identity, align) < 35f) rotation = align * rotation;
        }
        /// <summary>
        /// delta is the hand's new world matrix times its old inverse, so the equipment moves as if
        /// parented to the hand.
        /// </summary>
        static void AttachGuard(Visual equipment, Matrix4x4 delta) {
            if (!equipment) return;
            equipment.transform.position = delta.MultiplyPoint3x4(equipment.transform.position);
            equipment.transform.rotation = delta.rotation * equipment.transform.rotation;
        }
        /// <summary>
        /// The guard gets its pose and camera fade here. For the large summon, the clip time is set
        /// to age clamped to 0–11 and sampled, so every peer shows the same frame. Aim, turn lift,
        /// one-off effects at set ages and the oil stream are then layered on top. The small summon
        /// does nothing here.
        /// </summary>
        void LateUpdate() {
            if (!model) return;
            float age = SageController.Now - started;
            if (kind == SummonKind.Gamaken) { LivingGuard(age); CameraClearance(); return; }
            if (kind != SummonKind.Bunta) return;
            if (kind == SummonKind.Bunta) {
                model.Player[Media.Clip(BuntaClip)].time = Mathf.Clamp(age, 0f, 11f);
                model.Player.Sample();
                AimBunta(age);
                if (buntaLift > 0f) {
                    Transform pelvis = model.Bone("2gbt00t0 pelvis");
                    // Raises the pelvis 0.55×scale per unit of lift from the turn steps or the
                    // stance turn.
                    if (pelvis) pelvis.position += Vector3.up * (buntaLift * 0.55f * scale);
                }
                if (!contactShown && age >= 0.45f) { contactShown = true; if (!QaNoFx) ArrivalGround.Land(origin, scale); }
                // Attach is tried each frame between 7.5 and 8.3 s until bladeCut holds a result.
                if (!bladeCut && age >= 7.5f && age < 8.3f) bladeCut = BladeCut.Attach(this, model);
                if (!scarShown && age >= 8f) {
                    scarShown = true;
                    if (!QaNoFx) {
                        // The scar at age 8 matches the server slash. It is centred 15×scale along
                        // the flattened target direction, falling back to forward when that is
                        // near zero, and runs 30×scale across it.
                        Vector3 d = Vector3.ProjectOnPlane(target - origin, Vector3.up).normalized;
                        if (d.sqrMagnitude < .1f) d = transform.forward;
                        Vfx.GroundScar(origin + d * 15f * scale, Vector3.Cross(Vector3.up, d), 30f * scale);
                    }
                }
                // The stream exists only in phase 1. It is created once, re-aimed every frame from
                // the mouth to the target with a radius of 0.42 of the lip gap, and destroyed when
                // the phase changes.
                if (phase == 1 && !QaNoFx) {
                    if (!oilStream) { oilStream = Flow.Create(0, 3f * scale, false);
                        oilStream.Jet = true;
                    }
                    oilStream.StartPoint = OilMouth(); oilStream.EndPoint = target;
                    oilStream.MouthRadius = MouthGap() * .42f;
                } else if (oilStream) { UnityEngine.Object.Destroy(oilStream.gameObject); oilStream = null; }
            }
        }
        /// <summary>
        /// Exit effects play only while the scene is still loaded and a run exists, so unloading
        /// does not spawn smoke or sound.
        /// </summary>
        void OnDestroy() {
            if (NetworkServer.active && guard) NetworkServer.Destroy(guard.gameObject);
            if (oilStream) UnityEngine.Object.Destroy(oilStream.gameObject);
            if (model && gameObject.scene.isLoaded && Run.instance) {
                if (kind == SummonKind.Bunta) { if (!QaNoFx) ArrivalGround.Leave(transform.position, scale); }
                else Vfx.Smoke(transform.position, kind == SummonKind.Gamakichi ? 3 : 5);
                Sfx04.Poof(kind, false, transform.position + Vector3.up * (kind == SummonKind.Bunta ? 3 : 1));
            }
        }
        /// <summary>
        /// Writes every synced field on every call, whether initial or dirty. The order must match
        /// OnDeserialize exactly. The owner reference is not sent; Bind finds it from ownerId.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial) {
            w.Write(ownerId); w.Write(kind); w.Write(phase); w.Write(started); w.Write(scale);
            w.Write(origin); w.Write(aim); w.Write(target); w.Write(sage); w.Write(generation);
            w.Write(hopStart); w.Write(hopEnd); w.Write(hopAt); w.Write(appearScale); w.Write(fallComplete); w.Write(guardHits);
            return true;
        }
        public override void OnDeserialize(NetworkReader r, bool initial) {
            ownerId = r.ReadNetworkId(); kind = r.ReadByte(); phase = r.ReadByte(); started = r.ReadSingle();
            scale = r.ReadSingle(); origin = r.ReadVector3(); aim = r.ReadVector3(); target = r.ReadVector3();
            sage = r.ReadBoolean(); generation = r.ReadUInt32(); hopStart = r.ReadVector3();
            hopEnd = r.ReadVector3(); hopAt = r.ReadSingle(); appearScale = r.ReadSingle(); fallComplete = r.ReadBoolean();
            // On the first read, shownHits takes the current count and the object snaps to origin,
            // so no old blocks flash and nothing slides in.
            guardHits = r.ReadByte(); if (initial) shownHits = guardHits;
            if (initial) transform.position = origin;
        }

    public const string BuntaClip = "Bunta07_Performance";
    /// <summary>
    /// t is the fraction of the 0.65 s hop. flight = 1 - 0.12, so u runs 0 to 1 across the flight.
    /// Height is 4×arc×u(1-u), peaking at arc when u = 0.5; arc = 1.1 + 0.22×distance clamped to
    /// 1.4–3.2, so a 10-unit hop peaks at 3.2 units. e blends 55% smoothstep into linear.
    /// </summary>
    static Vector3 HopPos(Vector3 a, Vector3 b, float t) {
        if (t <= HopAnticipation) return a;            // visible crouch / wind-up
        const float flight = 0.88f; float u = (t - HopAnticipation) / flight;
        float distance = Vector3.ProjectOnPlane(b - a, Vector3.up).magnitude;
        float arc = Mathf.Clamp(1.10f + distance * 0.22f, 1.4f, 3.2f);
        float e = Mathf.Lerp(u, u * u * (3f - 2f * u), 0.55f);    // ease, not a linear slider
        return Vector3.Lerp(a, b, e) + Vector3.up * (4f * arc * u * (1f - u));
    }

    float headYaw, startT0;
    bool kichiWasAir;
    float stepFrom, stepTo;
    bool turning;
    /// <summary>
    /// Both Start and Update use this 90° offset between the large model's facing and its aim.
    /// </summary>
    public const float BuntaTurn = 90f;
    float stanceFrom, stanceTo; bool stanceSet, squaring, stanceDust;
    /// <summary>
    /// These static values are shared by every instance.
    /// </summary>
    public static float StanceYaw = -30f;
    public static float JawExtra = 14f;
    public static float JawDrop = 0.45f;
    /// <summary>
    /// buntaLift is written by BuntaTurnSteps and StanceTurn and read in LateUpdate to raise the
    /// pelvis.
    /// </summary>
    float buntaLift;
    BladeCut bladeCut;
    bool scarShown;
    /// <summary>
    /// When set, the effect sites that test it skip hiding renderers, smoke, arrival and landing
    /// effects, the scar, the oil stream and the stance dust.
    /// </summary>
    public static bool QaNoFx;
    /// <summary>
    /// One value used for several timings: the hop wind-up fraction, the delay before falling, the
    /// Impact cooldown in seconds, the entry scale-up time, and the guard's step-back ramp.
    /// </summary>
    const float HopAnticipation = 0.12f;
    /// <summary>
    /// Runs each frame on every peer. A hop's position is recomputed from the synced hopStart,
    /// hopEnd and hopAt, so clients follow the server's hop. Squash dips to 0.8 during the wind-up,
    /// stretches up to 1.12 early in flight and tucks near the end. Each air-to-ground change
    /// starts a 0.45 s damped wobble down to 0.76.
    /// </summary>
    void KichiPresentation(float age) {
        float now = Run.instance ? Run.instance.time : Time.time;
        float entry = Mathf.SmoothStep(appearScale, 1f, Mathf.Clamp01(age / HopAnticipation));
        bool air = !fallComplete; float progress = 1f;
        if (fallComplete && hopStart != hopEnd) {
            progress = Mathf.Clamp01((now - hopAt) / 0.65f);
            transform.position = HopPos(hopStart, hopEnd, progress);
            // The wind-up and the arrival count as ground; only the flight between them counts as
            // air.
            air = progress > HopAnticipation && progress < 1f;
        }
        if (kichiWasAir && !air) kichiLandAt = Time.time;
        kichiWasAir = air;
        float squash = 1f;
        if (fallComplete && hopStart != hopEnd && progress <= HopAnticipation)
            squash = 1f - 0.20f * Mathf.Sin(progress / HopAnticipation * Mathf.PI * .5f);
        else if (air && fallComplete) {
            float airU = (progress - HopAnticipation) / 0.88f;
            squash = 1f + .12f * Mathf.Clamp01(1f - airU * 2.2f) -
                     .05f * Mathf.Clamp01((airU - .75f) * 4f);     // tuck, stretch, braced landing
        }
        float landing = Time.time - kichiLandAt;
        if (landing >= 0f && landing < .45f)
            squash = Mathf.Min(squash, 1f - .24f * Mathf.Exp(-landing * 9f) * Mathf.Cos(landing * 20f));
        // Width is 1/sqrt(squash), so squash 0.8 widens to about 1.118, and the 0.5 floor caps
        // widening at about 1.414.
        float inverse = 1f / Mathf.Sqrt(Mathf.Max(.5f, squash));
        model.transform.localScale = new Vector3(inverse, squash, inverse) * entry;
        model.transform.localPosition = Vector3.down * (0.425f * entry * squash);
    }

    /// <summary>
    /// Called from Update between 1.3 and 6.25 s. A target more than 55° off starts turning in
    /// steps of up to 45°, each lasting 0.27 s with a lift hump and a dust burst, until the target
    /// is within 12°. For example, 100° becomes steps of 45°, 45°, then stops at 10°.
    /// </summary>
    void BuntaTurnSteps() {
        Vector3 d = Vector3.ProjectOnPlane(target - transform.position, Vector3.up);
        if (d.sqrMagnitude < 1f) return;
        if (stepAt < 0f) {
            float angle = Vector3.SignedAngle(transform.forward, d, Vector3.up);
            if (!turning && Mathf.Abs(angle) > 55f) turning = true;           // commit through a turn
            if (turning && Mathf.Abs(angle) < 12f) turning = false;
            if (turning) { stepAt = Time.time; stepFrom = transform.eulerAngles.y;
                           stepTo = stepFrom + Mathf.Clamp(angle, -45f, 45f); }
        }
        float lift = 0f;
        if (stepAt >= 0f) {
            float u2 = Mathf.Clamp01((Time.time - stepAt) / 0.27f);
            float e = Mathf.SmoothStep(0f, 1f, (u2 - 0.12f) / 0.76f);
            transform.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(stepFrom, stepTo, e), 0f);
            lift = Mathf.Sin(Mathf.Clamp01((u2 - 0.10f) / 0.80f) * Mathf.PI);
            if (u2 >= 1f) { stepAt = -1f; Vfx.Burst(transform.position + Vector3.up * 0.3f,
                                2.2f * scale, new Color(0.6f, 0.54f, 0.45f)); }
        }
        buntaLift = lift;
    }

    /// <summary>
    /// Yaw toward the target, rotated by StanceYaw; the current forward is used when the target is
    /// within 1 unit horizontally.
    /// </summary>
    float StanceHeading() {
        Vector3 d = Vector3.ProjectOnPlane(target - transform.position, Vector3.up);
        if (d.sqrMagnitude < 1f) d = transform.forward;
        return Quaternion.LookRotation(Quaternion.AngleAxis(StanceYaw, Vector3.up) * d.normalized).eulerAngles.y;
    }

    /// <summary>
    /// From 6.3 to 6.9 s there is one 0.55 s turn to the stance heading along the shortest way,
    /// with lift up to 0.8 and a dust burst at the end. Until 7.2 s lift is cleared. Until 7.9 s
    /// the heading squares up at most 45°/s whenever it drifts over 15°, stopping within 2°.
    /// </summary>
    void StanceTurn(float age) {
        if (age < 6.3f) return;
        if (age <= 6.9f) {
            if (!stanceSet) { stanceSet = true; stanceFrom = transform.eulerAngles.y;
                              stanceTo = stanceFrom + Mathf.DeltaAngle(stanceFrom, StanceHeading()); }
            float u = Mathf.Clamp01((age - 6.3f) / 0.55f);
            transform.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(stanceFrom, stanceTo,
                Mathf.SmoothStep(0f, 1f, (u - 0.08f) / 0.84f)), 0f);
            buntaLift = Mathf.Sin(u * Mathf.PI) * 0.8f;
            if (u >= 1f && !stanceDust) { stanceDust = true;
                if (!QaNoFx) Vfx.Burst(transform.position + Vector3.up * 0.3f,
                    3f * scale, new Color(0.6f, 0.54f, 0.45f)); }
            return;
        } else if (age < 7.2f) buntaLift = 0f;
        if (age >= 7.9f) return;                    // thereafter obey later turns instead of snapping
        float error = Mathf.DeltaAngle(transform.eulerAngles.y, StanceHeading());
        if (!squaring && Mathf.Abs(error) > 15f) squaring = true;
        if (squaring && Mathf.Abs(error) < 2f) squaring = false;
        if (squaring)     // slow square-up, not an instant snap
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y +
                Mathf.Sign(error) * Mathf.Min(Mathf.Abs(error), 45f * Time.deltaTime), 0f);
    }

    // Filters slopes and obstacles and rejects a landing more than 15 m away.
    bool KichiDestination(Vector3 point, out Vector3 endpoint) {
        // Casts from 4 above the foe down 20 units for walkable ground. It then sweeps a
        // 0.3-radius sphere along 12 segments of an arc from the current position to the landing,
        // 0.55 up plus a sine hump of 3; any world hit rejects the hop. On failure, endpoint holds
        // origin or the ground point.
        endpoint = origin;
        if (!Physics.Raycast(point + Vector3.up * 4f, Vector3.down, out RaycastHit ground, 20f,
                             LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || ground.normal.y < 0.35f) return false;
        endpoint = ground.point;
        if ((endpoint - origin).sqrMagnitude > 225f) return false;
        Vector3 previous = transform.position + Vector3.up * 0.55f;
        for (int step = 1; step <= 12; step++) {
            float u = step / 12f;
            Vector3 sample = Vector3.Lerp(transform.position, endpoint, u) + Vector3.up * (0.55f + Mathf.Sin(u * Mathf.PI) * 3f);
            Vector3 delta = sample - previous;
            if (Physics.SphereCast(previous, .3f, delta.normalized, out RaycastHit traversal,
                                   delta.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            previous = sample;
        }
        return true;
    }

    /// <summary>
    /// Zero for the first 0.12 s, then 15e² (acceleration 30) for 1.5 s up to 33.75, then a steady
    /// 45 units/s, matching the speed at 1.5 s. Age 1.12 gives 15.
    /// </summary>
    static float FallDistance(float age) {
        float e = Mathf.Max(0f, age - HopAnticipation);
        return e < 1.5f ? 15f * e * e : 33.75f + 45f * (e - 1.5f);
    }

    Transform lipUp, lipLo;
    /// <summary>
    /// The midpoint of the two lip bones, nudged 0.1×scale forward; if the bones are missing, it
    /// falls back to 10×scale above origin. The bones are cached after the first lookup.
    /// </summary>
    Vector3 OilMouth() {
        if (!lipUp) lipUp = model.Bone("2gbt00t0 lip01");
        if (!lipLo) lipLo = model.Bone("2gbt00t0 lip10");
        if (!lipUp || !lipLo) return origin + Vector3.up * 10f * scale;
        return (lipUp.position + lipLo.position) * 0.5f + transform.forward * 0.1f * scale;
    }
    float MouthGap() {
        if (!lipUp) lipUp = model.Bone("2gbt00t0 lip01");
        if (!lipLo) lipLo = model.Bone("2gbt00t0 lip10");
        if (!lipUp || !lipLo) return 1f;
        return Vector3.Distance(lipUp.position, lipLo.position);
    }
    /// <summary>
    /// Zero outside (0, 1.4]. Dips to -1 by 0.09, then follows a cosine decaying at 5/s, faded to
    /// zero over the last 0.3 s.
    /// </summary>
    public static float LandDrop(float a) {
        if (a <= 0f || a > 1.4f) return 0f;
        if (a < 0.09f) return -Mathf.Sin(a / 0.09f * Mathf.PI * .5f);
        float b = a - 0.09f;
        return -Mathf.Exp(-b * 5f) * Mathf.Cos(b * 9f) * Mathf.Clamp01((1.4f - a) / .3f);
    }
    /// <summary>
    /// Turns the large summon toward the target after the clip is sampled. Weight fades in over
    /// 0.9–1.2 s and out over 6.0–6.5 s; yaw is clamped to ±25° and pitch to -15..20°. Body yaw
    /// follows slowly (2.6/s), head yaw fast (8/s). Hand and foot poses are stored first, so IK can
    /// pin them after the spine, neck and head turn.
    /// </summary>
    void AimBunta(float age) {
        float weight = age < 1.2f ? Mathf.Clamp01((age - .9f) / .3f) : Mathf.Clamp01((6.5f - age) / .5f);
        Vector3 aimVector = target - OilMouth();
        Vector3 flat = Vector3.ProjectOnPlane(aimVector, Vector3.up);
        float yaw = flat.sqrMagnitude > .1f ? Mathf.Clamp(Vector3.SignedAngle(transform.forward, flat, Vector3.up), -25f, 25f) : 0f;
        float pitch = Mathf.Clamp(Mathf.Atan2(aimVector.y, flat.magnitude) * Mathf.Rad2Deg, -15f, 20f) *
                      Mathf.Clamp01((6.2f - age) / .55f);
        float dt = Time.deltaTime;
        float headWeight = 1f - Mathf.Exp(-dt * 7f);
        aimYaw = Mathf.Lerp(aimYaw, yaw * weight, 1f - Mathf.Exp(-dt * 2.6f));
        headYaw = Mathf.Lerp(headYaw, yaw * weight, 1f - Mathf.Exp(-dt * 8f));
        aimPitch = Mathf.Lerp(aimPitch, pitch * weight, headWeight);
        Transform lHand = model.Bone("2gbt00t0 l hand"), rHand = model.Bone("2gbt00t0 r hand");
        Vector3 lf = lHand.position, rf = rHand.position;
        Quaternion lr = lHand.rotation, rr = rHand.rotation;
        Transform lFoot = model.Bone("2gbt00t0 l foot"), rFoot = model.Bone("2gbt00t0 r foot");
        Vector3 lFootP = lFoot.position, rFootP = rFoot.position;
        Quaternion lFootR = lFoot.rotation, rFootR = rFoot.rotation;
        Transform spine = model.Bone("2gbt00t0 spine");
        float stomach = 0f;
        spine.localScale = Vector3.Scale(spine.localScale,
            new Vector3(1f + stomach * 0.012f, 1f - stomach * 0.008f, 1f + stomach * 0.010f));
        Transform neck = model.Bone("2gbt00t0 neck"), head = model.Bone("2gbt00t0 head");
        spine.rotation = Quaternion.AngleAxis(aimYaw * .55f, Vector3.up) * spine.rotation;
        neck.rotation = Quaternion.AngleAxis(-aimPitch * .35f, transform.right) * neck.rotation;
        // The head takes 45% of the body yaw plus 90% of how far the faster head yaw is ahead of
        // it.
        head.rotation = Quaternion.AngleAxis(aimYaw * .45f + (headYaw - aimYaw) * .90f, Vector3.up) *
                        Quaternion.AngleAxis(-aimPitch * .65f, transform.right) * head.rotation;
        // The jaw opens over 1.02–1.20 s and closes over 5.85–6.15 s, matching the oil phase.
        float mouth = Mathf.Clamp01((age - 1.02f) / .18f) * Mathf.Clamp01((6.15f - age) / .30f);
        if (mouth > 0f) {
            Transform joe = model.Bone("2gbt00t0 joe"), tail = model.Bone("2gbt00t0 ponytail");
            if (joe) joe.rotation = Quaternion.AngleAxis(JawExtra * mouth, transform.right) * joe.rotation;
            if (tail) tail.position -= Vector3.up * (JawDrop * mouth * scale);
        }
        // From landing at 0.45 s, the feet stay at their sampled positions.
        if (age >= .45f) {
            Transform lThigh = model.Bone("2gbt00t0 l thigh"), lCalf = model.Bone("2gbt00t0 l calf");
            BuntaGround.Solve(lThigh, lCalf, lFoot, lFootP); lFoot.rotation = lFootR;
            Transform rThigh = model.Bone("2gbt00t0 r thigh"), rCalf = model.Bone("2gbt00t0 r calf");
            BuntaGround.Solve(rThigh, rCalf, rFoot, rFootP); rFoot.rotation = rFootR;
        }
        // Hands stay pinned only from 0.45 to 6 s, through the oil spray, using the same two-bone
        // solver on the arms.
        if (age >= 0.45f && age <= 6f) {
            Transform lThigh = model.Bone("2gbt00t0 l upperarm"), lCalf = model.Bone("2gbt00t0 l forearm");
            BuntaGround.Solve(lThigh, lCalf, lHand, lf); lHand.rotation = lr;
            Transform rThigh = model.Bone("2gbt00t0 r upperarm"), rCalf = model.Bone("2gbt00t0 r forearm");
            BuntaGround.Solve(rThigh, rCalf, rHand, rf); rHand.rotation = rr;
        }
    }
    /// <summary>
    /// Runs on every peer. It turns toward the flattened target: the small summon quickly (12), the
    /// guard slowly (3), and the large one only before 0.35 s, with its 90° offset. It then runs
    /// the large summon's turn and stance steps, switches the small summon's clip on phase change,
    /// and applies its presentation.
    /// </summary>
    void Update() {
        if (!model) return;
        float age = SageController.Now - started;
        Vector3 d = Vector3.ProjectOnPlane(target - transform.position, Vector3.up);
        if (d.sqrMagnitude > .1f) {
            if (kind != SummonKind.Bunta || age < 0.35f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Util.QuaternionSafeLookRotation(kind == SummonKind.Bunta ? Quaternion.AngleAxis(BuntaTurn, Vector3.up) * d : d),
                    Time.deltaTime * (kind == SummonKind.Gamakichi ? 12f : 3f));
        } 
        if (kind == SummonKind.Bunta && age >= 1.3f && age < 6.25f) BuntaTurnSteps();
        if (kind == SummonKind.Bunta) StanceTurn(age);
        int want = kind == SummonKind.Bunta ? phase : kind == SummonKind.Gamakichi ? phase : 0;
        // The clip changes only when phase differs from the last one shown. Phase 0 plays Ready,
        // 1–3 play Hop at 0.65 speed, and 4 plays Idle at speed 0.
        if (kind == SummonKind.Gamakichi && displayed != want) {
            displayed = want;
            string clip = kind == SummonKind.Bunta ? (phase == 0 ? "Bunta_Land" : phase == 1 ? "Bunta_Oil" :
                                       phase == 2 ? "Bunta_Slash" : "Bunta_Idle") :
                          kind == SummonKind.Gamakichi ? (phase == 0 ? "Kichi_Ready" : phase >= 4 ? "Kichi_Idle" : "Kichi_Hop") : "Ken_Guard";
            float speed = kind == SummonKind.Bunta ? (phase == 0 ? 1.2f : phase == 1 ? 4.8f : 3.5f) :
                          kind == SummonKind.Gamakichi ? (phase >= 4 ? 0f : 0.65f) : 2.8f;
            model.Play(clip, speed, true);
            shield?.Play(clip, 2.8f, true);
            weapon?.Play(clip, 2.8f, true);
        }
        if (kind == SummonKind.Gamakichi) KichiPresentation(age);
        // Clients do not receive server FixedUpdate authority; draw the same deterministic fall and
        // opening anticipation, ending at the server-provided synchronized start point.
        if (kind == SummonKind.Gamakichi && !NetworkServer.active && !fallComplete)
            transform.position = origin - Vector3.up * FallDistance(age);
    }
    }
}
