/*
 * A BepInEx plugin that repairs the six Inferno survivor skins. At startup it wires logging into
 * SkinTrace, SkinRepairs and AccessoryBoneRig, starts InfernoCompat, binds InfernoSkinMod's
 * dynamic skin manager by reflection and detours two game methods. The SkinCatalog.Init detour
 * patches skin definitions before the catalog is built. The ApplySkinAsync detour sets up an
 * accessory bone rig for skins that need one and syncs it after the game's application coroutine
 * finishes. InfernoSkins recognizes the skins by name token and asset name, and optional tracing
 * logs body and display skin state once the catalog and main menu are ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates.BrotherMonster;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Projectile;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace InfernoSkinFix
{
    /// <summary>
    /// The two hard dependencies make BepInEx load Inferno and InfernoSkinMod first and refuse this
    /// plugin without them, while the soft ones only order loading when they are present.
    /// </summary>
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    [BepInDependency(InfernoSkins.InfernoGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(InfernoSkins.SkinModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(LobbySkinsFixGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(R2ApiSkinsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(DynamicSkinsFixGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class InfernoSkinFixPlugin : BaseUnityPlugin
    {
        public const string Guid = "Dranerex.InfernoSkinFix";
        public const string PluginName = "InfernoSkinFix";
        public const string PluginVersion = "0.2.1";

        /// <summary>
        /// Used for load ordering; of these three, only DynamicSkinsFixGuid is also read at
        /// runtime, in Awake.
        /// </summary>
        private const string LobbySkinsFixGuid = "com.KingEnderBrine.LobbySkinsFix";
        private const string R2ApiSkinsGuid = "com.bepis.r2api.skins";
        private const string DynamicSkinsFixGuid = "Miyowi.DynamicSkinsFix";

        /// <summary>
        /// Disposed in OnDestroy, or right away when hook installation fails.
        /// </summary>
        private Hook skinCatalogInitHook;
        private Hook applySkinHook;

        /// <summary>
        /// The logging delegates are set before anything that may log. The catalog callbacks are
        /// registered only after both detours exist, and a hook failure returns early so nothing is
        /// reported for an unrepaired game.
        /// </summary>
        private void Awake()
        {
            SkinTrace.Log = message => Logger.LogInfo(message);
            // The setting is read once here, so a change takes effect on the next start.
            SkinTrace.Enabled = Config.Bind("Diagnostics", "TraceSkinApplication", false,
                "Troubleshooting: log the renderer, mesh, bone and material state of "
                + "Inferno-skinned survivors whenever a skin is applied (lobby and run).").Value;
            SkinRepairs.LogInfo = message => Logger.LogInfo(message);
            SkinRepairs.LogError = message => Logger.LogError(message);
            AccessoryBoneRig.LogError = message => Logger.LogError(message);
            Logger.LogInfo($"{PluginName} {PluginVersion} build={BuildId()} sha256={OwnHash()} "
                + $"with Inferno {InfernoSkins.GetPluginVersion(InfernoSkins.InfernoGuid)} "
                + $"(InfernoSkinMod {InfernoSkins.GetPluginVersion(InfernoSkins.SkinModGuid)})");
            InfernoCompat.Init(this, Logger, Config);

            string dynamicSkinsFix = InfernoSkins.GetPluginVersion(DynamicSkinsFixGuid);
            if (dynamicSkinsFix != null)
            {
                Logger.LogInfo($"DynamicSkinsFix {dynamicSkinsFix} detected: Inferno's own Bandit/Railgunner "
                    + "bone hook stays disabled; InfernoSkinFix adds those bones.");
            }
            // A binding failure disables only the Bandit and Railgunner repairs, and the rest of
            // setup continues.
            if (!InfernoDynamicSkins.Bind())
            {
                Logger.LogError($"Could not read InfernoSkinMod's DynamicSkins data ({InfernoDynamicSkins.BindError}); "
                    + "Bandit and Railgunner will not be repaired.");
            }

            try
            {
                // Init is looked up as a private static parameterless method, and a null result is
                // turned into an exception so the catch below treats it like any other hook
                // failure.
                MethodInfo skinCatalogInit = typeof(SkinCatalog).GetMethod("Init",
                    BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null)
                    ?? throw new MissingMethodException(typeof(SkinCatalog).FullName, "Init");
                skinCatalogInitHook = new Hook(skinCatalogInit,
                    new Func<Func<IEnumerator>, IEnumerator>(OnSkinCatalogInit));

                // ApplySkinAsync is looked up among public methods by its (int, unload type)
                // signature.
                MethodInfo applySkinAsync = typeof(ModelSkinController).GetMethod("ApplySkinAsync",
                    new[] { typeof(int), typeof(RoR2.ContentManagement.AsyncReferenceHandleUnloadType) });
                applySkinHook = new Hook(applySkinAsync, new Func<ApplySkinAsyncFn, ModelSkinController,
                    int, RoR2.ContentManagement.AsyncReferenceHandleUnloadType, IEnumerator>(OnApplySkinAsync));
            }
            catch (Exception e)
            {
                Logger.LogError($"Hook installation failed; Inferno skins are not repaired: {e}");
                // Disposes whichever detour was already created so no half-installed pair remains.
                skinCatalogInitHook?.Dispose();
                applySkinHook?.Dispose();
                return;
            }

            SkinCatalog.availability.CallWhenAvailable(SkinRepairs.Report);

            if (SkinTrace.Enabled)
            {
                SkinCatalog.availability.CallWhenAvailable(ReportBodySkins);
                // ReportDisplaySkins unsubscribes itself, so it runs only for the first main menu.
                MainMenuController.OnMainMenuInitialised += ReportDisplaySkins;
            }
        }

        private void OnDestroy()
        {
            InfernoCompat.Shutdown();
            skinCatalogInitHook?.Dispose();
            applySkinHook?.Dispose();
            MainMenuController.OnMainMenuInitialised -= ReportDisplaySkins;
        }

        /// <summary>
        /// PatchSkinDefs runs synchronously when Init is called, before the game's Init enumerator
        /// is returned to its caller.
        /// </summary>
        private static IEnumerator OnSkinCatalogInit(Func<IEnumerator> orig)
        {
            SkinRepairs.PatchSkinDefs();
            return orig();
        }

        /// <summary>
        /// The game's coroutine is created here but not advanced. The rig is prepared
        /// synchronously, and then the coroutine is wrapped so the rig syncs after it completes and
        /// SkinTrace can watch it.
        /// </summary>
        private static IEnumerator OnApplySkinAsync(ApplySkinAsyncFn orig, ModelSkinController self,
            int skinIndex, RoR2.ContentManagement.AsyncReferenceHandleUnloadType unloadType)
        {
            IEnumerator enumerator = orig(self, skinIndex, unloadType);

            bool rigging = false;
            try
            {
                SkinDef[] skins = self.skins;
                // An out-of-range index falls back to skin 0, and a negative one does too through
                // the unsigned cast. For example, -1 becomes 4294967295, which is not below
                // Length, so skins[0] is used. A null or empty array gives null.
                SkinDef skin = skins != null && skins.Length > 0
                    ? skins[(uint)skinIndex < skins.Length ? skinIndex : 0] : null;
                AccessoryRigSpec spec = SkinRepairs.FindRig(InfernoSkins.Identify(skin));
                if (spec != null)
                {
                    AccessoryBoneRig.Ensure(self, spec);
                }
                // Whether to sync depends on the component, not on spec, so a controller rigged by
                // an earlier skin is still synced after switching to a skin with no rig.
                rigging = self.TryGetComponent(out AccessoryBoneRig _);
            }
            catch (Exception e)
            {
                AccessoryBoneRig.LogError(
                    $"Accessory bone setup failed on '{(self ? self.name : "null")}': {e}");
            }

            if (rigging)
            {
                enumerator = SyncAfter(self, enumerator);
            }
            // Every skin application is wrapped, whether or not an Inferno skin is involved.
            return SkinTrace.Wrap(self, skinIndex, enumerator);
        }

        // Lets the skin application run to completion, then syncs the accessory bone rig.
        private static IEnumerator SyncAfter(ModelSkinController controller, IEnumerator inner)
        {
            // Forwarding each yielded value keeps the game's waits intact, and if inner throws,
            // the sync is skipped.
            while (inner.MoveNext())
            {
                yield return inner.Current;
            }
            // The controller may be destroyed while the coroutine waits, which the Unity null
            // check catches.
            if (controller && controller.TryGetComponent(out AccessoryBoneRig rig))
            {
                rig.Sync();
            }
        }

        /// <summary>
        /// Logs model state, legacy targets, the Inferno skin and the body's first skin side by
        /// side. A survivor without a controller or Inferno skin is skipped silently, and an
        /// exception for one survivor does not stop the others.
        /// </summary>
        private void ReportBodySkins()
        {
            foreach (InfernoSkin inferno in InfernoSkins.All)
            {
                try
                {
                    ModelSkinController controller = InfernoSkins.FindBodyModelSkinController(inferno.BodyName);
                    SkinDef skin = inferno.FindBodySkin();
                    if (!controller || !skin)
                    {
                        continue;
                    }

                    Logger.LogInfo(SkinTrace.DescribeModel($"{inferno.Survivor} body", controller) + "\n"
                        + SkinTrace.DescribeLegacyTargets(skin, controller) + "\n"
                        + SkinTrace.DescribeSkin(skin, "  ") + "\n"
                        + SkinTrace.DescribeSkin(controller.skins[0], "  "));
                }
                catch (Exception e)
                {
                    Logger.LogError($"{inferno.Survivor}: body report failed: {e}");
                }
            }
        }

        /// <summary>
        /// Inspects each survivor's lobby display prefab rather than the body prefab, and appends
        /// every skin on it that Identify maps to this survivor's entry.
        /// </summary>
        private void ReportDisplaySkins()
        {
            MainMenuController.OnMainMenuInitialised -= ReportDisplaySkins;
            foreach (InfernoSkin inferno in InfernoSkins.All)
            {
                try
                {
                    GameObject prefab = BodyCatalog.FindBodyPrefab(inferno.BodyName);
                    SurvivorDef survivor = SurvivorCatalog.FindSurvivorDefFromBody(prefab);
                    ModelSkinController controller = survivor && survivor.displayPrefab
                        ? survivor.displayPrefab.GetComponentInChildren<ModelSkinController>() : null;
                    if (!controller)
                    {
                        continue;
                    }

                    string report = SkinTrace.DescribeModel($"{inferno.Survivor} display", controller);
                    foreach (SkinDef skin in controller.skins)
                    {
                        if (InfernoSkins.Identify(skin) == inferno)
                        {
                            report += "\n" + SkinTrace.DescribeSkin(skin, "  ");
                        }
                    }
                    Logger.LogInfo(report);
                }
                catch (Exception e)
                {
                    Logger.LogError($"{inferno.Survivor}: display report failed: {e}");
                }
            }
        }

        /// <summary>
        /// Falls back to "unknown" when the assembly has no informational version attribute.
        /// </summary>
        private static string BuildId()
        {
            AssemblyInformationalVersionAttribute attribute = typeof(InfernoSkinFixPlugin).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            return attribute?.InformationalVersion ?? "unknown";
        }

        /// <summary>
        /// Hashes this plugin's own DLL as 64 uppercase hex digits with the dashes removed. A read
        /// or hashing failure is reported by its exception type name instead.
        /// </summary>
        private string OwnHash()
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(Info.Location))
                {
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                }
            }
            catch (Exception e)
            {
                return "unavailable (" + e.GetType().Name + ")";
            }
        }

        private delegate IEnumerator ApplySkinAsyncFn(ModelSkinController self, int skinIndex,
            RoR2.ContentManagement.AsyncReferenceHandleUnloadType unloadType);
    }

    /// <summary>
    /// Immutable description of one Inferno skin: the survivor's display name, the body prefab
    /// name, the skin asset name and its name token.
    /// </summary>
    internal sealed class InfernoSkin
    {
        public readonly string Survivor;
        public readonly string BodyName;
        public readonly string SkinName;
        public readonly string Token;

        public InfernoSkin(string survivor, string bodyName, string skinName, string token)
        {
            Survivor = survivor;
            BodyName = bodyName;
            SkinName = skinName;
            Token = token;
        }

        /// <summary>
        /// Requires both the asset name and the token to match exactly; unlike Identify, it rejects
        /// names with a "(" suffix.
        /// </summary>
        public SkinDef FindBodySkin()
        {
            ModelSkinController body = InfernoSkins.FindBodyModelSkinController(BodyName);
            if (!body || body.skins == null)
            {
                return null;
            }
            foreach (SkinDef skin in body.skins)
            {
                if (skin && skin.name == SkinName && skin.nameToken == Token)
                {
                    return skin;
                }
            }
            return null;
        }
    }

    internal static class InfernoSkins
    {
        /// <summary>
        /// GUIDs of the two hard dependencies, also used for version logging and for finding the
        /// skin mod's manager.
        /// </summary>
        public const string InfernoGuid = "HIFU.Inferno";
        public const string SkinModGuid = "com.Dotflare.InfernoSkinMod";

        public static readonly InfernoSkin Commando =
            new InfernoSkin("Commando", "CommandoBody", "MMando", "DOTFLARE_SKIN_MMANDO_NAME");
        public static readonly InfernoSkin Bandit =
            new InfernoSkin("Bandit", "Bandit2Body", "DBandit", "DOTFLARE_SKIN_DBANDIT_NAME");
        public static readonly InfernoSkin Captain =
            new InfernoSkin("Captain", "CaptainBody", "BCaptain", "DOTFLARE_SKIN_BCAPTAIN_NAME");
        public static readonly InfernoSkin Mercenary =
            new InfernoSkin("Mercenary", "MercBody", "HMerc", "DOTFLARE_SKIN_HMERC_NAME");
        public static readonly InfernoSkin Artificer =
            new InfernoSkin("Artificer", "MageBody", "CArti", "DOTFLARE_SKIN_CARTI_NAME");
        public static readonly InfernoSkin Railgunner =
            new InfernoSkin("Railgunner", "RailgunnerBody", "PGunner", "DOTFLARE_SKIN_PGUNNER_NAME");

        /// <summary>
        /// Search order for Identify and FindOnController, where the first match wins.
        /// </summary>
        public static readonly InfernoSkin[] All =
        {
            Commando, Bandit, Captain, Mercenary, Artificer, Railgunner,
        };

        /// <summary>
        /// The token must match exactly, and the name must match either exactly or with a "("
        /// suffix. For example, "MMando(Clone)" with token DOTFLARE_SKIN_MMANDO_NAME maps to
        /// Commando, while "MMandoAlt" does not.
        /// </summary>
        public static InfernoSkin Identify(SkinDef skin)
        {
            if (!skin)
            {
                return null;
            }
            string name = skin.name;
            foreach (InfernoSkin inferno in All)
            {
                if (skin.nameToken != inferno.Token)
                {
                    continue;
                }
                if (name == inferno.SkinName || name.StartsWith(inferno.SkinName + "(", StringComparison.Ordinal))
                {
                    return inferno;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first Inferno skin among the controller's skins, regardless of which skin is
        /// currently applied.
        /// </summary>
        public static InfernoSkin FindOnController(ModelSkinController controller)
        {
            if (!controller || controller.skins == null)
            {
                return null;
            }
            foreach (SkinDef skin in controller.skins)
            {
                InfernoSkin inferno = Identify(skin);
                if (inferno != null)
                {
                    return inferno;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the body prefab, its ModelLocator, the model transform or its
        /// ModelSkinController is missing.
        /// </summary>
        public static ModelSkinController FindBodyModelSkinController(string bodyName)
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName);
            ModelLocator locator = prefab ? prefab.GetComponent<ModelLocator>() : null;
            return locator && locator.modelTransform
                ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
        }

        /// <summary>
        /// Returns null when BepInEx loaded no plugin with that GUID.
        /// </summary>
        public static string GetPluginVersion(string guid)
        {
            return Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info)
                ? info.Metadata.Version.ToString()
                : null;
        }
    }

    /// <summary>
    /// Reaches into InfernoSkinMod's dynamic skin manager by reflection. The accessors return an
    /// empty or sentinel value when the manager or a field is missing instead of throwing.
    /// </summary>
    internal static class InfernoDynamicSkins
    {
        /// <summary>
        /// Covers any visibility and both static and instance members, so the other mod's private
        /// fields are reachable.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Static | BindingFlags.Instance;

        public static object Manager { get; private set; }
        public static string BindError { get; private set; }

        /// <summary>
        /// _DynamicSkinManager is read as a static field of the skin mod's plugin type. Every
        /// failure, including reflection exceptions, goes through Fail, so Manager ends null and
        /// BindError says why.
        /// </summary>
        public static bool Bind()
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(InfernoSkins.SkinModGuid, out PluginInfo info)
                    || !info.Instance)
                {
                    return Fail("InfernoSkinMod is not loaded");
                }
                Type plugin = info.Instance.GetType();
                Manager = plugin.GetField("_DynamicSkinManager", Fields)?.GetValue(null);
                // Fail runs only when Manager is null, and because it returns false, Bind returns
                // false too.
                return Manager != null || Fail(plugin.FullName + "._DynamicSkinManager not found");
            }
            catch (Exception e)
            {
                return Fail(e.GetType().Name + ": " + e.Message);
            }
        }

        private static bool Fail(string error)
        {
            BindError = error;
            Manager = null;
            return false;
        }

        /// <summary>
        /// A null owner or an absent field gives null rather than an exception.
        /// </summary>
        public static object GetField(object owner, string name)
        {
            return owner?.GetType().GetField(name, Fields)?.GetValue(owner);
        }

        public static int ModifiedObjectCount
        {
            get
            {
                // -1 marks an unreadable manager or collection, as distinct from the 0 of an empty
                // one.
                return GetField(Manager, "ModifiedObjects") is ICollection modified ? modified.Count : -1;
            }
        }

        /// <summary>
        /// Looks up the per-token dictionary in ModificationList and copies its values. A missing
        /// manager, list or token yields an empty array.
        /// </summary>
        public static object[] GetModifications(string token)
        {
            if (!(GetField(Manager, "ModificationList") is IDictionary lists)
                || !(lists[token] is IDictionary modifications))
            {
                return Array.Empty<object>();
            }
            object[] values = new object[modifications.Count];
            modifications.Values.CopyTo(values, 0);
            return values;
        }

        public static void DisableOriginal(string token)
        {
            // When the manager's SkinDefs cannot be read as a dictionary, nothing is removed.
            if (GetField(Manager, "SkinDefs") is IDictionary skinDefs)
            {
                skinDefs.Remove(token);
            }
        }
    }
}
