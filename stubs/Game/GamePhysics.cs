// Stand-in helper for the game's physics sweeps (temporary until the engine stand-in offers RaycastAll/SphereCastAll).
using System.Collections.Generic;
using UnityEngine;

static class GamePhysics
{
    public const int AllLayers = ~(1 << 2);

    public static RaycastHit[] CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
    {
        var hits = new List<RaycastHit>();
        var ray = new Ray(origin, direction);
        foreach (Collider collider in Object.FindObjectsOfType<Collider>())
        {
            if (!collider.enabled || !collider.gameObject.activeInHierarchy || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
            if (collider.isTrigger && query != QueryTriggerInteraction.Collide) continue;
            if (collider.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
        }
        return hits.ToArray();
    }
}
