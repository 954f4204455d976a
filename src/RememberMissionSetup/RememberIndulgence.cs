/*
 * Stores the last indulgence picks in two hidden preference entries and restores them. Snapshot
 * writes each held indulgence with more than zero stacks as "Id:stacks" along with the
 * starting-spell pick, and Restore parses that string and buys each id until the player holds the
 * saved count, stopping per id when a purchase is refused. A separate boolean entry, Enabled, is
 * created beside them. SelectorOpen checks the scene for an active IndulgencesSelector.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Unity.Netcode;

namespace RememberMissionSetup;

// Buys the indulgences picked in the last mission again, at full price;
// those that can't be afforded are skipped.
internal static partial class RememberIndulgence
{
    internal static MelonPreferences_Entry<bool> Enabled;
    static MelonPreferences_Entry<string> Saved;   // "E01:3,E10:1"
    static MelonPreferences_Entry<int> SavedSpell; // saved "Start With Any Spell" pick (-1 = none)

    static nint _subscribed = 0;
    static bool _pending;
    static float _next;
    static Il2CppSystem.Action _onCleared;

    internal static void Init(MelonPreferences_Category category)
    {
        Enabled = category.CreateEntry("RememberIndulgence", false, "Remember Indulgence",
            "After a mission, buy the indulgences you had picked again (full price; skipped if you can't afford them)");
        Saved = category.CreateEntry("SavedIndulgences", "", "Saved Indulgences", "Last picked indulgences (id:stacks)", is_hidden: true);
        SavedSpell = category.CreateEntry("SavedStartingSpell", -1, "Saved Starting Spell", "Spell picked for Start With Any Spell", is_hidden: true);
    }

    /// <summary>
    /// Returns false when no selector exists or none is both active and enabled.
    /// </summary>
    static bool SelectorOpen()
    {
        // is an indulgence selector page open
        foreach (var s in UnityEngine.Object.FindObjectsOfType<IndulgencesSelector>())
            if (s != null && s.isActiveAndEnabled) return true;
        return false;
    }

    /// <summary>
    /// With E01 at 3 stacks and E10 at 1, the saved string becomes "E01:3,E10:1"; holding none
    /// saves "", which Restore treats as nothing to restore. Both entries are written only when
    /// they differ, so an unchanged snapshot fires no change event.
    /// </summary>
    static void Snapshot(LocalPlayer player)
    {
        var list = new List<string>();
        var inds = player.GetIndulgences();
        for (int i = 0; inds != null && i < inds.Count; i++)
        {
            var s = inds[i];
            if (s != null && s.StackCount > 0) list.Add($"{s.Id}:{s.StackCount}");
        }
        var entry = string.Join(",", list);
        if (Saved.Value != entry) Saved.Value = entry;

        int spell = StartingSpell(player.indulgenceManager);
        if (SavedSpell.Value != spell) SavedSpell.Value = spell;
    }

    /// <summary>
    /// Parts that are not exactly "name:number" or whose name is not an IndulgenceId are skipped.
    /// Stacks already held count toward the target, so running Restore twice does not buy twice:
    /// saved E01:3 with one already held buys two. A null manager counts every id as zero held.
    /// </summary>
    static void Restore(LocalPlayer player)
    {
        if (string.IsNullOrEmpty(Saved.Value)) return;
        var svc = new IndulgencePurchaseService(new ILocalPlayer(player.Pointer));
        var manager = player.indulgenceManager;
        var bought = new List<string>();
        var skipped = new List<string>();
        foreach (var part in Saved.Value.Split(','))
        {
            var kv = part.Split(':');
            if (kv.Length != 2 || !Enum.TryParse(kv[0], out IndulgenceId id) || !int.TryParse(kv[1], out int want)) continue;
            int have = manager != null ? manager.GetStackCount(id) : 0;
            int n = 0;
            for (; have + n < want; n++)
            {
                // The skipped count is what is still missing. With want 3 and have 1, a refusal
                // after one purchase records "E01 x1" as skipped next to "E01 x1" bought.
                if (!svc.CanBuy(id)) { skipped.Add($"{id} x{want - have - n}"); break; }
                svc.Buy(id); // charges gold
            }
            if (n > 0) bought.Add($"{id} x{n}");
            // The saved spell is reapplied only when the player ends up holding this indulgence
            // and a spell was recorded (-1 means none).
            if (id == IndulgenceId.E00TravelingIndulgences_3StartWithAnySpell && have + n > 0 && SavedSpell.Value >= 0)
            {
                player.SetStartingSpellOverride((SpellType)SavedSpell.Value);
                bought.Add($"starting spell {(SpellType)SavedSpell.Value}");
            }
        }
        // Each summary line is logged only when its list has something in it.
        if (bought.Count > 0) RememberMissionSetupMod.Log.Msg("indulgences bought again: " + string.Join(", ", bought));
        if (skipped.Count > 0) RememberMissionSetupMod.Log.Msg("indulgences not bought (not enough gold or no room): " + string.Join(", ", skipped));
    }
}
