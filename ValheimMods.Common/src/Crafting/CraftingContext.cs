/*
 * Scoped crafting state for the local player at a supported station. Creating a context pushes it
 * as Current and Dispose restores the previous one, so contexts must be disposed in reverse order
 * of creation, which using blocks ensure. Enter reuses the outer context's container list, plan
 * and reservation flag for the same player, so nested game calls see one consistent snapshot.
 * Inventories yields the player's inventory first, then each container that is still accessible;
 * that order decides where planning and counting take items from.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMods.Common.Crafting
{
    internal sealed class CraftingContext : IDisposable
    {
        /// <summary>
        /// The context that was Current when this one was created; Dispose puts it back.
        /// </summary>
        private readonly CraftingContext _previous;

        internal CraftingContext(Player player, List<Container> containers)
        {
            LocalPlayer = player;
            Containers = containers;
            _previous = Current;
            Current = this;
        }

        internal static CraftingContext Current { get; private set; }
        internal Player LocalPlayer { get; }
        internal List<Container> Containers { get; }
        internal IngredientPlan Plan { get; set; }
        /// <summary>
        /// Forwarded as allowReserved to every accessibility check in Inventories.
        /// </summary>
        internal bool Reserved { get; set; }
        internal bool IncludeStorageCounts { get; set; }

        public void Dispose()
        {
            Current = _previous;
        }

        internal static bool IsStationRecipe(Player player, Recipe recipe)
        {
            // Requires the local player, a recipe tied to a station, a currently open station and
            // RecipeStorage support.
            return player != null && player == Player.m_localPlayer &&
                   recipe != null && recipe.m_craftingStation != null &&
                   player.GetCurrentCraftingStation() != null &&
                   RecipeStorage.Supports(player, recipe);
        }

        internal static CraftingContext Enter(Player player, Recipe recipe)
        {
            if (!IsStationRecipe(player, recipe))
            {
                return null;
            }
            CraftingContext current = Current;
            // For the same player the outer snapshot is reused, so one game operation does not see
            // the container list change midway. Otherwise a fresh Find is done.
            List<Container> snapshot = current?.LocalPlayer == player
                ? current.Containers
                : NearbyStorage.Find(player);
            // Entered contexts always turn storage counts on, so CountItems on the player's
            // inventory includes storage while the context is Current.
            return new CraftingContext(player, snapshot)
            {
                Reserved = current?.Reserved == true,
                Plan = current?.Plan,
                IncludeStorageCounts = true
            };
        }

        internal static bool Matches(
            ItemDrop.ItemData item,
            string name,
            int quality,
            bool worldLevel)
        {
            // A quality below zero matches any quality. With worldLevel set, items below the
            // game's current world level are rejected.
            return item.m_stack > 0 &&
                   item.m_shared.m_name == name &&
                   (quality < 0 || item.m_quality == quality) &&
                   (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);
        }

        internal IEnumerable<Inventory> Inventories()
        {
            // The player's inventory always comes first, so it is drawn from before any container.
            yield return LocalPlayer.GetInventory();
            foreach (Container container in Containers)
            {
                // Access is rechecked as each container is yielded rather than trusted from the
                // snapshot.
                if (NearbyStorage.IsAccessible(container, LocalPlayer, Reserved))
                {
                    yield return container.GetInventory();
                }
            }
        }

        internal int CountStorage(string name, int quality, bool worldLevel)
        {
            int count = 0;
            foreach (Inventory inventory in Inventories())
            {
                // Skipped because the game's own count already includes the player's inventory;
                // the count patch adds only this storage total.
                if (inventory == LocalPlayer.GetInventory())
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (Matches(item, name, quality, worldLevel))
                    {
                        count = checked(count + item.m_stack);
                    }
                }
            }
            return count;
        }

        internal ItemDrop.ItemData FirstIngredient(
            Recipe recipe,
            int qualityLevel,
            int multiplier,
            out int amount,
            out int extraAmount)
        {
            CraftingStation station = LocalPlayer.GetCurrentCraftingStation();
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement.m_resItem == null ||
                    station.m_upgrader != requirement.m_upgraderResource)
                {
                    continue;
                }

                int required = checked(requirement.GetAmount(qualityLevel) * multiplier);
                if (required <= 0)
                {
                    continue;
                }

                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                int maximumQuality = requirement.m_resItem.m_itemData.m_shared.m_maxQuality;
                // Qualities are tried from 0 up to the item's maximum, so the lowest quality with
                // enough combined stock wins. Example: need 4, with 3 at quality 0 and 5 at
                // quality 1, so quality 1 is chosen.
                for (int quality = 0; quality <= maximumQuality; quality++)
                {
                    int available = 0;
                    ItemDrop.ItemData representative = null;
                    foreach (Inventory inventory in Inventories())
                    {
                        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                        {
                            if (!Matches(item, name, quality, true))
                            {
                                continue;
                            }
                            // The first matching stack found, in inventory order, represents the
                            // whole quality level.
                            if (representative == null)
                            {
                                representative = item;
                            }
                            available = checked(available + item.m_stack);
                        }
                    }

                    // Stacks of different qualities are never combined to meet one requirement.
                    if (available < required)
                    {
                        continue;
                    }

                    amount = required;
                    extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                    return representative;
                }
            }

            // No requirement had enough stock at any single quality.
            amount = 0;
            extraAmount = 0;
            return null;
        }
    }
}
