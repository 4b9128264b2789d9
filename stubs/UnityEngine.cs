// Stand-in for UnityEngine, the Unity engine that the game runs on. A plain stand-in that lets the
// plug-ins' code run: only the members they call, plus the engine's own part that they rely on
// (Destroy, the frame loop in Engine, and the Addressables content catalog that the host fills).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // == follows the engine's null rules; Equals stays reference equality
    public class Object
    {
        private string objectName;
        private bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        // A destroyed object counts as null, as it does in the engine.
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroys the object at once: a GameObject takes its children and components with it, and
        /// each destroyed MonoBehaviour gets its OnDestroy message.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;

            if (obj is GameObject gameObject)
            {
                // Unity defers the actual destroying of an object to the end of the current frame,
                // but this stub does it within this call. The object reads as null and leaves its
                // parent's children at once.
                gameObject.transform.parent = null;
                foreach (var child in gameObject.transform.children.ToArray())
                    Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToArray())
                    Destroy(component);
                GameObject.live.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour)
                    Engine.SendMessage(behaviour, "OnDestroy");
                component.gameObject.components.Remove(component);
            }

            obj.destroyed = true;
        }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes in this stub, whereas Unity also sends OnEnable or OnDisable to
        /// the object's behaviours when this changes their state.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type componentType)
        {
            // Unity runs a new behaviour's Awake inside AddComponent, and OnEnable too when its
            // object is active. This stub sends neither, so the first message a behaviour gets is
            // Start in the next RunFrame.
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// This object first, then its children in hierarchy order; inactive objects are skipped
        /// unless asked for.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectComponents(found, includeInactive);
            return found.ToArray();
        }

        private void CollectComponents<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;

            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children)
                child.gameObject.CollectComponents(found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var current = transform; current; current = current.parent)
            {
                var found = current.GetComponent<T>();
                if (found != null)
                    return found;
            }

            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (var current = this; current; current = current.parent)
            {
                if (current == parent)
                    return true;
            }

            return false;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    /// <summary>
    /// The engine's frame loop, which the host drives: each call is one frame.
    /// </summary>
    public static class Engine
    {
        private static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();

        /// <summary>
        /// Runs Start once for each behaviour on an active object (a Start that returns an
        /// IEnumerator runs as a coroutine up to its first yield), resumes the coroutines that
        /// waited since the last frame, then runs FixedUpdate.
        /// </summary>
        public static void RunFrame()
        {
            var waiting = coroutines.ToArray();
            coroutines.Clear();
            foreach (var behaviour in ActiveBehaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                if (SendMessage(behaviour, "Start") is IEnumerator routine && routine.MoveNext())
                    coroutines.Add((behaviour, routine));
            }

            foreach (var (owner, routine) in waiting)
            {
                if (owner && routine.MoveNext())
                    coroutines.Add((owner, routine));
            }

            // FixedUpdate runs exactly once per frame here, where Unity may run it zero or several
            // times depending on its fixed timestep. Update and LateUpdate are never sent by this
            // stub.
            foreach (var behaviour in ActiveBehaviours())
                SendMessage(behaviour, "FixedUpdate");
        }

        private static MonoBehaviour[] ActiveBehaviours() =>
            GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();

        // Message methods are usually private, so they are found by reflection as the engine does.
        internal static object SendMessage(MonoBehaviour behaviour, string methodName)
        {
            var method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            return method?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>
        /// Reads a placeholder bundle: the asset paths it holds, one a line. Each asset is made blank
        /// the first time it is loaded and is the same instance after that.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    if (line.Length > 0)
                        bundle.assets[line] = null;
                }
            }

            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.TryGetValue(name, out var asset))
                return null;

            if (asset is null)
            {
                asset = (T)Activator.CreateInstance(typeof(T));
                asset.name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/'));
                assets[name] = asset;
            }

            return asset as T;
        }
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform rootBone { get; set; }

        public Transform[] bones { get; set; }
    }

    public class Light : Component
    {
    }

    public class Animator : Component
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();

        public void SetFloat(string name, float value) => floats[name] = value;

        public float GetFloat(string name) => floats.GetValueOrDefault(name);

        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;

        public float GetLayerWeight(int layerIndex) => layerWeights.GetValueOrDefault(layerIndex);
    }

    public static class Mathf
    {
        public static float InverseLerp(float a, float b, float value) => a != b ? Math.Clamp((value - a) / (b - a), 0f, 1f) : 0f;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class Debug
    {
        /// <summary>
        /// The context argument is ignored here, whereas Unity uses it to point at the object in
        /// the editor.
        /// </summary>
        public static void LogWarning(object message, Object context) => Console.WriteLine($"[Warning: Unity] {message}");
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    public class SerializeField : Attribute
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine.Serialization
{
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>
    /// The game's content catalog: the host registers its assets by key, and a key it did not
    /// register loads as null.
    /// </summary>
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> catalog = new Dictionary<object, Object>();

        public static void Register(object key, Object asset) => catalog[key] = asset;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            new AsyncOperationHandle<T>(catalog.TryGetValue(key, out var asset) && asset is T found ? found : default);
    }

    public readonly struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}
