// A plain stand-in for the Unity engine, which cannot be had here; it is not Unity. It plays the
// engine's part for the launcher's scripts: objects and components with their messages (Awake, Start,
// Update, OnDisable, OnDestroy), the frame loop with its coroutines, time, the player's window and the
// log. Player plays the frames, one at a time with a given deltaTime or at real time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public bool keptAcrossLoads { get; private set; }

        /// <summary>
        /// There are no scenes here, so this only marks the object as kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            target.keptAcrossLoads = true;
        }

        /// <summary>
        /// Calls OnDisable then OnDestroy (on each component of a GameObject) and stops their updates
        /// and coroutines.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (MonoBehaviour component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
                return;
            }
            MonoBehaviour behaviour = (MonoBehaviour)obj;
            if (!Player.behaviours.Remove(behaviour))
            {
                return;
            }
            behaviour.gameObject.components.Remove(behaviour);
            foreach (Coroutine coroutine in Player.coroutines)
            {
                coroutine.done |= coroutine.owner == behaviour;
            }
            Player.Send(behaviour, "OnDisable");
            Player.Send(behaviour, "OnDestroy");
        }
    }

    public class GameObject : Object
    {
        internal List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            Player.behaviours.Add(component);
            Player.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : MonoBehaviour
        {
            foreach (MonoBehaviour component in components)
            {
                if (component is T)
                {
                    return (T)component;
                }
            }
            return null;
        }
    }

    public class MonoBehaviour : Object
    {
        internal bool started;

        public GameObject gameObject { get; internal set; }

        /// <summary>
        /// Runs the routine to its first yield at once; the frames go on with it after their updates.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            Player.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal bool done;
        private readonly IEnumerator routine;
        private int yieldFrame = -1;
        private float resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        /// <summary>
        /// Goes on to the next yield once what it yielded is done. An exception is logged and ends it.
        /// </summary>
        internal void Step()
        {
            try
            {
                if (done || !Ready())
                {
                    return;
                }
                done = !routine.MoveNext();
                yieldFrame = Player.frameCount;
                WaitForSeconds wait = routine.Current as WaitForSeconds;
                if (wait != null)
                {
                    resumeTime = Time.realtimeSinceStartup + wait.seconds;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                done = true;
            }
        }

        private bool Ready()
        {
            object current = routine.Current;
            if (current is WaitForSeconds)
            {
                return Time.realtimeSinceStartup >= resumeTime;
            }
            if (current is CustomYieldInstruction)
            {
                return !((CustomYieldInstruction)current).keepWaiting;
            }
            if (current is Coroutine)
            {
                return ((Coroutine)current).done;
            }
            return Player.frameCount > yieldFrame;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return predicate(); }
        }
    }

    /// <summary>
    /// The host's frame loop: Start once before a component's first Update, Update on every live
    /// component in the order they were added, then the running coroutines.
    /// </summary>
    public static class Player
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int frameCount;

        /// <summary>
        /// Plays one frame of the given length; true while a coroutine is left running.
        /// </summary>
        public static bool Frame(float deltaTime)
        {
            frameCount++;
            Time.deltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (!behaviours.Contains(behaviour))
                {
                    continue;
                }
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
                Send(behaviour, "Update");
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                coroutine.Step();
            }
            coroutines.RemoveAll(coroutine => coroutine.done);
            return coroutines.Count > 0;
        }

        /// <summary>
        /// Plays frames at real time, calling the host back after each, until no coroutine is left
        /// running; then every object is destroyed as at quit.
        /// </summary>
        public static void Run(Action onFrame)
        {
            Stopwatch clock = Stopwatch.StartNew();
            bool running = true;
            while (running)
            {
                Thread.Sleep(10);
                running = Frame((float)clock.Elapsed.TotalSeconds);
                clock.Restart();
                onFrame();
            }
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                Object.Destroy(behaviour);
            }
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                if (method != null)
                {
                    method.Invoke(behaviour, null);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Application
    {
        public static bool runInBackground;
    }

    /// <summary>
    /// The player's window; a test or the host resizes it through SetResolution.
    /// </summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1280;

        public static int height { get; private set; } = 720;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Mathf
    {
        public static float Round(float f)
        {
            return (float)Math.Round(f);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public static Vector3 zero
        {
            get { return new Vector3(); }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
