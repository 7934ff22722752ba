// Stand-in for the parts of Unity's engine (UnityEngine) that MoonTiers, the game stand-in and the
// example host call: objects and the lookup over every object that exists, components, coroutines
// on a game clock that the host advances, Mathf, Random and scene loading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> all = new List<Object>();
        static int lastId;
        readonly int id;

        public Object()
        {
            lock (all) { id = ++lastId; all.Add(this); }
        }

        public string name { get; set; }

        public int GetInstanceID() => id;

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            lock (all) return all.OfType<T>().ToArray();
        }
    }

    public static class Resources
    {
        /// <summary>Every object of the type, loaded assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name, gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject != null ? gameObject.GetComponent<T>() : default;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first wait; the rest runs as the game clock passes.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Time.Run(routine);
            return new Coroutine();
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>The game clock. It moves only when the host advances it.</summary>
    public static class Time
    {
        static readonly List<(float At, IEnumerator Routine)> waiting = new List<(float, IEnumerator)>();

        public static float time { get; private set; }

        internal static void Run(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                if (routine.Current is WaitForSeconds wait)
                {
                    waiting.Add((time + wait.Seconds, routine));
                    return;
                }
            }
        }

        /// <summary>Moves the clock on, running each coroutine whose wait ends on the way, in time order.</summary>
        public static void Advance(float seconds)
        {
            float end = time + seconds;
            while (waiting.Count > 0)
            {
                var next = waiting.OrderBy(w => w.At).First();
                if (next.At > end) break;
                waiting.Remove(next);
                time = next.At;
                Run(next.Routine);
            }
            time = end;
        }
    }

    public static class Application
    {
        /// <summary>Where the saves live; the host sets it.</summary>
        public static string persistentDataPath { get; set; } = "";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        /// <summary>Halves go to the even number, as in Unity.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static bool Approximately(float a, float b)
            => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        /// <summary>max is left out; with max at or below min, min comes back.</summary>
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The scene's objects are the host's to make; loading one tells whoever listens.</summary>
        public static void LoadScene(string sceneName)
        {
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
