// Stand-in for BepInEx, the plugin loader (BepInPlugin, BaseUnityPlugin, ConfigFile, ConfigEntry): only the
// members that the mod, its example and its tests call. A plugin's settings live in
// BepInEx/config/<GUID>.cfg under the program's folder, as "Key = value" lines under "[Section]".
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            string guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", guid + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The value already written in the file under that section and key, else the default, which is then
        /// written to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string currentSection = null;
            string written = null;
            foreach (string line in File.Exists(_path) ? File.ReadAllLines(_path) : Array.Empty<string>())
            {
                string[] parts = line.Split('=', 2);
                if (line.TrimStart().StartsWith("["))
                {
                    currentSection = line.Trim().Trim('[', ']');
                }
                else if (currentSection == section && parts.Length == 2 && parts[0].Trim() == key)
                {
                    written = parts[1].Trim();
                }
            }

            if (written != null)
            {
                return new ConfigEntry<T>((T)Convert.ChangeType(written, typeof(T), CultureInfo.InvariantCulture));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.AppendAllText(_path, $"[{section}]\n## {description}\n{key} = {defaultValue}\n\n");
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(T value)
        {
            _value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
