// Rule tests: the plug-in's pure rules called in-process (draft weights, rarities, arena rotation, wire formats, clamps, order, labels, paging, Spanish, stacking).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using FishNet.Serializing;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UpgradeCore;
using Xunit;

namespace GameModeRounds.Tests;

public class RuleTests
{
    /// <summary>
    /// Reaches private and internal members, static or instance, so the tests can call the
    /// plug-in's rule methods and fields directly.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    // Draft weights per rarity, Common to Legendary: with every rarity offered they read as percentages.
    static readonly float[] Weights = [50f, 25f, 15f, 7f, 3f];

    /// <summary>
    /// Invokes a static method by name with no target. A missing method fails as a null reference
    /// at the ! rather than with a clear message.
    /// </summary>
    static object Call(Type type, string method, params object[] args) => type.GetMethod(method, Any)!.Invoke(null, args);
    static FieldInfo Field(Type type, string name) => type.GetField(name, Any)!;

    /// <summary>
    /// Writes the value with FishNet's generic writer and reads it back from the same bytes. The
    /// position check fails a reader that skips or over-reads bytes, even when the fields compare
    /// equal.
    /// </summary>
    static T RoundTrip<T>(T message)
    {
        var writer = WriterPool.Retrieve();
        GenericWriter<T>.Write(writer, message);
        var reader = ReaderPool.Retrieve(writer.GetArraySegment(), null);
        var result = GenericReader<T>.Read(reader);
        Assert.Equal(writer.Length, reader.Position);
        return result;
    }

    [Fact]
    public void DraftRarityFollowsTheWeightTableOverTheOfferedRarities()
    {
        // Each mask from 1 to 31 is a non-empty subset of the five rarities, with bit i standing
        // for rarity i, so offered is in ascending rarity order.
        for (var mask = 1; mask < 32; mask++)
        {
            var offered = Enumerable.Range(0, 5).Where(i => (mask >> i & 1) != 0).Select(i => (GameModeRoundsRarity)i).ToArray();
            // Only the offered rarities share the weight. For example, Common plus Legendary
            // totals 53, so Common should take about 943 of the 1000 rolls and Legendary about 57.
            var total = offered.Sum(rarity => Weights[(int)rarity]);
            var counts = new int[5];
            var first = new int[5];
            var previous = offered[0];
            for (var k = 0; k < 1000; k++)
            {
                // Rolls step evenly from 0 to 0.999, so each count measures the share of the unit
                // interval that a rarity covers.
                var picked = GameModeRoundsUpgradeApi.PickDraftRarity(k / 1000f, offered);
                Assert.Contains(picked, offered);
                // A pick must not drop as the roll rises: each rarity owns one unbroken interval,
                // laid out in ascending rarity order.
                Assert.True(picked >= previous, $"[{string.Join(",", offered)}] roll {k / 1000f} gave {picked} after {previous}");
                if (counts[(int)picked]++ == 0) first[(int)picked] = k;
                previous = picked;
            }
            foreach (var rarity in offered)
            {
                var expected = 1000f * Weights[(int)rarity] / total;
                // Allowing one either side absorbs rounding at the interval edges.
                Assert.InRange(counts[(int)rarity], expected - 1f, expected + 1f);
            }
            // With all five offered, the edges fall at the running totals 50, 75, 90 and 97
            // percent. So the first roll to give each rarity is 0, 500, 750, 900 and 970.
            if (mask == 31) Assert.Equal([0, 500, 750, 900, 970], first);
            // Rolls outside [0, 1) are clamped: below 0 gives the lowest offered rarity, and 1 or
            // above gives the highest.
            Assert.Equal(offered[0], GameModeRoundsUpgradeApi.PickDraftRarity(-1f, offered));
            Assert.Equal(offered[^1], GameModeRoundsUpgradeApi.PickDraftRarity(1f, offered));
            Assert.Equal(offered[^1], GameModeRoundsUpgradeApi.PickDraftRarity(7f, offered));
        }
        // An empty offer returns Common instead of failing.
        Assert.Equal(GameModeRoundsRarity.Common, GameModeRoundsUpgradeApi.PickDraftRarity(0.5f, []));
    }

