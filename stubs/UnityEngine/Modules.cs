// Stand-in for Unity's scene manager, UI image, post-processing stack, Addressables, networking
// and events (not Unity itself): only the members that the plugin, the game stand-in and the start
// use. SceneManager.LoadScene(name, build) is the start's way to load a scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal SceneRoots roots;

        public string name => roots?.name;

        public GameObject[] GetRootGameObjects() => roots == null ? new GameObject[0] : roots.list.Where(g => g).ToArray();
    }

    internal sealed class SceneRoots
    {
        public string name;
        public readonly List<GameObject> list = new List<GameObject>();
    }

    public enum LoadSceneMode
    {
        Single,
    }

    public static class SceneManager
    {
        private static SceneRoots active;
        private static SceneRoots building;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene { roots = active };

        /// <summary>
        /// Stand-in only: a single-mode load. The old scene's objects are destroyed, the objects
        /// that build creates become the new scene's roots, then sceneLoaded is raised.
        /// </summary>
        public static Scene LoadScene(string sceneName, Action build)
        {
            foreach (GameObject root in GetActiveScene().GetRootGameObjects())
            {
                Object.Destroy(root);
            }
            active = building = new SceneRoots { name = sceneName };
            try
            {
                build();
            }
            finally
            {
                building = null;
            }
            Scene scene = GetActiveScene();
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
            return scene;
        }

        /// <summary>Objects made outside a scene load stay out of scenes, as prefabs do.</summary>
        internal static void AddBuilt(GameObject go) => building?.list.Add(go);

        internal static void AddRoot(GameObject go) => active?.list.Add(go);

        internal static void RemoveRoot(GameObject go)
        {
            active?.list.Remove(go);
            building?.list.Remove(go);
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile profile;
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings, new()
        {
            var setting = new T { name = typeof(T).Name };
            settings.Add(setting);
            return setting;
        }

        public T GetSetting<T>() where T : PostProcessEffectSettings => settings.OfType<T>().FirstOrDefault();
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter saturation = new FloatParameter();
        public FloatParameter hueShift = new FloatParameter();
    }

    public sealed class FloatParameter
    {
        public float value;
        public bool overrideState;
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public AssetReference(string guid)
        {
            RuntimeKey = guid;
        }

        public object RuntimeKey { get; }

        /// <summary>A key is valid when it is a GUID, as the catalog's keys are.</summary>
        public bool RuntimeKeyIsValid() => RuntimeKey is string key && Guid.TryParse(key, out _);
    }

    public static class Addressables
    {
        private static readonly Dictionary<object, Object> catalog = new Dictionary<object, Object>();

        /// <summary>Stand-in only: puts an asset into the content catalog that a game build ships.</summary>
        public static void AddToCatalog(object key, Object asset) => catalog[key] = asset;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new AsyncOperationHandle<T>(catalog.TryGetValue(key, out Object asset) ? asset as T : null);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>The setter stands in for starting or stopping a host.</summary>
        public static bool active { get; set; }
    }

    public sealed class NetworkIdentity : Behaviour
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
