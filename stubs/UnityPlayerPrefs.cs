// Stand-in for the Unity engine: PlayerPrefs, kept in memory and written by Save to a JSON file at
// Player.PlayerPrefsPath (one object: key -> string, integer or float). A key holds one type; a Get of
// another type gives the default. A null string is stored and returned as "" (as Unity's native side).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, object> values;
        static string loadedFrom;

        static Dictionary<string, object> Values
        {
            get
            {
                string path = Player.PlayerPrefsPath;
                if (values != null && loadedFrom == path) return values;
                values = new Dictionary<string, object>();
                loadedFrom = path;
                if (File.Exists(path))
                    foreach (var p in JObject.Parse(File.ReadAllText(path)).Properties())
                        values[p.Name] = p.Value.Type switch
                        {
                            JTokenType.Integer => (object)(int)(long)p.Value,
                            JTokenType.Float => (float)(double)p.Value,
                            _ => (string)p.Value ?? "",
                        };
                return values;
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }
        static void Set(string key, object value)
        {
            lock (gate) Values[key] = value;
        }

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue ?? "");
        public static int GetInt(string key) => Get(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static void SetInt(string key, int value) => Set(key, value);

        public static bool HasKey(string key) { lock (gate) return Values.ContainsKey(key); }

        public static void Save()
        {
            lock (gate)
            {
                var data = Values;
                var dir = Path.GetDirectoryName(Path.GetFullPath(loadedFrom));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(loadedFrom, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
        }

        /// <summary>Drops the values in memory; the next call reads the file again (Player.Reset).</summary>
        internal static void Reload()
        {
            lock (gate) values = null;
        }
    }
}
