// Stand-in for the game's entity states (EntityStates): the state base classes and the stock
// states the mod enters or derives from. A state runs inside an EntityStateMachine (RoR2) and reads
// the body's components through it; the stock main state reads the input bank.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates {
  public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

  public class EntityState {
    public EntityStateMachine outer;
    public float fixedAge, age;
    protected GameObject gameObject => outer.gameObject;
    protected Transform transform => outer.transform;
    protected bool isAuthority => Util.HasEffectiveAuthority(gameObject);
    protected CharacterBody characterBody => outer.body;
    protected HealthComponent healthComponent => characterBody ? characterBody.healthComponent : null;
    protected CharacterMotor characterMotor => characterBody ? characterBody.characterMotor : null;
    protected CharacterDirection characterDirection => characterBody ? characterBody.characterDirection : null;
    protected InputBankTest inputBank => characterBody ? characterBody.inputBank : null;
    protected SkillLocator skillLocator => characterBody ? characterBody.skillLocator : null;
    protected ModelLocator modelLocator => characterBody ? characterBody.modelLocator : null;
    protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();
    protected static void Destroy(Object obj) => Object.Destroy(obj);
    public virtual void OnEnter() {}
    public virtual void OnExit() {}
    public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
    public virtual void Update() { age += Time.deltaTime; }
    public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    public virtual void OnSerialize(NetworkWriter writer) {}
    public virtual void OnDeserialize(NetworkReader reader) {}
    protected Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);
  }

  public class Idle : EntityState {}

  public class BaseState : EntityState {
    protected float attackSpeedStat = 1f, damageStat, moveSpeedStat, critStat;
    public override void OnEnter() {
      base.OnEnter();
      if (characterBody) { attackSpeedStat = characterBody.attackSpeed; damageStat = characterBody.damage; moveSpeedStat = characterBody.moveSpeed; critStat = characterBody.crit; }
    }
  }

  /// <summary>
  /// Empty in this stub, unlike the game's BaseSkillState, which records the skill slot that
  /// activated it and can check whether that slot's button is still held.
  /// </summary>
  public class BaseSkillState : BaseState {}

  public class BaseCharacterMain : BaseState {}

  // The body's main state: move input drives the motor and facing, Jump jumps while jumps are left,
  // Sprint sprints, the four skill buttons execute their skills.
  public class GenericCharacterMain : BaseCharacterMain {
    protected Vector3 moveVector, aimDirection;
    protected bool jumpInputReceived;
    bool jumpWasDown;
    public override void Update() { base.Update(); if (isAuthority) GatherInputs(); }
    public override void FixedUpdate() {
      base.FixedUpdate();
      if (!isAuthority) return;
      GatherInputs(); HandleMovements(); PerformInputs();
    }
    void GatherInputs() {
      if (!inputBank) return;
      moveVector = inputBank.moveVector; aimDirection = inputBank.aimDirection;
      bool down = inputBank.jump.down;
      if (down && !jumpWasDown) jumpInputReceived = true;
      jumpWasDown = down;
    }
    void HandleMovements() {
      if (characterMotor) characterMotor.moveDirection = moveVector;
      if (characterDirection) {
        Vector3 aim = new Vector3(aimDirection.x, 0f, aimDirection.z);
        characterDirection.moveVector = characterBody.aimTimer > 0f && aim.sqrMagnitude > 1e-4f ? aim : moveVector;
      }
      if (jumpInputReceived && characterBody && characterMotor) ProcessJump();
      jumpInputReceived = false;
    }
    public virtual void ProcessJump() {
      if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
      Vector3 flat = characterMotor.moveDirection; flat.y = 0f;
      Vector3 v = (flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.zero) * characterBody.moveSpeed;
      v.y = characterBody.jumpPower;
      characterMotor.velocity = v; characterMotor.jumpCount++;
      characterMotor.Motor.ForceUnground();
    }
    void PerformInputs() {
      if (!inputBank) return;
      if (inputBank.sprint.down) characterBody.isSprinting = true;
      var s = skillLocator; if (!s) return;
      Handle(s.primary, ref inputBank.skill1); Handle(s.secondary, ref inputBank.skill2); Handle(s.utility, ref inputBank.skill3); Handle(s.special, ref inputBank.skill4);
    }
    static void Handle(GenericSkill slot, ref InputBankTest.ButtonState button) {
      if (button.down && slot && (!slot.mustKeyPress || !button.hasPressBeenClaimed) && slot.ExecuteIfReady()) button.hasPressBeenClaimed = true;
    }
  }

  // Entered by CharacterDeathBehavior on death: plays the death animation, freezes the motor and
  // removes the body after a while (server).
  public class GenericCharacterDeath : BaseState {
    public override void OnEnter() {
      base.OnEnter();
      if (characterMotor) { characterMotor.velocity = Vector3.zero; characterMotor.moveDirection = Vector3.zero; }
      PlayDeathAnimation(0.1f);
    }
    /// <summary>
    /// Empty in this stub, so no animation plays on death; the game's version crossfades the
    /// model's animator into its death animation.
    /// </summary>
    public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) {}
    public override void FixedUpdate() {
      base.FixedUpdate();
      if (NetworkServer.active && fixedAge >= 2f) Object.Destroy(gameObject);
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
  }

  // Stunned: no input is read until stunDuration has passed, then back to the main state.
  public class StunState : BaseState {
    public float stunDuration = 0.35f;
    public override void OnEnter() {
      base.OnEnter();
      if (characterMotor) { characterMotor.moveDirection = Vector3.zero; var v = characterMotor.velocity; characterMotor.velocity = new Vector3(0f, v.y, 0f); }
      if (characterBody) characterBody.isSprinting = false;
    }
    public override void FixedUpdate() {
      base.FixedUpdate();
      if (characterMotor) characterMotor.moveDirection = Vector3.zero;
      if (isAuthority && fixedAge >= stunDuration) outer.SetNextStateToMain();
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
  }

  /// <summary>
  /// Both are empty here, so a body put into either one stays in it until another state is set, and
  /// its stats are only read on entry; the game's frozen and shock states hold the body for a set
  /// duration and then return to the main state.
  /// </summary>
  public class FrozenState : BaseState {}
  public class ShockState : BaseState {}
}
namespace EntityStates.Merc { static class NamespaceOnly {} }
