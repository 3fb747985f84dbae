/*
 * Checks how applying Bandit's skin 1 extends the body mesh's bone array with an accessory chain,
 * builds its DynamicBone and collider from data, and leaves the model alone when a renderer's bone
 * layout differs. Each test loads the plugin and initialises the skin catalog before taking a body
 * model and applying skins.
 */
using System.Linq;
using InfernoSkinFix.Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace InfernoSkinFix.Tests
{
    public class AccessoryRigTests : PluginTest
    {
        /// <summary>
        /// Find returns null for a missing child, so a wrong name fails here with a
        /// NullReferenceException rather than a failed assertion.
        /// </summary>
        private static SkinnedMeshRenderer Renderer(ModelSkinController model, string name) =>
            model.transform.Find(name).GetComponent<SkinnedMeshRenderer>();

        [Fact]
        public void ChainBonesAreInsertedAtSpecIndexWithoutEndBones()
        {
            Load();
            Game.InitSkinCatalog();
            ModelSkinController model = Game.BodyModel("Bandit2Body");
            Transform[] original = Renderer(model, "mdlBandit2Mesh").bones;

            model.ApplySkin(1);
            model.ApplySkin(1);

            // The second application only re-syncs the rig the first one added.
            Assert.DoesNotContain("[Error", Log);
            Transform[] bones = Renderer(model, "mdlBandit2Mesh").bones;
            Assert.Equal(new[] { "ROOT", "base", "stomach", "chest", "head", "BanditCoat", "coat.1", "coat.2", "upper_arm.l", "upper_arm.r" },
                bones.Select(b => b.name));
            // Removing indexes 5 to 7 from the 10-bone array must give back the 7 vanilla
            // Transform objects in order: five before the insert and two after it.
            Assert.Equal(original, bones.Take(5).Concat(bones.Skip(8)));
            Assert.Same(model.transform.Find("ROOT/base/stomach/chest/BanditCoat"), bones[5]);
            // The chain's end bone sits in the hierarchy under coat.2 but is kept out of the bone
            // array, which is why only three chain bones were inserted.
            Assert.True(bones[7].Find("coat.2_end"));
            // The armor keeps its vanilla mesh, so it keeps its own bones.
            Assert.Same(original, Renderer(model, "mdlBandit2ArmorMesh").bones);
        }

        [Fact]
        public void DynamicBoneResolvesNamesOnTheInstanceAndDropsUnknownOnes()
        {
            Load();
            Game.InitSkinCatalog();
            ModelSkinController model = Game.BodyModel("Bandit2Body");

            model.ApplySkin(1);

            // Lookups start from this model's own chest, so the rig's names must have been
            // resolved on the instance the skin was applied to.
            Transform chest = model.transform.Find("ROOT/base/stomach/chest");
            DynamicBone bone = chest.Find("BanditCoat").GetComponent<DynamicBone>();
            Assert.Same(chest.Find("BanditCoat/coat.1"), bone.m_Root);
            Assert.Equal(0.2f, bone.m_Damping);
            // "coat.9" does not exist and is dropped.
            Assert.Equal(new[] { chest.Find("BanditCoat/coat.1/coat.2") }, bone.m_Exclusions);
            // "tail" does not exist, so only the chest collider is added, with the data's values.
            DynamicBoneCollider collider = Assert.Single(model.GetComponentsInChildren<DynamicBoneCollider>(true));
            Assert.Same(chest, collider.transform);
            Assert.Equal(new[] { collider }, bone.m_Colliders);
            Assert.Equal((0.3f, 0.6f), (collider.m_Radius, collider.m_Height));
        }

        [Fact]
        public void ModelWithOtherBoneLayoutGetsNoRig()
        {
            Load();
            Game.InitSkinCatalog();
            ModelSkinController model = Game.BodyModel("Bandit2Body");
            SkinnedMeshRenderer armor = Renderer(model, "mdlBandit2ArmorMesh");
            // With the armor renderer cut to 6 bones, the model no longer fits the expected 7-bone
            // layout, and the whole rig must be refused, even for the untouched body mesh.
            armor.bones = armor.bones.Take(6).ToArray();
            Transform[] bones = Renderer(model, "mdlBandit2Mesh").bones;

            model.ApplySkin(1);

            Assert.Contains("[Error  :InfernoSkinFix] Bandit: 'mdlBandit2' does not have the expected 7-bone layout; accessory bones not added.", Log);
            Assert.False(model.TryGetComponent(out AccessoryBoneRig _));
            // Same array instance, not an equal copy: the body renderer's bones were never
            // reassigned.
            Assert.Same(bones, Renderer(model, "mdlBandit2Mesh").bones);
            Assert.False(model.transform.Find("ROOT/base/stomach/chest/BanditCoat"));
        }
    }
}
