using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using ValheimMods.Common.Crafting;
using Xunit;

namespace ValheimMods.Tests
{
    public sealed class CraftFromStorageTests : GameTest
    {
        private InventoryGui Gui => InventoryGui.instance;

        /// <summary>
        /// Adds a workbench and a Club recipe at it, with requirements written as Item:amount pairs
        /// joined by commas. It stands the player there and selects Club, which fills the rows. It
        /// returns Host.Recipes[0], which is this recipe only if no recipe was added before; C6
        /// adds Soup first and so reads the Club at index 1.
        /// </summary>
        private Recipe Workbench(string requirements, bool oneOf = false)
        {
            Do("station $piece_workbench", $"recipe Club $piece_workbench {requirements}{(oneOf ? " oneof" : "")}", "at $piece_workbench", "select Club");
            return Host.Recipes[0];
        }

        [Fact]
        public void C1_F1_PluginsLoadWithTheirSettingsAndUnloadWithoutLeavingPatches()
        {
            Assert.True(Logged("CraftFromStorage 1.0.1 loaded; non-food station crafting patches verified (20m storage radius)."));
            Assert.True(Logged("FarmFromStorage 1.0.0 loaded; Cultivator planting uses nearby owned storage (20m radius)."));
            foreach (string guid in new[] { "jalrivia.valheim.craftfromstorage", "jalrivia.valheim.farmfromstorage" })
                Assert.Contains("Storage radius = 20", File.ReadAllText(Path.Combine("BepInEx", "config", guid + ".cfg")));
            Assert.NotEmpty(Harmony.GetAllPatchedMethods());

            Host.Unload();

            // Harmony can still list a method after its patches are removed, so the check is that
            // no listed method keeps a patch owner.
            Assert.All(Harmony.GetAllPatchedMethods(), method => Assert.Empty(Harmony.GetPatchInfo(method).Owners));
        }

        [Fact]
        public void C1_AFailedRegistrationIsLoggedAndRethrown()
        {
            // Unloading frees the non-food slot, and the registration below takes it with false.
            // The last test shows that slot can't be held twice, so reloading the plug-in must
            // fail, log the error and skip its loaded line.
            Host.Unload();
            BepInEx.Logging.ManualLogSource.Written.Clear();
            using RecipeStorage other = RecipeStorage.Register(false, _ => { }, () => { }, _ => { }, _ => { }, () => true);

            Chainloader.Load(new[] { typeof(CraftFromStorage.CraftFromStoragePlugin).Assembly });

            Assert.True(Logged("CraftFromStorage: shared recipe-storage initialization failed"));
            Assert.True(Logged("Error loading [CraftFromStorage]"));
            Assert.False(Logged("CraftFromStorage 1.0.1 loaded"));
        }

        [Fact]
        public void C2_RequirementChecksAndRowsCountNearbyStorage()
        {
            // 4 Wood carried plus 6 in a chest 5m away make exactly 10, so the check passes and
            // the amount stays white, while 11 fails.
            Do("carry Wood 4", "chest near 5 Wood:6");
            Recipe recipe = Workbench("Wood:10");

            Assert.True(Player.HaveRequirements(recipe, false, 1));
            Assert.Equal(UnityEngine.Color.white, Gui.m_recipeRequirementList[0].transform.Find("res_amount")!.GetComponent<TMPro.TMP_Text>().color);
            recipe.m_resources[0].m_amount = 11;
            Assert.False(Player.HaveRequirements(recipe, false, 1));
        }

        [Fact]
        public void C2_OnlyAccessibleContainersWithinTheConfiguredRadiusCount()
        {
            // Only near, at 15m with 1 Wood, should count. far lies past the 20m default, open is
            // opened by the player, locked is made private and gone is destroyed.
            Do("chest far 25 Wood:10", "chest open 3 Wood:10", "chest locked 3 Wood:10", "chest gone 3 Wood:10", "chest near 15 Wood:1");
            Recipe recipe = Workbench("Wood:1");
            Do("open open");
            Host.Chests["locked"].m_privateChest = true;
            UnityEngine.Object.Destroy(Host.Chests["gone"].gameObject);
            Assert.True(Player.HaveRequirements(recipe, false, 1));
            recipe.m_resources[0].m_amount = 2;
            Assert.False(Player.HaveRequirements(recipe, false, 1));

            // At 30m, far's 10 Wood joins near's 1, so 2 is met. A radius of 0 reads back as 1,
            // which drops near at 15m, so even 1 Wood fails.
            Do("config CraftFromStorage 30");
            Assert.True(Player.HaveRequirements(recipe, false, 1));
            Do("config CraftFromStorage 0");
            Assert.Equal(1f, Chainloader.Plugins[0].Config["Storage", "Storage radius"].BoxedValue);
            recipe.m_resources[0].m_amount = 1;
            Assert.False(Player.HaveRequirements(recipe, false, 1));
        }

