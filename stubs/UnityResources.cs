// Stand-in for the Unity engine: assets and Resources.Load from Player.DataPath + "/Resources/".
// A path names a file without its extension: .png gives a Texture2D (size read from the PNG header)
// or a Sprite, a text file (.json, .txt, .bytes, .xml, .csv) a TextAsset; missing gives null. Also
// the immediate-mode GUI calls the scripts make (nothing is drawn).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] bytes) { data = bytes; }

        public string text
        {
            get
            {
                bool bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
                return bom ? Encoding.UTF8.GetString(data, 3, data.Length - 3) : Encoding.UTF8.GetString(data);
            }
        }
        public override string ToString() => text;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            // Rect and pivot are ignored and no texture is kept, unlike Unity, which builds the
            // sprite from that region of the texture.
            return new Sprite { name = texture.name };
        }
    }

    public static class Resources
    {
        static readonly string[] textExtensions = { ".json", ".txt", ".bytes", ".xml", ".csv" };
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            lock (cache)
            {
                if (cache.TryGetValue((path, systemTypeInstance), out var hit) && hit != null) return hit;
                var asset = Find(path, systemTypeInstance);
                cache[(path, systemTypeInstance)] = asset;
                return asset;
            }
        }

        static Object Find(string path, Type type)
        {
            string full = Path.Combine(Player.DataPath, "Resources", path);
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            foreach (var file in Directory.GetFiles(dir, Path.GetFileName(full) + ".*").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Path.GetFileNameWithoutExtension(file) != Path.GetFileName(full)) continue;
                string ext = Path.GetExtension(file).ToLowerInvariant();
                Object asset = null;
                if (ext == ".png") asset = LoadPng(file, type);
                else if (textExtensions.Contains(ext)) asset = new TextAsset(File.ReadAllBytes(file));
                if (asset == null || !type.IsInstanceOfType(asset)) continue;
                asset.name = Path.GetFileName(full);
                return asset;
            }
            return null;
        }

        static Object LoadPng(string file, Type type)
        {
            var header = new byte[24];
            using (var s = File.OpenRead(file))
                if (s.Read(header, 0, 24) < 24) return null;
            // PNG bytes 16 to 23 hold the IHDR width and height, big-endian; no pixels are read,
            // unlike a texture Unity imports.
            int Int(int at) => (header[at] << 24) | (header[at + 1] << 16) | (header[at + 2] << 8) | header[at + 3];
            var texture = new Texture2D(Int(16), Int(20)) { name = Path.GetFileNameWithoutExtension(file) };
            return type == typeof(Sprite)
                ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f))
                : texture;
        }

        internal static void ClearCache()
        {
            lock (cache) cache.Clear();
        }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// Returns the text unchanged and draws nothing, unlike Unity, where the call draws an
        /// editable area and returns the user's edits.
        /// </summary>
        public static string TextArea(Rect position, string text) => text;
    }
}
