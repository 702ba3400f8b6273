/*
 * Stand-in for the BepInEx loader, which can't be had here: the plug-in attribute, the base class
 * with its settings file, and the config folder beside the running program.
 */
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config => field ??= new ConfigFile(
            Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile(string path)
    {
        readonly Dictionary<string, string> values = File.Exists(path) ? File.ReadLines(path)
            .Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim()) : new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new() { Value = values.TryGetValue(key, out var text) ? (T)Convert.ChangeType(text, typeof(T)) : defaultValue };
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
