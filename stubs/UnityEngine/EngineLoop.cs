// Stand-in for the engine's player loop (UnityEngine); not the real engine. The host side calls
// EngineLoop.Step once a frame; Clear drops every live object between tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_messages = new Dictionary<(Type, string, int), MethodInfo>();
        private static bool s_inFrame;
        private static int s_frame;

        /// <summary>One frame: Start where due, FixedUpdate, Update, coroutines, LateUpdate, then destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            s_frame++;
            s_inFrame = true;
            try
            {
                foreach (MonoBehaviour b in s_behaviours.ToArray())
                {
                    if (Runs(b) && !b.m_started)
                    {
                        b.m_started = true;
                        Call(b, "Start");
                    }
                }
                // FixedUpdate runs exactly once per Step, and Time.deltaTime keeps the frame's
                // value there. Unity runs it zero or more times per frame on the fixedDeltaTime
                // clock and reports fixedDeltaTime as deltaTime inside it.
                Phase("FixedUpdate");
                Phase("Update");
                foreach (Coroutine c in s_coroutines.ToArray())
                {
                    if (c.owner.m_destroyed || !c.owner.gameObject.activeInHierarchy)
                    {
                        s_coroutines.Remove(c);
                    }
                    else if (s_frame >= c.resumeFrame && Time.time >= c.resumeTime - 1e-5f && !Advance(c))
                    {
                        s_coroutines.Remove(c);
                    }
                }
                Phase("LateUpdate");
            }
            finally
            {
                s_inFrame = false;
                foreach (Object o in s_pendingDestroy.ToArray()) DestroyNow(o);
                s_pendingDestroy.Clear();
            }
        }

        /// <summary>Destroys every live object and resets the clock and the physics pairs.</summary>
        public static void Clear()
        {
            foreach (MonoBehaviour b in s_behaviours) b.m_destroyed = true;
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_pendingDestroy.Clear();
            Physics.ClearIgnored();
            Time.time = 0f;
            Time.deltaTime = 0f;
            s_frame = 0;
        }

        private static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.m_awake && b.enabled && b.gameObject.activeInHierarchy;

        private static void Phase(string message)
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
            {
                if (Runs(b) && b.m_started) Call(b, message);
            }
        }

        internal static void Register(MonoBehaviour b)
        {
            s_behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Wake(b);
        }

        private static void Wake(MonoBehaviour b)
        {
            if (!b.m_awake)
            {
                b.m_awake = true;
                Call(b, "Awake");
            }
            if (b.enabled && !b.m_destroyed) Call(b, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour b && !b.m_destroyed)
                {
                    if (nowActive) Wake(b);
                    else if (b.m_awake && b.enabled) Call(b, "OnDisable");
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, nowActive);
            }
        }

        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            // Outside a Step the object is destroyed at once. Unity's Destroy always waits until
            // after the current Update loop.
            if (s_inFrame) s_pendingDestroy.Add(obj);
            else DestroyNow(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyNow(c);
                go.transform.parent = null;
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    // Only OnDisable is sent here. Unlike Unity, no OnDestroy message reaches the
                    // behaviour.
                    if (b.m_awake && b.enabled && b.gameObject.activeInHierarchy) Call(b, "OnDisable");
                    s_behaviours.Remove(b);
                }
                if (!(c is Transform)) c.gameObject.components.Remove(c);
            }
            obj.m_destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            if (Advance(c)) s_coroutines.Add(c);
            return c;
        }

        /// <summary>Runs to the next yield; null waits a frame, WaitForSeconds waits game time.</summary>
        private static bool Advance(Coroutine c)
        {
            if (!c.routine.MoveNext()) return false;
            c.resumeFrame = s_frame + 1;
            // Any yielded value other than WaitForSeconds, a nested coroutine included, only waits
            // one frame here. In Unity, yielding a Coroutine waits until that coroutine finishes.
            c.resumeTime = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
            return true;
        }

        internal static void Call(MonoBehaviour b, string message)
        {
            MethodInfo m = Find(b.GetType(), message, 0);
            if (m != null) m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal static void Send(MonoBehaviour b, string message, object value)
        {
            MethodInfo m = Find(b.GetType(), message, 1);
            if (m != null && (value == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(value)))
            {
                m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, new[] { value }, null);
            }
            else
            {
                Call(b, message);
            }
        }

        /// <summary>Messages are found by name, private or public, in the class or its bases.</summary>
        private static MethodInfo Find(Type type, string name, int argCount)
        {
            if (s_messages.TryGetValue((type, name, argCount), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length == argCount)
                    {
                        found = m;
                        break;
                    }
                }
            }
            s_messages[(type, name, argCount)] = found;
            return found;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output here rather than to the Unity console and log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
