// Stand-in for the Unity engine and Unity.Netcode: live objects, behaviours that get their Unity
// messages each frame, game time, scenes, and a lobby's network state. Not the engine.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public Object(IntPtr pointer = default) : base(pointer) { }
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();
    }

    public class Behaviour : Object
    {
        public Behaviour(IntPtr pointer = default) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer = default) : base(pointer) { }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    /// <summary>
    /// The host's frame step: game time advances, and each live, enabled behaviour gets the Unity
    /// messages it has.
    /// </summary>
    public static class GameLoop
    {
        public static void Step(float seconds)
        {
            Time.time += seconds;
            Send("FixedUpdate", "Update", "LateUpdate", "OnGUI");
        }

        public static void Quit() => Send("OnApplicationQuit");

        static void Send(params string[] messages)
        {
            foreach (var message in messages)
                foreach (var behaviour in Il2CppObjectBase.Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList())
                {
                    // As Unity does, an exception is logged and the other behaviours still run.
                    try { behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null); }
                    catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
                }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static readonly List<string> BuildScenes = new();
        static Scene? _active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        /// <summary>
        /// Loads a scene in place of the one before, which is unloaded first; a scene's build index
        /// is the order in which its name was first loaded.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            if (_active is { } previous) sceneUnloaded?.Invoke(previous);
            if (!BuildScenes.Contains(sceneName)) BuildScenes.Add(sceneName);
            var scene = new Scene { buildIndex = BuildScenes.IndexOf(sceneName), name = sceneName };
            _active = scene;
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}

namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsSpawned { get; set; }
        public bool IsHost { get; set; }
        public virtual void OnNetworkSpawn() { }
    }

    public class NetworkVariable<T>
    {
        public T Value { get; set; }
    }
}