    [Fact]
    public void RarityRegistrationKeepsTheFirstRarityAndRefusesConflicts()
    {
        // The two ids differ only in case, to show that keys match case-sensitively.
        const string id = "RuleTests/rarity", upper = "RULETESTS/RARITY";
        // The static registry is read here so the finally block can remove what this test adds;
        // registrations otherwise persist for the rest of the process.
        var rarities = (Dictionary<string, GameModeRoundsRarity>)Field(typeof(GameModeRoundsUpgradeApi), "Rarities").GetValue(null);
        try
        {
            // The id must be absent at the start, so an entry left over from earlier would fail
            // here.
            Assert.False(GameModeRoundsUpgradeApi.TryGetRarity(id, out _));
            GameModeRoundsUpgradeApi.RegisterRarity(id, GameModeRoundsRarity.Epic);
            GameModeRoundsUpgradeApi.RegisterRarity(id, GameModeRoundsRarity.Epic);
            // A conflicting rarity throws and leaves the first rarity registered.
            Assert.Throws<InvalidOperationException>(() => GameModeRoundsUpgradeApi.RegisterRarity(id, GameModeRoundsRarity.Rare));
            Assert.True(GameModeRoundsUpgradeApi.TryGetRarity(id, out var kept));
            Assert.Equal(GameModeRoundsRarity.Epic, kept);
            // The upper-case id is a separate entry and may take a different rarity.
            GameModeRoundsUpgradeApi.RegisterRarity(upper, GameModeRoundsRarity.Rare);
            Assert.True(GameModeRoundsUpgradeApi.TryGetRarity(upper, out var other));
            Assert.Equal(GameModeRoundsRarity.Rare, other);
            // A value outside the five defined rarities throws the range exception and stores
            // nothing, as the TryGetRarity below confirms.
            Assert.Throws<ArgumentOutOfRangeException>(() => GameModeRoundsUpgradeApi.RegisterRarity(id + "/x", (GameModeRoundsRarity)5));
            // Assert.Throws matches the exact type, so a blank id must throw ArgumentException
            // itself, not a subclass of it.
            Assert.Throws<ArgumentException>(() => GameModeRoundsUpgradeApi.RegisterRarity(" ", GameModeRoundsRarity.Common));
            Assert.False(GameModeRoundsUpgradeApi.TryGetRarity(id + "/x", out _));
        }
        finally
        {
            rarities.Remove(id);
            rarities.Remove(upper);
        }
    }

    [Fact]
    public void ArenaRotationSkipsTheCurrentArenaAndReachesEveryOther()
    {
        // A current of -1 stands for no arena loaded yet.
        for (var count = 1; count <= 4; count++)
            for (var current = -1; current < count; current++)
            {
                // TryLoadNext rolls over count values for a first pick and count-1 values otherwise.
                var rolls = current < 0 ? count : Math.Max(1, count - 1);
                // Every roll value is passed to NextIndex and the results are sorted; matching the
                // expected list proves that each roll maps to a different arena. For 3 arenas with
                // arena 1 current, rolls 0 and 1 must give 0 and 2.
                var next = Enumerable.Range(0, rolls)
                    .Select(roll => (int)Call(typeof(RoundArenas), "NextIndex", count, current, roll)).OrderBy(i => i);
                // A single arena is chosen again even when it is current, since there is nothing
                // else to rotate to.
                var expected = count == 1 ? [0] : Enumerable.Range(0, count).Where(i => i != current);
                Assert.Equal(expected, next);
            }
    }

    [Fact]
    public void ArenaLoadIsRefusedWithoutAnInstalledArena()
    {
        var called = false;
        // The refusal must come before the load callback runs, and the error text must state the
        // cause.
        Assert.False(RoundArenas.TryLoadNext((_, _) => called = true, out var error));
        Assert.Contains("No compatible", error);
        Assert.False(called);
    }

