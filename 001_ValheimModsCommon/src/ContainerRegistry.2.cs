using System;
using System.Collections.Generic;

namespace ValheimMods.Common
{
    /// <summary>
    /// Tracks live containers without scanning every container on each lookup.
    /// <para>
    /// <see cref="Initialize"/> performs the object-type scan once. After that,
    /// <see cref="Container.Awake"/> and <see cref="Container.OnDestroyed"/> must
    /// call <see cref="Add"/> and <see cref="Remove"/>. Callers then prune the
    /// concrete containers they retrieve before every lookup.
    /// </para>
    /// </summary>
    public sealed class ContainerRegistry
    {
        readonly HashSet<Container> _containers = new HashSet<Container>();

        /// <summary>Containers still retained by the registry.</summary>
        public IEnumerable<Container> Containers { get { return _containers; } }

        /// <summary>Replaces the registry contents with every loaded container once.</summary>
        public void Initialize()
        {
            Clear();
            var containers = UnityEngine.Object.FindObjectsByType<Container>(
                UnityEngine.FindObjectsSortMode.None);
            for (int i = 0; i < containers.Length; i++) Add(containers[i]);
        }

        /// <summary>The caller must invoke this from <see cref="Container.Awake"/>.</summary>
        public void Add(Container container)
        {
            if (container != null) _containers.Add(container);
        }

        /// <summary>The caller must invoke this from <see cref="Container.OnDestroyed"/>.</summary>
        public void Remove(Container container) { _containers.Remove(container); }

        /// <summary>Drops every retained reference, including null bridge entries.</summary>
        public void Clear() { _containers.Clear(); }

        /// <summary>
        /// Removes native-null references. This catches destruction paths that
        /// do not expose a convenient callback without rescanning the world.
        /// </summary>
        public void PruneDestroyed(Action<Container> onDestroyed = null)
        {
            _containers.RemoveWhere(container =>
            {
                if (container != null) return false;
                // Let the caller release any state that was keyed by the
                // now-dead native container before it is removed.
                onDestroyed?.Invoke(container);
                return true;
            });
        }

        /// <summary>
        /// Deterministic validation for one retained container. Callers should
        /// still wrap complex managed operations such as inventory access in a
        /// defensive guard; native AABB queries do not prove the instance remains alive.
        /// </summary>
        public static bool IsAccessible(Container container, Player player,
            float radius, bool allowReserved = false)
        {
            if (container == null || !container.isActiveAndEnabled
                || player == null || container.m_nview == null
                || !container.m_nview.IsValid() || container.GetInventory() == null) return false;

            float sqrRadius = radius * radius;
            if ((container.transform.position - player.transform.position).sqrMagnitude > sqrRadius)
                return false;
            if (!allowReserved && container.IsInUse()) return false;
            if (!container.IsOwner()
                && container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0) return false;
            if (container.m_wagon != null && container.m_wagon.InUse()) return false;
            if (!container.CheckAccess(player.GetPlayerID())) return false;
            return !container.m_checkGuardStone
                || PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
        }
    }
}
