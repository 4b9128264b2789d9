// The example host: does the game's part around the two skin plug-ins, through the stand-ins in
// stubs/, and prints what the plug-ins' own code did at each step. It exits non-zero when a step fails.
using System;
using System.Collections.Generic;
using System.Linq;
using BeetleGuard_Acolyte;
using Example;
using LormeRio_Huntress;
using RoR2;
using UnityEngine;

// A failed check throws with the step's name, so the run stops at the first broken stage and the
// message tells which one.
void Require(bool condition, string step)
{
    if (!condition)
        throw new InvalidOperationException("Step failed: " + step);
}

// This uses the engine's bool conversion, so a null reference and a destroyed object both print as
// none instead of throwing on name.
string Name(UnityEngine.Object obj) => obj ? obj.name : "none";

string Infos(CharacterModel model) => string.Join(", ", model.baseRendererInfos.Select(i => $"{Name(i.renderer)}: {Name(i.defaultMaterial)}"));

var acolyteBody = GameHost.BuildAcolyteBody();
var huntressBody = GameHost.BuildHuntressBody();
// The shaders are registered before LoadPlugins because the content catalog loads an unregistered
// key as null, and the shader check below fails on any swapped material left without a shader.
GameHost.RegisterShaders();

Console.WriteLine("== Plug-ins loaded by the Chainloader, one frame run");
GameHost.LoadPlugins();
foreach (var pluginType in new[] { typeof(BeetleGuard_AcolytePlugin), typeof(LormeRio_HuntressPlugin) })
{
    // SwappedMaterials reads a private static list by reflection, so a plug-in that swapped
    // nothing prints no lines here and fails no check.
    foreach (var material in GameHost.SwappedMaterials(pluginType))
    {
        Console.WriteLine($"{pluginType.Name}: {material.name} uses shader {Name(material.shader)}");
        Require(material.shader, "shader swap of " + material.name);
    }
}

Console.WriteLine("== Language loaded");
// Only the Huntress body name comes from the source. GetLocalizedStringByToken returns the token
// itself when it has no entry, so a result equal to the token means no skin name was set after
// LoadStrings refilled the strings.
var language = new Language(new Dictionary<string, string> { ["HUNTRESS_BODY_NAME"] = "Huntress" });
language.LoadStrings();
foreach (var token in new[] { "BRANELOR_SKIN_BUGBOIACOLYTESKINDEF_NAME", "SYDELIN_SKIN_MADVETHUNTRESSSKINDEF_NAME" })
{
    var skinName = language.GetLocalizedStringByToken(token);
    Console.WriteLine($"{token} = \"{skinName}\"");
    Require(skinName != token, "skin name of " + token);
}

Console.WriteLine("== Body catalog available");
// SetBodyPrefabs leaves the catalog unavailable, so callbacks queued with CallWhenAvailable run
// only in MakeAvailable on the next line. Afterwards each body should hold its default skin at
// index 0 and one added skin at index 1.
BodyCatalog.SetBodyPrefabs(acolyteBody, huntressBody);
BodyCatalog.availability.MakeAvailable();
foreach (var body in new[] { acolyteBody, huntressBody })
{
    var skins = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;
    Console.WriteLine($"{body.name} skins: {string.Join(", ", skins.Select(Name))}");
    Require(skins.Length == 2, "skin added to " + body.name);
    var skin = skins[1];
    Console.WriteLine($"  name {skin.name}, token {skin.nameToken}, icon {Name(skin.icon)}, root {Name(skin.rootObject)}, base skin {Name(skin.baseSkins[0])}");
    foreach (var activation in skin.skinDefParams.gameObjectActivations)
        Console.WriteLine($"  activation {Name(activation.gameObject)}: active {activation.shouldActivate}, prefab {Name(activation.prefab)}, rotation {activation.localRotation}");
    foreach (var info in skin.skinDefParams.rendererInfos)
        Console.WriteLine($"  renderer info {Name(info.renderer)}: {Name(info.defaultMaterial)} ({Name(info.defaultMaterial.shader)}), shadows {info.defaultShadowCastingMode}");
    foreach (var replacement in skin.skinDefParams.meshReplacements)
        Console.WriteLine($"  mesh replacement {Name(replacement.renderer)}: {Name(replacement.mesh)}");
}

Console.WriteLine("== Wing controller");
var acolyteModel = acolyteBody.GetComponent<ModelLocator>().modelTransform.gameObject;
var wings = GameHost.AddChild(acolyteModel, "Wings");
var animator = wings.AddComponent<Animator>();
wings.AddComponent<BeetleGuard_AcolyteWingController>();
foreach (var speed in new[] { 20f, 45f })
{
    acolyteBody.GetComponent<CharacterBody>().characterMotor.velocity = new Vector3(speed, 0f, 0f);
    // Each frame sends Start to behaviours not yet started and then sends FixedUpdate, so the wing
    // controller starts in the first of these frames. An Animator returns 0 for a float never set,
    // so the check needs a positive Velocity to have been written.
    Engine.RunFrame();
    Console.WriteLine($"speed {speed}: Velocity {animator.GetFloat("Velocity")}, layer 1 weight {animator.GetLayerWeight(1)}");
    Require(animator.GetFloat("Velocity") > 0f, "wing controller at speed " + speed);
}

Console.WriteLine("== MeshActivator");
var huntressModel = huntressBody.GetComponent<ModelLocator>().modelTransform.gameObject;
var characterModel = huntressModel.GetComponent<CharacterModel>();
var hood = GameHost.AddChild(huntressModel, "HuntNeo_Hood");
var hoodRenderer = hood.AddComponent<SkinnedMeshRenderer>();
hoodRenderer.sharedMaterial = new Material { name = "matHood" };
hood.AddComponent<MeshActivator>().referenceObjectName = "HuntressMesh";
Console.WriteLine($"renderer infos before: {Infos(characterModel)}");
var frame = 0;
// Registration may wait on a coroutine, which resumes only in a later frame, so up to 10 frames
// are run. frame ends as the number of frames run before the hood's renderer appeared.
while (frame < 10 && !characterModel.baseRendererInfos.Any(i => i.renderer == hoodRenderer))
{
    Engine.RunFrame();
    frame++;
}

Require(characterModel.baseRendererInfos.Any(i => i.renderer == hoodRenderer), "MeshActivator registration");
Console.WriteLine($"registered on frame {frame}: {Infos(characterModel)}");
Console.WriteLine($"copied root bone {Name(hoodRenderer.rootBone)}, bones {string.Join(", ", hoodRenderer.bones.Select(Name))}");
// Destroy acts at once and sends OnDestroy to the hood's behaviours, so the renderer info should
// be gone without running another frame.
UnityEngine.Object.Destroy(hood);
Console.WriteLine($"after destroy: {Infos(characterModel)}");
Require(!characterModel.baseRendererInfos.Any(i => i.renderer == hoodRenderer), "MeshActivator removal");
