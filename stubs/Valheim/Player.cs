/*
 * Stand-in for the game's characters and player: messages, inventory, requirement checks, crafting
 * resource use and piece placement, in plain versions of what the plug-ins call and patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool m_dead, m_teleporting, m_inCutscene;

    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;

    /// <summary>Shown messages are kept in MessageHud.Shown and printed.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite? icon = null, bool important = false)
    {
        MessageHud.Shown.Add(msg);
        Console.WriteLine($"[message {type}] {msg}");
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new();
    public ItemDrop.ItemData? m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData? GetRightItem() => m_rightItem;
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player? m_localPlayer;
    public long m_playerID = 1;
    public CraftingStation? m_currentStation;
    public bool m_noPlacementCost;
    public Piece? m_buildPiece;
    public readonly List<Piece> m_placedPieces = new();

    public bool PlacementCostDisabled => m_noPlacementCost;

    public long GetPlayerID() => m_playerID;
    public CraftingStation? GetCurrentCraftingStation() => m_currentStation;
    public bool NoCostCheat() => m_noPlacementCost;
    /// <summary>
    /// Only death, cutscenes, teleporting and the menu block input here; the game's check also
    /// covers screens such as chat, the console and the inventory.
    /// </summary>
    public bool TakeInput() => !IsDead() && !InCutscene() && !IsTeleporting() && !Menu.IsVisible();

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        // Only the station's name is compared; the game also requires the station's level to reach
        // the recipe's minimum.
        if (recipe.m_craftingStation != null && GetCurrentCraftingStation()?.m_name != recipe.m_craftingStation.m_name) return false;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    /// <summary>Counts each requirement in the inventory; for a one-of recipe any one suffices.</summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        // With discover set, this stub always answers true, while the game checks whether the
        // player has discovered the materials.
        if (discover) return true;
        foreach (Piece.Requirement requirement in Used(piece.m_resources))
        {
            bool enough = m_inventory.CountItems(requirement.m_resItem!.m_itemData.m_shared.m_name) >= requirement.GetAmount(qualityLevel) * amount;
            if (piece.m_requireOnlyOneIngredient && enough) return true;
            if (!piece.m_requireOnlyOneIngredient && !enough) return false;
        }
        return !piece.m_requireOnlyOneIngredient;
    }

    /// <summary>The first requirement that the inventory covers at one quality, lowest quality first.</summary>
    public ItemDrop.ItemData? GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (Piece.Requirement requirement in Used(recipe.m_resources))
        {
            ItemDrop.ItemData.SharedData shared = requirement.m_resItem!.m_itemData.m_shared;
            int needed = requirement.GetAmount(qualityLevel) * craftMultiplier;
            for (int quality = 0; quality <= shared.m_maxQuality; quality++)
            {
                if (inventory.CountItems(shared.m_name, quality) < needed) continue;
                amount = needed;
                extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                return inventory.GetAllItems().First(item => item.m_shared.m_name == shared.m_name && item.m_quality == quality);
            }
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in Used(requirements))
        {
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem!.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // The IsKnown and CanAlmostBuild modes always pass here, where the game checks the
        // player's known materials for them.
        if (mode != RequirementMode.CanBuild || PlacementCostDisabled || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
        return Used(piece.m_resources).All(r => m_inventory.CountItems(r.m_resItem!.m_itemData.m_shared.m_name) >= r.GetAmount(0));
    }

    public bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        // Nothing about the placement spot is checked; the copy keeps the prefab's position and
        // has no parent.
        m_placedPieces.Add(Instantiate(piece.gameObject, null!).GetComponent<Piece>());
        if (!PlacementCostDisabled && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) ConsumeResources(piece.m_resources, 0, -1);
        return true;
    }

    /// <summary>Places the selected piece when the attack button went down this frame.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (takeInput && m_buildPiece != null && ZInput.GetButtonDown("Attack")) TryPlacePiece(m_buildPiece);
    }

    /// <summary>
    /// A requirement counts where the station's upgrader flag equals its upgrader-resource flag;
    /// with no station, only non-upgrader requirements count.
    /// </summary>
    private IEnumerable<Piece.Requirement> Used(Piece.Requirement[] requirements)
    {
        CraftingStation? station = GetCurrentCraftingStation();
        return requirements.Where(r => r.m_resItem != null && (station == null ? !r.m_upgraderResource : station.m_upgrader == r.m_upgraderResource));
    }
}

public class PlayerController : MonoBehaviour
{
    public bool TakeInput() => !Menu.IsVisible();
}
