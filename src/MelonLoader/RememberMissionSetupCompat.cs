// MelonLoader compatibility shims for the BepInEx IL2CPP runtime.

using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace MelonLoader;

/// <summary>
/// The constructor ignores every argument, so this attribute holds no data and nothing can read the
/// mod's name, version or author back from it.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null) { }
}

/// <summary>
/// AllowMultiple lets one assembly carry several of these; like the info attribute, its arguments
/// are discarded.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string developer = null, string name = null) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonOptionalDependenciesAttribute : Attribute
{
    public MelonOptionalDependenciesAttribute(params string[] names) { }
}

/// <summary>
/// Both properties are filled in by MelonCompat.Start when it builds the mod, so they are null on
/// an instance created any other way.
/// </summary>
public abstract class MelonBase
{
    public MelonLogger.Instance LoggerInstance { get; internal set; }
    public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

    /// <summary>
    /// Searches the plugins BepInEx has loaded for one whose metadata name matches ignoring case
    /// and whose instance exists, and returns that plugin entry. The author argument is not used.
    /// Any exception during the scan is swallowed, so a failed lookup and a missing plugin both
    /// give null.
    /// </summary>
    public static object FindMelon(string name, string author)
    {
        try
        {
            foreach (var plugin in IL2CPPChainloader.Instance.Plugins.Values)
                if (plugin is { Metadata: not null } && string.Equals(plugin.Metadata.Name, name, StringComparison.OrdinalIgnoreCase) && plugin.Instance != null)
                    return plugin;
        }
        catch { }
        return null;
    }
}

/// <summary>
/// Every hook is an empty virtual; MelonCompat calls them from Unity scene events and from the
/// Runner's frame callbacks, so a mod overrides only the ones it needs.
/// </summary>
public abstract class MelonMod : MelonBase
{
    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnGUI() { }
    public virtual void OnApplicationQuit() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
}

/// <summary>
/// Holds a single mod in static fields; a second Start call would replace _mod and subscribe to the
/// scene events again.
/// </summary>
public static class MelonCompat
{
    /// <summary>
    /// Set by Start before OnInitializeMelon runs; CreateEntry binds through it, so creating
    /// preference entries before Start would throw a NullReferenceException.
    /// </summary>
    internal static ConfigFile Config;
    static MelonMod _mod;
    static bool _lateInit;

    /// <summary>
    /// The order matters: Config is set first so the mod's init can bind entries, patches are
    /// applied before init, and the Runner type is registered with Il2CppInterop before
    /// AddComponent, which cannot create an unregistered managed type. An exception from
    /// OnInitializeMelon is not caught, so it leaves Start before scenes are hooked or the Runner
    /// is added.
    /// </summary>
    public static void Start<TMod, TRunner>(BasePlugin plugin, string harmonyId)
        where TMod : MelonMod, new()
        where TRunner : MonoBehaviour
    {
        Config = plugin.Config;
        var mod = new TMod
        {
            LoggerInstance = new MelonLogger.Instance(plugin.Log),
            HarmonyInstance = new HarmonyLib.Harmony(harmonyId),
        };
        _mod = mod;
        // A patching failure is only logged; startup continues with whatever patches applied.
        try { _mod.HarmonyInstance.PatchAll(typeof(TMod).Assembly); }
        catch (Exception e) { plugin.Log.LogError($"Harmony patches: {e}"); }

        _mod.OnInitializeMelon();
        HookScenes();

        ClassInjector.RegisterTypeInIl2Cpp<TRunner>();
        plugin.AddComponent<TRunner>();
    }

    static void HookScenes()
    {
        // Unity's scene events take IL2CPP delegates, so each managed Action is converted before
        // subscribing.
        SceneManager.sceneLoaded += DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>(
            new Action<Scene, LoadSceneMode>(OnSceneLoaded));
        SceneManager.sceneUnloaded += DelegateSupport.ConvertDelegate<UnityAction<Scene>>(
            new Action<Scene>(OnSceneUnloaded));
    }

