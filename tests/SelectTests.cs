// Character select (skin and voice), the voice lines, the extra-skill keys and the display marker.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using ExtraSkillSlots;
using JiraiyaMod;
using RoR2;
using UnityEngine;
using Xunit;

/// <summary>
/// These tests return to character select, sign in extra profiles or launch separate processes of
/// the example. The local user's loadout is put back on Dispose.
/// </summary>
public class SelectTests : GameTest {
  readonly Loadout before = new Loadout();
  /// <summary>
  /// This copy is taken before the test runs, so the skin and voice chosen here can be undone.
  /// </summary>
  public SelectTests() { StandIn.LocalUser.userProfile.CopyLoadout(before); }
  // The other tests go on with the default skin and Japanese.
  public override void Dispose() { StandIn.LocalUser.userProfile.SetLoadout(before); base.Dispose(); }

  /// <summary>
  /// run_end leaves the shared run for the pre-game screen. The tests that call it start a run
  /// again themselves.
  /// </summary>
  static void BackToCharacterSelect() { RoR2.Console.instance.SubmitCmd(null, "run_end"); Game.Step(1); }
  /// <summary>
  /// Event names posted from index n on. Callers read Posted.Count first, so only their own sounds
  /// are checked.
  /// </summary>
  static string[] PostedSince(int n) => AkSoundEngine.Posted.Skip(n).Select(p => p.eventName).ToArray();
  /// <summary>
  /// True when the child named "Skin" plus the index, for example "Skin1", is active under the
  /// model's normal transform.
  /// </summary>
  static bool Shows(Visual mannequin, int skin) => mannequin.normal.transform.Find("Skin" + skin).gameObject.activeSelf;

  [Fact]
  public void EachSkinShowsOnTheMannequin() {
    BackToCharacterSelect();
    Game.Select("select 1 jp");
    // The character-select model: among inactive children too, the one Visual with a controller.
    var mannequin = PreGameController.instance.GetComponentsInChildren<Visual>(true).Single(v => v.controller);
    Assert.True(Shows(mannequin, 1)); Assert.False(Shows(mannequin, 0));
    Game.Select("select 0 jp");
    Assert.True(Shows(mannequin, 0)); Assert.False(Shows(mannequin, 1));
    // Skin 1 again, then a new run, so the spawned body must show the same skin as the mannequin.
    Game.Select("select 1 jp");
    Game.StartRun();
    var body = Player.modelLocator.modelTransform.GetComponent<Visual>();
    Assert.True(Shows(body, 1)); Assert.False(Shows(body, 0));
  }

  [Fact]
  public void TheSelectionLineAndTheSkillLinesAreInTheChosenLanguage() {
    BackToCharacterSelect();
    int n = AkSoundEngine.Posted.Count;
    // Skin 0 with the English voice, chosen as the run starts.
    Game.StartRun("select 0 en");
    Assert.Equal(VoiceLoadout.Lang.English, VoiceLoadout.Get(Player));
    Do("press primary", "wait 1", "press special", "wait 2");
    var posted = PostedSince(n);
    // Only the mod's own events, in order: the selection line, the primary's bark, then the
    // special's line.
    Assert.Equal(new[] { "Play_Jiraiya04_EN_Select_local", "Play_Jiraiya04_EN_Bark1_local", "Play_Jiraiya04_EN_Mane_local" }, posted.Where(e => e.StartsWith("Play_Jiraiya04_")));
  }

  // The priority gate, barks under Sage, the Rasengan cooldown, the unlisted-cue fallback and the
  // support rotation with its gap.
  [Fact]
  public void VoiceLinesKeepTheirGateAndRotation() {
    var body = Player;
    int n = AkSoundEngine.Posted.Count;
    Voice.Play(body, 13);                 // Rasengan, priority 2, gated 1 s
    Voice.Play(body, 1);                  // a bark is lower: dropped
    Do("wait 0.3");
    Voice.Play(body, 23);                 // Prepare is higher: interrupts
    Assert.Equal(new[] { "Play_Jiraiya04_JP_Rasengan_local", "Play_Jiraiya04_JP_Prepare_local" }, PostedSince(n));
    // The Rasengan event is marked stopped because Prepare cut it off.
    Assert.True(AkSoundEngine.Posted[n].stopped);
    Do("wait 1.1");
    Voice.Play(body, 13);                 // heard Rasengan: 15 s cooldown
    // Under the Sage buff, bark 5 posts as SageBark5. The buff comes off at once so nothing after
    // it sees Sage.
    body.AddBuff(Plugin.SageBuff); Voice.Play(body, 5); body.RemoveBuff(Plugin.SageBuff);
    Do("wait 1.1");
    // 99 has no listed cue and falls back to a Support line.
    Voice.Play(body, 99); var first = PostedSince(n).Last();
    Voice.Play(body, "Support");          // within the 2.2 s gap: dropped
    Do("wait 2.3");
    Voice.Play(body, "Support"); var second = PostedSince(n).Last();
    // The second Rasengan is absent because the cooldown dropped it.
    Assert.Equal(new[] { "Play_Jiraiya04_JP_Rasengan_local", "Play_Jiraiya04_JP_Prepare_local", "Play_Jiraiya04_JP_SageBark5_local", first, second }, PostedSince(n));
    // The two Support lines differ, so the rotation moved on between them.
    Assert.StartsWith("Play_Jiraiya04_JP_Support", first); Assert.StartsWith("Play_Jiraiya04_JP_Support", second); Assert.NotEqual(first, second);
    // Clears the 15 s Rasengan rest so that later tests hear the line.
    body.master.GetComponent<RasenganSpeechGate>().ReadyAt = 0f;
  }

