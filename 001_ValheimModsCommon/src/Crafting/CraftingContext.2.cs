using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMods.Common.Crafting
{
    sealed class CraftingContext : IDisposable
    {
        readonly CraftingContext _previous;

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
        internal bool Reserved { get; set; }

        // Adds storage contents to counts of the player's inventory.
        internal bool IncludeStorageCounts { get; set; }

        public void Dispose() { Current = _previous; }

        internal static bool IsStationRecipe(Player player, Recipe recipe)
        {
            return player != null && player == Player.m_localPlayer && recipe != null
                && recipe.m_craftingStation != null
                && player.GetCurrentCraftingStation() != null
                && RecipeStorage.Supports(player, recipe);
        }

        internal static CraftingContext Enter(Player player, Recipe recipe)
        {
            if (!IsStationRecipe(player, recipe)) return null;
            var nested = Current;
            // A nested context for the same player keeps the outer snapshot
            // rather than starting a new search.
            var containers = nested?.LocalPlayer == player ? nested.Containers
                : NearbyStorage.Find(player);

            return new CraftingContext(player, containers)
            {
                Reserved = nested?.Reserved == true,
                Plan = nested?.Plan,
                IncludeStorageCounts = true
            };
        }

        internal static bool Matches(ItemDrop.ItemData item, string name,
            int quality, bool worldLevel)
        {
            return item.m_stack > 0 && item.m_shared.m_name == name
                && (quality < 0 || item.m_quality == quality)
                && (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);
        }

        internal IEnumerable<Inventory> Inventories()
        {
            yield return LocalPlayer.GetInventory();
            foreach (var container in Containers)
                if (NearbyStorage.IsAccessible(container, LocalPlayer, Reserved))
                    yield return container.GetInventory();
        }

        internal int CountStorage(string name, int quality, bool worldLevel)
        {
            int total = 0;
            foreach (var inventory in Inventories())
            {
                if (inventory == LocalPlayer.GetInventory()) continue;
                foreach (var item in inventory.GetAllItems())
                    if (Matches(item, name, quality, worldLevel))
                        total = checked(total + item.m_stack);
            }
            return total;
        }

        internal ItemDrop.ItemData FirstIngredient(Recipe recipe, int qualityLevel,
            int multiplier, out int amount, out int extraAmount)
        {
            var station = LocalPlayer.GetCurrentCraftingStation();
            // Preserve vanilla's requirement order; group quality-specific
            // stacks discovered across the player's and nearby containers.
            foreach (var requirement in recipe.m_resources)
            {
                if (requirement.m_resItem == null
                    || station.m_upgrader != requirement.m_upgraderResource) continue;

                int requested = checked(requirement.GetAmount(qualityLevel) * multiplier);
                if (requested <= 0) continue;

                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                for (int quality = 0;
                     quality <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality;
                     quality++)
                {
                    int total = 0;
                    ItemDrop.ItemData first = null;
                    foreach (var inventory in Inventories())
                        foreach (var item in inventory.GetAllItems())
                        {
                            if (!Matches(item, name, quality, true)) continue;
                            if (first == null) first = item;
                            total = checked(total + item.m_stack);
                        }

                    if (total >= requested)
                    {
                        amount = requested;
                        extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                        return first;
                    }
                }
            }

            amount = 0;
            extraAmount = 0;
            return null;
        }
    }
}
