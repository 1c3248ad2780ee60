// Stand-in for the mod loader and R2API: not those programs, only the members that the plugins, the
// example and the tests call, doing plain work. Chainloader.Load is the host's plugin loader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public readonly string DependencyGUID;
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
    }

    /// <summary>Info and Logger are set before Awake, from the plugin the loader is loading.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; } = Bootstrap.Chainloader.loading;
        public ManualLogSource Logger { get; } = new ManualLogSource(Bootstrap.Chainloader.loading.Metadata.Name);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public readonly string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + SourceName + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
        internal static PluginInfo loading;

        /// <summary>Loads every plugin class of the DLL, each onto a new GameObject.</summary>
        public static BaseUnityPlugin[] Load(string dllPath)
        {
            var location = System.IO.Path.GetFullPath(dllPath);
            return Assembly.LoadFrom(location).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => Load(t, location)).ToArray();
        }

        /// <summary>Loads one plugin class as if its DLL stood at the given location.</summary>
        public static BaseUnityPlugin Load(Type type, string location)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            loading = new PluginInfo { Metadata = metadata, Location = location };
            var plugin = (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type);
            plugins.RemoveAll(p => !p);
            plugins.Add(plugin);
            return plugin;
        }
    }
}

namespace R2API
{
    public static class R2API
    {
        public const string PluginGUID = "com.bepis.r2api";
    }

    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static void Add(string token, string text) => strings[token] = text;
    }
}

namespace R2API.Utils
{
    public static class SystemInitializerInjector
    {
        static readonly Dictionary<Type, List<Type>> injected = new Dictionary<Type, List<Type>>();

        /// <summary>Makes the dependent type's [SystemInitializer] methods wait for the dependency's.</summary>
        public static void InjectDependency(Type dependent, Type dependency)
        {
            if (!injected.TryGetValue(dependent, out var list)) injected[dependent] = list = new List<Type>();
            if (!list.Contains(dependency)) list.Add(dependency);
        }

        internal static IEnumerable<Type> Dependencies(Type dependent) => injected.TryGetValue(dependent, out var list) ? list : Enumerable.Empty<Type>();
    }
}
