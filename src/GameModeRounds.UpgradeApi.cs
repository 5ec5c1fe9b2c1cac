/*
 * Keeps a registry of one rarity per upgrade ID, forwards acquisition-order queries to
 * UpgradeAcquisitionOrder, and picks a draft rarity from a fixed weight table limited to the
 * rarities on offer. Registering the same rarity again is accepted, but a conflicting one throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UpgradeCore;

namespace GameModeRounds;

/// <summary>
/// Declared in the order of the draft weight table, most to least common.
/// </summary>
public enum GameModeRoundsRarity { Common, Uncommon, Rare, Epic, Legendary }

public static class GameModeRoundsUpgradeApi {
    public const string AcquisitionTag = "game-mode-rounds";

    /// <summary>
    /// Because Metadata.Guid is used in a constant expression it must be a constant, so this ID is
    /// fixed at compile time.
    /// </summary>
    public const string ContextId = Metadata.Guid + "/match";

    public static void RegisterRarity(string upgradeId, GameModeRoundsRarity rarity) {
        if (string.IsNullOrWhiteSpace(upgradeId)) {
            throw new ArgumentException("An upgrade ID is required.", nameof(upgradeId));
        }
        // IsDefined rejects out-of-range casts such as (GameModeRoundsRarity)7.
        if (!Enum.IsDefined(typeof(GameModeRoundsRarity), rarity)) {
            throw new ArgumentOutOfRangeException(nameof(rarity));
        }
        // Re-registering the same rarity is a no-op. A different rarity throws, so the first
        // registration stands.
        if (Rarities.TryGetValue(upgradeId, out var existing) && existing != rarity) {
            throw new InvalidOperationException($"Upgrade '{upgradeId}' already has rarity '{existing}'.");
        }
        Rarities[upgradeId] = rarity;
    }

    public static bool TryGetRarity(string upgradeId, out GameModeRoundsRarity rarity) =>
        Rarities.TryGetValue(upgradeId, out rarity);

    public static IReadOnlyList<string> GetAcquisitionOrder(Player player, Item item) =>
        UpgradeAcquisitionOrder.For(player, item);

    public static IReadOnlyList<string> GetAcquisitionOrder(UpgradeTarget target) =>
        UpgradeAcquisitionOrder.For(target);

    private static readonly (GameModeRoundsRarity Rarity, float Weight)[] DraftWeights = {
        (GameModeRoundsRarity.Common, 50f),
        (GameModeRoundsRarity.Uncommon, 25f),
        (GameModeRoundsRarity.Rare, 15f),
        (GameModeRoundsRarity.Epic, 7f),
        (GameModeRoundsRarity.Legendary, 3f)
    };
    /// <summary>
    /// Keys are ordinal, so IDs that differ only by case are separate upgrades.
    /// </summary>
    private static readonly Dictionary<string, GameModeRoundsRarity> Rarities = new(StringComparer.Ordinal);

    internal static GameModeRoundsRarity PickDraftRarity(
        float roll,
        IReadOnlyCollection<GameModeRoundsRarity> available) {
        // The roll is clamped to 0..1 and scaled by the sum of the available weights, then walked
        // through the table. For example, with Common and Rare available the total is 65, so a
        // roll of 0.9 gives 58.5; Common takes 50, leaving 8.5, which is below 15, so Rare is
        // picked.
        var remainder = Math.Clamp(roll, 0f, 1f)
            * DraftWeights.Where(entry => available.Contains(entry.Rarity)).Sum(entry => entry.Weight);
        // The fallback catches a roll of 1, where no weight exceeds the remainder, and returns the
        // last available rarity. With nothing available, the method returns Common.
        var fallback = GameModeRoundsRarity.Common;
        foreach (var (rarity, weight) in DraftWeights) {
            if (!available.Contains(rarity)) {
                continue;
            }
            fallback = rarity;
            if (remainder < weight) {
                return rarity;
            }
            remainder -= weight;
        }
        return fallback;
    }
}
