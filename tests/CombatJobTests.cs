using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace GameModeRounds.Tests;

// Host commands that bring a match to a point where the combat jobs can be played.
internal static class Fight
{
    // Host and Bob ready up; after the countdown the first round is being played.
    internal const string Playing = "mode rounds\nconnect Bob\nclick READY\nas Bob\nclick READY\nas Host\nwait 4.2\n";

    // Bob falls and drafts card 0; the second round (vitals reset with the upgrades held) is played.
    internal const string NextRound = "kill Bob\nwait 4\nas Bob\nframes 30\nhover 0\nshoot\nframes 5\nas Host\nwait 4\n";

    // Host, Bob and Cat ready up (Cat last, still acted as); the first round is being played.
    internal const string ThreePlaying = "mode rounds\nconnect Bob\nconnect Cat\nclick READY\nas Bob\nclick READY\nas Cat\nclick READY\nwait 4.2\n";

    internal static string Play(string commands) => HostRun.Play(Playing + commands);

    // That player's line in the show that follows the occurrence'th "show".
    internal static string Line(string output, string name, int show = 1) =>
        HostRun.After(output, "show", show).Split('\n').Single(line => line.StartsWith($"  {name}: at "));
}

public class CombatJobTests
{
    [Fact] // No damage and no input in the countdown, no tutorials or island warning; a dead player gets a trimmed death screen and no respawn.
    public void RoundRules_HoldThroughCountdownAndDeath()
    {
        var output = HostRun.Play("mode rounds\nconnect Bob\nclick READY\nas Bob\nclick READY\nas Host\nframes 10\n" +
            "hit Bob Host 30\nshoot\nshow\nwait 4.2\nkill Bob\nas Bob\nmouse\nframes 5\nshow\n");
        Assert.Contains("Host: health 100 -> 100", HostRun.After(output, "hit Bob Host 30"));
        Assert.Contains("ammo 12 -> 12", HostRun.After(output, "shoot"));
        Assert.DoesNotContain("WASD", HostRun.After(output, "show"));
        Assert.DoesNotContain("Turn back", HostRun.After(output, "show"));
        var dead = HostRun.After(output, "show", 2);
        Assert.Contains("YOU DIED", dead);
        Assert.DoesNotContain("Click to respawn", dead);
        Assert.DoesNotContain("revive", dead);
        Assert.Contains("(dead)", Fight.Line(output, "Bob", 2));
    }

    [Fact] // DRAFT countdown, five cards, shared hover seen by the watcher, drafter locked in place, a shot picks a card.
    public void UpgradeDraft_DrafterPicksACardByShootingIt()
    {
        var output = Fight.Play("kill Bob\nwait 3.1\nshow\nwait 1\nas Bob\nframes 30\nwalk 1 0\njump\nwait 0.5\nhover 1\nas Host\nwait 1\nshow\n" +
            "as Bob\nhover 3\nshoot\nframes 5\nshow\n");
        Assert.Contains("DRAFT", HostRun.After(output, "show"));
        Assert.Contains("Bob is at height 100.00", HostRun.After(output, "jump"));
        var watched = HostRun.After(output, "show", 2);
        var choices = Regex.Match(watched, @"draft: Bob chooses from \[(.*)\], pointing at (.*)\n");
        var names = choices.Groups[1].Value.Split(", ");
        Assert.Equal(5, names.Length);
        Assert.Equal(names[1], choices.Groups[2].Value);
        Assert.Contains("view of Host: looks at the draft cards", watched);
        Assert.Contains("Bob: at (5006.0, 100.0, 4994.0)", watched);
        Assert.Contains($"upgrades [{names[3]} x1]", Fight.Line(output, "Bob", 3));
    }

