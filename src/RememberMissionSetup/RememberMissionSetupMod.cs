/*
 * Remembers the lobby setup (Realm, Threat Level, covenants and trial covenants) in hidden
 * preference entries and applies it again when a lobby spawns. Postfixes on the host's realm and
 * threat changes and on the covenant selectors save the current state. A prefix on
 * MainMenuManager.OnNetworkSpawn writes the saved Realm and Threat into RunSetupPreferences and
 * the saved covenants onto the local player, and a postfix then syncs restored trials to the
 * spawned lobby. _restoring mutes the save hooks while the prefix runs, and _trialsRestored
 * carries the prefix's result to the postfix.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RememberMissionSetup;

public class RememberMissionSetupMod : MelonMod
{
    /// <summary>
    /// Set at the start of init from the mod's logger, so the static hooks and RememberIndulgence
    /// can log.
    /// </summary>
    internal static MelonLogger.Instance Log;

    static MelonPreferences_Category _category;
    static MelonPreferences_Entry<bool> RememberCovenantsEntry;
    static MelonPreferences_Entry<bool> RememberTrialsEntry;
    /// <summary>
    /// Becomes true only after a covenant save, and covenant and trial restores are skipped until
    /// then, so empty saved strings do not clear the player's covenants before anything has been
    /// recorded.
    /// </summary>
    static MelonPreferences_Entry<bool> HasSnapshot;
    static MelonPreferences_Entry<string> SavedCovenants;
    static MelonPreferences_Entry<string> SavedTrials;
    static MelonPreferences_Entry<bool> RememberRealmEntry;
    static MelonPreferences_Entry<bool> RememberThreatEntry;
    static MelonPreferences_Entry<string> SavedRealm;
    static MelonPreferences_Entry<string> SavedThreat;

    static bool _restoring;
    static bool _trialsRestored;

    public override void OnUpdate()
    {
        // Exceptions are caught here because MelonCompat calls OnUpdate unguarded; only the
        // message is logged, as a warning.
        try { RememberIndulgence.Tick(); } catch (Exception e) { Log.Warning("indulgences: " + e.Message); }
    }

    public override void OnInitializeMelon()
    {
        bool ok = true;
        Log = LoggerInstance;
        _category = MelonPreferences.CreateCategory("RememberMissionSetup", "Remember Mission Setup");

        RememberRealmEntry = _category.CreateEntry("RememberRealm", true, "Remember Realm",
            "Keep the last selected Realm between games and restarts");
        RememberThreatEntry = _category.CreateEntry("RememberThreatLevel", true, "Remember Threat Level",
            "Keep the last selected Threat Level between games and restarts");
        RememberCovenantsEntry = _category.CreateEntry("RememberCovenants", true, "Remember Covenants",
            "Keep Peaceful / Endless / One Less Spell on or off between games and restarts");
        RememberTrialsEntry = _category.CreateEntry("RememberTrials", true, "Remember Trial Covenants",
            "Keep Trial Covenants and their levels between games and restarts");
        RememberIndulgence.Init(_category);
        HasSnapshot = _category.CreateEntry("HasSnapshot", false, "Has Snapshot", null, is_hidden: true);
        SavedCovenants = _category.CreateEntry("SavedCovenants", "", "Saved Covenants",
            "Enabled covenants as Name:Level, comma separated", is_hidden: true);
        SavedTrials = _category.CreateEntry("SavedTrials", "", "Saved Trial Covenants",
            "Enabled trial covenants as Name:Level, comma separated", is_hidden: true);
        SavedRealm = _category.CreateEntry("SavedRealm", "", "Saved Realm", "Last selected Realm", is_hidden: true);
        SavedThreat = _category.CreateEntry("SavedThreatLevel", "", "Saved Threat Level", "Last selected Threat Level", is_hidden: true);
        // Writes the file once so every new entry is stored with its default.
        _category.SaveToFile(false);

        // Uses & rather than && so every hook is attempted even after one fails; ok only decides
        // whether the ready message is logged.
        ok &= Patch(typeof(MainMenuManager), nameof(MainMenuManager.OnCurrentWorldChanged), postfix: nameof(OnLobbyRealmOrThreatChanged))
           & Patch(typeof(MainMenuManager), nameof(MainMenuManager.OnCurrentDifficultyChanged), postfix: nameof(OnLobbyRealmOrThreatChanged))
           & Patch(typeof(ModifiersSelector), nameof(ModifiersSelector.SetModifierStacks), postfix: nameof(OnPlayerChangedCovenants))
           & Patch(typeof(CursesSelector), nameof(CursesSelector.SetCurseStacks), postfix: nameof(OnPlayerChangedCovenants))
           & Patch(typeof(MainMenuManager), nameof(MainMenuManager.OnNetworkSpawn),
                prefix: nameof(BeforeLobbySpawn), postfix: nameof(AfterLobbySpawn));

        if (ok) Log.Msg("ready — remembering: " + Describe());
    }

    /// <summary>
    /// Prefix and postfix are method names looked up on this class, so renaming a hook method means
    /// updating its nameof here. A target method that cannot be found is turned into an exception
    /// and reported like a patching error.
    /// </summary>
    bool Patch(Type type, string method, string prefix = null, string postfix = null)
    {
        try
        {
            var m = AccessTools.Method(type, method)
                    ?? throw new MissingMethodException($"{type.Name}.{method} not found");
            HarmonyInstance.Patch(m,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(RememberMissionSetupMod), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(RememberMissionSetupMod), postfix));
            return true;
        }
        catch (Exception e)
        {
            Log.Error($"failed to hook {type.Name}.{method}, mod disabled: {e.Message}");
            return false;
        }
    }


    // ---- remember the last lobby pick ----

    // host picks the Realm or Threat Level
    static void OnLobbyRealmOrThreatChanged(MainMenuManager __instance)
    {
        // Restoring can set realm or threat, which would run this postfix and save the values
        // being restored.
        if (_restoring) return; // may fire while we set things back
        try
        {
            // Only a spawned host records the pick; on clients these changes are ignored.
            if (__instance == null || !__instance.IsSpawned || !__instance.IsHost) return;
            var world = __instance.CurrentWorld.Value.ToString();
            var difficulty = __instance.CurrentDifficulty.Value.ToString();
            // Skips the write and file save when both values already match.
            if (SavedRealm.Value == world && SavedThreat.Value == difficulty) return;
            SavedRealm.Value = world;
            SavedThreat.Value = difficulty;
            _category.SaveToFile(false);
        }
        catch (Exception e) { Log.Warning("save realm/threat level: " + e.Message); }
    }

    // player toggles a covenant
    static void OnPlayerChangedCovenants()
    {
        // Serves as the postfix for both selectors and rereads the player's full active lists, so
        // each save holds the whole current state rather than just the toggled covenant. An active
        // modifier X at 2 stacks is stored as "X:2"; zero-stack entries are left out.
        if (_restoring) return;
        try
        {
            var player = GetLocalPlayer();
            if (player == null) return;

            var enabled = new List<string>();
            var modifiers = player.GetActiveModifiers();
            if (modifiers != null)
                foreach (var m in modifiers)
                    if (m != null && m.StackNumber > 0)
                        enabled.Add($"{m.ModifierIdentifier}:{m.StackNumber}");

            var trials = new List<string>();
            var curses = player.GetActiveCurses();
            if (curses != null)
                foreach (var c in curses)
                    if (c != null && c.StackNumber > 0)
                        trials.Add($"{c.CurseIdentifier}:{c.StackNumber}");

            SavedCovenants.Value = string.Join(",", enabled);
            SavedTrials.Value = string.Join(",", trials);
            HasSnapshot.Value = true;
            _category.SaveToFile(false);
        }
        catch (Exception e) { Log.Warning("save: " + e.Message); }
    }

    // ---- restore onto the lobby that just spawned ----

    static void BeforeLobbySpawn()
    {
        // _trialsRestored is cleared first so a failed or skipped restore never triggers a sync
        // from an earlier spawn. The finally resets _restoring on every exit, including the early
        // returns.
        _trialsRestored = false;
        _restoring = true;
        try
        {
            // Realm and Threat are restored even before any covenant snapshot exists; covenants
            // also need an initialized local player.
            RestoreRealmAndThreat();
            if (!HasSnapshot.Value) return;
            var player = GetLocalPlayer();
            if (player == null || !player.IsInitialized) return;
            if (RememberCovenantsEntry.Value) RestoreCovenants(player);
            if (RememberTrialsEntry.Value) _trialsRestored = RestoreTrials(player);
        }
        catch (Exception e) { Log.Warning("restore: " + e.Message); }
        finally { _restoring = false; }
    }

    // once the lobby has spawned, send it the restored trial covenants
    static void AfterLobbySpawn(MainMenuManager __instance)
    {
        // The flag is cleared before syncing, so a failed sync is not attempted again on the next
        // spawn.
        if (!_trialsRestored) return;
        _trialsRestored = false;
        try
        {
            var player = GetLocalPlayer();
            if (player != null && __instance != null && __instance.IsSpawned)
                __instance.SyncCurseStatus(player.GetActiveCurseLevel(), player.HasActivatedTinyModeCurse());
        }
        catch (Exception e) { Log.Warning("sync trial covenants: " + e.Message); }
    }

    /// <summary>
    /// An empty or unknown saved name fails TryParse and leaves that preference as it was.
    /// </summary>
    static void RestoreRealmAndThreat()
    {
        var prefs = SingletonPersistent<RunSetupPreferences>.Instance;
        if (prefs == null) return;
        if (RememberRealmEntry.Value && Enum.TryParse(SavedRealm.Value, out World world))
            prefs.SetPreferredWorld(world);
        if (RememberThreatEntry.Value && Enum.TryParse(SavedThreat.Value, out Difficulty difficulty))
            prefs.SetPreferredDifficulty(difficulty);
    }

    /// <summary>
    /// Each part is "Name" or "Name:Level"; an unknown name is skipped, a missing or unparsable
    /// level counts as 1, a level of zero or less is dropped, and a repeated name keeps its last
    /// level. For example "A:2,B" wants A at 2 and B at 1.
    /// </summary>
    static void RestoreCovenants(LocalPlayer player)
    {
        var wanted = new Dictionary<ModifierIdentifier, int>();
        foreach (var part in Split(SavedCovenants.Value))
        {
            var kv = part.Split(':');
            if (!Enum.TryParse(kv[0], out ModifierIdentifier id)) continue;
            var stacks = kv.Length > 1 && int.TryParse(kv[1], out var s) ? s : 1;
            if (stacks > 0) wanted[id] = stacks;
        }

        // save for next launch
        var prefs = SingletonPersistent<RunSetupPreferences>.Instance;
        // Only the modifier ids go into the game's preferences; their stack counts are not stored
        // there.
        if (prefs != null)
        {
            var ids = new Il2CppSystem.Collections.Generic.List<ModifierIdentifier>();
            foreach (var id in wanted.Keys) ids.Add(id);
            prefs.SetPreferredModifiers(ids);
        }

        var list = player.GetActiveModifiers();
        if (list == null) return;

        // drop what isn't wanted, then set the stacks of the rest
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var m = list[i];
            if (m == null || !wanted.ContainsKey(m.ModifierIdentifier)) list.RemoveAt(i);
        }
        foreach (var (id, stacks) in wanted)
        {
            ModifierSelection existing = null;
            foreach (var m in list) if (m.ModifierIdentifier == id) { existing = m; break; }
            // A modifier already in the list keeps its object and gets the new stack count; a
            // missing one is appended.
            if (existing != null) existing._StackNumber_k__BackingField = stacks;
            else list.Add(new ModifierSelection { _ModifierIdentifier_k__BackingField = id, _StackNumber_k__BackingField = stacks });
        }
        player.SetActiveModifiers(list);
    }

    /// <summary>
    /// Returns true only when it replaced the active trials, which tells AfterLobbySpawn to sync.
    /// Entries must be exactly "Name:Level". A level above the unlocked stacks is cut down (saved 5
    /// with 3 unlocked gives 3), but when no config is found or it reports zero unlocked, the saved
    /// level is kept.
    /// </summary>
    static bool RestoreTrials(LocalPlayer player)
    {
        var wanted = new Dictionary<CurseIdentifier, int>();
        foreach (var part in Split(SavedTrials.Value))
        {
            var kv = part.Split(':');
            if (kv.Length != 2 || !Enum.TryParse(kv[0], out CurseIdentifier id) || !int.TryParse(kv[1], out var stacks)) continue;
            var config = CurseConfigurationRepository.Get(id);
            var unlocked = config != null ? config.GetUnlockedStacks() : 0;
            if (unlocked > 0) stacks = Math.Min(stacks, unlocked);
            if (stacks > 0) wanted[id] = stacks;
        }
        var curses = player.GetActiveCurses();
        if (curses == null) return false;

        var active = new Dictionary<CurseIdentifier, int>();
        foreach (var c in curses)
            if (c != null && c.StackNumber > 0)
                active[c.CurseIdentifier] = c.StackNumber;
        // Counts must match and every active trial must have the same level in wanted; active
        // {A:2} against wanted {A:3} counts as different.
        var same = active.Count == wanted.Count;
        foreach (var kv in active)
            if (!wanted.TryGetValue(kv.Key, out var want) || want != kv.Value)
                same = false;
        if (same) return false;

        // The same list object is cleared and refilled, then handed back through SetActiveCurses.
        curses.Clear();
        foreach (var kv in wanted)
            curses.Add(new CurseSelection { _CurseIdentifier_k__BackingField = kv.Key, _StackNumber_k__BackingField = kv.Value });
        player.SetActiveCurses(curses);
        Log.Msg($"restored trial covenants (level {player.GetActiveCurseLevel()})");
        return true;
    }

    static LocalPlayer GetLocalPlayer()
    {
        // An exception from the singleton lookup becomes null, which every caller treats as no
        // player.
        try { return SingletonPersistent<LocalPlayer>.Instance; } catch { return null; }
    }

    /// <summary>
    /// Null becomes an empty list; parts are trimmed and empty ones dropped, so " A:1 , ,B:2"
    /// yields "A:1" and "B:2".
    /// </summary>
    static IEnumerable<string> Split(string value) =>
        (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Used for the startup log line; covenants and trials appear as their raw "Name:Level" parts.
    /// </summary>
    static string Describe()
    {
        var parts = new List<string>();
        if (SavedRealm.Value != "") parts.Add("Realm " + SavedRealm.Value);
        if (SavedThreat.Value != "") parts.Add("Threat " + SavedThreat.Value);
        parts.AddRange(Split(SavedCovenants.Value));
        parts.AddRange(Split(SavedTrials.Value));
        return parts.Count == 0 ? "nothing yet (pick a setup in the lobby)" : string.Join(", ", parts);
    }
}
