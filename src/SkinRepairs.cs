using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace InfernoSkinFix
{
    /// <summary>
    /// One Inferno skin needing repair with what its original was missing. Commando, Mercenary and
    /// Artificer skins keep that body's meshes; only Captain, Bandit, and Railgunner open with holes.
    /// </summary>
    internal sealed class SkinRepair
    {
        public readonly InfernoSkin Skin;

        /// <summary>Vanilla skin whose meshes the skin must adopt.</summary>
        public readonly string BaseSkinName;

        /// <summary>Child names activated in addition to BaseSkinName (opt-in halves such as Bandit's accessories).</summary>
        public readonly string[] ExtraActivations;

        /// <summary>Add a bone chain rigged into the skinned meshes, for skins with meshes outside any bone set.</summary>
        public readonly bool AccessoryBones;

        public SkinRepair(InfernoSkin skin, string baseSkinName, string[] extraActivations = null, bool accessoryBones = false)
        {
            Skin = skin;
            BaseSkinName = baseSkinName;
            // Null becomes an empty array so Patch can loop over it without a check.
            ExtraActivations = extraActivations ?? Array.Empty<string>();
            AccessoryBones = accessoryBones;
        }
    }

    internal static class SkinRepairs
    {
        /// <summary>Log output; main sets the sink, so the pure core needs no logger.</summary>
        internal static Action<string> LogInfo = _ => { };

        /// <summary>Error log output; main sets the sink, so the pure core needs no logger.</summary>
        internal static Action<string> LogError = _ => { };

        public static readonly SkinRepair[] All =
        {
            new SkinRepair(InfernoSkins.Captain, "skinCaptainDefault"),
            new SkinRepair(InfernoSkins.Bandit, "skinBandit2Default", extraActivations: new[] { "Bandit2AccessoriesMesh" }, accessoryBones: true),
            new SkinRepair(InfernoSkins.Railgunner, "skinRailGunnerDefault", accessoryBones: true)
        };

        static readonly Dictionary<InfernoSkin, AccessoryRigSpec> rigs = new Dictionary<InfernoSkin, AccessoryRigSpec>();

        /// <summary>The expansion bone rig for a skin, set only for skins that expand their bone set (null for ordinary repairs).</summary>
        public static AccessoryRigSpec FindRig(InfernoSkin skin)
        {
            // A null skin returns null instead of reaching the dictionary, which would throw on a
            // null key.
            return skin != null && rigs.TryGetValue(skin, out AccessoryRigSpec rig) ? rig : null;
        }

        static readonly HashSet<SkinDef> patched = new HashSet<SkinDef>();
        static readonly Dictionary<InfernoSkin, string> failures = new Dictionary<InfernoSkin, string>();

        /// <summary>
        /// Add the missing model meshes to every repaired skin's game objects; failures are kept
        /// for Report.
        /// </summary>
        public static void PatchSkinDefs()
        {
            foreach (SkinRepair repair in All)
            {
                try
                {
                    string failure = Patch(repair);
                    // Only failures are recorded. A skin with no entry here is checked again by
                    // Report against its baked result.
                    if (failure != null) failures[repair.Skin] = failure;
                    else failures.Remove(repair.Skin);
                }
                catch (Exception e) { failures[repair.Skin] = e.GetType().Name + ": " + e.Message; }
            }
        }

        /// <summary>null on success.</summary>
        static string Patch(SkinRepair repair)
        {
            InfernoSkin skin = repair.Skin;
            ModelSkinController controller = InfernoSkins.FindBodyModelSkinController(skin.BodyName);
            SkinDef def = skin.FindBodySkin();
            if (!controller || !def) return $"skin '{skin.SkinName}' not found on {skin.BodyName}";
            // A definition already patched counts as success, so repeated calls change nothing.
            if (patched.Contains(def)) return null;
            // The edits below go to the unbaked definition. A skin already baked or converted is
            // reported as a failure rather than edited.
            if (def.runtimeSkin != null || def.skinDefParams)
                return "skin was already converted or baked before InfernoSkinFix could repair it";
            SkinDef original = controller.skins.FirstOrDefault(d => d && d.name == repair.BaseSkinName);
            if (!original) return $"vanilla skin '{repair.BaseSkinName}' not found";

            // Every lookup and the rig creation happen before any edit, so each early return
            // leaves the SkinDef untouched.
            var extraObjects = new List<Transform>();
            foreach (string child in repair.ExtraActivations)
            {
                Transform t = controller.transform.Find(child);
                if (!t) return $"'{child}' not found on the body model";
                extraObjects.Add(t);
            }

            AccessoryRigSpec rig = null;
            if (repair.AccessoryBones)
            {
                rig = AccessoryRigSpec.TryCreate(skin, def, controller, out string rigFailure);
                if (rig == null) return "accessory bones: " + rigFailure;
            }

            // The vanilla skin goes first, and null or destroyed entries are dropped from the
            // rest.
            if (!def.baseSkins.Contains(original))
                def.baseSkins = new[] { original }.Concat(def.baseSkins.Where(b => b)).ToArray();
            foreach (Transform t in extraObjects)
            {
                // Existing activations of the same object are kept as they are, with no duplicate
                // added.
                if (!def.gameObjectActivations.Any(a => a.gameObject == t.gameObject))
                    def.gameObjectActivations = def.gameObjectActivations.Append(
                        new SkinDef.GameObjectActivation { gameObject = t.gameObject, shouldActivate = true }).ToArray();
            }
            if (rig != null)
            {
                // The rig is published only after every step above has succeeded, so a failed
                // patch leaves no rig behind.
                rigs[skin] = rig;
                // Per-player variants built from the unrepaired skin are disabled.
                InfernoDynamicSkins.DisableOriginal(skin.Token);
            }
            // A definition is marked only after all edits succeed, so a failed patch can be tried
            // again.
            patched.Add(def);
            return null;
        }

        /// <summary>Log the repaired skins and the failures for the game log.</summary>
        public static void Report()
        {
            var repaired = new List<string>();
            foreach (SkinRepair repair in All)
            {
                InfernoSkin skin = repair.Skin;
                if (failures.TryGetValue(skin, out string failure))
                {
                    LogError($"{skin.Survivor} ({skin.SkinName}) not repaired: {failure}");
                    continue;
                }
                SkinDef def = skin.FindBodySkin();
                SkinDef.RuntimeSkin baked = def ? def.runtimeSkin : null;
                // A skin counts as repaired only if it was baked and still lists the vanilla base
                // skin.
                if (baked == null || !def.baseSkins.Any(b => b && b.name == repair.BaseSkinName))
                {
                    LogError($"{skin.Survivor} ({skin.SkinName}) not repaired: the skin was not patched before it was baked.");
                    continue;
                }
                AccessoryRigSpec rig = FindRig(skin);
                // A ChainLength of 1 prints "+1 bone"; 3 prints "+3 bones".
                repaired.Add($"{skin.Survivor} (base {repair.BaseSkinName}, {baked.gameObjectActivationTemplates.Length} activations" +
                             (rig != null ? $", +{rig.ChainLength} bone{(rig.ChainLength == 1 ? "" : "s")} at {rig.InsertAt} for {rig.Meshes.Count} meshes" : "") + ")");
            }
            if (repaired.Count > 0) LogInfo("Repaired Inferno skins: " + string.Join("; ", repaired)
                                            + ". Commando, Mercenary and Artificer need no repair.");
        }
    }
}
