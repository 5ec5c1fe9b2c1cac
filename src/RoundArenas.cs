/*
 * Loads, rotates and prepares the arenas used between rounds, and teleports players onto their
 * spawn points. TryLoadNext picks an arena from the session's compatible maps, preferring one
 * other than the active map, and asks the map loader to load it for all clients. The callback
 * waits in _loaded, which also marks a transition as in progress, and Finish invokes it when all
 * clients have loaded or the load fails. Each client prepares its own copy of the arena on local
 * load: it finds the named root, shifts it once, checks the spawn points, moves every collider
 * onto a jumpable level layer and caches the sorted spawn transforms. Initialize subscribes to the
 * loader events; Reset unsubscribes and clears the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameModeCore;
using GMMapLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameModeRounds;

static class RoundArenas
{
    static readonly Vector3 ArenaOffset = new(5000f, 100f, 5000f);
    /// <summary>
    /// Spawn transforms of the prepared arena, sorted by name; empty while no arena is prepared,
    /// which makes TryPlacePlayer refuse.
    /// </summary>
    static readonly List<Transform> SpawnPoints = new();
    /// <summary>
    /// Pending completion callback; non-null means a transition is running, and further TryLoadNext
    /// calls are rejected until Finish clears it.
    /// </summary>
    static Action<bool, string> _loaded;
    static GameObject _root;

    internal static void Initialize()
    {
        GMMapApi.LocalMapLoaded += OnLocalMapLoaded;
        GMMapApi.AllClientsLoaded += OnAllClientsLoaded;
        GMMapApi.MapLoadFailed += OnMapLoadFailed;
        GMMapApi.MapUnloaded += ClearLocalArena;
    }

    internal static void Reset()
    {
        GMMapApi.LocalMapLoaded -= OnLocalMapLoaded;
        GMMapApi.AllClientsLoaded -= OnAllClientsLoaded;
        GMMapApi.MapLoadFailed -= OnMapLoadFailed;
        GMMapApi.MapUnloaded -= ClearLocalArena;
        _loaded = null;
        ClearLocalArena();
    }

    /// <summary>
    /// Drops any pending callback without invoking it; the arena is unloaded for all clients only
    /// on an initialized server with an active map and no load in progress.
    /// </summary>
    internal static void Deactivate()
    {
        _loaded = null;
        ClearLocalArena();
        if (Server.Instance && Server.Instance.IsServerInitialized && GMMapApi.ActiveMap != null &&
            !GMMapApi.IsLoading && !GMMapApi.TryUnloadForAll(out string error))
            Plugin.Log.LogWarning("Could not unload the GameMode: Rounds arena: " + error);
    }

    internal static bool TryLoadNext(Action<bool, string> loaded, out string error)
    {
        if (_loaded != null) { error = "An arena transition is already in progress."; return false; }
        var maps = GMMapApi.SessionMaps("LanvoRo.GameModeRounds").ToArray();
        if (maps.Length == 0) { error = "No compatible GameMode: Rounds arenas are installed for every player."; return false; }

        // current is -1 when the active map is not among the session maps. In that case roll may
        // be any index; otherwise it spans one fewer slot, so that NextIndex skips the current
        // map.
        int current = Array.FindIndex(maps, map => map.Id == GMMapApi.ActiveMap?.Id);
        int roll = UnityEngine.Random.Range(0, current < 0 ? maps.Length : maps.Length - 1);
        GMMapDefinition selected = maps[NextIndex(maps.Length, current, roll)];
        // When the only arena is already active, it is prepared again in place and the callback
        // runs at once instead of reloading; if that preparation fails, a full reload is
        // requested.
        if (current == 0 && maps.Length == 1 && PrepareActiveArena(out error))
        {
            loaded(true, "");
            return true;
        }

        // The callback is stored before the load request and cleared again if the request is
        // refused, so a refused request leaves no transition pending.
        _loaded = loaded;
        if (GMMapApi.TryLoadForAll(selected.Id, out error)) return true;
        _loaded = null;
        return false;
    }

    internal static bool TryPlacePlayer(Player player, int spawnIndex)
    {
        if (!player || !Server.Instance || spawnIndex < 0 || SpawnPoints.Count == 0) return false;
        // Indexes wrap around the spawn list: with 4 spawns, index 5 uses spawn 1.
        var spawn = SpawnPoints[spawnIndex % SpawnPoints.Count];
        Server.Instance.RpcLogic___TeleportPlayer___3852204532(player, spawn.position, spawn.eulerAngles.y);
        return true;
    }

    /// <summary>
    /// Self-test of the rotation and layer helpers; it throws InvalidOperationException on any
    /// mismatch.
    /// </summary>
    internal static void Validate()
    {
        for (int current = 0; current < 3; current++)
            for (int roll = 0; roll < 2; roll++)
            {
                int next = NextIndex(3, current, roll);
                if (next == current || next < 0 || next >= 3)
                    throw new InvalidOperationException("GameMode: Rounds arena rotation validation failed.");
            }
        if (NextIndex(1, 0, 0) != 0)
            throw new InvalidOperationException("GameMode: Rounds single-arena rotation validation failed.");
        if (FirstLayer(0) != -1 || FirstLayer(1 << 0) != 0 || FirstLayer(1 << 7 | 1 << 9) != 7)
            throw new InvalidOperationException("GameMode: Rounds arena layer validation failed.");
    }

    /// <summary>
    /// Maps a roll onto an index other than current by stepping over it. Example: count 3, current
    /// 1, roll 0 gives 0 and roll 1 gives 2. With a single map it returns 0 even though that is the
    /// current map.
    /// </summary>
    static int NextIndex(int count, int current, int roll)
    {
        if (count <= 1) return 0;
        if (current < 0) return roll;
        return roll < current ? roll : roll + 1;
    }

    /// <summary>
    /// Runs on every client for its own copy of the arena; a failure is only logged here.
    /// </summary>
    static void OnLocalMapLoaded(GMMapDefinition definition)
    {
        if (definition.GameModeId != "LanvoRo.GameModeRounds") return;
        if (!PrepareActiveArena(out string error)) Plugin.Log.LogError(error);
    }

    /// <summary>
    /// Acts only while a transition is pending. If preparation fails, the arena is unloaded for all
    /// clients, any unload error is appended, and failure is reported.
    /// </summary>
    static void OnAllClientsLoaded(GMMapDefinition definition)
    {
        if (definition.GameModeId != "LanvoRo.GameModeRounds" || _loaded == null) return;
        if (!PrepareActiveArena(out string error))
        {
            if (!GMMapApi.TryUnloadForAll(out string unloadError)) error += " Unload failed: " + unloadError;
            Finish(false, error);
            return;
        }
        Plugin.Log.LogInfo($"GameMode: Rounds arena ready: {definition.DisplayName}.");
        Finish(true, "");
    }

    /// <summary>
    /// Reports failure for any map id while a transition is pending.
    /// </summary>
    static void OnMapLoadFailed(string mapId, string error)
    {
        if (_loaded != null) Finish(false, $"Arena '{mapId}' failed to load: {error}");
    }

    static bool PrepareActiveArena(out string error)
    {
        GameObject arenaRoot = FindArenaRoot();
        if (!arenaRoot) { error = "Loaded arena does not contain a root named 'GameModeRoundsArena'."; return false; }

        // The offset applies only to a root not moved before. The root is remembered even when the
        // local arena is cleared, so preparing the same arena again does not move it twice.
        if (_root != arenaRoot) arenaRoot.transform.position += ArenaOffset;
        _root = arenaRoot;
        // Spawn points are cleared before the checks, so a failed preparation leaves none usable.
        SpawnPoints.Clear();

        Transform spawnRoot = arenaRoot.transform.Find("SpawnPoints");
        if (!spawnRoot || spawnRoot.childCount < GameModeRoundsArenaApi.RequiredSpawnPoints)
        {
            error = "Loaded arena requires at least 4 spawn points under 'SpawnPoints'.";
            ClearLocalArena();
            return false;
        }

        // Takes the lowest layer that is both a level layer and jumpable. Example: if the masks
        // share bits 7 and 9, layer 7 is used.
        int levelLayer = FirstLayer(GameInfo.LevelLayer.value & GameInfo.CanJumpOnLayers.value);
        if (levelLayer < 0)
        {
            error = "The game does not expose a jumpable level layer for the arena.";
            ClearLocalArena();
            return false;
        }
        // Includes inactive children, so colliders enabled later are already on the level layer
        // and tag.
        foreach (Collider collider in arenaRoot.GetComponentsInChildren<Collider>(true))
        {
            collider.gameObject.layer = levelLayer;
            collider.gameObject.tag = "Level";
        }
        for (int index = 0; index < spawnRoot.childCount; index++) SpawnPoints.Add(spawnRoot.GetChild(index));
        // An ordinal sort by name fixes the spawn order regardless of sibling order in the
        // hierarchy.
        SpawnPoints.Sort((left, right) => string.CompareOrdinal(left.name, right.name));
        error = "";
        return true;
    }

    /// <summary>
    /// Checks the root objects of every loaded scene in scene order and returns the first one with
    /// the arena name.
    /// </summary>
    static GameObject FindArenaRoot()
    {
        for (int sceneIndex = 0; sceneIndex < SceneManager.sceneCount; sceneIndex++)
        foreach (GameObject root in SceneManager.GetSceneAt(sceneIndex).GetRootGameObjects())
            if (root.name == "GameModeRoundsArena") return root;
        return null;
    }

    /// <summary>
    /// Returns the lowest set bit of the mask, or -1 for an empty mask.
    /// </summary>
    static int FirstLayer(int mask)
    {
        for (int layer = 0; layer < 32; layer++) if ((mask & (1 << layer)) != 0) return layer;
        return -1;
    }

    /// <summary>
    /// Clears only the spawn points; _root is kept so a re-prepared root is not offset again.
    /// </summary>
    static void ClearLocalArena()
    {
        SpawnPoints.Clear();
    }

    /// <summary>
    /// The callback is cleared before it is invoked, so the callback itself can start a new
    /// transition.
    /// </summary>
    static void Finish(bool success, string error)
    {
        var loaded = _loaded;
        _loaded = null;
        loaded?.Invoke(success, error);
    }
}
