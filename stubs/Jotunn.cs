// Stand-in for the Jötunn mod framework: the prefab lookup over the stand-in game's content, the two events a
// plugin hears (each with a way for the host to raise it), the ordered config binding and the attributes a
// config UI reads. Settings are written to the config file in the order they are bound.
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>What a config UI reads off a setting's description tags.</summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool Browsable;
        public string Description;
    }
}

namespace Jotunn.Entities
{
    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}

namespace Jotunn.Utils
{
    /// <summary>Plugin.cs imports this namespace but calls nothing in it; this type only lets that import resolve.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfigInOrder<T>(this ConfigFile config, string section, string name, T value, string description, bool synced, bool sectionOrder, bool settingOrder, AcceptableValueBase acceptableValues, Action<ConfigEntryBase> customDrawer, ConfigurationManagerAttributes configAttributes)
        {
            return config.Bind(new ConfigDefinition(section, name), value, new ConfigDescription(description, acceptableValues, configAttributes));
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The host's call once the game's prefabs are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) => VanillaContent.Prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>The host's call once a server's config has been received and applied.</summary>
        public static void RaiseConfigurationSynchronized() => OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
    }
}
