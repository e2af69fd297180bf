// Stand-in for Unity's engine (UnityEngine), not Unity's code: the life cycle (Awake, Start,
// Update, coroutines, OnDestroy), the frame step that the host and tests call, Time and Input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal class Coroutine
        {
            public MonoBehaviour Owner;
            public IEnumerator Routine;
            public int Frame;
        }

        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static int s_frame;
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        private static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; info == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_methods[(type, method)] = info;
            }
            try
            {
                info?.Invoke(c, null);
            }
            catch (TargetInvocationException ex)
            {
                System.Console.Error.WriteLine($"{type.Name}.{method}: {ex.InnerException}");
            }
        }

        /// <summary>
        /// Awake for every component not yet awake on the objects active in the hierarchy, in
        /// component order.
        /// </summary>
        internal static void Wake(GameObject root)
        {
            foreach (GameObject go in root.SelfAndChildren(false).ToList())
            {
                foreach (Component c in go.m_components.ToList())
                {
                    if (c is MonoBehaviour && !c.m_awake && !c.m_destroyed && go.activeInHierarchy)
                    {
                        c.m_awake = true;
                        Call(c, "Awake");
                    }
                }
            }
        }

        internal static void Dispose(Component c)
        {
            if (c.m_awake && !c.m_destroyed)
            {
                Call(c, "OnDestroy");
            }
            c.m_destroyed = true;
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            return s_objects.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<MonoBehaviour>())
                .Where(b => b.enabled && b.m_awake && !b.m_destroyed).ToList();
        }

        /// <summary>
        /// One frame: Start, Update, coroutines, then the end-of-frame destroys, then the key-down
        /// states are cleared.
        /// </summary>
        public static void Step()
        {
            s_frame++;
            foreach (MonoBehaviour b in LiveBehaviours().Where(b => !b.m_started))
            {
                b.m_started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in LiveBehaviours().Where(b => b.m_started))
            {
                Call(b, "Update");
            }
            // A coroutine resumes on the next frame whatever it yields, unlike Unity, where a
            // yield such as WaitForSeconds decides when it resumes.
            foreach (Coroutine co in s_coroutines.ToList())
            {
                if (co.Owner == null || !co.Owner.gameObject.activeInHierarchy)
                {
                    s_coroutines.Remove(co);
                }
                else if (co.Frame < s_frame && !co.Routine.MoveNext())
                {
                    s_coroutines.Remove(co);
                }
            }
            while (s_pendingDestroy.Count > 0)
            {
                List<Object> pending = s_pendingDestroy.ToList();
                s_pendingDestroy.Clear();
                pending.ForEach(Object.DestroyImmediate);
            }
            Input.s_down.Clear();
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Step();
            }
        }

        /// <summary>
        /// Destroys every object, as when the game quits.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in s_objects.Where(go => go.transform.parent == null).ToList())
            {
                go.DestroyNow();
            }
            s_pendingDestroy.Clear();
            s_coroutines.Clear();
            Input.s_held.Clear();
            Input.s_down.Clear();
        }
    }

    public static class Time
    {
        /// <summary>
        /// This is fixed at 0.02 s every frame, unlike Unity, where deltaTime is the time the last
        /// frame took.
        /// </summary>
        public static float deltaTime => 0.02f;
    }

    public enum KeyCode
    {
        /// <summary>
        /// Only these keys exist here, numbered in order, unlike Unity's KeyCode, where for example
        /// A is 97 and Alpha1 is 49.
        /// </summary>
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8,
        Tab, LeftShift, RightShift, LeftControl, RightControl
    }

    /// <summary>
    /// Press puts a key down for the next frame and holds it until ReleaseAll.
    /// </summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        public static void Press(KeyCode key)
        {
            s_held.Add(key);
            s_down.Add(key);
        }

        public static void ReleaseAll() => s_held.Clear();
    }
}
