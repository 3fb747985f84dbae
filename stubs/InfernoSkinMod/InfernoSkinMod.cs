// Stand-in for the InfernoSkinMod mod (com.Dotflare.InfernoSkinMod; not the mod itself): its plugin
// and the DynamicSkins manager whose data InfernoSkinFix reads. The start registers the skins and
// their modifications into it, in the shape the mod registers them at load.
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;

namespace InfernoSkinMod
{
    [BepInPlugin("com.Dotflare.InfernoSkinMod", "InfernoSkinMod", "1.0.3")]
    public class InfernoSkinModPlugin : BaseUnityPlugin
    {
        public static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();
    }

    public class DynamicSkinManager
    {
        /// <summary>Skin token to its modifications, by modification name.</summary>
        public Dictionary<string, Dictionary<string, Modification>> ModificationList = new Dictionary<string, Dictionary<string, Modification>>();

        /// <summary>Skin token to the skin whose application the manager follows.</summary>
        public Dictionary<string, SkinDef> SkinDefs = new Dictionary<string, SkinDef>();

        /// <summary>Model to the modification objects the manager added to it.</summary>
        public Dictionary<GameObject, List<GameObject>> ModifiedObjects = new Dictionary<GameObject, List<GameObject>>();
    }

    public class Modification
    {
        public GameObject prefab;
        public string parentname;
        public int boneIndex;
        public bool affectsbasemodel;
        public DynamicBoneData dynamicBoneData;
    }

    public class DynamicBoneData
    {
        public string m_Root;
        public float m_Damping;
        public float m_Elasticity;
        public float m_Stiffness;
        public List<string> m_Exclusions = new List<string>();
        public List<DynamicBoneColliderData> m_Colliders = new List<DynamicBoneColliderData>();
    }

    public class DynamicBoneColliderData
    {
        public string m_parent_name;
        public float m_Radius;
        public float m_Height;
    }
}
