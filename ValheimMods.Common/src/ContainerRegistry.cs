/*
 * Tracks the scene's storage containers in one set, so that nearby-storage lookups never have to
 * search the scene on every frame. Initialize rebuilds the set from a full scene scan. Add, Remove
 * and PruneDestroyed keep it current between scans. IsAccessible decides whether the player may
 * take from one container right now.
 */
using System;
using System.Collections.Generic;

namespace ValheimMods.Common;

public sealed class ContainerRegistry
{
    /// <summary>
    /// A HashSet keeps each container once, even when Initialize and Add both see the same one; its
    /// enumeration order is not defined.
    /// </summary>
    private readonly HashSet<Container> _containers = new();

    public IEnumerable<Container> Containers => _containers;

    public void Initialize()
    {
        Clear();
        // Clear runs first, so a rescan never keeps containers that have left the scene.
        foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None))
        {
            Add(container);
        }
    }

    public void Add(Container container)
    {
        if (container != null)
        {
            _containers.Add(container);
        }
    }

    public void Remove(Container container) => _containers.Remove(container);

    public void Clear() => _containers.Clear();

    /// <summary>
    /// Unity's overloaded null check is true for destroyed objects, so this drops containers that
    /// were destroyed without a Remove call; onDestroyed gets the destroyed reference and must not
    /// use it as a live object.
    /// </summary>
    public void PruneDestroyed(Action<Container>? onDestroyed = null) =>
        _containers.RemoveWhere(container =>
        {
            if (container != null)
            {
                return false;
            }

            onDestroyed?.Invoke(container!);
            return true;
        });

    /// <summary>
    /// The range test compares squared distances, so no square root is needed: at radius 20 a chest
    /// passes while its squared distance is at most 400. A container whose in-use flag is set on
    /// the network object counts as busy unless this client owns it. allowReserved skips only the
    /// local IsInUse check.
    /// </summary>
    public static bool IsAccessible(Container? container, Player player, float radius, bool allowReserved = false) =>
        container != null &&
        container.isActiveAndEnabled &&
        player != null &&
        container.m_nview != null &&
        container.m_nview.IsValid() &&
        container.GetInventory() is not null &&
        (container.transform.position - player.transform.position).sqrMagnitude <= radius * radius &&
        (allowReserved || !container.IsInUse()) &&
        (container.IsOwner() || container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0) &&
        (container.m_wagon == null || !container.m_wagon.InUse()) &&
        container.CheckAccess(player.GetPlayerID()) &&
        (!container.m_checkGuardStone || PrivateArea.CheckAccess(container.transform.position, 0f, false, false));
}
