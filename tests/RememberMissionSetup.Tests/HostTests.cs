/*
 * Runs the built host as a separate dotnet process, feeds it a list of commands and returns what
 * it printed, so each Run is a full start and quit of the plug-in. The tests check what the
 * plug-in remembers across these restarts: realm, threat, covenants, trials and indulgences.
 * Between runs, Set edits the settings file to switch a setting or to plant saved text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RememberMissionSetup.Tests;

/// <summary>
/// Each run is a fresh start of the host, in its own process, in the test's own folder; a second run
/// in the same folder is a restart.
/// </summary>
public class HostTests
{
    const string Indulgence = "E00TravelingIndulgences_3StartWithAnySpell", Vigor = "E01Vigor_1MoreHealth";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder and no
    /// settings leak across tests.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    string SettingsFile => Path.Combine(_folder, "BepInEx", "config", "SpellBrigade.RememberMissionSetup.cfg");

    string Run(params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameHost.dll"));
        using var host = Process.Start(start);
        // Closing standard input ends the host's read loop, so the host quits after the last
        // command; ReadLine returns the last command even without a trailing newline.
        host.StandardInput.Write(string.Join("\n", commands));
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // The host catches only ArgumentException from a command, so any other exception ends it
        // with a nonzero code and fails here.
        Assert.Equal(0, host.ExitCode);
        return output;
    }

    void Set(string key, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        var text = File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : "[RememberMissionSetup]\n";
        // Replaces the value on an existing key line, or else appends one; for example,
        // Set("RememberRealm", "false") turns any RememberRealm = line into RememberRealm = false.
        File.WriteAllText(SettingsFile, Regex.IsMatch(text, $"(?m)^{key} =")
            ? Regex.Replace(text, $"(?m)^{key} = .*$", $"{key} = {value}") : text + $"{key} = {value}\n");
    }

    /// <summary>
    /// The lines that the last "show" printed.
    /// </summary>
    static string LastShow(string output) => output[output.LastIndexOf("realm: ", StringComparison.Ordinal)..];

    [Fact]
    public void StartsReadyAndWritesItsSettings()
    {
        Assert.Contains("ready — remembering: nothing yet (pick a setup in the lobby)", Run());
        var settings = File.ReadAllText(SettingsFile);
        Assert.StartsWith("[RememberMissionSetup]", settings);
        foreach (var key in new[] { "RememberRealm", "RememberThreatLevel", "RememberCovenants", "RememberTrials", "RememberIndulgence",
                     "HasSnapshot", "SavedCovenants", "SavedTrials", "SavedRealm", "SavedThreatLevel", "SavedIndulgences", "SavedStartingSpell" })
            Assert.Matches($"(?m)^{key} = ", settings);
    }

    [Fact]
    public void RealmAndThreatLevelOpenTheNextLobby()
    {
        // The second lobby in the same run already opens on Desert and Severe.
        Assert.Contains("realm: Desert\nthreat: Severe", LastShow(Run("lobby", "realm Desert", "threat Severe", "lobby", "show")));
        var restarted = Run("lobby", "show");
        Assert.Contains("ready — remembering: Realm Desert, Threat Severe", restarted);
        Assert.Contains("realm: Desert\nthreat: Severe", restarted);

        Set("RememberRealm", "false");
        Assert.Contains("realm: Meadow\nthreat: Severe", Run("lobby", "show"));
    }

    [Fact]
    public void CovenantsComeBackAfterARestart()
    {
        // Endless is raised and then lowered back to 0, so it is not remembered.
        Run("covenant Peaceful 1", "covenant OneLessSpell 2", "covenant Endless 1", "covenant Endless 0");
        Assert.Contains("covenants: Peaceful:1,OneLessSpell:2\n", Run("lobby", "show"));

        Set("RememberCovenants", "false");
        Assert.Contains("covenants: \n", Run("lobby", "show"));

        Set("RememberCovenants", "true");
        Run("lobby", "covenant Peaceful 0", "covenant OneLessSpell 0");
        // Clearing every covenant in a lobby saves an empty list.
        Assert.Matches("(?m)^SavedCovenants = $", File.ReadAllText(SettingsFile));
        Assert.Contains("covenants: \n", Run("lobby", "show"));

        // A missing or bad level counts as 1; an unknown id and a level of 0 are dropped.
        Set("SavedCovenants", " Peaceful, Unknown:2,,Endless:x,OneLessSpell:0");
        // Peaceful gets level 1, Unknown and the empty item drop, Endless:x becomes level 1, and
        // OneLessSpell:0 drops.
        Assert.Contains("covenants: Peaceful:1,Endless:1\n", Run("lobby", "show"));
    }

    [Fact]
    public void TrialCovenantsAreRestoredWithinTheUnlockedLevelsAndSentToTheLobby()
    {
        Run("trial Haste 3", "trial TinyMode 1");
        // Haste was saved at level 3, but only 2 levels are unlocked in this run, so it comes back
        // at 2; the run's second lobby gets no trial sync.
        var output = Run("unlock Haste 2", "lobby", "show", "lobby", "show");
        Assert.Contains("restored trial covenants (level 3)", output);
        Assert.Contains("trials: Haste:2,TinyMode:1\ntrial sync: level 3, tiny True", output);
        Assert.Contains("trial sync: none", LastShow(output));
    }

    [Fact]
    public void IndulgencesAreBoughtAgainAfterAMission()
    {
        Set("RememberIndulgence", "true");
        var output = Run("gold 400", "indulgences open", $"buy {Indulgence}", "spell ChainLightning", $"buy {Vigor}", $"buy {Vigor}",
            "indulgences close", "mission", "show");
        Assert.Contains($"indulgences bought again: {Indulgence} x1, starting spell ChainLightning", output);
        Assert.Contains($"indulgences not bought (not enough gold or no room): {Vigor} x2", output);
        Assert.Contains($"indulgences: {Indulgence}:1\nstarting spell: ChainLightning\ngold: 0", output);

        // Vigor x2 failed to be bought again in the first run, yet the snapshot still brings it
        // back here; 1000 gold less the 750 left means the three purchases cost 250 in all.
        Assert.Contains($"indulgences: {Indulgence}:1,{Vigor}:2\nstarting spell: ChainLightning\ngold: 750", Run("gold 1000", "mission", "show"));

        Set("RememberIndulgence", "false");
        var off = Run("gold 1000", "mission", "show");
        // With the setting off, the mission still clears the indulgences and nothing is bought
        // back.
        Assert.DoesNotContain("bought again", off);
        Assert.Contains("indulgences: \n", off);
    }
}
