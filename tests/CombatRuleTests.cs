using Xunit;

namespace GameModeRounds.Tests;

public class CombatRuleTests
{
    // Damage split and damage-over-time ticks.

    [Fact] // 50 over 3 s: one tick's share (5) lands at once, 45 over 12 ticks of 0.25 s front-loaded (4s, then 3s), nothing lost.
    public void Poison_DealsOneShareAtOnceAndTheRestExactlyOverItsDuration()
    {
        var output = Fight.Play("give Host poison\nhit Host Bob 50\nwait 1\nshow\nwait 2.2\nshow\n");
        Assert.Contains("Bob: health 100 -> 95", output);
        Assert.Contains("health 79/100", Fight.Line(output, "Bob"));
        Assert.Contains("statuses [Poison 2.0s]", Fight.Line(output, "Bob"));
        Assert.Contains(" #59C733", HostRun.After(output, "show")); // tick numbers in poison green
        Assert.Contains("health 50/100", Fight.Line(output, "Bob", 2));
        Assert.Contains("statuses []", Fight.Line(output, "Bob", 2));
    }

    [Fact] // Each stack lengthens poison by its duration: 50 over 6 s (24 ticks) gives 3 at once, and it still ticks after 3 s.
    public void Poison_StacksLengthenTheDuration()
    {
        var output = Fight.Play("give Host poison 2\nhit Host Bob 50\nwait 3.1\nshow\nwait 3.1\nshow\n");
        Assert.Contains("Bob: health 100 -> 97", output);
        Assert.Contains("statuses [Poison", Fight.Line(output, "Bob"));
        Assert.Contains("health 50/100", Fight.Line(output, "Bob", 2));
    }

    [Fact] // Poison (3 s) and parasite (5 s) share one split sized by the longer: 4 now, then 66 split by duration, 25 poison and 41 parasite.
    public void DamageOverTime_PoisonAndParasiteShareTheLongerSplit()
    {
        var output = Fight.Play("give Host poison\ngive Host parasite\nhit Host Bob 70\nshow\nwait 3.1\nshow\nwait 2.1\nshow\n");
        Assert.Contains("Bob: health 100 -> 96", output);
        Assert.Contains("statuses [Poison 3.0s, Parasite 5.0s]", Fight.Line(output, "Bob"));
        Assert.Contains("health 46/100", Fight.Line(output, "Bob", 2));
        Assert.Contains("statuses [Parasite", Fight.Line(output, "Bob", 2));
        Assert.Contains("health 30/100", Fight.Line(output, "Bob", 3));
        Assert.Contains("statuses []", Fight.Line(output, "Bob", 3));
    }

    [Fact] // The victim's Decay (4 s, 16 ticks) spreads what it takes: 40 lands as 3 at once and 37 over time.
    public void Decay_SpreadsDamageTakenOverItsDuration()
    {
        var output = Fight.Play("give Bob decay\nhit Host Bob 40\nwait 4.1\nshow\n");
        Assert.Contains("Bob: health 100 -> 97", output);
        Assert.Contains("health 60/150", Fight.Line(output, "Bob"));
        Assert.Contains("statuses []", Fight.Line(output, "Bob"));
    }

    // Max health with multipliers, Pristine and Brawler.

    [Fact] // Multipliers compound (0.5 then 2) and health above a lowered maximum is cut to it.
    public void MaxHealth_MultipliersCompoundAndClampHealth()
    {
        var output = Fight.Play("give Host glass-cannon\nshow\ngive Host tank\nshow\n");
        Assert.Contains("health 50/50", Fight.Line(output, "Host"));
        Assert.Contains("health 50/100", Fight.Line(output, "Host", 2));
    }

    [Fact] // The round reset fills the Pristine maximum (500); above 90% of it the player keeps it, at or below the normal maximum applies.
    public void Pristine_KeepsTheLargeMaximumOnlyAboveItsThreshold()
    {
        var output = Fight.Play("give Host pristine-perseverence\n" + Fight.NextRound +
            "show\nhit Host Host 40\nshow\nwait 0.1\nhit Host Host 20\nshow\n");
        Assert.Contains("health 500/500", Fight.Line(output, "Host"));
        Assert.Contains("health 460/500", Fight.Line(output, "Host", 2));
        Assert.Contains("health 100/100", Fight.Line(output, "Host", 3));
    }