    static LobbyAppearance Look(int seed)
    {
        // Every field gets its own value derived from seed, with a fractional z, so a swapped or
        // dropped field breaks equality.
        Vector3 V(int i) => new(seed + i, seed - i, seed * i + 0.5f);
        return new(V(1), V(2), V(3), V(4), V(5), V(6), V(7), V(8), V(9), V(10),
            (byte)(seed + 1), (byte)(seed + 2), (byte)(seed + 3), seed % 2 == 0);
    }

    [Fact]
    public void LobbySnapshotSurvivesTheWireWithinItsLimits()
    {
        LobbyNetwork.Initialize();
        // Six choices and five players with three auras each exceed what the snapshot carries. The
        // non-ASCII names check that strings are encoded correctly.
        var choices = Enumerable.Range(1, 6).Select(i => new UpgradeChoice("id" + i, "Mejora ñ" + i)).ToArray();
        var players = Enumerable.Range(1, 5).Select(i => new LobbyPlayer(i * 10, "Jugador " + i, i % 2 == 0, Look(i), i + 100,
            [new AuraState("aura" + i, i + 0.5f), new AuraState("negative", -3f), new AuraState("third", 9f)])).ToArray();
        var sent = new LobbySnapshot(RoundPhase.UpgradeDraft, 123456789u, RoundCountdownTarget.UpgradeDraft, 13, 7, 6, true,
            30, 4, true, new Vector3(1.5f, -2f, 3.25f), Quaternion.Euler(10f, 200f, -30f), choices, players);
        var got = RoundTrip(sent);
        // Blanks the rotation and the arrays so record equality compares only the scalar fields;
        // the arrays would otherwise compare by reference.
        LobbySnapshot Scalars(LobbySnapshot s) => s with { DraftRotation = default, UpgradeChoices = null, Players = null };
        Assert.Equal(Scalars(sent), Scalars(got));
        // Rotations are compared by the absolute dot product, since q and -q are the same rotation
        // and the encoding may lose a little precision.
        Assert.True(Math.Abs(Quaternion.Dot(sent.DraftRotation, got.DraftRotation)) > 0.999f);
        // Only the first five choices and the first four players arrive.
        Assert.Equal(choices.Take(5), got.UpgradeChoices);
        Assert.Equal(players.Take(4).Select(p => p with { Auras = null }), got.Players.Select(p => p with { Auras = null }));
        // Each player keeps only its first two auras, and the negative time of -3 arrives as 0.
        for (var i = 0; i < 4; i++)
            Assert.Equal([new AuraState("aura" + (i + 1), i + 1.5f), new AuraState("negative", 0f)], got.Players[i].Auras);
    }

    [Fact]
    public void ShotProfileSurvivesTheWire()
    {
        RoundProjectileEffects.Initialize();
        // The values sit at awkward extremes, such as a negative id, an unsigned value above the
        // int range and a negative field, to catch sign or width errors on the wire.
        var shot = new RoundShotBroadcast(-42, 4000000000u, 65000, new RoundProjectileProfile(
            RoundProjectileFlags.Homing | RoundProjectileFlags.TargetAfterBounce,
            2.5f, 40f, -0.25f, 90f, 1.75f, 3.5f, 6, 0.5f, 0.8f, 2, 0x69CD4BFFu));
        Assert.Equal(shot, RoundTrip(shot));
    }

