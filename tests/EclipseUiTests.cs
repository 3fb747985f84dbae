/*
 * Checks the plugin's repair of Inferno's Eclipse menu and lobby: the language overlays after a
 * second menu load, containment of one failing repair step, and the lobby icon when no gold sprite
 * exists. Scenes are driven through Game helpers, with a few frames let pass so the repair's
 * deferred steps run before anything is asserted. Warnings are read only from log text written
 * after a recorded mark.
 */
using System.Text.RegularExpressions;
using Inferno.Eclipse;
using InfernoSkinFix.Example;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace InfernoSkinFix.Tests
{
    public class EclipseUiTests : PluginTest
    {
        /// <summary>
        /// Joins every plugin warning line logged after the given log offset with newlines; an
        /// empty string means no warning was logged.
        /// </summary>
        private string Warnings(int mark) => string.Join("\n", Regex.Matches(LogSince(mark), @"\[Warning:InfernoSkinFix\].*"));

        [Theory]
        [InlineData(true, 16, "Eclipse 3: starts at <style=cDeath>Inferno</style>.\n<style=cDeath>Enemies grow stronger.</style>")]
        [InlineData(false, 0, "Eclipse 3: starts at Monsoon.\n<style=cIsHealth>Enemies grow stronger.</style>")]
        public void SecondMenuLoadKeepsOverlaysOnceOrRemovesThem(bool infernalEclipse, int overlays, string description)
        {
            Load();
            Game.LoadEclipseMenu();
            Game.Frames(5);
            // The setting flips between the two loads: when on, each list must still hold 16
            // overlays after the second load rather than 32; when off, both lists are emptied and
            // the plain description comes back.
            Inferno.Main.InfernalEclipse.Value = infernalEclipse;
            Game.LoadEclipseMenu();
            Game.Frames(5);
            Assert.Equal(overlays, InfernalEclipse.languageOverlays.Count);
            Assert.Equal(overlays, InfernalEclipse.languageOverlaysEE.Count);
            Assert.Equal(description, Language.GetString("ECLIPSE_3_DESCRIPTION"));
        }

        [Fact]
        public void FailedMenuStepLeavesLaterStepsRunning()
        {
            Load();
            int mark = Log.Length;
            Game.LoadEclipseMenu();
            // Destroying this object before any frame runs makes the colours step fail; exactly
            // one failed step may be logged, and the ready button colour and medal sprite from
            // later steps must still be set.
            Object.Destroy(GameObject.Find("Weather, Eclipse"));
            Game.Frames(5);
            Assert.StartsWith("[Warning:InfernoSkinFix] Inferno compatibility: Eclipse menu repair, colours step failed", Warnings(mark));
            Assert.Single(Regex.Matches(LogSince(mark), "step failed"));
            Assert.Equal((Color)new Color32(172, 27, 42, 255), GameObject.Find("ReadyButton").GetComponent<Image>().color);
            Assert.Equal("Assets/Inferno/texDifficultyEclipse1IconGold.png", GameObject.Find("Medal1").GetComponent<Image>().sprite?.name);
        }

        [Theory]
        [InlineData("Difficulty.Hard", "")]
        [InlineData("Difficulty.Eclipse9", "Inferno's icon sprite for Difficulty.Eclipse9 was not found")]
        public void LobbyChoiceWithoutGoldIconKeepsItsIcon(string choice, string warning)
        {
            Load();
            int mark = Log.Length;
            Game.LoadLobby(choice);
            Game.Frames(10);
            // Both a non-Eclipse choice and an Eclipse choice with no gold sprite keep the default
            // icon; only the latter warns, compared after the log prefix up to the message is
            // stripped.
            Assert.Equal("texDifficultyIcon", GameObject.Find("Icon").GetComponent<Image>().sprite.name);
            Assert.Equal(warning, Regex.Replace(Warnings(mark), @".*lobby Eclipse icon: ", ""));
        }
    }
}