        [Fact]
        public void C3_CraftWaitsAFrameThenTakesInventoryFirstThenNearestContainers()
        {
            // 30 Wood is needed: the 4 carried, then all 20 from near at 5m, then 6 from far at
            // 10m, leaving far with 14.
            Do("carry Wood 4", "chest far 10 Wood:20", "chest near 5 Wood:20");
            Workbench("Wood:30");

            // After one frame both chests are reserved and nothing is taken yet; the next frame
            // finishes the craft and frees them.
            Do("craft", "frame");
            Assert.True(Host.Chests["near"].IsInUse() && Host.Chests["far"].IsInUse());
            Assert.Equal(4, Carried("Wood"));
            Do("frame");

            Assert.Equal(1, Carried("Club"));
            Assert.Equal(0, Carried("Wood"));
            Assert.Equal(0, Stored("near", "Wood"));
            Assert.Equal(14, Stored("far", "Wood"));
            Assert.False(Host.Chests["near"].IsInUse() || Host.Chests["far"].IsInUse());
        }

        [Fact]
        public void C4_APendingCraftRefusesPressesAndOpensAndCanBeCancelled()
        {
            Do("carry Wood 4", "chest near 5 Wood:20");
            Workbench("Wood:10");
            // While the craft is pending, both the second press and opening the reserved chest
            // show $msg_inuse.
            Do("craft", "frame", "craft", "open near");

            Assert.Equal(new[] { "$msg_inuse", "$msg_inuse" }, MessageHud.Shown);
            Assert.Null(Gui.m_currentContainer);

            Do("cancel", "frame 3");
            Assert.Equal(0, Carried("Club"));
            Assert.Equal(4, Carried("Wood"));
            Assert.Equal(20, Stored("near", "Wood"));
            Assert.False(Host.Chests["near"].IsInUse());
        }

        [Fact]
        public void C4_DestroyingAReservedContainerCancelsThePendingCraft()
        {
            Do("carry Wood 4", "chest near 5 Wood:20", "chest spare 6 Wood:20");
            Workbench("Wood:10");
            // spare alone would cover the need with the 4 carried, yet destroying the reserved
            // chest cancels the craft rather than drawing on spare.
            Do("craft", "frame", "destroy near", "frame 2");

            Assert.True(Logged("A container reserved for crafting was destroyed; the craft was cancelled."));
            Assert.Equal(0, Carried("Club"));
            Assert.Equal(4, Carried("Wood"));
            Assert.False(StorageCrafting.IsPending);
        }

        [Fact]
        public void C5_OneOfRecipesTakeTheLowestQualityWithEnoughCombinedStock()
        {
            // Ore allows qualities 1 and 2. Quality 1 makes 2 carried plus 3 stored, which is 5
            // and enough for 4, so it wins with amount 4. The craft takes the 2 carried and 2 from
            // the q1 stack, leaving stacks of 1, 10 and 9.
            Do("item Ore 2", "carry Ore 2 1", "chest near 5 Ore:3:1 Ore:10:2 Tin:9");
            Recipe recipe = Workbench("Ore:4,Tin:4", oneOf: true);

            ItemDrop.ItemData choice = Player.GetFirstRequiredItem(Player.GetInventory(), recipe, 1, out int amount, out int _, 1)!;
            Assert.Equal((1, 4), (choice.m_quality, amount));

            Do("craft", "frame 2");
            Assert.Equal(1, Carried("Club"));
            Assert.Equal(0, Carried("Ore"));
            Assert.Equal(new[] { 1, 10, 9 }, Host.Chests["near"].GetInventory().GetAllItems().Select(i => i.m_stack));
        }

        [Fact]
        public void C6_FoodStationsCheatsAndOtherPlayersAreLeftToTheGame()
        {
            // At the cauldron, a food station, the loaded plug-in ignores the chest. A client
            // registered with true counts it only while its using block lasts.
            Do("chest near 5 Wood:20", "station $piece_cauldron", "recipe Soup $piece_cauldron Wood:5", "at $piece_cauldron");
            Recipe soup = Host.Recipes[0];
            Assert.False(Player.HaveRequirements(soup, false, 1));
            using (RecipeStorage.Register(true, _ => { }, () => { }, _ => { }, _ => { }, () => true))
                Assert.True(Player.HaveRequirements(soup, false, 1));

            Do("leave");
            Workbench("Wood:5");
            Do("nocost on", "craft", "frame");
            Assert.Equal(1, Carried("Club"));
            Do("nocost off", "globalkey NoCraftCost on", "craft", "frame");
            Assert.Equal(2, Carried("Club"));
            Assert.Equal(20, Stored("near", "Wood"));

            // A player who is not the local player gets no storage counting at the same station,
            // and carries nothing.
            Player other = new UnityEngine.GameObject("other").AddComponent<Player>();
            other.m_currentStation = Player.m_currentStation;
            Assert.False(other.HaveRequirements(Host.Recipes[1], false, 1));
            UnityEngine.Object.Destroy(other.gameObject);
        }

        [Fact]
        public void RegisterRefusesASecondClientForOneStationCategory()
        {
            Assert.Throws<System.InvalidOperationException>(() =>
                RecipeStorage.Register(false, _ => { }, () => { }, _ => { }, _ => { }, () => true));
        }
    }
}
