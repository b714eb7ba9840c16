/*
 * Checks shared library rules on the scripted host. These cover radius clamping, which containers
 * are reachable, pruning destroyed containers, ingredient planning and consumption across carried
 * items and chests, and the requirement amount label on HUD rows. Context builds a workbench
 * recipe from a requirement string and a crafting context over every host chest, with storage
 * counts enabled.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using ValheimMods.Common;
using ValheimMods.Common.Crafting;
using Xunit;

namespace ValheimMods.Tests
{
    public sealed class LibraryRuleTests : GameTest
    {
        [Theory]
        [InlineData(float.NaN, 20f)]
        [InlineData(0.2f, 1f)]
        [InlineData(150f, 100f)]
        public void StorageRangeClampsTheRadius(float radius, float expected)
        {
            // NaN falls back to 20, values below 1 rise to 1 and values above 100 fall to 100.
            Assert.Equal(expected, StorageRange.Clamp(radius));
        }

        [Fact]
        public void ContainerAccessFollowsRangeUseAndOwnership()
        {
            Do("chest edge 20", "chest beyond 20.5", "chest busy 3", "chest other 3 other", "chest mine 3");
            // A chest exactly 20 away is inside range 20 and one at 20.5 is outside, so the bound
            // is inclusive.
            Assert.True(ContainerRegistry.IsAccessible(Host.Chests["edge"], Player, 20f));
            Assert.False(ContainerRegistry.IsAccessible(Host.Chests["beyond"], Player, 20f));

            Host.Chests["busy"].SetInUse(true);
            Assert.False(ContainerRegistry.IsAccessible(Host.Chests["busy"], Player, 20f));
            // A chest marked in use is refused unless reserved containers are allowed.
            Assert.True(ContainerRegistry.IsAccessible(Host.Chests["busy"], Player, 20f, allowReserved: true));

            Host.Chests["other"].m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
            Host.Chests["mine"].m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
            // With the shared in-use flag set on both chests, the one created with the other owner
            // is refused and the player's own chest stays accessible.
            Assert.False(ContainerRegistry.IsAccessible(Host.Chests["other"], Player, 20f));
            Assert.True(ContainerRegistry.IsAccessible(Host.Chests["mine"], Player, 20f));
        }

        [Fact]
        public void PruneDestroyedDropsDestroyedContainersAndReportsThem()
        {
            Do("chest a 3", "chest b 3");
            ContainerRegistry registry = new();
            registry.Initialize();
            UnityEngine.Object.Destroy(Host.Chests["a"].gameObject);
            List<Container> reported = new();

            registry.PruneDestroyed(reported.Add);

            // The destroyed chest is reported through the callback and removed; only b remains.
            Assert.Equal(new[] { Host.Chests["a"] }, reported);
            Assert.Equal(new[] { Host.Chests["b"] }, registry.Containers);
        }

        private CraftingContext Context(string requirements, out Recipe recipe)
        {
            Do("station $piece_workbench", $"recipe Club $piece_workbench {requirements}", "at $piece_workbench");
            recipe = Host.Recipes[0];
            return new CraftingContext(Player, new List<Container>(Host.Chests.Values)) { IncludeStorageCounts = true };
        }

        [Fact]
        public void IngredientPlanNeverCountsOneStackTwice()
        {
            Do("carry Wood 2", "chest a 3 Wood:3");
            using CraftingContext context = Context("Wood:3,Wood:3", out Recipe recipe);
            // Two Wood:3 requirements need six, but two carried plus three stored make five, so no
            // plan is made and no stack is counted twice.
            Assert.Null(IngredientPlan.Create(context, recipe, 1, 1));

            Host.Chests["a"].GetInventory().AddItem(new ItemDrop.ItemData { m_shared = Host.Items["Wood"].m_itemData.m_shared, m_stack = 1 });
            IngredientPlan plan = IngredientPlan.Create(context, recipe, 1, 1)!;
            // One more wood in the chest makes six, and the plan draws on chest a.
            Assert.Equal(new[] { Host.Chests["a"] }, plan.StorageSources(context));
        }

        [Fact]
        public void ConsumeRefusesUnplannedOrChangedRequests()
        {
            Do("carry Wood 2", "chest a 3 Wood:3");
            using CraftingContext context = Context("Wood:4", out Recipe recipe);
            IngredientPlan plan = IngredientPlan.Create(context, recipe, 1, 1)!;
            Assert.Throws<InvalidOperationException>(() => plan.Consume("$item_wood", 3, -1, true));
            // A smaller amount, or the planned amount with the final flag cleared, does not match
            // the plan and throws.
            Assert.Throws<InvalidOperationException>(() => plan.Consume("$item_wood", 4, -1, false));

            Host.Chests["a"].GetInventory().RemoveItem("$item_wood", 2);
            // With one stored plus two carried, four cannot be met, so consume throws and the
            // carried wood is left untouched at two.
            Assert.Throws<InvalidOperationException>(() => plan.Consume("$item_wood", 4, -1, true));
            Assert.Equal(2, Carried("Wood"));
        }

        [Theory]
        [InlineData(3, 0, "3:")]
        [InlineData(0, 5, ":5")]
        [InlineData(0, 0, "")]
        public void CountsShowEachPositiveSide(int carried, int stored, string expected)
        {
            // Each positive side is shown around a colon; zero on both sides gives an empty
            // string.
            Assert.Equal(expected, RequirementAmountText.FormatCounts(carried, stored));
        }

        [Fact]
        public void ClearRestoresTheLayoutThatApplyChanged()
        {
            Transform row = Hud.instance.m_requirementItems[0].transform;
            TMP_Text name = row.Find("res_name")!.GetComponent<TMP_Text>();
            RectTransform amount = (RectTransform)row.Find("res_amount")!;
            Vector2 start = amount.anchoredPosition;

            RequirementAmountText.Apply(row, 2, 7, true, true);
            // Applying twice must not compound the layout shift, because Clear still restores the
            // start position.
            RequirementAmountText.Apply(row, 2, 7, true, true);
            Assert.Equal("2:7", RequirementAmountText.FindLabel(row)!.text);
            Assert.True(name.enableAutoSizing);

            RequirementAmountText.Clear(row);
            Assert.Equal(start, amount.anchoredPosition);
            Assert.False(name.enableAutoSizing);
            Assert.Equal((36f, TextWrappingModes.Normal), (name.fontSize, name.textWrappingMode));
            // Clear empties the label text but the label stays on the row.
            Assert.Equal("", RequirementAmountText.FindLabel(row)!.text);
        }
    }
}
