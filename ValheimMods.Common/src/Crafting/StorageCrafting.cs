/*
 * The craft-from-storage transaction. Craft plans the recipe over a fresh snapshot of nearby
 * storage, reserves the containers the plan uses and waits one frame; then the game's own
 * DoCrafting runs inside a reserved context, where each removal from the player's inventory
 * consumes the planned portions. Cancel, or a reserved container that disappears, ends a pending
 * craft before anything is taken. No CraftingContext stays Current across the frame's wait.
 */
using System.Collections;
using System.Collections.Generic;

namespace ValheimMods.Common.Crafting
{
    internal static class StorageCrafting
    {
        private static Player _player;
        private static List<Container> _snapshot;
        private static IngredientPlan _plan;
        private static List<Container> _sources;

        internal static bool IsPending => _plan != null;
        internal static bool IsExecuting { get; private set; }

        internal static IEnumerator Craft(InventoryGui gui, Player player)
        {
            Recipe recipe = gui.m_craftRecipe;
            int quality = gui.m_craftUpgradeItem != null ? gui.m_craftUpgradeItem.m_quality + 1 : 1;
            int multiplier = gui.m_multiCraftAmount;

            List<Container> snapshot = new List<Container>(NearbyStorage.Find(player, refresh: true));
            IngredientPlan plan;
            List<Container> sources;
            using (CraftingContext context = new CraftingContext(player, snapshot) { IncludeStorageCounts = true })
            {
                plan = IngredientPlan.Create(context, recipe, quality, multiplier);
                sources = plan?.StorageSources(context);
            }
            if (plan == null)
            {
                RecipeStorage.LogWarning("Crafting resources changed before crafting; nothing was crafted.");
                RecipeStorage.FinishCraft();
                yield break;
            }

            foreach (Container source in sources)
            {
                source.m_inUse = true;
            }
            _player = player;
            _snapshot = snapshot;
            _plan = plan;
            _sources = sources;

            yield return null;

            // Cancel or Forget has dropped the craft, or a newer one has replaced it.
            if (_plan != plan)
            {
                yield break;
            }

            try
            {
                using (new CraftingContext(player, snapshot) { Reserved = true, Plan = plan, IncludeStorageCounts = true })
                {
                    IsExecuting = true;
                    gui.DoCrafting(player);
                }
            }
            finally
            {
                IsExecuting = false;
                Release();
                RecipeStorage.FinishCraft();
            }
        }

        internal static void Cancel()
        {
            if (!IsPending || IsExecuting)
            {
                return;
            }
            Release();
            RecipeStorage.FinishCraft();
        }

        internal static void Clear()
        {
            Cancel();
            IsExecuting = false;
        }

        internal static void Forget(Container container)
        {
            if (!IsPending)
            {
                return;
            }
            _snapshot.Remove(container);
            if (_sources.Contains(container) && !IsExecuting)
            {
                RecipeStorage.LogWarning("A container reserved for crafting was destroyed; the craft was cancelled.");
                Cancel();
            }
        }

        internal static bool IsBusy(Container container)
        {
            return IsPending && _sources.Contains(container);
        }

        internal static void PrepareManualOpen(Container container, Humanoid character, bool hold)
        {
            if (IsPending && !hold && character == _player)
            {
                _snapshot.Remove(container);
            }
        }

        /// <summary>
        /// Frees the reserved containers that still exist and drops the pending craft.
        /// </summary>
        private static void Release()
        {
            foreach (Container source in _sources)
            {
                if (source != null)
                {
                    source.m_inUse = false;
                }
            }
            _player = null;
            _snapshot = null;
            _plan = null;
            _sources = null;
        }
    }
}
