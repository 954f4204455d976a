// Stand-in for the game's own classes that the mod calls and patches, in the global namespace as
// the game has them: plain state and behaviour. Methods the mod patches are kept from inlining, so
// that the patches run.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Netcode;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

public enum World { Meadow, Desert, Glacier, Abyss }
public enum Difficulty { Calm, Rising, Severe, Extreme }
public enum ModifierIdentifier { Peaceful, Endless, OneLessSpell }
public enum CurseIdentifier { Frailty, Haste, Swarm, TinyMode }
public enum IndulgenceId { E00TravelingIndulgences_3StartWithAnySpell, E01Vigor_1MoreHealth, E02Swiftness_1MoreSpeed, E10Fortune_1MoreGold }
public enum SpellType { Fireball, FrostNova, ChainLightning, ArcaneMissile }

public static class SingletonPersistent<T> where T : class
{
    public static T Instance { get; set; }
}

public class RunSetupPreferences
{
    public World PreferredWorld { get; private set; }
    public Difficulty PreferredDifficulty { get; private set; }
    public Il2Cpp.List<ModifierIdentifier> PreferredModifiers { get; private set; } = new();
    public void SetPreferredWorld(World world) => PreferredWorld = world;
    public void SetPreferredDifficulty(Difficulty difficulty) => PreferredDifficulty = difficulty;
    public void SetPreferredModifiers(Il2Cpp.List<ModifierIdentifier> modifiers) => PreferredModifiers = modifiers;
}

/// <summary>
/// The lobby.
/// </summary>
public class MainMenuManager : NetworkBehaviour
{
    public NetworkVariable<World> CurrentWorld = new();
    public NetworkVariable<Difficulty> CurrentDifficulty = new();

    /// <summary>
    /// What SyncCurseStatus last sent to this lobby, so that the host can show it.
    /// </summary>
    public (int Level, bool TinyMode)? CurseStatus { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCurrentWorldChanged(World previous, World current) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCurrentDifficultyChanged(Difficulty previous, Difficulty current) { }

    /// <summary>
    /// The host's lobby takes its Realm and Threat Level from the preferred ones.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkSpawn()
    {
        var prefs = SingletonPersistent<RunSetupPreferences>.Instance;
        if (!IsHost || prefs == null) return;
        CurrentWorld.Value = prefs.PreferredWorld;
        CurrentDifficulty.Value = prefs.PreferredDifficulty;
    }

    public void SyncCurseStatus(int level, bool tinyMode) => CurseStatus = (level, tinyMode);
}

public class ModifierSelection
{
    public ModifierIdentifier _ModifierIdentifier_k__BackingField;
    public int _StackNumber_k__BackingField;
    public ModifierIdentifier ModifierIdentifier => _ModifierIdentifier_k__BackingField;
    public int StackNumber => _StackNumber_k__BackingField;
}

public class CurseSelection
{
    public CurseIdentifier _CurseIdentifier_k__BackingField;
    public int _StackNumber_k__BackingField;
    public CurseIdentifier CurseIdentifier => _CurseIdentifier_k__BackingField;
    public int StackNumber => _StackNumber_k__BackingField;
}

/// <summary>
/// The Covenants page: sets a covenant's level on the local player; 0 takes it off.
/// </summary>
public class ModifiersSelector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetModifierStacks(ModifierIdentifier id, int stacks)
    {
        var list = SingletonPersistent<LocalPlayer>.Instance.GetActiveModifiers();
        list.RemoveAll(m => m.ModifierIdentifier == id);
        if (stacks > 0) list.Add(new ModifierSelection { _ModifierIdentifier_k__BackingField = id, _StackNumber_k__BackingField = stacks });
    }
}

/// <summary>
/// The Trial Covenants page: sets a trial's level on the local player; 0 takes it off.
/// </summary>
public class CursesSelector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCurseStacks(CurseIdentifier id, int stacks)
    {
        var list = SingletonPersistent<LocalPlayer>.Instance.GetActiveCurses();
        list.RemoveAll(c => c.CurseIdentifier == id);
        if (stacks > 0) list.Add(new CurseSelection { _CurseIdentifier_k__BackingField = id, _StackNumber_k__BackingField = stacks });
    }
}

public class CurseConfiguration
{
    public int UnlockedStacks { get; set; }
    public int GetUnlockedStacks() => UnlockedStacks;
}

