// Stand-in for Unity's UnityEngine.SceneManagement (no engine here): a list of loaded scenes and their root objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        internal SceneManager.SceneData Data { get { int h = _handle; return h == -1 ? SceneManager._dontDestroy : SceneManager._scenes.FirstOrDefault(s => s.handle == h); } }
        public bool isLoaded => Data != null;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects()
        {
            int h = _handle;
            return Object.Live<GameObject>().Where(g => g.transform._parent == null && g._sceneHandle == h).ToArray();
        }
        public bool Equals(Scene o) => _handle == o._handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public int handle; public string name; }
        internal static readonly List<SceneData> _scenes = new List<SceneData> { new SceneData { handle = 1, name = "Main" } };
        internal static readonly SceneData _dontDestroy = new SceneData { handle = -1, name = "DontDestroyOnLoad" };
        internal static int _activeHandle = 1;
        static int _nextHandle = 2;

        public static int sceneCount => _scenes.Count;
        public static Scene GetSceneAt(int index) => new Scene(_scenes[index].handle);
        public static Scene GetSceneByName(string name) => new Scene(_scenes.FirstOrDefault(s => s.name == name)?.handle ?? 0);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var build = AssetBundle.FindScene(sceneName);
            if (build == null) throw new ArgumentException($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            if (mode == LoadSceneMode.Single)
                foreach (var s in _scenes.ToArray()) Unload(s);
            var data = new SceneData { handle = _nextHandle++, name = sceneName };
            _scenes.Add(data);
            int prev = _activeHandle;
            _activeHandle = data.handle;
            // build runs at once inside LoadScene, so the new scene's objects exist on return,
            // whereas Unity finishes a LoadScene only on the next frame.
            try { build(); }
            finally { _activeHandle = mode == LoadSceneMode.Single ? data.handle : prev; }
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var data = scene.Data;
            if (data == null) return null;
            Unload(data);
            return new AsyncOperation();
        }

        static void Unload(SceneData data)
        {
            foreach (var root in new Scene(data.handle).GetRootGameObjects()) EngineLoop.DestroyNow(root);
            _scenes.Remove(data);
            if (_activeHandle == data.handle) _activeHandle = _scenes.Count > 0 ? _scenes[0].handle : 0;
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Always true because Unload above is immediate; Unity's AsyncOperation completes over
        /// later frames.
        /// </summary>
        public bool isDone => true;
    }
}
