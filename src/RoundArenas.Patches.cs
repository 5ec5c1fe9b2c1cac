/*
 * When the Rounds game mode is active, clears the current server save's spawned island to zero
 * just before the island manager's server start runs.
 */
using FishNet.Managing.Scened;
using GameModeCore;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace GameModeRounds;

[HarmonyPatch(typeof(OnlineIslandManager), "OnStartServer")]
static class GameModeRoundsSupportIslandPatch
{
    static void Prefix()
    {
        if (!GameModeApi.IsActive("LanvoRo.GameModeRounds")) return;
        SaveManager.ServerSaveObject save = SaveManager.CurServerSave;
        if (save != null) save.SpawnedIsland = 0;
    }
}
