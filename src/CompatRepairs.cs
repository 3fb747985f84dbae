/*
 * Supports runtime repairs to the Inferno plugin with three parts: an IL decoder that lists a
 * method's instructions with their operands, a reflection binding to the Inferno types, methods,
 * config entries and static fields the repairs touch, and a coordinator that installs them.
 * InfernoCompat.Init reads a config switch. InitCore then binds to the loaded Inferno assembly,
 * logs each binding problem, and installs every repair in its own try/catch so that one failure
 * does not block the rest. Run start and destroy handlers log hook counts and whether a
 * KarmaManager appears. Shutdown reverses the installation, but only after InitCore has completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UI = UnityEngine.UI;

// --- IL scan ---------------------------------------------------------------

namespace InfernoSkinFix
{
    /// <summary>One decoded IL instruction: its offset, opcode, and metadata token (0 if the opcode has none).</summary>
    internal readonly struct IlInstruction
    {
        public readonly int Offset;
        public readonly OpCode OpCode;
        /// <summary>
        /// Holds the raw four-byte operand of every opcode that falls into Read's default case,
        /// which covers int32 constants, branch offsets, string and signature tokens and float32
        /// bits as well as member tokens; HasToken tells which of these are member or type tokens.
        /// </summary>
        public readonly int Token;

        public IlInstruction(int offset, OpCode opCode, int token)
        {
            Offset = offset;
            OpCode = opCode;
            Token = token;
        }

        /// <summary>True for opcodes whose operand is a field, method, type or ldtoken metadata token.</summary>
        public bool HasToken => OpCode.OperandType == OperandType.InlineField
            || OpCode.OperandType == OperandType.InlineMethod
            || OpCode.OperandType == OperandType.InlineType
            || OpCode.OperandType == OperandType.InlineTok;
    }

    /// <summary>
    /// Minimal reader of a method's compiled IL. Handles the opcode encoding and operand sizes; it does not
    /// interpret control flow.
    /// </summary>
    internal static class IlReader
    {
        /// <summary>
        /// Indexed by opcode byte: OneByte by the single byte, TwoByte by the byte after the 0xFE
        /// prefix. Slots with no opcode keep the default OpCode, and Read treats a Size of 0 as
        /// unknown.
        /// </summary>
        private static readonly OpCode[] OneByte = new OpCode[256];
        private static readonly OpCode[] TwoByte = new OpCode[256];

        /// <summary>
        /// OpCode.Value is a short, so casting it to ushort gives 0xFExx for two-byte codes, and
        /// the low byte is the index; for example, ceq (0xFE01) lands in TwoByte[0x01].
        /// </summary>
        static IlReader()
        {
            foreach (var field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!(field.GetValue(null) is OpCode opCode))
                {
                    continue;
                }
                ushort v = (ushort)opCode.Value;
                if (opCode.Size == 1)
                {
                    OneByte[v] = opCode;
                }
                else
                {
                    TwoByte[v & 0xFF] = opCode;
                }
            }
        }

        /// <summary>Decode a method's IL into instructions (no branch or exception-handler interpretation).</summary>
        public static List<IlInstruction> Read(MethodBase method)
        {
            // Throws when reflection supplies no method body or no IL bytes.
            byte[] il = method.GetMethodBody()?.GetILAsByteArray()
                ?? throw new InvalidOperationException(Describe(method) + " has no IL body.");

            var result = new List<IlInstruction>();
            int pos = 0;
            while (pos < il.Length)
            {
                int offset = pos;
                OpCode op;
                if (il[pos] == 0xFE && pos + 1 < il.Length)
                {
                    op = TwoByte[il[++pos]];
                }
                else
                {
                    op = OneByte[il[pos]];
                }
                pos++;
                if (op.Size == 0)
                {
                    throw new InvalidOperationException($"Unknown IL opcode at offset 0x{offset:X4} in {Describe(method)}.");
                }

                // Operands are one byte for short forms, two for InlineVar, and eight for 64-bit
                // integers and doubles; switch has a count followed by that many four-byte
                // targets. Every other operand type is four bytes read with BitConverter.
                int token = 0;
                switch (op.OperandType)
                {
                    case OperandType.InlineNone:
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        pos += 1;
                        break;
                    case OperandType.InlineVar:
                        pos += 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        pos += 8;
                        break;
                    case OperandType.InlineSwitch:
                        // Example: a switch with 3 targets skips 4 + 12 = 16 bytes after the
                        // opcode.
                        pos += 4 + 4 * BitConverter.ToInt32(il, pos);
                        break;
                    default:
                        token = BitConverter.ToInt32(il, pos);
                        pos += 4;
                        break;
                }
                result.Add(new IlInstruction(offset, op, token));
            }
            return result;
        }

        /// <summary>Describe a method for log lines.</summary>
        public static string Describe(MethodBase method)
            => method == null ? "null" : method.DeclaringType?.FullName + "." + method.Name;
    }
}

// --- Reflection binding to the Inferno version being patched --------------

namespace InfernoSkinFix
{
    /// <summary>Minimal logging surface for the compatibility repairs.</summary>
    internal static class CompatLog
    {
        /// <summary>
        /// Null until InfernoCompat.Init assigns it; until then each logging call is dropped by the
        /// null-conditional.
        /// </summary>
        public static ManualLogSource Source;

        private const string Prefix = "Inferno compatibility: ";

        public static void Info(string m) => Source?.LogInfo(Prefix + m);

        public static void Debug(string m) => Source?.LogDebug(Prefix + m);

        public static void Warning(string m) => Source?.LogWarning(Prefix + m);

        public static void Error(string m) => Source?.LogError(Prefix + m);
    }

    /// <summary>
    /// Named handles for the Inferno members the repairs need, bound by reflection against the loaded Inferno.
    /// Missing or wrongly-shaped members leave the matching handle null (and a problem note), so every repair is
    /// skipped when its target is absent. Expected against Inferno 1.7.8 (HIFU.Inferno 1.7.8).
    /// </summary>
    internal sealed class InfernoBinding
    {
        /// <summary>The Inferno release this binding (and the game patches) were written against.</summary>
        public const string ExpectedVersion = "1.7.8";

        /// <summary>
        /// Used for every lookup, so public and non-public static members both match and instance
        /// members never do.
        /// </summary>
        private const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        public Assembly Assembly;
        public string Version;
        /// <summary>
        /// One note for each member that failed to bind, in lookup order; InitCore logs each note
        /// as a warning.
        /// </summary>
        public readonly List<string> Problems = new List<string>();

        /// <summary>
        /// Each handle is null when the method is absent or its parameter or return types differ.
        /// </summary>
        public MethodInfo ApplyHooks;
        public MethodInfo UndoHooks;
        public MethodInfo SetUpIcon;
        public MethodInfo JankAsHell;
        public MethodInfo SwapIcons;

        /// <summary>
        /// Null when unreadable; the properties above then report true.
        /// </summary>
        private ConfigEntry<bool> enableMithrixChanges;
        private ConfigEntry<bool> infernalEclipse;
        private FieldInfo hasFiredField;
        private FieldInfo bundleField;
        private FieldInfo overlaysField;
        private FieldInfo overlaysEEField;

        /// <summary>Inferno's EnableMithrixChanges setting (defaults to on when it cannot be read).</summary>
        public bool MithrixChangesEnabled => enableMithrixChanges == null || enableMithrixChanges.Value;

        /// <summary>Inferno's InfernalEclipse setting (defaults to on when it cannot be read).</summary>
        public bool InfernalEclipseEnabled => infernalEclipse == null || infernalEclipse.Value;

        /// <summary>Clears Inferno's hasFired flag; returns false when the field could not be bound.</summary>
        public bool ResetWeaponSlamBurst()
        {
            hasFiredField?.SetValue(null, false);
            return hasFiredField != null;
        }

        /// <summary>Inferno's loaded asset bundle, or null.</summary>
        public AssetBundle Bundle => bundleField?.GetValue(null) as AssetBundle;

        /// <summary>Inferno's languageOverlays list, or null.</summary>
        public IList LanguageOverlays => overlaysField?.GetValue(null) as IList;

        /// <summary>Inferno's languageOverlaysEE list, or null.</summary>
        public IList LanguageOverlaysEE => overlaysEEField?.GetValue(null) as IList;

        /// <summary>
        /// Resolves every handle at once from the plugin's assembly. When a type is missing, Method
        /// returns null without a further note, while Config and Field still add one note each for
        /// the members they cannot read.
        /// </summary>
        public static InfernoBinding Bind(PluginInfo inferno)
        {
            var binding = new InfernoBinding
            {
                Assembly = inferno.Instance.GetType().Assembly,
                Version = inferno.Metadata.Version.ToString(),
            };

            var main = binding.Find("Inferno.Main");
            var hook = binding.Find("Inferno.Skill_Misc.HookBehavior");
            var eclipse = binding.Find("Inferno.Eclipse.InfernalEclipse");

            binding.ApplyHooks = binding.Method(hook, "ApplyHooks", typeof(void));
            binding.UndoHooks = binding.Method(hook, "UndoHooks", typeof(void));
            binding.SetUpIcon = binding.Method(eclipse, "SetUpIcon", typeof(IEnumerator));
            binding.JankAsHell = binding.Method(eclipse, "JankAsHell", typeof(IEnumerator), typeof(UnityEngine.SceneManagement.Scene));
            binding.SwapIcons = binding.Method(eclipse, "SwapIcons", typeof(void), typeof(int), typeof(Transform));

            binding.enableMithrixChanges = binding.Config(main, "EnableMithrixChanges");
            binding.infernalEclipse = binding.Config(main, "InfernalEclipse");

            binding.hasFiredField = binding.Field(main, "hasFired", typeof(bool));
            binding.bundleField = binding.Field(main, "inferno", typeof(AssetBundle));
            binding.overlaysField = binding.Field(eclipse, "languageOverlays", null);
            binding.overlaysEEField = binding.Field(eclipse, "languageOverlaysEE", null);
            return binding;
        }

        private Type Find(string name)
        {
            var t = Assembly.GetType(name, false);
            if (t == null)
            {
                Problems.Add("type " + name + " not found");
            }
            return t;
        }

        /// <summary>
        /// Parameter types must match exactly through GetMethod's type array, and an empty array
        /// selects the parameterless overload. A match with another return type is rejected as if
        /// it were missing.
        /// </summary>
        private MethodInfo Method(Type owner, string name, Type returnType, params Type[] parameters)
        {
            if (owner == null)
            {
                return null;
            }
            var m = owner.GetMethod(name, Static, null, parameters, null);
            if (m == null || m.ReturnType != returnType)
            {
                Problems.Add($"{owner.FullName}.{name}({string.Join(", ", parameters.Select(p => p.Name))}) returning {returnType.Name} not found");
                return null;
            }
            return m;
        }

        /// <summary>
        /// Reads a static property whose current value must be a ConfigEntry&lt;bool&gt;; a null
        /// value is reported the same way as a missing property.
        /// </summary>
        private ConfigEntry<bool> Config(Type owner, string name)
        {
            if (owner?.GetProperty(name, Static)?.GetValue(null) is ConfigEntry<bool> entry)
            {
                return entry;
            }
            Problems.Add($"config {owner?.FullName}.{name} not readable (Inferno's default is assumed)");
            return null;
        }

        /// <summary>
        /// With a type given, the declared field type must match exactly; with null, any type
        /// assignable to IList is accepted, which is how the overlay lists are bound without naming
        /// their element type.
        /// </summary>
        private FieldInfo Field(Type owner, string name, Type type)
        {
            var f = owner?.GetField(name, Static);
            if (f == null || (type != null && f.FieldType != type) || (type == null && !typeof(IList).IsAssignableFrom(f.FieldType)))
            {
                Problems.Add($"field {owner?.FullName}.{name} not found");
                return null;
            }
            return f;
        }
    }
}

// --- Coordinator -----------------------------------------------------------

namespace InfernoSkinFix
{
    /// <summary>
    /// Owns the Inferno compatibility repairs this plugin applies. Each repair is installed independently, and any
    /// repair whose target Inferno does not have is skipped. <see cref="Shutdown"/> removes every runtime change
    /// applied here.
    /// </summary>
    internal static class InfernoCompat
    {
        /// <summary>
        /// Plugin instance used only to start coroutines.
        /// </summary>
        private static MonoBehaviour host;
        private static InfernoBinding inferno;
        /// <summary>
        /// Set only when InitCore finishes, so Shutdown does nothing after a disabled config, a
        /// missing Inferno, or a failure during binding.
        /// </summary>
        private static bool initialized;

        /// <summary>Binds to the loaded Inferno and installs the repairs.</summary>
        public static void Init(BepInEx.BaseUnityPlugin plugin, ManualLogSource logger, ConfigFile config)
        {
            // Logger and host are set before the config check so that the disabled-config warning
            // can still be logged.
            CompatLog.Source = logger;
            host = plugin;
            if (!config.Bind("Compatibility", "InfernoRuntimeRepairs", true,
                    "Repairs Inferno 1.7.8 for the current game version (run start, Mithrix, Mini Mushrum, hook cleanup between runs, Eclipse menu). Only turn this off to diagnose a problem: without it Inferno runs fail to start on the current game.").Value)
            {
                CompatLog.Warning("disabled in the config (Compatibility.InfernoRuntimeRepairs); Inferno runs are expected to fail on this game version.");
                return;
            }
            try
            {
                InitCore();
            }
            catch (System.Exception e)
            {
                CompatLog.Error("initialization failed; Inferno is left unpatched: " + e);
            }
        }

        private static void InitCore()
        {
            // A listed plugin with no instance is treated as not loaded.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(InfernoSkins.InfernoGuid, out var infernoInfo) || infernoInfo.Instance == null)
            {
                CompatLog.Error("Inferno is not loaded; nothing to repair.");
                return;
            }
            inferno = InfernoBinding.Bind(infernoInfo);
            CompatLog.Info("initializing for Inferno " + inferno.Version);
            // A version mismatch only warns; each repair still runs against whatever the binding
            // found.
            if (inferno.Version != InfernoBinding.ExpectedVersion)
            {
                CompatLog.Warning("written for Inferno " + InfernoBinding.ExpectedVersion + ", found " + inferno.Version + ". Every repair checks the actual Inferno and game code before it is applied; repairs that do not fit are skipped and logged.");
            }
            foreach (var problem in inferno.Problems)
            {
                CompatLog.Warning("Inferno member: " + problem);
            }

            // Each repair is independent of the others: a failed install is logged and skipped, the rest still apply.
            Step("Run event guard", () =>
            {
                CompatLog.Info($"Run start/destroy guard active for {RunEventGuard.Install(inferno.Assembly)} Inferno handler(s)");
            });
            // Create runs inside the lambda, so if it throws, the lifecycle install is skipped
            // along with it and the failure is logged under this step.
            Step("hook lifecycle", () => SafeHookLifecycle.Install(inferno, InfernoRepairs.Create(inferno)));
            Step("Eclipse UI", () => InfernoEclipseUi.Install(inferno));
            Step("diagnostics", () =>
            {
                Run.onRunStartGlobal += OnRunStart;
                Run.onRunDestroyGlobal += OnRunDestroy;
            });
            initialized = true;
            CompatLog.Info("ready");
        }

        /// <summary>
        /// Logs and swallows any exception from install, so the later steps still run.
        /// </summary>
        private static void Step(string what, System.Action install)
        {
            try
            {
                install();
            }
            catch (System.Exception e)
            {
                CompatLog.Error(what + " could not be installed: " + e);
            }
        }

        /// <summary>Removes the diagnostics and the repairs, so nothing outlives the plugin.</summary>
        public static void Shutdown()
        {
            if (!initialized)
            {
                return;
            }
            // Cleared first so a repeated call returns at once. Removal runs in the reverse of
            // install order, and the repairs object is disposed after the lifecycle that uses it.
            initialized = false;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            InfernoEclipseUi.Uninstall();
            SafeHookLifecycle.Uninstall();
            InfernoRepairs.Dispose();
            RunEventGuard.Restore();
        }

        /// <summary>
        /// Logs whether this machine is the server and how many Inferno run hooks the lifecycle
        /// reports, then starts the Karma check on the plugin host; exceptions are caught so this
        /// handler cannot break the run-start event.
        /// </summary>
        private static void OnRunStart(Run run)
        {
            try
            {
                CompatLog.Info($"Run start reached the handlers after Inferno ({(NetworkServer.active ? "host" : "client")}; Inferno run hooks installed: {SafeHookLifecycle.RunHookCount})");
                if (host)
                {
                    host.StartCoroutine(ReportKarmaManager(run));
                }
            }
            catch (System.Exception e)
            {
                CompatLog.Error("run start diagnostics failed: " + e);
            }
        }

        /// <summary>
        /// Polls once per frame for up to 15 seconds of real time, unaffected by timeScale, until a
        /// KarmaManager exists or the run is gone. Example: if the manager appears on frame 3 the
        /// loop ends there; if the run is destroyed first, nothing is logged.
        /// </summary>
        private static IEnumerator ReportKarmaManager(Run run)
        {
            float deadline = Time.realtimeSinceStartup + 15f;
            while (!KarmaManager.instance && run && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            if (!run)
            {
                yield break;
            }
            var karma = KarmaManager.instance;
            if (karma)
            {
                CompatLog.Info($"KarmaManager present after run start (karma {karma.GetEffectiveKarma()}, karma enabled {karma.IsKarmaEnabled()})");
            }
            else
            {
                CompatLog.Warning("no KarmaManager 15 s after run start; vanilla Karma (and the Karma HUD icon) will not work this run.");
            }
        }

        /// <summary>
        /// Any nonzero count of run hooks left after teardown is logged as an error; the cleanup
        /// hook count is reported only when none remain.
        /// </summary>
        private static void OnRunDestroy(Run run)
        {
            int hooks = SafeHookLifecycle.RunHookCount;
            if (hooks != 0)
            {
                CompatLog.Error($"run teardown left {hooks} Inferno run hooks installed");
            }
            else
            {
                CompatLog.Info($"run teardown complete: 0 Inferno run hooks remain, {SafeHookLifecycle.CleanupHookCount} Inferno cleanup hooks active");
            }
        }
    }
}
