/*
 * Checks that a hook replacement whose target method is missing reports itself unavailable with an
 * error naming the type, and that the WeaponSlam replacement changes behaviour only between Enable
 * and Disable.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using EntityStates.BrotherMonster;
using InfernoSkinFix.Example;
using Xunit;

namespace InfernoSkinFix.Tests
{
    public class HookReplacementTests : PluginTest
    {
        [Fact]
        public void RepairIsUnavailableWithoutTargetAndDetoursOnlyWhileEnabled()
        {
            Load();
            List<HookReplacement> repairs = InfernoRepairs.Create(InfernoBinding.Bind(Chainloader.PluginInfos["HIFU.Inferno"]));
            // The private Add is invoked by reflection to append an entry for a method WeaponSlam
            // lacks; the test reads it back from the list Create returned.
            typeof(InfernoRepairs).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { "Gone", "Gone", typeof(WeaponSlam), null, "WeaponSlamOnEnter" });
            HookReplacement gone = repairs.Last();
            Assert.False(gone.Available);
            Assert.Contains("EntityStates.BrotherMonster.WeaponSlam", gone.Error);

            var (mithrix, _, _) = Game.LoadStage();
            HookReplacement slam = repairs.Single(r => r.Name == "WeaponSlam");
            slam.Enable();
            // Resetting the static duration to 7 before each state change shows whether the
            // replacement ran: it sets 3 while enabled, and the value stays 7 after Disable.
            WeaponSlam.duration = 7f;
            mithrix.SetNextState(new WeaponSlam());
            Assert.Equal(3f, WeaponSlam.duration);
            slam.Disable();
            WeaponSlam.duration = 7f;
            mithrix.SetNextState(new WeaponSlam());
            Assert.Equal(7f, WeaponSlam.duration);
        }
    }
}
