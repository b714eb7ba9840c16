/*
 * Tests for planting with the Cultivator from nearby storage, run through host commands and
 * through the placement storage types directly. They cover a load refused beside an older
 * BuildFromStorage, and which stocks a placement takes and in what order. They also cover the
 * carried:stored counts on build menu rows, and how scopes, plans and reservations nest and
 * release.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ValheimMods.Common.Placement;
using Xunit;

namespace ValheimMods.Tests
{
    public sealed class FarmFromStorageTests : GameTest
    {
        /// <summary>
        /// Returns an empty string when the row lacks the child, so an empty result covers both a
        /// missing label and a blank one.
        /// </summary>
        private string Row(int index, string child) => Hud.instance.m_requirementItems[index].transform.Find(child)?.GetComponent<TMP_Text>().text ?? "";

        [Fact]
        public void F1_RegistrationRefusesAnOlderBuildFromStorage()
        {
            Host.Unload();
            BepInEx.Logging.ManualLogSource.Written.Clear();
            // A postfix on Inventory.CountItems under the BuildFromStorage Harmony ID is all that
            // stands in for the older mod. The finally block removes it, since patches are
            // process-wide.
            Harmony older = new("jalrivia.valheim.buildfromstorage");
            older.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.CountItems)), postfix: new HarmonyMethod(typeof(FarmFromStorageTests), nameof(Counted)));
            try
            {
                Chainloader.Load(new[] { typeof(FarmFromStorage.FarmFromStoragePlugin).Assembly });

                Assert.True(Logged("Error loading [FarmFromStorage]: An older BuildFromStorage is installed."));
                Assert.False(Logged("FarmFromStorage 1.0.0 loaded"));
            }
            finally
            {
                older.UnpatchAll(older.Id);
            }
        }

        private static void Counted() { }

        [Fact]
        public void F2_PlantingTakesCarriedItemsThenOwnedContainers()
        {
            // Sapling needs 5 Seeds. It takes 2 carried, 2 from near at 3m and 1 from far at 6m,
            // leaving 9. The chest at 1m holding 50 is owned by another player and stays
            // untouched.
            Do("piece Sapling Cultivator Seeds:5", "equip Cultivator", "carry Seeds 2", "chest near 3 Seeds:2", "chest other 1 other Seeds:50", "chest far 6 Seeds:10", "build Sapling");

            Assert.True(Player.HaveRequirements(Host.Pieces["Sapling"], Player.RequirementMode.CanBuild));
            Do("place");

            Assert.Single(Player.m_placedPieces);
            Assert.Equal((0, 0, 9, 50), (Carried("Seeds"), Stored("near", "Seeds"), Stored("far", "Seeds"), Stored("other", "Seeds")));
            Assert.DoesNotContain(Host.Chests.Values, chest => chest.IsInUse());
        }

        [Fact]
        public void F2_ShortStockNoClientAndFreePlacementTakeNothingFromStorage()
        {
            // near holds 4 of the 5 Seeds needed, and a direct TryPlacePiece inside a placement
            // scope refuses and logs.
            Do("piece Sapling Cultivator Seeds:5", "piece Wall Hammer Wood:2", "chest near 3 Seeds:4 Wood:10", "equip Cultivator", "build Sapling");
            PlacementStorageContext.ScopeToken scope = PlacementStorageContext.BeginPlacement(Player);
            Assert.False(Player.TryPlacePiece(Host.Pieces["Sapling"]));
            PlacementStorageContext.End(scope);
            Assert.True(Logged("Placement resources changed before placement; the piece was not placed."));

            // Hammer pieces get no storage: the chest's 10 Wood would cover Wood:2, yet the game
            // reports a missing requirement.
            Do("equip Hammer", "build Wall", "place");
            Assert.Contains("$msg_missingrequirement", MessageHud.Shown);

            Do("nocost on", "equip Cultivator", "build Sapling", "place");
            Assert.Single(Player.m_placedPieces);
            Assert.Equal((4, 10), (Stored("near", "Seeds"), Stored("near", "Wood")));
        }

        [Fact]
        public void F3_BuildMenuShowsCarriedAndStoredCountsAndRefreshesOnOpen()
        {
            Do("piece Turnip Cultivator Seeds:2,Stone:1", "piece Sapling Cultivator Seeds:5", "equip Cultivator", "carry Seeds 2", "chest near 3 Seeds:7 Stone:1");
            Do("build Turnip");
            Transform amount = Hud.instance.m_requirementItems[1].transform.Find("res_amount")!;
            // The Stone row reads :1, with nothing carried before the colon and 1 stored after it.
            // Its amount text is raised above -20.
            Assert.Equal(":1", Row(1, "jalrivia_res_counts_raised"));
            Assert.True(((RectTransform)amount).anchoredPosition.y > -20);
            Assert.Equal(1, Hud.instance.m_fullStatusUpdates);

            // Switching to Sapling with the menu shown rewrites row 0 as 2:7 and clears the unused
            // row 1, putting its amount back at -20. No further full status update is run.
            Do("build Sapling");
            Assert.Equal("2:7", Row(0, "jalrivia_res_counts_raised"));
            Assert.True(Hud.instance.m_requirementItems[0].transform.Find("res_name")!.GetComponent<TMP_Text>().enableAutoSizing);
            Assert.Equal("", Row(1, "jalrivia_res_counts_raised"));
            Assert.Equal(-20, ((RectTransform)amount).anchoredPosition.y);
            Assert.Equal(1, Hud.instance.m_fullStatusUpdates);

            // Hiding the menu and showing it again through the build command runs a second full
            // update.
            Do("buildmenu off", "build Sapling");
            Assert.Equal(2, Hud.instance.m_fullStatusUpdates);
        }

        [Fact]
        public void ResourcePlanSharesCarriedItemsFirstAndRefusesChangedStorage()
        {
            // 10 Seeds are needed: 4 carried, then 3 from a at 3m and 3 of b's 8 at 6m.
            Do("piece Sapling Cultivator Seeds:10", "equip Cultivator", "carry Seeds 4", "chest a 3 Seeds:3", "chest b 6 Seeds:8");
            PlacementStorageContext.ScopeToken token = PlacementStorageContext.BeginPlacement(Player);
            PlacementStorageContext.Scope scope = token.Scope;
            PlacementResourcePlan plan = PlacementResourcePlan.Create(scope, Host.Pieces["Sapling"].m_resources, 0, -1, 1)!;
            Assert.Equal(new[] { Host.Chests["a"], Host.Chests["b"] }, plan.StorageContainers);
            Assert.True(plan.ValidateStorage(scope));

            // b now has 2 of its planned 3, so validation fails. Consuming throws without first
            // taking a's Seeds.
            Host.Chests["b"].GetInventory().RemoveItem("$item_seeds", 6);
            Assert.False(plan.ValidateStorage(scope));
            Assert.Throws<System.InvalidOperationException>(() => plan.ConsumeStorage(scope));
            Assert.Equal(3, Stored("a", "Seeds"));
            PlacementStorageContext.End(token);
        }

        [Fact]
        public void ARequirementCheckInsideAPlacementScopeKeepsItsReservations()
        {
            Do("piece Sapling Cultivator Seeds:5", "equip Cultivator", "chest a 3 Seeds:9");
            PlacementStorageContext.ScopeToken placement = PlacementStorageContext.BeginPlacement(Player);
            Assert.True(placement.Scope.TryReserve(PlacementResourcePlan.Create(placement.Scope, Host.Pieces["Sapling"].m_resources, 0, -1, 1)!));

            // A requirement check begun inside the placement reuses its scope. The count shows all
            // 9 stored Seeds, although nothing is carried and 5 are reserved.
            PlacementStorageContext.ScopeToken check = PlacementStorageContext.BeginRequirements(Player);
            Assert.Same(placement.Scope, check.Scope);
            Assert.Equal(9, Player.GetInventory().CountItems("$item_seeds"));
            PlacementStorageContext.End(check);

            Assert.Same(placement.Scope, PlacementStorageContext.Current);
            Assert.True(Host.Chests["a"].IsInUse());
            PlacementStorageContext.End(placement);
            Assert.False(Host.Chests["a"].IsInUse());
            Assert.Null(PlacementStorageContext.Current);
        }
    }
}
