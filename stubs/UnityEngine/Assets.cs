// Stand-in for Unity's Resources and AssetBundle (no engine here): bundles are UTF-8 text files in the stand-in format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> _loaded = new List<AssetBundle>();
        readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();
        readonly Dictionary<string, List<string[]>> _scenes = new Dictionary<string, List<string[]>>();
        string _path;

        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var full = Path.GetFullPath(path);
            if (_loaded.Any(b => b._path == full)) return null;
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != "#standin-assetbundle") return null;
            var bundle = new AssetBundle { _path = full, name = Path.GetFileName(path) };
            List<string[]> scene = null;
            foreach (var raw in lines.Skip(1))
            {
                var f = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#")) continue;
                if (f[0] == "asset" && f.Length >= 3)
                {
                    var type = typeof(Object).Assembly.GetTypes().FirstOrDefault(t => t.Name == f[2] && typeof(Object).IsAssignableFrom(t)
                        && !typeof(Component).IsAssignableFrom(t) && t != typeof(GameObject) && !t.IsAbstract);
                    if (type == null) continue;
                    var asset = type == typeof(Texture2D) ? new Texture2D(2, 2) : type == typeof(Material)
                        ? new Material((Shader)null) : (Object)Activator.CreateInstance(type, true);
                    asset.name = f[1];
                    bundle._assets[f[1]] = asset;
                }
                else if (f[0] == "scene" && f.Length >= 2) bundle._scenes[f[1]] = scene = new List<string[]>();
                else if (f[0] == "object" && f.Length >= 5 && scene != null) scene.Add(f);
            }
            _loaded.Add(bundle);
            return bundle;
        }

        /// <summary>
        /// Every path is built as Assets/Scenes/&lt;name&gt;.unity, while Unity returns the paths
        /// the scenes had when the bundle was built.
        /// </summary>
        public string[] GetAllScenePaths() => _scenes.Keys.Select(s => "Assets/Scenes/" + s + ".unity").ToArray();
        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out var a) ? a as T : null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            _loaded.Remove(this);
            if (unloadAllLoadedObjects) foreach (var a in _assets.Values) EngineLoop.DestroyNow(a);
            EngineLoop.DestroyNow(this);
        }

        internal static Action FindScene(string sceneName)
        {
            var bundle = _loaded.FirstOrDefault(b => b._scenes.ContainsKey(sceneName));
            if (bundle == null) return null;
            var objects = bundle._scenes[sceneName];
            return () => Build(objects);
        }

        static void Build(List<string[]> objects)
        {
            var made = new Dictionary<string, GameObject>();
            float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
            foreach (var f in objects)
            {
                var parts = f[1].Split('/');
                GameObject go = null;
                for (int i = 0; i < parts.Length; i++)
                {
                    var key = string.Join("/", parts.Take(i + 1));
                    if (!made.TryGetValue(key, out var next))
                    {
                        next = made[key] = new GameObject(parts[i]);
                        if (go != null) next.transform.SetParent(go.transform, false);
                    }
                    go = next;
                }
                go.transform.localPosition = new Vector3(F(f[2]), F(f[3]), F(f[4]));
                if (f.Length >= 9 && f[5] == "box")
                {
                    var size = new Vector3(F(f[6]), F(f[7]), F(f[8]));
                    go.AddComponent<BoxCollider>().size = size;
                    var mesh = new Mesh { name = go.name };
                    var h = size * 0.5f;
                    mesh.vertices = new[] { -h, h };
                    mesh.RecalculateBounds();
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    go.AddComponent<MeshRenderer>();
                }
            }
        }
    }
}
