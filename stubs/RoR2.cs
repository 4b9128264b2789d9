// Stand-in for the game's own assembly (namespace RoR2). A plain stand-in that lets the plug-ins'
// code run: only the members they call, plus the host's part (the body catalog's prefabs and its
// availability, a language's source of strings).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ResourceAvailability
    {
        private readonly List<Action> callbacks = new List<Action>();

        public bool available { get; private set; }

        /// <summary>
        /// Runs the callback at once when the resource is available, else when it becomes so.
        /// </summary>
        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                callbacks.Add(callback);
        }

        public void MakeAvailable()
        {
            available = true;
            var pending = callbacks.ToArray();
            callbacks.Clear();
            foreach (var callback in pending)
                callback();
        }

        internal void MakeUnavailable() => available = false;
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        /// <summary>
        /// The host's part: a game start hands the catalog a fresh set of body prefabs, and the
        /// catalog stays unavailable until the host makes it available.
        /// </summary>
        public static void SetBodyPrefabs(params GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            availability.MakeUnavailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab && prefab.name == bodyName);
    }

    public class Language
    {
        private readonly IReadOnlyDictionary<string, string> source;
        private Dictionary<string, string> strings = new Dictionary<string, string>();

        public Language(IReadOnlyDictionary<string, string> source)
        {
            this.source = source;
        }

        /// <summary>
        /// Refills the strings from the language's source, so any token set before the load is lost.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
            strings = new Dictionary<string, string>(source);
        }

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out var value) ? value : token;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

        /// <summary>
        /// Gives each renderer the default material of its info.
        /// </summary>
        public void UpdateMaterials()
        {
            foreach (var info in baseRendererInfos)
            {
                if (info.renderer)
                    info.renderer.sharedMaterial = info.defaultMaterial;
            }
        }

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public struct LightInfo
        {
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMotor characterMotor;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDefParams skinDefParams;
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
    }

    public class SkinDefParams : ScriptableObject
    {
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public CharacterModel.LightInfo[] lightReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
            public bool spawnPrefabOnModelObject;
            public Vector3 localPosition;
            public Vector3 localRotation;
            public Vector3 localScale;
            public GameObject prefab;
        }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
    }
}
