/*
 * Keeps, for each player id, the order in which round-mode upgrades were gained, with one entry
 * per stack. Initialize subscribes once to UpgradeApi.State.StacksChanged; the handler keeps only
 * events from the match context whose definition carries the round-mode tag. It makes the player's
 * list hold exactly the new stack count of that scope, subject and upgrade, appending new copies
 * and dropping the latest ones. For returns upgrade ids in gained order for a target, and Reset
 * unsubscribes and empties the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UpgradeCore;

namespace GameModeRounds
{
    internal static class UpgradeAcquisitionOrder
    {
        /// <summary>
        /// A record struct compares by value, so == matches entries whose scope, subject and
        /// upgrade id are all equal.
        /// </summary>
        private readonly record struct Acquisition(
            UpgradeScope Scope,
            string SubjectId,
            string UpgradeId);

        private static readonly Dictionary<ulong, List<Acquisition>> Ordered = new();
        private static bool _initialized;

        internal static void Initialize()
        {
            // Prevents subscribing the handler twice.
            if (_initialized) return;
            UpgradeApi.State.StacksChanged += OnStacksChanged;
            _initialized = true;
        }

        internal static void Validate()
        {
            var upgrades = new List<Acquisition>();
            var spray = new Acquisition(UpgradeScope.Item, "1", "spray");
            var quick = new Acquisition(UpgradeScope.Player, "self", "quick");
            SetStacks(upgrades, spray, 1);
            SetStacks(upgrades, quick, 1);
            SetStacks(upgrades, spray, 2);
            if (!upgrades.SequenceEqual([spray, quick, spray]))
                throw new InvalidOperationException("Upgrade acquisition order validation failed.");
        }

        internal static IReadOnlyList<string> For(Player player, Item item)
        {
            return For(UpgradeTarget.ForItemModel(player, item));
        }

        internal static IReadOnlyList<string> For(UpgradeTarget target)
        {
            // A player with no recorded upgrades gets an empty list.
            if (!Ordered.TryGetValue(target.PlayerId, out var upgrades))
                return [];
            // Player-scope upgrades apply to every target; other entries must match both the
            // target's scope and subject, and stacked upgrades appear once per stack.
            return upgrades
                .Where(upgrade => upgrade.Scope == UpgradeScope.Player
                    || (upgrade.Scope == target.Scope && upgrade.SubjectId == target.SubjectId))
                .Select(upgrade => upgrade.UpgradeId)
                .ToArray();
        }

        internal static void Clear() => Ordered.Clear();

        internal static void Reset()
        {
            if (_initialized) UpgradeApi.State.StacksChanged -= OnStacksChanged;
            _initialized = false;
            Clear();
        }

        private static void OnStacksChanged(
            string contextId,
            UpgradeTarget target,
            UpgradeDefinition definition,
            int stacks)
        {
            if (contextId != "LanvoRo.GameModeRounds/match" || !definition.HasAcquisitionTag("game-mode-rounds"))
                return;
            if (!Ordered.TryGetValue(target.PlayerId, out var upgrades))
            {
                upgrades = [];
                Ordered[target.PlayerId] = upgrades;
            }
            SetStacks(upgrades, new Acquisition(target.Scope, target.SubjectId, definition.Id), stacks);
            // Lists emptied by stack removal are dropped, so the table holds only players with
            // upgrades.
            if (upgrades.Count == 0)
                Ordered.Remove(target.PlayerId);
        }

        private static void SetStacks(
            List<Acquisition> upgrades,
            Acquisition acquisition,
            int stacks)
        {
            // Adds copies at the end until the count matches, or removes the latest copies from
            // the end; setting spray to 1 in [spray, quick, spray] gives [spray, quick], and zero
            // or negative stacks remove every copy.
            var current = upgrades.Count(upgrade => upgrade == acquisition);
            for (; current < stacks; current++)
                upgrades.Add(acquisition);
            for (var i = upgrades.Count - 1; current > stacks && i >= 0; i--)
            {
                if (upgrades[i] != acquisition) continue;
                upgrades.RemoveAt(i);
                current--;
            }
        }
    }
}
