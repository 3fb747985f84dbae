// Stand-in for Inferno 1.7.8's Eclipse menu code (not Inferno itself): the lobby icon and Eclipse
// menu coroutines that InfernoSkinFix replaces, the overlay lists and SwapIcons that it calls.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Inferno.Eclipse
{
    public class InfernalEclipse
    {
        public static List<LanguageAPI.LanguageOverlay> languageOverlays = new List<LanguageAPI.LanguageOverlay>();
        public static List<LanguageAPI.LanguageOverlay> languageOverlaysEE = new List<LanguageAPI.LanguageOverlay>();

        /// <summary>One look at the lobby 0.2 s after it loads, at the difficulty rule's first choice.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator SetUpIcon()
        {
            yield return new WaitForSeconds(0.2f);
            Transform choice = GameObject.Find("CharacterSelectUIMain(Clone)").transform
                .Find("SafeArea/RightHandPanel/RuleVerticalLayout/RuleBookViewerVertical/Viewport/Content")
                .GetChild(1).Find("ChoiceContainer").GetChild(0);
            choice.Find("Button/Icon").GetComponent<Image>().sprite =
                Main.inferno.LoadAsset<Sprite>("Assets/Inferno/texDifficultyEclipse" + choice.name.Replace("Difficulty.Eclipse", "") + "IconGold.png");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator JankAsHell(Scene scene)
        {
            yield return new WaitForSeconds(0.15f);
            for (int i = 1; i <= 16; i++)
            {
                languageOverlays.Add(LanguageAPI.AddOverlay($"ECLIPSE_{i}_DESCRIPTION", Language.GetString($"ECLIPSE_{i}_DESCRIPTION").Replace("Monsoon", "Inferno")));
                languageOverlaysEE.Add(LanguageAPI.AddOverlay($"GROOVYECLIPSE_{i}_DESCRIPTION", Language.GetString($"GROOVYECLIPSE_{i}_DESCRIPTION").Replace("Monsoon", "Inferno")));
            }
            SwapIcons(0, GameObject.Find("HorizontalLayout").transform);
        }

        /// <summary>Gives each medal from the given one on its tier's gold icon.</summary>
        public static void SwapIcons(int first, Transform medals)
        {
            for (int i = first; i < medals.childCount; i++)
            {
                Image medal = medals.GetChild(i).GetComponent<Image>();
                if (medal)
                {
                    medal.sprite = Main.inferno.LoadAsset<Sprite>($"Assets/Inferno/texDifficultyEclipse{i + 1}IconGold.png");
                }
            }
        }
    }
}