    [Fact]
    public void ShotProfileClampsEveryFieldIntoItsRange()
    {
        // Unknown flag bits are dropped and each value is raised to its minimum; for example, -5
        // becomes 1 and 0 becomes 0.01 where those are the floors.
        var low = new RoundProjectileProfile((RoundProjectileFlags)0xF8, -5f, -1f, -2f, -1f, 0f, -1f, -3, 0f, -1f, -4, 0u);
        Assert.Equal(new RoundProjectileProfile(RoundProjectileFlags.None, 1f, 0f, -1f, 0f, .01f, 0f, 0, .01f, 0f, 0, 0u), low.Clamped());
        // At the top, 0xFF keeps only the three defined flags, and values are cut to their
        // per-field maxima, such as 999 to 100, 250 or 360.
        var high = new RoundProjectileProfile((RoundProjectileFlags)0xFF, 999f, 999f, 2f, 999f, 999f, 999f, 999, 5f, 999f, 999, 0x12345600u);
        Assert.Equal(new RoundProjectileProfile(RoundProjectileFlags.Homing | RoundProjectileFlags.Big | RoundProjectileFlags.TargetAfterBounce,
            100f, 250f, 1f, 360f, 100f, 100f, 100, 1f, 100f, 100, 0x123456FFu), high.Clamped());
        var inside = new RoundProjectileProfile(RoundProjectileFlags.Big, 2f, 30f, 0.5f, 45f, 1.5f, 2f, 3, 0.5f, 0.4f, 2, 0x11223344u);
        // Values already in range are kept. In every case here, the lowest byte of EffectColor is
        // set to 0xFF, so 0x11223344 becomes 0x112233FF.
        Assert.Equal(inside with { EffectColor = 0x112233FFu }, inside.Clamped());
    }

    [Theory]
    [InlineData(0, 1f, 0f, 0, 0u, false)]
    [InlineData(2, 1f, 0f, 0, 0u, true)]
    [InlineData(0, 1.2f, 0f, 0, 0u, true)]
    [InlineData(0, 1f, 0.1f, 0, 0u, true)]
    [InlineData(0, 1f, 0f, 1, 0u, true)]
    [InlineData(0, 1f, 0f, 0, 0xFFu, true)]
    public void ShotIsSentOnlyWithAnEffect(int flags, float force, float growth, int bounces, uint color, bool expected)
    {
        // Size and homing values without their flags are no effect.
        var profile = new RoundProjectileProfile((RoundProjectileFlags)flags, 3f, 60f, -0.25f, 90f, force, growth, bounces, 0.5f, 0.8f, 2, color);
        // Any flag, a force other than 1, non-zero growth, a bounce or a non-zero colour counts as
        // an effect. The first row is the neutral profile, which has none.
        Assert.Equal(expected, profile.HasEffects);
    }

    static UpgradeTarget Target(ulong player, UpgradeScope scope, string subject)
    {
        // Builds a target without running a constructor, then writes PlayerId, Scope and SubjectId
        // straight into their properties' backing fields. A renamed property makes GetField return
        // null and the test fail.
        var target = (UpgradeTarget)RuntimeHelpers.GetUninitializedObject(typeof(UpgradeTarget));
        foreach (var (name, value) in new (string, object)[] { ("PlayerId", player), ("Scope", scope), ("SubjectId", subject) })
            typeof(UpgradeTarget).GetField($"<{name}>k__BackingField", Any)!.SetValue(target, value);
        return target;
    }

