using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    // The players' bodies, drawn after their dimension: every peer draws every player the same, and a player from
    // the other dimension is drawn as a Spirit
    internal static class DimensionBodies
    {
        static readonly List<GameObject> Registered = new List<GameObject>();
        static readonly HashSet<GameObject> Seen = new HashSet<GameObject>();

        static float _nextRefresh;

        // Four times a second: registers the living players, rescans the known ones and forgets the ones that are gone
        public static void Tick()
        {
            var canDiffer = DimensionOf.CanDiffer;
            // When the dimensions can no longer differ, this keeps running until every registered
            // body has been forgotten.
            if (!canDiffer && Registered.Count == 0) return;

            // Unscaled time, so the refresh keeps its pace when the time scale changes.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;

            Seen.Clear();
            if (canDiffer)
            {
                var local = ModePlayers.LocalId();
                foreach (var body in AliveObjects.Players())
                {
                    var player = body.gameObject;
                    var id = ModePlayers.IdOf(player);
                    if (id < 0) continue;

                    // Only a body that was already registered is rescanned. A new one is
                    // registered and added to the list.
                    var existed = DimensionLook.Registered(player);
                    DimensionLook.Register(player, LookKind.Body, Dimensions.Of(id), OtherLook.Spirit, id == local, false);
                    if (existed) DimensionLook.Rescan(player);
                    Seen.Add(player);
                    if (!existed) Registered.Add(player);
                }
            }
            // Walks backwards so RemoveAt skips nothing. A destroyed body compares equal to null
            // and is forgotten. When canDiffer is false, Seen is empty, so every body is forgotten.
            for (var i = Registered.Count - 1; i >= 0; i--)
            {
                var body = Registered[i];
                if (body != null && Seen.Contains(body)) continue;
                DimensionLook.Forget(body);
                Registered.RemoveAt(i);
            }
        }
    }
}
