/*
 * Runs every job once, in game order, and logs what the game sees between the plugins' own log
 * lines. After loading content, plugins and the skin catalog, it applies each skin in turn to
 * Bandit and Railgunner and logs the main mesh and any accessory chain. It then reads the lobby's
 * difficulty icon and the Eclipse menu's button, medal and description. Finally it plays three
 * stage runs: an Inferno run, a Monsoon run, and an Inferno run after the InfernoSkinFix plugin
 * component is destroyed. Each run logs the pillar scale and the projectile counts.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EntityStates.BrotherMonster;
using EntityStates.MiniMushroom;
using EntityStates.Missions.BrotherEncounter;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace InfernoSkinFix.Example
{
    /// <summary>
    /// Plays BepInEx and the game for InfernoSkinFix: every job of the plugin runs once, and the
    /// console shows the plugins' log lines with the game's own observations between them.
    /// Usage: dotnet run --project example [config folder]
    /// </summary>
    public static class Program
    {
        private static readonly ManualLogSource game = new ManualLogSource("Game");

        public static void Main(string[] args)
        {
            // The first argument, if given, is the config folder; otherwise "config" beside the
            // program is used.
            string configPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config");
            Game.BuildContent();
            Game.StartPlugins(configPath);
            Game.InitSkinCatalog();
            Game.LoadTitle();
            Game.Frames(1);

            foreach (string body in new[] { "Bandit2Body", "RailgunnerBody" })
            {
                ModelSkinController model = Game.BodyModel(body);
                // The Inferno result is logged straight away, while the vanilla result is logged
                // only after one frame.
                model.ApplySkin(1);
                game.LogInfo($"{body}: Inferno skin applied; {Bones(model)}");
                model.ApplySkin(0);
                Game.Frames(1);
                game.LogInfo($"{body}: vanilla skin applied; {Bones(model)}");
            }

            Game.LoadLobby();
            Game.Frames(10);
            // GameObject.Find returns the first active object with this name.
            Image icon = GameObject.Find("Icon").GetComponent<Image>();
            game.LogInfo($"lobby: Eclipse choice icon is '{icon.sprite.name}'");

            Game.LoadEclipseMenu();
            Game.Frames(5);
            // Red is printed with two decimals, and newlines in the description are replaced so
            // the log stays on one line.
            game.LogInfo($"Eclipse menu: Ready button red {GameObject.Find("ReadyButton").GetComponent<Image>().color.r:0.00}, "
                + $"first medal '{GameObject.Find("Medal1").GetComponent<Image>().sprite?.name}', "
                + $"ECLIPSE_3_DESCRIPTION \"{Language.GetString("ECLIPSE_3_DESCRIPTION").Replace("\n", " ")}\"");

            game.LogInfo("Inferno run starts (host)");
            var (mithrix, mushrum, encounter) = Game.LoadStage();
            Run run = Game.StartRun(Inferno.Main.InfernoDiffIndex);
            mithrix.SetNextState(new WeaponSlam());
            // Spawned counts "BrotherFirePillar(Clone)" roots in the active scene.
            game.LogInfo($"Mithrix slams: pillar at {WeaponSlam.pillarProjectilePrefab.transform.localScale.x}x, {Spawned("BrotherFirePillar")} pillar(s)");
            mithrix.SetNextState(new UltChannelState());
            ((UltChannelState)mithrix.state).FireWave(mithrix.transform.position, false, true);
            game.LogInfo($"Mithrix ult: {Spawned("BrotherUltLineProjectileRotateLeft")} ult waves, {Spawned("BrotherSunderWave")} slam waves");
            encounter.SetNextState(new Phase2());
            mushrum.SetNextState(new SporeGrenade());
            // Inferno's Phase2 hook may already have moved the encounter to Phase3 on the host.
            game.LogInfo($"encounter now in {encounter.state.GetType().Name}; Mini Mushrum charges for {((SporeGrenade)mushrum.state).chargeTime:0.00} s");
            // Each run is destroyed and a frame passes before the next stage is loaded.
            Object.Destroy(run);
            Game.Frames(1);

            game.LogInfo("normal run starts");
            (mithrix, _, _) = Game.LoadStage();
            run = Game.StartRun(DifficultyIndex.Hard);
            mithrix.SetNextState(new WeaponSlam());
            game.LogInfo($"Mithrix slams: pillar at {WeaponSlam.pillarProjectilePrefab.transform.localScale.x}x, {Spawned("BrotherSunderWave")} slam waves");
            Object.Destroy(run);
            Game.Frames(1);

            game.LogInfo("InfernoSkinFix is destroyed; the next Inferno run has only Inferno's own hooks");
            // Destroys the plugin component through its chainloader entry, leaving the other
            // plugins loaded.
            Object.Destroy(Chainloader.PluginInfos["Dranerex.InfernoSkinFix"].Instance);
            (mithrix, _, _) = Game.LoadStage();
            run = Game.StartRun(Inferno.Main.InfernoDiffIndex);
            mithrix.SetNextState(new WeaponSlam());
            game.LogInfo($"Mithrix slams: pillar at {WeaponSlam.pillarProjectilePrefab.transform.localScale.x}x by Inferno's own hook");
            Object.Destroy(run);
        }

        private static string Bones(ModelSkinController model)
        {
            // Uses the model's first skinned renderer, inactive ones included.
            SkinnedMeshRenderer mesh = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
            // The accessory chain is the first transform under the model that carries a
            // DynamicBone.
            Transform chain = model.transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.GetComponent<DynamicBone>());
            return $"'{mesh.sharedMesh.name}' has {mesh.bones.Length} bones"
                + (chain ? $", accessory chain '{chain.name}' under '{chain.parent.name}'" : ", no accessory chain");
        }

        /// <summary>
        /// Only root objects are counted, so a clone parented under another object is not.
        /// </summary>
        private static int Spawned(string prefab) =>
            SceneManager.GetActiveScene().GetRootGameObjects().Count(g => g.name == prefab + "(Clone)");
    }
}
