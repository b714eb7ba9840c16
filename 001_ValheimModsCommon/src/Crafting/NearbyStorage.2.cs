using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMods.Common.Crafting
{
    /// <summary>
    /// Per-frame snapshot of live containers eligible for storage-aware crafting.
    /// </summary>
    static class NearbyStorage
    {
        static readonly ContainerRegistry _registry = new ContainerRegistry();
        static List<Container> _cached;
        static Player _player;
        static Vector3 _position;
        static float _radius;
        static int _frame = -1;

        internal static void Initialize()
        {
            Clear();
            _registry.Initialize();
        }

        // Adding or removing a container invalidates the cached snapshot.
        internal static void Add(Container container)
        {
            _registry.Add(container);
            _frame = -1;
        }

        internal static void Remove(Container container)
        {
            _registry.Remove(container);
            StorageCrafting.Forget(container);
            _frame = -1;
        }

        internal static void Clear()
        {
            _registry.Clear();
            _cached = null;
            _player = null;
            _frame = -1;
        }

        internal static bool IsAccessible(Container container, Player player,
            bool allowReserved = false)
        {
            return ContainerRegistry.IsAccessible(container, player,
                RecipeStorage.RadiusFor(player), allowReserved);
        }

        internal static List<Container> Find(Player player, bool refresh = false)
        {
            float radius = RecipeStorage.RadiusFor(player);
            if (!refresh && _cached != null && _frame == Time.frameCount
                && _player == player && _position == player.transform.position
                && _radius == radius) return _cached;

            var result = new List<Container>();
            _registry.PruneDestroyed(StorageCrafting.Forget);
            foreach (var container in _registry.Containers)
            {
                if (!ContainerRegistry.IsAccessible(container, player, radius)) continue;
                container.Load();
                result.Add(container);
            }

            var origin = player.transform.position;
            result.Sort((left, right) =>
            {
                int coarse = (left.transform.position - origin).sqrMagnitude
                    .CompareTo((right.transform.position - origin).sqrMagnitude);
                return coarse == 0
                    ? left.GetInstanceID().CompareTo(right.GetInstanceID())
                    : coarse;
            });
            _cached = result;
            _player = player;
            _position = origin;
            _radius = radius;
            _frame = Time.frameCount;
            return result;
        }
    }
}
