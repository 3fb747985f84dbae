/*
 * Inferno's ApplyHooks and UndoHooks are detoured to handlers that either call the originals
 * inside a try/catch, when the hook plan could not be read, or walk the plan themselves. Install
 * builds the plan and passes it to Describe, which attaches each available repair to its matching
 * entry. It then creates both detours. Apply installs run hooks in plan order and removes cleanup
 * hooks. Undo removes run hooks in reverse order and re-adds the cleanup hooks, so the two
 * alternate run by run. Uninstall undoes everything, and its finally block disposes the detours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;

namespace InfernoSkinFix
{
    /// <summary>
    /// Takes over Inferno's Run-hook lifecycle: a tracked replacement of its ApplyHooks/UndoHooks
    /// that swaps in our repairs, and a try/catch so an Inferno error cannot break the whole run.
    /// </summary>
    internal static class SafeHookLifecycle
    {
        /// <summary>
        /// When this is null, both detour handlers call Inferno's original methods.
        /// </summary>
        static InfernoHookPlan plan;
        /// <summary>
        /// Uninstall disposes these to take the detours off Inferno's methods.
        /// </summary>
        static Hook applyDetour, undoDetour;

        // Run hooks installed this run; Undo removes exactly these.
        sealed class InstalledHook
        {
            public string Label;
            /// <summary>
            /// This is either a repair's Disable or a call to the event's remove accessor with the
            /// same handler.
            /// </summary>
            public Action Remove;
        }
        static readonly List<InstalledHook> runHooks = new List<InstalledHook>();

        // Cleanup hooks, kept across runs.
        static readonly Dictionary<HookPlanEntry, InstalledHook> cleanupHooks =
            new Dictionary<HookPlanEntry, InstalledHook>();

        /// <summary>
        /// Apply sets this and Undo clears it. It stops a second Apply from installing the run
        /// hooks twice.
        /// </summary>
        static bool runHooksApplied;
        /// <summary>
        /// This counts accepted Apply calls and is used only in the log summary.
        /// </summary>
        static int infernoRuns;

        public static int RunHookCount => runHooks.Count;
        public static int CleanupHookCount => cleanupHooks.Count;

        public static void Install(InfernoBinding inferno, List<HookReplacement> replacements)
        {
            if (inferno.ApplyHooks == null || inferno.UndoHooks == null)
            {
                CompatLog.Error("Inferno's HookBehavior.ApplyHooks/UndoHooks were not found; " +
                                "Inferno's skill hooks are left to Inferno " +
                                "(the Run start/destroy guard still contains their errors).");
                return;
            }

            // If reading the plan fails, the detours are still created and run in fallback mode.
            try { plan = InfernoHookPlan.Build(inferno.ApplyHooks); }
            catch (Exception e)
            {
                plan = null;
                CompatLog.Error("could not read Inferno's ApplyHooks; falling back to calling " +
                                $"Inferno's originals with errors contained: {e}");
            }
            // Describe has to run before any Apply, because it sets the entry.Replacement values
            // that Apply and Undo read.
            if (plan != null) Describe(plan, replacements);

            try
            {
                // The handlers take only an orig Action, which fits a static method with no
                // parameters.
                applyDetour = new Hook(inferno.ApplyHooks, Method(nameof(OnApplyHooks)));
                undoDetour = new Hook(inferno.UndoHooks, Method(nameof(OnUndoHooks)));
                CompatLog.Info(plan != null
                    ? "replaced Inferno's ApplyHooks/UndoHooks with the tracked hook lifecycle"
                    : "wrapped Inferno's ApplyHooks/UndoHooks (fallback mode, errors contained)");
            }
            catch (Exception e)
            {
                // If the second Hook fails, the first one is disposed, so neither detour stays
                // installed on its own.
                applyDetour?.Dispose();
                applyDetour = null;
                undoDetour = null;
                CompatLog.Error("could not replace Inferno's ApplyHooks/UndoHooks (the Run start/destroy guard still " +
                                $"contains their errors): {e}");
            }
        }

        static MethodInfo Method(string name) => typeof(SafeHookLifecycle)
            .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>Log what every plan entry does: replaced, installed as Inferno's, compatibility-skipped, or cleanup.</summary>
        static void Describe(InfernoHookPlan p, List<HookReplacement> replacements)
        {
            foreach (HookReplacement r in replacements)
            {
                // Only the first entry that matches r.Replaces gets the repair.
                HookPlanEntry found = p.Entries.FirstOrDefault(r.Replaces);
                if (found == null)
                {
                    CompatLog.Warning($"{r.Name} repair: Inferno no longer installs Hooks.{r.InfernoHookName}; repair not needed");
                    continue;
                }
                // An unavailable repair leaves Replacement null. The entry then uses Inferno's
                // hook if it is Compatible and is skipped otherwise.
                if (!r.Available)
                {
                    CompatLog.Error($"{r.Name} repair unavailable ({r.Error}); " +
                                    (found.Compatible ? "Inferno's own hook is used" : "this Inferno hook is skipped"));
                    continue;
                }
                // Apply and Undo install the replacement in place of Inferno's handler for this
                // entry.
                found.Replacement = r;
                CompatLog.Info($"{r.Name} repair ready: {found.TargetName} replaces Inferno's Hooks.{r.InfernoHookName}" +
                               (found.Compatible ? "" : $" (Inferno's version: {found.Incompatibility})"));
            }

            foreach (HookPlanEntry entry in p.Entries)
            {
                if (entry.Replacement == null && !entry.Compatible)
                    CompatLog.Error($"Inferno hook #{entry.Index} skipped, does not fit this game version: {entry.Label}: {entry.Incompatibility}");
                else if (entry.Replacement == null && entry.ObsoleteUses != null)
                    CompatLog.Warning($"Inferno hook #{entry.Index} uses game fields the game marks obsolete " +
                                      $"(they may be empty at runtime): {entry.Label}: {entry.ObsoleteUses}");
                CompatLog.Debug($"plan #{entry.Index} {(entry.Action == HookPlanAction.Install ? "+=" : "-=")} " +
                                (entry.Replacement != null ? "REPLACED" : entry.Compatible ? "ok" : "SKIP") + " " + entry.Label);
            }

            // Skipped is derived as total minus kept minus replaced. For example, 10 installs with
            // 6 kept and 2 replaced give 2 skipped.
            int installs = p.Installs.Count();
            int replaced = p.Installs.Count(e => e.Replacement != null);
            int infernoHooks = p.Installs.Count(e => e.Replacement == null && e.Compatible);
            int cleanups = p.Cleanups.Count();
            int cleanupRepaired = p.Cleanups.Count(e => e.Replacement != null);
            int cleanupKept = p.Cleanups.Count(e => e.Replacement == null && e.Compatible);
            CompatLog.Info($"Inferno hook plan: {p.Entries.Count} ApplyHooks entries ({installs} run hooks, {cleanups} cleanup hooks); " +
                           $"run hooks: {infernoHooks} Inferno + {replaced} replaced by InfernoSkinFix, " +
                           $"{installs - infernoHooks - replaced} skipped; " +
                           $"cleanup hooks: {cleanupKept} Inferno + {cleanupRepaired} replaced by InfernoSkinFix, " +
                           $"{cleanups - cleanupKept - cleanupRepaired} skipped");
        }

        public static void Uninstall()
        {
            try
            {
                // Undo(true) returns before it touches plan, so it also works in fallback mode
                // where plan is null.
                Undo(true);
                // Cleanup hooks are removed only here and in Apply, because Undo(true) leaves them
                // in place.
                foreach (InstalledHook hook in cleanupHooks.Values) TryRemove(hook);
                cleanupHooks.Clear();
            }
            finally
            {
                // This runs even if a removal above throws, so the detours are always disposed.
                applyDetour?.Dispose();
                undoDetour?.Dispose();
                undoDetour = null;
                applyDetour = null;
            }
        }

        static void OnApplyHooks(Action orig)
        {
            try
            {
                // Any exception is logged and swallowed, so the caller's run start goes on. Hooks
                // added before the throw stay in runHooks, and Undo removes them.
                if (plan == null) orig();
                else Apply();
            }
            catch (Exception e)
            {
                CompatLog.Error($"ApplyHooks failed; the run continues without the remaining Inferno skill hooks: {e}");
            }
        }

        static void OnUndoHooks(Action orig)
        {
            try
            {
                if (plan == null) orig();
                else Undo();
            }
            catch (Exception e)
            {
                CompatLog.Error($"UndoHooks failed; the run teardown continues: {e}");
            }
        }

        /// <summary>
        /// Install run hooks for a new run: Inferno's entries in list order, each repaired method
        /// as our replacement. A second Apply while the hooks are installed is refused.
        /// </summary>
        static void Apply()
        {
            // A second Apply with no Undo in between only logs a warning.
            if (runHooksApplied)
            {
                CompatLog.Warning($"ApplyHooks called while {runHooks.Count} Inferno run hooks are still installed; " +
                                  "not installing them twice");
                return;
            }
            // The flag is set before the loop, so a loop stopped partway still counts as applied
            // for Undo.
            runHooksApplied = true;
            infernoRuns++;
            InfernoRepairs.BeginRun();

            var hooksAdded = 0;
            var hooksReplaced = 0;
            var skippedIncompatible = 0;
            var failures = 0;
            var cleanupsRemoved = 0;
            foreach (HookPlanEntry entry in plan.Entries)
            {
                // This removes the cleanup hook that an earlier Undo added. On the first run none
                // is tracked, so nothing happens.
                if (entry.Action == HookPlanAction.RemoveCleanup)
                {
                    if (cleanupHooks.TryGetValue(entry, out InstalledHook removed))
                    {
                        if (TryRemove(removed)) cleanupsRemoved++;
                        // The entry leaves the dictionary even if the removal failed, so the next
                        // Undo adds it again.
                        cleanupHooks.Remove(entry);
                    }
                    continue;
                }
                // A replacement is used before the Compatible check, so a repaired entry is
                // installed even when Inferno's own version does not fit.
                if (entry.Replacement is HookReplacement replacement)
                {
                    if (TryApply(replacement, entry, out InstalledHook installedReplacement))
                    {
                        runHooks.Add(installedReplacement);
                        hooksReplaced++;
                    }
                    else failures++;
                    continue;
                }
                if (!entry.Compatible)
                {
                    skippedIncompatible++;
                    continue;
                }
                if (TryAdd(entry, out InstalledHook installed))
                {
                    runHooks.Add(installed);
                    hooksAdded++;
                }
                else failures++;
            }
            string summary =
                $"ApplyHooks (Inferno run #{infernoRuns}): {hooksAdded} Inferno hooks + {hooksReplaced} InfernoSkinFix replacements installed, " +
                $"{skippedIncompatible} incompatible skipped, {failures} failed; " +
                $"{cleanupsRemoved} cleanup hooks removed";
            // The summary is logged as a warning only when at least one install failed.
            if (failures > 0) CompatLog.Warning(summary);
            else CompatLog.Info(summary);
        }

        /// <summary>
        /// Remove this run's tracked run hooks in reverse order; unless silent, then put back every
        /// cleanup hook that is not installed.
        /// </summary>
        static void Undo(bool silent = false)
        {
            // This keeps the value from before the reset, to pick the log level below.
            var wasApplied = runHooksApplied;
            var removed = 0;
            var failures = 0;
            // Hooks are removed in reverse order of installation.
            for (int i = runHooks.Count - 1; i >= 0; i--)
            {
                if (TryRemove(runHooks[i])) removed++;
                else failures++;
            }
            // The list is cleared even when removals failed, so a failed removal is not retried.
            runHooks.Clear();
            runHooksApplied = false;
            if (silent) return;

            var cleanupsAdded = 0;
            foreach (HookPlanEntry entry in plan.Cleanups)
            {
                // A cleanup hook that is already active is not added again, for example when Undo
                // runs twice without an Apply between.
                if (cleanupHooks.ContainsKey(entry)) continue;
                InstalledHook hook = null;
                // This uses the same precedence as Apply: a replacement first, then Inferno's
                // handler only if the entry is Compatible.
                var added = entry.Replacement is HookReplacement r ? TryApply(r, entry, out hook) : entry.Compatible && TryAdd(entry, out hook);
                if (!added) continue;
                cleanupHooks[entry] = hook;
                cleanupsAdded++;
            }
            // When nothing was applied and nothing failed, the summary is logged only at debug
            // level.
            if (wasApplied || failures > 0)
                CompatLog.Info($"UndoHooks: removed {removed} Inferno run hooks ({failures} failed); {cleanupHooks.Count} cleanup hooks active ({cleanupsAdded} added)");
            else
                CompatLog.Debug($"UndoHooks: no Inferno run hooks were installed this run; {cleanupHooks.Count} cleanup hooks active ({cleanupsAdded} added)");
        }

        static bool TryApply(HookReplacement replacement, HookPlanEntry entry, out InstalledHook hook)
        {
            hook = null;
            // If Enable throws, the hook is not tracked and the caller counts it as a failure.
            try { replacement.Enable(); }
            catch (Exception e)
            {
                CompatLog.Error($"could not install the {replacement.Name} repair on {entry.TargetName}: {e.GetType().Name}: {e.Message}");
                return false;
            }
            hook = new InstalledHook { Label = $"{entry.TargetName} <- InfernoSkinFix {replacement.Name}", Remove = replacement.Disable };
            return true;
        }

        static bool TryAdd(HookPlanEntry entry, out InstalledHook hook)
        {
            hook = null;
            // This calls the event's static add accessor with Inferno's handler. The remove
            // closure below passes the same handler back.
            try { entry.AddAccessor.Invoke(null, new object[] { entry.Handler }); }
            catch (Exception e)
            {
                // Reflection invocation wraps the handler's exception in a
                // TargetInvocationException, so the inner exception is logged instead.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                CompatLog.Error($"Inferno hook #{entry.Index} could not be installed and is skipped ({entry.Label}): {inner.GetType().Name}: {inner.Message}");
                return false;
            }
            hook = new InstalledHook { Label = entry.Label, Remove = () => entry.RemoveAccessor.Invoke(null, new object[] { entry.Handler }) };
            return true;
        }

        static bool TryRemove(InstalledHook hook)
        {
            // A failed removal is logged and reported as false. It never throws to the caller.
            try { hook.Remove(); return true; }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                CompatLog.Error($"could not remove {hook.Label}: {inner.GetType().Name}: {inner.Message}");
                return false;
            }
        }
    }
}
