// Stand-in for Risk of Rain 2's skin system (not the game itself): skin definitions, their baking
// into path-based runtime skins, the skin catalog and the model skin controller that applies them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2.ContentManagement
{
    /// <summary>
    /// Imitates the game's skins: SkinCatalog bakes every body's SkinDefs into path-keyed
    /// RuntimeSkins, and ModelSkinController applies one to its model by setting the activation,
    /// shared mesh and shared material of each object it finds by path.
    /// </summary>
    public enum AsyncReferenceHandleUnloadType
    {
        AtWill,
    }
}

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public SkinDefParams skinDefParams;
        public RuntimeSkin runtimeSkin;

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct GameObjectActivationTemplate
        {
            public string path;
            public bool shouldActivate;
        }

        public struct MeshReplacementTemplate
        {
            public string path;
            public Mesh mesh;
        }

        public struct RendererInfoTemplate
        {
            public string path;
            public Material defaultMaterial;
        }

        /// <summary>A baked skin names its targets by path under the model, so it fits every copy of it.</summary>
        public sealed class RuntimeSkin
        {
            public GameObjectActivationTemplate[] gameObjectActivationTemplates;
            public MeshReplacementTemplate[] meshReplacementTemplates;
            public RendererInfoTemplate[] rendererInfoTemplates;

            internal void Apply(Transform model)
            {
                foreach (GameObjectActivationTemplate a in gameObjectActivationTemplates)
                {
                    Transform t = Find(model, a.path);
                    t?.gameObject.SetActive(a.shouldActivate);
                }
                foreach (MeshReplacementTemplate m in meshReplacementTemplates)
                {
                    SkinnedMeshRenderer r = Find(model, m.path)?.GetComponent<SkinnedMeshRenderer>();
                    if (r)
                    {
                        r.sharedMesh = m.mesh;
                    }
                }
                foreach (RendererInfoTemplate i in rendererInfoTemplates)
                {
                    Renderer r = Find(model, i.path)?.GetComponent<Renderer>();
                    if (r)
                    {
                        r.sharedMaterial = i.defaultMaterial;
                    }
                }
            }

            private static Transform Find(Transform model, string path) => path.Length == 0 ? model : model.Find(path);
        }

        /// <summary>
        /// Base skins bake first; an entry for the same path replaces the earlier one, so the
        /// skin's own entries win over its bases'. Converted skins take their data from their params.
        /// </summary>
        public void Bake()
        {
            if (runtimeSkin != null)
            {
                return;
            }
            var activations = new Dictionary<string, GameObjectActivationTemplate>();
            var meshes = new Dictionary<string, MeshReplacementTemplate>();
            var materials = new Dictionary<string, RendererInfoTemplate>();
            foreach (SkinDef baseSkin in baseSkins.Where(b => b))
            {
                baseSkin.Bake();
                RuntimeSkin baked = baseSkin.runtimeSkin;
                Array.ForEach(baked.gameObjectActivationTemplates, t => activations[t.path] = t);
                Array.ForEach(baked.meshReplacementTemplates, t => meshes[t.path] = t);
                Array.ForEach(baked.rendererInfoTemplates, t => materials[t.path] = t);
            }
            bool converted = skinDefParams;
            foreach (GameObjectActivation a in converted ? skinDefParams.gameObjectActivations : gameObjectActivations)
            {
                string path = PathOf(a.gameObject.transform);
                activations[path] = new GameObjectActivationTemplate { path = path, shouldActivate = a.shouldActivate };
            }
            foreach (MeshReplacement m in converted ? skinDefParams.meshReplacements : meshReplacements)
            {
                string path = PathOf(m.renderer.transform);
                meshes[path] = new MeshReplacementTemplate { path = path, mesh = m.mesh };
            }
            foreach (CharacterModel.RendererInfo i in converted ? skinDefParams.rendererInfos : rendererInfos)
            {
                string path = PathOf(i.renderer.transform);
                materials[path] = new RendererInfoTemplate { path = path, defaultMaterial = i.defaultMaterial };
            }
            runtimeSkin = new RuntimeSkin
            {
                gameObjectActivationTemplates = activations.Values.ToArray(),
                meshReplacementTemplates = meshes.Values.ToArray(),
                rendererInfoTemplates = materials.Values.ToArray(),
            };
        }

        private string PathOf(Transform t)
        {
            var names = new List<string>();
            for (; t && t != rootObject.transform; t = t.parent)
            {
                names.Insert(0, t.name);
            }
            return string.Join("/", names);
        }
    }

    public sealed class SkinDefParams : ScriptableObject
    {
        public SkinDef.GameObjectActivation[] gameObjectActivations = new SkinDef.GameObjectActivation[0];
        public SkinDef.MeshReplacement[] meshReplacements = new SkinDef.MeshReplacement[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        /// <summary>An index out of range applies skin 0; the skin is baked first if it is not yet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator ApplySkinAsync(int skinIndex, AsyncReferenceHandleUnloadType unloadType)
        {
            // unloadType is ignored, and no asset is loaded or released; the game uses it for the
            // skin's asset handles.
            if (skins.Length == 0)
            {
                yield break;
            }
            skinIndex = (uint)skinIndex < skins.Length ? skinIndex : 0;
            SkinDef skin = skins[skinIndex];
            skin.Bake();
            // The game loads the skin's assets here.
            yield return null;
            skin.runtimeSkin.Apply(transform);
            currentSkinIndex = skinIndex;
        }

        public void ApplySkin(int skinIndex)
        {
            IEnumerator application = ApplySkinAsync(skinIndex, AsyncReferenceHandleUnloadType.AtWill);
            while (application.MoveNext())
            {
            }
        }
    }

    public struct ResourceAvailability
    {
        private List<Action> callbacks;
        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
                return;
            }
            (callbacks = callbacks ?? new List<Action>()).Add(callback);
        }

        public void MakeAvailable()
        {
            available = true;
            foreach (Action callback in callbacks ?? new List<Action>())
            {
                callback();
            }
            callbacks = null;
        }
    }

    public static class SkinCatalog
    {
        public static ResourceAvailability availability;

        /// <summary>Bakes every body's skins (base skins first), then makes the catalog available.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IEnumerator Init()
        {
            foreach (GameObject body in BodyCatalog.allBodyPrefabs)
            {
                ModelLocator locator = body.GetComponent<ModelLocator>();
                ModelSkinController controller = locator && locator.modelTransform
                    ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
                foreach (SkinDef skin in controller ? controller.skins : new SkinDef[0])
                {
                    skin.Bake();
                }
                yield return null;
            }
            availability.MakeAvailable();
        }
    }
}
