/*
 * Replaces two of Inferno's Eclipse UI coroutines with detours that return this class's own
 * coroutines instead. One sets Inferno's gold sprite on the lobby Eclipse icon. The other rewrites
 * Eclipse descriptions, recolours the post-processing and menu, then refreshes language text.
 * Install must run first, because every routine reads the stored binding, and Uninstall disposes
 * both detours. A missing target or a failed detour is logged and leaves that repair off rather
 * than throwing.
 */
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace InfernoSkinFix
{
    internal static class InfernoEclipseUi
    {
        /// <summary>
        /// Captures the Eclipse level number from a choice name, e.g. 'Difficulty.Eclipse3' gives
        /// group 1 = '3'; case is ignored.
        /// </summary>
        static readonly Regex EclipseChoice = new Regex(@"Difficulty\.Eclipse(\d+)", RegexOptions.IgnoreCase);
        const string RuleContentPath = "SafeArea/RightHandPanel/RuleVerticalLayout/RuleBookViewerVertical/Viewport/Content";
        static InfernoBinding inferno;
        static Hook setUpIconHook;
        static Hook jankAsHellHook;
        /// <summary>
        /// Cached R2API LanguageAPI.AddOverlay(string, string), looked up by reflection on first
        /// use in AddOverlay.
        /// </summary>
        static MethodInfo addOverlay;

        public static void Install(InfernoBinding binding)
        {
            inferno = binding;
            setUpIconHook = TryHook(binding.SetUpIcon, nameof(SetUpIcon), "lobby Eclipse icon");
            jankAsHellHook = TryHook(binding.JankAsHell, nameof(JankAsHell), "Eclipse menu");
        }

        public static void Uninstall()
        {
            setUpIconHook?.Dispose();
            jankAsHellHook?.Dispose();
            setUpIconHook = null;
            jankAsHellHook = null;
        }

        /// <summary>
        /// Returns null instead of throwing when the target is missing or the Hook constructor
        /// fails, so one broken repair does not stop the other. The replacement is found by name
        /// among this class's non-public static methods, so renaming SetUpIcon or JankAsHell breaks
        /// that lookup.
        /// </summary>
        static Hook TryHook(MethodInfo target, string replacement, string what)
        {
            if (target is null)
            {
                CompatLog.Warning($"{what} repair not installed: Inferno's method was not found");
                return null;
            }

            try
            {
                var hook = new Hook(target, typeof(InfernoEclipseUi).GetMethod(replacement, BindingFlags.NonPublic | BindingFlags.Static));
                CompatLog.Info($"{what} repair active (replaces InfernalEclipse.{target.Name})");
                return hook;
            }
            catch (Exception e)
            {
                CompatLog.Error($"{what} repair not installed: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Neither detour calls orig, so the original coroutine body does not run while the hook is
        /// in place.
        /// </summary>
        static IEnumerator SetUpIcon(Func<IEnumerator> orig) => SetUpIconRoutine();
        static IEnumerator JankAsHell(Func<Scene, IEnumerator> orig, Scene scene) => EclipseMenuRoutine(scene);

        /// <summary>
        /// Waits 0.2 s, then retries every 0.25 s until TrySetUpIcon reports done or about 5 s of
        /// real time have passed since the first attempt.
        /// </summary>
        static IEnumerator SetUpIconRoutine()
        {
            yield return new WaitForSeconds(0.2f);
            var deadline = Time.realtimeSinceStartup + 5f;
            while (!TrySetUpIcon() && Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>
        /// Returns false only while the lobby UI is not built yet, which asks the caller to retry;
        /// true means stop, including when the choice is not an Eclipse level, when the icon or
        /// sprite is missing, or after a logged exception.
        /// </summary>
        static bool TrySetUpIcon()
        {
            try
            {
                var root = GameObject.Find("CharacterSelectUIMain(Clone)");
                var content = root ? root.transform.Find(RuleContentPath) : null;
                // At least two children are needed because the difficulty rule is read from child
                // index 1.
                if (!content || content.childCount < 2)
                {
                    return false;
                }

                // The true argument includes inactive objects in the search.
                var choiceContainer = content.GetChild(1).GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name == "ChoiceContainer");
                if (!choiceContainer || choiceContainer.childCount == 0)
                {
                    return false;
                }

                // Only the first choice in the container is examined.
                var choice = choiceContainer.GetChild(0);
                var m = EclipseChoice.Match(choice.name);
                if (!m.Success)
                {
                    return true; // monsoon's own choice
                }

                var icon = choice.Find("Button/Icon")?.GetComponent<Image>();
                // Builds the asset path from the captured number, e.g. Eclipse3 gives
                // texDifficultyEclipse3IconGold.png; with no loaded bundle the sprite is null and
                // the warning branch runs.
                var sprite = inferno.Bundle ? inferno.Bundle.LoadAsset<Sprite>($"Assets/Inferno/texDifficultyEclipse{m.Groups[1].Value}IconGold.png") : null;
                if (!icon || !sprite)
                {
                    CompatLog.Warning($"lobby Eclipse icon: {(icon ? "Inferno's icon sprite" : "the choice icon")} for {choice.name} was not found");
                    return true;
                }

                icon.sprite = sprite;
                CompatLog.Debug($"lobby Eclipse icon set for {choice.name}");
            }
            catch (Exception e)
            {
                CompatLog.Warning("lobby Eclipse icon repair failed (cosmetic): " + e);
            }

            return true;
        }

        // Each step gets its own recovery.
        static IEnumerator EclipseMenuRoutine(Scene scene)
        {
            // After a short delay the steps run in this fixed order, and each catches its own
            // exception, so a failure in one still lets the later ones run.
            yield return new WaitForSeconds(0.15f);
            Step("descriptions", UpdateEclipseDescriptions);
            Step("colours", () => RecolourWeather(scene));
            Step("menu", () => RecolourMenu(scene));
            Step("language refresh", RefreshLanguage);
        }

        /// <summary>
        /// Turns any exception from the action into a warning that names the step.
        /// </summary>
        static void Step(string what, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                CompatLog.Warning($"Eclipse menu repair, {what} step failed (cosmetic): {e}");
            }
        }

        /// <summary>
        /// When Inferno's Eclipse is on, fills both overlay lists with 16 entries each,
        /// ECLIPSE_1..16 and GROOVYECLIPSE_1..16, but only while the first list is empty, so
        /// repeated calls add nothing. When off, calls each overlay's parameterless Remove, if it
        /// has one, and empties both lists so the next enable rebuilds them.
        /// </summary>
        static void UpdateEclipseDescriptions()
        {
            var overlays = inferno.LanguageOverlays;
            var overlaysEE = inferno.LanguageOverlaysEE;
            if (overlays is null || overlaysEE is null)
            {
                // Step catches this and logs it as a failed descriptions step.
                throw new InvalidOperationException("Inferno's language overlay lists were not found");
            }

            if (inferno.InfernalEclipseEnabled)
            {
                // Only the first list is checked because both lists are filled in the same loop.
                if (overlays.Count > 0) // already rebuilt
                {
                    return;
                }

                for (var i = 1; i <= 16; i++)
                {
                    overlays.Add(AddOverlay($"ECLIPSE_{i}_DESCRIPTION"));
                    overlaysEE.Add(AddOverlay($"GROOVYECLIPSE_{i}_DESCRIPTION"));
                }

                return;
            }

            foreach (var list in new[] { overlays, overlaysEE })
            {
                foreach (var overlay in list)
                {
                    overlay?.GetType().GetMethod("Remove", Type.EmptyTypes)?.Invoke(overlay, null);
                }

                list.Clear();
            }
        }

        /// <summary>
        /// Builds overlay text from the token's current string with three replacements and
        /// registers it under the same token.
        /// </summary>
        static object AddOverlay(string token)
        {
            if (addOverlay is null)
            {
                // Scans loaded assemblies for R2API.LanguageAPI and its static AddOverlay(string,
                // string); if either is absent it throws, nothing is cached, and the next call
                // searches again.
                addOverlay = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("R2API.LanguageAPI", false))
                         .FirstOrDefault(t => t != null) is { } api
                    ? api.GetMethod("AddOverlay", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(string) }, null) ?? throw new InvalidOperationException("R2API.LanguageAPI.AddOverlay(string, string) not found")
                    : throw new InvalidOperationException("R2API.LanguageAPI not found");
            }

            // The third replacement rewrites only the opening of cIsHealth tags, so the existing
            // closing tags still pair with them.
            var text = Language.GetString(token)
                .Replace("Monsoon", "<style=cDeath>Inferno</style>")
                .Replace("\"You only celebrate in the light... because I allow it.\"", "<style=cDeath>\"You'll never bow to another god.</style>\"")
                .Replace("<style=cIsHealth", "<style=cDeath");
            return addOverlay.Invoke(null, new object[] { token, text });
        }

        /// <summary>
        /// Matches only root objects of the given scene by exact name, giving null when none match.
        /// </summary>
        static GameObject Root(Scene scene, string name) =>
            scene.GetRootGameObjects().FirstOrDefault(g => g.name == name);

        static void RecolourWeather(Scene scene)
        {
            // A missing object and a missing volume both report the same message.
            var pp = Root(scene, "Weather, Eclipse")?.transform.Find("PP + Amb")
                ?? throw new InvalidOperationException("'Weather, Eclipse/PP + Amb' post-processing volume not found");
            var volume = pp.GetComponent<PostProcessVolume>();
            if (!volume)
            {
                throw new InvalidOperationException("'Weather, Eclipse/PP + Amb' post-processing volume not found");
            }

            // A profile without ColorGrading leaves colours untouched and returns without an
            // error.
            var grading = volume.profile.GetSetting<ColorGrading>();
            if (!grading)
            {
                return;
            }

            // Enabled sets saturation 50 and hue shift 143 with its override switched on; disabled
            // sets saturation -23 and hue shift 0, leaving the override state unchanged.
            if (inferno.InfernalEclipseEnabled)
            {
                grading.saturation.value = 50f;
                grading.hueShift.overrideState = true;
                grading.hueShift.value = 143f;
            }
            else
            {
                grading.saturation.value = -23f;
                grading.hueShift.value = 0f;
            }

            // Deactivating and reactivating runs the volume's disable and enable callbacks after
            // the settings have changed.
            pp.gameObject.SetActive(false);
            pp.gameObject.SetActive(true);
        }

        static void RecolourMenu(Scene scene)
        {
            var mainPanel = Root(scene, "MENU")?.transform.Find("EclipseRunMenu/Main Panel")
                ?? throw new InvalidOperationException("'MENU/EclipseRunMenu/Main Panel' not found");

            var ready = mainPanel.Find("GenericMenuButtonPanel/JuicePanel/ReadyButton");
            var readyImage = ready?.GetComponent<Image>();
            if (readyImage)
            {
                readyImage.color = new Color32(172, 27, 42, 255);
            }

            var medals = mainPanel.Find("RightPanel/MedalPanel/HorizontalLayout");
            // SwapIcons is invoked as a static method with 0 and the medal layout; if either is
            // missing this is skipped without a log line.
            if (medals && inferno.SwapIcons != null)
            {
                inferno.SwapIcons.Invoke(null, new object[] { 0, medals });
            }
        }

        /// <summary>
        /// Sets the language convar to its own current value, when the convar exists, so the
        /// language is applied again and the new overlays are read.
        /// </summary>
        static void RefreshLanguage()
        {
            var instance = Language.LanguageConVar.instance;
            if (instance != null)
            {
                instance.SetString(instance.GetString());
            }
        }
    }
}
