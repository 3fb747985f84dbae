/*
 * Builds a list of optional detours that change Mithrix's ult waves, his weapon slam, Phase 2 of
 * his encounter and the Mini Mushrum spore grenade. Each detour is a HookReplacement that can be
 * enabled or disabled on its own. Create must run first, because it stores the InfernoBinding that
 * the hook bodies read and rebuilds the shared list. Hook bodies log through ReportOnce, so each
 * outcome appears once until BeginRun clears the keys. The slam tuning writes WeaponSlam statics
 * and pillar prefab scales, saving the game's values in gameSlam and setting pillarScaled so the
 * cleanup replacement can put them back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates.BrotherMonster;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace InfernoSkinFix
{
    internal static partial class InfernoRepairs
    {
        /// <summary>
        /// Signature of the game's FireWave with the instance first, matching the orig parameter
        /// that the FireWave replacement receives.
        /// </summary>
        internal delegate void FireWaveOrig(UltChannelState self, Vector3 position, bool useStationary, bool incrementCount);

        /// <summary>
        /// Shared result of Create: Create clears and refills it, and Dispose disposes each active
        /// detour and empties it.
        /// </summary>
        private static readonly List<HookReplacement> replacements = new List<HookReplacement>();
        /// <summary>
        /// Keys already logged by ReportOnce; BeginRun clears them so each message can appear once
        /// per run.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();
        /// <summary>
        /// Set by Create and dereferenced by several hook bodies, so no repair that reads it may be
        /// enabled before Create runs.
        /// </summary>
        private static InfernoBinding inferno;
        /// <summary>
        /// Cached ghost prefab, found once by FindGhostPrefab and then reused by every later
        /// ScalePillar call.
        /// </summary>
        private static GameObject pillarGhost;
        /// <summary>
        /// True while the last successful ScalePillar used a scale other than 1, which tells
        /// CleanupPillarOnEnter that a reset is needed.
        /// </summary>
        private static bool pillarScaled;
        /// <summary>
        /// The game's WeaponSlam duration, wave arc, wave count, wave damage coefficient, wave
        /// force and weapon force, in that order; null until the first tuning saves them and again
        /// after the cleanup restores them.
        /// </summary>
        private static (float, float, int, float, float, float)? gameSlam;

        /// <summary>
        /// Each Add call pairs a display name, the name of the matching Inferno hook, the game
        /// method to detour and the name of a private static method in this class. A failed
        /// reflection lookup becomes an entry with an Error rather than an exception.
        /// WeaponSlam.OnEnter is the target of two entries, the tuning and the pillar cleanup.
        /// </summary>
        public static List<HookReplacement> Create(InfernoBinding binding)
        {
            inferno = binding;
            replacements.Clear();

            // FireWave is matched by its exact (Vector3, bool, bool) parameter list at any
            // visibility, so a differently shaped method yields null and an error entry.
            Add("FireWave", "FireWave",
                typeof(UltChannelState), typeof(UltChannelState).GetMethod(
                    "FireWave", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, new[] { typeof(Vector3), typeof(bool), typeof(bool) }, null), "FireWave");
            Add("SporeGrenade", "SporeGrenade",
                typeof(EntityStates.MiniMushroom.SporeGrenade), DeclaredOnEnter(typeof(EntityStates.MiniMushroom.SporeGrenade)), "SporeGrenadeOnEnter");
            Add("Mithrix Phase 2", "Phase2",
                typeof(EntityStates.Missions.BrotherEncounter.Phase2), DeclaredOnEnter(typeof(EntityStates.Missions.BrotherEncounter.Phase2)), "Phase2OnEnter");
            Add("WeaponSlam", "WeaponSlam",
                typeof(WeaponSlam), DeclaredOnEnter(typeof(WeaponSlam)), "WeaponSlamOnEnter");
            Add("CleanupPillar", "CleanupPillar",
                typeof(WeaponSlam), DeclaredOnEnter(typeof(WeaponSlam)), "CleanupPillarOnEnter");

            return replacements;
        }

        /// <summary>
        /// A repair is only available when both its game target and its replacement method exist;
        /// otherwise Error says which is missing and Enable/Disable stay null.
        /// </summary>
        private static void Add(string name, string infernoHookName, Type selfType, MethodBase target, string replacement)
        {
            // The replacement is found by name among this class's private statics, so renaming one
            // of them turns its entry into an error.
            MethodInfo method = typeof(InfernoRepairs).GetMethod(replacement, BindingFlags.NonPublic | BindingFlags.Static);
            var repair = new HookReplacement { Name = name, InfernoHookName = infernoHookName, SelfType = selfType, Target = target };
            if (target == null || method == null)
            {
                repair.Error = target == null
                    ? $"{selfType.FullName} has no matching method in the current game"
                    : $"replacement method InfernoRepairs.{replacement} not found";
            }
            else
            {
                // The detour exists only while the repair is enabled, so a disabled repair leaves
                // the game method as it was.
                repair.Enable = () => repair.Detour = new Hook(target, method);
                // Detour is nulled after disposal so that a second Disable, or a later Dispose,
                // finds nothing to dispose.
                repair.Disable = () =>
                {
                    repair.Detour?.Dispose();
                    repair.Detour = null;
                };
            }
            replacements.Add(repair);
        }

        /// <summary>
        /// Only a parameterless OnEnter declared on the type itself is accepted; an inherited
        /// OnEnter gives null, which Add reports as missing in the current game.
        /// </summary>
        private static MethodBase DeclaredOnEnter(Type type)
        {
            return type.GetMethod("OnEnter",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        }

        /// <summary>
        /// Disposes the detour of every enabled repair and forgets all entries, so Create has to
        /// run again before any repair can be enabled.
        /// </summary>
        public static void Dispose()
        {
            foreach (HookReplacement replacement in replacements)
            {
                replacement.Detour?.Dispose();
            }
            replacements.Clear();
        }

        public static void BeginRun()
        {
            reported.Clear();
        }

        /// <summary>
        /// Logs only the first time a key is seen since the last BeginRun, and later calls with
        /// that key return at once even if their text differs. For example, two different failures
        /// under "FireWave.error" log only the first.
        /// </summary>
        private static void ReportOnce(string key, string message, bool warning = false)
        {
            if (!reported.Add(key))
            {
                return;
            }
            if (warning)
            {
                CompatLog.Warning(message);
            }
            else
            {
                CompatLog.Info(message);
            }
        }

        /// <summary>
        /// Extra waves are added only for calls with incrementCount set, and they fire before the
        /// game's own wave. Any exception from them is logged once and swallowed, so orig always
        /// runs.
        /// </summary>
        private static void FireWave(FireWaveOrig orig, UltChannelState self, Vector3 position, bool useStationary, bool incrementCount)
        {
            if (incrementCount)
            {
                try
                {
                    FireInfernoWaves(self);
                }
                catch (Exception e)
                {
                    ReportOnce("FireWave.error", "FireWave replacement: Inferno's extra ult waves failed "
                        + "(the game's own waves still fire): " + e, true);
                }
            }

            orig(self, position, useStationary, incrementCount);
        }

        // Four extra waves, 90 degrees apart, around a randomly offset point near the muzzle.
        private static void FireInfernoWaves(UltChannelState self)
        {
            // Returns without firing unless Mithrix changes are on, the state machine exists and
            // this instance has effective authority over it.
            EntityStateMachine outer = self.outer;
            if (!inferno.MithrixChangesEnabled || !outer || !Util.HasEffectiveAuthority(outer.networkIdentity))
            {
                return;
            }
            CharacterBody body = outer.commonComponents.characterBody;
            InputBankTest input = outer.commonComponents.inputBank;
            GameObject prefab = UltChannelState.waveProjectileLeftPrefab;
            // A single warning names which of the four pieces is missing, and only the game's
            // waves fire.
            if (!body || !input || !prefab || !ProjectileManager.instance)
            {
                ReportOnce("FireWave.missing", $"FireWave replacement: skipping Inferno's extra waves (body {(bool)body}, input {(bool)input}, "
                    + $"waveProjectileLeftPrefab {(bool)prefab}, ProjectileManager {(bool)ProjectileManager.instance})", true);
                return;
            }

            Transform muzzle = FindModelChild(outer, WeaponSlam.muzzleString);
            if (!muzzle)
            {
                ReportOnce("FireWave.muzzle", $"FireWave replacement: Mithrix model child '{WeaponSlam.muzzleString}' not found; "
                    + "centering Inferno's extra waves on his feet", true);
            }
            // The center moves by up to 50 units on x and z independently. For example, a muzzle
            // at (10, 0, 0) with rolls of -50 and 20 gives (-40, 0, 20).
            Vector3 center = (muzzle ? muzzle.position : body.footPosition)
                + new Vector3(UnityEngine.Random.Range(-50f, 50f), 0f, UnityEngine.Random.Range(-50f, 50f));
            // The aim is flattened onto the horizontal plane so the waves travel level.
            Vector3 back = Vector3.ProjectOnPlane(input.aimDirection, Vector3.up);

            // Rotations of 0, 90, 180 and 270 degrees about up send waves forward, to both sides
            // and back. Each wave deals four times Mithrix's damage with FistSlam's wave force and
            // rolls its own crit.
            for (int i = 0; i < 4; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(90f * i, Vector3.up) * back;
                ProjectileManager.instance.FireProjectile(prefab, center, Util.QuaternionSafeLookRotation(direction),
                    outer.gameObject, body.damage * 4f, FistSlam.waveProjectileForce, Util.CheckRoll(body.crit, body.master));
            }
            ReportOnce("FireWave.ok", "FireWave replacement active: Inferno's extra Mithrix ult waves fired (first time this run)");
        }

        /// <summary>
        /// Returns null when the model, its ChildLocator or the named child is absent, and the
        /// caller then falls back to the foot position.
        /// </summary>
        private static Transform FindModelChild(EntityStateMachine outer, string childName)
        {
            ModelLocator locator = outer.commonComponents.modelLocator;
            ChildLocator children = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
            return children ? children.FindChild(childName) : null;
        }

        // Skips straight to Phase 3 once the game's Phase 2 has entered.
        private static void Phase2OnEnter(Action<EntityStates.Missions.BrotherEncounter.Phase2> orig, EntityStates.Missions.BrotherEncounter.Phase2 self)
        {
            // orig runs first so the game's Phase 2 entry completes before the next state is
            // queued, and only the server changes phase.
            orig(self);
            if (!inferno.MithrixChangesEnabled || !NetworkServer.active || !self.outer)
            {
                return;
            }
            ReportOnce("Phase2", "Mithrix Phase 2 repair active: skipping to Phase 3 without spawning the Brother Throne");
            self.outer.SetNextState(new EntityStates.Missions.BrotherEncounter.Phase3());
        }

        /// <summary>
        /// The values are set on the state before orig runs, so the game's OnEnter starts with a
        /// 1.25 s charge time and duration and a 1.1 damage coefficient.
        /// </summary>
        private static void SporeGrenadeOnEnter(Action<EntityStates.MiniMushroom.SporeGrenade> orig, EntityStates.MiniMushroom.SporeGrenade self)
        {
            self.baseChargeTime = 1.25f;
            self.baseDuration = 1.25f;
            self.damageCoefficient = 1.1f;
            ReportOnce("SporeGrenade", "SporeGrenade replacement active: Inferno's Mini Mushrum tuning applied (first time this run)");
            orig(self);
        }

        /// <summary>
        /// Tuning runs before orig so the game's slam reads the changed statics, and a failure is
        /// logged once without stopping the slam.
        /// </summary>
        private static void WeaponSlamOnEnter(Action<WeaponSlam> orig, WeaponSlam self)
        {
            try
            {
                ApplyInfernoWeaponSlam(self);
            }
            catch (Exception e)
            {
                ReportOnce("WeaponSlam.error", "WeaponSlam replacement: Inferno's slam changes failed "
                    + "(the game's slam still runs): " + e, true);
            }
            orig(self);
        }

        /// <summary>
        /// The values written here are WeaponSlam statics rather than fields of this state, so they
        /// stay in force for every later slam until CleanupPillarOnEnter restores gameSlam. The 3 s
        /// duration is set whether or not Mithrix changes are on, while the waves, forces and 4x
        /// pillar depend on them.
        /// </summary>
        private static void ApplyInfernoWeaponSlam(WeaponSlam self)
        {
            string pillar = "pillar unchanged (Mithrix changes off)";
            bool burstArmed = false;
            // The game's own slam statics are kept from before the first tuning, so that the
            // cleanup can put them back after the Inferno run.
            gameSlam ??= (WeaponSlam.duration, WeaponSlam.waveProjectileArc, WeaponSlam.waveProjectileCount,
                WeaponSlam.waveProjectileDamageCoefficient, WeaponSlam.waveProjectileForce, WeaponSlam.weaponForce);
            if (inferno.MithrixChangesEnabled)
            {
                WeaponSlam.waveProjectileArc = 360f;
                WeaponSlam.waveProjectileCount = 8;
                WeaponSlam.waveProjectileDamageCoefficient = 2f;
                WeaponSlam.waveProjectileForce = -1600f;
                WeaponSlam.weaponForce = -2300f;
                pillar = ScalePillar(4f);

                // Re-arming Inferno's burst flag lets its post-slam waves fire again for this
                // slam, and a false result is warned about once.
                burstArmed = inferno.ResetWeaponSlamBurst();
                if (!burstArmed)
                {
                    ReportOnce("WeaponSlam.burst", "WeaponSlam replacement: Inferno's Main.hasFired was not found; "
                        + "Inferno's post-slam wave burst fires only once", true);
                }
            }

            WeaponSlam.duration = 3f;
            ReportOnce("WeaponSlam.ok", $"WeaponSlam replacement active: Inferno's slam tuning applied before the game's slam "
                + $"(duration {WeaponSlam.duration:0.##} s; {pillar}; "
                + $"post-slam wave burst {(burstArmed ? "re-armed" : "not re-armed")}); first time this run");
        }

        private static void CleanupPillarOnEnter(Action<WeaponSlam> orig, WeaponSlam self)
        {
            // The pillar prefab is static and never destroyed, so a 4x run pillar
            // would survive into the next run's normal-size slam.
            try
            {
                // The slam statics are as lasting as the pillar, so the game's values go back too.
                if (gameSlam.HasValue)
                {
                    (WeaponSlam.duration, WeaponSlam.waveProjectileArc, WeaponSlam.waveProjectileCount,
                        WeaponSlam.waveProjectileDamageCoefficient, WeaponSlam.waveProjectileForce, WeaponSlam.weaponForce) = gameSlam.Value;
                    // Clearing gameSlam makes the next tuning save the values in force at that
                    // time.
                    gameSlam = null;
                }
                // ScalePillar(1f) restores both prefabs and clears pillarScaled, so this log line
                // appears only after a scaled pillar.
                if (pillarScaled)
                {
                    CompatLog.Info("CleanupPillar replacement: Mithrix pillar reset to normal size after the Inferno run (" + ScalePillar(1f) + ")");
                }
            }
            catch (Exception e)
            {
                ReportOnce("CleanupPillar.error", "CleanupPillar replacement failed (the game's slam still runs): " + e, true);
            }
            orig(self);
        }

        // Scales the pillar projectile and its ghost prefab, which may only be
        // reachable through its addressable reference.
        private static string ScalePillar(float scale)
        {
            // Without a pillar prefab nothing is scaled, and pillarScaled keeps its previous
            // value.
            GameObject projectile = WeaponSlam.pillarProjectilePrefab;
            if (!projectile)
            {
                return "pillar not changed (WeaponSlam.pillarProjectilePrefab is not set)";
            }
            projectile.transform.localScale = Vector3.one * scale;

            // The ghost lookup is repeated on each call until it finds one, which is then cached
            // in pillarGhost.
            GameObject ghost = pillarGhost ? pillarGhost : (pillarGhost = FindGhostPrefab(projectile));
            if (ghost)
            {
                ghost.transform.localScale = Vector3.one * scale;
            }
            // Any scale other than 1 marks the pillar as scaled, so ScalePillar(4f) sets the flag
            // and ScalePillar(1f) clears it.
            pillarScaled = scale != 1f;
            return $"pillar {(ghost ? "and its visual" : "scaled, its visual not found,")} at {scale}x";
        }

        /// <summary>
        /// Prefers the directly assigned ghostPrefab. Otherwise it loads the addressable ghost
        /// synchronously, because WaitForCompletion blocks until loading ends. Returns null when
        /// neither is set or there is no ProjectileController.
        /// </summary>
        private static GameObject FindGhostPrefab(GameObject projectile)
        {
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (!controller)
            {
                return null;
            }
            if (controller.ghostPrefab)
            {
                return controller.ghostPrefab;
            }
            if (controller.ghostPrefabAddress != null && controller.ghostPrefabAddress.RuntimeKeyIsValid())
            {
                return Addressables.LoadAssetAsync<GameObject>(controller.ghostPrefabAddress.RuntimeKey).WaitForCompletion();
            }
            return null;
        }
    }
}