    [Fact] // Leech raises max health by 30% and heals the attacker by 75% of the damage dealt.
    public void HealthUpgrades_LeechRaisesMaxHealthAndStealsLife()
    {
        var output = Fight.Play("give Host leech\nhit Bob Host 40\nhit Host Bob 40\nshow\n");
        Assert.Contains("health 90/130", Fight.Line(output, "Host"));
        Assert.Contains("health 60/100", Fight.Line(output, "Bob"));
        Assert.Contains("health bar: 69%\n", HostRun.After(output, "show"));
    }

    [Fact] // A Cold Bullets hit slows the victim's sprint and walk by 70% for 3 s.
    public void MovementUpgrades_ColdBulletsSlowTheVictimForAWhile()
    {
        var output = Fight.Play("give Bob cold-bullets\nsprint on\nhit Bob Host 10\nshow\nsprint off\nshow\nwait 3.1\nshow\n");
        Assert.Contains("speed 1.95", Fight.Line(output, "Host"));
        Assert.Contains("speed 1.20", Fight.Line(output, "Host", 2));
        Assert.Contains("speed 4.00", Fight.Line(output, "Host", 3));
    }

    [Fact] // Burst fires two more bullets after the first from a single trigger pull and magazine round.
    public void ProjectileUpgrades_BurstHitsThreeTimesPerShot()
    {
        var output = Fight.Play("give Host burst\naim Bob\nshoot\nwait 0.6\nshow\n");
        Assert.Contains("ammo 12 -> 11", HostRun.After(output, "shoot"));
        Assert.Contains("health 25/100", Fight.Line(output, "Bob"));
    }

    [Fact] // Round and score banner, the enemy's health bar, its size following max health (250) and its aura.
    public void Hud_ShowsBannerEnemyBarSizeAndAura()
    {
        var output = HostRun.Play("mode rounds\nconnect Bob\nclick READY\nas Bob\nclick READY\nas Host\nframes 10\n" +
            "give Bob tank\ngive Bob chilling-presence\nwait 4.2\nhit Host Bob 50\nwait 1\nshow\nkill Bob\nframes 5\nshow\n");
        Assert.Contains("[FXCanvas] ROUND 1/5  •  Host: 0   |   Bob: 0", HostRun.After(output, "show"));
        Assert.Contains("health 50/250, speed 4.00, size 1.15, bar 20%, auras [chilling-presence 6.0m]", Fight.Line(output, "Bob"));
        Assert.Contains("[FXCanvas] ROUND 2/5  •  Host: 1   |   Bob: 0", HostRun.After(output, "show", 2));
    }

    [Fact] // A dead player's camera follows a living player and a left click moves it to the next one.
    public void Spectating_DeadPlayerCyclesLivingPlayersWithClicks()
    {
        var output = HostRun.Play(Fight.ThreePlaying + "kill Cat\nshow\nmouse\nshow\nmouse\nshow\n");
        Assert.Contains("view of Cat: looks at Host", HostRun.After(output, "show"));
        Assert.Contains("view of Cat: looks at Bob", HostRun.After(output, "show", 2));
        Assert.Contains("view of Cat: looks at Host", HostRun.After(output, "show", 3));
    }

    [Fact] // The journal lists the match's upgrades as cards with stack counts, five per page.
    public void Journal_ListsUpgradesWithStacksOverPages()
    {
        var output = Fight.Play("give Host leech 2\ngive Host tank\ngive Host huge\ngive Host grow\ngive Host burst\ngive Host chase\n" +
            "journal\nwait 1\nshow\nscroll 1\nwait 1\nshow\n");
        var first = HostRun.After(output, "show");
        Assert.Contains("Hmm... What have I chosen?", first);
        Assert.Contains("6 / 40 UPGRADES", first);
        Assert.Contains("PAGE 1 / 2   7 UPGRADES", first);
        Assert.Contains("LEECH  X2", first);
        Assert.DoesNotContain("BURST", first);
        var second = HostRun.After(output, "show", 2);
        Assert.Contains("PAGE 2 / 2   7 UPGRADES", second);
        Assert.Contains("BURST  X1", second);
        Assert.DoesNotContain("LEECH", second);
    }
}
