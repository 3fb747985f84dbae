/*
 * Tests the repair of Inferno skins on survivor models. When any precondition fails, the repair
 * must log one error naming the cause and leave the skin's base skins and game object activations
 * as the very same arrays. When it succeeds, it must keep entries that are already listed without
 * adding duplicates. Each test alters the models in the beforeStart callback, before the plugin
 * starts, and then initialises the skin catalog, after which the repair result and the log line
 * are asserted.
 */
using System.Linq;
using InfernoSkinFix.Example;
using InfernoSkinMod;
using RoR2;
using UnityEngine;
using Xunit;

namespace InfernoSkinFix.Tests
{
    public class SkinRepairTests : PluginTest
    {
        /// <summary>A later InfernoSkinMod whose bone index is no longer an int.</summary>
        private class LongIndexModification : Modification
        {
            public new long boneIndex = 5;
        }

        [Theory]
        [InlineData("skin not found", "CaptainBody", "Captain (BCaptain) not repaired: skin 'BCaptain' not found on CaptainBody")]
        [InlineData("vanilla skin not found", "CaptainBody", "Captain (BCaptain) not repaired: vanilla skin 'skinCaptainDefault' not found")]
        [InlineData("already baked", "Bandit2Body", "Bandit (DBandit) not repaired: skin was already converted or baked before InfernoSkinFix could repair it")]
        [InlineData("already converted", "RailgunnerBody", "Railgunner (PGunner) not repaired: skin was already converted or baked before InfernoSkinFix could repair it")]
        [InlineData("accessories mesh missing", "Bandit2Body", "Bandit (DBandit) not repaired: 'Bandit2AccessoriesMesh' not found on the body model")]
        [InlineData("two modifications", "Bandit2Body", "Bandit (DBandit) not repaired: accessory bones: expected 1 DynamicSkins modification for DOTFLARE_SKIN_DBANDIT_NAME, found 2")]
        [InlineData("boneIndex not an int", "Bandit2Body", "Bandit (DBandit) not repaired: accessory bones: unexpected DynamicSkins modification data")]
        [InlineData("affectsbasemodel false", "Bandit2Body", "Bandit (DBandit) not repaired: accessory bones: unexpected DynamicSkins modification data")]
        [InlineData("renderers differ in bones", "Bandit2Body", "Bandit (DBandit) not repaired: accessory bones: body skinned renderers do not share one bone list (count 7, insert at 5)")]
        [InlineData("insert index past the end", "Bandit2Body", "Bandit (DBandit) not repaired: accessory bones: body skinned renderers do not share one bone list (count 7, insert at 8)")]
        [InlineData("parent bone missing", "Bandit2Body", "Bandit (DBandit) not repaired: accessory bones: parent bone 'cape' not found")]
        [InlineData("wrong bindposes count", "Bandit2Body", "Bandit (DBandit) not repaired: accessory bones: mesh 'mdlBandit2Mesh_DBandit' has 7 bindposes, expected 7 + 3")]
        [InlineData("no Inferno mesh", "Bandit2Body", "Bandit (DBandit) not repaired: accessory bones: no Inferno mesh needs the extra bones")]
        public void UnrepairableSkinIsLeftUntouchedAndReported(string broken, string body, string report)
        {
            SkinDef skin = null;
            SkinDef[] baseSkins = null;
            SkinDef.GameObjectActivation[] activations = null;
            Load(beforeStart: () =>
            {
                ModelSkinController model = Game.BodyModel(body);
                // Index 1 is the Inferno skin under repair and index 0 is the vanilla default, as
                // the renaming cases show.
                skin = model.skins[1];
                InfernoSkinModPlugin._DynamicSkinManager.ModificationList.TryGetValue(skin.nameToken, out var mods);
                // mod is null when the token has no DynamicSkins entry, which the null-conditional
                // allows; only the Bandit cases dereference it.
                Modification mod = mods?.Values.First();
                switch (broken)
                {
                    case "skin not found": skin.name = "BCaptainOld"; break;
                    case "vanilla skin not found": model.skins[0].name = "skinCaptainOld"; break;
                    case "already baked": skin.Bake(); break;
                    case "already converted": skin.skinDefParams = new SkinDefParams(); break;
                    case "accessories mesh missing": model.transform.Find("Bandit2AccessoriesMesh").name = "Bandit2Accessories"; break;
                    case "two modifications": mods["BanditHood"] = mod; break;
                    case "boneIndex not an int":
                        // The expected message is about the data and not the count, so this entry
                        // takes the place of the existing one instead of adding a second.
                        mods["BanditCoat"] = new LongIndexModification { prefab = mod.prefab, parentname = mod.parentname, affectsbasemodel = true };
                        break;
                    case "affectsbasemodel false": mod.affectsbasemodel = false; break;
                    case "renderers differ in bones":
                        SkinnedMeshRenderer armor = model.transform.Find("mdlBandit2ArmorMesh").GetComponent<SkinnedMeshRenderer>();
                        // Six bones instead of seven leave the body renderers without one shared
                        // bone list, which is reported with count 7 and insert index 5.
                        armor.bones = armor.bones.Take(6).ToArray();
                        break;
                    // With 7 bones, index 8 lies past the end of the list, so the same shared-list
                    // error is reported.
                    case "insert index past the end": mod.boneIndex = 8; break;
                    case "parent bone missing": mod.parentname = "cape"; break;
                    // The Inferno mesh must carry the 7 body bindposes plus one for each extra
                    // bone, 3 here.
                    case "wrong bindposes count": skin.meshReplacements[0].mesh.bindposes = new Matrix4x4[7]; break;
                    case "no Inferno mesh": skin.meshReplacements = new SkinDef.MeshReplacement[0]; break;
                }
                // These are captured after the skin is broken, so the asserts below prove that the
                // failed repair put no new arrays in place.
                baseSkins = skin.baseSkins;
                activations = skin.gameObjectActivations;
            });

            Game.InitSkinCatalog();

            Assert.Contains("[Error  :InfernoSkinFix] " + report, Log);
            Assert.Same(baseSkins, skin.baseSkins);
            Assert.Same(activations, skin.gameObjectActivations);
        }

