using System;
using System.Collections.Generic;

namespace ValheimMods.Common.Crafting
{
    sealed class IngredientPlan
    {
        readonly List<Ingredient> _ingredients = new List<Ingredient>();

        internal static IngredientPlan Create(CraftingContext context, Recipe recipe,
            int quality, int multiplier)
        {
            var plan = new IngredientPlan();
            int exactAmount = 0, extraAmount = 0;
            if (recipe.m_requireOnlyOneIngredient)
            {
                var source = context.FirstIngredient(recipe, quality,
                    multiplier, out exactAmount, out extraAmount);
                if (source == null) return null;
                plan._ingredients.Add(new Ingredient
                {
                    Name = source.m_shared.m_name,
                    Quality = source.m_quality,
                    Amount = exactAmount
                });
            }
            else
            {
                var station = context.LocalPlayer.GetCurrentCraftingStation();
                foreach (var requirement in recipe.m_resources)
                {
                    if (requirement.m_resItem == null
                        || station.m_upgrader != requirement.m_upgraderResource) continue;
                    int requested = checked(requirement.GetAmount(quality) * multiplier);
                    if (requested > 0)
                        plan._ingredients.Add(new Ingredient
                        {
                            Name = requirement.m_resItem.m_itemData.m_shared.m_name,
                            Quality = -1,
                            Amount = requested
                        });
                }
            }

            var reserved = new Dictionary<ItemDrop.ItemData, int>();
            foreach (var ingredient in plan._ingredients)
            {
                int remaining = ingredient.Amount;
                foreach (var inventory in context.Inventories())
                    foreach (var item in inventory.GetAllItems())
                    {
                        if (!CraftingContext.Matches(item, ingredient.Name,
                            ingredient.Quality, true)) continue;
                        reserved.TryGetValue(item, out int already);
                        int take = Math.Min(remaining, item.m_stack - already);
                        if (take <= 0) continue;
                        ingredient.Portions.Add(new Portion
                        {
                            Inventory = inventory,
                            Item = item,
                            Amount = take
                        });
                        reserved[item] = already + take;
                        remaining -= take;
                    }
                if (remaining > 0) return null;
            }
            return plan;
        }

        internal List<Container> StorageSources(CraftingContext context)
        {
            var inventories = new HashSet<Inventory>();
            foreach (var ingredient in _ingredients)
                foreach (var portion in ingredient.Portions)
                    inventories.Add(portion.Inventory);
            return context.Containers.FindAll(container =>
                inventories.Contains(container.GetInventory()));
        }

        internal void Consume(string name, int amount, int quality, bool worldLevel)
        {
            var ingredient = _ingredients.Find(entry => !entry.Consumed
                && entry.Name == name && entry.Amount == amount && entry.Quality == quality);
            if (ingredient == null || !worldLevel)
                throw new InvalidOperationException(
                    $"Unexpected crafting consumption: {name}, amount {amount}, quality {quality}.");

            foreach (var portion in ingredient.Portions)
                if (!portion.Inventory.ContainsItem(portion.Item)
                    || portion.Item.m_stack < portion.Amount)
                    throw new InvalidOperationException(
                        $"Reserved crafting ingredient changed: {name}.");

            // Portions are removed only after the complete set is verified.
            foreach (var portion in ingredient.Portions)
                if (!portion.Inventory.RemoveItem(portion.Item, portion.Amount))
                    throw new InvalidOperationException(
                        $"Could not consume reserved crafting ingredient: {name}.");
            ingredient.Consumed = true;
        }

        sealed class Ingredient
        {
            internal string Name { get; set; }
            internal int Quality { get; set; }
            internal int Amount { get; set; }
            internal bool Consumed { get; set; }
            internal List<Portion> Portions { get; } = new List<Portion>();
        }

        sealed class Portion
        {
            internal Inventory Inventory { get; set; }
            internal ItemDrop.ItemData Item { get; set; }
            internal int Amount { get; set; }
        }
    }
}
