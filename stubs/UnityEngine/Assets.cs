// Stand-in for Unity's renderers, meshes, materials, sprites and asset bundles (not Unity itself):
// they carry the references a skin swaps; nothing is drawn. Missing art is a blank placeholder.
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        public Matrix4x4[] bindposes = new Matrix4x4[0];
    }

    public sealed class Material : Object
    {
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class AssetBundle : Object
    {
        private readonly Object[] assets;

        /// <summary>Stand-in only: the bundle holds the given assets under their names.</summary>
        public AssetBundle(params Object[] assets)
        {
            this.assets = assets;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            assets.OfType<T>().FirstOrDefault(a => a.name == name);
    }
}
