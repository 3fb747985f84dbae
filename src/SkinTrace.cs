using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RoR2;
using UnityEngine;

namespace InfernoSkinFix
{
    /// <summary>
    /// Troubleshooting output for Diagnostics.TraceSkinApplication: the renderer, mesh, bone and
    /// material state of Inferno-skinned survivors, so that a hole in a skin can be traced to the
    /// step that left it. Every Describe returns a multi-line string that the caller logs.
    /// </summary>
    internal static class SkinTrace
    {
        /// <summary>Log output; main sets the sink, so the trace needs no logger of its own.</summary>
        internal static Action<string> Log = _ => { };

        /// <summary>Set from the config in Awake; while false, Wrap hands every application back unchanged.</summary>
        internal static bool Enabled;

        /// <summary>
        /// Only models that carry an Inferno skin are traced, so other survivors cost nothing. The
        /// returned enumerator runs the application through before it logs, so it also sees the
        /// accessory bone sync that runs inside it.
        /// </summary>
        public static IEnumerator Wrap(ModelSkinController controller, int skinIndex, IEnumerator application)
        {
            InfernoSkin inferno = Enabled ? InfernoSkins.FindOnController(controller) : null;
            return inferno == null ? application : Traced(controller, skinIndex, inferno, application);
        }

        private static IEnumerator Traced(ModelSkinController controller, int skinIndex, InfernoSkin inferno, IEnumerator application)
        {
            while (application.MoveNext())
            {
                yield return application.Current;
            }
            // The controller may be destroyed while the application is still running.
            if (!controller)
            {
                yield break;
            }
            // A trace failure is only logged; the skin is already applied.
            try
            {
                Log(DescribeModel($"{inferno.Survivor} skin {skinIndex} applied", controller));
            }
            catch (Exception e)
            {
                Log($"{inferno.Survivor}: skin trace failed: {e}");
            }
        }

        /// <summary>
        /// Inactive renderers are listed too, since a mesh that never shows is one of the holes
        /// this trace is for.
        /// </summary>
        public static string DescribeModel(string label, ModelSkinController controller)
        {
            var text = new StringBuilder($"{label}: model '{controller.name}', skin {controller.currentSkinIndex}");
            foreach (SkinnedMeshRenderer r in controller.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = r.sharedMesh;
                text.Append($"\n  renderer '{r.name}' {(r.gameObject.activeInHierarchy ? "active" : "inactive")}: mesh "
                    + (mesh ? $"'{mesh.name}' ({mesh.bindposes.Length} bindposes)" : "none")
                    + $", {r.bones.Length} bones, material {Name(r.sharedMaterial)}");
            }
            text.Append(controller.TryGetComponent(out AccessoryBoneRig _) ? "\n  accessory rig: present" : "\n  accessory rig: none");
            // -1 means the DynamicSkins data could not be read.
            text.Append($"\n  InfernoSkinMod modified objects: {InfernoDynamicSkins.ModifiedObjectCount}");
            return text.ToString();
        }

        /// <summary>
        /// A legacy entry that points outside the model is one a baked skin cannot reach on it.
        /// </summary>
        public static string DescribeLegacyTargets(SkinDef skin, ModelSkinController controller)
        {
            var text = new StringBuilder($"{Name(skin)} legacy targets on '{controller.name}':");
            void Target(string kind, Component target)
            {
                text.Append($"\n  {kind} '{(target ? target.name : "null")}': "
                    + (target && IsUnder(target.transform, controller.transform) ? "under the model" : "NOT under the model"));
            }
            foreach (SkinDef.MeshReplacement m in skin.meshReplacements)
            {
                Target("mesh replacement", m.renderer);
            }
            foreach (SkinDef.GameObjectActivation a in skin.gameObjectActivations)
            {
                Target("activation", a.gameObject ? a.gameObject.transform : null);
            }
            foreach (CharacterModel.RendererInfo i in skin.rendererInfos)
            {
                Target("renderer info", i.renderer);
            }
            return text.ToString();
        }

        /// <summary>Each line starts with indent, so a skin nests under the model it belongs to.</summary>
        public static string DescribeSkin(SkinDef skin, string indent)
        {
            var lines = new List<string>
            {
                $"skin {Name(skin)} token {skin.nameToken}, base skins [{string.Join(", ", skin.baseSkins.Select(Name))}]",
            };
            lines.AddRange(skin.gameObjectActivations.Select(a =>
                $"  activation {Name(a.gameObject)} -> {a.shouldActivate}"));
            lines.AddRange(skin.meshReplacements.Select(m => $"  mesh {Name(m.renderer)} -> {Name(m.mesh)}"));
            lines.AddRange(skin.rendererInfos.Select(i => $"  material {Name(i.renderer)} -> {Name(i.defaultMaterial)}"));
            SkinDef.RuntimeSkin baked = skin.runtimeSkin;
            if (baked == null)
            {
                lines.Add("  not baked");
            }
            else
            {
                lines.Add($"  baked: {baked.gameObjectActivationTemplates.Length} activations, "
                    + $"{baked.meshReplacementTemplates.Length} meshes, {baked.rendererInfoTemplates.Length} materials");
                lines.AddRange(baked.gameObjectActivationTemplates.Select(t => $"    activation '{t.path}' -> {t.shouldActivate}"));
                lines.AddRange(baked.meshReplacementTemplates.Select(t => $"    mesh '{t.path}' -> {Name(t.mesh)}"));
                lines.AddRange(baked.rendererInfoTemplates.Select(t => $"    material '{t.path}' -> {Name(t.defaultMaterial)}"));
            }
            return string.Join("\n", lines.Select(line => indent + line));
        }

        private static bool IsUnder(Transform t, Transform model)
        {
            for (; t; t = t.parent)
            {
                if (t == model)
                {
                    return true;
                }
            }
            return false;
        }

        private static string Name(UnityEngine.Object o) => o ? $"'{o.name}'" : "null";
    }
}
