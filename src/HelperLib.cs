using System.Linq;
using UnityEngine;

namespace RalveDor.Scripts
{
    public static class HelperLib
    {
        /// <summary>
        /// The first descendant of <paramref name="parent"/> with that name, at any depth and active or not,
        /// else null.
        /// </summary>
        public static GameObject GetChildGameObject(GameObject parent, string name)
        {
            for (int i = 0; i < parent.transform.childCount; i++)
            {
                GameObject child = parent.transform.GetChild(i).gameObject;
                GameObject found = child.name == name ? child : GetChildGameObject(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Logs the object's name, layer and components.
        /// </summary>
        public static void PrintOutGameObjectInfo(GameObject gameObject)
        {
            string components = string.Join(", ", gameObject.GetComponents<Component>().Select(c => c.GetType().Name));
            Jotunn.Logger.LogInfo($"### GameObject {gameObject.name}: layer {gameObject.layer}, components: {components}");
        }
    }
}