    /// <summary>
    /// Loaded and Initialized are raised back to back for the same scene; each is guarded
    /// separately so an exception in the first still lets the second run.
    /// </summary>
    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        Guard(() => _mod.OnSceneWasLoaded(scene.buildIndex, scene.name));
        Guard(() => _mod.OnSceneWasInitialized(scene.buildIndex, scene.name));
    }

    static void OnSceneUnloaded(Scene scene)
    {
        Guard(() => _mod.OnSceneWasUnloaded(scene.buildIndex, scene.name));
    }

    /// <summary>
    /// Returns early until Start has set _mod. On the first frame after that, late init runs once;
    /// the flag is set before the call, so a late init that throws is not retried. OnUpdate itself
    /// is not guarded, so its exceptions reach the Runner's Update.
    /// </summary>
    public static void Update()
    {
        if (_mod == null) return;
        if (!_lateInit)
        {
            _lateInit = true;
            Guard(_mod.OnLateInitializeMelon);
        }
        _mod.OnUpdate();
    }

    /// <summary>
    /// These hooks are not guarded either; exceptions propagate into the Unity callback that called
    /// them.
    /// </summary>
    public static void LateUpdate() => _mod?.OnLateUpdate();
    public static void FixedUpdate() => _mod?.OnFixedUpdate();
    public static void OnGUI() => _mod?.OnGUI();
    public static void Quit() => _mod?.OnApplicationQuit();

    /// <summary>
    /// Logs the full exception text through the mod's logger and carries on.
    /// </summary>
    static void Guard(Action a)
    {
        try { a(); } catch (Exception e) { _mod.LoggerInstance.Error(e.ToString()); }
    }
}

/// <summary>
/// Categories live in a static dictionary keyed by identifier, and all of them bind into the one
/// plugin ConfigFile.
/// </summary>
public static class MelonPreferences
{
    static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

    /// <summary>
    /// A repeated identifier returns the first category unchanged, so CreateCategory("A", "X")
    /// followed by CreateCategory("A", "Y") still gives DisplayName "X". is_inlined is ignored.
    /// </summary>
    public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null, bool is_hidden = false, bool is_inlined = false)
    {
        if (!Categories.TryGetValue(identifier, out var category))
            Categories[identifier] = category = new MelonPreferences_Category(identifier, displayName ?? identifier) { IsHidden = is_hidden };
        return category;
    }

    public static MelonPreferences_Category GetCategory(string identifier) => Categories.TryGetValue(identifier, out var c) ? c : null;

    /// <summary>
    /// Does nothing when Start has not set Config.
    /// </summary>
    public static void Save() => MelonCompat.Config?.Save();
}

public sealed class MelonPreferences_Category
{
    public string Identifier { get; }
    public string DisplayName { get; }
    public bool IsHidden { get; internal set; }
    public readonly List<MelonPreferences_Entry> Entries = new();

    internal MelonPreferences_Category(string identifier, string displayName) { Identifier = identifier; DisplayName = displayName; }

    /// <summary>
    /// Binds in the BepInEx section named by the category Identifier, under the entry identifier as
    /// key. dont_save_default and oldIdentifier are not used. The entry is hidden from settings
    /// menus when either it or its category is hidden.
    /// </summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value,
        string display_name = null, string description = null,
        bool is_hidden = false, bool dont_save_default = false,
        MelonLoader.Preferences.ValueValidator validator = null, string oldIdentifier = null)
    {
        // Order counts down as entries are added: the first entry gets 0, the third gets -2.
        var tags = new ConfigurationManagerAttributes
        {
            DispName = display_name ?? identifier,
            Browsable = !is_hidden && !IsHidden,
            Order = -Entries.Count, // declaration order
            Category = DisplayName,
        };
        // A null description becomes an empty string for BepInEx, while the wrapper below keeps
        // the original null.
        var desc = new ConfigDescription(description ?? "", validator != null ? validator.ToAcceptable(typeof(T)) : null, tags);
        var raw = MelonCompat.Config.Bind(Identifier, identifier, default_value, desc);
        var entry = new MelonPreferences_Entry<T>(this, raw, identifier, display_name ?? identifier, description, is_hidden);
        Entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// A linear search that returns the first entry with that identifier, or null. The typed
    /// overload also returns null when the entry exists with a different T.
    /// </summary>
    public MelonPreferences_Entry GetEntry(string identifier) => Entries.Find(e => e.Identifier == identifier);
    public MelonPreferences_Entry<T> GetEntry<T>(string identifier) => GetEntry(identifier) as MelonPreferences_Entry<T>;
    public bool HasEntry(string identifier) => GetEntry(identifier) != null;
    /// <summary>
    /// Both methods act on the whole plugin config file, not just this category, and ignore
    /// printmsg.
    /// </summary>
    public void SaveToFile(bool printmsg = true) => MelonCompat.Config?.Save();
    public void LoadFromFile(bool printmsg = true) => MelonCompat.Config?.Reload();
}

