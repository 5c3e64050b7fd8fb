// Small working replacement for ExtraSkillSlots (outside code): two extra skill slots on a body, an
// extra input bank for them, their Rewired actions, and the slots executing their skills from
// their buttons (the player's controller pushes the buttons each fixed step).
using RoR2;
using UnityEngine;
namespace ExtraSkillSlots {
  // Runs after the controllers (order 0) have pushed this step's buttons.
  [DefaultExecutionOrder(100)]
  public class ExtraSkillLocator : MonoBehaviour {
    public GenericSkill extraFirst, extraSecond;
    CharacterBody body; ExtraInputBankTest input;
    // As ExtraSkillSlots does: after the player's controller runs, its extra-skill buttons go into
    // the body's extra input bank.
    static ExtraSkillLocator() {
      On.RoR2.PlayerCharacterMasterController.FixedUpdate += (orig, self) => {
        orig(self);
        var b = self.master ? self.master.GetBody() : null; var extra = b ? b.GetComponent<ExtraInputBankTest>() : null;
        var p = self.networkUser && self.networkUser.localUser != null ? self.networkUser.localUser.inputPlayer : null;
        if (!extra || p == null) return;
        extra.extraSkill1.PushState(p.GetButton(RewiredAction.FirstExtraSkill.ActionId)); extra.extraSkill2.PushState(p.GetButton(RewiredAction.SecondExtraSkill.ActionId));
      };
    }
    void Awake() { body = GetComponent<CharacterBody>(); input = GetComponent<ExtraInputBankTest>() ?? gameObject.AddComponent<ExtraInputBankTest>(); }
    void FixedUpdate() {
      if (!body || !body.healthComponent || !body.healthComponent.alive || !Util.HasEffectiveAuthority(gameObject)) return;
      Handle(extraFirst, input.extraSkill1); Handle(extraSecond, input.extraSkill2);
    }
    static void Handle(GenericSkill skill, InputBankTest.ButtonState button) {
      if (!skill || !skill.skillDef || !button.down) return;
      if (skill.skillDef.mustKeyPress && !button.justPressed) return;
      skill.ExecuteIfReady();
    }
  }
  public class ExtraInputBankTest : MonoBehaviour { public InputBankTest.ButtonState extraSkill1, extraSkill2; }
  public class RewiredAction {
    public static readonly RewiredAction FirstExtraSkill = new RewiredAction(100, "FirstExtraSkill", UnityEngine.KeyCode.Alpha1);
    public static readonly RewiredAction SecondExtraSkill = new RewiredAction(101, "SecondExtraSkill", UnityEngine.KeyCode.Alpha2);
    RewiredAction(int id, string name, UnityEngine.KeyCode key) {
      ActionId = id; Name = name;
      var map = new Rewired.KeyboardMap(); map.CreateElementMap(id, Rewired.Pole.Positive, key, Rewired.ModifierKeyFlags.None);
      foreach (var m in map.AllMaps) DefaultKeyboardMap = m;
    }
    public int ActionId { get; }
    public string Name { get; }
    public Rewired.ActionElementMap DefaultKeyboardMap { get; }
  }
}
