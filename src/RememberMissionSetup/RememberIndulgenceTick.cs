using UnityEngine;

namespace RememberMissionSetup;

internal static partial class RememberIndulgence
{
    // Runs from OnUpdate, at most about once a second of game time.
    internal static void Tick()
    {
        if (!Enabled.Value || Time.time < _next) return;
        _next = Time.time + 1f;
        var player = SingletonPersistent<LocalPlayer>.Instance;
        if (player == null || !player.IsInitialized) return;

        // The cleared event fires when the game clears the indulgences at the end of a mission;
        // a new manager gets the handler too.
        var manager = player.indulgenceManager;
        if (manager != null && manager.Pointer != _subscribed)
        {
            _onCleared ??= (System.Action)(() => _pending = true);
            manager.add_OnIndulgencesCleared(_onCleared);
            _subscribed = manager.Pointer;
        }

        if (_pending)
        {
            _pending = false;
            Restore(player);
        }
        else if (SelectorOpen()) Snapshot(player);
    }

    /// <summary>
    /// The spell picked for "Start With Any Spell" while that indulgence is held; -1 when none.
    /// </summary>
    static int StartingSpell(IndulgenceManager manager) =>
        manager != null && manager.GetStackCount(IndulgenceId.E00TravelingIndulgences_3StartWithAnySpell) > 0
            && manager.StartingSpellOverride is { } spell ? (int)spell : -1;
}