    [Fact]
    public void AcquisitionOrderListsStacksAsGainedPerPlayerAndWeapon()
    {
        // Only changes in this context count; another context is fed below to show that it is
        // ignored.
        const string match = "LanvoRo.GameModeRounds/match";
        // Only upgrades tagged game-mode-rounds are tracked; foreign has no tag and must be
        // ignored.
        UpgradeDefinition Upgrade(string id, params string[] tags) =>
            new(id, id, UpgradeScope.Weapon, [], default, "", _ => "", _ => true, tags);
        UpgradeDefinition spray = Upgrade("spray", "game-mode-rounds"), quick = Upgrade("quick", "game-mode-rounds"),
            bounce = Upgrade("bounce", "game-mode-rounds"), foreign = Upgrade("foreign");
        // Two weapons of player 9001, that player's own player-scope target, and the same weapon
        // subject on player 9002.
        UpgradeTarget pistol = Target(9001, UpgradeScope.ItemModel, "1"), rifle = Target(9001, UpgradeScope.ItemModel, "2"),
            self = Target(9001, UpgradeScope.Player, "self"), other = Target(9002, UpgradeScope.ItemModel, "1");
        var changes = new List<(string, UpgradeTarget, UpgradeDefinition)>();
        // Records every change before passing it to the private handler, so the finally block can
        // undo each one.
        void Set(UpgradeTarget target, UpgradeDefinition upgrade, int stacks, string context = match)
        {
            changes.Add((context, target, upgrade));
            Call(typeof(UpgradeAcquisitionOrder), "OnStacksChanged", context, target, upgrade, stacks);
        }
        try
        {
            Set(pistol, spray, 1);
            Set(self, quick, 1);
            Set(pistol, spray, 2);
            Set(rifle, bounce, 1);
            Set(rifle, spray, 1);
            Set(pistol, foreign, 1);
            Set(pistol, bounce, 3, "Other.Mode/match");
            Set(other, quick, 1);
            // Player-scope gains join every weapon order of the same player at the moment they
            // happened. So the order is spray, then quick, then the second spray stack.
            Assert.Equal(["spray", "quick", "spray"], GameModeRoundsUpgradeApi.GetAcquisitionOrder(pistol));
            // The rifle's order starts with the quick gained before any of the rifle's own
            // upgrades.
            Assert.Equal(["quick", "bounce", "spray"], GameModeRoundsUpgradeApi.GetAcquisitionOrder(rifle));
            // The other player's weapon sees only that player's own quick.
            Assert.Equal(["quick"], GameModeRoundsUpgradeApi.GetAcquisitionOrder(other));
            Set(pistol, spray, 3);
            Set(self, quick, 2);
            // Lowering spray from 3 to 1 removes its two most recent stacks, leaving the first
            // spray and both quick stacks.
            Set(pistol, spray, 1);
            Assert.Equal(["spray", "quick", "quick"], GameModeRoundsUpgradeApi.GetAcquisitionOrder(pistol));
            Set(pistol, spray, 0);
            Set(self, quick, 0);
            // At zero stacks an upgrade drops out of the order entirely.
            Assert.Empty(GameModeRoundsUpgradeApi.GetAcquisitionOrder(pistol));
        }
        finally
        {
            // Setting every touched stack back to zero empties the static order for later tests,
            // even after a failed assertion.
            foreach (var (context, target, upgrade) in changes)
                Call(typeof(UpgradeAcquisitionOrder), "OnStacksChanged", context, target, upgrade, 0);
        }
    }

    [Theory]
    [InlineData(5f, false, "en", "3")]
    [InlineData(3.75f, false, "en", "3")]
    [InlineData(2.76f, false, "en", "3")]
    [InlineData(2.75f, false, "en", "2")]
    [InlineData(1.75f, false, "en", "1")]
    [InlineData(0.76f, false, "en", "1")]
    [InlineData(0.75f, false, "en", "FIGHT")]
    [InlineData(0f, false, "en", "FIGHT")]
    [InlineData(0f, true, "en", "DRAFT")]
    [InlineData(2f, true, "es", "2")]
    [InlineData(0.5f, false, "es", "LUCHA")]
    [InlineData(0.5f, true, "es-MX", "MEJORA")]
    public void CountdownShowsThreeTwoOneThenTheWord(float seconds, bool draft, string locale, string label)
    {
        // The rows mark the thresholds: 3 above 2.75 seconds, 2 above 1.75 and 1 above 0.75, with
        // 5 seconds still showing 3. At 0.75 or below the label is the word, which depends on
        // whether the countdown leads to play or to the draft. Spanish locales, regional ones
        // included, change only the word.
        var target = draft ? RoundCountdownTarget.UpgradeDraft : RoundCountdownTarget.Playing;
        Assert.Equal(label, Call(typeof(RoundCountdownUi), "LabelFor", seconds, target, locale));
    }

