/*
 * Tests the MelonLoader compatibility layer through one test plug-in whose Load starts it with
 * CompatTestMod. The mod records each callback it gets in a shared list, and the tests check the
 * order of those callbacks over frames and scene loads. They also check how Melon preferences map
 * onto the plug-in's BepInEx config entries and file, and that FindMelon finds loaded plug-ins.
 * The plug-in is loaded only once, in the static constructor, so all the tests share its state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using MelonLoader;
using RememberMissionSetup.BepInExPlugin;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RememberMissionSetup.Tests;

[BepInPlugin("compat.test", "Compat Test", "1.0")]
public class CompatTestPlugin : BasePlugin
{
    public override void Load() => MelonCompat.Start<CompatTestMod, Runner>(this, "compat.test");
}

public class CompatTestMod : MelonMod
{
    public static readonly List<string> Calls = new();
    public override void OnInitializeMelon() => Calls.Add("init");
    public override void OnLateInitializeMelon() => Calls.Add("late init");
    public override void OnUpdate() => Calls.Add("update");
    public override void OnLateUpdate() => Calls.Add("late update");
    public override void OnFixedUpdate() => Calls.Add("fixed update");
    public override void OnGUI() => Calls.Add("gui");
    public override void OnApplicationQuit() => Calls.Add("quit");
    public override void OnSceneWasInitialized(int buildIndex, string sceneName) => Calls.Add($"initialized {buildIndex} {sceneName}");
    public override void OnSceneWasUnloaded(int buildIndex, string sceneName) => Calls.Add($"unloaded {buildIndex} {sceneName}");

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        Calls.Add($"loaded {buildIndex} {sceneName}");
        // This throws after recording, yet the expected list still holds initialized and every
        // later call, so an exception from one callback must not stop the ones after it.
        throw new InvalidOperationException("a mod's fault");
    }
}

/// <summary>
/// One mod of the test's own, loaded once for the process as the host loads a plug-in, in a folder
/// of its own.
/// </summary>
public class CompatTests
{
    static CompatTests()
    {
        // A fresh working folder, so the relative BepInEx/config/compat.test.cfg that BasePlugin
        // builds starts out empty in each test run.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        IL2CPPChainloader.Instance.LoadPlugin(typeof(CompatTestPlugin));
    }

    [Fact]
    public void TheModGetsItsLifecycleCalls()
    {
        Assert.Equal(new[] { "init" }, CompatTestMod.Calls);
        GameLoop.Step(1f);
        GameLoop.Step(1f);
        SceneManager.LoadScene("Menu");
        SceneManager.LoadScene("Run");
        GameLoop.Quit();
        // Late init comes only once, in the first frame after fixed update; loading Run first
        // unloads Menu, and quit comes last.
        Assert.Equal(new[]
        {
            "init",
            "fixed update", "late init", "update", "late update", "gui",
            "fixed update", "update", "late update", "gui",
            "loaded 0 Menu", "initialized 0 Menu",
            "unloaded 0 Menu", "loaded 1 Run", "initialized 1 Run",
            "quit",
        }, CompatTestMod.Calls);
    }

    [Fact]
    public void PreferencesBindIntoTheConfigFile()
    {
        var category = MelonPreferences.CreateCategory("Compat", "Compat Settings");
        Assert.Same(category, MelonPreferences.CreateCategory("Compat", "Other Name", is_hidden: true));
        var count = category.CreateEntry("Count", 3, "Count Shown", "how many");
        var secret = category.CreateEntry("Secret", "", is_hidden: true);
        var hiddenCategory = MelonPreferences.CreateCategory("Hidden", is_hidden: true);

        Assert.Equal(("Count Shown", true, 0, "Compat Settings"), (Tags(count).DispName, Tags(count).Browsable, Tags(count).Order, Tags(count).Category));
        Assert.Equal((false, -1), (Tags(secret).Browsable, Tags(secret).Order));
        Assert.False(Tags(hiddenCategory.CreateEntry("Flag", true)).Browsable);
        Assert.Same(count, category.GetEntry("Count"));
        Assert.Same(count, category.GetEntry<int>("Count"));
        Assert.Null(category.GetEntry<string>("Count"));
        Assert.True(category.HasEntry("Secret"));
        Assert.False(category.HasEntry("Missing"));

        var heard = new List<(object, object)>();
        count.OnEntryValueChangedUntyped.Subscribe((old, now) => heard.Add((old, now)));
        count.Value = 5;
        // Setting the same value again changes nothing, so it raises no event.
        count.Value = 5;
        var file = Path.Combine("BepInEx", "config", "compat.test.cfg");
        Assert.Contains("[Compat]\nCount = 5\nSecret = \n", File.ReadAllText(file));

        File.WriteAllText(file, File.ReadAllText(file).Replace("Count = 5", "Count = 8"));
        category.LoadFromFile();
        Assert.Equal(8, count.Value);
        count.BoxedValue = 9;
        Assert.Equal(9, count.BoxedValue);
        count.ResetToDefault();
        Assert.Equal(3, count.Value);
        // LoadFromFile changed 5 to 8 without an event, so only the three sets made by code are
        // heard: 3 to 5, 8 to 9, and the reset from 9 to 3.
        Assert.Equal(new (object, object)[] { (3, 5), (8, 9), (9, 3) }, heard);
    }

    static ConfigurationManagerAttributes Tags(MelonPreferences_Entry entry) =>
        (ConfigurationManagerAttributes)Assert.Single(entry.Raw.Description.Tags);

    [Fact]
    public void FindMelonFindsALoadedPluginByName()
    {
        // This matches the plug-in name Compat Test in any letter case and returns its PluginInfo.
        Assert.Equal("compat.test", ((PluginInfo)MelonBase.FindMelon("COMPAT test", "anyone")).Metadata.GUID);
        Assert.Null(MelonBase.FindMelon("Not Loaded", "anyone"));
    }
}
