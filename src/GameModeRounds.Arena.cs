using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameModeRounds;

/// Reusable contract for scenes that provide Rounds-specific spawn and camera-reference points.
public static class GameModeRoundsArenaApi {
    /// Root object name that identifies a GameMode: Rounds arena scene.
    public const string ArenaRootName = "GameModeRoundsArena";

    /// Child root that must contain the required spawn objects.
    public const string SpawnPointsRootName = "SpawnPoints";

    /// Exact number of spawn slots required.
    public const int RequiredSpawnPoints = 4;

    /// <summary>
    /// Only this mode's entries from the shared map catalog, selected by Metadata.Guid.
    /// </summary>
    public static IReadOnlyList<GMMapLoader.GMMapDefinition> Arenas =>
        GMMapLoader.GMMapApi.Catalog.ForMode(Metadata.Guid);

    /// <summary>
    /// Null arenas and arenas tagged for another mode are rejected before they reach the shared
    /// registry. The ID comparison is ordinal, so case must match.
    /// </summary>
    public static void Register(GMMapLoader.GMMapDefinition arena) {
        if (arena is null) {
            throw new ArgumentNullException(nameof(arena));
        }
        if (!string.Equals(arena.GameModeId, Metadata.Guid, StringComparison.Ordinal)) {
            throw new ArgumentException($"GameMode: Rounds arenas must use gameModeId '{Metadata.Guid}'.", nameof(arena));
        }
        GMMapLoader.GMMapApi.Register(arena);
    }

    /// <summary>
    /// Always stamps this mode's ID, so the mode check in Register passes.
    /// </summary>
    public static void Register(
        string id,
        string displayName,
        string bundlePath,
        string sceneName,
        int networkVersion = 1) =>
        Register(new GMMapLoader.GMMapDefinition(id, Metadata.Guid, displayName, bundlePath, sceneName, networkVersion));
}
