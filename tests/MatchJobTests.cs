/*
 * Plays whole matches of the rounds mode through scripted host commands and checks the text the
 * game prints back. Each test joins the shared script fragments below into one script, runs it
 * once with Play, and reads the state printed by each show in script order through After, so
 * adding a show shifts every later index. Every fragment expects the host to be acting when it
 * starts and switches back to the host before it ends. The waits and frame counts in the fragments
 * are the timings the assertions depend on.
 */
using GMMapLoader;
using Xunit;
using static GameModeRounds.Tests.HostRun;

namespace GameModeRounds.Tests;

// One test per job of JOBS.md (1-5, 7, 15-18), played through the stand-in game's commands.
public class MatchJobTests
{
    /// <summary>
    /// Selects the mode before the second client joins; the join test covers the reverse order.
    /// </summary>
    internal const string Lobby = "mode rounds\nconnect Bob\n";
    /// <summary>
    /// The match starts only once every player is ready. The final switch back to the host is what
    /// later fragments and commands expect.
    /// </summary>
    internal const string ReadyAll = "click READY\nas Bob\nclick READY\nas Host\n";
    /// <summary>
    /// The 4.5 seconds outlast the countdown. The countdown test sees 3 after ten frames, FIGHT
    /// three seconds later and Playing one second after that, so scripts built on this fragment
    /// start mid-round.
    /// </summary>
    internal const string Playing = Lobby + ReadyAll + "wait 4.5\n";

    // The draft after a round: each drafter in turn picks its first card, then the next round starts.
    internal static string Draft(params string[] drafters) =>
        "wait 4\n" + string.Concat(System.Array.ConvertAll(drafters, name => $"as {name}\nframes 30\nhover 0\nshoot\n")) + "as Host\nwait 4.5\n";

    [Fact]
    public void LoadRegistersTheModeAndItsFortyUpgrades()
    {
        // The journal is opened before the dump so the dump includes its counter: none owned out
        // of forty registered upgrades.
        var output = Play(Playing + "journal\nshow\n");
        Assert.Contains("Plugin GameMode: Rounds is loaded!", output);
        // Any error logged while loading or starting the match fails the test, even if the mode
        // still works.
        Assert.DoesNotContain("[Error", output);
        Assert.Contains("0 / 40 UPGRADES", After(output, "show"));
    }

    [Fact]
    public void EveryClientJoinsTheLobbyWithItsSteamName()
    {
        // The first client connects before the mode is chosen and the third after it. The dump is
        // taken while acting as the third client, so both join orders and a client's own view are
        // covered.
        var show = After(Play("connect Bob\nmode rounds\nconnect Cid\nas Cid\nshow\n"), "show");
        Assert.Contains("phase: Lobby   acting as: Cid", show);
        Assert.Contains("upgrade context: LanvoRo.GameModeRounds/match", show);
        // Players are listed in join order with the host first, each starting not ready and with
        // no score.
        Assert.Matches(@"  Host: not ready, score 0\n  Bob: not ready, score 0\n  Cid: not ready, score 0\n", show);
    }

    [Fact]
    public void LobbyMenuShowsFishyRoundsAndTheHostsSettings()
    {
        // Every host setting is changed once: the weapon steps from Pistol to Shotgun, rounds step
        // from 5 to 6, winner upgrades turn on and READY flips the host's state. Then a Steam
        // lobby is created and its invite button is used.
        var output = Play(Lobby + "show\nclick Weapon >\nclick Rounds >\ntoggle Winner\nclick READY\nshow\nsteam lobby\nclick INVITE\n");
        var before = After(output, "show");
        foreach (var text in new[] { "FISHY ROUNDS", "Weapon", "Pistol", "Rounds", "5", "Winner Upgrades", "BACK", "READY" })
            Assert.Contains($"[MenuCanvas] {text}\n", before);
        // The invite button appears only once a Steam lobby exists, so the first dump must not
        // contain it.
        Assert.DoesNotContain("INVITE", before);
        var after = After(output, "show", 2);
        Assert.Contains("lobby: rounds played 0/6, weapon Shotgun, winner upgrades on", after);
        Assert.Contains("[MenuCanvas] Shotgun\n", after);
        Assert.Contains("[MenuCanvas] 6\n", after);
        // Once the host is ready, the button offers to undo it.
        Assert.Contains("[MenuCanvas] NOT READY\n", after);
        Assert.Contains("Host: ready", after);
        Assert.Contains("[Steam] Invite overlay opened for lobby 109775240917155841", After(output, "click INVITE"));
    }

