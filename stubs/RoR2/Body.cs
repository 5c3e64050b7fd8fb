// Stand-in for the game's bodies and combat (RoR2): characters and their stats, health, damage and
// death, buffs and damage over time, teams, hurt boxes, masters and summons, the AI's target, done
// simply and for real. Skills and state machines are in BodySkills.cs, motion in BodyMotion.cs,
// effects and projectiles in BodyEffects.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2 {
  public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }
  [Flags] public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 1 << 1, Stun1s = 1 << 5, BypassBlock = 1 << 10, DoT = 1 << 23, VoidDeath = 1 << 26, FallDamage = 1 << 29 }
  public enum DamageTypeExtended : ulong { Generic = 0 }
  public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16 }
  public enum DamageColorIndex { Default }

  public struct DamageTypeCombo {
    public DamageType damageType; public DamageTypeExtended damageTypeExtended; public DamageSource damageSource;
    public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource) { this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource; }
    public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
  }

  public class DamageInfo {
    public GameObject attacker, inflictor;
    public float damage, procCoefficient = 1f;
    public bool crit, rejected;
    public Vector3 position, force;
    public DamageTypeCombo damageType;
  }

  public enum BuffIndex { None = -1 }
  public class BuffDef : ScriptableObject { public BuffIndex buffIndex = BuffIndex.None; public Color buffColor = Color.white; public bool canStack, isDebuff, isHidden; public Sprite iconSprite; }

  public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }
  public class TeamFilter : NetworkBehaviour { public TeamIndex teamIndex = TeamIndex.None; }

  // A collider that takes hits for a health component; its team is the body's.
  public class HurtBox : MonoBehaviour {
    public HealthComponent healthComponent;
    public bool isBullseye;
    public HurtBoxGroup hurtBoxGroup;
    public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
    void Awake() { if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>(); }
  }

  public class HurtBoxGroup : MonoBehaviour { public HurtBox[] hurtBoxes = new HurtBox[0]; public HurtBox mainHurtBox; public int bullseyeCount; }

  public class HealthComponent : NetworkBehaviour {
    public CharacterBody body;
    public float health;
    public bool isInFrozenState;
    public bool alive => health > 0f;
    public float fullHealth => body ? body.maxHealth : 0f;
    void Awake() { body = GetComponent<CharacterBody>(); }
    void FixedUpdate() { if (alive && body && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime); }

    // Runs through the On.RoR2.HealthComponent.TakeDamage hooks; the plain body below is `orig`.
    public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Run_TakeDamage(TakeDamagePlain, this, damageInfo);
    static void TakeDamagePlain(HealthComponent self, DamageInfo damageInfo) => self.Hurt(damageInfo);
    /// <summary>
    /// In the game TakeDamage runs only on the server, warning and returning when a client calls
    /// it, while this stub applies damage wherever it is called. It also keeps only health, with no
    /// shield or barrier, and reports a death to no GlobalEventManager.
    /// </summary>
    void Hurt(DamageInfo di) {
      if (!alive || di.rejected) return;
      DamageType type = di.damageType.damageType;
      if (body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && (type & DamageType.BypassBlock) == 0) { di.rejected = true; return; }
      float damage = di.damage * (di.crit ? 2f : 1f);
      float armor = body ? body.armor : 0f;
      if ((type & DamageType.BypassArmor) == 0) damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
      health -= (type & DamageType.NonLethal) != 0 ? Mathf.Max(0f, Mathf.Min(damage, health - 1f)) : damage;
      if (body && body.characterMotor && di.force != Vector3.zero) body.characterMotor.velocity += di.force / 100f;
      if (health <= 0f) { health = 0f; Die(di.attacker); return; }
      if ((type & DamageType.Stun1s) != 0) { var s = GetComponent<SetStateOnHurt>(); if (s) s.SetStun(1f); }
    }
    public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default) { if (!alive) return; health = 0f; Die(killerOverride); }
    void Die(GameObject killer) {
      var d = GetComponent<CharacterDeathBehavior>(); if (d) d.OnDeath();
      var k = killer ? killer.GetComponent<CharacterBody>() : null; if (k && k != body) k.OnKilledOtherServer();
    }
  }

  // Body stats: base values, R2API's stat hook, a few native buffs and items; buffs and timed buffs.
  public class CharacterBody : NetworkBehaviour {
    [Flags] public enum BodyFlags : uint { None = 0, IgnoreFallDamage = 1 }
    static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
    public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
    public string baseNameToken, subtitleNameToken;
    public BodyIndex bodyIndex = BodyIndex.None;
    public uint skinIndex;
    public bool isChampion;
    public BodyFlags bodyFlags;
    public Color bodyColor = Color.white;
    public Texture portraitIcon;
    public GameObject masterObject;
    public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = .2f, baseMoveSpeed = 7f, baseAcceleration = 80f, baseJumpPower = 15f;
    public float baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, baseCrit = 1f, baseArmor, levelArmor, sprintingSpeedMultiplier = 1.45f;
    public int baseJumpCount = 1;
    public float maxHealth { get; private set; }
    public float regen { get; private set; }
    public float moveSpeed { get; private set; }
    public float acceleration { get; private set; }
    public float jumpPower { get; private set; }
    public int maxJumpCount { get; private set; }
    public float damage { get; private set; }
    public float attackSpeed { get; private set; }
    public float crit { get; private set; }
    public float armor { get; private set; }
    public float aimTimer { get; private set; }
    bool sprinting, healthReady, statsDirty;
    int multiKillCount; float multiKillTimer;
    public bool isSprinting { get => sprinting; set { if (sprinting == value) return; sprinting = value; RecalculateStats(); } }

    HealthComponent hc; CharacterMotor cm; CharacterDirection cd; InputBankTest ib; SkillLocator sl; ModelLocator ml; TeamComponent tc;
    // Found once and kept, as the game's Awake does: a destroyed body still hands back its (destroyed) parts.
    public HealthComponent healthComponent => hc ??= GetComponent<HealthComponent>();
    public CharacterMotor characterMotor => cm ??= GetComponent<CharacterMotor>();
    public CharacterDirection characterDirection => cd ??= GetComponent<CharacterDirection>();
    public InputBankTest inputBank => ib ??= GetComponent<InputBankTest>();
    public SkillLocator skillLocator => sl ??= GetComponent<SkillLocator>();
    public ModelLocator modelLocator => ml ??= GetComponent<ModelLocator>();
    public TeamComponent teamComponent => tc ??= GetComponent<TeamComponent>();
    public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
    public Inventory inventory => master ? master.inventory : null;
    public HurtBoxGroup hurtBoxGroup => GetComponentInChildren<HurtBoxGroup>();
    public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
    public HurtBox mainHurtBox { get { var g = GetComponentInChildren<HurtBoxGroup>(); return g && g.mainHurtBox ? g.mainHurtBox : GetComponentInChildren<HurtBox>(); } }
    public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
    public bool isBoss => master && master.isBoss;
    public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
    CapsuleCollider capsule => GetComponent<CapsuleCollider>();
    public float radius => capsule ? capsule.radius : .5f;
    public Vector3 corePosition => transform.position;
    public Vector3 footPosition { get { var c = capsule; return c ? transform.position + c.center - Vector3.up * (c.height * .5f) : transform.position; } }

    public void SetAimTimer(float duration) { aimTimer = duration; }
    public void MarkAllStatsDirty() { statsDirty = true; }
    public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

    Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
    List<(BuffDef def, float timer)> timedBuffs = new List<(BuffDef, float)>();
    public int GetBuffCount(BuffDef buffDef) => buffDef && buffs.TryGetValue(buffDef, out int n) ? n : 0;
    public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
    public void AddBuff(BuffDef buffDef) {
      if (!buffDef) return;
      buffs.TryGetValue(buffDef, out int n);
      if (n > 0 && !buffDef.canStack) return;
      buffs[buffDef] = n + 1; RecalculateStats();
    }
    public void RemoveBuff(BuffDef buffDef) {
      if (!buffDef || !buffs.TryGetValue(buffDef, out int n) || n <= 0) return;
      buffs[buffDef] = n - 1; RecalculateStats();
    }
    public void AddTimedBuff(BuffDef buffDef, float duration) {
      if (!buffDef) return;
      if (!buffDef.canStack) for (int i = 0; i < timedBuffs.Count; i++) if (timedBuffs[i].def == buffDef) { if (timedBuffs[i].timer < duration) timedBuffs[i] = (buffDef, duration); return; }
      timedBuffs.Add((buffDef, duration)); AddBuff(buffDef);
    }
    public void ClearTimedBuffs(BuffDef buffDef) {
      for (int i = timedBuffs.Count - 1; i >= 0; i--) if (timedBuffs[i].def == buffDef) { timedBuffs.RemoveAt(i); RemoveBuff(buffDef); }
    }
    // Kills within a second of each other count as one multi-kill; four with Berzerker's Pauldron
    // start a war cry.
    internal void OnKilledOtherServer() {
      multiKillCount = multiKillTimer > 0f ? multiKillCount + 1 : 1; multiKillTimer = 1f;
      var inv = inventory; int pauldron = inv ? inv.GetItemCount(RoR2Content.Items.WarCryOnMultiKill) : 0;
      if (pauldron > 0 && multiKillCount >= 4) AddTimedBuff(RoR2Content.Buffs.WarCryBuff, 2f + 4f * pauldron);
    }

    void Awake() { buffs = new Dictionary<BuffDef, int>(); timedBuffs = new List<(BuffDef, float)>(); }
    void OnEnable() { instancesList.Add(this); }
    void OnDisable() { instancesList.Remove(this); }
    void Start() { InitHealth(); }
    internal void InitHealth() { if (healthReady) return; healthReady = true; RecalculateStats(); if (healthComponent) healthComponent.health = maxHealth; }
    void FixedUpdate() {
      float dt = Time.fixedDeltaTime;
      aimTimer = Mathf.Max(0f, aimTimer - dt); multiKillTimer -= dt;
      if (statsDirty) { statsDirty = false; RecalculateStats(); }
      for (int i = timedBuffs.Count - 1; i >= 0; i--) {
        var t = timedBuffs[i]; t.timer -= dt;
        if (t.timer <= 0f) { timedBuffs.RemoveAt(i); RemoveBuff(t.def); } else timedBuffs[i] = t;
      }
    }

    /// <summary>
    /// Of all items and buffs, only Hoof, Feather, Alien Head, the two war cry buffs, Slow50 and
    /// Nullified change stats here, while the game's RecalculateStats reads many more.
    /// </summary>
    public void RecalculateStats() {
      var a = R2API.RecalculateStatsAPI.Collect(this);
      var inv = inventory;
      int hoof = inv ? inv.GetItemCount(RoR2Content.Items.Hoof) : 0, feather = inv ? inv.GetItemCount(RoR2Content.Items.Feather) : 0, alienHead = inv ? inv.GetItemCount(RoR2Content.Items.AlienHead) : 0;
      float oldMax = maxHealth;
      // Levels do not exist in this stub: levelMaxHealth, levelRegen, levelDamage and levelArmor
      // are never read, whereas the game adds each of them once per level above the first.
      maxHealth = (baseMaxHealth + a.baseHealthAdd) * (1f + a.healthMultAdd);
      regen = (baseRegen + a.baseRegenAdd) * (1f + a.regenMultAdd);
      float reduction = 1f + a.moveSpeedReductionMultAdd + (HasBuff(RoR2Content.Buffs.Slow50) ? .5f : 0f);
      bool warCry = HasBuff(RoR2Content.Buffs.WarCryBuff) || HasBuff(RoR2Content.Buffs.TeamWarCry);
      moveSpeed = (baseMoveSpeed + a.baseMoveSpeedAdd) * (1f + a.moveSpeedMultAdd + .14f * hoof + (warCry ? .5f : 0f)) / reduction;
      if (HasBuff(RoR2Content.Buffs.Nullified)) moveSpeed = 0f;
      if (sprinting) moveSpeed *= sprintingSpeedMultiplier;
      acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
      jumpPower = baseJumpPower * (1f + a.jumpPowerMultAdd);
      maxJumpCount = baseJumpCount + feather;
      damage = (baseDamage + a.baseDamageAdd) * (1f + a.damageMultAdd);
      attackSpeed = (baseAttackSpeed + a.baseAttackSpeedAdd) * (1f + a.attackSpeedMultAdd + (warCry ? 1f : 0f));
      crit = baseCrit + a.critAdd;
      armor = baseArmor + a.armorAdd;
      float cooldownScale = Mathf.Pow(.75f, alienHead) * (1f + a.cooldownMultAdd);
      foreach (var s in GetComponents<GenericSkill>()) s.cooldownScale = cooldownScale;
      var h = healthComponent;
      if (h && h.alive && healthReady && maxHealth > oldMax) h.health += maxHealth - oldMax;
      if (h && h.health > maxHealth) h.health = maxHealth;
    }
  }

  // The body's equipment use: Gorag's Opus (TeamWarCry) gives the body's team a 7 s war cry.
  public class EquipmentSlot : MonoBehaviour {
    public bool PerformEquipmentAction(EquipmentDef equipmentDef) {
      if (equipmentDef != RoR2Content.Equipment.TeamWarCry) return false;
      var team = GetComponent<TeamComponent>();
      foreach (var b in CharacterBody.readOnlyInstancesList) if (b && team && b.teamComponent && b.teamComponent.teamIndex == team.teamIndex) b.AddTimedBuff(RoR2Content.Buffs.TeamWarCry, 7f);
      return true;
    }
  }

  // On death: the death state machine enters the body's death state, the others go idle.
  public class CharacterDeathBehavior : MonoBehaviour {
    public EntityStateMachine deathStateMachine;
    public SerializableEntityStateType deathState;
    public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
    internal void OnDeath() {
      var machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
      foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
      if (machine) machine.SetNextState(deathState.Instantiate() ?? new GenericCharacterDeath());
    }
  }

  public class SetStateOnHurt : NetworkBehaviour {
    public EntityStateMachine targetStateMachine;
    public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
    public bool canBeStunned = true, canBeHitStunned = true, canBeFrozen = true;
    public void SetStun(float duration) {
      var machine = targetStateMachine ? targetStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
      if (!canBeStunned || !machine || !GetComponent<HealthComponent>().alive) return;
      if (machine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun)) foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
    }
  }

  // Damage over time: each tick hits the victim for a share of the attacker's damage.
  public class DotController : NetworkBehaviour {
    /// <summary>
    /// Only Bleed and Burn exist here, while the game has more kinds of damage over time.
    /// </summary>
    public enum DotIndex { None = -1, Bleed, Burn }
    class Dot { public GameObject attacker; public float interval, tick, left, damage; }
    List<Dot> dots = new List<Dot>();
    void Awake() { dots = new List<Dot>(); }
    public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f) {
      if (!NetworkServer.active || !victimObject || dotIndex == DotIndex.None) return;
      var h = victimObject.GetComponent<HealthComponent>(); if (!h || !h.alive) return;
      var dc = victimObject.GetComponent<DotController>(); if (!dc) dc = victimObject.AddComponent<DotController>();
      var ab = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
      float interval = dotIndex == DotIndex.Burn ? .2f : .25f, coefficient = dotIndex == DotIndex.Burn ? .1f : .2f;
      dc.dots.Add(new Dot { attacker = attackerObject, interval = interval, tick = interval, left = duration, damage = (ab ? ab.damage : 0f) * coefficient * damageMultiplier });
    }
    void FixedUpdate() {
      var h = GetComponent<HealthComponent>();
      float dt = Time.fixedDeltaTime;
      for (int i = dots.Count - 1; i >= 0; i--) {
        var d = dots[i]; d.left -= dt; d.tick -= dt;
        if (d.tick <= 0f && h && h.alive) { d.tick += d.interval; h.TakeDamage(new DamageInfo { attacker = d.attacker, inflictor = d.attacker, damage = d.damage, procCoefficient = 0f, position = h.body ? h.body.corePosition : transform.position, damageType = DamageType.DoT }); }
        if (d.left <= 0f) dots.RemoveAt(i);
      }
    }
  }

  public class CharacterMaster : NetworkBehaviour {
    public GameObject bodyPrefab;
    public TeamIndex teamIndex = TeamIndex.Monster;
    public bool isBoss;
    public Loadout loadout;
    public void SetLoadoutServer(Loadout newLoadout) { if (loadout == null) loadout = new Loadout(); newLoadout.Copy(loadout); }
    GameObject bodyInstanceObject;
    public Inventory inventory => GetComponent<Inventory>();
    public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
    public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false) {
      if (bodyInstanceObject) Destroy(bodyInstanceObject);
      return SpawnBody(footPosition, rotation);
    }
    // The body stands with its feet at position; the loadout gives its skin and skill variants.
    public CharacterBody SpawnBody(Vector3 position, Quaternion rotation) {
      if (!bodyPrefab) return null;
      var go = Instantiate(bodyPrefab, position, rotation);
      var body = go.GetComponent<CharacterBody>();
      go.transform.position = position + (go.transform.position - body.footPosition);
      body.masterObject = gameObject;
      body.bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
      if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
      if (loadout != null) {
        body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex);
        var slots = go.GetComponents<GenericSkill>();
        for (int i = 0; i < slots.Length; i++) {
          var f = slots[i].skillFamily; uint v = loadout.bodyLoadoutManager.GetSkillVariant(body.bodyIndex, i);
          if (f && v < f.variants.Length) slots[i].SetBaseSkill(f.variants[v].skillDef);
        }
      }
      go.SetActive(true);
      NetworkServer.Spawn(go);
      bodyInstanceObject = go;
      body.InitHealth();
      return body;
    }
  }

  public class MasterSummon {
    public GameObject masterPrefab;
    public Vector3 position;
    public Quaternion rotation;
    public TeamIndex? teamIndexOverride;
    /// <summary>
    /// Never read in this stub, which has no team member limit; in the game Perform gives no master
    /// when the team is full unless this is set.
    /// </summary>
    public bool ignoreTeamMemberLimit;
    public Loadout loadout;
    public CharacterMaster Perform() {
      var go = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
      var master = go.GetComponent<CharacterMaster>();
      if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
      if (loadout != null) master.loadout = loadout;
      go.SetActive(true);
      NetworkServer.Spawn(go);
      master.SpawnBody(position, rotation);
      return master;
    }
  }

  // Moves a body so that its feet are at the given point, stopping it.
  public static class TeleportHelper {
    public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition) {
      Vector3 center = targetFootPosition + (body.transform.position - body.footPosition);
      var m = body.characterMotor;
      if (m) { m.Motor.SetPosition(center); m.velocity = Vector3.zero; } else body.transform.position = center;
    }
  }

  /// <summary>
  /// EjectPassenger only clears the passenger here, while the game's seat also frees the body and
  /// puts it out of the seat.
  /// </summary>
  public class VehicleSeat : NetworkBehaviour { public CharacterBody currentPassengerBody; public void EjectPassenger() { currentPassengerBody = null; } }
}