    [Fact]
    public void JournalScrollMovesOnePageWrapsAndCentresAShortPage()
    {
        var journal = typeof(UpgradeJournal);
        // The journal keeps its slots, upgrades and page in static fields. They are saved here and
        // restored in finally.
        FieldInfo slots = Field(journal, "_slots"), upgrades = Field(journal, "_upgrades"), page = Field(journal, "_page");
        var saved = new[] { slots, upgrades, page }.Select(field => field.GetValue(null)).ToArray();
        var owner = new GameObject("RuleTests journal");
        // The owner stays inactive so Unity does not run the component's Awake or OnEnable.
        owner.SetActive(false);
        var ui = owner.AddComponent<ThinkingUI>();
        // Layout reads the number of cards on the current page and the slot where the first of
        // them sits.
        int Page() => (int)page.GetValue(null);
        (int, int) Layout() => ((int)journal.GetProperty("CardsOnPage", Any)!.GetValue(null), (int)journal.GetProperty("FirstVisibleSlot", Any)!.GetValue(null));
        // Replaces the journal contents with empty arrays of the given sizes; only their lengths
        // matter to paging.
        void Show(int slotCount, int upgradeCount)
        {
            slots.SetValue(null, new JournalSlot[slotCount]);
            upgrades.SetValue(null, new ResolvedUpgrade[upgradeCount]);
            page.SetValue(null, 0);
        }
        try
        {
            // Five slots and eleven upgrades give pages of 5, 5 and 1.
            Show(5, 11);
            Assert.Equal((5, 0), Layout());
            // Any positive delta moves exactly one page however large it is, and zero leaves the
            // page where it is.
            UpgradeJournal.Scroll(ui, 5);
            Assert.Equal(1, Page());
            UpgradeJournal.Scroll(ui, 0);
            Assert.Equal(1, Page());
            UpgradeJournal.Scroll(ui, 1);
            // The single card on the last page is centred: (5 - 1) / 2 puts it in slot 2.
            Assert.Equal((2, (1, 2)), (Page(), Layout()));
            // Scrolling past either end wraps around.
            UpgradeJournal.Scroll(ui, 1);
            Assert.Equal(0, Page());
            UpgradeJournal.Scroll(ui, -3);
            Assert.Equal(2, Page());
            // With the mode off, the native paging runs.
            Assert.True((bool)Call(typeof(UpgradeJournalPagingPatch), "Prefix", ui, 1));
            Assert.Equal(2, Page());
            // Two upgrades fit on one page, centred at slot (5 - 2) / 2 = 1, and scrolling wraps
            // back to that same page.
            Show(5, 2);
            Assert.Equal((2, 1), Layout());
            UpgradeJournal.Scroll(ui, 1);
            Assert.Equal(0, Page());
            // Three slots and seven upgrades: going back from page 0 wraps to page 2, whose one
            // card sits at slot (3 - 1) / 2 = 1.
            Show(3, 7);
            UpgradeJournal.Scroll(ui, -1);
            Assert.Equal((2, (1, 1)), (Page(), Layout()));
            // Eight slots still page by five. Twelve upgrades give pages of 5, 5 and 2, and the
            // last pair starts at slot 1, centred within five slots rather than eight.
            Show(8, 12);
            UpgradeJournal.Scroll(ui, -1);
            Assert.Equal((2, (2, 1)), (Page(), Layout()));
        }
        finally
        {
            slots.SetValue(null, saved[0]);
            upgrades.SetValue(null, saved[1]);
            page.SetValue(null, saved[2]);
            // Destroying the owner removes the test component from the scene.
            UnityEngine.Object.Destroy(owner);
        }
    }