    [Fact]
    public void MenuBoatShowsTheLobbyPlayersNameTags()
    {
        // The second client joins with the bean skin and the third with the default one, then the
        // third leaves. The name tags must follow both changes.
        var output = Play("mode rounds\nconnect Bob bean\nconnect Cid\nshow\nleave Cid\nshow\n");
        Assert.Contains("boat: SkinPreview Host (regular), Character Bob (bean), Character (1) Cid (regular)\n", After(output, "show"));
        // The preview of the client who left is removed from the boat, not left behind.
        Assert.Contains("boat: SkinPreview Host (regular), Character Bob (bean)\n", After(output, "show", 2));
    }

    [Fact]
    public void AllReadyLoadsTheArenaGivesTheWeaponAndCountsDown()
    {
        // Ten frames after everyone is ready the countdown shows 3. Each further second moves it
        // one step, until the fifth dump, four seconds in, shows the Playing phase.
        var output = Play(Lobby + "click Weapon >\n" + ReadyAll + "frames 10\nshow\nwait 1\nshow\nwait 1\nshow\nwait 1\nshow\nwait 1\nshow\n"
            + "kill Bob\n" + Draft("Bob") + "show\n");
        Assert.Contains("phase: Countdown", After(output, "show"));
        Assert.Contains("[FXCanvas] 3\n", After(output, "show"));
        Assert.Contains("[FXCanvas] 2\n", After(output, "show", 2));
        Assert.Contains("[FXCanvas] 1\n", After(output, "show", 3));
        Assert.Contains("[FXCanvas] FIGHT\n", After(output, "show", 4));
        Assert.Contains("phase: Playing", After(output, "show", 5));
        // The loop value is a dump index, not a round number. Dump 1 is the first countdown and
        // dump 6 follows the draft, so the spawn points and the chosen Shotgun are checked in both
        // rounds.
        foreach (var round in new[] { 1, 6 })
        {
            var show = After(output, "show", round);
            Assert.Matches(@"Host: at \(4994.0, 100.0, 4994.0\), .*holding Shotgun", show);
            Assert.Matches(@"Bob: at \(5006.0, 100.0, 4994.0\), .*holding Shotgun", show);
        }
    }

    [Fact]
    public void LastStandingScoresAndTheResultsCardShowsTheWinner()
    {
        // Two steps down give three rounds and the toggle turns winner upgrades on, so after each
        // round both players draft, the loser first. The second match starts from the defaults
        // again (five rounds, winner upgrades off), where only the loser drafts.
        var output = Play(Lobby + "click Rounds <\nclick Rounds <\ntoggle Winner\n" + ReadyAll + "wait 4.5\nkill Bob\nshow\n"
            + "wait 4\nas Bob\nframes 30\nhover 0\nshoot\nshow\nas Host\nframes 30\nhover 0\nshoot\nwait 4.5\n"
            + "kill Bob\n" + Draft("Bob", "Host") + "kill Bob\nframes 5\nshow\nclick RETURN TO MENU\nframes 5\nshow\n"
            + Again + "click Rounds <\nclick Rounds <\n" + ReadyAll + "wait 4.5\nkill Host\n" + Draft("Host") + "kill Host\n" + Draft("Host") + "kill Host\nframes 5\nshow\n");
        // Dump 1 follows the first kill directly, so the surviving host has already scored.
        Assert.Contains("Host: ready, score 1", After(output, "show"));
        // Dump 2 is taken after the loser has picked, so the turn has passed to the winner.
        Assert.Contains("draft: Host chooses", After(output, "show", 2));
        var results = After(output, "show", 3);
        Assert.Contains("phase: Results", results);
        // Three kills of the same player end the three-round match.
        Assert.Contains("MATCH COMPLETE — 3/3 ROUNDS", results);
        // The winner heads the results, followed by each player's win count.
        Assert.Matches(@"WINNER: Host\n +Host: 3 wins\n +Bob: 0 wins", results);
        var menu = After(output, "show", 4);
        Assert.Contains("phase: Inactive", menu);
        // Returning to the menu restores the default upgrade context and removes the results card.
        Assert.Contains("upgrade context: LanvoRo.UpgradeCore/default", menu);
        Assert.Contains("[MenuCanvas] MAIN MENU\n  [MenuCanvas] NEW GAME\n", menu);
        Assert.DoesNotContain("WINNER", menu);
        // Hosting again from the main menu starts from the default settings, not from the three
        // rounds chosen before.
        AssertFreshLobby(After(output, "show", 5));
        Assert.Matches(@"WINNER: Bob\n +Bob: 3 wins\n +Host: 0 wins", After(output, "show", 6));
    }

