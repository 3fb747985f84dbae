// Stand-in for the Inferno 1.7.8 mod (HIFU.Inferno; not Inferno itself): its plugin, config, run
// handlers and Eclipse menu start-up, in the shape that InfernoSkinFix binds to. The gold Eclipse
// icons are blank placeholders.
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Inferno.Eclipse;
using Inferno.Skill_Misc;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Inferno
{
    [BepInPlugin("HIFU.Inferno", "Inferno", "1.7.8")]
    public class Main : BaseUnityPlugin
    {
        /// <summary>Inferno's difficulty takes the first index after the game's own.</summary>
        public static readonly DifficultyIndex InfernoDiffIndex = DifficultyIndex.Count;

        public static ConfigEntry<bool> EnableMithrixChanges { get; set; }
        public static ConfigEntry<bool> InfernalEclipse { get; set; }

        /// <summary>Whether this slam's post-slam wave burst has fired.</summary>
        public static bool hasFired;
        public static AssetBundle inferno;
        private static bool infernoRun;

        private void Awake()
        {
            EnableMithrixChanges = Config.Bind("Mithrix", "EnableMithrixChanges", true, "Mithrix fires extra waves, skips Phase 2 and slams harder.");
            InfernalEclipse = Config.Bind("Eclipse", "InfernalEclipse", true, "Eclipse runs use Inferno's descriptions and colours.");
            // The bundle is built in memory from sprites named for Eclipse levels 1 to 8, so
            // LoadAsset finds only these eight paths, unlike Unity, whose AssetBundle has no such
            // constructor and is loaded from a file.
            inferno = new AssetBundle(Enumerable.Range(1, 8)
                .Select(i => new Sprite { name = $"Assets/Inferno/texDifficultyEclipse{i}IconGold.png" }).ToArray<Object>());
            Run.onRunSetRuleBookGlobal += OnRuleBook;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            Run.onRunSetRuleBookGlobal -= OnRuleBook;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private static void OnRuleBook(Run run, RuleBook ruleBook) => infernoRun = ruleBook.FindDifficulty() == InfernoDiffIndex;

        private static void OnRunStart(Run run)
        {
            if (infernoRun)
            {
                HookBehavior.ApplyHooks();
            }
        }

        private static void OnRunDestroy(Run run) => HookBehavior.UndoHooks();

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "lobby")
            {
                StartCoroutine(Eclipse.InfernalEclipse.SetUpIcon());
            }
            else if (scene.name == "eclipseworld")
            {
                StartCoroutine(Eclipse.InfernalEclipse.JankAsHell(scene));
            }
        }
    }
}
