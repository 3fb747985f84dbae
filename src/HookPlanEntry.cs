/*
 * Describes one hook statement read from ApplyHooks: the Inferno hook method it names, the MMHOOK
 * accessors and delegate type, the game method it targets and the bound handler. Incompatibility
 * holds the first failed check's message, or stays null when every check passed. TargetName and
 * Label turn an entry into text for logs.
 */
using System;
using System.Linq;
using System.Reflection;

namespace InfernoSkinFix
{
    /// <summary>
    /// What one ApplyHooks statement does: a += (add_ accessor) installs a run hook, a -= (remove_
    /// accessor) takes off a cleanup hook that UndoHooks put on.
    /// </summary>
    internal enum HookPlanAction
    {
        Install,
        RemoveCleanup,
    }

    internal sealed class HookPlanEntry
    {
        public int Index;
        public HookPlanAction Action;
        public MethodInfo InfernoHook;
        public MethodInfo AddAccessor;
        public MethodInfo RemoveAccessor;
        public Type HookDelegateType;
        public Type SelfType;
        public MethodBase Target;
        public Delegate Handler;
        public string Incompatibility;
        public string ObsoleteUses;
        public object Replacement;

        /// <summary>
        /// Compatible depends only on whether any check has written Incompatibility.
        /// </summary>
        public bool Compatible => Incompatibility == null;

        public string TargetName
        {
            get
            {
                if (Target != null)
                {
                    return $"{Target.DeclaringType?.FullName}.{Target.Name}({string.Join(", ", Target.GetParameters().Select(p => p.ParameterType.Name))})";
                }

                return AddAccessor != null ? $"{AddAccessor.DeclaringType?.FullName}.{EventName(AddAccessor)}" : "<unresolved>";
            }
        }

        public string Label => $"{TargetName} <- Inferno {InfernoHook?.DeclaringType?.Name}.{InfernoHook?.Name}";

        /// <summary>
        /// Keeps everything after the first underscore, so add_Start gives Start and remove_OnEnter
        /// gives OnEnter.
        /// </summary>
        internal static string EventName(MethodInfo accessor) =>
            accessor.Name.Substring(accessor.Name.IndexOf('_') + 1);
    }
}
