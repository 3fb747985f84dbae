/*
 * Checks that, with Inferno loaded on the Inferno difficulty, Mithrix's ultimate wave and weapon
 * slam keep vanilla behaviour when Mithrix changes are off or a wave is uncounted, except that the
 * slam duration is still set. Each test loads the plugin with a config and loads the stage. It
 * then starts a run, drives Mithrix's state machine and asserts on spawned projectiles or static
 * fields before ending the run.
 */
using System.Linq;
using EntityStates.BrotherMonster;
using EntityStates.Missions.BrotherEncounter;
using InfernoSkinFix.Example;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace InfernoSkinFix.Tests
{
    public class RepairTests : PluginTest
    {
        /// <summary>
        /// Unity names instantiated copies with a "(Clone)" suffix, so this counts the live root
        /// copies of one projectile prefab.
        /// </summary>
        private static int Spawned(string prefab) =>
            SceneManager.GetActiveScene().GetRootGameObjects().Count(g => g.name == prefab + "(Clone)");

        private static void EndRun(Run run)
        {
            Object.Destroy(run);
            // Object.Destroy only takes effect after the current frame, so a frame passes to tear
            // the run down before the next test.
            Game.Frames(1);
        }

        [Theory]
        [InlineData("Mithrix changes off", false, true)]
        [InlineData("uncounted wave", true, false)]
        public void UltWaveGetsNoExtraWaves(string why, bool mithrixChanges, bool incrementCount)
        {
            Load(infernoConfig: "[Mithrix]\nEnableMithrixChanges = " + mithrixChanges);
            var (mithrix, _, _) = Game.LoadStage();
            Run run = Game.StartRun(Inferno.Main.InfernoDiffIndex);
            mithrix.SetNextState(new UltChannelState());
            ((UltChannelState)mithrix.state).FireWave(mithrix.transform.position, false, incrementCount);
            Assert.True(Spawned("BrotherUltLineProjectileRotateLeft") == 1, why);
            EndRun(run);
        }

        [Fact]
        public void MithrixChangesOffLeaveSlamAndPhasesButSetSlamDuration()
        {
            Load(infernoConfig: "[Mithrix]\nEnableMithrixChanges = false");
            var (mithrix, _, encounter) = Game.LoadStage();
            Run run = Game.StartRun(Inferno.Main.InfernoDiffIndex);
            // These values differ from what the asserts expect or keep, so each assert shows
            // whether entering the slam changed that value.
            WeaponSlam.duration = 1f;
            WeaponSlam.waveProjectileCount = 3;
            WeaponSlam.pillarProjectilePrefab.transform.localScale = Vector3.one;
            mithrix.SetNextState(new WeaponSlam());
            encounter.SetNextState(new Phase2());
            Assert.Equal(3f, WeaponSlam.duration);
            Assert.Equal(3, WeaponSlam.waveProjectileCount);
            Assert.Equal(1f, WeaponSlam.pillarProjectilePrefab.transform.localScale.x);
            Assert.IsType<Phase2>(encounter.state);
            EndRun(run);
        }
    }
}