public static class CurseConfigurationRepository
{
    static readonly Dictionary<CurseIdentifier, CurseConfiguration> Configurations = new();

    public static CurseConfiguration Get(CurseIdentifier id) =>
        Configurations.TryGetValue(id, out var configuration) ? configuration : Configurations[id] = new CurseConfiguration();
}

public class LocalPlayer : Il2CppObjectBase
{
    Il2Cpp.List<ModifierSelection> _modifiers = new();
    Il2Cpp.List<CurseSelection> _curses = new();
    public IndulgenceManager indulgenceManager = new();
    public bool IsInitialized { get; set; }
    public int Gold { get; set; }

    public Il2Cpp.List<ModifierSelection> GetActiveModifiers() => _modifiers;
    public void SetActiveModifiers(Il2Cpp.List<ModifierSelection> modifiers) => _modifiers = modifiers;
    public Il2Cpp.List<CurseSelection> GetActiveCurses() => _curses;
    public void SetActiveCurses(Il2Cpp.List<CurseSelection> curses) => _curses = curses;
    public int GetActiveCurseLevel() => _curses.Sum(c => c.StackNumber);
    public bool HasActivatedTinyModeCurse() => _curses.Exists(c => c.CurseIdentifier == CurseIdentifier.TinyMode && c.StackNumber > 0);
    public Il2Cpp.List<IndulgenceStack> GetIndulgences() => indulgenceManager.Held();
    public void SetStartingSpellOverride(SpellType spell) => indulgenceManager.StartingSpellOverride = spell;
}

/// <summary>
/// The interop view of the player, by its pointer.
/// </summary>
public class ILocalPlayer : Il2CppObjectBase
{
    public ILocalPlayer(IntPtr pointer) : base(pointer) { }
}

public class IndulgenceStack
{
    public IndulgenceId Id { get; init; }
    public int StackCount { get; init; }
}

public class IndulgenceManager : Il2CppObjectBase
{
    readonly Dictionary<IndulgenceId, int> _stacks = new();
    System.Action _cleared;
    public SpellType? StartingSpellOverride { get; set; }

    public int GetStackCount(IndulgenceId id) => _stacks.GetValueOrDefault(id);
    internal void AddStack(IndulgenceId id) => _stacks[id] = GetStackCount(id) + 1;

    internal Il2Cpp.List<IndulgenceStack> Held()
    {
        var held = new Il2Cpp.List<IndulgenceStack>();
        held.AddRange(_stacks.Where(s => s.Value > 0).Select(s => new IndulgenceStack { Id = s.Key, StackCount = s.Value }));
        return held;
    }

    /// <summary>
    /// The cleared event, in interop form.
    /// </summary>
    public void add_OnIndulgencesCleared(Il2CppSystem.Action handler) => _cleared += handler.Invoke;

    /// <summary>
    /// At the end of a mission the game clears the indulgences and raises the cleared event.
    /// </summary>
    public void ClearIndulgences()
    {
        _stacks.Clear();
        StartingSpellOverride = null;
        _cleared?.Invoke();
    }
}

public class IndulgencePurchaseService
{
    /// <summary>
    /// Stand-in data: the full price in gold and the most stacks of each indulgence.
    /// </summary>
    static readonly Dictionary<IndulgenceId, (int Price, int Most)> Catalog = new()
    {
        [IndulgenceId.E00TravelingIndulgences_3StartWithAnySpell] = (150, 1),
        [IndulgenceId.E01Vigor_1MoreHealth] = (50, 3),
        [IndulgenceId.E02Swiftness_1MoreSpeed] = (75, 2),
        [IndulgenceId.E10Fortune_1MoreGold] = (120, 1),
    };

    readonly LocalPlayer _player;
    public IndulgencePurchaseService(ILocalPlayer player) => _player = player.TryCast<LocalPlayer>();

    public bool CanBuy(IndulgenceId id) =>
        _player.Gold >= Catalog[id].Price && _player.indulgenceManager.GetStackCount(id) < Catalog[id].Most;

    public bool Buy(IndulgenceId id)
    {
        if (!CanBuy(id)) return false;
        _player.Gold -= Catalog[id].Price;
        _player.indulgenceManager.AddStack(id);
        return true;
    }
}

/// <summary>
/// The indulgence selector page, open while it is active and enabled.
/// </summary>
public class IndulgencesSelector : MonoBehaviour { }
