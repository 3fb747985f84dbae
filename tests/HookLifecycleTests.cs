/*
 * Defines a small game type, MMHOOK-style On and IL event holders that record each add and remove
 * in a shared list, and an Inferno-style ApplyHooks/UndoHooks pair, then checks how
 * InfernoHookPlan reads those registrations and how SafeHookLifecycle wraps them. The static Calls
 * list is the only record of hook traffic, so each test that reads it clears it before installing.
 * Every Install is paired with Uninstall in a finally block so later tests call the methods' own
 * bodies again. The last test loads the game with repairs switched off and checks that Inferno's
 * own behaviour is left in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EntityStates.MiniMushroom;
using Inferno.Skill_Misc;
using InfernoSkinFix.Example;
using RoR2;
using Xunit;
using Object = UnityEngine.Object;

namespace Xyz
{
    /// <summary>A game type whose methods an Inferno-like ApplyHooks hooks.</summary>
    public class Arena
    {
        /// <summary>
        /// An instance field; the old hook emitted in one test reads it with Ldsfld as if it were
        /// static, which is the mismatch the plan must report.
        /// </summary>
        public int Level;

        public void Fine(int a)
        {
        }
    }
}

namespace On.Xyz
{
    /// <summary>MMHOOK-style events for Xyz.Arena; adding or removing a hook is recorded.</summary>
    public static class Arena
    {
        public delegate void orig_Fine(global::Xyz.Arena self, int a);
        public delegate void hook_Fine(orig_Fine orig, global::Xyz.Arena self, int a);
        public delegate void orig_Gone(global::Xyz.Arena self);
        public delegate void hook_Gone(orig_Gone orig, global::Xyz.Arena self);

        public static event hook_Fine Fine
        {
            // Nothing is attached: the handler's method name is recorded with a + or - prefix, so
            // tests can compare the exact order of installs and removals.
            add => InfernoSkinFix.Tests.HookLifecycleTests.Calls.Add("+" + value.Method.Name);
            remove => InfernoSkinFix.Tests.HookLifecycleTests.Calls.Add("-" + value.Method.Name);
        }

        /// <summary>Its target is gone from the game, so hooking it throws, as MMHOOK's would.</summary>
        public static event hook_Gone Gone
        {
            add => throw new MissingMethodException("Xyz.Arena", "Gone");
            remove => throw new MissingMethodException("Xyz.Arena", "Gone");
        }

        /// <summary>An add_ accessor whose remove_ is missing.</summary>
        public static void add_Lonely(hook_Fine value) => InfernoSkinFix.Tests.HookLifecycleTests.Calls.Add("+" + value.Method.Name);
    }
}

namespace IL.Xyz
{
    public static class Arena
    {
        /// <summary>
        /// Accepts and drops handlers, so an IL registration inside ApplyHooks succeeds at run time
        /// and is only flagged by the plan.
        /// </summary>
        public static event On.Xyz.Arena.hook_Fine Fine
        {
            add { }
            remove { }
        }
    }
}

namespace InfernoSkinFix.Tests
{
    public class HookLifecycleTests : PluginTest
    {
        /// <summary>
        /// Shared by every test in the class and never reset on its own, so tests that read it
        /// clear it first.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();
        /// <summary>
        /// Config text handed to Load that switches InfernoRuntimeRepairs off.
        /// </summary>
        private const string RepairsOff = "[Compatibility]\nInfernoRuntimeRepairs = false";

        /// <summary>Inferno-style ApplyHooks: one entry for each rule of the plan.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ApplyHooks()
        {
            // The plan test expects entries in exactly this order; the lifecycle test relies on
            // First being the only fitting On hook here and on Gone being replaced by a repair of
            // the same name.
            On.Xyz.Arena.Fine -= Cleanup;
            On.Xyz.Arena.Fine += First;
            IL.Xyz.Arena.Fine += First;
            On.Xyz.Arena.add_Lonely(First);
            On.Xyz.Arena.Gone += Gone;
            On.Xyz.Arena.Fine += Loose;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void UndoHooks()
        {
            // Under the tracked lifecycle these removals are replaced by reverse-order removal of
            // what was installed, and Cleanup is added only once however often this runs.
            On.Xyz.Arena.Fine -= First;
            On.Xyz.Arena.Fine += Cleanup;
            On.Xyz.Arena.Gone -= Gone;
        }

        /// <summary>An ApplyHooks without an IL body (a native no-op): its plan cannot be read.</summary>
        [DllImport("libc", EntryPoint = "getpid")]
        internal static extern void NativeApplyHooks();

        private static void Cleanup(On.Xyz.Arena.orig_Fine orig, Xyz.Arena self, int a) => orig(self, a);

        /// <summary>
        /// Passes straight to orig; only the hooks' names and signatures matter to the plan and to
        /// the Calls record.
        /// </summary>
        private static void First(On.Xyz.Arena.orig_Fine orig, Xyz.Arena self, int a) => orig(self, a);

        private static void Gone(On.Xyz.Arena.orig_Gone orig, Xyz.Arena self) => orig(self);

        /// <summary>Compiled against an older Arena: takes self as object.</summary>
        private static void Loose(On.Xyz.Arena.orig_Fine orig, object self, int a)
        {
        }

        /// <summary>
        /// NonPublic covers both the internal ApplyHooks/UndoHooks and the private hook methods.
        /// </summary>
        private static MethodInfo Method(string name) => typeof(HookLifecycleTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

        [Fact]
        public void PlanReadsEachRegistrationAndWhyItDoesNotFit()
        {
            // Build reads the given method's IL and yields one entry per registration, with an
            // Action and an Incompatibility that is null when the hook fits the current game.
            List<HookPlanEntry> entries = InfernoHookPlan.Build(Method(nameof(ApplyHooks))).Entries;
            // The cleanup -= is a removal; the rest are installs: a fitting hook, an IL hook, a missing
            // accessor, a target gone from the game and a changed signature.
            Assert.Equal(new[] { "RemoveCleanup", "Install", "Install", "Install", "Install", "Install" }, entries.Select(e => e.Action.ToString()));
            Assert.Equal(new[]
            {
                null,
                null,
                "IL hooks inside ApplyHooks are not expected (Inferno 1.7.8 has none)",
                "MMHOOK has no matching add_/remove_Lonely",
                "Xyz.Arena.Gone not found in the current game",
                "signature changed: Inferno's hook takes (orig_Fine, Object, Int32), the current game needs (orig_Fine, Arena, Int32)",
            }, entries.Select(e => e.Incompatibility));
        }

        /// <summary>
        /// A hook compiled against an older game: its helper reads Arena.Level as a static field.
        /// C# cannot compile that against the current Arena, so the old IL is emitted.
        /// </summary>
        [Fact]
        public void PlanMarksHookWhoseHelperUsesAFieldThatChangedKind()
        {
            // The dynamic assembly only has to run, not be saved; CreateType bakes it so the plan
            // gets a real MethodInfo to read.
            TypeBuilder type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("OldInferno"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("OldInferno").DefineType("Hooks", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            MethodBuilder helper = type.DefineMethod("Helper", MethodAttributes.Public | MethodAttributes.Static);
            ILGenerator il = helper.GetILGenerator();
            // Ldsfld on an instance field is what C# cannot express; this IL is only inspected,
            // never executed.
            il.Emit(OpCodes.Ldsfld, typeof(Xyz.Arena).GetField("Level"));
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            MethodBuilder hook = type.DefineMethod("Stale", MethodAttributes.Public | MethodAttributes.Static, typeof(void),
                new[] { typeof(On.Xyz.Arena.orig_Fine), typeof(Xyz.Arena), typeof(int) });
            il = hook.GetILGenerator();
            il.Emit(OpCodes.Call, helper);
            il.Emit(OpCodes.Ret);
            MethodBuilder apply = type.DefineMethod("ApplyHooks", MethodAttributes.Public | MethodAttributes.Static);
            il = apply.GetILGenerator();
            // Ldnull, Ldftn and Newobj build a hook_Fine delegate over the static Stale method,
            // and the add_Fine call is the registration the plan finds; the field mismatch sits
            // one call deeper, in Helper.
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ldftn, hook);
            il.Emit(OpCodes.Newobj, typeof(On.Xyz.Arena.hook_Fine).GetConstructors()[0]);
            il.Emit(OpCodes.Call, typeof(On.Xyz.Arena).GetMethod("add_Fine"));
            il.Emit(OpCodes.Ret);

            HookPlanEntry entry = Assert.Single(InfernoHookPlan.Build(type.CreateType().GetMethod("ApplyHooks")).Entries);
            Assert.Equal("Hooks.Helper uses Xyz.Arena.Level as a static field, but it is now an instance field", entry.Incompatibility);
        }

        [Fact]
        public void TrackedHooksSwapInRepairsComeOffInReverseAndCleanupGoesOnOnce()
        {
            Load(RepairsOff);
            Calls.Clear();
            // The repair takes the place of Inferno's Gone registration, whose target throws when
            // hooked; its Enable and Disable only record into Calls.
            var repair = new HookReplacement
            {
                Name = "Gone",
                InfernoHookName = "Gone",
                SelfType = typeof(Xyz.Arena),
                Enable = () => Calls.Add("+repair"),
                Disable = () => Calls.Add("-repair"),
            };
            // After this call, calling ApplyHooks and UndoHooks goes through the tracked lifecycle
            // rather than through their own bodies, as the Calls sequence below shows.
            SafeHookLifecycle.Install(new InfernoBinding { ApplyHooks = Method(nameof(ApplyHooks)), UndoHooks = Method(nameof(UndoHooks)) },
                new List<HookReplacement> { repair });
            try
            {
                ApplyHooks();
                ApplyHooks();
                UndoHooks();
                UndoHooks();
                ApplyHooks();
                // Trace: the first ApplyHooks adds First and the repair, while Lonely and Loose
                // are skipped as incompatible; the second is refused; the first UndoHooks removes
                // them in reverse and adds Cleanup; the second does nothing; the last ApplyHooks
                // removes Cleanup and installs again.
                Assert.Equal(new[] { "+First", "+repair", "-repair", "-First", "+Cleanup", "-Cleanup", "+First", "+repair" }, Calls);
                Assert.Contains("ApplyHooks called while 2 Inferno run hooks are still installed; not installing them twice", Log);
            }
            finally
            {
                // Must run even when an assertion fails, or the wrapped methods would stay in
                // place for later tests.
                SafeHookLifecycle.Uninstall();
            }
        }

        [Fact]
        public void UnreadablePlanFallsBackToInfernosOriginalsWithErrorsContained()
        {
            Load(RepairsOff);
            Calls.Clear();
            // The native method has no IL body, so no plan can be read and Install falls back to
            // wrapping the originals and only catching their exceptions.
            SafeHookLifecycle.Install(new InfernoBinding { ApplyHooks = Method(nameof(NativeApplyHooks)), UndoHooks = Method(nameof(UndoHooks)) },
                new List<HookReplacement>());
            try
            {
                NativeApplyHooks();
                // In fallback mode UndoHooks runs its own body: -First and +Cleanup are recorded,
                // then removing Gone throws MissingMethodException, which is logged and contained.
                UndoHooks();
            }
            finally
            {
                SafeHookLifecycle.Uninstall();
            }
            Assert.Contains("could not read Inferno's ApplyHooks; falling back", Log);
            Assert.Contains("wrapped Inferno's ApplyHooks/UndoHooks (fallback mode, errors contained)", Log);
            Assert.Contains("UndoHooks failed; the run teardown continues: System.MissingMethodException", Log);
            Assert.Equal(new[] { "-First", "+Cleanup" }, Calls);
        }

        [Fact]
        public void RepairsOffLeavesInfernosOwnHooksAndHandlers()
        {
            Load(RepairsOff);
            // With repairs off, the SporeGrenade charge time stays at 1 and the null rule book's
            // NullReferenceException reaches the caller, as Inferno's run handlers are left
            // unwrapped.
            var (_, mushrum, _) = Game.LoadStage();
            Run run = Game.StartRun(Inferno.Main.InfernoDiffIndex);
            mushrum.SetNextState(new SporeGrenade());
            Exception thrown = Record.Exception(() => run.SetRuleBook(null));
            Object.Destroy(run);

            Assert.Equal(1f, ((SporeGrenade)mushrum.state).chargeTime);
            Assert.IsType<NullReferenceException>(thrown);
            // Exactly one compatibility line is logged, and it reports that the repairs are
            // disabled in the config.
            string line = Assert.Single(Log.Split('\n'), l => l.Contains("Inferno compatibility:"));
            Assert.Contains("disabled in the config", line);
        }
    }
}