    // From the main menu: select the mode, host a new game and let Bob in.
    const string Again = "mode rounds\nclick NEW GAME\nclick CREATE SERVER\nconnect Bob\nshow\n";

    /// <summary>
    /// Used after leaving a lobby or a match and hosting again. It proves that no setting, ready
    /// flag or score carried over.
    /// </summary>
    static void AssertFreshLobby(string show)
    {
        Assert.Contains("phase: Lobby", show);
        Assert.Contains("lobby: rounds played 0/5", show);
        Assert.Matches(@"  Host: not ready, score 0\n  Bob: not ready, score 0\n", show);
        Assert.Contains("[MenuCanvas] FISHY ROUNDS", show);
    }

    [Fact]
    public void DrafterLeavingPassesTheTurnAndALoneOneEndsTheMatch()
    {
        // Three players get ready, then the third and the second are killed, leaving the host as
        // round winner. The dump is taken during the draft, and then the two drafters leave one
        // after the other.
        var output = Play(Lobby + "connect Cid\n" + ReadyAll + "as Cid\nclick READY\nas Host\nwait 4.5\nkill Cid\nkill Bob\nwait 4\nframes 30\nshow\n"
            + "leave Bob\nframes 5\nshow\nleave Cid\nframes 5\nshow\n");
        // The second client drafts first.
        Assert.Contains("draft: Bob chooses", After(output, "show"));
        var passed = After(output, "show", 2);
        Assert.Contains("draft: Cid chooses", passed);
        // A drafter who leaves is dropped from the player list as well as from the turn.
        Assert.DoesNotContain("Bob:", passed);
        var ended = After(output, "show", 3);
        // With only the host left, the match ends at once and the host is named winner.
        Assert.Contains("phase: Results", ended);
        Assert.Contains("WINNER: Host", ended);
    }

