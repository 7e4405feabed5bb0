// Stand-in for the Unity engine: assets, Resources and asset bundles.
// Bundle format: a file whose first line is "#bundle" declares one asset a line at column 0,
// "<Type> <Name>" (TextAsset, Font, Texture2D, GameObject); under a GameObject, indented lines
// "<path> [Component[ field=value]...]..." add children ("." is the root) and their components.
// The first asset is the main one. Any other file is a bundle holding one TextAsset of its bytes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this(new byte[0]) { }
        internal TextAsset(byte[] data) { this.data = data; }
        public string text { get { return Encoding.UTF8.GetString(data); } }
        public byte[] bytes { get { return data; } }
    }

    public class Font : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }

    public static class Resources
    {
        // A TextAsset read from <dataPath>/Resources/<path>.*, or null.
        public static Object Load(string path, Type systemTypeInstance)
        {
            string dir = Path.Combine(Application.dataPath, "Resources", Path.GetDirectoryName(path));
            string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*") : new string[0];
            // Only TextAssets load here; asking for Font, Texture2D or GameObject gives null,
            // where Unity loads those kinds too.
            if (files.Length == 0 || !systemTypeInstance.IsAssignableFrom(typeof(TextAsset))) return null;
            TextAsset asset = new TextAsset(File.ReadAllBytes(files[0]));
            asset.name = Path.GetFileName(path);
            return asset;
        }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        /// <summary>
        /// Both do nothing here, while Unity frees the given asset, or all unreferenced assets.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
        public static void UnloadUnusedAssets() { }
    }

    public class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();

        public Object mainAsset { get { return assets.Count > 0 ? assets[0] : null; } }

        public Object Load(string name) { return assets.Find(a => a.name == name); }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object asset in assets) asset.destroyed = true;
            destroyed = true;
        }

        /// <summary>
        /// The bundle is built at once and isDone is always true here, whereas Unity loads
        /// asynchronously and isDone turns true later.
        /// </summary>
        public static AssetBundleCreateRequest CreateFromMemory(byte[] binary)
        {
            return new AssetBundleCreateRequest(CreateFromMemoryImmediate(binary));
        }

        public static AssetBundle CreateFromMemoryImmediate(byte[] binary)
        {
            AssetBundle bundle = new AssetBundle();
            string text = Encoding.UTF8.GetString(binary);
            if (!text.StartsWith("#bundle"))
            {
                bundle.assets.Add(new TextAsset(binary));
                return bundle;
            }
            GameObject prefab = null;
            foreach (string line in text.Split('\n'))
            {
                string[] parts = line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0] == "#bundle") continue;
                if (!char.IsWhiteSpace(line[0]))
                {
                    Object asset = parts[0] == "GameObject" ? prefab = new GameObject(parts[1], true)
                        : (Object)Activator.CreateInstance(typeof(Object).Assembly.GetType("UnityEngine." + parts[0], true));
                    asset.name = parts[1];
                    bundle.assets.Add(asset);
                    continue;
                }
                GameObject go = Child(prefab, parts[0]);
                Component component = null;
                for (int i = 1; i < parts.Length; i++)
                {
                    int eq = parts[i].IndexOf('=');
                    if (eq < 0) { component = go.AddComponent(parts[i]); continue; }
                    FieldInfo field = component.GetType().GetField(parts[i].Substring(0, eq));
                    string value = parts[i].Substring(eq + 1);
                    field.SetValue(component, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, value)
                        : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
                }
            }
            return bundle;
        }

        static GameObject Child(GameObject root, string path)
        {
            Transform t = root.transform;
            if (path == ".") return root;
            foreach (string name in path.Split('/'))
            {
                Transform child = t.Find(name);
                if ((object)child == null)
                {
                    child = new GameObject(name, true).transform;
                    child.parent = t;
                }
                t = child;
            }
            return t.gameObject;
        }
    }

    public class AssetBundleCreateRequest
    {
        readonly AssetBundle bundle;
        internal AssetBundleCreateRequest(AssetBundle bundle) { this.bundle = bundle; }
        public bool isDone { get { return true; } }
        public AssetBundle assetBundle { get { return bundle; } }
    }
}
