// Stand-in for Jotunn, the modding library (Jotunn.Logger, Jotunn.Managers.PrefabManager): only the members
// that the mod, its example and its tests call. The log goes to the console.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public static class Logger
    {
        public static void LogDebug(object data) => Write("Debug", data);

        public static void LogInfo(object data) => Write("Info", data);

        public static void LogWarning(object data) => Write("Warning", data);

        private static void Write(string level, object data) => Console.WriteLine($"[{level,-7}] {data}");
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>
        /// A new object with a ZNetView, kept under an inactive container so that nothing on it Awakes
        /// until a copy is placed.
        /// </summary>
        public GameObject CreateEmptyPrefab(string name)
        {
            if (_container == null)
            {
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
            }

            var prefab = new GameObject(name);
            prefab.transform.SetParent(_container.transform, false);
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        /// <summary>
        /// Registers the prefab under its name, so the game can place it.
        /// </summary>
        public void AddPrefab(GameObject prefab)
        {
            _prefabs[prefab.name] = prefab;
        }

        public GameObject GetPrefab(string name) => _prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }
}
