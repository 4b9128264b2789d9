/*
 * Adds an extra skin to the AcolyteBody character while the game loads. Start loads an asset
 * bundle embedded in the assembly, gives its bundled materials the game's own shaders fetched
 * through Addressables, hooks the language loader to supply the skin's display name, and defers
 * skin building until the body catalog is available. The skin builder fills a SkinDef and its
 * SkinDefParams field by field inside TryCatchThrow, so a failing field is logged by label and
 * element index. The skin is appended to the model's skin list only if every field was set without
 * an exception.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using System.Linq;

namespace BeetleGuard_Acolyte
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class BeetleGuard_AcolytePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.BraneLor.BeetleGuard_Acolyte";
        public const string PluginName = "BeetleGuard_Acolyte";
        public const string PluginVersion = "1.0.0";

        private static AssetBundle assetBundle;
        /// <summary>
        /// Only ever appended to; holds each bundle material whose shader was replaced in
        /// LoadMaterialsWithReplacedShader.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        internal static BeetleGuard_AcolytePlugin Instance { get; private set; }
        /// <summary>
        /// Null until Start assigns Instance, so logging through this property only works after
        /// Start has run.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Wraps any failure while setting one SkinDef field; Message holds the field label given
        /// to TryCatchThrow, and the original exception stays as InnerException.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// Raised by the ThrowIf helpers; Index says which element of an array field failed, and it
        /// reaches the catch block as the InnerException of a FieldException.
        /// </summary>
        private class ElementException : Exception
        {
            public int Index { get; }

            public ElementException(int index, string message) : base(message)
            {
                Index = index;
            }
        }

        private void Start()
        {
            // Assigned first because InstanceLogger reads it, and later steps log through it.
            Instance = this;
            var assembly = Assembly.GetExecutingAssembly();
            // The bundle must be loaded before ReplaceShaders and the deferred skin builder run,
            // since both read assetBundle.
            using (var stream = assembly.GetManifestResourceStream("BeetleGuard_Acolyte.branelorbeetleguard_acolyte"))
                assetBundle = AssetBundle.LoadFromStream(stream);
            // Skin building waits for the body catalog, because FindBodyPrefab looks the body up
            // in it.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Detours Language.LoadStrings so every language load passes through
            // LanguageLoadStrings, which receives the original method as orig.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);
            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcolyte/BugboiLimbMat.mat", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcolyte/BugboiTorsoMat.mat", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcolyte/BugboiWingMat.mat");
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGCloudRemap.shader", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcolyte/BugboiElytraMat.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load finishes, so the shader exists
            // before any material is changed; the one shader is shared by every path given.
            Shader loadedShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var item in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(item);
                material.shader = loadedShader;
                materialsWithRoRShader.Add(material);
            }
        }

        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // The original loader runs first, and the skin name token is set on that language
            // afterwards.
            orig(self);
            self.SetStringByToken("BRANELOR_SKIN_BUGBOIACOLYTESKINDEF_NAME", "Marked Carapace ");
        }

        private static void BodyCatalogInit()
        {
            AddAcolyteBodyBugBoiAcolyteSkinDefSkin();
        }

        private static void AddAcolyteBodyBugBoiAcolyteSkinDefSkin()
        {
            const string bodyName = "AcolyteBody";
            const string skinName = "BugBoiAcolyteSkinDef";
            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                // Each missing prerequisite logs a warning and returns without changing any skin
                // list.
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // mdl is the model object the skin targets; it becomes rootObject and is searched
                // for renderers and the chest object.
                var mdl = modelLocator.modelTransform.gameObject;
                var skinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;

                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true includes inactive children, so renderers on hidden parts can still
                // be matched by name.
                var renderers = mdl.GetComponentsInChildren<Renderer>(true);
                var lights = mdl.GetComponentsInChildren<Light>(true);
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();

                skin.skinDefParams = skinParams;
                
                // Each field is set through TryCatchThrow with a label, so a failure surfaces as a
                // FieldException naming that field.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\BeetleGuard_Acolyte\Icons\BugBoiAcolyteSkinDefIcon.png"));
                skin.name = skinName;
                skin.nameToken = "BRANELOR_SKIN_BUGBOIACOLYTESKINDEF_NAME";
                skin.rootObject = mdl;
                // Uses the model's first existing skin as the base; a null or empty skins array
                // throws an ElementException with index 0.
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { ThrowIfOutOfBounds(index: 0, $"Index 0 is out of bounds of skins array", skinController.skins, 0) });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
                {
                            new SkinDefParams.GameObjectActivation
                            {
                                // Takes the first active object whose name starts with chest; the
                                // wing prefab is spawned on it with a 270 degree rotation about X,
                                // and no match throws.
                                gameObject = ThrowIfNull(index: 0, $"There is no renderer at path \"chest\"", GetChildGameObject(mdl, "chest")).gameObject,
                                shouldActivate = false,
                                spawnPrefabOnModelObject = true,
                                localPosition = new Vector3(0, 0f, 0),
                                localRotation = new Vector3(270, 0, 0),
                                localScale = new Vector3(1, 1, 1),
                                prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcolyte/WingPrefab.prefab")
                            }
                });

                TryCatchThrow("Renderer Infos", () => skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        // Both entries pair a bundle material with a renderer found by exact name;
                        // the index given to ThrowIfNull equals the entry's position, so the log
                        // points at it.
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcolyte/BugboiLimbMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = ThrowIfNull(index: 0, $"There is no renderer with the name \"acolyte_eyes\"", renderers.FirstOrDefault(r => r.name == "acolyte_eyes"))
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcolyte/BugboiTorsoMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = ThrowIfNull(index: 1, $"There is no renderer with the name \"acolyte_geo\"", renderers.FirstOrDefault(r => r.name == "acolyte_geo"))
                    }
                });

                TryCatchThrow("Mesh Replacements", () => skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                    new SkinDefParams.MeshReplacement
                    {
                        // Replaces the meshes of the same two renderers, in the same order as the
                        // renderer infos above.
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\BeetleGuard_Acolyte\Meshes\BugBoi_Limbs.mesh"),
                        renderer = ThrowIfNull(index: 0, $"There is no renderer with the name \"acolyte_eyes\"", renderers.FirstOrDefault(r => r.name == "acolyte_eyes"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\BeetleGuard_Acolyte\Meshes\BugBoi_Torso.mesh"),
                        renderer = ThrowIfNull(index: 1, $"There is no renderer with the name \"acolyte_geo\"", renderers.FirstOrDefault(r => r.name == "acolyte_geo"))
                    }

                });

                // The remaining lists are set to empty arrays rather than left null.
                TryCatchThrow("Light Infos", () => skinParams.lightReplacements = new CharacterModel.LightInfo[0]);
                TryCatchThrow("Minion Skin Replacements", () => skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>());

                // Reached only when every field above succeeded. Array.Resize allocates a new
                // array and stores it back through ref; with one existing skin, the length becomes
                // 2 and the new skin lands at index 1.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
            }
            catch (FieldException ex)
            {
                // An ElementException carries an element index, so this branch logs the field
                // label plus that index; other causes log only the label.
                if (ex.InnerException is ElementException elementEx)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {ex.Message}, element: {elementEx.Index}");
                    InstanceLogger.LogWarning(elementEx.Message);
                    InstanceLogger.LogError(ex.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                    InstanceLogger.LogError(ex.InnerException);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside any TryCatchThrow, such as in the prerequisite lookups
                // above.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }



        /// <summary>
        /// Throws if <paramref name="value"/> is equal to <paramref name="expected"/>
        /// </summary>
        private static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
        {
            // The Enum constraint lets any enum type be passed; Equals compares boxed values, so
            // the same enum member matches.
            if (value.Equals(expected))
                throw new ElementException(index, message);

            return value;
        }

        /// <summary>
        /// Throws if <paramref name="elementIndex"/> is out of bounds of <paramref name="array"/>
        /// </summary>
        private static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class
        {
            // Rejects a null array and any elementIndex at or past Length; for a 3-element array,
            // index 3 throws and index 2 returns the last element.
            if (array == null || array.Length <= elementIndex)
                throw new ElementException(index, message);

            return array[elementIndex];
        }

        /// <summary>
        /// Throws if <paramref name="value"/> is <see langword="null"/>
        /// </summary>
        private static T ThrowIfNull<T>(int index, string message, T value) where T : class
        {
            // Since T is only constrained to class, == here is a reference check, not Unity's
            // overloaded null test, so a destroyed but non-null Unity object passes.
            if (value == null)
                throw new ElementException(index, message);

            return value;
        }

        /// <summary>
        /// Executes <paramref name="action"/> and wraps any <see cref="Exception"/> with <see cref="FieldException"/>
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                // A null action does nothing; any exception, including an ElementException from
                // the helpers, becomes the InnerException of the new FieldException.
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new FieldException(message, ex);
            }
        }

        private static void TryAddComponent<T>(GameObject obj) where T : Component
        {
            // Skips a null or destroyed object and never adds a second component of type T.
            if (obj && !obj.GetComponent<T>())
            {
                obj.AddComponent<T>();
            }
        }

        /// <summary>
        /// Gets child gameobject with the specified starting name
        /// </summary>
        private static GameObject GetChildGameObject(GameObject fromGameObject, string withName)
        {
            // Matches by name prefix, so chest also matches chest_plate; the search includes
            // fromGameObject itself, skips inactive objects, and returns the first match in the
            // order GetComponentsInChildren yields, or null.
            Transform transform = fromGameObject.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith(withName)).FirstOrDefault();
            return transform ? transform.gameObject : null;
        }
    }
}
