/*
 * Builds a small game world for three plugin assemblies and drives it. BuildContent creates six
 * survivor bodies and registers them in the body and survivor catalogs. Each body's model is a set
 * of skinned meshes that share one bone list, and carries a vanilla and an Inferno skin. Bandit
 * and Railgunner also get DynamicSkins data, and the method adds Mithrix's projectile prefabs and
 * English Eclipse strings. Program calls BuildContent, StartPlugins and InitSkinCatalog in that
 * order, so the plugins start with this content already in place. The Load methods then fill
 * scenes with named object paths, and StartRun steps frames until the run and its KarmaManager
 * exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using EntityStates.BrotherMonster;
using InfernoSkinMod;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace InfernoSkinFix.Example
{
    /// <summary>
    /// Plays the game around the plugins: builds its content as the game and InfernoSkinMod load
    /// it, loads the plugins through the chainloader, and lays out the scenes the jobs wait for.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// StartPlugins resolves these names against the program's own folder. Their order is only
        /// the order the assemblies are scanned, because the chainloader still loads each plugin
        /// after its dependencies.
        /// </summary>
        public static readonly string[] PluginFiles = { "Inferno.dll", "InfernoSkinMod.dll", "InfernoSkinFix.dll" };

        /// <summary>The Bandit skeleton: bone order is the order of the skinned meshes' bone list.</summary>
        private static readonly string[] Bones = { "ROOT", "ROOT/base", "ROOT/base/stomach", "ROOT/base/stomach/chest",
            "ROOT/base/stomach/chest/head", "ROOT/base/stomach/chest/upper_arm.l", "ROOT/base/stomach/chest/upper_arm.r" };

        /// <summary>
        /// The fields give the SurvivorDef name, body name, model name, vanilla skin name, Inferno
        /// skin name and token. The repaired flag picks the Inferno skin's shape in BuildContent:
        /// true keeps one mesh replacement, no renderer infos and no base skin; false keeps all of
        /// them and uses the vanilla skin as base.
        /// </summary>
        private static readonly (string survivor, string body, string model, string vanilla, string inferno, string token, bool repaired)[] Survivors =
        {
            ("Commando", "CommandoBody", "mdlCommandoDualies", "skinCommandoDefault", "MMando", "DOTFLARE_SKIN_MMANDO_NAME", false),
            ("Bandit", "Bandit2Body", "mdlBandit2", "skinBandit2Default", "DBandit", "DOTFLARE_SKIN_DBANDIT_NAME", true),
            ("Captain", "CaptainBody", "mdlCaptain", "skinCaptainDefault", "BCaptain", "DOTFLARE_SKIN_BCAPTAIN_NAME", true),
            ("Mercenary", "MercBody", "mdlMerc", "skinMercDefault", "HMerc", "DOTFLARE_SKIN_HMERC_NAME", false),
            ("Artificer", "MageBody", "mdlMage", "skinMageDefault", "CArti", "DOTFLARE_SKIN_CARTI_NAME", false),
            ("Railgunner", "RailgunnerBody", "mdlRailGunner", "skinRailGunnerDefault", "PGunner", "DOTFLARE_SKIN_PGUNNER_NAME", true),
        };

        /// <summary>
        /// One key serves both the Addressables catalog entry and the pillar's ghost reference, so
        /// the two always match.
        /// </summary>
        public const string PillarGhostKey = "6a3f1b2c-8d4e-4f50-9a61-7b8c9d0e1f23";

        /// <summary>
        /// Everything the game and InfernoSkinMod have loaded before plugins start: bodies with
        /// their vanilla and Inferno skins, displays, DynamicSkins data, projectiles, strings.
        /// </summary>
        public static void BuildContent()
        {
            // Resets the availability to its default value and, on the next line, replaces
            // InfernoSkinMod's manager, so a repeated call starts from fresh state rather than the
            // previous call's.
            SkinCatalog.availability = default;
            // The same manager object is stored on the plugin class and passed to AddDynamicSkin,
            // so everything added below can be read through
            // InfernoSkinModPlugin._DynamicSkinManager.
            DynamicSkinManager manager = InfernoSkinModPlugin._DynamicSkinManager = new DynamicSkinManager();
            var bodies = new List<GameObject>();
            var survivors = new List<SurvivorDef>();
            foreach (var s in Survivors)
            {
                GameObject body = new GameObject(s.body);
                // The flag is true only for Bandit2Body, so only Bandit's model gets the extra,
                // inactive Bandit2AccessoriesMesh renderer.
                Transform model = BuildModel(s.model, s.body == "Bandit2Body").transform;
                model.SetParent(body.transform);
                body.AddComponent<ModelLocator>().modelTransform = model;
                ModelSkinController controller = model.gameObject.AddComponent<ModelSkinController>();
                // Both skins are built over the same renderers and differ only in name suffix. For
                // Bandit, for example, the main renderer gets "mdlBandit2Mesh_Default" under
                // vanilla and "mdlBandit2Mesh_DBandit" under Inferno.
                SkinDef vanilla = Skin(s.vanilla, "DEFAULT_SKIN", model, "Default");
                SkinDef inferno = Skin(s.inferno, s.token, model, s.inferno);
                // The model ships with its default look.
                foreach (SkinDef.MeshReplacement m in vanilla.meshReplacements)
                {
                    ((SkinnedMeshRenderer)m.renderer).sharedMesh = m.mesh;
                    // Every renderer gets the first renderer info's material object rather than
                    // its own; all of these are named matDefault anyway.
                    m.renderer.sharedMaterial = vanilla.rendererInfos[0].defaultMaterial;
                }
                // For Bandit, Captain and Railgunner, only the first renderer's replacement
                // survives, with no renderer infos and no base skin. Applying that skin alone
                // leaves the other renderers as they were.
                if (s.repaired)
                {
                    // InfernoSkinMod's originals list no base skin and only their own meshes.
                    inferno.meshReplacements = inferno.meshReplacements.Take(1).ToArray();
                    // This is an empty array rather than null, so code that walks rendererInfos
                    // finds zero entries.
                    inferno.rendererInfos = new CharacterModel.RendererInfo[0];
                }
                else
                {
                    // The other three Inferno skins keep a replacement and renderer info for every
                    // renderer and name the vanilla skin as their base.
                    inferno.baseSkins = new[] { vanilla };
                }
                // Vanilla sits at index 0 and Inferno at index 1; Program's ApplySkin(1) and
                // ApplySkin(0) rely on this order.
                controller.skins = new[] { vanilla, inferno };
                // Only these two bodies get DynamicSkins data; the flag picks Bandit's coat over
                // Railgunner's strap.
                if (s.body == "Bandit2Body" || s.body == "RailgunnerBody")
                {
                    AddDynamicSkin(manager, inferno, s.body == "Bandit2Body");
                }
                GameObject display = new GameObject(s.survivor + "Display");
                // The copy is made after the default meshes were set, so the display shows the
                // default look. It is renamed to the model's name because Instantiate would append
                // "(Clone)".
                Object.Instantiate(model.gameObject, display.transform, false).name = s.model;
                bodies.Add(body);
                survivors.Add(new SurvivorDef { name = s.survivor, bodyPrefab = body, displayPrefab = display });
            }
            BodyCatalog.SetBodyPrefabs(bodies.ToArray());
            SurvivorCatalog.SetSurvivorDefs(survivors.ToArray());
            // Projectile prefabs load once per process, like the game's assets.
            if (!WeaponSlam.pillarProjectilePrefab)
            {
                BuildProjectiles();
            }
            var strings = new Dictionary<string, string>();
            // Builds eight pairs of strings. For i = 3 this gives ECLIPSE_3_DESCRIPTION, "Eclipse
            // 3: …", and GROOVYECLIPSE_3_DESCRIPTION, numbered "Eclipse 11".
            for (int i = 1; i <= 8; i++)
            {
                strings[$"ECLIPSE_{i}_DESCRIPTION"] = $"Eclipse {i}: starts at Monsoon.\n<style=cIsHealth>Enemies grow stronger.</style>";
                strings[$"GROOVYECLIPSE_{i}_DESCRIPTION"] = $"Eclipse {i + 8}: starts at Monsoon.\n\"You only celebrate in the light... because I allow it.\"";
            }
            Language.LoadStrings("en", strings);
            // Selects the language that was just loaded, so Language.GetString in Program resolves
            // these tokens.
            Language.LanguageConVar.instance.SetString("en");
        }

        /// <summary>A model whose skinned meshes are its direct children and share one bone list.</summary>
        private static GameObject BuildModel(string name, bool accessories)
        {
            GameObject model = new GameObject(name);
            // Child reuses links that already exist, so the shared prefixes form one chain:
            // "ROOT/base" finds the ROOT made by the first entry. The result has seven transforms
            // in Bones order.
            Transform[] bones = Bones.Select(path => Child(model.transform, path)).ToArray();
            string[] meshes = accessories ? new[] { name + "Mesh", name + "ArmorMesh", "Bandit2AccessoriesMesh" } : new[] { name + "Mesh", name + "ArmorMesh" };
            foreach (string mesh in meshes)
            {
                // Every renderer is given the same bones array built above, which is how all
                // meshes of a model share one bone list.
                SkinnedMeshRenderer renderer = Child(model.transform, mesh).gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.bones = bones;
            }
            // Find searches direct children only, and only Bandit has this mesh; the ?. skips the
            // other models. The mesh is kept but inactive.
            model.transform.Find("Bandit2AccessoriesMesh")?.gameObject.SetActive(false);
            return model;
        }

        /// <summary>A skin that gives every renderer of the model its own mesh and material.</summary>
        private static SkinDef Skin(string name, string token, Transform model, string look)
        {
            // Inactive renderers are included so that Bandit's hidden accessory mesh also gets a
            // replacement: Bandit has three entries, the others two.
            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Each mesh gets one bindpose per skeleton bone, which is 7. AddDynamicSkin later
            // enlarges the first Inferno mesh's bindposes.
            return new SkinDef
            {
                name = name,
                nameToken = token,
                rootObject = model.gameObject,
                meshReplacements = renderers.Select(r => new SkinDef.MeshReplacement
                {
                    renderer = r,
                    mesh = new Mesh { name = $"{r.name}_{look}", bindposes = new Matrix4x4[Bones.Length] },
                }).ToArray(),
                rendererInfos = renderers.Select(r => new CharacterModel.RendererInfo
                {
                    renderer = r,
                    defaultMaterial = new Material { name = $"mat{look}" },
                }).ToArray(),
            };
        }

        /// <summary>
        /// InfernoSkinMod's cape (Bandit) or strap (Railgunner): a bone chain whose meshes carry
        /// the chain's bindposes at the insert index.
        /// </summary>
        private static void AddDynamicSkin(DynamicSkinManager manager, SkinDef inferno, bool bandit)
        {
            GameObject chain = new GameObject(bandit ? "BanditCoat" : "RailgunnerStrap");
            string first = bandit ? "coat.1" : "strap.1";
            // Builds coat.1 → coat.2 → coat.2_end (three transforms) or strap.1 → strap.1_end
            // (two), matching chainLength.
            Child(chain.transform, bandit ? "coat.1/coat.2/coat.2_end" : "strap.1/strap.1_end");
            int chainLength = bandit ? 3 : 2;
            Mesh mesh = inferno.meshReplacements[0].mesh;
            // Only the Inferno skin's first mesh grows: to 7 + 3 = 10 bindposes for Bandit and 7 +
            // 2 = 9 for Railgunner; the other meshes keep 7.
            mesh.bindposes = new Matrix4x4[Bones.Length + chainLength];
            // m_Root holds the name of the chain's first transform, not a reference to it.
            var data = new DynamicBoneData { m_Root = first, m_Damping = 0.2f, m_Elasticity = 0.05f, m_Stiffness = 0.3f };
            if (bandit)
            {
                // Only Bandit's data has exclusions and colliders; the colliders are attached by
                // parent name.
                data.m_Exclusions.AddRange(new[] { "coat.2", "coat.9" });
                data.m_Colliders.Add(new DynamicBoneColliderData { m_parent_name = "chest", m_Radius = 0.3f, m_Height = 0.6f });
                data.m_Colliders.Add(new DynamicBoneColliderData { m_parent_name = "tail", m_Radius = 0.2f });
            }
            // The outer key is the skin's name token and the inner key is the chain object's name.
            // Assigning here replaces any earlier entry for that token.
            manager.ModificationList[inferno.nameToken] = new Dictionary<string, Modification>
            {
                [chain.name] = new Modification
                {
                    prefab = chain,
                    parentname = bandit ? "chest" : "base",
                    boneIndex = bandit ? 5 : Bones.Length,
                    affectsbasemodel = true,
                    dynamicBoneData = data,
                },
            };
            // The SkinDef is keyed by the same token as its modification list.
            manager.SkinDefs[inferno.nameToken] = inferno;
        }

        private static void BuildProjectiles()
        {
            // Each prefab is a bare object with a ProjectileController. Its name is what Program's
            // Spawned counts, with "(Clone)" appended.
            GameObject Projectile(string name)
            {
                GameObject projectile = new GameObject(name);
                projectile.AddComponent<ProjectileController>();
                return projectile;
            }
            WeaponSlam.waveProjectilePrefab = Projectile("BrotherSunderWave");
            UltChannelState.waveProjectileLeftPrefab = Projectile("BrotherUltLineProjectileRotateLeft");
            // The pillar is assigned after the two waves, so the check in BuildContent on the
            // pillar implies the waves exist too.
            WeaponSlam.pillarProjectilePrefab = Projectile("BrotherFirePillar");
            // The pillar's ghost is only reachable through its addressable reference.
            WeaponSlam.pillarProjectilePrefab.GetComponent<ProjectileController>().ghostPrefabAddress = new AssetReference(PillarGhostKey);
            // Registers the ghost under the same key the pillar's reference uses.
            Addressables.AddToCatalog(PillarGhostKey, new GameObject("BrotherFirePillarGhost"));
        }

        /// <summary>Creates (or finds) the chain of children that a "/"-separated path names.</summary>
        public static Transform Child(Transform parent, string path)
        {
            // Each segment is looked up among the direct children of the current transform and
            // created if it is missing. For example, Child(model, "ROOT/base") after "ROOT" exists
            // finds ROOT and creates only base.
            foreach (string name in path.Split('/'))
            {
                Transform next = parent.Find(name);
                if (!next)
                {
                    next = new GameObject(name).transform;
                    next.SetParent(parent);
                }
                parent = next;
            }
            // Returns the transform named by the last segment.
            return parent;
        }

        /// <summary>BepInEx's chainloader, given the three plugins built beside this program.</summary>
        public static void StartPlugins(string configPath)
        {
            Chainloader.Start(PluginFiles.Select(f => Path.Combine(AppContext.BaseDirectory, f)), configPath);
        }

        /// <summary>The game's initialiser calls the skin catalog's Init by reflection and runs it through.</summary>
        public static void InitSkinCatalog()
        {
            // Init is a private static method returning an IEnumerator. It is invoked with no
            // arguments and stepped to the end at once, with no frames run between its steps.
            var init = (IEnumerator)typeof(SkinCatalog).GetMethod("Init", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            while (init.MoveNext())
            {
            }
        }

        /// <summary>
        /// Callers pass enough frames for objects that appear only after later frames.
        /// </summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.RunFrame();
            }
        }

        /// <summary>
        /// Follows body prefab → ModelLocator → model, because BuildContent put the skin controller
        /// on the model, not on the body.
        /// </summary>
        public static ModelSkinController BodyModel(string body) =>
            BodyCatalog.FindBodyPrefab(body).GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();

        public static Scene LoadTitle() => SceneManager.LoadScene("title",
            () => new GameObject("MainMenu").AddComponent<RoR2.UI.MainMenu.MainMenuController>());

        /// <summary>The character select UI with an Eclipse 3 difficulty choice at the rule row Inferno looks at.</summary>
        public static Scene LoadLobby(string difficultyChoice = "Difficulty.Eclipse3") => SceneManager.LoadScene("lobby", () =>
        {
            // Only the last link, Content, is kept. The Artifacts strip is created before the
            // Difficulty strip, so it comes first among Content's children.
            Transform content = Child(new GameObject("CharacterSelectUIMain(Clone)").transform,
                "SafeArea/RightHandPanel/RuleVerticalLayout/RuleBookViewerVertical/Viewport/Content");
            Child(content, "RuleStrip (Artifacts)");
            Transform choice = Child(content, "RuleStrip (Difficulty)/ChoiceContainer/" + difficultyChoice);
            // Program later finds this object by the name "Icon" and logs its sprite's name.
            Child(choice, "Button/Icon").gameObject.AddComponent<Image>().sprite = new Sprite { name = "texDifficultyIcon" };
        });

        /// <summary>The Eclipse menu: its weather volume, Ready button and eight medals.</summary>
        public static Scene LoadEclipseMenu() => SceneManager.LoadScene("eclipseworld", () =>
        {
            // The volume's profile carries a ColorGrading setting with saturation -23.
            PostProcessVolume volume = Child(new GameObject("Weather, Eclipse").transform, "PP + Amb").gameObject.AddComponent<PostProcessVolume>();
            volume.profile = new PostProcessProfile();
            volume.profile.AddSettings<ColorGrading>().saturation.value = -23f;
            Transform panel = Child(new GameObject("MENU").transform, "EclipseRunMenu/Main Panel");
            // The Ready button and the eight medals get Images without sprites, which is why
            // Program reads Medal1's sprite with ?.
            Child(panel, "GenericMenuButtonPanel/JuicePanel/ReadyButton").gameObject.AddComponent<Image>();
            for (int i = 1; i <= 8; i++)
            {
                Child(panel, "RightPanel/MedalPanel/HorizontalLayout/Medal" + i).gameObject.AddComponent<Image>();
            }
        });

        /// <summary>
        /// The moon, hosted here: Mithrix, a Mini Mushrum and the encounter, each with a state machine.
        /// </summary>
        public static (EntityStateMachine mithrix, EntityStateMachine mushrum, EntityStateMachine encounter) LoadStage()
        {
            // The callback fills these locals, and the tuple holds whatever they contain when
            // LoadScene returns.
            EntityStateMachine mithrix = null, mushrum = null, encounter = null;
            // Set before the scene is built, so the stage runs as host. The Phase2 hook checks
            // NetworkServer.active.
            NetworkServer.active = true;
            SceneManager.LoadScene("moon2", () =>
            {
                // A ProjectileManager instance must exist, because WeaponSlamBurst returns early
                // without one.
                new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
                mithrix = Character("BrotherBody", 40f);
                GameObject model = new GameObject("mdlBrother");
                model.transform.SetParent(mithrix.transform);
                Transform muzzle = Child(model.transform, "ROOT/hammer/" + WeaponSlam.muzzleString);
                // The muzzle is registered in a ChildLocator under WeaponSlam.muzzleString, the
                // same name as its transform.
                model.AddComponent<ChildLocator>().transformPairs = new[] { new ChildLocator.NameTransformPair { name = WeaponSlam.muzzleString, transform = muzzle } };
                mithrix.GetComponent<ModelLocator>().modelTransform = model.transform;
                mushrum = Character("MiniMushroomBody", 10f);
                GameObject brotherEncounter = new GameObject("BrotherEncounter");
                brotherEncounter.AddComponent<NetworkIdentity>();
                // The encounter has a NetworkIdentity and a state machine but no CharacterBody.
                encounter = brotherEncounter.AddComponent<EntityStateMachine>();
            });
            return (mithrix, mushrum, encounter);
        }

        /// <summary>
        /// Gives a body the components shown and a damage value (40 for Mithrix, 10 for the Mini
        /// Mushrum). The ModelLocator starts without a model; LoadStage fills it only for Mithrix.
        /// </summary>
        private static EntityStateMachine Character(string name, float damage)
        {
            GameObject body = new GameObject(name);
            body.AddComponent<NetworkIdentity>();
            body.AddComponent<CharacterBody>().damage = damage;
            body.AddComponent<InputBankTest>();
            body.AddComponent<ModelLocator>();
            return body.AddComponent<EntityStateMachine>();
        }

        /// <summary>
        /// A run on the given difficulty; the game starts it on the next frame, and its
        /// KarmaManager appears a few frames later.
        /// </summary>
        public static Run StartRun(DifficultyIndex difficulty)
        {
            Run run = new GameObject("Run").AddComponent<Run>();
            run.SetRuleBook(new RuleBook(difficulty));
            // The three frames come before the KarmaManager is added, and one more frame follows.
            Frames(3);
            run.gameObject.AddComponent<KarmaManager>();
            Frames(1);
            return run;
        }
    }
}
