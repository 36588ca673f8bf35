// Plain stand-in for Jotunn's extension methods, written from this project's calls. The plug-in
// imports the namespace; the GUI helpers here use the one method it holds.
using UnityEngine;

namespace Jotunn.Extensions
{
    public static class GameObjectExtension
    {
        /// <summary>The object's component of type T, added first when it has none.</summary>
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            return component != null ? component : gameObject.AddComponent<T>();
        }
    }
}
