// Stand-in for the LanvoRo GMMapLoader companion plug-in: map catalog and loading a map's bundle scene for all players.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using FishNet;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GMMapLoader
{
    public sealed class GMMapDefinition
    {
        /// <summary>
        /// The networkVersion argument is accepted but not stored in this stub.
        /// </summary>
        public GMMapDefinition(string id, string gameModeId, string displayName, string bundlePath, string sceneName, int networkVersion)
        {
            Id = id;
            GameModeId = gameModeId;
            DisplayName = displayName;
            BundlePath = bundlePath;
            SceneName = sceneName;
        }

        public string Id { get; }
        public string GameModeId { get; }
        public string DisplayName { get; }
        public string BundlePath { get; }
        public string SceneName { get; }
    }

    public sealed class GMMapCatalog
    {
        readonly List<GMMapDefinition> _maps = new();

        public IReadOnlyList<GMMapDefinition> ForMode(string modeId) => _maps.Where(map => map.GameModeId == modeId).ToArray();

        internal GMMapDefinition Find(string id) => _maps.Find(map => map.Id == id);

        internal void Add(GMMapDefinition map)
        {
            if (Find(map.Id) != null) throw new InvalidOperationException($"Map '{map.Id}' is already registered.");
            _maps.Add(map);
        }
    }

    public static class GMMapApi
    {
        static readonly Dictionary<string, AssetBundle> Bundles = new();
        static GMMapDefinition _pending;
        static bool _sceneRequested;

        public static event Action<GMMapDefinition> LocalMapLoaded;
        public static event Action<GMMapDefinition> AllClientsLoaded;
        public static event Action<string, string> MapLoadFailed;
        public static event Action MapUnloaded;

        public static GMMapCatalog Catalog { get; } = new();
        public static GMMapDefinition ActiveMap { get; private set; }
        public static bool IsLoading => _pending != null;

        public static void Register(GMMapDefinition map) => Catalog.Add(map);

        public static IEnumerable<GMMapDefinition> SessionMaps(string modeId) =>
            Catalog.ForMode(modeId).Where(map => File.Exists(map.BundlePath));

        public static bool TryLoadForAll(string mapId, out string error)
        {
            var map = Catalog.Find(mapId);
            if (!InstanceFinder.IsServerStarted) error = "Only the server can load a map for all players.";
            else if (IsLoading) error = $"Map '{_pending.Id}' is still loading.";
            else if (map == null) error = $"Unknown map '{mapId}'.";
            else
            {
                UnloadActive();
                _pending = map;
                _sceneRequested = false;
                error = "";
                return true;
            }
            return false;
        }

        public static bool TryUnloadForAll(out string error)
        {
            if (!InstanceFinder.IsServerStarted) error = "Only the server can unload the map for all players.";
            else if (IsLoading) error = $"Map '{_pending.Id}' is still loading.";
            else if (ActiveMap == null) error = "No map is loaded.";
            else
            {
                UnloadActive();
                error = "";
                return true;
            }
            return false;
        }

        /// <summary>
        /// In this stub, AllClientsLoaded fires on the first Advance after the local scene is
        /// active, with no wait on remote clients.
        /// </summary>
        internal static void Advance()
        {
            var map = _pending;
            if (map == null) return;
            if (ActiveMap == map)
            {
                _pending = null;
                AllClientsLoaded?.Invoke(map);
            }
            else if (_sceneRequested)
            {
                if (!SceneManager.GetSceneByName(map.SceneName).isLoaded) return;
                ActiveMap = map;
                LocalMapLoaded?.Invoke(map);
            }
            else if (!Bundles.TryGetValue(map.BundlePath, out var bundle) && (bundle = AssetBundle.LoadFromFile(map.BundlePath)) == null)
                Fail(map, $"Asset bundle '{map.BundlePath}' is missing or not an asset bundle.");
            else
            {
                Bundles[map.BundlePath] = bundle;
                if (!bundle.GetAllScenePaths().Any(path => Path.GetFileNameWithoutExtension(path) == map.SceneName))
                    Fail(map, $"Asset bundle '{map.BundlePath}' has no scene '{map.SceneName}'.");
                else
                {
                    // The scene loads in this process only; nothing here sends the load to other
                    // players.
                    SceneManager.LoadScene(map.SceneName, LoadSceneMode.Additive);
                    _sceneRequested = true;
                    Advance();
                }
            }
        }

        static void Fail(GMMapDefinition map, string error)
        {
            _pending = null;
            MapLoadFailed?.Invoke(map.Id, error);
        }

        static void UnloadActive()
        {
            if (ActiveMap == null) return;
            SceneManager.UnloadSceneAsync(SceneManager.GetSceneByName(ActiveMap.SceneName));
            ActiveMap = null;
            MapUnloaded?.Invoke();
        }
    }
}

namespace LanvoRo.GMMapLoader
{
    [BepInPlugin("LanvoRo.GMMapLoader", "GMMapLoader", "1.0.0")]
    public class GMMapLoaderPlugin : BaseUnityPlugin
    {
        void Update() => global::GMMapLoader.GMMapApi.Advance();
    }
}
