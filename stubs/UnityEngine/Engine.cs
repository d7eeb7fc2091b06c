// Stand-in for the Unity engine's player loop: the host runs one frame at a time. Each frame
// loads pending scenes, runs Update, resumes coroutines, runs OnGUI, resumes end-of-frame
// coroutines and destroys what Destroy scheduled. Not a Unity API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal class SceneData
    {
        public readonly string name;
        public readonly List<GameObject> roots = new List<GameObject>();
        public SceneData(string name) { this.name = name; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int yieldedFrame;
        internal float resumeAt;
    }

    public static class Engine
    {
        internal static readonly List<SceneData> scenes = new List<SceneData>();
        internal static SceneData activeScene;
        internal static readonly SceneData dontDestroyScene = new SceneData("DontDestroyOnLoad");
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float time)> destroyQueue = new List<(Object, float)>();
        private static int frameCount;

        public static void Frame(float deltaTime)
        {
            frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            SceneManager.LoadPendingScenes();
            foreach (var behaviour in Behaviours()) Call(behaviour, "Update");
            ResumeCoroutines(false);
            GUI.BeginFrame();
            // OnGUI runs once per frame here; Unity calls it at least twice per frame, once for
            // layout and once for repaint, and again for each input event.
            foreach (var behaviour in Behaviours()) Call(behaviour, "OnGUI", true);
            GUI.EndFrame();
            ResumeCoroutines(true);
            foreach (var entry in destroyQueue.Where(e => e.time <= Time.time).ToList())
            {
                destroyQueue.Remove(entry);
                DestroyNow(entry.obj);
            }
            Input.EndFrame();
        }

        internal static IEnumerable<GameObject> AllGameObjects() =>
            scenes.Append(dontDestroyScene).SelectMany(s => s.roots.ToList()).SelectMany(Hierarchy);

        private static IEnumerable<GameObject> Hierarchy(GameObject go) =>
            new[] { go }.Concat(go.transform.children.ToList().SelectMany(c => Hierarchy(c.gameObject)));

        private static List<MonoBehaviour> Behaviours() =>
            AllGameObjects().Where(go => go.activeInHierarchy).SelectMany(go => go.GetComponents<MonoBehaviour>()).ToList();

        // Unity calls these messages by name, private or public, on enabled behaviours.
        private static void Call(MonoBehaviour behaviour, string message, bool onGui = false)
        {
            // A disabled behaviour gets no message here, Awake included; Unity calls Awake on a
            // disabled behaviour whose GameObject is active.
            if (behaviour.destroyed || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) return;
            for (var type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null) continue;
                if (onGui) GUI.skin = null;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {e.InnerException}"); }
                return;
            }
        }

        internal static void Awaken(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var behaviour in go.GetComponents<MonoBehaviour>().Where(b => !b.awoken))
            {
                behaviour.awoken = true;
                // Only Awake is sent when an object appears. OnEnable and Start are never called
                // by this loop, unlike Unity, which calls both.
                Call(behaviour, "Awake");
            }
            foreach (Transform child in go.transform) Awaken(child.gameObject);
        }

        internal static void Destroy(Object obj, float delay) => destroyQueue.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                foreach (var behaviour in go.GetComponents<MonoBehaviour>().Where(b => b.awoken)) Call(behaviour, "OnDestroy");
                foreach (var component in go.components) component.destroyed = true;
                go.transform.Detach();
                go.MoveToScene(null);
            }
            obj.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine c)
        {
            bool running;
            try { running = c.routine.MoveNext(); }
            catch (Exception e)
            {
                Console.WriteLine($"[Error  : Unity] {e}");
                running = false;
            }
            if (!running)
            {
                coroutines.Remove(c);
                return;
            }
            c.yieldedFrame = frameCount;
            if (c.routine.Current is WaitForSeconds wait) c.resumeAt = Time.time + wait.seconds;
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToList())
            {
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy)
                {
                    coroutines.Remove(c);
                    continue;
                }
                bool ready = c.routine.Current switch
                {
                    WaitForEndOfFrame _ => endOfFrame,
                    _ when endOfFrame => false,
                    WaitForSeconds _ => Time.time >= c.resumeAt,
                    WaitUntil until => until.predicate(),
                    AsyncOperation op => op.isDone,
                    _ => frameCount > c.yieldedFrame,
                };
                if (ready) Step(c);
            }
        }
    }

    public sealed class WaitForEndOfFrame { }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }
}
