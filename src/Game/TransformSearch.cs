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
        /// or null if none matches. A name such as "Parent/Child" is a path below any node.
        /// </summary>
        public static Transform FindDeep(this Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name) return t;
                if (name.Contains('/') && t.Find(name) is Transform found) return found;
            }
            return null;
        }
    }
}
