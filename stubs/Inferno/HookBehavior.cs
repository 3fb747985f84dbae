// Stand-in for Inferno 1.7.8's run hooks (not Inferno itself): ApplyHooks and UndoHooks are the
// plain On.* += / -= statements that InfernoSkinFix reads as IL, over Inferno's hook methods.
using System.Runtime.CompilerServices;
using EntityStates.BrotherMonster;
using EntityStates.MiniMushroom;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Inferno.Skill_Misc
{
    public static class HookBehavior
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyHooks()
        {
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter -= CleanupPillar;
            On.EntityStates.BrotherMonster.UltChannelState.FireWave += FireWave;
            On.EntityStates.MiniMushroom.SporeGrenade.OnEnter += SporeGrenade;
            On.EntityStates.Missions.BrotherEncounter.Phase2.OnEnter += Phase2;
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter += WeaponSlam;
            On.EntityStates.BrotherMonster.WeaponSlam.OnExit += WeaponSlamBurst;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UndoHooks()
        {
            On.EntityStates.BrotherMonster.WeaponSlam.OnExit -= WeaponSlamBurst;
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter -= WeaponSlam;
            On.EntityStates.Missions.BrotherEncounter.Phase2.OnEnter -= Phase2;
            On.EntityStates.MiniMushroom.SporeGrenade.OnEnter -= SporeGrenade;
            On.EntityStates.BrotherMonster.UltChannelState.FireWave -= FireWave;
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter += CleanupPillar;
        }

        /// <summary>Four more stationary waves around each counted one.</summary>
        private static void FireWave(On.EntityStates.BrotherMonster.UltChannelState.orig_FireWave orig, UltChannelState self,
            Vector3 position, bool useStationary, bool incrementCount)
        {
            orig(self, position, useStationary, incrementCount);
            for (int i = 0; incrementCount && Main.EnableMithrixChanges.Value && i < 4; i++)
            {
                orig(self, position + Quaternion.AngleAxis(90f * i, Vector3.up) * Vector3.forward * 20f, true, false);
            }
        }

        private static void SporeGrenade(On.EntityStates.MiniMushroom.SporeGrenade.orig_OnEnter orig, SporeGrenade self)
        {
            self.baseChargeTime *= 0.5f;
            orig(self);
        }

        private static void Phase2(On.EntityStates.Missions.BrotherEncounter.Phase2.orig_OnEnter orig, EntityStates.Missions.BrotherEncounter.Phase2 self)
        {
            orig(self);
            if (Main.EnableMithrixChanges.Value && NetworkServer.active)
            {
                self.outer.SetNextState(new EntityStates.Missions.BrotherEncounter.Phase3());
            }
        }

        private static void WeaponSlam(On.EntityStates.BrotherMonster.WeaponSlam.orig_OnEnter orig, WeaponSlam self)
        {
            EntityStates.BrotherMonster.WeaponSlam.pillarProjectilePrefab.transform.localScale = Vector3.one * 4f;
            Main.hasFired = false;
            orig(self);
        }

        /// <summary>Once per slam, a ring of eight waves when Mithrix lifts his hammer.</summary>
        private static void WeaponSlamBurst(On.EntityStates.BrotherMonster.WeaponSlam.orig_OnExit orig, WeaponSlam self)
        {
            orig(self);
            CharacterBody body = self.outer.commonComponents.characterBody;
            if (Main.hasFired || !Util.HasEffectiveAuthority(self.outer.networkIdentity) || !body || !ProjectileManager.instance)
            {
                return;
            }
            Main.hasFired = true;
            for (int i = 0; i < 8; i++)
            {
                ProjectileManager.instance.FireProjectile(EntityStates.BrotherMonster.WeaponSlam.waveProjectilePrefab, body.footPosition,
                    Util.QuaternionSafeLookRotation(Quaternion.AngleAxis(45f * i, Vector3.up) * Vector3.forward),
                    self.gameObject, body.damage, EntityStates.BrotherMonster.WeaponSlam.waveProjectileForce, false);
            }
        }

        private static void CleanupPillar(On.EntityStates.BrotherMonster.WeaponSlam.orig_OnEnter orig, WeaponSlam self)
        {
            EntityStates.BrotherMonster.WeaponSlam.pillarProjectilePrefab.transform.localScale = Vector3.one;
            orig(self);
        }
    }
}
