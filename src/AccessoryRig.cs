/*
 * Adds an extra chain of accessory bones to a character model whose Inferno skin meshes have more
 * bindposes than the body's skinned renderers have bones. AccessoryRigSpec.TryCreate reads the
 * single modification record for a skin. It checks that every direct-child skinned renderer of the
 * model shares one bone count, and that each matching replacement mesh has exactly that count plus
 * the chain length. AccessoryBoneRig.Ensure then attaches a component that runs on creation and on
 * every LateUpdate. It compares each renderer's current mesh with the spec's mesh set,
 * instantiates the chain under the parent bone and splices its transforms into the bone array when
 * needed, and restores the saved arrays and destroys the chain once no renderer needs it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InfernoSkinFix
{
    /// <summary>
    /// Validated description of how one skin's chain is added to a model; instances exist only when
    /// TryCreate's checks all pass.
    /// </summary>
    internal sealed class AccessoryRigSpec
    {
        public readonly InfernoSkin Skin;
        public readonly GameObject ChainPrefab;
        public readonly string ParentBone;
        /// <summary>
        /// Index in the base bone array where the chain's transforms are spliced; TryCreate keeps
        /// it within 0..BaseBoneCount, so the InsertRange in Extend stays in range.
        /// </summary>
        public readonly int InsertAt;
        public readonly int BaseBoneCount;
        /// <summary>
        /// Number of transforms in the chain prefab whose names do not end in "_end", as counted by
        /// Chain.
        /// </summary>
        public readonly int ChainLength;
        /// <summary>
        /// Raw physics settings object read by reflection in AddDynamicBone; when null, no
        /// DynamicBone is added.
        /// </summary>
        public readonly object DynamicBoneData;
        /// <summary>
        /// Replacement meshes that need the extended bone array; Sync tests each renderer's shared
        /// mesh for membership here.
        /// </summary>
        public readonly HashSet<Mesh> Meshes;

        private AccessoryRigSpec(InfernoSkin skin, GameObject prefab, string parentBone, int insertAt, int baseBoneCount, int chainLength, object dynamicBoneData, HashSet<Mesh> meshes)
        {
            Skin = skin;
            ChainPrefab = prefab;
            ParentBone = parentBone;
            InsertAt = insertAt;
            BaseBoneCount = baseBoneCount;
            ChainLength = chainLength;
            DynamicBoneData = dynamicBoneData;
            Meshes = meshes;
        }

        /// <summary>
        /// Returns null with a reason in error when any check fails, otherwise a spec with error
        /// set to null. The checks run in this order: exactly one modification, its fields present
        /// with the expected types, a shared bone count, an insert index in range, the parent bone
        /// present, and each qualifying mesh's bindpose count.
        /// </summary>
        public static AccessoryRigSpec TryCreate(InfernoSkin skin, SkinDef bodySkin, ModelSkinController body, out string error)
        {
            object[] mods = InfernoDynamicSkins.GetModifications(skin.Token);
            if (mods.Length != 1)
            {
                error = $"expected 1 DynamicSkins modification for {skin.Token}, found {mods.Length}";
                return null;
            }
            object mod = mods[0];
            var prefab = InfernoDynamicSkins.GetField(mod, "prefab") as GameObject;
            var parent = InfernoDynamicSkins.GetField(mod, "parentname") as string;
            var index = InfernoDynamicSkins.GetField(mod, "boneIndex");
            var affectsBase = InfernoDynamicSkins.GetField(mod, "affectsbasemodel");
            // The pattern on index rejects a missing or non-int value, and `affectsBase is true`
            // rejects both a missing field and a boxed false.
            if (!prefab || string.IsNullOrEmpty(parent) || !(index is int insertAt) || !(affectsBase is true))
            {
                error = "unexpected DynamicSkins modification data";
                return null;
            }

            var renderers = BaseRenderers(body.transform);
            // Example: three renderers with 60 bones each and insertAt 12 pass; one renderer with
            // 58 bones, or insertAt 61, fails.
            int boneCount = renderers.Length == 0 ? 0 : renderers[0].bones.Length;
            if (renderers.Length == 0 || renderers.Any(r => r.bones.Length != boneCount) || insertAt < 0 || insertAt > boneCount)
            {
                error = $"body skinned renderers do not share one bone list (count {boneCount}, insert at {insertAt})";
                return null;
            }
            if (!FindChild(body.transform, parent))
            {
                error = $"parent bone '{parent}' not found";
                return null;
            }

            int chainLength = Chain(prefab.transform).Count;
            var meshes = new HashSet<Mesh>();
            foreach (var replacement in bodySkin.meshReplacements)
            {
                // Uses the same direct-parent test as BaseRenderers, so only meshes shown on the
                // renderers the rig will manage are checked.
                if (replacement.mesh && replacement.renderer is SkinnedMeshRenderer
                    && replacement.renderer.transform.parent == body.transform)
                {
                    int n = replacement.mesh.bindposes.Length;
                    // Example: 60 base bones and a 5-transform chain need exactly 65 bindposes;
                    // any other count rejects the whole spec rather than skipping that mesh.
                    if (n != boneCount + chainLength)
                    {
                        error = $"mesh '{replacement.mesh.name}' has {n} bindposes, expected {boneCount} + {chainLength}";
                        return null;
                    }
                    meshes.Add(replacement.mesh);
                }
            }
            // Without a qualifying mesh a rig would never extend any renderer, so no spec is
            // produced.
            if (meshes.Count == 0)
            {
                error = "no Inferno mesh needs the extra bones";
                return null;
            }

            error = null;
            return new AccessoryRigSpec(skin, prefab, parent, insertAt, boneCount, chainLength,
                InfernoDynamicSkins.GetField(mod, "dynamicBoneData"), meshes);
        }

        /// <summary>
        /// Includes inactive renderers, but only those whose transform's parent is the model
        /// itself; skinned renderers nested deeper are ignored.
        /// </summary>
        internal static SkinnedMeshRenderer[] BaseRenderers(Transform model)
            => model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.transform.parent == model).ToArray();

        /// <summary>
        /// Depth-first, pre-order list of the subtree that skips any transform named with an "_end"
        /// suffix but still visits its children. Bone i of a skinned mesh pairs with bindpose i, so
        /// this order decides which bindpose each chain transform drives.
        /// </summary>
        internal static List<Transform> Chain(Transform root)
        {
            var list = new List<Transform>();
            void Walk(Transform t)
            {
                if (!t.name.EndsWith("_end", StringComparison.Ordinal))
                {
                    list.Add(t);
                }
                for (int i = 0; i < t.childCount; i++)
                {
                    Walk(t.GetChild(i));
                }
            }
            Walk(root);
            return list;
        }

        /// <summary>
        /// Depth-first search returning the first transform, root included, whose name matches
        /// exactly, or null when none does.
        /// </summary>
        internal static Transform FindChild(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindChild(root.GetChild(i), name);
                if (found)
                {
                    return found;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Per-model component that keeps the base renderers' bone arrays in step with the meshes they
    /// currently show; renderers, originalBones, seenMesh and extended all share one index per
    /// renderer.
    /// </summary>
    internal sealed class AccessoryBoneRig : MonoBehaviour
    {
        /// <summary>
        /// Error sink that discards messages until something assigns it.
        /// </summary>
        internal static Action<string> LogError = _ => { };

        private AccessoryRigSpec spec;
        private SkinnedMeshRenderer[] renderers;
        /// <summary>
        /// Bone arrays as they were when the rig was created; Sync puts these back when a renderer
        /// stops showing an accessory mesh.
        /// </summary>
        private Transform[][] originalBones;
        /// <summary>
        /// Mesh each renderer had at the previous Sync, so renderers whose mesh has not changed
        /// skip the set lookup.
        /// </summary>
        private Mesh[] seenMesh;
        private bool[] extended;
        /// <summary>
        /// False until the first Sync finishes, so the first pass examines every renderer even when
        /// its mesh equals the null default in seenMesh.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// One chain instance shared by every extended renderer, built on demand and destroyed when
        /// none needs it.
        /// </summary>
        private GameObject chainRoot;
        private Transform[] chain;
        /// <summary>
        /// DynamicBone and collider components added for the chain, including colliders on body
        /// bones outside it, so DetachChain can remove them.
        /// </summary>
        private readonly List<Component> addedComponents = new List<Component>();

        /// <summary>
        /// A second call for the same controller only resyncs the existing rig and ignores the spec
        /// passed in. A new rig is added only when every base renderer has exactly BaseBoneCount
        /// bones, which keeps spec.InsertAt valid for the arrays it will extend.
        /// </summary>
        public static void Ensure(ModelSkinController controller, AccessoryRigSpec spec)
        {
            if (controller.TryGetComponent(out AccessoryBoneRig rig))
            {
                rig.Sync();
                return;
            }
            var renderers = AccessoryRigSpec.BaseRenderers(controller.transform);
            if (renderers.Length == 0 || renderers.Any(r => r.bones.Length != spec.BaseBoneCount))
            {
                LogError($"{spec.Skin.Survivor}: '{controller.name}' does not have the expected {spec.BaseBoneCount}-bone layout; accessory bones not added.");
                return;
            }
            rig = controller.gameObject.AddComponent<AccessoryBoneRig>();
            rig.spec = spec;
            rig.renderers = renderers;
            rig.originalBones = renderers.Select(r => r.bones).ToArray();
            rig.seenMesh = new Mesh[renderers.Length];
            rig.extended = new bool[renderers.Length];
            rig.Sync();
        }

        /// <summary>
        /// Runs after the frame's Update calls, so a mesh swapped earlier in the frame is matched
        /// before rendering.
        /// </summary>
        private void LateUpdate()
        {
            Sync();
        }

        /// <summary>
        /// Example: a renderer switches to a mesh in spec.Meshes, so want becomes true, AttachChain
        /// builds the chain once, and bones becomes the original array plus the chain. If it later
        /// shows another mesh, its original array returns, and when no renderer is still extended
        /// the chain is destroyed.
        /// </summary>
        internal void Sync()
        {
            bool anyExtended = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                // A destroyed renderer is skipped and does not count as extended.
                if (!r)
                {
                    continue;
                }
                var mesh = r.sharedMesh;
                if (initialized && ReferenceEquals(mesh, seenMesh[i]))
                {
                    anyExtended |= extended[i];
                    continue;
                }
                seenMesh[i] = mesh;
                bool want = mesh && spec.Meshes.Contains(mesh);
                if (want != extended[i])
                {
                    if (want && !AttachChain())
                    {
                        // The renderer keeps its original bones; since seenMesh already records
                        // this mesh, the attempt is not repeated until the mesh changes again.
                        want = false;
                    }
                    r.bones = want ? Extend(originalBones[i]) : originalBones[i];
                    extended[i] = want;
                }
                anyExtended |= extended[i];
            }
            initialized = true;
            if (!anyExtended && chainRoot)
            {
                DetachChain();
            }
        }

        /// <summary>
        /// Example: 60 original bones, InsertAt 12 and a chain of 5 give 65 entries: bones 0–11
        /// unchanged, the chain at 12–16, and former bones 12–59 at 17–64.
        /// </summary>
        private Transform[] Extend(Transform[] original)
        {
            var list = new List<Transform>(original.Length + chain.Length);
            list.AddRange(original);
            list.InsertRange(spec.InsertAt, chain);
            return list.ToArray();
        }

        /// <summary>
        /// Returns true when a chain already exists or was just built. Any exception during
        /// instantiation or physics setup is logged, the partial chain and its components are
        /// removed, and false is returned.
        /// </summary>
        private bool AttachChain()
        {
            if (chainRoot)
            {
                return true;
            }
            try
            {
                var parent = AccessoryRigSpec.FindChild(transform, spec.ParentBone);
                chainRoot = Instantiate(spec.ChainPrefab, parent, false);
                // Reset to the prefab's name so lookups by that name, such as the default m_Root
                // in AddDynamicBone, find the instance.
                chainRoot.name = spec.ChainPrefab.name;
                // Built from the instance in the same order TryCreate counted from the prefab, so
                // the splice lines up with the extra bindposes.
                chain = AccessoryRigSpec.Chain(chainRoot.transform).ToArray();
                if (spec.DynamicBoneData != null)
                {
                    AddDynamicBone();
                }
                return true;
            }
            catch (Exception e)
            {
                LogError($"{spec.Skin.Survivor}: could not add accessory bones to '{name}': {e}");
                DetachChain();
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the physics component from the stored data. Plain settings are copied field by
        /// field, while the three name-based fields are resolved to transforms in this instance.
        /// m_Root falls back to the chain root, exclusions are looked up under that root with
        /// unresolved names dropped, and each collider goes on its named transform anywhere in the
        /// model or is skipped when not found.
        /// </summary>
        private void AddDynamicBone()
        {
            var srcBone = spec.DynamicBoneData;
            var bone = chainRoot.AddComponent<DynamicBone>();
            addedComponents.Add(bone);
            CopyMatchingFields(srcBone, bone, "m_Root", "m_Colliders", "m_Exclusions");
            bone.m_Root = AccessoryRigSpec.FindChild(chainRoot.transform,
                InfernoDynamicSkins.GetField(srcBone, "m_Root") as string ?? chainRoot.name);
            bone.m_Exclusions = new List<Transform>();
            if (InfernoDynamicSkins.GetField(srcBone, "m_Exclusions") is IEnumerable<string> exclusions)
            {
                foreach (var name in exclusions)
                {
                    var t = AccessoryRigSpec.FindChild(bone.m_Root, name);
                    if (t)
                    {
                        bone.m_Exclusions.Add(t);
                    }
                }
            }
            bone.m_Colliders = new List<DynamicBoneCollider>();
            if (InfernoDynamicSkins.GetField(srcBone, "m_Colliders") is IEnumerable colliders)
            {
                foreach (var c in colliders)
                {
                    var parent = AccessoryRigSpec.FindChild(transform,
                        InfernoDynamicSkins.GetField(c, "m_parent_name") as string ?? "");
                    if (parent)
                    {
                        var col = parent.gameObject.AddComponent<DynamicBoneCollider>();
                        CopyMatchingFields(c, col, "m_parent_name");
                        bone.m_Colliders.Add(col);
                        addedComponents.Add(col);
                    }
                }
            }
        }

        /// <summary>
        /// Copies a public instance field only when the target has a public instance field of the
        /// same name and exactly the same type; names in skip and any mismatch are left alone.
        /// </summary>
        private static void CopyMatchingFields(object source, object target, params string[] skip)
        {
            foreach (var sourceField in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (Array.IndexOf(skip, sourceField.Name) >= 0)
                {
                    continue;
                }
                var targetField = target.GetType().GetField(sourceField.Name, BindingFlags.Instance | BindingFlags.Public);
                if (targetField != null && targetField.FieldType == sourceField.FieldType)
                {
                    targetField.SetValue(target, sourceField.GetValue(source));
                }
            }
        }

        /// <summary>
        /// Unity defers Destroy to the end of the frame, so the fields are cleared at once; this
        /// lets the next AttachChain build a new chain instead of reusing one that is being
        /// destroyed.
        /// </summary>
        private void DetachChain()
        {
            foreach (var c in addedComponents)
            {
                if (c)
                {
                    Destroy(c);
                }
            }
            addedComponents.Clear();
            if (chainRoot)
            {
                Destroy(chainRoot);
            }
            chainRoot = null;
            chain = null;
        }
    }
}
