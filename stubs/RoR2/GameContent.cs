// Stand-in for the game's own content (RoR2): the prefabs the mod and the run load by name
// (LegacyResourcesAPI.Load: CommandoBody, CommandoDisplay, BeetleBody, WispBody, TitanBody,
// MagmaWormBody, VagrantBody, MercMonsterMaster and the monster masters, Fireball, the player
// master), built plainly in code from the game's components and kept as inactive templates; and
// the game's content pack carrying them into the catalogs.
using System;
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
namespace RoR2 {
  public static class LegacyResourcesAPI {
    // path -> the prefab or asset; the loaded object is the same on every call.
    public static T Load<T>(string path) where T : UnityEngine.Object => GameContent.Find(path) as T;
  }
  // The game's own content pack (loaded before the plug-ins' packs).
  sealed class GameContent : IContentPackProvider {
    public string identifier => "RoR2.BaseContent";
    static readonly Dictionary<string, UnityEngine.Object> cache = new Dictionary<string, UnityEngine.Object>();
    static readonly string[] bodies = { "CommandoBody", "BeetleBody", "WispBody", "TitanBody", "MagmaWormBody", "VagrantBody", "MercBody" };
    static readonly string[] masters = { "MercMonsterMaster", "BeetleMaster", "WispMaster", "TitanMaster", "MagmaWormMaster", "VagrantMaster" };
    internal static GameObject PlayerMaster => (GameObject)Find("Prefabs/CharacterMasters/PlayerMaster");
    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { args.ReportProgress(1f); yield break; }
    public IEnumerator GetContentPackAsync(GetContentPackAsyncArgs args) {
      var pack = args.output; pack.identifier = identifier;
      foreach (var b in bodies) pack.bodyPrefabs.Add(new[] { (GameObject)Find("Prefabs/CharacterBodies/" + b) });
      foreach (var m in masters) pack.masterPrefabs.Add(new[] { (GameObject)Find("Prefabs/CharacterMasters/" + m) });
      var commando = ScriptableObject.CreateInstance<SurvivorDef>(); commando.name = "Commando"; commando.cachedName = "Commando";
      commando.bodyPrefab = (GameObject)Find("Prefabs/CharacterBodies/CommandoBody"); commando.displayPrefab = (GameObject)Find("Prefabs/CharacterDisplays/CommandoDisplay");
      commando.displayNameToken = "COMMANDO_BODY_NAME"; commando.primaryColor = new Color(.93f, .8f, .5f); commando.desiredSortPosition = 1;
      pack.survivorDefs.Add(new[] { commando });
      pack.entityStateTypes.Add(new[] { typeof(GenericCharacterMain), typeof(GenericCharacterDeath), typeof(Idle) });
      // Only these two name tokens get text here, whereas the game fills Language from its
      // language files, so WISP_BODY_NAME, TITAN_BODY_NAME and the other tokens in stats have no
      // text in this stub.
      Language.strings["COMMANDO_BODY_NAME"] = "Commando"; Language.strings["BEETLE_BODY_NAME"] = "Beetle";
      args.ReportProgress(1f); yield break;
    }
    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }

    internal static UnityEngine.Object Find(string path) {
      if (cache.TryGetValue(path, out var o)) return o;
      var name = path.Substring(path.LastIndexOf('/') + 1);
      GameObject made = null;
      if (path.StartsWith("Prefabs/CharacterBodies/")) made = Body(name);
      else if (path.StartsWith("Prefabs/CharacterMasters/")) made = Master(name);
      else if (path == "Prefabs/CharacterDisplays/CommandoDisplay") made = Display(name);
      else if (path == "Prefabs/Projectiles/Fireball") made = Fireball(name);
      return cache[path] = made;
    }
    static GameObject Template(string name) { var go = new GameObject(name); go.transform.SetParent(R2API.PrefabAPI.Holder, false); return go; }
    static GameObject Child(GameObject parent, string name) { var go = new GameObject(name); go.transform.SetParent(parent.transform, false); return go; }

