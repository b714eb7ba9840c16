/*
 * Hooks the game's build flow so nearby storage counts as building material. Container creation
 * and destruction keep the registry current. Placement and requirement checks each open a context
 * scope, inside which the player's item counts include accessible chests. A planning step before
 * placing reserves chest stock, and the plan is consumed after the game takes carried items. The
 * build menu shows carried and stored counts beside each requirement.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMods.Common.Placement
{
    /// <summary>
    /// A postfix runs after Awake has set the container up, so every container created later is
    /// registered without a scene scan.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerCreatedPatch
    {
        [HarmonyPostfix]
        private static void AfterAwake(Container __instance)
        {
            PlacementStorage.Registry.Add(__instance);
        }
    }

    /// <summary>
    /// A prefix, so the container leaves the registry before the destroy logic runs.
    /// </summary>
    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class ContainerDestroyedPatch
    {
        [HarmonyPrefix]
        private static void BeforeDestroy(Container __instance)
        {
            PlacementStorage.Registry.Remove(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement", new Type[] {typeof(bool), typeof(float)})]
    internal static class PlacementContextPatch
    {
        [HarmonyPrefix]
        private static void BeforePlacement(Player __instance, out PlacementStorageContext.ScopeToken __state)
        {
            // The token passes through Harmony's __state to the finalizer, which ends exactly the
            // scope this call opened.
            __state = PlacementStorageContext.BeginPlacement(__instance);
        }

        // The finalizer clears the explicit scope and deliberately does not
        // alter the original exception behavior.
        [HarmonyFinalizer]
        private static Exception AfterPlacement(Exception __exception, PlacementStorageContext.ScopeToken __state)
        {
            PlacementStorageContext.End(__state);
            // Returning the incoming exception leaves the game's exception behavior as it was, and
            // returns null when nothing was thrown.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources", new Type[] {typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int)})]
    internal static class PlacementCostConsumePatch
    {
        [HarmonyPostfix]
        private static void AfterConsumeResources(Player __instance)
        {
            PlacementStorageContext.Scope context = PlacementStorageContext.Current;
            // A postfix, so storage is taken only after the game has already taken the carried
            // items. The player check keeps another player's consumption from using this scope.
            if (context != null && context.Player == __instance)
                context.ConsumeStorage();
        }
    }

    [HarmonyPatch(typeof(Inventory), "CountItems", new Type[] {typeof(string), typeof(int), typeof(bool)})]
    internal static class PlacementCostCountPatch
    {
        [HarmonyPostfix]
        private static void IncludeStorage(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            PlacementStorageContext.Scope context = PlacementStorageContext.Current;
            // Adds storage only inside a requirement check, only for the scoped player's own
            // inventory, and never while planning or display code has suppressed it. Other
            // inventories and other callers see unchanged counts.
            if (context == null
                || context.RequirementCheckDepth == 0
                || context.SuppressCountAugmentation
                || __instance != context.Player.GetInventory())
                return;

            foreach (Container container in context.Containers)
            {
                if (!context.IsAccessible(container))
                    continue;
                Inventory inventory = container.GetInventory();
                if (inventory != null)
                    __result = checked(__result + inventory.CountItems(name, quality, matchWorldLevel));
            }
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece", new Type[] {typeof(Piece)})]
    internal static class PlacementCostPlanPatch
    {
        [HarmonyPrefix]
        private static bool BeforePlacePiece(Player __instance, Piece piece, ref bool __result)
        {
            PlacementStorageContext.Scope context = PlacementStorageContext.Current;
            // Returning true lets the game place the piece as usual. Placement with costs
            // disabled, or with the piece's free-build key set, takes nothing from storage.
            if (context == null
                || context.Player != __instance
                || piece == null
                || __instance.PlacementCostDisabled
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
                return true;

            // Quality level 0, item quality -1 and multiplier 1 are the values this call passes
            // for a single build placement.
            PlacementResourcePlan plan = PlacementResourcePlan.Create(
                context, piece.m_resources, 0, -1, 1);
            // A null plan means the materials no longer cover the cost. Setting __result to false
            // and returning false makes the placement fail without running the game's own method.
            if (plan == null)
            {
                context.Client.LogWarning("Placement resources changed before placement; the piece was not placed.");
                __result = false;
                return false;
            }
            // When carried items cover everything, nothing is reserved and the game runs alone.
            if (!plan.UsesStorage)
                return true;

            // Reserve the planned storage for the rest of the vanilla placement.
            if (!context.TryReserve(plan))
            {
                context.Client.LogWarning("Nearby storage became unavailable before placement; the piece was not placed.");
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateBuild")]
    internal static class PlacementMenuPatch
    {
        private static Hud _lastHud;
        private static PlacementStorage _lastClient;

        [HarmonyPrefix]
        private static void BeforeUpdateBuild(Hud __instance, Player player, ref bool forceUpdateAllBuildStatuses)
        {
            PlacementStorage client;
            // When the build menu is hidden or the player has no matching client, tracking is
            // reset, so the next time the menu opens it forces a refresh.
            if (__instance.m_buildUi == null || !__instance.m_buildUi.gameObject.activeSelf
                || !PlacementStorage.TryGetClient(player, out client) || !client.IsCultivator)
            {
                _lastHud = null;
                _lastClient = null;
                return;
            }

            // Force one full status refresh when the menu or client changes;
            // ordinary refreshes do not force.
            if (_lastHud != __instance || _lastClient != client)
            {
                forceUpdateAllBuildStatuses = true;
                _lastHud = __instance;
                _lastClient = client;
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class PlacementPieceInfoPatch
    {
        /// <summary>
        /// The scope opened by the current SetupPieceInfo call. Requirement rows are filled only
        /// while it is also the current context scope.
        /// </summary>
        internal static PlacementStorageContext.Scope DisplayScope { get; private set; }

        [HarmonyPrefix]
        private static void BeforePieceInfo(Hud __instance, out PlacementPieceInfoState __state)
        {
            // Clears every row first, so counts from the previously selected piece don't stay on
            // rows this piece does not use.
            RequirementAmountText.ClearAll(__instance.m_requirementItems);
            PlacementStorageContext.ScopeToken token = PlacementStorageContext.BeginRequirements(Player.m_localPlayer);
            // The previous DisplayScope is saved, so nested calls put back the outer scope instead
            // of leaving null.
            __state = new PlacementPieceInfoState(token, DisplayScope);
            DisplayScope = token == null ? null : token.Scope;
        }

        [HarmonyFinalizer]
        private static Exception AfterPieceInfo(Exception __exception, PlacementPieceInfoState __state)
        {
            if (__state != null)
            {
                // Restores the display scope before ending the token, so no finished scope is left
                // visible.
                DisplayScope = __state.PreviousDisplayScope;
                PlacementStorageContext.End(__state.Token);
            }
            return __exception;
        }
    }

    internal sealed class PlacementPieceInfoState
    {
        internal PlacementPieceInfoState(PlacementStorageContext.ScopeToken token, PlacementStorageContext.Scope previousDisplayScope)
        {
            Token = token;
            PreviousDisplayScope = previousDisplayScope;
        }

        internal PlacementStorageContext.ScopeToken Token { get; }
        internal PlacementStorageContext.Scope PreviousDisplayScope { get; }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class PlacementRequirementDisplayPatch
    {
        [HarmonyPrefix]
        private static void ClearStorageAmount(Transform elementRoot)
        {
            RequirementAmountText.Clear(elementRoot);
        }

        [HarmonyPostfix]
        private static void ShowStorageAmount(Transform elementRoot, Piece.Requirement req, Player player, bool __result)
        {
            PlacementStorageContext.Scope context = PlacementPieceInfoPatch.DisplayScope;
            // Runs only when the game showed this row and the row belongs to the scope opened for
            // this piece info and this player.
            if (!__result || context == null || context != PlacementStorageContext.Current
                || context.Player != player || req == null || req.m_resItem == null)
                return;

            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int carried;
            int stored = 0;
            bool previous = context.SuppressCountAugmentation;
            // Suppressing the augmentation keeps carried as the real carried count, because the
            // requirements scope would otherwise add storage into it.
            context.SuppressCountAugmentation = true;
            try
            {
                carried = player.GetInventory().CountItems(name, -1, true);
                foreach (Container candidate in context.Containers)
                {
                    Inventory inventory = candidate.GetInventory();
                    if (inventory != null && context.IsAccessible(candidate))
                        stored = checked(stored + inventory.CountItems(name, -1, true));
                }
            }
            finally
            {
                context.SuppressCountAugmentation = previous;
            }
            // Shows the counts in the raised label and fits the name; when both counts are zero
            // the row is left blank.
            RequirementAmountText.Apply(elementRoot, carried, stored, true, true);
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] {typeof(Piece), typeof(Player.RequirementMode)})]
    internal static class PlacementRequirementPatch
    {
        // Only CanBuild checks open a requirements scope, so only those see storage counts. Other
        // modes get a null token and stay personal.
        [HarmonyPrefix]
        private static void BeforeRequirementCheck(Player __instance, Player.RequirementMode mode, out PlacementStorageContext.ScopeToken __state)
        {
            // Only build checks count nearby storage; other requirement modes
            // stay personal.
            __state = mode == Player.RequirementMode.CanBuild
                ? PlacementStorageContext.BeginRequirements(__instance)
                : null;
        }

        [HarmonyFinalizer]
        private static Exception AfterRequirementCheck(Exception __exception, PlacementStorageContext.ScopeToken __state)
        {
            // Ends the scope even when the check throws, and passes on the original exception
            // unchanged.
            PlacementStorageContext.End(__state);
            return __exception;
        }
    }
}
