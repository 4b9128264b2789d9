using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BeetleGuard_Acolyte;
using BepInEx.Bootstrap;
using LormeRio_Huntress;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Example
{
    /// <summary>
    /// The game's part around the two plug-ins: the body prefabs as the game has them, the game's
    /// shaders in its content catalog, and loading the plug-ins through the Chainloader.
    /// </summary>
    public static class GameHost
    {
        public const string HGStandardPath = "RoR2/Base/Shaders/HGStandard.shader";
        public const string HGCloudRemapPath = "RoR2/Base/Shaders/HGCloudRemap.shader";

        public static readonly Assembly[] PluginAssemblies = { typeof(BeetleGuard_AcolytePlugin).Assembly, typeof(LormeRio_HuntressPlugin).Assembly };

        public static void RegisterShaders()
        {
            Addressables.Register(HGStandardPath, new Shader { name = "HGStandard" });
            Addressables.Register(HGCloudRemapPath, new Shader { name = "HGCloudRemap" });
        }

        /// <summary>
        /// Loads both plug-ins as the loader does and runs the frame that calls their Start.
        /// </summary>
        public static void LoadPlugins()
        {
            Chainloader.LoadPlugins(PluginAssemblies);
            Engine.RunFrame();
        }

        /// <summary>
        /// The materials that a plug-in's Start gave the game's shaders, in the order it swapped them.
        /// </summary>
        public static List<Material> SwappedMaterials(System.Type pluginType) =>
            (List<Material>)pluginType.GetField("materialsWithRoRShader", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public static GameObject BuildAcolyteBody()
        {
            var model = BuildBody("AcolyteBody", "mdlAcolyte");
            AddChild(AddChild(model, "AcolyteArmature"), "chest");
            AddRenderers(model, "acolyte_eyes", "acolyte_geo");
            return model.transform.parent.gameObject;
        }

        public static GameObject BuildHuntressBody()
        {
            var model = BuildBody("HuntressBody", "mdlHuntress");
            var root = AddChild(AddChild(model, "HuntressArmature"), "ROOT");
            var bones = new[] { root.transform, AddChild(root, "pelvis").transform, AddChild(root, "chest").transform };
            AddRenderers(model, "HuntressMesh", "BowMesh", "Quad 1", "Quad 2", "HuntressScarfMesh");
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                renderer.rootBone = bones[0];
                renderer.bones = bones;
            }

            return model.transform.parent.gameObject;
        }

        public static GameObject AddChild(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.parent = parent.transform;
            return child;
        }

        // The body holds the ModelLocator, CharacterBody and CharacterMotor; its model holds the
        // CharacterModel and a ModelSkinController with one default skin.
        private static GameObject BuildBody(string bodyName, string modelName)
        {
            var body = new GameObject(bodyName);
            var characterBody = body.AddComponent<CharacterBody>();
            characterBody.characterMotor = body.AddComponent<CharacterMotor>();
            var model = AddChild(body, modelName);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            model.AddComponent<CharacterModel>().body = characterBody;
            var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skin" + bodyName + "Default";
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
            return model;
        }

        // Each renderer gets its own material and an entry in the model's renderer infos.
        private static void AddRenderers(GameObject model, params string[] names)
        {
            var characterModel = model.GetComponent<CharacterModel>();
            characterModel.baseRendererInfos = names.Select(name =>
            {
                var renderer = AddChild(model, name).AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMaterial = new Material { name = "mat" + name };
                return new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial };
            }).ToArray();
        }
    }
}