        [Fact]
        public void RepairKeepsListedEntriesAndAddsNoDuplicates()
        {
            SkinDef other = null;
            Load(beforeStart: () =>
            {
                ModelSkinController model = Game.BodyModel("Bandit2Body");
                // The Bandit skin already lists its vanilla base skin and activates the
                // accessories mesh, so a repair that appended blindly would duplicate both.
                model.skins[1].baseSkins = new[] { model.skins[0] };
                model.skins[1].gameObjectActivations = new[] { new SkinDef.GameObjectActivation
                {
                    gameObject = model.transform.Find("Bandit2AccessoriesMesh").gameObject,
                    shouldActivate = true,
                } };
                ModelSkinController captain = Game.BodyModel("CaptainBody");
                other = new SkinDef { name = "skinCaptainAlt", rootObject = captain.gameObject };
                // A null slot and an unrelated skin: the repair fills the null with the vanilla
                // skin and keeps the other skin after it.
                captain.skins[1].baseSkins = new[] { null, other };
            });

            Game.InitSkinCatalog();

            SkinDef[] captainSkins = Game.BodyModel("CaptainBody").skins;
            Assert.Equal(new[] { captainSkins[0], other }, captainSkins[1].baseSkins);
            SkinDef[] skins = Game.BodyModel("Bandit2Body").skins;
            Assert.Equal(new[] { skins[0] }, skins[1].baseSkins);
            Assert.Equal(new[] { "Bandit2AccessoriesMesh" }, skins[1].gameObjectActivations.Select(a => a.gameObject.name));
            // Summary line of a successful repair: one base skin, one activation, and 3 bones
            // inserted at index 5 in 1 mesh.
            Assert.Contains("Bandit (base skinBandit2Default, 1 activations, +3 bones at 5 for 1 meshes)", Log);
        }
    }
}