namespace RoR2.CharacterAI {
  // Keeps a target (the nearest living body of another team unless one was given), walks at it and
  // holds the primary skill when close.
  public class BaseAI : MonoBehaviour {
    public class Target { public GameObject gameObject; public HurtBox bestHurtBox; }
    public Target currentEnemy = new Target();
    CharacterMaster master;
    void Awake() { master = GetComponent<CharacterMaster>(); currentEnemy = new Target(); }
    void FixedUpdate() {
      var body = master ? master.GetBody() : null;
      if (!body || !body.healthComponent || !body.healthComponent.alive || !body.inputBank) return;
      var target = currentEnemy.gameObject ? currentEnemy.gameObject.GetComponent<CharacterBody>() : null;
      if (!target || !target.healthComponent || !target.healthComponent.alive) {
        target = null; float best = 60f * 60f;
        foreach (var other in CharacterBody.readOnlyInstancesList) {
          if (!other || other == body || !other.healthComponent || !other.healthComponent.alive || !other.teamComponent) continue;
          var team = other.teamComponent.teamIndex;
          if (team == TeamIndex.Neutral || (body.teamComponent && team == body.teamComponent.teamIndex)) continue;
          float d = (other.corePosition - body.corePosition).sqrMagnitude;
          if (d < best) { best = d; target = other; }
        }
        currentEnemy.gameObject = target ? target.gameObject : null; currentEnemy.bestHurtBox = target ? target.mainHurtBox : null;
      }
      var input = body.inputBank;
      if (!target) { input.moveVector = Vector3.zero; input.skill1.PushState(false); return; }
      Vector3 to = target.corePosition - body.corePosition, flat = new Vector3(to.x, 0f, to.z);
      input.aimDirection = to;
      input.moveVector = flat.magnitude > 3f ? flat.normalized : Vector3.zero;
      input.skill1.PushState(to.magnitude < 5f);
    }
  }
}
namespace RoR2.Orbs { static class NamespaceOnly {} } namespace RoR2.Navigation { static class NamespaceOnly {} }
