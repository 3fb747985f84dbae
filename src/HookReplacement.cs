/*
 * Holds one substitute for an Inferno hook: the game method and self type it covers, its detour
 * and error, and Enable/Disable actions that must both be set for Available.
 */
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace InfernoSkinFix
{
    internal sealed class HookReplacement
    {
        public string Name;
        public string InfernoHookName;
        public Type SelfType;
        public MethodBase Target;
        public Hook Detour;
        public string Error;

        public bool Available => Enable != null && Disable != null;
        public Action Enable;
        public Action Disable;

        /// <summary>
        /// Matches a plan entry only by hook method name and self type.
        /// </summary>
        public bool Replaces(HookPlanEntry entry) => entry.InfernoHook?.Name == InfernoHookName && entry.SelfType == SelfType;
    }
}
