using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Inferno.Eclipse;
using InfernoSkinFix.Example;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InfernoSkinFix.Tests
{
    /// <summary>
    /// Loads Inferno, InfernoSkinMod and InfernoSkinFix through the chainloader on fresh content,
    /// as a new game process would, and captures the console log. Dispose destroys the plugins.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly string configPath = Directory.CreateTempSubdirectory("isf-config").FullName;

        /// <summary>Raw .cfg text for InfernoSkinFix and for Inferno; empty keeps the defaults.</summary>
        protected void Load(string skinFixConfig = "", string infernoConfig = "", Action beforeStart = null)
        {
            Console.SetOut(output);
            File.WriteAllText(Path.Combine(configPath, "Dranerex.InfernoSkinFix.cfg"), skinFixConfig);
            File.WriteAllText(Path.Combine(configPath, "HIFU.Inferno.cfg"), infernoConfig);
            FreshProcess();
            Game.BuildContent();
            beforeStart?.Invoke();
            Game.StartPlugins(configPath);
        }

        protected string Log => output.ToString();

        /// <summary>Log lines written since the mark.</summary>
        protected string LogSince(int mark) => Log.Substring(mark);

        /// <summary>What a process keeps for its lifetime is cleared, as a restarted game would have it.</summary>
        private static void FreshProcess()
        {
            foreach (string field in new[] { "patched", "failures", "rigs" })
            {
                object collection = typeof(SkinRepairs).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                collection.GetType().GetMethod("Clear").Invoke(collection, null);
            }
            // Inferno's own UndoHooks (repairs off, or the plugin destroyed) adds a CleanupPillar hook
            // that stays for the process, one per run.
            var cleanup = (On.EntityStates.BrotherMonster.WeaponSlam.hook_OnEnter)Delegate.CreateDelegate(
                typeof(On.EntityStates.BrotherMonster.WeaponSlam.hook_OnEnter),
                typeof(Inferno.Skill_Misc.HookBehavior).GetMethod("CleanupPillar", BindingFlags.NonPublic | BindingFlags.Static));
            for (int i = 0; i < 4; i++)
            {
                On.EntityStates.BrotherMonster.WeaponSlam.OnEnter -= cleanup;
            }
            foreach (IList overlays in new IList[] { InfernalEclipse.languageOverlays, InfernalEclipse.languageOverlaysEE })
            {
                overlays.Cast<R2API.LanguageAPI.LanguageOverlay>().ToList().ForEach(o => o.Remove());
                overlays.Clear();
            }
        }

        public void Dispose()
        {
            Object.Destroy(Chainloader.ManagerObject);
            NetworkServer.active = false;
            Console.SetOut(console);
            Directory.Delete(configPath, true);
        }
    }
}