public abstract class MelonPreferences_Entry
{
    public MelonPreferences_Category Category { get; protected set; }
    public string Identifier { get; protected set; }
    public string DisplayName { get; protected set; }
    public string Description { get; protected set; }
    public bool IsHidden { get; protected set; }
    /// <summary>
    /// Only the typed Value setter raises this; writes made through Raw do not.
    /// </summary>
    public readonly MelonEvent<object, object> OnEntryValueChangedUntyped = new();

    public abstract ConfigEntryBase Raw { get; }
    public abstract object BoxedValue { get; set; }
    public abstract void ResetToDefault();
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    readonly ConfigEntry<T> _raw;

    internal MelonPreferences_Entry(MelonPreferences_Category category, ConfigEntry<T> raw, string identifier, string displayName, string description, bool isHidden)
    {
        Category = category; _raw = raw; Identifier = identifier; DisplayName = displayName; Description = description; IsHidden = isHidden;
    }

    /// <summary>
    /// Reads and writes the BepInEx entry; a set that changes the value fires
    /// OnEntryValueChangedUntyped with the old and the new value.
    /// </summary>
    public T Value
    {
        get => _raw.Value;
        set
        {
            var old = _raw.Value;
            // Setting an equal value skips both the write and the event, so repeated saves of an
            // unchanged string stay silent.
            if (EqualityComparer<T>.Default.Equals(old, value)) return;
            _raw.Value = value;
            // Handlers run after the BepInEx value has been written; a handler that throws stops
            // later handlers and surfaces at the setter's caller.
            OnEntryValueChangedUntyped.Invoke(old, value);
        }
    }

    public override ConfigEntryBase Raw => _raw;
    /// <summary>
    /// The setter casts, so a boxed value of another type throws instead of converting.
    /// </summary>
    public override object BoxedValue { get => Value; set => Value = (T)value; }
    /// <summary>
    /// Goes through Value, so resetting fires the change event when the current value differs from
    /// the default.
    /// </summary>
    public override void ResetToDefault() => Value = (T)_raw.DefaultValue;
}

/// <summary>
/// A plain multicast delegate with no way to unsubscribe; Invoke does nothing while no handler has
/// subscribed.
/// </summary>
public sealed class MelonEvent<T1, T2>
{
    Action<T1, T2> _handlers;
    public void Subscribe(Action<T1, T2> handler) => _handlers += handler;
    public void Invoke(T1 arg1, T2 arg2) => _handlers?.Invoke(arg1, arg2);
}

public static class MelonLogger
{
    /// <summary>
    /// Maps Msg, Warning and Error onto the Info, Warning and Error levels of the plugin's BepInEx
    /// log source.
    /// </summary>
    public sealed class Instance
    {
        readonly ManualLogSource _log;
        public Instance(ManualLogSource log) => _log = log;
        public void Msg(string text) => _log.LogInfo(text);
        public void Warning(string text) => _log.LogWarning(text);
        public void Error(string text) => _log.LogError(text);
    }
}

/// <summary>
/// The tags a settings menu reads from an entry's description.
/// </summary>
public sealed class ConfigurationManagerAttributes
{
    public string DispName;
    public bool? Browsable;
    public int? Order;
    public string Category;
}
