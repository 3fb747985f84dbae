/*
 * Covers each job of the plugin end to end, with the plugin started as the chainloader starts it:
 * the startup log, the skin repair and accessory rigs, skin tracing, the run event guard, the
 * tracked hook lifecycle, the gameplay repairs in an Inferno run, the lobby and Eclipse menu
 * repairs, and shutdown. Most checks read the plugin's log, so the exact wording and counts of its
 * lines are part of what is tested. Runs are started on a loaded stage and destroyed at the end so
 * their teardown runs too, and later runs on other difficulties check that nothing carries over.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using EntityStates.BrotherMonster;
using EntityStates.MiniMushroom;
using EntityStates.Missions.BrotherEncounter;
using Inferno.Eclipse;
using InfernoSkinFix.Example;
using InfernoSkinMod;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace InfernoSkinFix.Tests
{
    /// <summary>One test a job of the plugin, each started as the chainloader starts it.</summary>
    public class JobTests : PluginTest
    {
        [Fact]
        public void StartLogsVersionsAndInstallsRepairs()
        {
            Load();
            // The sha256 must be 64 upper-case hex digits; the build id is any run of non-space
            // characters.
            Assert.Matches(@"\[Info   :InfernoSkinFix\] InfernoSkinFix 0\.2\.1 build=\S+ sha256=[0-9A-F]{64} with Inferno 1\.7\.8 \(InfernoSkinMod 1\.0\.3\)", Log);
            Assert.Contains("Inferno compatibility: ready", Log);
            Assert.DoesNotContain("[Error", Log);
        }

        [Fact]
        public void StartLogsMissingDynamicSkinsDataAndStillHooks()
        {
            // beforeStart runs ahead of the plugin's start, so start meets the missing manager;
            // the skin repair must still be hooked, as the later repair line shows.
            Load(beforeStart: () => InfernoSkinModPlugin._DynamicSkinManager = null);
            Assert.Contains("Could not read InfernoSkinMod's DynamicSkins data (InfernoSkinMod.InfernoSkinModPlugin._DynamicSkinManager not found)", Log);
            Game.InitSkinCatalog();
            Assert.Contains("Repaired Inferno skins: Captain (base skinCaptainDefault, 0 activations).", Log);
        }

        [Fact]
        public void SkinRepairGivesBaseSkinsActivationAndRigs()
        {
            Load();
            Game.InitSkinCatalog();
            // Each skin's summary gives its base skin, its activation count and, where a rig
            // applies, the bones added, the insert index and the mesh count; Bandit's +3 at 5
            // matches its 7 to 10 bone growth.
            Assert.Contains("Repaired Inferno skins: Captain (base skinCaptainDefault, 0 activations); "
                + "Bandit (base skinBandit2Default, 1 activations, +3 bones at 5 for 1 meshes); "
                + "Railgunner (base skinRailGunnerDefault, 0 activations, +2 bones at 7 for 1 meshes)", Log);
            ModelSkinController bandit = Game.BodyModel("Bandit2Body");
            Assert.Equal(bandit.skins[0], bandit.skins[1].baseSkins[0]);
            Assert.Equal("Bandit2AccessoriesMesh", bandit.skins[1].gameObjectActivations.Single().gameObject.name);
            Assert.Empty(Game.BodyModel("CommandoBody").skins[1].gameObjectActivations);
            // The repaired Bandit skin must no longer be listed under this key in InfernoSkinMod's
            // DynamicSkins data.
            Assert.False(InfernoSkinModPlugin._DynamicSkinManager.SkinDefs.ContainsKey("DOTFLARE_SKIN_DBANDIT_NAME"));
        }

        [Fact]
        public void AccessoryBonesFollowTheAppliedSkin()
        {
            Load();
            Game.InitSkinCatalog();
            ModelSkinController bandit = Game.BodyModel("Bandit2Body");
            SkinnedMeshRenderer mesh = bandit.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
            Transform[] original = mesh.bones;
            Transform chest = bandit.transform.Find("ROOT/base/stomach/chest");

            bandit.ApplySkin(1);
            Assert.Equal(10, mesh.bones.Length);
            Assert.NotNull(chest.Find("BanditCoat").GetComponent<DynamicBone>());
            Assert.NotNull(chest.GetComponent<DynamicBoneCollider>());

            // Switching back to skin 0 must restore the very same bones array and remove the added
            // chain and collider.
            bandit.ApplySkin(0);
            Assert.Same(original, mesh.bones);
            Assert.Null(chest.Find("BanditCoat"));
            Assert.Null(chest.GetComponent<DynamicBoneCollider>());
        }

        [Fact]
        public void SkinTraceLogsInfernoModelsOnly()
        {
            Load("[Diagnostics]\nTraceSkinApplication = true");
            Game.InitSkinCatalog();
            Assert.Contains("Bandit body: model 'mdlBandit2', skin -1", Log);
            Game.LoadTitle();
            Game.Frames(1);
            Assert.Contains("Railgunner display: model 'mdlRailGunner'", Log);

            Game.BodyModel("Bandit2Body").ApplySkin(1);
            Assert.Contains("Bandit skin 1 applied: model 'mdlBandit2', skin 1\n"
                + "  renderer 'mdlBandit2Mesh' active: mesh 'mdlBandit2Mesh_DBandit' (10 bindposes), 10 bones, material 'matDefault'", Log);
            Assert.Contains("accessory rig: present\n  InfernoSkinMod modified objects: 0", Log);

            int mark = Log.Length;
            // A model with no Inferno skin behind it must produce no trace output, so nothing may
            // be logged after the mark.
            ModelSkinController plain = new GameObject("mdlPlain").AddComponent<ModelSkinController>();
            plain.skins = new[] { new SkinDef { name = "skinPlain", rootObject = plain.gameObject } };
            plain.ApplySkin(0);
            Assert.Equal("", LogSince(mark));
        }

        [Fact]
        public void RunEventGuardWrapsInfernoHandlersWhichStillRun()
        {
            Load();
            Assert.Contains("Run start/destroy guard active for 3 Inferno handler(s)", Log);
            Assembly inferno = typeof(Inferno.Main).Assembly;
            foreach (string name in new[] { "onRunStartGlobal", "onRunDestroyGlobal", "onRunSetRuleBookGlobal" })
            {
                // Reads Run's private static event fields; none of their handlers may come from
                // Inferno's assembly, since the guard has taken their place.
                var handlers = ((Delegate)typeof(Run).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).GetInvocationList();
                Assert.DoesNotContain(handlers, h => h.Method.DeclaringType.Assembly == inferno);
            }
            Game.LoadStage();
            Game.StartRun(Inferno.Main.InfernoDiffIndex);
            // Reaching ApplyHooks at run start shows the wrapped Inferno handler still runs.
            Assert.Contains("ApplyHooks (Inferno run #", Log);
        }

        [Fact]
        public void TrackedHookLifecycleInstallsAndRemovesThePlan()
        {
            Load();
            // The counts add up: 6 entries are 5 run hooks plus 1 cleanup hook, and the 5 run
            // hooks split into 1 left to Inferno and 4 replaced.
            Assert.Contains("Inferno hook plan: 6 ApplyHooks entries (5 run hooks, 1 cleanup hooks); run hooks: 1 Inferno + 4 replaced by InfernoSkinFix, 0 skipped; "
                + "cleanup hooks: 0 Inferno + 1 replaced by InfernoSkinFix, 0 skipped", Log);
            Game.LoadStage();
            Run run = Game.StartRun(Inferno.Main.InfernoDiffIndex);
            Assert.Matches(@"ApplyHooks \(Inferno run #\d+\): 1 Inferno hooks \+ 4 InfernoSkinFix replacements installed, 0 incompatible skipped, 0 failed", Log);
            Assert.Contains("Run start reached the handlers after Inferno (host; Inferno run hooks installed: 5)", Log);
            Assert.Contains("KarmaManager present after run start", Log);

            // Destroying the run tears it down: all 5 run hooks come off and the single cleanup
            // hook goes on once.
            Object.Destroy(run);
            Assert.Contains("UndoHooks: removed 5 Inferno run hooks (0 failed); 1 cleanup hooks active (1 added)", Log);
            Assert.Contains("run teardown complete: 0 Inferno run hooks remain, 1 Inferno cleanup hooks active", Log);
        }

        [Fact]
        public void GameplayRepairsRunInAnInfernoRunAndThePillarIsResetAfter()
        {
            Load();
            GameObject ghost = Addressables.LoadAssetAsync<GameObject>(Game.PillarGhostKey).WaitForCompletion();
            var (mithrix, mushrum, encounter) = Game.LoadStage();
            Run run = Game.StartRun(Inferno.Main.InfernoDiffIndex);
            // Set first, so that the check below shows the WeaponSlam repair reset it.
            Inferno.Main.hasFired = true;
            mithrix.SetNextState(new WeaponSlam());
            // In the Inferno run the pillar and its ghost are scaled 4x and duration becomes 3;
            // after the later run on Hard both must be back at 1x with the plain wave values.
            Assert.Equal((4f, 4f), (WeaponSlam.pillarProjectilePrefab.transform.localScale.x, ghost.transform.localScale.x));
            Assert.Equal(3f, WeaponSlam.duration);
            Assert.False(Inferno.Main.hasFired);
            mithrix.SetNextState(new UltChannelState());
            ((UltChannelState)mithrix.state).FireWave(Vector3.zero, false, true);
            // One FireWave call must spawn 5 rotating line projectiles, counted as root objects in
            // the active scene.
            Assert.Equal(5, Spawned("BrotherUltLineProjectileRotateLeft"));
            encounter.SetNextState(new Phase2());
            // Entering Phase2 in an Inferno run must move the encounter straight on to Phase3.
            Assert.IsType<Phase3>(encounter.state);
            mushrum.SetNextState(new SporeGrenade());
            Assert.Equal(1.25f, ((SporeGrenade)mushrum.state).chargeTime);
            Object.Destroy(run);

            (mithrix, _, _) = Game.LoadStage();
            run = Game.StartRun(DifficultyIndex.Hard);
            mithrix.SetNextState(new WeaponSlam());
            Assert.Equal((1f, 1f), (WeaponSlam.pillarProjectilePrefab.transform.localScale.x, ghost.transform.localScale.x));
            Assert.Equal((90f, 3, 1f, -1000f, -1500f), (WeaponSlam.waveProjectileArc, WeaponSlam.waveProjectileCount,
                WeaponSlam.waveProjectileDamageCoefficient, WeaponSlam.waveProjectileForce, WeaponSlam.weaponForce));
            // Inferno's own hooks give the same results in this game, so each repair's own line shows it ran.
            foreach (string repair in new[] { "WeaponSlam replacement active", "FireWave replacement active", "Mithrix Phase 2 repair active",
                "SporeGrenade replacement active", "CleanupPillar replacement: Mithrix pillar reset to normal size after the Inferno run (pillar and its visual at 1x)" })
            {
                Assert.Contains("Inferno compatibility: " + repair, Log);
            }
            Object.Destroy(run);
        }

        [Fact]
        public void LobbyEclipseChoiceGetsInfernosGoldIcon()
        {
            Load();
            Game.LoadLobby();
            Game.Frames(5);
            Assert.Equal("Assets/Inferno/texDifficultyEclipse3IconGold.png", GameObject.Find("Icon").GetComponent<Image>().sprite.name);
            // Inferno's own routine sets the same icon in this lobby; only the repair logs it.
            Assert.Contains("Inferno compatibility: lobby Eclipse icon set for Difficulty.Eclipse3", Log);
            Assert.DoesNotContain("[Warning", Log);
        }

        [Fact]
        public void EclipseMenuGetsOverlaysColoursAndIcons()
        {
            Load();
            Game.LoadEclipseMenu();
            Game.Frames(3);
            Assert.Equal(16, InfernalEclipse.languageOverlays.Count);
            Assert.Equal(16, InfernalEclipse.languageOverlaysEE.Count);
            Assert.Equal("Eclipse 3: starts at <style=cDeath>Inferno</style>.\n<style=cDeath>Enemies grow stronger.</style>", Language.GetString("ECLIPSE_3_DESCRIPTION"));
            ColorGrading grading = GameObject.Find("PP + Amb").GetComponent<PostProcessVolume>().profile.GetSetting<ColorGrading>();
            // The menu's post-process colour grading must have saturation 50 and hue shift 143,
            // and the ready button's red channel must be 172/255 to three decimal places.
            Assert.Equal((50f, 143f), (grading.saturation.value, grading.hueShift.value));
            Assert.Equal(172f / 255f, GameObject.Find("ReadyButton").GetComponent<Image>().color.r, 3);
            Assert.Equal("Assets/Inferno/texDifficultyEclipse8IconGold.png", GameObject.Find("Medal8").GetComponent<Image>().sprite.name);
            Assert.DoesNotContain("[Warning", Log);
        }

        [Fact]
        public void ShutdownLeavesGameAndInfernoAsBefore()
        {
            Load();
            // Destroying the plugin's instance runs its shutdown; afterwards Inferno's handler is
            // again the only run-start handler and SetUpIcon returns an object of a type nested in
            // InfernalEclipse.
            Object.Destroy(Chainloader.PluginInfos["Dranerex.InfernoSkinFix"].Instance);
            var start = (Delegate)typeof(Run).GetField("onRunStartGlobal", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(typeof(Inferno.Main), start.GetInvocationList().Single().Method.DeclaringType);
            Assert.Equal(typeof(InfernalEclipse), InfernalEclipse.SetUpIcon().GetType().DeclaringType);

            Game.InitSkinCatalog();
            // Without the plugin, Captain's skin has no base skins and the Bandit skin keeps the 7
            // vanilla bones.
            Assert.Empty(Game.BodyModel("CaptainBody").skins[1].baseSkins);
            Game.BodyModel("Bandit2Body").ApplySkin(1);
            Assert.Equal(7, Game.BodyModel("Bandit2Body").GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones.Length);

            int mark = Log.Length;
            Game.LoadStage();
            Object.Destroy(Game.StartRun(Inferno.Main.InfernoDiffIndex));
            // A full Inferno run start and destroy must log nothing from the plugin.
            Assert.DoesNotContain("InfernoSkinFix", LogSince(mark));
        }

        /// <summary>
        /// Unity names instantiated copies with a (Clone) suffix, so root objects of the active
        /// scene are matched on the prefab name plus that suffix.
        /// </summary>
        private static int Spawned(string prefab) =>
            SceneManager.GetActiveScene().GetRootGameObjects().Count(g => g.name == prefab + "(Clone)");
    }
}