  // A binding that shows X but sits on another key's element is repaired on the next apply, so X
  // fires the Bunta summon; a key the player picks is remembered in the config.
  [Fact]
  public void KeysAreRepairedAndRemembered() {
    // The profile's keyboard map as XML, restored in finally.
    var user = StandIn.LocalUser; var profile = user.userProfile; string saved = profile.keyboardMap.ToXmlString();
    // The config entry holding this profile's two extra-skill keys as "first,second".
    var entry = Plugin.Instance.Config.Bind("Extra skill keys (managed automatically)", "Profile " + profile.fileName, "");
    try {
      // The saved map with element identifier 99 swapped for 101, which gives a binding whose
      // shown key and element disagree.
      profile.keyboardMap = (Rewired.KeyboardMap)Rewired.ControllerMap.CreateFromXml(Rewired.ControllerType.Keyboard,
        saved.Replace("<elementIdentifierId>99</elementIdentifierId>", "<elementIdentifierId>101</elementIdentifierId>"));
      user.ApplyUserProfileBindingsToRewiredPlayer();
      // X is held for two steps. The Weapon switch to GamabuntaCast in the output shows that the
      // repaired binding fired.
      user.inputPlayer.SetKey(KeyCode.X, true); Game.Step(2); user.inputPlayer.SetKey(KeyCode.X, false);
      Assert.Contains("GarvedexJiraiyaBody Weapon -> GamabuntaCast", Seen.ToString());

      // Moves extra skill 2 to Z. Announcing the change makes the mod store "X,Z" in the entry and
      // write it to the config file.
      profile.keyboardMap.DeleteElementMapsWithAction(RewiredAction.SecondExtraSkill.ActionId);
      profile.keyboardMap.CreateElementMap(RewiredAction.SecondExtraSkill.ActionId, Rewired.Pole.Positive, KeyCode.Z, Rewired.ModifierKeyFlags.None);
      InputBindingDisplayController.onBindingsChanged();
      Assert.Equal("X,Z", entry.Value);
      Assert.Contains("Profile Player = X,Z", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
    } finally {
      // Restores the original map and puts the default X,C pair back in the entry.
      profile.keyboardMap = (Rewired.KeyboardMap)Rewired.ControllerMap.CreateFromXml(Rewired.ControllerType.Keyboard, saved);
      user.ApplyUserProfileBindingsToRewiredPlayer(); entry.Value = "X,C";
    }
  }

  // Profiles signing in: a remembered key another action already uses is refused (the slot keeps
  // its key, the next slot then gets its own); an old skin 1 becomes the English voice, once.
  [Fact]
  public void SignInRestoresKeysAndMovesTheOldVoiceChoiceOnce() {
    // The body index used both to set skins and to read the voice back from loadouts.
    var body = BodyCatalog.FindBodyIndex(Game.BodyName);
    // Builds a profile through UserProfile's non-public constructor from the local user's profile,
    // gives it one name and file name, and sets the chosen skin.
    UserProfile Guest(string name, uint skin) {
      var p = (UserProfile)Activator.CreateInstance(typeof(UserProfile), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { StandIn.LocalUser.userProfile }, null);
      p.name = p.fileName = name;
      var l = new Loadout(); l.bodyLoadoutManager.SetSkinIndex(body, skin); p.SetLoadout(l); return p;
    }
    var config = Plugin.Instance.Config;
    // Both profiles start on skin 1, and only Moved is marked as already migrated.
    var old = Guest("Old", 1); var moved = Guest("Moved", 1);
    config.Bind("Extra skill keys (managed automatically)", "Profile " + old.fileName, "").Value = "C,X";
    config.Bind("Voice language (managed automatically)", "Moved " + old.fileName, false).Value = false;
    config.Bind("Voice language (managed automatically)", "Moved " + moved.fileName, false).Value = true;
    // Old's own map puts extra skill 1 on Alpha1, while its remembered pair is C,X.
    old.keyboardMap.DeleteElementMapsWithAction(RewiredAction.FirstExtraSkill.ActionId);
    old.keyboardMap.CreateElementMap(RewiredAction.FirstExtraSkill.ActionId, Rewired.Pole.Positive, KeyCode.Alpha1, Rewired.ModifierKeyFlags.None);
    // Signing both in runs the mod's key restore and voice migration.
    LocalUserManager.AddMainUser(old); LocalUserManager.AddMainUser(moved);

    // The remembered C is refused, so slot 1 keeps Alpha1 and slot 2 takes its remembered X.
    Assert.Equal("Alpha1,X", config.Bind("Extra skill keys (managed automatically)", "Profile " + old.fileName, "").Value);
    var l1 = new Loadout(); old.CopyLoadout(l1); var l2 = new Loadout(); moved.CopyLoadout(l2);
    // Old's skin 1 became skin 0 with the English voice.
    Assert.Equal((0u, VoiceLoadout.Lang.English), (l1.bodyLoadoutManager.GetSkinIndex(body), VoiceLoadout.Get(l1, body)));
    // Moved was already marked, so it stays on skin 1 with the Japanese voice.
    Assert.Equal((1u, VoiceLoadout.Lang.Japanese), (l2.bodyLoadoutManager.GetSkinIndex(body), VoiceLoadout.Get(l2, body)));
  }

  // Two starts of the example in a game folder of its own, with Assets/ISOLATED_X_C.
  static readonly Lazy<(string dir, string first, string second, DateTime marker)> twoStarts = new Lazy<(string, string, string, DateTime)>(() => {
    // Both starts run once, on the first read of Value, and the two tests below share them. The
    // folder is rebuilt from scratch so nothing from earlier starts remains.
    var from = AppContext.BaseDirectory; var dir = Path.Combine(from, "OtherGame");
    if (Directory.Exists(dir)) Directory.Delete(dir, true);
    Directory.CreateDirectory(dir);
    // Copies the example, its runtime files, the stubs and the mod, then the whole Assets tree at
    // the same relative paths.
    foreach (var f in new[] { "Example.dll", "Example.runtimeconfig.json", "Example.deps.json", "Stubs.dll", "Jiraiya.dll" }) File.Copy(Path.Combine(from, f), Path.Combine(dir, f));
    foreach (var f in Directory.GetFiles(Path.Combine(from, "Assets"), "*", SearchOption.AllDirectories)) {
      var to = Path.Combine(dir, Path.GetRelativePath(from, f)); Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to);
    }
    File.WriteAllText(Path.Combine(dir, "Assets", "ISOLATED_X_C"), "");
    // The display marker's write time after the first start; the second start must leave it
    // unchanged.
    var first = Start(dir); var marker = File.GetLastWriteTimeUtc(Path.Combine(dir, "DisplayPreference05.applied"));
    var cfg = Path.Combine(dir, "BepInEx", "config", Plugin.Id + ".cfg");   // the player picks V and B between the starts
    File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Profile Player = X,C", "Profile Player = V,B"));
    // The second start reads the config edited in between.
    return (dir, first, Start(dir), marker);
  });
  /// <summary>
  /// Runs the copy with DOTNET_HOST_PATH's host, or dotnet when that is unset. It feeds "wait 4"
  /// then "quit", closes input and returns all standard output once the process exits.
  /// </summary>
  static string Start(string dir) {
    var p = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", Path.Combine(dir, "Example.dll")) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
    p.StandardInput.Write("wait 4\nquit\n"); p.StandardInput.Close();
    var output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output;
  }