    [Fact]
    public void DeselectingTheModeRemovesLobbyHudAndMatchState()
    {
        // The mode is turned off mid-match, after a draft and a given upgrade, so there is round,
        // upgrade and weapon state to remove.
        var output = Play(Playing + "kill Bob\n" + Draft("Bob") + "give Host leech\nshow\nmode off\nframes 3\nshow\n");
        Assert.Contains("[FXCanvas] ROUND 2/5", After(output, "show"));
        Assert.Contains("upgrades [Leech x1], holding Pistol", After(output, "show"));
        var off = After(output, "show", 2);
        Assert.Contains("phase: Inactive", off);
        Assert.Contains("lobby: rounds played 0/5", off);
        Assert.Contains("upgrade context: LanvoRo.UpgradeCore/default", off);
        Assert.DoesNotContain("[FXCanvas]", off);
        Assert.DoesNotContain("FISHY ROUNDS", off);
        // Both players lose their upgrades and weapons, not only the host.
        Assert.Matches(@"Host: .*upgrades \[\], holding nothing", off);
        Assert.Matches(@"Bob: .*upgrades \[\], holding nothing", off);

        // Second case: leave a readied Steam lobby with BACK, host again, then turn the mode off
        // inside the fresh lobby.
        var back = Play(Lobby + "steam lobby\nclick READY\nclick BACK\nframes 5\nshow\n" + Again + "mode off\nframes 2\nshow\n");
        Assert.Contains("phase: Inactive", After(back, "show"));
        Assert.Contains("[MenuCanvas] NEW GAME\n", After(back, "show"));
        AssertFreshLobby(After(back, "show", 2));
        var panel = After(back, "show", 3);
        Assert.Contains("phase: Inactive", panel);
        Assert.Contains("[MenuCanvas] CREATE SERVER\n", panel);
        Assert.DoesNotContain("FISHY ROUNDS", panel);
        // The new lobby has no Steam lobby of its own, so it shows no invite button.
        Assert.DoesNotContain("INVITE", After(back, "show", 2));

        // Third case: quitting mid-round must also reset the phase, free the mouse and restore the
        // default context without logging errors.
        var quit = Play(Playing + "quit\nshow\n");
        Assert.Contains("phase: Inactive", After(quit, "show"));
        Assert.Contains("mouse: free, upgrade context: LanvoRo.UpgradeCore/default", After(quit, "show"));
        Assert.DoesNotContain("[Error", quit);
    }

    [Fact]
    public void OtherModsRegisterArenasAndRaritiesAndReadTheAcquisitionOrder()
    {
        // The bundle path does not exist, yet registration still lists the arena under the mode's
        // id.
        GameModeRoundsArenaApi.Register("t1.api-arena", "Api Arena", "missing.bundle", "ApiScene");
        Assert.Contains(GameModeRoundsArenaApi.Arenas, arena => arena.Id == "t1.api-arena" && arena.GameModeId == Plugin.ModeId);
        GameModeRoundsUpgradeApi.RegisterRarity("t1.api-upgrade", GameModeRoundsRarity.Epic);
        // Registering again with the same rarity is accepted. Only a different rarity is refused.
        GameModeRoundsUpgradeApi.RegisterRarity("t1.api-upgrade", GameModeRoundsRarity.Epic);
        Assert.Throws<System.InvalidOperationException>(() => GameModeRoundsUpgradeApi.RegisterRarity("t1.api-upgrade", GameModeRoundsRarity.Legendary));
        Assert.True(GameModeRoundsUpgradeApi.TryGetRarity("t1.api-upgrade", out var rarity));
        Assert.Equal(GameModeRoundsRarity.Epic, rarity);

        // The second Grow raises the existing stack instead of adding an entry, so each upgrade
        // stays where it was first gained.
        var show = After(Play(Playing + "give Host grow\ngive Host tank\ngive Host leech\ngive Host grow\nshow\n"), "show");
        Assert.Contains("upgrades [Grow x2, Tank x1, Leech x1]", show);
    }

    [Fact]
    public void SpanishLocaleTranslatesTheModesTexts()
    {
        // The script clicks LISTO where other tests click READY, so button labels must be
        // translated as well as displayed text.
        var output = Play("locale es\n" + Lobby + "show\nclick LISTO\nas Bob\nclick LISTO\nas Host\nframes 10\nshow\nwait 3.2\nshow\n");
        var lobby = After(output, "show");
        foreach (var text in new[] { "Arma", "Pistola", "Rondas", "Mejoras para el ganador", "VOLVER", "LISTO" })
            Assert.Contains($"[MenuCanvas] {text}\n", lobby);
        // The round banner shown at the start of the countdown is translated.
        Assert.Contains("[FXCanvas] RONDA 1/5", After(output, "show", 2));
        // Another 3.2 seconds bring the countdown to its final word, which is translated too.
        Assert.Contains("[FXCanvas] LUCHA\n", After(output, "show", 3));
    }
}
