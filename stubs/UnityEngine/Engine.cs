// Stand-in for Unity's player loop and Time (the real engine is not available here). Engine.Step is
// the host's one entry: it runs a frame of Start, Update, coroutines, LateUpdate and destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// No timeScale exists here, so unscaled time and delta always equal the scaled ones; in
        /// Unity they differ once Time.timeScale is changed.
        /// </summary>
        public static float unscaledTime { get { return time; } }
        public static float unscaledDeltaTime { get { return deltaTime; } }
    }

    public static class Engine
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        /// <summary>Exceptions thrown by the behaviours' messages and coroutines, as Unity would log them.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>Runs one frame of the given length.</summary>
        public static void Step(float seconds = 1f / 90f)
        {
            Time.frameCount++;
            Time.deltaTime = seconds;
            Time.time += seconds;
            // No FixedUpdate is ever sent here; Unity's player loop also runs fixed physics steps.
            List<Behaviour> behaviours = ActiveBehaviours();
            foreach (Behaviour b in behaviours)
            {
                if (b is MonoBehaviour mb && !mb.m_Started && b.isActiveAndEnabled)
                {
                    mb.m_Started = true;
                    Send(b, "Start");
                }
            }
            foreach (Behaviour b in behaviours)
                if (b && b.isActiveAndEnabled) Send(b, "Update");
            foreach (Coroutine co in Coroutines.ToArray()) Advance(co);
            Coroutines.RemoveAll(c => c.Done);
            foreach (Behaviour b in ActiveBehaviours())
                if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            while (PendingDestroy.Count > 0)
            {
                Object o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (o) o.DestroyNow();
            }
        }

        /// <summary>Runs frames until the given time has passed.</summary>
        public static void Run(float seconds, float frame = 1f / 90f)
        {
            for (float t = 0f; t < seconds; t += frame) Step(frame);
        }

        /// <summary>Destroys every object and starts time again (for tests).</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.Live.ToArray())
                if (go && go.transform.parent == null) go.DestroyNow();
            GameObject.Live.Clear();
            PendingDestroy.Clear();
            Coroutines.Clear();
            Errors.Clear();
            Time.frameCount = 0;
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        private static List<Behaviour> ActiveBehaviours()
        {
            var list = new List<Behaviour>();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components)
                    if (c is Behaviour b) list.Add(b);
            }
            return list;
        }

        /// <summary>Calls a message such as Update on the object, if its type declares it.</summary>
        internal static void Send(object target, string message)
        {
            Type type = target.GetType();
            string key = type.FullName + "." + message;
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        private static void Report(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine(e);
        }

        /// <summary>Steps a coroutine once, unless what it waits for is not over yet.</summary>
        internal static void Advance(Coroutine co)
        {
            if (co.Done || co.Frame == Time.frameCount) return;
            co.Frame = Time.frameCount;
            if (!co.Owner || !co.Owner.gameObject.activeInHierarchy)
            {
                co.Done = true;
                return;
            }
            if (co.Waiting is float until && Time.time < until) return;
            if (co.Waiting is Coroutine inner && !inner.Done) return;
            co.Waiting = null;
            while (co.Routines.Count > 0)
            {
                IEnumerator top = co.Routines.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Report(e);
                    co.Done = true;
                    return;
                }
                if (!more)
                {
                    co.Routines.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.Routines.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds w) co.Waiting = Time.time + w.Seconds;
                else if (y is Coroutine c) co.Waiting = c;
                return;
            }
            co.Done = true;
        }
    }
}
