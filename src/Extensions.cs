using System.Collections;
using UnityEngine;
using LitJson;

namespace Extensions {

    /// <summary>
    /// LitJson helpers.
    /// </summary>
    public static class JsonDataExtensions {
        /// <summary>
        /// True when data is a JSON object holding key.
        /// </summary>
        public static bool HasKey(this JsonData data, string key) {
            return data != null && data.IsObject && ((IDictionary)data).Contains(key);
        }
    }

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
