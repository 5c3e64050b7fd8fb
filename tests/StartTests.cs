/*
 * Checks that the plugin's content pack is loaded and that its survivor, body, master, skills,
 * families, buffs and entity states are the very objects the game catalogs return. It then checks
 * that the spawned player carries Jiraiya's six skills across the standard and extra slots. A last
 * test checks that Media.Read keeps defaults for keys a file leaves out.
 */
using System;
using System.Linq;
using ExtraSkillSlots;
using JiraiyaMod;
using RoR2;
using RoR2.ContentManagement;
using Xunit;
using Example;

public class StartTests : GameTest {
  [Fact]
  public void PluginLoadsItsContentAndTheRunStartsWithJiraiya() {
    // Single throws unless exactly one loaded pack has the plugin's identifier.
    var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == Plugin.Id);
    Assert.Contains(Plugin.Survivor, SurvivorCatalog.allSurvivorDefs);
    Assert.Same(Plugin.Body, BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("GarvedexJiraiyaBody")));
    Assert.Same(Plugin.Display, Plugin.Survivor.displayPrefab);
    Assert.Same(Plugin.Master, MasterCatalog.FindMasterPrefab("JiraiyaMonsterMaster"));
    // The first argument is the superset, so every plugin skill def must be in the catalog.
    Assert.Subset(SkillCatalog.allSkillDefs.ToHashSet(), Plugin.Skills.ToHashSet());
    Assert.Subset(SkillCatalog.allSkillFamilies.ToHashSet(), Plugin.Families.ToHashSet());
    Assert.Contains(Plugin.Skills, s => s.skillName.Contains("VOICE"));
    foreach (var b in new[] { Plugin.SageBuff, Plugin.OiledBuff, Plugin.SongBuff, Plugin.PrepareBuff, NeedleSkill.ShelterBuff }) Assert.Same(b, BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(b.name)));
    foreach (var t in new[] { typeof(JiraiyaMain), typeof(JiraiyaDeath), typeof(Combo), typeof(Volley), typeof(GamakichiLeap), typeof(Hair), typeof(GamabuntaCast), typeof(SagePrepare), typeof(SageBegin), typeof(Goemon), typeof(FrogSong), typeof(NeedleJizo), typeof(NeedleEruption), typeof(NeedleHell), typeof(NeedleRoot) })
      Assert.Same(t, EntityStateCatalog.FindState(t.FullName));

    var body = Player; var loc = body.skillLocator; var extra = body.GetComponent<ExtraSkillLocator>();
    // Spawned instances carry Unity's (Clone) suffix, stripped before comparing with the prefab
    // name.
    Assert.Equal("GarvedexJiraiyaBody", body.name.Replace("(Clone)", ""));
    Assert.Equal(new[] { "Jiraiya_primary", "Jiraiya_oil", "Jiraiya_leap", "Jiraiya_hair", "Jiraiya_bunta", "Jiraiya_sage" },
      new[] { loc.primary, loc.secondary, loc.utility, loc.special, extra.extraFirst, extra.extraSecond }.Select(s => s.skillDef.skillName));
    Game.Do("status");
    Assert.Contains("extra2: Jiraiya_sage", Seen.ToString());
  }

  [Fact]
  public void AMediaFileThatOmitsKeysKeepsItsDefaults() {
    string file = System.IO.Path.GetTempFileName();
    System.IO.File.WriteAllText(file, "{\"models\": [{\"role\": \"Normal\", \"file\": \"Normal.json\"}]}");
    // The file is deleted right after reading, before any assertion can fail and leave it behind.
    var contract = Media.Read<MediaContract>(file); System.IO.File.Delete(file);
    // The JSON gives no scale, so the model keeps 1, and the missing icons key leaves an empty
    // collection.
    Assert.Equal(1f, contract.models.Single().scale);
    Assert.Empty(contract.icons);
  }
}