    // name, team, health (+/level), damage (+/level), speed, jumps, radius, height, armor, flying
    static readonly Dictionary<string, (string token, TeamIndex team, float hp, float hpLv, float dmg, float dmgLv, float speed, int jumps, float radius, float height, float armor, bool champion)> stats =
      new Dictionary<string, (string, TeamIndex, float, float, float, float, float, int, float, float, float, bool)> {
        ["CommandoBody"] = ("COMMANDO_BODY_NAME", TeamIndex.Player, 110, 33, 12, 2.4f, 7, 1, .5f, 1.82f, 0, false),
        ["MercBody"] = ("MERC_BODY_NAME", TeamIndex.Monster, 110, 33, 12, 2.4f, 7, 2, .5f, 1.82f, 20, false),
        ["BeetleBody"] = ("BEETLE_BODY_NAME", TeamIndex.Monster, 80, 24, 12, 2.4f, 6, 1, .6f, 1.6f, 0, false),
        ["WispBody"] = ("WISP_BODY_NAME", TeamIndex.Monster, 35, 10.5f, 3.5f, .7f, 7, 0, .5f, 1f, 0, false),
        ["TitanBody"] = ("TITAN_BODY_NAME", TeamIndex.Monster, 2100, 630, 40, 8, 5, 0, 2.5f, 12f, 20, true),
        ["MagmaWormBody"] = ("MAGMAWORM_BODY_NAME", TeamIndex.Monster, 2400, 720, 10, 2, 20, 0, 3f, 6f, 15, true),
        ["VagrantBody"] = ("VAGRANT_BODY_NAME", TeamIndex.Monster, 2100, 630, 10, 2, 6, 0, 4f, 6f, 15, true),
      };
    static GameObject Body(string name) {
      if (!stats.TryGetValue(name, out var s)) return null;
      var go = Template(name); go.layer = LayerIndex.defaultLayer.intVal;
      go.AddComponent<NetworkIdentity>().localPlayerAuthority = true;
      // The model base sits at the feet, as in the game's body prefabs, so the hurtbox covers the body.
      var modelBase = Child(go, "ModelBase"); modelBase.transform.localPosition = new Vector3(0f, -s.height / 2f, 0f); var model = Child(modelBase, "mdl" + name.Replace("Body", ""));
      model.AddComponent<Animator>(); var cm = model.AddComponent<CharacterModel>();
      if (s.team == TeamIndex.Player) model.AddComponent<FootstepHandler>().baseFootstepString = "Play_player_footstep"; // the survivors' footstep cue
      var mesh = Child(model, name.Replace("Body", "") + "Mesh"); mesh.AddComponent<MeshFilter>(); mesh.AddComponent<SkinnedMeshRenderer>();
      var hurt = Child(model, "HurtBox"); hurt.layer = LayerIndex.entityPrecise.intVal;
      var hc = hurt.AddComponent<CapsuleCollider>(); hc.radius = s.radius; hc.height = s.height; hc.center = new Vector3(0f, s.height / 2f, 0f);
      var hb = hurt.AddComponent<HurtBox>(); hb.isBullseye = true;
      var group = model.AddComponent<HurtBoxGroup>(); group.hurtBoxes = new[] { hb }; group.mainHurtBox = hb; group.bullseyeCount = 1; hb.hurtBoxGroup = group;
      var cap = go.AddComponent<CapsuleCollider>(); cap.radius = s.radius; cap.height = s.height;
      var body = go.AddComponent<CharacterBody>();
      body.baseNameToken = s.token; body.baseMaxHealth = s.hp; body.levelMaxHealth = s.hpLv; body.baseRegen = 1; body.levelRegen = .2f; body.baseDamage = s.dmg; body.levelDamage = s.dmgLv;
      body.baseMoveSpeed = s.speed; body.baseAcceleration = 80; body.baseJumpPower = 15; body.baseJumpCount = s.jumps; body.baseAttackSpeed = 1; body.baseCrit = 1; body.baseArmor = s.armor;
      body.sprintingSpeedMultiplier = 1.45f; body.isChampion = s.champion;
      if (s.team != TeamIndex.Player) body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
      go.AddComponent<TeamComponent>().teamIndex = s.team;
      go.AddComponent<HealthComponent>(); go.AddComponent<InputBankTest>(); go.AddComponent<EquipmentSlot>();
      go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>(); go.AddComponent<CharacterMotor>();
      var dir = go.AddComponent<CharacterDirection>(); dir.targetTransform = modelBase.transform;
      var ml = go.AddComponent<ModelLocator>(); ml.modelTransform = model.transform; ml.modelBaseTransform = modelBase.transform;
      var bodyMachine = go.AddComponent<EntityStateMachine>(); bodyMachine.customName = "Body";
      // No initial state: the game's bodies start in a spawn state that goes to main; here they start in main.
      bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
      var weapon = go.AddComponent<EntityStateMachine>(); weapon.customName = "Weapon"; weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
      var death = go.AddComponent<CharacterDeathBehavior>(); death.deathStateMachine = bodyMachine; death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath)); death.idleStateMachine = new[] { weapon };
      var hurtState = go.AddComponent<SetStateOnHurt>(); hurtState.targetStateMachine = bodyMachine; hurtState.idleStateMachine = new[] { weapon }; hurtState.canBeHitStunned = !s.champion; hurtState.canBeStunned = true; hurtState.canBeFrozen = true;
      var skills = go.AddComponent<SkillLocator>();
      skills.primary = Skill(go, name + "Primary"); skills.secondary = Skill(go, name + "Secondary"); skills.utility = Skill(go, name + "Utility"); skills.special = Skill(go, name + "Special");
      return go;
    }
    static readonly System.Reflection.FieldInfo familyField = typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    // A stock skill: one variant whose state is Idle on the Weapon machine (the mod's bodies replace them).
    static GenericSkill Skill(GameObject body, string name) {
      var def = ScriptableObject.CreateInstance<SkillDef>(); def.name = def.skillName = name;
      def.activationState = new SerializableEntityStateType(typeof(Idle)); def.activationStateMachineName = "Weapon";
      def.baseRechargeInterval = 1; def.baseMaxStock = 1; def.rechargeStock = 1; def.requiredStock = 1; def.stockToConsume = 1;
      var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = name + "Family";
      family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(name, false, null) } };
      var skill = body.AddComponent<GenericSkill>(); skill.skillName = name; familyField.SetValue(skill, family);
      return skill;
    }
    static GameObject Master(string name) {
      var go = Template(name); go.AddComponent<NetworkIdentity>();
      go.AddComponent<Inventory>(); var master = go.AddComponent<CharacterMaster>();
      if (name == "PlayerMaster") { master.teamIndex = TeamIndex.Player; go.AddComponent<PlayerCharacterMasterController>(); master.bodyPrefab = (GameObject)Find("Prefabs/CharacterBodies/CommandoBody"); return go; }
      master.teamIndex = TeamIndex.Monster;
      master.bodyPrefab = (GameObject)Find("Prefabs/CharacterBodies/" + (name == "MercMonsterMaster" ? "MercBody" : name.Replace("Master", "Body")));
      // This is a bare BaseAI with no AISkillDriver components, whereas the game's monster masters
      // also carry skill drivers that choose when and how they attack.
      go.AddComponent<BaseAI>();
      return go;
    }
    // The character-select display: a model root with its CharacterModel, animator and a mesh.
    static GameObject Display(string name) {
      var go = Template(name); go.AddComponent<Animator>(); go.AddComponent<CharacterModel>();
      var mesh = Child(go, "CommandoMesh"); mesh.AddComponent<MeshFilter>(); mesh.AddComponent<SkinnedMeshRenderer>();
      return go;
    }
    // A slow fireball: flies straight, hurts the first enemy it touches, expires.
    static GameObject Fireball(string name) {
      var go = Template(name); go.layer = LayerIndex.projectile.intVal; go.AddComponent<NetworkIdentity>();
      go.AddComponent<SphereCollider>().radius = .5f;
      var rb = go.AddComponent<Rigidbody>(); rb.useGravity = false;
      go.AddComponent<TeamFilter>(); go.AddComponent<ProjectileController>();
      var simple = go.AddComponent<ProjectileSimple>(); simple.desiredForwardSpeed = 30f; simple.lifetime = 5f;
      go.AddComponent<ProjectileDamage>(); go.AddComponent<ProjectileSingleTargetImpact>();
      return go;
    }
  }
}
