/*
 * Adds an extra skin to the HuntressBody prefab once the body catalog is ready, built from meshes,
 * materials, prefabs and an icon in an asset bundle embedded in the assembly. Start loads that
 * bundle, queues the skin build for when the catalog is available, hooks language loading so the
 * skin's name token resolves, and puts the game's standard shader on a bundled material. The skin
 * builder fills each SkinDef field inside TryCatchThrow. A missing child, renderer or base skin
 * raises an ElementException, which is wrapped in a FieldException naming the field. Only a fully
 * built skin is appended to the model's skin list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace LormeRio_Huntress
{
    [BepInPlugin("com.SydeLin.LormeRio_Huntress", "LormeRio_Huntress", "2.0.0")]
    public class LormeRio_HuntressPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared by the shader swap and the skin builder, so it must be loaded in Start before
        /// either of them runs.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Keeps references to the bundle materials whose shader was replaced by
        /// LoadMaterialsWithReplacedShader.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Set in Start; InstanceLogger reads through it and yields null before then.
        /// </summary>
        internal static LormeRio_HuntressPlugin Instance
        {
            get;
            private set;
        }

        internal static ManualLogSource InstanceLogger
        {
            get { return Instance?.Logger; }
        }

        void Start()
        {
            Instance = this;

            // The bundle is embedded as a manifest resource; the stream is only needed while
            // LoadFromStream reads it and is disposed right after.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LormeRio_Huntress.sydelinlormerio_huntress"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }
            
            // BodyCatalogInit needs the HuntressBody prefab to exist, so it waits for the catalog;
            // CallWhenAvailable covers both a catalog that is already ready and one that finishes
            // later.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Detours Language.LoadStrings with LanguageLoadStrings, which receives the original
            // method as orig.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);


            ReplaceShaders();
        }
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", new string[] {
                "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeo2Mat.mat"
            });
        }

        /// <summary>
        /// Loads the game's shader by its Addressables key, blocking until it is ready, then
        /// assigns it to every listed bundle material. Example: one shader key and one material
        /// path give one material whose shader becomes HGStandard, which is then added to
        /// materialsWithRoRShader.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            var rorShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths)
            {
                var mat = assetBundle.LoadAsset<Material>(materialPath);
                mat.shader = rorShader;
                materialsWithRoRShader.Add(mat);
            }
        }

        /// <summary>
        /// Runs the original string loading first so the token set afterward is not overwritten;
        /// the token matches the nameToken assigned in the skin builder.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("SYDELIN_SKIN_MADVETHUNTRESSSKINDEF_NAME", "Casual");
        }

        private static void BodyCatalogInit()
        {
            AddHuntressBodyMadVetHuntressSkinDefSkin();
        }

        /// <summary>
        /// Builds the SkinDef and its SkinDefParams, first checking the prefab, ModelLocator and
        /// ModelSkinController, each with a warning and early return. Later failures are thrown,
        /// wrapped per field and logged by the catch blocks below. Because the skin is appended
        /// only as the last step, any failure leaves the existing skin list untouched.
        /// </summary>
        private static void AddHuntressBodyMadVetHuntressSkinDefSkin()
        {
            string body = "HuntressBody";
            string skin = "MadVetHuntressSkinDef";
            try
            {
                var prefab = BodyCatalog.FindBodyPrefab(body);
                if (!prefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skin}\" skin because \"{body}\" doesn't exist");
                    return;
                }
                var modelLocator = prefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skin}\" skin to \"{body}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                var mdl = modelLocator.modelTransform.gameObject;
                // mdl is tested before GetComponent so a missing model object falls through to the
                // same warning as a missing controller.
                var skinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skin}\" skin to \"{body}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }
                // Passing true includes inactive renderers, so the name lookups below also find
                // hidden parts.
                var renderers = mdl.GetComponentsInChildren<Renderer>(true);
                var lights = mdl.GetComponentsInChildren<Light>(true);
                var skinDef = ScriptableObject.CreateInstance<SkinDef>();
                var skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skinDef.skinDefParams = skinDefParams;
                TryCatchThrow("Icon", () => { skinDef.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\LormeRio_Huntress\\Icons\\MadVetHuntressSkinDefIcon.png"); }); 
                skinDef.name = skin;
                skinDef.nameToken = "SYDELIN_SKIN_MADVETHUNTRESSSKINDEF_NAME"; 
                skinDef.rootObject = mdl;
                // The new skin builds on the controller's first skin. ThrowIfOutOfBounds throws if
                // the skins array is null or empty; for example, a length of 0 with element 0
                // fails the 0 <= 0 check.
                TryCatchThrow("Base Skins", () => { skinDef.baseSkins = new[]
                {
                    ThrowIfOutOfBounds(0, "Index 0 is out of bounds of skins array", skinController.skins, 0)
                }; }); 
                // Leaves the skin without an unlockable definition.
                TryCatchThrow("Unlockable Name", () => { skinDef.unlockableDef = null; });
                // The first two entries find objects whose names start with HuntressArmature and
                // ROOT and attach the bundle's accessory and outfit prefabs there with an identity
                // local transform. The last two look up renderers by exact name and mark their
                // objects inactive. The first argument to each ThrowIfNull is the entry's array
                // position, which becomes the logged element index.
                TryCatchThrow("Game Object Activations", () => { skinDefParams.gameObjectActivations = new[]
                {
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = ThrowIfNull(0, "There is no renderer at path \"HuntressArmature\"",
                            GetChildGameObject(mdl, "HuntressArmature")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeo_Accesories.prefab")
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = ThrowIfNull(1, "There is no renderer at path \"ROOT\"",
                            GetChildGameObject(mdl, "ROOT")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeo_Outfit.prefab")
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = ThrowIfNull(2, "There is no renderer with the name \"Quad 2\"",
                                renderers.FirstOrDefault(r => r.name == "Quad 2"))
                            .gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = ThrowIfNull(3, "There is no renderer with the name \"HuntressScarfMesh\"",
                                renderers.FirstOrDefault(r => r.name == "HuntressScarfMesh"))
                            .gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false
                    }
                }; });
                // Body and bow renderers get the same bundle material, and the renderer named Quad
                // 1 gets its own; all three cast shadows and accept overlays. Indexes 0 to 2 again
                // label array positions for error logs.
                TryCatchThrow("Renderer Infos", () => { skinDefParams.rendererInfos = new[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeo2Mat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = ThrowIfNull(0, "There is no renderer with the name \"HuntressMesh\"",
                            renderers.FirstOrDefault(r => r.name == "HuntressMesh"))
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeo2Mat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = ThrowIfNull(1, "There is no renderer with the name \"BowMesh\"",
                            renderers.FirstOrDefault(r => r.name == "BowMesh"))
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeoCrowbar.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = ThrowIfNull(2, "There is no renderer with the name \"Quad 1\"",
                            renderers.FirstOrDefault(r => r.name == "Quad 1"))
                    }
            }; });
                // Each mesh goes onto the same-named renderer as in the renderer infos, so body,
                // bow and Quad 1 each get both a new mesh and a new material.
                TryCatchThrow("Mesh Replacements", () => { skinDefParams.meshReplacements = new[]
                {
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\LormeRio_Huntress\\Meshes\\HuntNeo_Body.mesh"),
                        renderer = ThrowIfNull(0, "There is no renderer with the name \"HuntressMesh\"",
                            renderers.FirstOrDefault(r => r.name == "HuntressMesh"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\LormeRio_Huntress\\Meshes\\HuntNeo_Bow.mesh"),
                        renderer = ThrowIfNull(1, "There is no renderer with the name \"BowMesh\"",
                            renderers.FirstOrDefault(r => r.name == "BowMesh"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\LormeRio_Huntress\\Meshes\\HuntNeo_Crowbar.mesh"),
                        renderer = ThrowIfNull(2, "There is no renderer with the name \"Quad 1\"",
                            renderers.FirstOrDefault(r => r.name == "Quad 1"))
                    }
            }; });
                // Empty arrays rather than null for the remaining lists, so the skin replaces no
                // lights, minion skins or projectile ghosts.
                TryCatchThrow("Light Infos", () => { skinDefParams.lightReplacements = new CharacterModel.LightInfo[]
            {
            }; }); 
                TryCatchThrow("Minion Skin Replacements", () => { skinDefParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>(); });
                TryCatchThrow("Projectile Ghost Replacements", () => { skinDefParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(); });

                // Array.Resize allocates a new array one element longer and writes it back to the
                // controller's field through ref. The new skin's index therefore equals the old
                // length; for example, 3 existing skins put this one at index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skinDef;
            }
            catch (FieldException e)
            {
                // Element failures carry the position inside the field's array, so that index is
                // logged along with the field label held in e.Message.
                if (e.InnerException is ElementException elementException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skin}\" skin to \"{body}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning($"{elementException.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skin}\" skin to \"{body}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
            }
            catch (Exception e)
            {
                // Reached by failures outside TryCatchThrow, such as a null modelTransform or an
                // error from FindBodyPrefab.
                InstanceLogger.LogWarning($"Failed to add \"{skin}\" skin to \"{body}\"");
                InstanceLogger.LogError(e);
            }
        } 
        
        /// <summary>
        /// Marks which SkinDef field was being filled; its message is the label given to
        /// TryCatchThrow, and the real error is the inner exception.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Raised by the ThrowIf helpers; Index is the caller-supplied position of the entry within
        /// its array, not a position in the searched collection.
        /// </summary>
        private class ElementException : Exception
        {
            public int Index { get; }

            public ElementException(int index, string message) : base(message)
            {
                Index = index;
            }
        }

        /// <summary>
        /// Throws when the enum value equals expected, otherwise returns it unchanged so it can be
        /// used inline.
        /// </summary>
        private static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
        {
            if (value.Equals(expected))
            {
                throw new ElementException(index, message);
            }

            return value;
        }

        /// <summary>
        /// Returns array[elementIndex] when it exists; a null array, or one whose Length is not
        /// above elementIndex, throws instead.
        /// </summary>
        private static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class
        {
            if (array == null || array.Length <= elementIndex)
            {
                throw new ElementException(index, message);
            }

            return array[elementIndex];
        }

        /// <summary>
        /// Passes the value through so it can be used inline in an initializer, throwing
        /// ElementException when it is null.
        /// </summary>
        private static T ThrowIfNull<T>(int index, string message, T value) where T : class
        {
            if (value == null)
            {
                throw new ElementException(index, message);
            }

            return value;
        }

        /// <summary>
        /// Converts any exception from the action into a FieldException labelled with message. The
        /// original is kept as the inner exception, so the catch blocks can report which field
        /// failed and why.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }

        /// <summary>
        /// Adds a T only when obj exists and has none, so repeated calls never stack duplicates.
        /// </summary>
        private static void TryAddComponent<T>(GameObject obj) where T : Component
        {
            if (obj && !obj.GetComponent<T>())
            {
                obj.AddComponent<T>();
            }
        }

        /// <summary>
        /// Searches fromGameObject and its active descendants in hierarchy order and returns the
        /// first whose name starts with withName, or null if none does. Example: "ROOT" matches an
        /// object named ROOT and also one named ROOTBone, whichever comes first.
        /// </summary>
        private static GameObject GetChildGameObject(GameObject fromGameObject, string withName)
        {
            var transforms = fromGameObject.GetComponentsInChildren<Transform>();
            foreach (var transform in transforms)
            {
                if (transform.name.StartsWith(withName))
                    return transform.gameObject;
            }

            return null;
        }
    }
}
