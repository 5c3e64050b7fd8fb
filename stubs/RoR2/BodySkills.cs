// Stand-in for the game's skills, state machines and input (RoR2, RoR2.Skills): a skill slot holds
// stock that recharges, executes its SkillDef into the named state machine and takes overrides by
// priority; a state machine runs one entity state at a time; the input bank holds the buttons.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2 {
  [Serializable] public struct SerializableEntityStateType {
    public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    public Type stateType { get; set; }
    internal EntityState Instantiate() => stateType == null ? null : (EntityState)Activator.CreateInstance(stateType);
  }

  public class EntityStateMachine : NetworkBehaviour {
    public string customName;
    public SerializableEntityStateType initialStateType, mainStateType;
    public EntityState state { get; private set; }
    EntityState nextState;
    CharacterBody cachedBody;
    internal CharacterBody body => cachedBody ? cachedBody : cachedBody = GetComponent<CharacterBody>();

    public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) {
      foreach (var m in gameObject.GetComponents<EntityStateMachine>()) if (m.customName == customName) return m;
      return null;
    }
    public void SetNextState(EntityState newNextState) { newNextState.outer = this; nextState = newNextState; }
    public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new Idle());
    public void SetState(EntityState newState) {
      nextState = null; newState.outer = this;
      state?.OnExit();
      state = newState; state.OnEnter();
    }
    internal bool HasPendingState() => nextState != null;
    internal bool CanInterruptState(InterruptPriority interruptPriority) { var s = nextState ?? state; return s == null || s.GetMinimumInterruptPriority() <= interruptPriority; }
    internal bool SetInterruptState(EntityState newState, InterruptPriority interruptPriority) { if (!CanInterruptState(interruptPriority)) return false; SetNextState(newState); return true; }

    void Awake() { state = null; nextState = null; }
    void Start() { if (state == null) Begin(); }
    void Begin() { SetState(initialStateType.Instantiate() ?? mainStateType.Instantiate() ?? new Idle()); }
    void FixedUpdate() {
      if (state == null) Begin();
      if (nextState != null) SetState(nextState);
      state.FixedUpdate();
    }
    void Update() { state?.Update(); }
    void OnDestroy() { state?.OnExit(); }
  }

  // A skill slot on the body.
  public class GenericSkill : MonoBehaviour {
    public enum SkillOverridePriority { Default, Loadout, Upgrade, Contextual, Replacement, Network }
    public string skillName;
    SkillFamily _skillFamily;
    SkillDef _baseSkill;
    bool awake;
    List<(object source, SkillDef def, SkillOverridePriority priority)> overrides = new List<(object, SkillDef, SkillOverridePriority)>();
    public SkillFamily skillFamily => _skillFamily;
    public SkillDef baseSkill => _baseSkill;
    public SkillDef skillDef { get; private set; }
    public int stock;
    public float rechargeStopwatch;
    public int maxStock { get; private set; }
    int bonusStock;
    internal float cooldownScale = 1f;
    /// <summary>
    /// The game also subtracts the slot's flat cooldown reduction before applying the 0.5-second
    /// floor; this stub scales only by cooldownScale. For example, base 4 with scale 0.5 gives 2,
    /// and base 0.8 with scale 0.25 gives the 0.5 floor.
    /// </summary>
    public float finalRechargeInterval => skillDef ? Mathf.Min(skillDef.baseRechargeInterval, Mathf.Max(.5f, skillDef.baseRechargeInterval * cooldownScale)) : 0f;
    public float cooldownRemaining => stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch;
    EntityStateMachine sm;
    public EntityStateMachine stateMachine => sm || !skillDef ? sm : sm = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
    public CharacterBody characterBody { get; private set; }
    public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
    public Sprite icon => skillDef ? skillDef.GetCurrentIcon(this) : null;

    void Awake() {
      awake = true; characterBody = GetComponent<CharacterBody>();
      overrides = new List<(object, SkillDef, SkillOverridePriority)>();
      if (!_baseSkill && _skillFamily) _baseSkill = _skillFamily.defaultSkillDef;
      skillDef = null; Refresh(); stock = maxStock; rechargeStopwatch = 0f;
    }
    internal void SetBaseSkill(SkillDef def) { _baseSkill = def; if (awake) { Refresh(); stock = maxStock; } }
    public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority) {
      if (overrides.Exists(o => o.source == source && o.def == skillDef && o.priority == priority)) return;
      overrides.Add((source, skillDef, priority)); Refresh();
    }
    public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority) {
      if (overrides.RemoveAll(o => o.source == source && o.def == skillDef && o.priority == priority) > 0) Refresh();
    }
    void Refresh() {
      SkillDef def = _baseSkill; int best = -1;
      foreach (var o in overrides) if ((int)o.priority > best) { best = (int)o.priority; def = o.def; }
      if (def == skillDef) return;
      skillDef = def;
      sm = null;
      maxStock = def ? def.baseMaxStock + bonusStock : 0;
      if (def && def.fullRestockOnAssign) stock = maxStock; else stock = Mathf.Min(stock, maxStock);
    }
    public bool ExecuteIfReady() {
      if (!skillDef || !skillDef.CanExecute(this)) return false;
      skillDef.OnExecute(this); return true;
    }
    public void AddOneStock() { stock++; }
    public void SetBonusStockFromBody(int newBonusStockFromBody) { bonusStock = newBonusStockFromBody; maxStock = skillDef ? skillDef.baseMaxStock + bonusStock : 0; }
    /// <summary>
    /// Here recharge ticks whenever stock is below max, and beginSkillCooldownOnSkillEnd is never
    /// read. In the game, that flag holds the recharge while the slot's state machine is still in
    /// the skill's activation state.
    /// </summary>
    void FixedUpdate() {
      if (!skillDef || stock >= maxStock) { rechargeStopwatch = 0f; return; }
      rechargeStopwatch += Time.fixedDeltaTime;
      if (rechargeStopwatch < finalRechargeInterval) return;
      stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
      rechargeStopwatch = stock >= maxStock ? 0f : rechargeStopwatch - finalRechargeInterval;
    }
  }

  public class SkillLocator : MonoBehaviour {
    [Serializable] public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
    public GenericSkill primary, secondary, utility, special;
    public PassiveSkill passiveSkill;
  }

  // The body's input: aim, move and buttons, written by the player controller or the AI.
  public class InputBankTest : MonoBehaviour {
    public struct ButtonState {
      public bool down, hasPressBeenClaimed; bool wasDown;
      public bool justPressed => down && !wasDown;
      public bool justReleased => !down && wasDown;
      public void PushState(bool newState) { hasPressBeenClaimed &= newState; wasDown = down; down = newState; }
    }
    public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
    ButtonState rawSprintInput;
    Vector3 aim = Vector3.forward;
    public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
    /// <summary>
    /// Here the aim origin is always the object's own position. The game's InputBankTest uses the
    /// CharacterBody's aim origin when the object has a body.
    /// </summary>
    public Vector3 aimOrigin => transform.position;
    public Vector3 moveVector;
  }
}