    [Fact]
    public void SpanishFollowsTheSelectedLocaleAndEveryPhraseTranslates()
    {
        // The global locale is saved and restored in finally, because other tests read it.
        var selected = LocalizationSettings.SelectedLocale;
        try
        {
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("es");
            // Text returns the Spanish argument while a Spanish locale is selected.
            Assert.Equal("LISTO", GameModeRoundsText.Text("READY", "LISTO"));
            Assert.Equal("Escopeta", GameModeRoundsText.WeaponName("Shotgun"));
            // An explicit locale argument overrides the selected locale.
            Assert.Equal("Knife", GameModeRoundsText.WeaponName("Knife", "en"));
            // Every replacement pair must translate exactly when used on its own.
            foreach (var (english, spanish) in ((string, string)[])Field(typeof(GameModeRoundsText), "DescriptionReplacements").GetValue(null))
                Assert.Equal(spanish, GameModeRoundsText.UpgradeDescription(english));
            // A multi-line description is translated line by line.
            Assert.Equal("+30% de velocidad de ataque\n-20% de daño\n3 rebotes de proyectil\nMás salud y daño",
                GameModeRoundsText.UpgradeDescription("+30% Attack Speed\n-20% Damage\n3 Bullet Bounces\nMore Health and Damage"));
            // Locale codes match regardless of letter case and region.
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("ES-mx");
            Assert.Equal("Rifle de asalto", GameModeRoundsText.WeaponName("Assault Rifle"));
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
            Assert.Equal("READY", GameModeRoundsText.Text("READY", "LISTO"));
            Assert.Equal("+20% Damage", GameModeRoundsText.UpgradeDescription("+20% Damage"));
            // An explicit es wins even while English is selected.
            Assert.Equal("MEJORAS", GameModeRoundsText.Text("UPGRADES", "MEJORAS", "es"));
            // With no locale selected, English is used.
            LocalizationSettings.SelectedLocale = null;
            Assert.Equal("Shotgun", GameModeRoundsText.WeaponName("Shotgun"));
        }
        finally
        {
            LocalizationSettings.SelectedLocale = selected;
        }
    }

    [Fact]
    public void WeaponUpgradeStacksCompoundMultipliersAndAddBonuses()
    {
        var effects = typeof(WeaponUpgradeEffects);
        // Stacked is a nested type reached by reflection and built from a parameter dictionary and
        // a stack count.
        var stacked = effects.GetNestedType("Stacked", Any)!;
        Array Upgrades(params (Dictionary<string, float> Parameters, int Stacks)[] entries)
        {
            var array = Array.CreateInstance(stacked, entries.Length);
            for (var i = 0; i < entries.Length; i++)
                array.SetValue(Activator.CreateInstance(stacked, entries[i].Parameters, entries[i].Stacks), i);
            return array;
        }
        // Three entries with two, three and one stacks; a parameter an entry lacks plays no part
        // for that entry.
        var upgrades = Upgrades(
            (new() { ["projectileSpeedMultiplier"] = 1.5f, ["bounceCountBonus"] = 1f, ["burstCountBonus"] = 1f, ["burstInterval"] = 0.1f }, 2),
            (new() { ["projectileSpeedMultiplier"] = 0.5f, ["bounceSpeedMultiplier"] = 0.5f, ["bounceDamageBonus"] = 0.25f,
                ["bounceDamageCapBonus"] = 1.4f, ["burstInterval"] = 0.25f }, 3),
            (new() { ["targetAfterBounce"] = 1f, ["bounceCountBonus"] = 2f, ["burstCountBonus"] = 1f }, 1));
        // Multipliers compound per stack: 1.5² × 0.5³ = 2.25 × 0.125 = 0.28125.
        Assert.Equal(0.28125f, (float)Call(effects, "Product", upgrades, "projectileSpeedMultiplier"), 5);
        // Bonuses add per stack: the bounce count bonus is 1 × 2 + 2 × 1 = 4 and the bounce damage
        // bonus is 0.25 × 3 = 0.75. The bounce speed multiplier compounds to 0.5³ = 0.125.
        Assert.Equal(new WeaponUpgradeEffects.BounceEffect(4, 0.125f, 0.75f, 4), Call(effects, "Bounces", upgrades));
        // The burst count adds up to 1 × 2 + 1 × 1 = 3, while burstInterval takes the largest
        // value, 0.25, rather than summing or compounding.
        Assert.Equal(new WeaponUpgradeEffects.BurstEffect(3, 0.25f), Call(effects, "Burst", upgrades));
        // Maximum treats a flag-like parameter as set when any entry sets it.
        Assert.Equal(1f, Call(effects, "Maximum", upgrades, "targetAfterBounce"));
        var none = Upgrades();
        // With no upgrades every effect is neutral: multipliers are 1 and bonuses are 0.
        Assert.Equal(new WeaponUpgradeEffects.BounceEffect(0, 1f, 0f, 0), Call(effects, "Bounces", none));
        Assert.Equal(1f, Call(effects, "Product", none, "projectileForceMultiplier"));
    }
}
