using System.Collections;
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
}
