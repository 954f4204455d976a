// Stand-in host: does the part of BepInEx and the game. It loads the plug-in through the chainloader
// stand-in, with the local player and the run setup preferences in place, then reads one command a
// line from standard input and runs one frame (1 s of game time) after each; at the end of input
// the game quits.

using System;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using RememberMissionSetup.BepInExPlugin;
using UnityEngine;

// Sets up the player, the preferences and the three selector pages that the commands act on, then
// loads the plug-in. Each command word is mapped to a game call, and a bad or missing argument
// prints the message instead; realm and threat act on the lobby made by the last lobby command.
var player = new LocalPlayer { IsInitialized = true };
SingletonPersistent<LocalPlayer>.Instance = player;
SingletonPersistent<RunSetupPreferences>.Instance = new RunSetupPreferences();
var covenantsPage = new ModifiersSelector();
var trialsPage = new CursesSelector();
var indulgencesPage = new IndulgencesSelector { enabled = false };
MainMenuManager lobby = null;
IL2CPPChainloader.Instance.LoadPlugin(typeof(Plugin));

for (string line; (line = Console.ReadLine()) != null;)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try { Run(words); }
    catch (ArgumentException e) { Console.WriteLine(e.Message); }
    GameLoop.Step(1f);
}
GameLoop.Quit();

void Run(string[] words)
{
    switch (words[0])
    {
        case "lobby":
            lobby = new MainMenuManager { IsSpawned = true, IsHost = true };
            lobby.OnNetworkSpawn();
            break;
        case "realm":
        {
            var (world, previous) = (Arg<World>(words), Lobby().CurrentWorld.Value);
            lobby.CurrentWorld.Value = world;
            lobby.OnCurrentWorldChanged(previous, world);
            break;
        }
        case "threat":
        {
            var (difficulty, previous) = (Arg<Difficulty>(words), Lobby().CurrentDifficulty.Value);
            lobby.CurrentDifficulty.Value = difficulty;
            lobby.OnCurrentDifficultyChanged(previous, difficulty);
            break;
        }
        case "covenant": covenantsPage.SetModifierStacks(Arg<ModifierIdentifier>(words), Number(words, 2)); break;
        case "trial": trialsPage.SetCurseStacks(Arg<CurseIdentifier>(words), Number(words, 2)); break;
        case "unlock": CurseConfigurationRepository.Get(Arg<CurseIdentifier>(words)).UnlockedStacks = Number(words, 2); break;
        case "gold": player.Gold = Number(words, 1); break;
        case "indulgences" when words.Length == 2 && words[1] is "open" or "close":
            indulgencesPage.enabled = words[1] == "open";
            break;
        case "buy":
            var id = Arg<IndulgenceId>(words);
            if (!new IndulgencePurchaseService(new ILocalPlayer(player.Pointer)).Buy(id))
                Console.WriteLine($"cannot buy {id}: not enough gold or no room");
            break;
        case "spell": player.SetStartingSpellOverride(Arg<SpellType>(words)); break;
        case "mission": player.indulgenceManager.ClearIndulgences(); break;
        case "show":
            Console.WriteLine($"realm: {lobby?.CurrentWorld.Value.ToString() ?? "none"}");
            Console.WriteLine($"threat: {lobby?.CurrentDifficulty.Value.ToString() ?? "none"}");
            Console.WriteLine("covenants: " + string.Join(",", player.GetActiveModifiers().Select(m => $"{m.ModifierIdentifier}:{m.StackNumber}")));
            Console.WriteLine("trials: " + string.Join(",", player.GetActiveCurses().Select(c => $"{c.CurseIdentifier}:{c.StackNumber}")));
            Console.WriteLine(lobby?.CurseStatus is { } sent ? $"trial sync: level {sent.Level}, tiny {sent.TinyMode}" : "trial sync: none");
            Console.WriteLine("indulgences: " + string.Join(",", player.GetIndulgences().Select(i => $"{i.Id}:{i.StackCount}")));
            Console.WriteLine($"starting spell: {player.indulgenceManager.StartingSpellOverride?.ToString() ?? "none"}");
            Console.WriteLine($"gold: {player.Gold}");
            break;
        default: throw new ArgumentException($"unknown command: {string.Join(" ", words)}");
    }
}

MainMenuManager Lobby() => lobby ?? throw new ArgumentException("no lobby: type lobby first");

T Arg<T>(string[] words) where T : struct, Enum =>
    words.Length > 1 && Enum.TryParse(words[1], true, out T value) && Enum.IsDefined(value) ? value
        : throw new ArgumentException($"{words[0]}: expected one of {string.Join(", ", Enum.GetNames<T>())}");

int Number(string[] words, int at) =>
    words.Length > at && int.TryParse(words[at], out var n) ? n : throw new ArgumentException($"{words[0]}: expected a number");
