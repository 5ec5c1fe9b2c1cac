// Stand-in for the LanvoRo UpgradeCore companion plug-in: upgrade catalog, contexts with rules, stack state per target.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace UpgradeCore
{
    public enum UpgradeScope { Weapon, Item, ItemModel, Player }

    public enum UpgradeLifetime { Persistent, RuntimeSession }

    public sealed class UpgradeParameterDefinition
    {
        public UpgradeParameterDefinition(string name, float defaultValue, float min, float max)
        {
            Name = name;
            DefaultValue = defaultValue;
            Min = min;
            Max = max;
        }

        public string Name { get; }
        public float DefaultValue { get; }
        public float Min { get; }
        public float Max { get; }
    }

    public sealed class UpgradeTarget
    {
        UpgradeTarget(Player player, UpgradeScope scope, string subjectId, Item item)
        {
            PlayerId = (ulong)player.Owner.ClientId;
            Scope = scope;
            SubjectId = subjectId;
            Item = item;
        }

        public ulong PlayerId { get; }
        public UpgradeScope Scope { get; }
        public string SubjectId { get; }
        public Item Item { get; }

        public static UpgradeTarget ForPlayer(Player player) => new(player, UpgradeScope.Player, "self", null);

        public static UpgradeTarget ForItemModel(Player player, Item item) =>
            new(player, UpgradeScope.ItemModel, item.ID.ToString(), item);
    }

    public sealed class UpgradeRules
    {
        public UpgradeRules(int maxStacks) => MaxStacks = maxStacks;

        public int MaxStacks { get; }
    }

    public sealed class UpgradeContextDefinition
    {
        public UpgradeContextDefinition(string id, UpgradeLifetime lifetime)
        {
            Id = id;
            Lifetime = lifetime;
        }

        public string Id { get; }
        public UpgradeLifetime Lifetime { get; }
    }

    public sealed class UpgradeDefinition
    {
        readonly byte[] _iconPng;
        readonly Func<IReadOnlyDictionary<string, float>, string> _detailedDescription;
        readonly Func<UpgradeTarget, bool> _isCompatible;
        readonly string[] _acquisitionTags;

        public UpgradeDefinition(string id, string displayName, UpgradeScope scope, byte[] iconPng, Color32 badgeColor,
            string description, Func<IReadOnlyDictionary<string, float>, string> detailedDescription,
            Func<UpgradeTarget, bool> isCompatible, string[] acquisitionTags, UpgradeParameterDefinition[] parameters = null)
        {
            Id = id;
            DisplayName = displayName;
            Scope = scope;
            _iconPng = iconPng;
            BadgeColor = badgeColor;
            _detailedDescription = detailedDescription;
            _isCompatible = isCompatible;
            _acquisitionTags = acquisitionTags;
            ParameterValues = (parameters ?? Array.Empty<UpgradeParameterDefinition>())
                .ToDictionary(p => p.Name, p => Math.Clamp(p.DefaultValue, p.Min, p.Max), StringComparer.Ordinal);
        }

        public string Id { get; }
        public string DisplayName { get; }
        public UpgradeScope Scope { get; }
        public Color BadgeColor { get; }
        internal IReadOnlyDictionary<string, float> ParameterValues { get; }

        public bool HasAcquisitionTag(string tag) => Array.IndexOf(_acquisitionTags, tag) >= 0;

        public bool SupportsScope(UpgradeScope scope) =>
            scope == Scope || (Scope == UpgradeScope.Weapon && scope == UpgradeScope.ItemModel);

        public bool IsCompatibleWith(UpgradeTarget target) =>
            SupportsScope(target.Scope) && (_isCompatible == null || _isCompatible(target));

        public string GetDetailedDescription(string contextId) =>
            _detailedDescription(ParameterValues);

        public byte[] GetIconPng() => (byte[])_iconPng.Clone();
    }

    public sealed class ResolvedUpgrade
    {
        public ResolvedUpgrade(UpgradeDefinition definition, int stacks)
        {
            Definition = definition;
            Stacks = stacks;
        }

        public UpgradeDefinition Definition { get; }
        public int Stacks { get; }
        public IReadOnlyDictionary<string, float> Parameters => Definition.ParameterValues;

        public float GetFloat(string name) => Parameters[name];
    }

    public sealed class UpgradeCatalog
    {
        readonly List<UpgradeDefinition> _all = new();
        readonly Dictionary<string, UpgradeDefinition> _byId = new(StringComparer.Ordinal);

        public IReadOnlyList<UpgradeDefinition> All => _all;

        public bool TryGet(string id, out UpgradeDefinition definition) => _byId.TryGetValue(id, out definition);

        public IEnumerable<UpgradeDefinition> CompatibleWith(UpgradeTarget target) =>
            _all.Where(definition => definition.IsCompatibleWith(target));

        internal void Add(UpgradeDefinition definition)
        {
            if (!_byId.TryAdd(definition.Id, definition)) throw new InvalidOperationException($"Upgrade '{definition.Id}' is already registered.");
            _all.Add(definition);
        }
    }

    public sealed class UpgradeContexts
    {
        public const string DefaultId = "LanvoRo.UpgradeCore/default";
        readonly Dictionary<string, UpgradeContextDefinition> _contexts = new(StringComparer.Ordinal);
        readonly Dictionary<(string Context, string Upgrade), UpgradeRules> _rules = new();

        internal UpgradeContexts()
        {
            Register(new UpgradeContextDefinition(DefaultId, UpgradeLifetime.Persistent));
            ActiveId = DefaultId;
        }

        public string ActiveId { get; private set; }

        public void Register(UpgradeContextDefinition context)
        {
            if (!_contexts.TryAdd(context.Id, context)) throw new InvalidOperationException($"Upgrade context '{context.Id}' is already registered.");
        }

        public bool TryGet(string id, out UpgradeContextDefinition context) => _contexts.TryGetValue(id, out context);

        public void Activate(string id)
        {
            if (!_contexts.ContainsKey(id)) throw new ArgumentException($"Unknown upgrade context '{id}'.", nameof(id));
            ActiveId = id;
        }

        public void Configure(string contextId, string upgradeId, UpgradeRules rules)
        {
            if (!_contexts.ContainsKey(contextId)) throw new ArgumentException($"Unknown upgrade context '{contextId}'.", nameof(contextId));
            _rules[(contextId, upgradeId)] = rules;
        }

        internal int MaxStacks(string contextId, string upgradeId) =>
            _rules.TryGetValue((contextId, upgradeId), out var rules) ? rules.MaxStacks : int.MaxValue;
    }

    public sealed class UpgradeState
    {
        readonly Dictionary<(string Context, ulong Player, UpgradeScope Scope, string Subject, string Upgrade), (UpgradeTarget Target, int Stacks)> _stacks = new();

        public event Action<string, UpgradeTarget, UpgradeDefinition, int> StacksChanged;

        public int GetStacks(string contextId, UpgradeTarget target, string upgradeId) =>
            _stacks.TryGetValue(Key(contextId, target, upgradeId), out var entry) ? entry.Stacks : 0;

        public int GetMaxStacks(string contextId, UpgradeTarget target, string upgradeId) =>
            UpgradeApi.Contexts.MaxStacks(contextId, upgradeId);

        public bool AddStacks(string contextId, UpgradeTarget target, string upgradeId, int count)
        {
            if (count <= 0 || !UpgradeApi.Contexts.TryGet(contextId, out _) ||
                !UpgradeApi.Catalog.TryGet(upgradeId, out var definition) || !definition.IsCompatibleWith(target))
                return false;
            int current = GetStacks(contextId, target, upgradeId);
            if (count > GetMaxStacks(contextId, target, upgradeId) - current) return false;
            _stacks[Key(contextId, target, upgradeId)] = (target, current + count);
            StacksChanged?.Invoke(contextId, target, definition, current + count);
            return true;
        }

        public void ClearRuntimeContext(string contextId)
        {
            if (!UpgradeApi.Contexts.TryGet(contextId, out var context) || context.Lifetime != UpgradeLifetime.RuntimeSession) return;
            foreach (var key in _stacks.Keys.Where(key => key.Context == contextId).ToArray())
            {
                var target = _stacks[key].Target;
                _stacks.Remove(key);
                if (UpgradeApi.Catalog.TryGet(key.Upgrade, out var definition)) StacksChanged?.Invoke(contextId, target, definition, 0);
            }
        }

        public bool TryResolve(string contextId, Player player, Item item, string upgradeId, out ResolvedUpgrade resolved)
        {
            resolved = null;
            if (!UpgradeApi.Catalog.TryGet(upgradeId, out var definition)) return false;
            int stacks = GetStacks(contextId, UpgradeTarget.ForPlayer(player), upgradeId);
            if (item) stacks += GetStacks(contextId, UpgradeTarget.ForItemModel(player, item), upgradeId);
            if (stacks <= 0) return false;
            resolved = new ResolvedUpgrade(definition, stacks);
            return true;
        }

        static (string, ulong, UpgradeScope, string, string) Key(string contextId, UpgradeTarget target, string upgradeId) =>
            (contextId, target.PlayerId, target.Scope, target.SubjectId, upgradeId);
    }

    public static class UpgradeApi
    {
        public static UpgradeCatalog Catalog { get; } = new();
        public static UpgradeContexts Contexts { get; } = new();
        public static UpgradeState State { get; } = new();

        public static void Register(UpgradeDefinition definition) => Catalog.Add(definition);
    }
}

namespace LanvoRo.UpgradeCore
{
    [BepInPlugin("LanvoRo.UpgradeCore", "UpgradeCore", "1.0.0")]
    public class UpgradeCorePlugin : BaseUnityPlugin
    {
    }
}