    [Fact] // Dealing damage with Brawler triples the maximum for 3 s and adds the gain to health; then health is cut back.
    public void Brawler_AddsTheGainedMaximumThenExpires()
    {
        var output = Fight.Play("give Bob brawler\nhit Host Bob 40\nwait 0.1\nhit Bob Host 10\nshow\nwait 3.1\nshow\n");
        Assert.Contains("health 260/300", Fight.Line(output, "Bob"));
        Assert.Contains("health 100/100", Fight.Line(output, "Bob", 2));
    }

    // Movement: slows and speed bonuses.

    [Fact] // Two Cold Bullets stacks sum to a 140% slow, yet the player keeps 5% of the speed.
    public void Slows_StackButNeverStopAPlayer()
    {
        var output = Fight.Play("give Host cold-bullets 2\nhit Host Bob 10\nshow\n");
        Assert.Contains("speed 0.20", Fight.Line(output, "Bob"));
    }

    [Fact] // Chilling Presence slows enemies within 6 m of a living source only.
    public void ChillingPresence_SlowsOnlyNearALivingSource()
    {
        var output = Fight.Play("give Bob chilling-presence\nshow\nmove Bob 4998 100 4994\nshow\nkill Bob\nshow\n");
        Assert.Contains("speed 4.00", Fight.Line(output, "Host"));
        Assert.Contains("speed 3.40", Fight.Line(output, "Host", 2));
        Assert.Contains("speed 4.00", Fight.Line(output, "Host", 3));
    }

    [Fact] // Chase (+60%) counts only while walking toward an enemy; Taste of Blood (+50%) compounds with it.
    public void SpeedBonuses_ChaseTowardEnemiesAndTasteOfBloodCompound()
    {
        var output = Fight.Play("give Host chase\ngive Host taste-of-blood\naim Bob\nwalk 0 1\nshow\nhit Host Bob 20\nshow\nwalk 0 -1\nshow\n");
        Assert.Contains("speed 6.40", Fight.Line(output, "Host"));
        Assert.Contains("speed 9.60", Fight.Line(output, "Host", 2));
        Assert.Contains("speed 6.00", Fight.Line(output, "Host", 3));
    }

    // Projectile profile.

    [Fact] // Bullets fly at a tenth of the weapon's speed (40 m/s); Fast Forward doubles it, so 12 m take 0.15 s.
    public void ProjectileSpeed_FastForwardArrivesSooner()
    {
        var output = Fight.Play("aim Bob\nshoot\nwait 0.15\nshow\nwait 0.5\ngive Host fast-forward\nshoot\nwait 0.15\nshow\n");
        Assert.Contains("health 100/100", Fight.Line(output, "Bob"));
        Assert.Contains("health 50/100", Fight.Line(output, "Bob", 2));
    }

    [Fact] // Big Bullet x2 (9x size) sweeps wide enough to hit a player standing 0.65 m off the line of fire.
    public void ProjectileSize_BigBulletHitsWhatAPlainShotMisses()
    {
        var output = Fight.Play("aim Bob\nmove Bob 5006 100 4994.65\nshoot\nwait 0.5\nshow\ngive Host big-bullet 2\nshoot\nwait 0.5\nshow\n");
        Assert.Contains("health 100/100", Fight.Line(output, "Bob"));
        Assert.Contains("health 75/100", Fight.Line(output, "Bob", 2));
    }

    [Fact] // A remote player's homing shot (its profile goes through the server to the clients) curves into a target 1.5 m off the line.
    public void ProjectileHoming_RemotePlayersShotCurvesIntoTheTarget()
    {
        var output = Fight.Play("give Bob homing-bullets\nas Bob\naim Host\nmove Host 4994 100 4995.5\nshoot\nwait 0.5\nshow\n");
        Assert.Contains("health 75/100", Fight.Line(output, "Host"));
    }

    [Fact] // Aimed at Bob's mirror image under the floor: a plain shot stops at the floor, Bouncy reflects it into Bob,
           // Target Bounce turns the reflection toward Bob after he steps aside.
    public void ProjectileBounce_ReflectsOffTheFloorAndSeeksAfterwards()
    {
        var output = Fight.Play("move Bob 5006 98.2 4994\naim Bob\nmove Bob 5006 100 4994\nshoot\nwait 1\nshow\n" +
            "give Host bouncy\nshoot\nwait 1\nshow\nmove Bob 5006 100 4999\ngive Host target-bounce\nshoot\nwait 1\nshow\n");
        Assert.Contains("health 100/100", Fight.Line(output, "Bob"));
        Assert.Contains("health 75/100", Fight.Line(output, "Bob", 2));
        Assert.Contains("health 50/100", Fight.Line(output, "Bob", 3));
    }

