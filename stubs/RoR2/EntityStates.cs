// Stand-in for Risk of Rain 2's entity states (not the game itself): Mithrix's slam and ult waves,
// the Mini Mushrum's spore grenade and the Mithrix encounter's phases, as far as the plugin and
// Inferno's stand-in hook them. Hooked methods are kept out of inlining so detours reach them.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public GameObject gameObject => outer.gameObject;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }
    }
}

namespace EntityStates.BrotherMonster
{
    public class WeaponSlam : EntityState
    {
        public static float duration = 3.5f;
        public static float waveProjectileArc = 90f;
        public static int waveProjectileCount = 3;
        public static float waveProjectileDamageCoefficient = 1f;
        public static float waveProjectileForce = -1000f;
        public static float weaponForce = -1500f;
        public static string muzzleString = "WeaponMuzzle";
        public static GameObject waveProjectilePrefab;
        public static GameObject pillarProjectilePrefab;

        /// <summary>Fans the waves out over the arc ahead of Mithrix, then drops the pillar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = outer.commonComponents.characterBody;
            if (!Util.HasEffectiveAuthority(outer.networkIdentity) || !ProjectileManager.instance || !body)
            {
                return;
            }
            Vector3 aim = outer.commonComponents.inputBank ? outer.commonComponents.inputBank.aimDirection : Vector3.forward;
            for (int i = 0; i < waveProjectileCount; i++)
            {
                float angle = waveProjectileArc * (i + 0.5f) / waveProjectileCount - waveProjectileArc / 2f;
                Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.ProjectOnPlane(aim, Vector3.up);
                ProjectileManager.instance.FireProjectile(waveProjectilePrefab, body.footPosition, Util.QuaternionSafeLookRotation(direction),
                    gameObject, body.damage * waveProjectileDamageCoefficient, waveProjectileForce, Util.CheckRoll(body.crit, body.master));
            }
            if (pillarProjectilePrefab)
            {
                ProjectileManager.instance.FireProjectile(pillarProjectilePrefab, body.footPosition, Quaternion.identity,
                    gameObject, body.damage, weaponForce, false);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }

    public class FistSlam : EntityState
    {
        public static float waveProjectileForce = -2000f;
    }

    public class UltChannelState : EntityState
    {
        public static GameObject waveProjectileLeftPrefab;

        /// <summary>A stationary wave starts where it is told; a moving one at Mithrix's feet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireWave(Vector3 position, bool useStationary, bool incrementCount)
        {
            CharacterBody body = outer.commonComponents.characterBody;
            if (Util.HasEffectiveAuthority(outer.networkIdentity) && ProjectileManager.instance && body && waveProjectileLeftPrefab)
            {
                ProjectileManager.instance.FireProjectile(waveProjectileLeftPrefab, useStationary ? position : body.footPosition,
                    Quaternion.identity, gameObject, body.damage, 0f, false);
            }
        }
    }
}

namespace EntityStates.MiniMushroom
{
    public class SporeGrenade : EntityState
    {
        public float baseChargeTime = 2f;
        public float baseDuration = 2.5f;
        public float damageCoefficient = 1f;
        public float chargeTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            chargeTime = baseChargeTime;
        }
    }
}

namespace EntityStates.Missions.BrotherEncounter
{
    public class Phase2 : EntityState
    {
        /// <summary>The game spawns the Brother Throne here; the stand-in has no throne to spawn.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }

    public class Phase3 : EntityState
    {
    }
}
