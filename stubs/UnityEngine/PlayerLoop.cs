// Stand-in for the Unity engine: the player loop, messages sent by reflection, and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        internal static int frameCount, phase;
        internal static bool quit;
        static bool quitSent;
        static float lastFrame, fixedTime;

        // Runs one frame: Start, FixedUpdate steps, Update, coroutines, LateUpdate, end of frame, destroys.
        // Returns false once Application.Quit has been called (after sending OnApplicationQuit).
        public static bool RunFrame()
        {
            float now = Time.realtimeSinceStartup;
            Time.deltaTime = now - lastFrame;
            lastFrame = now;
            frameCount++;
            foreach (MonoBehaviour b in Live())
            {
                if (!b.started) { b.started = true; Send(b, "Start"); }
            }
            // All due FixedUpdate steps run with no upper limit, whereas Unity caps the catch-up
            // in one frame by Time.maximumDeltaTime.
            for (; fixedTime + Time.fixedDeltaTime <= now; fixedTime += Time.fixedDeltaTime) Broadcast("FixedUpdate");
            Broadcast("Update");
            Resume(false);
            Broadcast("LateUpdate");
            Resume(true);
            foreach (Object o in destroyQueue.ToArray()) o.DestroyNow();
            destroyQueue.Clear();
            if (quit && !quitSent)
            {
                quitSent = true;
                foreach (MonoBehaviour b in behaviours.ToArray()) if (!b.destroyed) Send(b, "OnApplicationQuit");
            }
            return !quit;
        }

        // Empties the scene and the engine's state, for a new run in the same process.
        public static void Reset()
        {
            foreach (GameObject root in roots.ToArray()) root.DestroyNow();
            roots.Clear();
            destroyQueue.Clear();
            behaviours.Clear();
            coroutines.Clear();
            quit = quitSent = false;
            lastFrame = fixedTime = Time.realtimeSinceStartup;
            Application.platform = RuntimePlatform.WindowsPlayer;
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }

        static List<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.FindAll(b => b.gameObject.activeInHierarchy);
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Live())
            {
                if (b.started && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, message);
            }
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            string key = type.FullName + ":" + message;
            MethodInfo method;
            if (!messages.TryGetValue(key, out method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException.ToString());
            }
        }

        internal static void Awaken(MonoBehaviour b)
        {
            behaviours.Add(b);
            b.awoken = true;
            Send(b, "Awake");
            if (!b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        // Sends Awake/OnEnable or OnDisable down a hierarchy whose activeInHierarchy has changed.
        internal static void Activation(GameObject go, bool active, bool root)
        {
            if (!root && !go.activeSelf) return;
            foreach (Component c in go.components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if ((object)b == null || b.destroyed) continue;
                if (!b.awoken) { if (active) Awaken(b); }
                else Send(b, active ? "OnEnable" : "OnDisable");
            }
            foreach (Transform child in go.transform.children.ToArray()) Activation(child.gameObject, active, false);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine(owner, routine);
            co.Step();
            if (!co.done) coroutines.Add(co);
            return co;
        }

        static void Resume(bool endOfFrame)
        {
            int current = ++phase;
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed) { co.done = true; continue; }
                if (co.phase < current && (co.wait is WaitForEndOfFrame) == endOfFrame && co.Ready()) co.Step();
            }
            coroutines.RemoveAll(c => c.done);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal object wait;
        internal bool done;
        internal int phase, frame;
        float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Step()
        {
            phase = PlayerLoop.phase;
            frame = PlayerLoop.frameCount;
            try
            {
                if (!routine.MoveNext()) { done = true; return; }
                wait = routine.Current;
                WaitForSeconds seconds = wait as WaitForSeconds;
                // The wait is timed against realtimeSinceStartup, so Time.timeScale has no effect
                // here, whereas Unity's WaitForSeconds counts scaled game time.
                if (seconds != null) resumeAt = Time.realtimeSinceStartup + seconds.seconds;
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
                done = true;
            }
        }

        internal bool Ready()
        {
            if (wait is WaitForSeconds) return Time.realtimeSinceStartup >= resumeAt;
            if (wait is WWW) return ((WWW)wait).done;
            if (wait is Coroutine) return ((Coroutine)wait).done;
            if (wait is WaitForEndOfFrame) return true;
            return frame < PlayerLoop.frameCount;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame { }
}
