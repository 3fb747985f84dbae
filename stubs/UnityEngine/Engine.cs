// Stand-in for Unity's player loop (not Unity itself): the clock, coroutines and the messages
// Awake, Start, LateUpdate and OnDestroy. Engine.RunFrame is the one stand-in-only entry: the start
// calls it where the game would run a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// One frame: the clock advances, new behaviours get Start, coroutines whose wait is over
        /// resume, and enabled behaviours get LateUpdate.
        /// </summary>
        public static void RunFrame(float deltaTime = 0.1f)
        {
            Time.realtimeSinceStartup += deltaTime;
            foreach (MonoBehaviour b in Live())
            {
                if (!b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.owner && Time.realtimeSinceStartup >= c.resumeAt)
                {
                    Step(c);
                }
            }
            foreach (MonoBehaviour b in Live())
            {
                Send(b, "LateUpdate");
            }
        }

        private static IEnumerable<MonoBehaviour> Live() =>
            behaviours.ToArray().Where(b => b && b.enabled && b.gameObject.activeInHierarchy);

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour b)
            {
                behaviours.Add(b);
                Send(b, "Awake");
            }
        }

        internal static void Destroyed(Component component)
        {
            if (component is MonoBehaviour b)
            {
                Send(b, "OnDestroy");
                behaviours.Remove(b);
                coroutines.RemoveAll(c => c.owner == b);
            }
        }

        /// <summary>Runs to the first yield at once, as Unity does.</summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext())
                {
                    coroutines.Remove(c);
                    return;
                }
                c.resumeAt = Time.realtimeSinceStartup
                    + (c.routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
            }
            catch (Exception e)
            {
                coroutines.Remove(c);
                LogException(e);
            }
        }

        /// <summary>Unity calls a message method by name, whatever its access.</summary>
        private static void Send(MonoBehaviour b, string message)
        {
            for (Type type = b.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }
                try
                {
                    method.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
                catch (Exception e)
                {
                    LogException(e);
                }
                return;
            }
        }

        /// <summary>An exception in a message or coroutine is logged and the frame goes on.</summary>
        private static void LogException(Exception e) => Console.WriteLine($"[Error  :Unity Log] {e}");
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
