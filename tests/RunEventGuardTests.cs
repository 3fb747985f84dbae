/*
 * Tests the guard Inferno places around its own Run rulebook handlers. A throwing Inferno handler
 * is caught and logged in its place in the invocation list, handlers added before and after it
 * still run, and handlers from other assemblies still throw normally. Handlers are subscribed
 * around Load so that their order relative to Inferno's is fixed, and unsubscribed in finally
 * because the event is static.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace InfernoSkinFix.Tests
{
    public class RunEventGuardTests : PluginTest
    {
        private readonly List<string> calls = new List<string>();

        /// <summary>Records the handler and whether Inferno's handler had already thrown when it ran.</summary>
        private void Note(string name) => calls.Add($"{name}:{Log.Contains("threw; contained")}");

        private static void SetRuleBook(RuleBook book)
        {
            // A throwaway Run raises the static rulebook event, and the finally destroys it even
            // when a handler throws.
            Run run = new GameObject("Run").AddComponent<Run>();
            try
            {
                run.SetRuleBook(book);
            }
            finally
            {
                Object.Destroy(run);
            }
        }

        [Fact]
        public void ThrowingInfernoHandlerIsContainedInItsPlaceAndLaterHandlersRun()
        {
            Action<Run, RuleBook> before = (r, b) => Note("before"), after = (r, b) => Note("after");
            try
            {
                Load(beforeStart: () => Run.onRunSetRuleBookGlobal += before);
                Run.onRunSetRuleBookGlobal += after;
                // A null rulebook makes Inferno's handler throw a NullReferenceException, so
                // "before" runs while the log has no line yet and "after" runs once it has one.
                SetRuleBook(null);
            }
            finally
            {
                Run.onRunSetRuleBookGlobal -= before;
                Run.onRunSetRuleBookGlobal -= after;
            }
            Assert.Equal(new[] { "before:False", "after:True" }, calls);
            Assert.Contains("Inferno's Run rulebook handler (Inferno.Main.OnRuleBook) threw; contained so that the rest of Run rulebook continues: System.NullReferenceException", Log);
        }

        [Fact]
        public void HandlersOfOtherAssembliesAreNotWrapped()
        {
            Action<Run, RuleBook> foreign = (r, b) => throw new InvalidOperationException("foreign handler");
            Exception thrown;
            try
            {
                Load(beforeStart: () => Run.onRunSetRuleBookGlobal += foreign);
                // The foreign exception must reach the caller, since only the 3 Inferno handlers
                // are wrapped.
                thrown = Record.Exception(() => SetRuleBook(new RuleBook(DifficultyIndex.Hard)));
            }
            finally
            {
                Run.onRunSetRuleBookGlobal -= foreign;
            }
            Assert.Equal("foreign handler", Assert.IsType<InvalidOperationException>(thrown).Message);
            Assert.Contains("guard active for 3 Inferno handler(s)", Log);
        }
    }
}
