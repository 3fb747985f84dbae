// Stand-in for Risk of Rain 2's catalogs, runs, characters, projectiles, language and menus (not
// the game itself): only the members that the plugin, Inferno's stand-in and the start use. The
// Set* catalog entries stand in for the game's content loading.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's run, catalog, character, projectile, language and menu classes with only
    /// the state the plugin reads: the Set* methods fill the catalogs, and Unity callbacks raise
    /// the run events or set the instances.
    /// </summary>
    public enum DifficultyIndex
    {
        /// <summary>
        /// Hard is 0 here; in the game it comes after Easy and Normal, so its number differs.
        /// </summary>
        Hard,
        Count,
    }

    public sealed class RuleBook
    {
        private readonly DifficultyIndex difficulty;

        public RuleBook(DifficultyIndex difficulty)
        {
            this.difficulty = difficulty;
        }

        public DifficultyIndex FindDifficulty() => difficulty;
    }

    public class Run : MonoBehaviour
    {
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, RuleBook> onRunSetRuleBookGlobal;

        /// <summary>
        /// Only raises the event and keeps no rule book on the run, unlike the game's SetRuleBook,
        /// which stores it.
        /// </summary>
        public void SetRuleBook(RuleBook newRuleBook) => onRunSetRuleBookGlobal?.Invoke(this, newRuleBook);

        private void Start() => onRunStartGlobal?.Invoke(this);

        private void OnDestroy() => onRunDestroyGlobal?.Invoke(this);
    }

    public class KarmaManager : MonoBehaviour
    {
        public static KarmaManager instance { get; private set; }

        public float karma;
        public bool karmaEnabled = true;

        private void Awake() => instance = this;

        private void OnDestroy() => instance = instance == this ? null : instance;

        public float GetEffectiveKarma() => karmaEnabled ? karma : 0f;

        public bool IsKarmaEnabled() => karmaEnabled;
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = new GameObject[0];

        public static IEnumerable<GameObject> allBodyPrefabs => bodyPrefabs;

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs) => bodyPrefabs = newBodyPrefabs;

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(b => b && b.name == bodyName);
    }

    public sealed class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public static class SurvivorCatalog
    {
        private static SurvivorDef[] survivorDefs = new SurvivorDef[0];

        public static void SetSurvivorDefs(SurvivorDef[] newSurvivorDefs) => survivorDefs = newSurvivorDefs;

        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) =>
            body ? survivorDefs.FirstOrDefault(s => s.bodyPrefab == body) : null;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    public class CharacterMaster : MonoBehaviour
    {
    }

    public class CharacterBody : MonoBehaviour
    {
        public float damage = 12f;
        public float crit = 1f;
        public CharacterMaster master;

        /// <summary>
        /// Gives the transform's position as it is; the game's footPosition lowers it by half the
        /// motor capsule's height.
        /// </summary>
        public Vector3 footPosition => transform.position;
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public struct CommonComponentCache
        {
            public CharacterBody characterBody;
            public InputBankTest inputBank;
            public ModelLocator modelLocator;
        }

        public NetworkIdentity networkIdentity;
        public CommonComponentCache commonComponents;
        public EntityStates.EntityState state;

        private void Awake()
        {
            networkIdentity = GetComponent<NetworkIdentity>();
            commonComponents = new CommonComponentCache
            {
                characterBody = GetComponent<CharacterBody>(),
                inputBank = GetComponent<InputBankTest>(),
                modelLocator = GetComponent<ModelLocator>(),
            };
        }

        /// <summary>The game switches at its next fixed update; the stand-in switches at once.</summary>
        public void SetNextState(EntityStates.EntityState newState)
        {
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }
    }

    public static class Util
    {
        /// <summary>The host has authority over every networked object.</summary>
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) => networkIdentity && NetworkServer.active;

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.magnitude > 1e-5f ? Quaternion.LookRotation(forward, Vector3.up) : Quaternion.identity;

        /// <summary>
        /// effectOriginMaster is ignored, so luck never changes the roll here, unlike the game's
        /// CheckRoll.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) =>
            percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;
    }

    public class Language
    {
        private static readonly Dictionary<string, Dictionary<string, string>> languages =
            new Dictionary<string, Dictionary<string, string>>();
        private static Dictionary<string, string> current = new Dictionary<string, string>();
        private static string currentLanguageName = "";

        /// <summary>Stand-in only: the strings of one language, as the game's language files hold them.</summary>
        public static void LoadStrings(string languageName, Dictionary<string, string> strings) =>
            languages[languageName] = strings;

        /// <summary>A token with no string comes back as itself.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetString(string token) => current.TryGetValue(token, out string text) ? text : token;

        public sealed class LanguageConVar
        {
            public static readonly LanguageConVar instance = new LanguageConVar();

            public string GetString() => currentLanguageName;

            /// <summary>Setting the language (again) reloads its strings.</summary>
            public void SetString(string newValue)
            {
                currentLanguageName = newValue;
                current = languages.TryGetValue(newValue, out Dictionary<string, string> strings)
                    ? new Dictionary<string, string>(strings) : new Dictionary<string, string>();
            }
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public AssetReference ghostPrefabAddress;
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }

        private void Awake() => instance = this;

        private void OnDestroy() => instance = instance == this ? null : instance;

        /// <summary>Spawns a copy of the prefab into the scene.</summary>
        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner,
            float damage, float force, bool crit)
        {
            // The owner, damage, force and crit values are dropped and nothing is networked; the
            // game's manager passes them to the spawned projectile.
            UnityEngine.Object.Instantiate(prefab, position, rotation);
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public class MainMenuController : MonoBehaviour
    {
        public static event Action OnMainMenuInitialised;

        private void Start() => OnMainMenuInitialised?.Invoke();
    }
}

/// <summary>Stand-in for the asset-store DynamicBone script: the settings only, no simulation.</summary>
public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public float m_Damping = 0.1f;
    public float m_Elasticity = 0.1f;
    public float m_Stiffness = 0.1f;
    public List<DynamicBoneCollider> m_Colliders = new List<DynamicBoneCollider>();
    public List<Transform> m_Exclusions = new List<Transform>();
}

/// <summary>Stand-in for the asset-store DynamicBoneCollider script: the settings only.</summary>
public class DynamicBoneCollider : MonoBehaviour
{
    public float m_Radius = 0.5f;
    public float m_Height;
}
