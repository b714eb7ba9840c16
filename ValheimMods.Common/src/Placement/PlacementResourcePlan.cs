/*
 * Plans, checks and carries out taking building materials from nearby containers. Create shares
 * each requirement out over the carried inventory and the accessible containers, and records only
 * the container shares. ValidateStorage checks, just before removal, that those shares are still
 * reachable and present. ConsumeStorage removes them once, after the game has taken the carried
 * part.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMods.Common.Placement
{
    /// <summary>
    /// Planned nearby-storage consumption for a pending placement.
    /// Sources are claimed in the same priority order as the vanilla
    /// requirement check: carried inventory first, then accessible containers.
    /// Actual storage consumption is deferred until Valheim has accepted the
    /// placement.
    /// </summary>
    internal sealed class PlacementResourcePlan
    {
        /// <summary>
        /// Set only after every portion has been removed, so a second ConsumeStorage call on the
        /// same plan does nothing.
        /// </summary>
        private bool _consumed;
        private readonly List<StoragePortion> _storagePortions = new List<StoragePortion>();

        internal bool UsesStorage => _storagePortions.Count > 0;
        /// <summary>
        /// Returns each container once, in the order it first got a claim, even when it supplies
        /// several items.
        /// </summary>
        internal IEnumerable<Container> StorageContainers
        {
            get
            {
                HashSet<Container> seen = new HashSet<Container>();
                foreach (StoragePortion portion in _storagePortions)
                    if (seen.Add(portion.Container))
                        yield return portion.Container;
            }
        }

        /// <summary>
        /// Returns null when requirements is null or any requirement cannot be fully covered. A
        /// plan with no container shares means carried items alone are enough. Sources are walked
        /// in list order, so carried items are always used before any container.
        /// </summary>
        internal static PlacementResourcePlan Create(
            PlacementStorageContext.Scope context,
            Piece.Requirement[] requirements,
            int qualityLevel,
            int itemQuality,
            int multiplier)
        {
            if (requirements == null)
                return null;

            PlacementResourcePlan plan = new PlacementResourcePlan();
            Dictionary<Inventory, Dictionary<string, int>> reserved =
                new Dictionary<Inventory, Dictionary<string, int>>();
            Inventory playerInventory = context.Player.GetInventory();
            CraftingStation station = context.Player.GetCurrentCraftingStation();
            List<Source> sources = new List<Source>();
            // The carried inventory is listed with a null container, so its shares count against
            // the remaining amount but never enter the plan; the game's own consumption takes
            // them.
            if (playerInventory != null)
                sources.Add(new Source(playerInventory, null));

            foreach (Container candidate in context.Containers)
            {
                if (context.IsAccessible(candidate))
                    sources.Add(new Source(candidate.GetInventory(), candidate));
            }

            // Each source is counted on its own while planning. Claims are
            // keyed by inventory and item name, so several different
            // requirements do not oversubscribe the same container.
            bool previous = context.SuppressCountAugmentation;
            // Without this flag, the CountItems postfix would add storage into the carried count,
            // and each chest would be counted twice.
            context.SuppressCountAugmentation = true;
            try
            {
                foreach (Piece.Requirement requirement in requirements)
                {
                    if (requirement == null || requirement.m_resItem == null)
                        continue;

                    // Mirror the vanilla station/upgrade filtering in both
                    // directions.
                    if (station != null && station.m_upgrader != requirement.m_upgraderResource)
                        continue;
                    if (station == null && requirement.m_upgraderResource)
                        continue;

                    // Example: 10 wood needed, 4 carried, chest A holds 3, chest B holds 8. The
                    // carried inventory gives 4, A gives 3, and B gives 3, so the plan records A:3
                    // and B:3.
                    int remaining = requirement.GetAmount(qualityLevel) * multiplier;
                    if (remaining <= 0)
                        continue;

                    string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                    foreach (Source source in sources)
                    {
                        if (source.Inventory == null)
                            continue;

                        Dictionary<string, int> claims;
                        if (!reserved.TryGetValue(source.Inventory, out claims))
                        {
                            claims = new Dictionary<string, int>();
                            reserved.Add(source.Inventory, claims);
                        }
                        int claimed;
                        claims.TryGetValue(name, out claimed);
                        // Subtracting earlier claims keeps two requirements for the same item from
                        // both counting the same stock.
                        int available = source.Inventory.CountItems(name, itemQuality, true) - claimed;
                        int chosen = Math.Min(remaining, available);
                        if (chosen <= 0)
                            continue;

                        claims[name] = claimed + chosen;
                        if (source.Container != null)
                            plan.AddStorage(source.Container, source.Inventory, name, chosen, itemQuality);
                        remaining -= chosen;
                        if (remaining == 0)
                            break;
                    }
                    // A single short requirement rejects the whole plan; partial plans are never
                    // returned.
                    if (remaining > 0)
                        return null;
                }
            }
            finally
            {
                context.SuppressCountAugmentation = previous;
            }
            return plan;
        }

        /// <summary>
        /// Sums portions by inventory and item name, so each running total is checked against the
        /// current count. The check fails if a container is out of range, busy or not owned by this
        /// client. An empty plan passes.
        /// </summary>
        internal bool ValidateStorage(PlacementStorageContext.Scope context)
        {
            Dictionary<Inventory, Dictionary<string, int>> totals =
                new Dictionary<Inventory, Dictionary<string, int>>();
            foreach (StoragePortion portion in _storagePortions)
            {
                if (!context.IsAccessible(portion.Container) || !portion.Container.IsOwner())
                    return false;

                Dictionary<string, int> wanted;
                if (!totals.TryGetValue(portion.Inventory, out wanted))
                {
                    wanted = new Dictionary<string, int>();
                    totals.Add(portion.Inventory, wanted);
                }
                int current;
                wanted.TryGetValue(portion.Name, out current);
                // The running total matters when two portions share an inventory and item name:
                // two portions of 3 need at least 6 in that inventory.
                current += portion.Amount;
                wanted[portion.Name] = current;

                int actual = portion.Inventory.CountItems(portion.Name, portion.ItemQuality, true);
                if (actual < current)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Must be called after the game has taken the carried share. Validation runs over every
        /// portion before anything is removed.
        /// </summary>
        internal void ConsumeStorage(PlacementStorageContext.Scope context)
        {
            if (!UsesStorage || _consumed)
                return;

            if (!ValidateStorage(context))
            {
                context.Client.LogError("Placement storage changed before resource consumption; the placed piece may need manual correction.");
                throw new InvalidOperationException("Placement storage changed before resource consumption; the placed piece may need manual correction.");
            }

            foreach (StoragePortion portion in _storagePortions)
            {
                int before = portion.Inventory.CountItems(portion.Name, portion.ItemQuality, true);
                portion.Inventory.RemoveItem(portion.Name, portion.Amount, portion.ItemQuality, true);
                int after = portion.Inventory.CountItems(portion.Name, portion.ItemQuality, true);
                // Compares counts before and after removal, so a RemoveItem that takes less than
                // planned raises an error instead of passing silently.
                if (before - after != portion.Amount)
                {
                    context.Client.LogError("Placement storage did not consume the planned resource amount.");
                    throw new InvalidOperationException("Placement storage did not consume the planned resource amount.");
                }
            }
            _consumed = true;
        }

        /// <summary>
        /// Portions are merged by container, item name and quality, so repeated claims on one chest
        /// add up into a single removal.
        /// </summary>
        private void AddStorage(Container container, Inventory inventory, string name, int amount, int itemQuality)
        {
            StoragePortion existing = _storagePortions.Find(entry =>
                entry.Container == container && entry.Name == name && entry.ItemQuality == itemQuality);
            if (existing == null)
                _storagePortions.Add(new StoragePortion(container, inventory, name, amount, itemQuality));
            else
                existing.Amount += amount;
        }

        /// <summary>
        /// One place to draw from while planning. Container is null for the player's carried
        /// inventory.
        /// </summary>
        private sealed class Source
        {
            internal Source(Inventory inventory, Container container)
            {
                Inventory = inventory;
                Container = container;
            }

            internal Inventory Inventory { get; }
            internal Container Container { get; }
        }

        /// <summary>
        /// Amount is settable only so AddStorage can merge further claims into an existing portion.
        /// </summary>
        private sealed class StoragePortion
        {
            internal StoragePortion(Container container, Inventory inventory, string name, int amount, int itemQuality)
            {
                Container = container;
                Inventory = inventory;
                Name = name;
                Amount = amount;
                ItemQuality = itemQuality;
            }

            internal Container Container { get; }
            internal Inventory Inventory { get; }
            internal string Name { get; }
            internal int Amount { get; set; }
            internal int ItemQuality { get; }
        }
    }
}
