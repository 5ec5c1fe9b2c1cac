/*
 * Runs scripted sessions through Play, one command per line (connect, as, click, toggle, show,
 * frames, wait, kill, leave), and asserts on the text After picks out for a given show, so each
 * check reads the state at one point of the script. Together the tests pin the lobby settings and
 * who may change them, when ready players start a countdown, which connections are listed, how
 * leavers and a full inventory are handled, how arenas are checked and that Spanish replaces
 * English.
 */
using System;
using GMMapLoader;
using Xunit;
using static GameModeRounds.Tests.HostRun;
using static GameModeRounds.Tests.MatchJobTests;

namespace GameModeRounds.Tests;

// The lobby, disconnect, arena and language rules the match jobs rest on.
public class LobbyRuleTests
{
    [Fact]
    public void Settings_RoundsWrapBetween3And15AndTheSevenWeaponsWrap()
    {
        var output = Play(Lobby + "click Rounds <\nclick Rounds <\nshow\nclick Rounds <\nshow\nclick Rounds >\nclick Weapon <\nshow\nclick Weapon >\nshow\n");
        Assert.Contains("rounds played 0/3,", After(output, "show"));
        Assert.Contains("rounds played 0/15,", After(output, "show", 2));
        Assert.Contains("rounds played 0/3, weapon Knuckles", After(output, "show", 3));
        Assert.Contains("weapon Pistol", After(output, "show", 4));
    }

    [Fact]
    public void Settings_OnlyTheHostChangesThemAndAnyChangeClearsReadyStates()
    {
        var output = Play(Lobby + "connect Cid\nas Bob\nclick Rounds >\nclick Weapon >\ntoggle Winner\nshow\n"
            + "click READY\nas Host\nclick READY\nshow\ntoggle Winner\nshow\n");
        Assert.Contains("lobby: rounds played 0/5, weapon Pistol, winner upgrades off", After(output, "show"));
        Assert.Matches(@"Host: ready.*\n  Bob: ready", After(output, "show", 2));
        var changed = After(output, "show", 3);
        Assert.Contains("winner upgrades on", changed);
        Assert.Matches(@"Host: not ready.*\n  Bob: not ready", changed);
    }

    [Fact]
    public void Ready_StartsOnlyWhenAtLeastTwoPlayersAreAllReady()
    {
        var output = Play("mode rounds\nclick READY\nframes 10\nshow\nconnect Bob\nconnect Cid\nas Bob\nclick READY\nframes 10\nshow\n"
            + "click NOT READY\nas Cid\nclick READY\nframes 10\nshow\nas Bob\nclick READY\nframes 10\nshow\n");
        Assert.Contains("phase: Lobby", After(output, "show"));
        Assert.Contains("phase: Lobby", After(output, "show", 2));
        var unready = After(output, "show", 3);
        Assert.Contains("phase: Lobby", unready);
        Assert.Contains("Bob: not ready", unready);
        Assert.Contains("phase: Countdown", After(output, "show", 4));
    }

    [Fact]
    public void Lobby_LeavesOutAConnectionTheCoreHasNotValidated()
    {
        var output = Play(Lobby + "connect Eve pending\nshow\n" + ReadyAll + "frames 10\nshow\n");
        Assert.DoesNotMatch(@"Eve|Player 2", After(output, "show"));
        Assert.Contains("phase: Countdown", After(output, "show", 2));
    }

    [Fact]
    public void RoundWeapon_IsNotForcedIntoAFullInventory()
    {
        var output = Play("connect Bob\nclick NEW GAME\nclick CREATE SERVER\nspawn Shotgun\npickup\nspawn SMG\npickup\nspawn Sniper\npickup\n"
            + "mode rounds\n" + ReadyAll + "wait 5\nkill Bob\nwait 4\nas Bob\nhover 0\nshoot\nframes 5\nshow\n");
        Assert.Contains("Could not give Pistol to Host: inventory is full.", output);
        Assert.Contains("Equipped Pistol for Bob", After(output, "frames 5"));
    }

    [Fact]
    public void Disconnect_LeaverDropsFromTheLobby()
    {
        var output = Play(Lobby + "connect Cid\n" + ReadyAll + "show\nleave Cid\nframes 10\nshow\n");
        Assert.Contains("  Cid: not ready", After(output, "show"));
        var left = After(output, "show", 2);
        Assert.DoesNotContain("Cid", left);
        Assert.Matches(@"  Host: ready.*\n  Bob: ready", left);
    }

    [Fact]
    public void Disconnect_LeaverInPlayLosesTheRound()
    {
        var show = After(Play(Lobby + "connect Cid\n" + ReadyAll + "as Cid\nclick READY\nas Host\nwait 4.5\nkill Cid\nleave Bob\nframes 5\nshow\n"), "show");
        Assert.Contains("phase: Countdown", show);
        Assert.Contains("Host: ready, score 1", show);
        Assert.DoesNotContain("Bob", show);
    }

    [Fact]
    public void Arena_RegisteredForAnotherModeIsRefused()
    {
        Assert.Throws<ArgumentException>(() => GameModeRoundsArenaApi.Register(
            new GMMapDefinition("t1.foreign-arena", "Other.Mode", "Foreign", "foreign.bundle", "Foreign", 1)));
        Assert.Throws<ArgumentException>(() => GameModeRoundsArenaApi.Register(
            new GMMapDefinition("t1.cased-arena", Plugin.ModeId.ToLowerInvariant(), "Cased", "cased.bundle", "Cased", 1)));
        Assert.DoesNotContain(GMMapApi.Catalog.ForMode("Other.Mode"), arena => arena.Id == "t1.foreign-arena");
        Assert.DoesNotContain(GMMapApi.Catalog.ForMode(Plugin.ModeId.ToLowerInvariant()), arena => arena.Id == "t1.cased-arena");
    }

    [Fact]
    public void Arena_MissingArenaKeepsTheLobbyAndClearsReadyStates()
    {
        var output = Play(Lobby + "arenas missing\n" + ReadyAll + "frames 10\nshow\n");
        Assert.Contains("Could not start GameMode: Rounds", output);
        Assert.Matches(@"phase: Lobby(.*\n)*  Host: not ready.*\n  Bob: not ready", After(output, "show"));
    }

    [Fact]
    public void Spanish_DraftCardsAndResultsAreTranslated()
    {
        var output = Play("locale es\n" + Lobby + "click Rondas <\nclick Rondas <\nclick LISTO\nas Bob\nclick LISTO\nas Host\nwait 4.5\nkill Bob\n"
            + "wait 4\nas Bob\nframes 30\nshow\nhover 0\nshoot\nas Host\nwait 4.5\nleave Bob\nframes 5\nshow\n");
        var draft = After(output, "show");
        Assert.Contains("[GameModeRoundsPhysicalDraft]", draft);
        Assert.DoesNotMatch(@"(Damage|Health|Speed|Reload|Ammo|Bullets|Steal|Hold fire)", draft[draft.IndexOf("texts:")..draft.IndexOf("players (")]);
        var results = After(output, "show", 2);
        Assert.Contains("PARTIDA TERMINADA — 1/3 RONDAS", results);
        Assert.Contains("GANADOR: Host", results);
        Assert.Contains("Host: 1 victorias", results);
        Assert.Contains("VOLVER AL MENÚ", results);
    }
}
