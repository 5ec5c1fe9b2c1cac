// Stand-in for the game's player registry (no game here): the players, the living ones and death/resurrection notices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public static class PlayerManager
{
    public static readonly List<Player> Players = new List<Player>();
    public static bool InGodMode;
    public static event Action<Player> PlayerDied;
    public static event Action<Player> PlayerResurrected;

    public static IEnumerable<Player> AlivePlayers => Players.Where(player => player && !player.IsDeinitializing && !player.Dying.IsDead);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnPlayerDied(Player player) => PlayerDied?.Invoke(player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnPlayerResurrected(Player player) => PlayerResurrected?.Invoke(player);
}
