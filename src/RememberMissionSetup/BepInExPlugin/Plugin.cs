/*
 * Serves as the BepInEx entry point: Load passes the plugin to MelonCompat.Start with the mod type
 * and Runner, and Start attaches a Runner to the plugin. The Runner then forwards Unity's update,
 * GUI and quit callbacks to MelonCompat each frame.
 */
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using UnityEngine;

namespace RememberMissionSetup.BepInExPlugin;

[BepInPlugin(Guid, "Remember Mission Setup", "2.0.1")]
[BepInDependency("BrigadeModMenu", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public const string Guid = "SpellBrigade.RememberMissionSetup";

    /// <summary>
    /// Guid serves as both the BepInEx plugin id and the Harmony id.
    /// </summary>
    public override void Load() => MelonLoader.MelonCompat.Start<RememberMissionSetupMod, Runner>(this, Guid);
}

public class Runner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates injected components through this pointer constructor.
    /// </summary>
    public Runner(System.IntPtr ptr) : base(ptr) { }
    private void Update() => MelonLoader.MelonCompat.Update();
    private void LateUpdate() => MelonLoader.MelonCompat.LateUpdate();
    private void FixedUpdate() => MelonLoader.MelonCompat.FixedUpdate();
    private void OnGUI() => MelonLoader.MelonCompat.OnGUI();
    private void OnApplicationQuit() => MelonLoader.MelonCompat.Quit();
}
