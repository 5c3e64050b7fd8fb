// The mod's own in-game QA (Playtest), started as a player starts it: the example with
// Assets/RUN_JIRAIYA_QA (its text the evidence folder) and pass markers beside Jiraiya.dll. The QA
// signs in, hosts, starts its run, builds its platform, runs the first pass whose marker exists
// and quits the game. It runs as its own process of the example, so the shared boot stays untouched.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class PlaytestTests : GameTest {
  [Fact]
  public void FirstMarkedPassRunsToItsEndAndTheQaQuits() {
    string dir = AppContext.BaseDirectory, assets = Path.Combine(dir, "Assets"), evidence = Path.Combine(Path.GetTempPath(), "jiraiya-qa-" + Guid.NewGuid().ToString("N"));
    var markers = new[] { Path.Combine(assets, "RUN_JIRAIYA_QA"), Path.Combine(assets, "RUN_JIRAIYA_PASS07"), Path.Combine(assets, "RUN_JIRAIYA_PASS08") };
    try {
      File.WriteAllText(markers[0], evidence + "\n"); File.WriteAllText(markers[1], ""); File.WriteAllText(markers[2], "");
      var run = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "Example.dll") + "\"") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true });
      var errors = new StringBuilder(); run.ErrorDataReceived += (_, e) => errors.AppendLine(e.Data); run.BeginErrorReadLine();
      string output = run.StandardOutput.ReadToEnd();
      run.WaitForExit();
      var results = File.ReadAllLines(Path.Combine(evidence, "results.txt"));
      // PASS08 comes first in RunTest's order, so it alone runs; nothing the mod runs throws.
      Assert.StartsWith("BUILD 1.4.4 ", results[0]);
      Assert.Contains(results, l => l.StartsWith("CAMERA_AIM ") && !l.EndsWith("fov=0"));
      Assert.Contains("PASS Pass08_NoLingeringBeams ", results);
      Assert.Equal("PASS08_FIXTURE_COMPLETE", results[^1]);
      Assert.DoesNotContain(results, l => l.StartsWith("FAIL"));
      Assert.True(File.Exists(Path.Combine(evidence, "Selection.png")));
      Assert.DoesNotContain("Exception", output + errors);
      Assert.EndsWith("quit", output.TrimEnd());
    } finally {
      foreach (var m in markers) File.Delete(m);
      if (Directory.Exists(evidence)) Directory.Delete(evidence, true);
    }
  }
}
