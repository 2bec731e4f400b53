using UnityEngine;

namespace Extensions {

    /// <summary>
    /// Transform helpers.
    /// </summary>
    public static class TransformExtensions {
        /// <summary>
        /// Destroys every child GameObject (at the end of the frame, as Object.Destroy does).
        /// </summary>
        public static void DestroyAllChildren(this Transform transform) {
            for (int i = transform.childCount - 1; i >= 0; i--) {
                GameObject.Destroy(transform.GetChild(i).gameObject);
            }
        }
    }
}
