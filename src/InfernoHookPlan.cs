/*
 * Reads the IL of Inferno's ApplyHooks method and turns each hook statement into a HookPlanEntry
 * in IL order. It then checks each entry against the running game: that the MMHOOK accessors
 * exist, that the target method is still there with the delegate's types, that Inferno's hook has
 * the same signature, and that its body and nearby helpers still resolve. Build is the entry point
 * and Resolve runs the per-entry checks, stopping at the first failure. Problems become
 * Incompatibility messages on entries rather than exceptions. Installs and Cleanups split the
 * entries by action.
 */
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace InfernoSkinFix
{
    // Inferno's ApplyHooks method is a fixed list of `On.<Self>.<Event> += <Hook>` statements:
    // `ldftn Class::Hook` followed by MMHOOK's `TargetDelegate add_<Event>` / `remove_<Event>`
    // accessor. Anything registered elsewhere is invisible here.
    internal sealed class InfernoHookPlan
    {
        /// <summary>
        /// Only members declared on the type itself, public or not, static or instance, so
        /// FindTarget ignores inherited methods.
        /// </summary>
        const BindingFlags AllDeclared = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        public readonly List<HookPlanEntry> Entries = new List<HookPlanEntry>();
        public IEnumerable<HookPlanEntry> Installs => Entries.Where(e => e.Action == HookPlanAction.Install);
        public IEnumerable<HookPlanEntry> Cleanups => Entries.Where(e => e.Action == HookPlanAction.RemoveCleanup);

        public static InfernoHookPlan Build(MethodInfo applyHooks)
        {
            var plan = new InfernoHookPlan();
            var module = applyHooks.Module;
            // Operand of the last ldftn; the next hook-accessor call consumes it, and it is reset
            // after each recorded entry, so an accessor call without a preceding ldftn is ignored.
            MethodInfo pending = null;
            foreach (var i in IlReader.Read(applyHooks))
            {
                if (i.OpCode == OpCodes.Ldftn)
                {
                    pending = module.ResolveMethod(i.Token) as MethodInfo;
                    continue;
                }

                // Other calls after an ldftn that are not hook accessors leave pending in place,
                // so the next accessor call still pairs with it.
                if (pending is null || (i.OpCode != OpCodes.Call && i.OpCode != OpCodes.Callvirt))
                {
                    continue;
                }

                // Index is the entry's position in the list, matching IL order.
                var entry = new HookPlanEntry { Index = plan.Entries.Count, InfernoHook = pending };
                MethodInfo accessor;
                try
                {
                    // An accessor token that does not resolve against the current MMHOOK still
                    // yields an entry, marked incompatible with its IL offset in hex.
                    accessor = module.ResolveMethod(i.Token) as MethodInfo;
                }
                catch (Exception e)
                {
                    entry.Incompatibility = $"hook event at IL_{i.Offset:X4} does not exist in the current MMHOOK ({e.GetType().Name}: {e.Message})";
                    plan.Entries.Add(entry);
                    pending = null;
                    continue;
                }

                // Exceptions from Resolve are caught for each entry, so one bad statement does not
                // stop the scan.
                if (IsHookAccessor(accessor))
                {
                    try { Resolve(entry, accessor); }
                    catch (Exception e) { entry.Incompatibility = $"could not be checked ({e.GetType().Name}: {e.Message})"; }
                    plan.Entries.Add(entry);
                    pending = null;
                }
            }

            return plan;
        }

        /// <summary>
        /// Accepts a static add_/remove_ method on a type in an On. or IL. namespace that takes
        /// exactly one delegate parameter.
        /// </summary>
        static bool IsHookAccessor(MethodInfo m) =>
            m != null && m.IsStatic && (m.Name.StartsWith("add_", StringComparison.Ordinal) || m.Name.StartsWith("remove_", StringComparison.Ordinal))
            && m.DeclaringType?.Namespace is { } ns && (ns.StartsWith("On.", StringComparison.Ordinal) || ns.StartsWith("IL.", StringComparison.Ordinal))
            && m.GetParameters().Length == 1 && typeof(Delegate).IsAssignableFrom(m.GetParameters()[0].ParameterType);

        /// <summary>
        /// Fills an entry through a fixed sequence of checks and returns at the first failure with
        /// Incompatibility set, leaving the later fields null. Handler is bound only after the
        /// accessors, target and signature all pass.
        /// </summary>
        static void Resolve(HookPlanEntry entry, MethodInfo accessor)
        {
            var isAdd = accessor.Name.StartsWith("add_", StringComparison.Ordinal);
            var eventName = HookPlanEntry.EventName(accessor);
            var hookType = accessor.DeclaringType;
            entry.Action = isAdd ? HookPlanAction.Install : HookPlanAction.RemoveCleanup;
            entry.HookDelegateType = accessor.GetParameters()[0].ParameterType;
            // Whichever accessor the statement used, the opposite one is looked up by name with
            // the same delegate type, so both are available for installing and removing.
            entry.AddAccessor = isAdd ? accessor : hookType.GetMethod("add_" + eventName, BindingFlags.Public | BindingFlags.Static, null, new[] { entry.HookDelegateType }, null);
            entry.RemoveAccessor = isAdd ? hookType.GetMethod("remove_" + eventName, BindingFlags.Public | BindingFlags.Static, null, new[] { entry.HookDelegateType }, null) : accessor;

            // IL-namespace hooks are marked incompatible after the accessors are filled in but
            // before any target lookup.
            if (hookType.Namespace.StartsWith("IL.", StringComparison.Ordinal))
            {
                entry.Incompatibility = "IL hooks inside ApplyHooks are not expected (Inferno 1.7.8 has none)";
                return;
            }

            if (entry.AddAccessor == null || entry.RemoveAccessor == null)
            {
                entry.Incompatibility = $"MMHOOK has no matching add_/remove_{eventName}";
                return;
            }

            var invoke = entry.HookDelegateType.GetMethod("Invoke");
            var parameters = invoke?.GetParameters() ?? Array.Empty<ParameterInfo>();
            // Parameter 1 is taken as the self type and parameters from index 2 onward as the
            // target's arguments, so at least two are required.
            if (parameters.Length < 2)
            {
                entry.Incompatibility = $"unexpected hook delegate {entry.HookDelegateType.FullName}";
                return;
            }

            entry.SelfType = parameters[1].ParameterType;
            var rest = parameters.Skip(2).Select(p => p.ParameterType).ToArray();
            // The search uses the remaining delegate parameter types and the delegate's return
            // type.
            entry.Target = FindTarget(entry.SelfType, eventName, rest, invoke.ReturnType);
            if (entry.Target == null)
            {
                entry.Incompatibility = $"{entry.SelfType.FullName}.{eventName} not found in the current game";
                return;
            }

            var implParams = entry.InfernoHook.GetParameters();
            // Inferno's hook must have exactly the delegate's parameter types, in order, and the
            // same return type; one extra or retyped parameter marks the entry and lists both
            // signatures.
            if (implParams.Length != parameters.Length || entry.InfernoHook.ReturnType != invoke.ReturnType || implParams.Zip(parameters, (a, b) => a.ParameterType == b.ParameterType).Any(same => !same))
            {
                entry.Incompatibility = $"signature changed: Inferno's hook takes ({Names(implParams)}), the current game needs ({Names(parameters)})";
                return;
            }

            // The false argument makes CreateDelegate return null instead of throwing when binding
            // fails.
            entry.Handler = Delegate.CreateDelegate(entry.HookDelegateType, entry.InfernoHook, false);
            if (entry.Handler == null)
            {
                entry.Incompatibility = $"cannot bind {entry.InfernoHook.Name} to {entry.HookDelegateType.FullName}";
                return;
            }

            // Obsolete field uses are recorded but do not make the entry incompatible; the
            // broken-reference scan starts at depth 2, so it covers the hook, its callees and
            // their callees.
            entry.ObsoleteUses = FindObsoleteFields(entry.InfernoHook);
            entry.Incompatibility = FindBrokenReference(entry.InfernoHook, new HashSet<MethodBase>(), 2);
        }

        /// <summary>
        /// Collects, sorted and without duplicates, the names of [Obsolete] fields from other
        /// modules that the method's IL touches, returning null when there are none. Tokens that
        /// fail to resolve are skipped here, since FindBrokenReference reports them.
        /// </summary>
        public static string FindObsoleteFields(MethodBase method)
        {
            var found = new SortedSet<string>();
            var module = method.Module;
            foreach (var i in IlReader.Read(method))
            {
                if (i.OpCode.OperandType != OperandType.InlineField)
                {
                    continue;
                }

                try
                {
                    var field = module.ResolveField(i.Token);
                    // Fields from the method's own module are ignored.
                    if (field != null && field.Module != module && field.IsDefined(typeof(ObsoleteAttribute), false))
                    {
                        found.Add($"{field.DeclaringType?.Name}.{field.Name}");
                    }
                }
                catch (Exception)
                {
                }
            }

            return found.Count == 0 ? null : string.Join(", ", found);
        }

        /// <summary>
        /// Tries an exact name match first, then a method whose name plus an underscore begins the
        /// event name, for event names that carry a suffix after the method name, e.g. event
        /// Foo_Int32 matching method Foo.
        /// </summary>
        static MethodBase FindTarget(Type self, string eventName, Type[] parameters, Type returnType)
        {
            var methods = self.GetMethods(AllDeclared);
            return methods.FirstOrDefault(m => m.Name == eventName && Matches(m, parameters, returnType))
                ?? methods.FirstOrDefault(m => eventName.StartsWith(m.Name + "_", StringComparison.Ordinal) && Matches(m, parameters, returnType));
        }

        /// <summary>
        /// Requires exact type equality for the return type and every parameter; an exception while
        /// reading parameters counts as no match.
        /// </summary>
        static bool Matches(MethodInfo m, Type[] parameters, Type returnType)
        {
            try
            {
                var p = m.GetParameters();
                return m.ReturnType == returnType && p.Length == parameters.Length
                    && p.Select(x => x.ParameterType).SequenceEqual(parameters);
            }
            catch (Exception)
            {
                return false;
            }
        }

        static string Names(ParameterInfo[] p) => string.Join(", ", p.Select(x => x.ParameterType.Name));

        // Scans a method's body and, transitively, the compile-generated helpers it calls
        // (display classes, enumerator MoveNext, etc.) for references that no longer resolve.
        public static string FindBrokenReference(MethodBase method, HashSet<MethodBase> visited, int depth)
        {
            // A method already in visited returns null, which stops cycles and repeat scans.
            if (!visited.Add(method))
            {
                return null;
            }

            List<IlInstruction> instructions;
            try
            {
                instructions = IlReader.Read(method);
            }
            catch (Exception e)
            {
                return $"cannot read the IL of {IlReader.Describe(method)}: {e.Message}";
            }

            var module = method.Module;
            // Generic arguments of the declaring type and method are passed to every Resolve call,
            // so tokens that refer to generic parameters can resolve.
            var genericType = method.DeclaringType != null && method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
            var genericMethod = method.IsGenericMethod ? method.GetGenericArguments() : null;
            foreach (var i in instructions)
            {
                if (!i.HasToken)
                {
                    continue;
                }

                try
                {
                    switch (i.OpCode.OperandType)
                    {
                        case OperandType.InlineField:
                            var field = module.ResolveField(i.Token, genericType, genericMethod);
                            // Compares the opcode's static or instance form with the resolved
                            // field, catching a field that switched between static and instance.
                            var wantsStatic = i.OpCode == OpCodes.Ldsfld || i.OpCode == OpCodes.Stsfld || i.OpCode == OpCodes.Ldsflda;
                            if (field.IsStatic != wantsStatic)
                            {
                                return $"{IlReader.Describe(method)} uses {field.DeclaringType?.FullName}.{field.Name} as a {(wantsStatic ? "static" : "instance")} field, but it is now an {(field.IsStatic ? "static" : "instance")} field";
                            }

                            break;
                        case OperandType.InlineMethod:
                            var callee = module.ResolveMethod(i.Token, genericType, genericMethod);
                            if (callee == null)
                            {
                                return $"{IlReader.Describe(method)} IL_{i.Offset:X4}: method token 0x{i.Token:X8} does not resolve";
                            }

                            // Recurses only into callees from the same module that have a body,
                            // and only while depth stays above zero.
                            if (depth > 0 && callee.Module == module && callee.GetMethodBody() != null)
                            {
                                var nested = FindBrokenReference(callee, visited, depth - 1);
                                if (nested != null)
                                {
                                    return nested;
                                }
                            }

                            break;
                        case OperandType.InlineType:
                            // Type and token operands are only resolved; a failure throws into the
                            // catch below.
                            module.ResolveType(i.Token, genericType, genericMethod);
                            break;
                        case OperandType.InlineTok:
                            module.ResolveMember(i.Token, genericType, genericMethod);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // The first resolve exception ends the scan and returns a message naming the
                    // method, IL offset and opcode.
                    return $"{IlReader.Describe(method)} IL_{i.Offset:X4} {i.OpCode}: {e.GetType().Name}: {e.Message}";
                }
            }

            return null;
        }
    }
}
