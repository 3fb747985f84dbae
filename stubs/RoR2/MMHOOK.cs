// Stand-in for the game's MMHOOK assembly (not MMHOOK itself): the On.* events that Inferno's
// stand-in hooks. Each event adds and removes a Hook through HookEndpointManager.
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;

namespace On.EntityStates.BrotherMonster
{
    /// <summary>
    /// Each On.* event looks up its target method by name through reflection and hands it with the
    /// handler to HookEndpointManager, as MMHOOK's generated events do.
    /// </summary>
    public static class UltChannelState
    {
        public delegate void orig_FireWave(global::EntityStates.BrotherMonster.UltChannelState self, Vector3 position, bool useStationary, bool incrementCount);

        public delegate void hook_FireWave(orig_FireWave orig, global::EntityStates.BrotherMonster.UltChannelState self, Vector3 position, bool useStationary, bool incrementCount);

        private static MethodBase Target => typeof(global::EntityStates.BrotherMonster.UltChannelState).GetMethod("FireWave");

        public static event hook_FireWave FireWave
        {
            add => HookEndpointManager.Add(Target, value);
            remove => HookEndpointManager.Remove(Target, value);
        }
    }

    public static class WeaponSlam
    {
        public delegate void orig_OnEnter(global::EntityStates.BrotherMonster.WeaponSlam self);

        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.BrotherMonster.WeaponSlam self);

        public delegate void orig_OnExit(global::EntityStates.BrotherMonster.WeaponSlam self);

        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.BrotherMonster.WeaponSlam self);

        private static MethodBase Target(string name) => typeof(global::EntityStates.BrotherMonster.WeaponSlam).GetMethod(name);

        public static event hook_OnEnter OnEnter
        {
            add => HookEndpointManager.Add(Target("OnEnter"), value);
            remove => HookEndpointManager.Remove(Target("OnEnter"), value);
        }

        public static event hook_OnExit OnExit
        {
            add => HookEndpointManager.Add(Target("OnExit"), value);
            remove => HookEndpointManager.Remove(Target("OnExit"), value);
        }
    }
}

namespace On.EntityStates.MiniMushroom
{
    public static class SporeGrenade
    {
        public delegate void orig_OnEnter(global::EntityStates.MiniMushroom.SporeGrenade self);

        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.MiniMushroom.SporeGrenade self);

        private static MethodBase Target => typeof(global::EntityStates.MiniMushroom.SporeGrenade).GetMethod("OnEnter");

        public static event hook_OnEnter OnEnter
        {
            add => HookEndpointManager.Add(Target, value);
            remove => HookEndpointManager.Remove(Target, value);
        }
    }
}

namespace On.EntityStates.Missions.BrotherEncounter
{
    public static class Phase2
    {
        public delegate void orig_OnEnter(global::EntityStates.Missions.BrotherEncounter.Phase2 self);

        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Missions.BrotherEncounter.Phase2 self);

        private static MethodBase Target => typeof(global::EntityStates.Missions.BrotherEncounter.Phase2).GetMethod("OnEnter");

        public static event hook_OnEnter OnEnter
        {
            add => HookEndpointManager.Add(Target, value);
            remove => HookEndpointManager.Remove(Target, value);
        }
    }
}