    [Fact] // Grow adds 50% damage per second of flight: 25 after 0.3 s at 40 m/s lands as 29.
    public void ProjectileGrowth_DamageGrowsInFlight()
    {
        var output = Fight.Play("give Host grow\naim Bob\nshoot\nwait 0.6\nshow\n");
        Assert.Contains("health 71/100", Fight.Line(output, "Bob"));
    }

    // Spectator cycling.

    [Fact] // Clicks skip dead players, wrap around, and are ignored while paused.
    public void Spectator_CyclingSkipsTheDeadWrapsAndIgnoresPause()
    {
        var output = HostRun.Play("mode rounds\nconnect Bob\nconnect Cat\nconnect Dan\nclick READY\nas Bob\nclick READY\nas Cat\nclick READY\n" +
            "as Dan\nclick READY\nwait 4.2\nkill Dan\nkill Cat\nas Cat\nmouse\nshow\nmouse\nshow\npause on\nmouse\nshow\n");
        Assert.Contains("view of Cat: looks at Bob", HostRun.After(output, "show"));
        Assert.Contains("view of Cat: looks at Host", HostRun.After(output, "show", 2));
        Assert.Contains("view of Cat: looks at Host", HostRun.After(output, "show", 3));
    }

    // Journal paging and stack counts.

    [Fact] // Scrolling back from the first page wraps to the last; each player's journal holds only its own upgrades.
    public void Journal_WrapsBackwardAndShowsOnlyTheLocalPlayersUpgrades()
    {
        var output = Fight.Play("give Host leech 3\ngive Host tank\ngive Host huge\ngive Host grow\ngive Host burst\ngive Host chase\n" +
            "give Bob tank\njournal\nscroll -1\nwait 1\nshow\njournal\nas Bob\njournal\nwait 1\nshow\n");
        var host = HostRun.After(output, "show");
        Assert.Contains("PAGE 2 / 2   8 UPGRADES", host);
        Assert.Contains("BURST  X1", host);
        var bob = HostRun.After(output, "show", 2);
        Assert.Contains("1 / 40 UPGRADES", bob);
        Assert.Contains("PAGE 1 / 1   1 UPGRADES", bob);
        Assert.Contains("TANK  X1", bob);
        Assert.DoesNotContain("LEECH", bob);
    }

    // Round-rule patches.

    [Fact] // In play the held weapon stays: no slot switching, dropping or picking up; and no regeneration.
    public void Playing_NoSlotSwitchingDropPickupOrRegeneration()
    {
        var output = Fight.Play("slot 0\nslot 1\ndrop\nspawn Shotgun\npickup\nhit Bob Host 30\nwait 7\nshow\n");
        Assert.Contains("Host holds Pistol", HostRun.After(output, "slot 0"));
        Assert.Contains("Host holds Pistol", HostRun.After(output, "slot 1"));
        Assert.Contains("Host holds Pistol", HostRun.After(output, "drop"));
        Assert.Contains("Host holds Pistol", HostRun.After(output, "pickup"));
        Assert.Contains("health 70/100", Fight.Line(output, "Host"));
    }

    [Fact] // Four presses on a fallen player's body would revive it natively; here the presses fire the weapon instead.
    public void DeadPlayers_CannotBeRevived()
    {
        var output = HostRun.Play(Fight.ThreePlaying + "as Host\nkill Cat\nmove Host 4994 100 5004.5\nmove Cat 4994 99 5006\naim Cat\n" +
            "shoot\nwait 0.3\nshoot\nwait 0.3\nshoot\nwait 0.3\nshoot\nwait 0.3\nshow\n");
        Assert.Contains("(dead)", Fight.Line(output, "Cat"));
    }

    [Fact] // Jumping works in play, but not in the countdown or while another player drafts; no hit lands in either.
    public void ModalPhases_BlockInputAndDamage()
    {
        var output = Fight.Play("jump\nwait 1\nkill Bob\nframes 10\njump\nhit Bob Host 30\nwait 4\njump\nhit Bob Host 30\n");
        Assert.DoesNotContain("height 100.00", HostRun.After(output, "jump"));
        Assert.Contains("height 100.00", HostRun.After(output, "jump", 2));
        Assert.Contains("height 100.00", HostRun.After(output, "jump", 3));
        Assert.Contains("Host: health 100 -> 100", HostRun.After(output, "hit Bob Host 30"));
        Assert.Contains("Host: health 100 -> 100", HostRun.After(output, "hit Bob Host 30", 2));
    }
}
