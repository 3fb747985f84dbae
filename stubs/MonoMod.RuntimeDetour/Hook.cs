// Stand-in for MonoMod.RuntimeDetour's Hook (not MonoMod itself): the detour is handed on to
// Lib.Harmony, one prefix per hooked method, which runs the hooks on that method as a chain.
// Harmony runs only in the net10.0 build; the netstandard2.1 build is the surface plugins compile
// against and refuses to detour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
#if NET
using HarmonyLib;
#endif

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// The hook method takes the original as a delegate of its first parameter's type, then self
    /// for an instance method, then the arguments. Hooks on one method chain, the newest outermost.
    /// </summary>
    public class Hook : IDisposable
    {
#if NET
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.StandIn");
#endif
        private static readonly Dictionary<MethodBase, List<Hook>> chains = new Dictionary<MethodBase, List<Hook>>();

        /// <summary>Set just before the original runs, so that its own prefix lets it through once.</summary>
        [ThreadStatic]
        private static MethodBase bypass;

        private readonly MethodBase target;
        private readonly MethodInfo method;
        private readonly object instance;
        private readonly Type origType;

        public Hook(MethodBase from, MethodInfo to) : this(from, to, null)
        {
        }

        public Hook(MethodBase from, Delegate to) : this(from, to?.Method, to?.Target)
        {
        }

        private Hook(MethodBase from, MethodInfo to, object toInstance)
        {
            target = from ?? throw new ArgumentNullException(nameof(from));
            method = to ?? throw new ArgumentNullException(nameof(to));
            instance = toInstance;
            origType = method.GetParameters()[0].ParameterType;
            lock (chains)
            {
                if (!chains.TryGetValue(target, out List<Hook> chain))
                {
                    Patch(target);
                    chains[target] = chain = new List<Hook>();
                }
                chain.Add(this);
            }
        }

        public void Dispose()
        {
            lock (chains)
            {
                if (!chains.TryGetValue(target, out List<Hook> chain) || !chain.Remove(this) || chain.Count > 0)
                {
                    return;
                }
                chains.Remove(target);
#if NET
                harmony.Unpatch(target, HarmonyPatchType.Prefix, harmony.Id);
#endif
            }
        }

        private static void Patch(MethodBase target)
        {
#if NET
            string prefix = target is MethodInfo m && m.ReturnType != typeof(void) ? nameof(Prefix) : nameof(VoidPrefix);
            harmony.Patch(target, new HarmonyMethod(typeof(Hook).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
#else
            throw new PlatformNotSupportedException("this build of the stand-in cannot detour; run on net10.0");
#endif
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (bypass == __originalMethod)
            {
                bypass = null;
                return true;
            }
            __result = Call(__originalMethod, Snapshot(__originalMethod), __instance, __args);
            return false;
        }

        private static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object ignored = null;
            return Prefix(__originalMethod, __instance, __args, ref ignored);
        }

        private static Hook[] Snapshot(MethodBase original)
        {
            lock (chains)
            {
                return chains.TryGetValue(original, out List<Hook> chain) ? chain.ToArray() : new Hook[0];
            }
        }

        /// <summary>Runs hook number <paramref name="depth"/> of the chain; below the first is the original.</summary>
        private static object Call(MethodBase original, Hook[] chain, object self, object[] args, int depth = -2)
        {
            depth = depth == -2 ? chain.Length - 1 : depth;
            if (depth < 0)
            {
                bypass = original;
                return original.Invoke(self, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            Hook hook = chain[depth];
            Delegate orig = MakeOrig(hook.origType, all => original.IsStatic
                ? Call(original, chain, null, all, depth - 1)
                : Call(original, chain, all[0], all.Skip(1).ToArray(), depth - 1));
            object[] hookArgs = new object[] { orig }.Concat(original.IsStatic ? args : new[] { self }.Concat(args)).ToArray();
            return hook.method.Invoke(hook.instance, BindingFlags.DoNotWrapExceptions, null, hookArgs, null);
        }

        /// <summary>A delegate of the hook's orig type that passes its arguments on as one array.</summary>
        private static Delegate MakeOrig(Type delegateType, Func<object[], object> next)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            ParameterExpression[] parameters = invoke.GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression call = Expression.Invoke(Expression.Constant(next),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            Expression body = invoke.ReturnType == typeof(void)
                ? Expression.Block(typeof(void), call)
                : (Expression)Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(delegateType, body, parameters).Compile();
        }
    }
}
