/*
 * Tests two skin plug-ins and their MeshActivator component against a simulated game host whose
 * engine, catalog, language and hooks are static. Most tests build a body through GameHost and
 * then take one of two paths. In the first, StartGame loads the plug-ins and opens the body
 * catalog, and the test inspects the resulting skins, swapped materials or captured log. In the
 * second, the test adds meshes, steps frames with Engine.RunFrame and reads the CharacterModel
 * renderer list. Each test rebuilds its own bodies, yet plug-in loading and language hooks pass
 * through shared static state, which is why tests run serially.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeetleGuard_Acolyte;
using Example;
using LormeRio_Huntress;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// Engine, game and hooks are static, as in the real host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SkinModTests
    {
        /// <summary>
        /// Runs once before any test, so the shader lookups behind the "HGStandard" and
        /// "HGCloudRemap" assertions have their shaders registered.
        /// </summary>
        static SkinModTests()
        {
            GameHost.RegisterShaders();
        }

        /// <summary>
        /// Redirects Console.Out to a fresh writer for the duration of the action and returns
        /// everything written, which is how plug-in log messages are asserted.
        /// </summary>
        private static string CaptureLog(Action action)
        {
            var previous = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally keeps later tests from writing into this writer when the
                // action throws.
                Console.SetOut(previous);
            }

            return log.ToString();
        }

        // A game start: the catalog gets these bodies, both plug-ins are loaded, then the catalog
        // becomes available.
        private static string StartGame(params GameObject[] bodies) => CaptureLog(() =>
        {
            // Bodies must be registered before the plug-ins load and before availability fires; a
            // call with no bodies simulates a game where the target bodies don't exist.
            BodyCatalog.SetBodyPrefabs(bodies);
            GameHost.LoadPlugins();
            BodyCatalog.availability.MakeAvailable();
        });

        private static GameObject Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

        private static SkinDef[] Skins(GameObject body) => Model(body).GetComponent<ModelSkinController>().skins;

        /// <summary>
        /// Passing true includes inactive children. First throws when no match exists, so a missing
        /// name fails the test instead of returning null.
        /// </summary>
        private static GameObject Child(GameObject body, string name) => Model(body).GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

        /// <summary>
        /// Flattens a skin into comparable lines: a header line, then one line per activation,
        /// renderer info and mesh replacement, and finally the counts of lights, minion skins and
        /// projectile ghosts. Single throws unless exactly one base skin is set. A null prefab or
        /// shader prints "-".
        /// </summary>
        private static string[] Describe(SkinDef skin) =>
            new[] { $"{skin.name} {skin.nameToken} {skin.icon.name} base {skin.baseSkins.Single().name}" }
                .Concat(skin.skinDefParams.gameObjectActivations.Select(a => $"{a.gameObject.name} {a.shouldActivate} {a.spawnPrefabOnModelObject} {(a.prefab ? a.prefab.name : "-")} {a.localRotation}"))
                .Concat(skin.skinDefParams.rendererInfos.Select(i => $"{i.renderer.name} {i.defaultMaterial.name} {(i.defaultMaterial.shader ? i.defaultMaterial.shader.name : "-")} {i.defaultShadowCastingMode}"))
                .Concat(skin.skinDefParams.meshReplacements.Select(m => $"{m.renderer.name} {m.mesh.name}"))
                .Append($"{skin.skinDefParams.lightReplacements.Length} {skin.skinDefParams.minionSkinReplacements.Length} {skin.skinDefParams.projectileGhostReplacements.Length}")
                .ToArray();

        /// <summary>
        /// Gives the new mesh its own material named "mat" plus the mesh name; the fallback tests
        /// expect names such as "matHuntNeo_Hood" because of this.
        /// </summary>
        private static (SkinnedMeshRenderer renderer, MeshActivator activator) AddMesh(GameObject body, string name, string reference)
        {
            var mesh = GameHost.AddChild(Model(body), name);
            var renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMaterial = new Material { name = "mat" + name };
            var activator = mesh.AddComponent<MeshActivator>();
            activator.referenceObjectName = reference;
            return (renderer, activator);
        }

        /// <summary>
        /// With zero frames this only reads the current list, which lets a test observe changes
        /// made outside a frame.
        /// </summary>
        private static CharacterModel.RendererInfo[] RunFramesAndGetInfos(GameObject body, int frames)
        {
            for (var i = 0; i < frames; i++)
                Engine.RunFrame();
            return Model(body).GetComponent<CharacterModel>().baseRendererInfos;
        }

        [Fact]
        public void AcolytePluginStartSwapsTheBundledMaterialsToTheGameShaders()
        {
            StartGame();

            // Only the last four materials swapped by the acolyte plug-in are checked, in swap
            // order; the elytra material is the one moved to the cloud-remap shader.
            var swapped = GameHost.SwappedMaterials(typeof(BeetleGuard_AcolytePlugin)).TakeLast(4).Select(m => $"{m.name} {m.shader.name}");
            Assert.Equal(new[] { "BugboiLimbMat HGStandard", "BugboiTorsoMat HGStandard", "BugboiWingMat HGStandard", "BugboiElytraMat HGCloudRemap" }, swapped);
        }

        [Fact]
        public void AcolyteSkinIsAppendedOnceTheBodyCatalogIsAvailable()
        {
            var acolyte = GameHost.BuildAcolyteBody();
            // Captured before the game starts so the assertion below can prove the original
            // default skin stays first and isn't replaced.
            var defaultSkin = Skins(acolyte)[0];

            StartGame(acolyte);

            var skins = Skins(acolyte);
            Assert.Equal(2, skins.Length);
            Assert.Same(defaultSkin, skins[0]);
            // The appended skin must target the body's model object, not the body itself.
            Assert.Same(Model(acolyte), skins[1].rootObject);
            Assert.Equal(new[]
            {
                "BugBoiAcolyteSkinDef BRANELOR_SKIN_BUGBOIACOLYTESKINDEF_NAME BugBoiAcolyteSkinDefIcon base skinAcolyteBodyDefault",
                "chest False True WingPrefab (270, 0, 0)",
                "acolyte_eyes BugboiLimbMat HGStandard On",
                "acolyte_geo BugboiTorsoMat HGStandard On",
                "acolyte_eyes BugBoi_Limbs",
                "acolyte_geo BugBoi_Torso",
                "0 0 0"
            }, Describe(skins[1]));
        }

        [Fact]
        public void AcolyteSkinNameIsSetAfterTheLanguageLoadsItsStrings()
        {
            StartGame();
            // The source dictionary already holds a value for the token, so the assertion shows
            // the plug-in's string wins after loading.
            var language = new Language(new Dictionary<string, string> { ["BRANELOR_SKIN_BUGBOIACOLYTESKINDEF_NAME"] = "from the source" });

            language.LoadStrings();

            // The trailing space is part of the expected value.
            Assert.Equal("Marked Carapace ", language.GetLocalizedStringByToken("BRANELOR_SKIN_BUGBOIACOLYTESKINDEF_NAME"));
        }

        [Fact]
        public void WingControllerDrivesTheAnimatorFromTheBodySpeed()
        {
            var acolyte = GameHost.BuildAcolyteBody();
            var wings = GameHost.AddChild(Model(acolyte), "Wings");
            var animator = wings.AddComponent<Animator>();
            wings.AddComponent<BeetleGuard_AcolyteWingController>();
            // This velocity has a magnitude of 45; after one frame the test expects the controller
            // to produce an animator Velocity of 1 and a layer-1 weight of 0.5.
            acolyte.GetComponent<CharacterBody>().characterMotor.velocity = new Vector3(27f, 36f, 0f);

            Engine.RunFrame();

            Assert.Equal(1f, animator.GetFloat("Velocity"));
            Assert.Equal(0.5f, animator.GetLayerWeight(1));
        }

        [Fact]
        public void HuntressPluginStartSwapsItsMaterialToTheGameShader()
        {
            StartGame();

            var material = GameHost.SwappedMaterials(typeof(LormeRio_HuntressPlugin)).Last();
            Assert.Equal("HuntNeo2Mat HGStandard", $"{material.name} {material.shader.name}");
        }

        [Fact]
        public void HuntressSkinIsAppendedOnceTheBodyCatalogIsAvailable()
        {
            var huntress = GameHost.BuildHuntressBody();

            StartGame(huntress);

            var skins = Skins(huntress);
            Assert.Equal(2, skins.Length);
            Assert.Same(Model(huntress), skins[1].rootObject);
            Assert.Equal(new[]
            {
                "MadVetHuntressSkinDef SYDELIN_SKIN_MADVETHUNTRESSSKINDEF_NAME MadVetHuntressSkinDefIcon base skinHuntressBodyDefault",
                "HuntressArmature False True HuntNeo_Accesories (0, 0, 0)",
                "ROOT False True HuntNeo_Outfit (0, 0, 0)",
                "Quad 2 False False - (0, 0, 0)",
                "HuntressScarfMesh False False - (0, 0, 0)",
                "HuntressMesh HuntNeo2Mat HGStandard On",
                "BowMesh HuntNeo2Mat HGStandard On",
                "Quad 1 HuntNeoCrowbar - On",
                "HuntressMesh HuntNeo_Body",
                "BowMesh HuntNeo_Bow",
                "Quad 1 HuntNeo_Crowbar",
                "0 0 0"
            }, Describe(skins[1]));
        }

        [Fact]
        public void BothSkinNamesAreSetAfterEveryLanguageLoad()
        {
            StartGame();
            var language = new Language(new Dictionary<string, string>());

            language.LoadStrings();
            // Set between two loads to show that the second load drops this manual value and the
            // plug-in reapplies its own name.
            language.SetStringByToken("SYDELIN_SKIN_MADVETHUNTRESSSKINDEF_NAME", "lost on reload");
            language.LoadStrings();

            Assert.Equal("Marked Carapace ", language.GetLocalizedStringByToken("BRANELOR_SKIN_BUGBOIACOLYTESKINDEF_NAME"));
            Assert.Equal("Casual", language.GetLocalizedStringByToken("SYDELIN_SKIN_MADVETHUNTRESSSKINDEF_NAME"));
        }

        [Fact]
        public void MeshActivatorJoinsTheSkeletonAndCharacterModelAfterItsDelay()
        {
            var huntress = GameHost.BuildHuntressBody();
            var gameMaterial = new Material { name = "matHuntressCape" };
            // Registers the game material under the path the activator will request, so the load
            // succeeds.
            Addressables.Register("RoR2/Base/Huntress/matHuntressCape.mat", gameMaterial);
            var (renderer, activator) = AddMesh(huntress, "HuntNeo_Cape", "HuntressMesh");
            activator.customRendererInfo.addressableMaterialPath = "RoR2/Base/Huntress/matHuntressCape.mat";
            activator.initialActiveState = false;

            // The base Huntress model has five renderer entries, and after five frames the
            // activator still hasn't joined. The sixth frame appends it as entry 5.
            Assert.Equal(5, RunFramesAndGetInfos(huntress, 5).Length);
            var infos = RunFramesAndGetInfos(huntress, 1);

            Assert.Equal(6, infos.Length);
            Assert.Same(renderer, infos[5].renderer);
            Assert.Same(gameMaterial, infos[5].defaultMaterial);
            // The loaded material replaces the renderer's own material, not just the entry's
            // default.
            Assert.Same(gameMaterial, renderer.sharedMaterial);
            var reference = Child(huntress, "HuntressMesh").GetComponent<SkinnedMeshRenderer>();
            Assert.Same(reference.rootBone, renderer.rootBone);
            // Same compares references, so the mesh must share the reference renderer's bones
            // array itself, not a copy.
            Assert.Same(reference.bones, renderer.bones);
            // initialActiveState false leaves the object inactive after joining.
            Assert.False(renderer.gameObject.activeSelf);
        }

        [Fact]
        public void DestroyedMeshActivatorRemovesOnlyItsOwnEntry()
        {
            var huntress = GameHost.BuildHuntressBody();
            var (kept, _) = AddMesh(huntress, "HuntNeo_Cape", "HuntressMesh");
            var (destroyed, _) = AddMesh(huntress, "HuntNeo_Hood", "HuntressMesh");
            // Six frames are enough for both activators to have joined.
            var before = RunFramesAndGetInfos(huntress, 6);

            UnityEngine.Object.Destroy(destroyed.gameObject);

            // Read with zero frames, so removing the destroyed entry has to happen within the
            // Destroy call while every other entry keeps its order.
            Assert.Equal(before.Where(i => i.renderer != destroyed), RunFramesAndGetInfos(huntress, 0));
            Assert.Contains(before, i => i.renderer == kept);
        }

        [Fact]
        public void SkinIsNotAddedAndTheFailureIsLoggedWhenTheBodyIsIncomplete()
        {
            // The first phase registers no bodies, so each plug-in reports the missing body by
            // name.
            var missingBodyLog = StartGame();
            Assert.Contains("Failed to add \"BugBoiAcolyteSkinDef\" skin because \"AcolyteBody\" doesn't exist", missingBodyLog);
            Assert.Contains("Failed to add \"MadVetHuntressSkinDef\" skin because \"HuntressBody\" doesn't exist", missingBodyLog);

            var acolyte = GameHost.BuildAcolyteBody();
            var huntress = GameHost.BuildHuntressBody();
            // The second phase removes one renderer each skin needs; each failure names the
            // renderer-info element and leaves the skin list at its single default skin.
            UnityEngine.Object.Destroy(Child(acolyte, "acolyte_eyes"));
            UnityEngine.Object.Destroy(Child(huntress, "Quad 1"));
            var missingRendererLog = StartGame(acolyte, huntress);
            Assert.Contains("Field causing issue: Renderer Infos, element: 0", missingRendererLog);
            Assert.Contains("There is no renderer with the name \"acolyte_eyes\"", missingRendererLog);
            Assert.Contains("Field causing issue: Renderer Infos, element: 2", missingRendererLog);
            Assert.Contains("There is no renderer with the name \"Quad 1\"", missingRendererLog);
            Assert.Single(Skins(acolyte));
            Assert.Single(Skins(huntress));

            acolyte = GameHost.BuildAcolyteBody();
            huntress = GameHost.BuildHuntressBody();
            // The third phase empties the skins so there is no base skin at index 0. The split
            // count shows the base-skin error is reported once per plug-in, and nothing is
            // appended.
            Model(acolyte).GetComponent<ModelSkinController>().skins = new SkinDef[0];
            Model(huntress).GetComponent<ModelSkinController>().skins = new SkinDef[0];
            var noBaseSkinLog = StartGame(acolyte, huntress);
            Assert.Equal(2, noBaseSkinLog.Split("Field causing issue: Base Skins, element: 0").Length - 1);
            Assert.Contains("Index 0 is out of bounds of skins array", noBaseSkinLog);
            Assert.Empty(Skins(acolyte));
            Assert.Empty(Skins(huntress));
        }

        [Fact]
        public void MeshActivatorPrefersTheDirectMaterialAndFallsBackToItsOwn()
        {
            var huntress = GameHost.BuildHuntressBody();
            var gameMaterial = new Material { name = "matHuntressAlt" };
            Addressables.Register("RoR2/Base/Huntress/matHuntressAlt.mat", gameMaterial);
            var (direct, directActivator) = AddMesh(huntress, "HuntNeo_Cape", "HuntressMesh");
            directActivator.customRendererInfo.material = new Material { name = "matCape" };
            // Both a direct material and a valid addressable path are set; the assertion below
            // expects the direct material to win.
            directActivator.customRendererInfo.addressableMaterialPath = "RoR2/Base/Huntress/matHuntressAlt.mat";
            var (fallback, fallbackActivator) = AddMesh(huntress, "HuntNeo_Hood", "HuntressMesh");
            // A path that was never registered, so loading fails and the activator keeps the
            // material AddMesh gave it.
            fallbackActivator.customRendererInfo.addressableMaterialPath = "RoR2/Base/Huntress/matMissing.mat";

            CharacterModel.RendererInfo[] infos = null;
            var log = CaptureLog(() => infos = RunFramesAndGetInfos(huntress, 6));

            Assert.Equal("matCape", infos.Single(i => i.renderer == direct).defaultMaterial.name);
            Assert.Equal("matHuntNeo_Hood", infos.Single(i => i.renderer == fallback).defaultMaterial.name);
            Assert.Contains("Failed to load material via Addressables path: 'RoR2/Base/Huntress/matMissing.mat'. Falling back to sharedMaterial.", log);
        }

        [Fact]
        public void MeshActivatorReplacesItsExistingEntryAndSkipsAMissingReference()
        {
            var huntress = GameHost.BuildHuntressBody();
            var characterModel = Model(huntress).GetComponent<CharacterModel>();
            var (listed, _) = AddMesh(huntress, "HuntNeo_Cape", "HuntressMesh");
            // Pre-lists the mesh with no material, bringing the list to six entries before the
            // activator runs.
            characterModel.baseRendererInfos = characterModel.baseRendererInfos.Append(new CharacterModel.RendererInfo { renderer = listed }).ToArray();
            var (unreferenced, _) = AddMesh(huntress, "HuntNeo_Hood", "NoSuchMesh");

            CharacterModel.RendererInfo[] infos = null;
            var log = CaptureLog(() => infos = RunFramesAndGetInfos(huntress, 6));

            // The count stays at six because the activator rewrites its existing entry, now
            // carrying its own material, instead of appending a second one.
            Assert.Equal(6, infos.Length);
            Assert.Equal("matHuntNeo_Cape", infos[5].defaultMaterial.name);
            Assert.DoesNotContain(infos, i => i.renderer == unreferenced);
            // An activator whose reference name can't be found in the hierarchy logs the miss and
            // adds no entry.
            Assert.Contains("'HuntNeo_Hood': no object named 'NoSuchMesh' found in its hierarchy.", log);
        }
    }
}
