/*
 * Static index of containers that answers which ones the player can reach for crafting. Lifecycle
 * patches add and remove containers, and any change resets the cache frame so the next Find
 * rebuilds. Find returns a list cached for the current frame, rebuilt when the player, the
 * position, the radius or the frame changes, and sorted nearest first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMods.Common.Crafting
{
    internal static class NearbyStorage
    {
        private static readonly ContainerRegistry _registry = new ContainerRegistry();

        private static List<Container> _cached;
        private static Player _player;
        private static Vector3 _position;
        private static float _radius;
        private static int _frame = -1;

        internal static void Initialize()
        {
            Clear();
            _registry.Initialize();
        }

        internal static void Add(Container container)
        {
            _registry.Add(container);
            // Time.frameCount is never -1, so this forces the cached list to be discarded on the
            // next Find.
            _frame = -1;
        }

        internal static void Remove(Container container)
        {
            _registry.Remove(container);
            // Also tells StorageCrafting to forget the container, the same callback used when
            // pruning destroyed containers during Find.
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

        internal static bool IsAccessible(
            Container container,
            Player player,
            bool allowReserved = false)
        {
            return ContainerRegistry.IsAccessible(
                container,
                player,
                RecipeStorage.RadiusFor(player),
                allowReserved);
        }

        internal static List<Container> Find(Player player, bool refresh = false)
        {
            float radius = RecipeStorage.RadiusFor(player);
            // The cached list is returned to every caller within the frame, so callers must not
            // modify it.
            if (!refresh &&
                _cached != null &&
                _frame == Time.frameCount &&
                _player == player &&
                _position == player.transform.position &&
                _radius == radius)
            {
                return _cached;
            }

            List<Container> results = new List<Container>();
            // Destroyed containers are pruned before the search so none reach the results.
            _registry.PruneDestroyed(StorageCrafting.Forget);
            foreach (Container container in _registry.Containers)
            {
                if (!ContainerRegistry.IsAccessible(container, player, radius))
                {
                    continue;
                }
                container.Load();
                results.Add(container);
            }

            Vector3 position = player.transform.position;
            // Containers are compared by squared distance, so ones at 3 and 5 units compare as 9
            // and 25. Equal distances fall back to instance id, which keeps the order stable
            // between rebuilds.
            results.Sort((left, right) =>
            {
                int distance = (left.transform.position - position).sqrMagnitude.CompareTo(
                    (right.transform.position - position).sqrMagnitude);
                return distance == 0
                    ? left.GetInstanceID().CompareTo(right.GetInstanceID())
                    : distance;
            });
            _cached = results;
            _player = player;
            _position = position;
            _radius = radius;
            _frame = Time.frameCount;
            return results;
        }
    }
}