  [Fact]
  public void TheKeysXAndCAreBoundAndAChosenPairIsKeptInTheConfigAcrossTwoStarts() {
    var (dir, first, second, _) = twoStarts.Value;
    // On the first start nothing is remembered, so actions 100 and 101 get X and C.
    Assert.Contains("JIRAIYA_KEYS action 100 -> X (first launch default)", first);
    Assert.Contains("JIRAIYA_KEYS action 101 -> C (first launch default)", first);
    // The second start restores the edited V,B and keeps that pair in the config file.
    Assert.Contains("JIRAIYA_KEYS action 100 -> V (restoring this profile's own choice)", second);
    Assert.Contains("JIRAIYA_KEYS action 101 -> B (restoring this profile's own choice)", second);
    Assert.Contains("JIRAIYA_KEYS profile Player extra skill 1=V 2=B", second);
    Assert.Contains("Profile Player = V,B", File.ReadAllText(Path.Combine(dir, "BepInEx", "config", Plugin.Id + ".cfg")));
  }

  [Fact]
  public void TheDisplayMarkerIsWrittenOnce() {
    var (dir, first, second, marker) = twoStarts.Value;
    // vSyncCount is 0 on the first start and 1 on the second, while the marker's write time stays
    // the same.
    Assert.Contains("JIRAIYA_DISPLAY qa=False", first); Assert.Contains("vSyncCount=0", first);
    Assert.Contains("JIRAIYA_DISPLAY qa=False", second); Assert.Contains("vSyncCount=1", second);
    Assert.Equal(marker, File.GetLastWriteTimeUtc(Path.Combine(dir, "DisplayPreference05.applied")));
  }
}
