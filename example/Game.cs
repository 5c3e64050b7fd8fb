// The game's part for the plug-in, no more: load Jiraiya.dll as the loader does, load content, fire
// onLoad, "host 1", pick the Jiraiya body, start the run with one enemy in front; then run the
// player's commands and print what the game would show a player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExtraSkillSlots;
using RoR2;
using UnityEngine;

namespace Example {
  /// <summary>
  /// Game keeps one printed record for the whole process: the seen and posted fields carry over
  /// from frame to frame and from command to command, so that each frame only prints what changed.
  /// </summary>
  public static class Game {
    public const string BodyName = "GarvedexJiraiyaBody";
    /// <summary>
    /// Every line that Game prints goes through Out. Assigning another writer sends the whole
    /// report there instead of to the console.
    /// </summary>
    public static TextWriter Out = System.Console.Out;
    public static string PluginPath => Path.Combine(AppContext.BaseDirectory, "Jiraiya.dll");
    /// <summary>
    /// Only whether the file exists is checked; its contents are never read. The check runs again
    /// each time the property is read.
    /// </summary>
    public static bool QA => File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "RUN_JIRAIYA_QA"));
    /// <summary>
    /// This maps command words to action ids. An unknown word after press, hold or release makes
    /// the indexer throw KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<string, int> buttons = new Dictionary<string, int> {
      ["primary"] = RewiredConsts.Action.PrimarySkill, ["secondary"] = RewiredConsts.Action.SecondarySkill,
      ["utility"] = RewiredConsts.Action.UtilitySkill, ["special"] = RewiredConsts.Action.SpecialSkill,
      ["jump"] = RewiredConsts.Action.Jump, ["sprint"] = RewiredConsts.Action.Sprint,
      ["extra1"] = RewiredAction.FirstExtraSkill.ActionId, ["extra2"] = RewiredAction.SecondExtraSkill.ActionId,
    };
    /// <summary>
    /// Maps a key to the text last printed for it. "name#instanceId" marks that a body is present.
    /// "name#instanceId|aspect" holds one of that body's lines. Watch relies on the missing "|" to
    /// pick out the presence keys.
    /// </summary>
    static readonly Dictionary<string, string> seen = new Dictionary<string, string>();
    /// <summary>
    /// How many entries of AkSoundEngine.Posted have already been printed. It only grows, so each
    /// post is printed once.
    /// </summary>
    static int posted;

    /// <summary>
    /// Null while there is no local network user, no master or no body.
    /// </summary>
    public static CharacterBody Player => StandIn.LocalNetworkUser?.master?.GetBody();
    static Rewired.Player Input => StandIn.LocalUser.inputPlayer;

    // Start-up; with Assets/RUN_JIRAIYA_QA the mod's own QA takes over from here (see RunQA).
    public static void Boot() { StandIn.Boot(PluginPath); }

    // What a player does at character select (with "select <skin> <jp|en>", also picks the skin and
    // the voice and looks at the mannequin), then the run with one enemy 12 m in front.
    public static void StartRun(string select = null) {
      // Hosting must come first: it provides the local network user that the body preference on
      // the next line is set on.
      RoR2.Console.instance.SubmitCmd(null, "host 1", false);
      StandIn.LocalNetworkUser.SetBodyPreference(BodyCatalog.FindBodyIndex(BodyName));
      if (select != null) Select(select);
      PreGameController.instance.StartRun();
      // One frame lets the player body exist. Spawn places the enemy relative to Player, and with
      // no body the enemy would stand at world (0, 0, 12).
      Step(1);
      Spawn("BeetleMaster", 0f, 12f);
      Step(1);
    }

    // The loadout panel: skin <skin> and, in any row, the variant named in the chosen language.
    public static void Select(string line) {
      // a[0] is the word "select", a[1] the skin index and a[2] the language. Fewer than three
      // words throws IndexOutOfRangeException.
      var a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); var body = BodyCatalog.FindBodyIndex(BodyName);
      // Changes are made to a copy of the profile's loadout. They reach the profile only through
      // the SetLoadout call below.
      var profile = StandIn.LocalUser.userProfile; var loadout = new Loadout(); profile.CopyLoadout(loadout);
      loadout.bodyLoadoutManager.SetSkinIndex(body, uint.Parse(a[1]));
      // Any word other than "en" picks Japanese.
      var rows = BodyCatalog.GetBodyPrefab(body).GetComponents<GenericSkill>(); string word = a[2] == "en" ? "English" : "Japanese";
      // The row index i is the loadout slot, since the rows are taken in component order. In each
      // row, the first variant whose localized name starts with the word is chosen. For example,
      // the voice row's English variant reads "English Voice", so "en" picks variant 1. Rows with
      // no match keep their current variant.
      for (int i = 0; i < rows.Length; i++) { int v = Array.FindIndex(rows[i].skillFamily.variants, x => Language.GetString(x.skillDef.skillNameToken).StartsWith(word)); if (v >= 0) loadout.bodyLoadoutManager.SetSkillVariant(body, i, (uint)v); }
      profile.SetLoadout(loadout); Step(2);
    }

    // The mod's QA quits the game when done; this steps the loop until then.
    public static void RunQA(float maxSeconds) {
      while (!PlayerLoop.QuitRequested && Time.time < maxSeconds) PlayerLoop.Frame();
      // Tells whether the loop ended because the game quit or because maxSeconds of game time ran
      // out.
      Out.WriteLine(PlayerLoop.QuitRequested ? "quit" : "QA still running at " + maxSeconds + " s");
    }

    public static CharacterMaster Spawn(string master, float x, float z) {
      // x is to the right and z is ahead, both measured from the player's feet in its facing. A
      // player at the origin facing +z turns (0, 12) into (0, 0, 12). With no body, the offset is
      // used as a world position.
      var body = Player; var at = body ? body.footPosition + body.transform.rotation * new Vector3(x, 0f, z) : new Vector3(x, 0f, z);
      var m = new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab(master), position = at, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform();
      // With every BaseAI switched off, the summoned enemy stays where it was placed.
      foreach (var ai in m.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
      return m;
    }

    /// <summary>
    /// Watch runs after each frame, so changes are reported frame by frame rather than once per
    /// command.
    /// </summary>
    public static void Step(int frames) { for (int i = 0; i < frames; i++) { PlayerLoop.Frame(); Watch(); } }

    // One command a line; see README.
    public static bool Do(string line) {
      var a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      // Blank lines and lines starting with # return true, so the input loop carries on.
      if (a.Length == 0 || a[0].StartsWith("#")) return true;
      switch (a[0]) {
        // Down for one frame, then up for one frame: a press takes two frames in all.
        case "press": Input.SetButton(buttons[a[1]], true); Step(1); Input.SetButton(buttons[a[1]], false); Step(1); break;
        case "hold": Input.SetButton(buttons[a[1]], true); Step(1); break;
        case "release": Input.SetButton(buttons[a[1]], false); Step(1); break;
        case "jump": return Do("press jump");
        // Both axes keep their values after this command until the next move sets them again. For
        // example, "move 0 1" is full forward input.
        case "move": Input.SetAxis(RewiredConsts.Action.MoveHorizontal, F(a[1])); Input.SetAxis(RewiredConsts.Action.MoveVertical, F(a[2])); Step(1); break;
        // Seconds are turned into fixed steps, rounded, with at least one step. If fixedDeltaTime
        // were 0.02, "wait 0.5" would run 25 frames.
        case "wait": Step(Mathf.Max(1, Mathf.RoundToInt(F(a[1]) / Time.fixedDeltaTime))); break;
        case "spawn": Spawn(a[1], F(a[2]), F(a[3])); Step(1); break;
        // The arguments are an x y z offset, in the same frame as Spawn, followed by box width,
        // height and depth. The box is on the world layer and turned like the player. With no
        // player body this throws NullReferenceException.
        case "cube": { var p = Player; var go = new GameObject("Cube") { layer = LayerIndex.world.intVal }; go.AddComponent<BoxCollider>().size = new Vector3(F(a[4]), F(a[5]), F(a[6])); go.transform.rotation = p.transform.rotation; go.transform.position = p.footPosition + p.transform.rotation * new Vector3(F(a[1]), F(a[2]), F(a[3])); Step(1); break; }
        // Any slot word other than primary, secondary or utility falls through to special. The
        // row's index among the player's GenericSkills is its slot in the loadout. After the
        // loadout is written back, the stage is advanced to golemplains.
        case "loadout": { var u = StandIn.LocalUser.userProfile; var l = new Loadout(); u.CopyLoadout(l); var loc = Player.skillLocator; var s = a[1] switch { "primary" => loc.primary, "secondary" => loc.secondary, "utility" => loc.utility, _ => loc.special }; l.bodyLoadoutManager.SetSkillVariant(Player.bodyIndex, Array.IndexOf(Player.GetComponents<GenericSkill>(), s), uint.Parse(a[2])); u.SetLoadout(l); Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("golemplains")); Step(1); break; }
        case "kill": Player.healthComponent.Suicide(); Step(1); break;
        // Moves to the next scene in catalog order and wraps from the last scene to the first. If
        // the current scene is not in the list, IndexOf gives -1 and the index becomes 0.
        case "stage": { var all = SceneCatalog.allSceneDefs.ToList(); Run.instance.AdvanceStage(all[(all.IndexOf(SceneInfo.instance.sceneDef) + 1) % all.Count]); Step(1); break; }
        case "status": Status(); break;
        // Returning false ends the read loop in Program.
        case "quit": return false;
        default: Out.WriteLine("unknown command: " + a[0]); break;
      }
      return true;
    }
    /// <summary>
    /// Math.Round rounds halves to even, so 2.5 prints as 2 and 3.5 as 4.
    /// </summary>
    static string R(float v) => Math.Round(v).ToString();
    /// <summary>
    /// The invariant culture makes "0.5" parse the same on any system locale. Text that is not a
    /// number throws FormatException.
    /// </summary>
    static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    // Prints what changed since the last frame: bodies in and out, states entered, health, buffs,
    // sounds posted.
    static void Watch() {
      var now = new HashSet<string>();
      foreach (var b in CharacterBody.readOnlyInstancesList) {
        // Destroyed Unity objects test false and are skipped.
        if (!b) continue;
        // The instance id keeps two bodies with the same name apart.
        string id = b.name + "#" + b.GetInstanceID(); now.Add(id);
        if (!seen.ContainsKey(id)) Note(id, "", "spawned " + Name(b) + " at " + b.footPosition.ToString("F1"));
        // There is one key per state machine, named by customName, so a line prints whenever that
        // machine's state type changes.
        foreach (var m in b.GetComponents<EntityStateMachine>()) if (m.state != null) Note(id, m.customName, Name(b) + " " + m.customName + " -> " + m.state.GetType().Name);
        if (b.healthComponent) Note(id, "hp", Name(b) + " health " + R(b.healthComponent.health) + "/" + R(b.healthComponent.fullHealth));
        Note(id, "buffs", Name(b) + " buffs [" + Buffs(b) + "]");
      }
      // For each present body missing this frame, this prints "gone" with its name and drops every
      // key that starts with its id, including its aspect keys.
      foreach (var k in seen.Keys.Where(k => !k.Contains("|") && !now.Contains(k)).ToList()) { Out.WriteLine("gone " + k.Split('#')[0]); foreach (var s in seen.Keys.Where(s => s.StartsWith(k)).ToList()) seen.Remove(s); }
      // Prints the posts added since the last call, in the order they were posted.
      for (; posted < AkSoundEngine.Posted.Count; posted++) Out.WriteLine("sound " + AkSoundEngine.Posted[posted].eventName);
    }
    static void Note(string id, string what, string text) {
      // An empty aspect gives the presence key itself.
      string key = what == "" ? id : id + "|" + what;
      // A key seen for the first time always prints. After that it prints only when its text
      // changes.
      if (seen.TryGetValue(key, out var old) && old == text) return;
      seen[key] = text; Out.WriteLine(text);
    }
    static string Name(CharacterBody b) => b.name.Replace("(Clone)", "");
    /// <summary>
    /// Walks every buff index in the catalog, skips indexes with no definition, and joins the names
    /// of buffs the body has with ", ".
    /// </summary>
    static string Buffs(CharacterBody b) => string.Join(", ", Enumerable.Range(0, BuffCatalog.buffCount).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i)).Where(d => d && b.HasBuff(d)).Select(d => d.name));

    public static void Status() {
      var p = Player;
      if (!p) { Out.WriteLine("no player body"); return; }
      Out.WriteLine("player " + Name(p) + " at " + p.footPosition.ToString("F1") + " health " + R(p.healthComponent.health) + "/" + R(p.healthComponent.fullHealth) + " moveSpeed " + p.moveSpeed.ToString("F2") + " grounded " + (p.characterMotor && p.characterMotor.isGrounded) + " buffs [" + Buffs(p) + "]");
      var loc = p.skillLocator; var extra = p.GetComponent<ExtraSkillLocator>();
      // The extra slots are null when the body has no ExtraSkillLocator. The if below skips null
      // or missing rows.
      foreach (var (slot, s) in new[] { ("primary", loc.primary), ("secondary", loc.secondary), ("utility", loc.utility), ("special", loc.special), ("extra1", extra ? extra.extraFirst : null), ("extra2", extra ? extra.extraSecond : null) })
        if (s) Out.WriteLine("  " + slot + ": " + (s.skillDef ? s.skillDef.skillName : "none") + " stock " + s.stock + "/" + s.maxStock + (s.cooldownRemaining > 0 ? " cooldown " + s.cooldownRemaining.ToString("F1") : ""));
      foreach (var m in p.GetComponents<EntityStateMachine>()) Out.WriteLine("  state " + m.customName + ": " + (m.state == null ? "none" : m.state.GetType().Name));
      // Lists every other live body, each with its team, or an empty field when it has no
      // TeamComponent.
      foreach (var b in CharacterBody.readOnlyInstancesList) if (b && b != p) Out.WriteLine("  " + (b.teamComponent ? b.teamComponent.teamIndex.ToString() : "") + " " + Name(b) + " at " + b.footPosition.ToString("F1") + " health " + R(b.healthComponent.health) + "/" + R(b.healthComponent.fullHealth) + " moveSpeed " + b.moveSpeed.ToString("F2") + " buffs [" + Buffs(b) + "]");
    }
  }
}
