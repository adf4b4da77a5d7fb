using UnityEngine;

namespace RallaNix.Game
{
    /// <summary>
    /// Transform-walk helper: finds a descendant by name, inactive ones included.
    /// </summary>
    internal static class TransformSearch
    {
        /// <summary>
        /// Checks root itself and inactive objects. The first match in hierarchy order is returned,
        /// or null if none matches.
        /// </summary>
        public static Transform FindDeep(this Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
