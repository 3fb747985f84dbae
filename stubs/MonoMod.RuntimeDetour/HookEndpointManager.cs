// Stand-in for MonoMod's HookGen endpoint manager (not MonoMod itself): what MMHOOK's On.* events
// call. Adding a hook installs a Hook; removing the same delegate disposes it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly List<(MethodBase method, Delegate hook, Hook detour)> hooks =
            new List<(MethodBase, Delegate, Hook)>();

        public static void Add(MethodBase method, Delegate hook) => hooks.Add((method, hook, new Hook(method, hook)));

        /// <summary>Removing a hook that was never added does nothing, like an event's -=.</summary>
        public static void Remove(MethodBase method, Delegate hook)
        {
            int at = hooks.FindLastIndex(h => h.method == method && Equals(h.hook, hook));
            if (at >= 0)
            {
                hooks[at].detour.Dispose();
                hooks.RemoveAt(at);
            }
        }
    }
}
