/*
 * Reserves the exact item stacks a craft will use, across the player's inventory and nearby
 * containers, before anything is removed. Create lists the required ingredients and gives each a
 * set of portions, taking from inventories in context order and never counting the same stack
 * twice. It returns null if any ingredient cannot be fully covered. StorageSources names the
 * containers the plan touches. Consume later removes one ingredient's portions when the game asks
 * to remove exactly that ingredient.
 */
using System;
using System.Collections.Generic;

namespace ValheimMods.Common.Crafting
{
    internal sealed class IngredientPlan
    {
        /// <summary>
        /// A Quality of -1 lets any quality match. Consumed marks an ingredient as already removed,
        /// so a repeated request cannot take it twice.
        /// </summary>
        private sealed class Ingredient
        {
            internal string Name { get; set; }
            internal int Quality { get; set; }
            internal int Amount { get; set; }
            internal bool Consumed { get; set; }
            internal List<Portion> Portions { get; } = new List<Portion>();
        }

        /// <summary>
        /// One slice of a stack: how many of Item to take from Inventory.
        /// </summary>
        private sealed class Portion
        {
            internal Inventory Inventory { get; set; }
            internal ItemDrop.ItemData Item { get; set; }
            internal int Amount { get; set; }
        }

        private readonly List<Ingredient> _ingredients = new List<Ingredient>();

        internal static IngredientPlan Create(
            CraftingContext context,
            Recipe recipe,
            int quality,
            int multiplier)
        {
            IngredientPlan plan = new IngredientPlan();

            // For one-of-several recipes only the chosen ingredient is planned. It uses the
            // quality of the representative stack FirstIngredient picked, so only stacks of that
            // quality are reserved.
            if (recipe.m_requireOnlyOneIngredient)
            {
                ItemDrop.ItemData representative = context.FirstIngredient(
                    recipe, quality, multiplier, out int amount, out int _);
                if (representative == null)
                {
                    return null;
                }
                plan._ingredients.Add(new Ingredient
                {
                    Name = representative.m_shared.m_name,
                    Quality = representative.m_quality,
                    Amount = amount
                });
            }
            else
            {
                CraftingStation station = context.LocalPlayer.GetCurrentCraftingStation();
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    // Skips requirements with no item and those whose m_upgraderResource differs
                    // from the station's m_upgrader, the same filter FirstIngredient applies.
                    if (requirement.m_resItem == null ||
                        station.m_upgrader != requirement.m_upgraderResource)
                    {
                        continue;
                    }

                    // checked makes an overflowing amount-times-multiplier throw instead of
                    // wrapping. Zero amounts need nothing and are skipped.
                    int required = checked(requirement.GetAmount(quality) * multiplier);
                    if (required <= 0)
                    {
                        continue;
                    }

                    plan._ingredients.Add(new Ingredient
                    {
                        Name = requirement.m_resItem.m_itemData.m_shared.m_name,
                        Quality = -1,
                        Amount = required
                    });
                }
            }

            // usage tracks how much of each stack earlier ingredients already claimed, so two
            // ingredients matching the same stack never reserve more than it holds.
            Dictionary<ItemDrop.ItemData, int> usage =
                new Dictionary<ItemDrop.ItemData, int>();
            foreach (Ingredient entry in plan._ingredients)
            {
                int remaining = entry.Amount;
                foreach (Inventory inventory in context.Inventories())
                {
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    {
                        if (!CraftingContext.Matches(item, entry.Name, entry.Quality, true))
                        {
                            continue;
                        }

                        usage.TryGetValue(item, out int used);
                        // Example: need 10 from a stack of 7 with 3 already used, so take =
                        // min(10, 4) = 4, leaving 6 to find in later stacks.
                        int take = Math.Min(remaining, item.m_stack - used);
                        if (take <= 0)
                        {
                            continue;
                        }

                        entry.Portions.Add(new Portion
                        {
                            Inventory = inventory,
                            Item = item,
                            Amount = take
                        });
                        usage[item] = used + take;
                        remaining -= take;
                    }
                }

                // Any shortfall fails the whole plan rather than returning a partial reservation.
                if (remaining > 0)
                {
                    return null;
                }
            }

            return plan;
        }

        internal List<Container> StorageSources(CraftingContext context)
        {
            HashSet<Inventory> inventories = new HashSet<Inventory>();
            foreach (Ingredient entry in _ingredients)
            {
                foreach (Portion portion in entry.Portions)
                {
                    inventories.Add(portion.Inventory);
                }
            }
            // Returns only containers from the context's list, in that list's order, that hold at
            // least one planned portion.
            return context.Containers.FindAll(container => inventories.Contains(container.GetInventory()));
        }

        /// <summary>
        /// A request must match an unconsumed ingredient by name, amount and quality, so the game
        /// has to ask for exactly what Create planned. Any other request, or one without
        /// world-level matching, throws.
        /// </summary>
        internal void Consume(string name, int amount, int quality, bool worldLevel)
        {
            Ingredient entry = _ingredients.Find(candidate =>
                !candidate.Consumed &&
                candidate.Name == name &&
                candidate.Amount == amount &&
                candidate.Quality == quality);
            if (entry == null || !worldLevel)
            {
                throw new InvalidOperationException(
                    $"Unexpected crafting consumption: {name}, amount {amount}, quality {quality}.");
            }

            // Every portion is checked before any is removed. A stack that shrank or vanished
            // since planning therefore aborts before this ingredient is touched.
            foreach (Portion portion in entry.Portions)
            {
                if (!portion.Inventory.ContainsItem(portion.Item) ||
                    portion.Item.m_stack < portion.Amount)
                {
                    throw new InvalidOperationException(
                        $"Reserved crafting ingredient changed: {name}.");
                }
            }

            foreach (Portion portion in entry.Portions)
            {
                if (!portion.Inventory.RemoveItem(portion.Item, portion.Amount))
                {
                    throw new InvalidOperationException(
                        $"Could not consume reserved crafting ingredient: {name}.");
                }
            }
            entry.Consumed = true;
        }
    }
}
