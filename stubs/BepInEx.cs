// Stand-in for BepInEx: the plug-in base class with its logger, the plug-in attribute, and the
// chainloader's part of loading a plug-in assembly into the running game.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
            => Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Debug.Log($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Named by a using directive only; nothing is called on it.</summary>
    public class ConfigFile { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loads the assembly, finds its [BepInPlugin] type and adds it to a kept object, so Unity
        /// calls its Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(string assemblyPath)
        {
            var type = Assembly.LoadFrom(assemblyPath).GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            return (BaseUnityPlugin)manager.AddComponent(type);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// Stand-in for the one member of BepInEx's bundled Harmony fork that plain Lib.Harmony lacks;
    /// it hands on to Lib.Harmony.
    /// </summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
