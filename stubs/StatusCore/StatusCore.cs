// Stand-in for the LanvoRo StatusCore companion plug-in: timed statuses on players, ticked on the server.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using FishNet;
using UnityEngine;

namespace StatusCore
{
    public sealed class StatusDefinition
    {
        public StatusDefinition(string id, string name, byte[] iconPng, Color color, float tickInterval,
            Action<StatusContext> onTick = null, Action<StatusContext, bool> onRemoved = null)
        {
            Id = id;
            Name = name;
            TickInterval = tickInterval;
            OnTick = onTick;
            OnRemoved = onRemoved;
        }

        public string Id { get; }
        public string Name { get; }
        public float TickInterval { get; }
        public Action<StatusContext> OnTick { get; }
        public Action<StatusContext, bool> OnRemoved { get; }
    }

    public sealed record StatusContext(Player Target, Player Source);

    public sealed class ActiveStatus
    {
        internal float TickTimer;

        internal ActiveStatus(StatusDefinition definition, Player target)
        {
            Definition = definition;
            Target = target;
        }

        public StatusDefinition Definition { get; }
        public Player Target { get; }
        public Player Source { get; internal set; }
        public float Duration { get; internal set; }
        public float Remaining { get; internal set; }
    }

    public static class StatusApi
    {
        static readonly Dictionary<string, StatusDefinition> Definitions = new(StringComparer.Ordinal);
        static readonly List<ActiveStatus> Active = new();

        public static void Register(StatusDefinition definition)
        {
            if (!Definitions.TryAdd(definition.Id, definition)) throw new InvalidOperationException($"Status '{definition.Id}' is already registered.");
        }

        public static void Apply(Player target, string statusId, float duration, Player source)
        {
            if (!Definitions.TryGetValue(statusId, out var definition)) throw new ArgumentException($"Unknown status '{statusId}'.", nameof(statusId));
            var status = Find(target, statusId);
            if (status == null) Active.Add(status = new ActiveStatus(definition, target));
            status.Source = source;
            status.Duration = duration;
            status.Remaining = duration;
        }

        public static bool IsActive(Player target, string statusId) => Find(target, statusId) != null;

        public static bool TryGet(Player target, string statusId, out ActiveStatus status) => (status = Find(target, statusId)) != null;

        public static IReadOnlyList<ActiveStatus> On(Player target) => Active.Where(status => ReferenceEquals(status.Target, target)).ToArray();

        public static void Remove(Player target, string statusId)
        {
            var status = Find(target, statusId);
            if (status != null) End(status, false);
        }

        internal static void Tick(float deltaTime)
        {
            foreach (var status in Active.ToArray())
            {
                if (!Active.Contains(status)) continue;
                if (!status.Target)
                {
                    End(status, false);
                    continue;
                }
                status.Remaining -= deltaTime;
                float interval = status.Definition.TickInterval;
                if (interval > 0f)
                    for (status.TickTimer += deltaTime; status.TickTimer >= interval && Active.Contains(status); status.TickTimer -= interval)
                        status.Definition.OnTick?.Invoke(new StatusContext(status.Target, status.Source));
                if (status.Remaining <= 0f && Active.Contains(status)) End(status, true);
            }
        }

        static ActiveStatus Find(Player target, string statusId) =>
            Active.Find(status => ReferenceEquals(status.Target, target) && status.Definition.Id == statusId);

        static void End(ActiveStatus status, bool expired)
        {
            Active.Remove(status);
            status.Definition.OnRemoved?.Invoke(new StatusContext(status.Target, status.Source), expired);
        }
    }
}

namespace LanvoRo.StatusCore
{
    [BepInPlugin("LanvoRo.StatusCore", "StatusCore", "1.0.0")]
    public class StatusCorePlugin : BaseUnityPlugin
    {
        void Update()
        {
            if (InstanceFinder.IsServerStarted) global::StatusCore.StatusApi.Tick(Time.deltaTime);
        }
    }
}
