/*
 * Each delegate that the given assembly added to three static Run events is wrapped in a try/catch
 * that logs and swallows its exception, so the handlers after it in the invocation list still run.
 * Install reads each event's private static backing field by reflection, rebuilds the invocation
 * list with a wrapper at the original's position, and records each pair in a shared list. Restore
 * uses that list to put the originals back, then empties it. Install returns how many delegates it
 * wrapped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using RoR2;

namespace InfernoSkinFix
{
    /// <summary>
    /// Keeps a throw in one mod's Run.onRunStartGlobal / onRunDestroyGlobal /
    /// Run.onRunSetRuleBookGlobal handler from stopping the rest of the invocation list.
    /// Install() swaps that mod's delegates for try/catch wrappers in place, and Restore()
    /// puts the originals back.
    /// </summary>
    internal static class RunEventGuard
    {
        /// <summary>
        /// Restore finds the wrapper's slot by the Wrapper reference, then writes Original into
        /// that slot of Field.
        /// </summary>
        private sealed class Wrapped
        {
            public FieldInfo Field;
            public Delegate Wrapper;
            public Delegate Original;
        }

        private static readonly List<Wrapped> wrapped = new List<Wrapped>();

        public static int Install(Assembly inferno)
        {
            // Returns the sum over the three events. For example, two start handlers, one destroy
            // handler and no rulebook handler give 3.
            return Wrap<Action<Run>>("onRunStartGlobal", inferno, inner => run =>
                Guard(inner, "Run start", () => inner(run)))
                 + Wrap<Action<Run>>("onRunDestroyGlobal", inferno, inner => run =>
                Guard(inner, "Run destroy", () => inner(run)))
                 + Wrap<Action<Run, RuleBook>>("onRunSetRuleBookGlobal", inferno, inner => (run, book) =>
                Guard(inner, "Run rulebook", () => inner(run, book)));
        }

        /// <summary>
        /// Nothing is rethrown, so the event's own invocation goes on to the next delegate.
        /// </summary>
        private static void Guard(Delegate inner, string what, Action call)
        {
            try { call(); }
            catch (Exception e)
            {
                CompatLog.Error($"Inferno's {what} handler ({inner.Method.DeclaringType?.FullName}.{inner.Method.Name}) " +
                                $"threw; contained so that the rest of {what} continues: {e}");
            }
        }

        private static int Wrap<T>(string eventName, Assembly owner, Func<T, T> makeWrapper) where T : Delegate
        {
            FieldInfo field = typeof(Run).GetField(eventName, BindingFlags.Static | BindingFlags.NonPublic);
            // The type must match exactly, because each entry is cast to T and the combined list
            // is written back into this field.
            if (field == null || field.FieldType != typeof(T))
            {
                CompatLog.Warning($"Run.{eventName} has no backing field of type {typeof(T).Name}; its Inferno handlers are not guarded");
                return 0;
            }
            // A null field means the event has no subscribers, so it returns 0 without a warning.
            if (!(field.GetValue(null) is Delegate whole)) return 0;

            var list = whole.GetInvocationList();
            var count = 0;
            for (var i = 0; i < list.Length; i++)
            {
                // A delegate with no declaring type is left unwrapped.
                if (list[i].Method.DeclaringType?.Assembly != owner) continue;
                // GetInvocationList returns a separate array, so the event is unchanged until
                // SetValue runs.
                var wrapper = makeWrapper((T)list[i]);
                wrapped.Add(new Wrapped { Field = field, Wrapper = wrapper, Original = list[i] });
                list[i] = wrapper;
                count++;
            }
            // One Combine in place of a separate -= and += per delegate, so the order is kept.
            if (count > 0) field.SetValue(null, Delegate.Combine(list));
            return count;
        }

        /// <summary>Put the wrapped delegates back in place of their wrappers.</summary>
        public static void Restore()
        {
            foreach (Wrapped w in wrapped)
            {
                if (!(w.Field.GetValue(null) is Delegate whole)) continue;
                var list = whole.GetInvocationList();
                // If the wrapper is no longer in the list, this entry is skipped and its original
                // is not re-added.
                var at = Array.IndexOf(list, w.Wrapper);
                if (at < 0) continue;
                list[at] = w.Original;
                // The field is written per entry, so a later entry for the same field sees the
                // earlier restores.
                w.Field.SetValue(null, Delegate.Combine(list));
            }
            wrapped.Clear();
        }
    }
}