namespace RoR2.Skills {
  public class SkillDef : ScriptableObject {
    public string skillName, skillNameToken, skillDescriptionToken;
    public Sprite icon;
    public SerializableEntityStateType activationState;
    public string activationStateMachineName;
    public InterruptPriority interruptPriority = InterruptPriority.Skill;
    public float baseRechargeInterval = 1f;
    public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
    public bool fullRestockOnAssign = true, resetCooldownTimerOnUse, beginSkillCooldownOnSkillEnd, isCombatSkill = true, mustKeyPress, cancelSprintingOnActivation = true;
    public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
    public virtual bool CanExecute(GenericSkill skillSlot) => IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState() && skillSlot.stateMachine.CanInterruptState(interruptPriority);
    public virtual EntityState InstantiateNextState(GenericSkill skillSlot) => activationState.Instantiate();
    /// <summary>
    /// Unlike the game's SkillDef, this stub does not report the use to the CharacterBody
    /// (OnSkillActivated) after stock is consumed, so body-side reactions to a skill being used
    /// never fire here.
    /// </summary>
    public virtual void OnExecute(GenericSkill skillSlot) {
      var next = InstantiateNextState(skillSlot);
      if (next != null) skillSlot.stateMachine.SetInterruptState(next, interruptPriority);
      if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
      skillSlot.stock -= stockToConsume;
      if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
    }
    public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
  }

  public class SkillFamily : ScriptableObject {
    [Serializable] public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
    public Variant[] variants = new Variant[0];
    public uint defaultVariantIndex;
    internal SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
  }
}
