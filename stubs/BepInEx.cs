// Stand-in for BepInEx, the game's plug-in loader. A plain stand-in that lets the plug-ins' code
// run: the plug-in attribute, the base class with its logger, and the Chainloader that adds the
// plug-ins to a manager object, as the loader does.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Adds every [BepInPlugin] type of the given assemblies as a component of a new manager
        /// object; the engine's next frame runs their Start.
        /// </summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var pluginType in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(BepInPlugin))))
                ManagerObject.AddComponent(pluginType);
        }
    }
}
