/*
 * Stand-in for the game's items, inventories, recipes, pieces and crafting stations: plain versions
 * of what the plug-ins call and patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        /// <summary>
        /// Every item shares this one 64 by 64 sprite, while the game returns each item's own icon.
        /// </summary>
        private static readonly Sprite s_icon = new(new Texture2D(64, 64) { name = "icon" }, new Rect(0, 0, 64, 64));

        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public GameObject? m_dropPrefab;

        public Sprite GetIcon() => s_icon;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxQuality = 1;
            public List<Piece> m_buildPieces = new();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds to a stack of the same item, quality and world level, else as a new stack.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Stacks grow without limit and the add never fails, unlike the game's inventory, a fixed
        // grid that caps each stack and rejects items when full.
        ItemDrop.ItemData? stack = m_inventory.FirstOrDefault(i => i.m_shared == item.m_shared && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel);
        if (stack == null) m_inventory.Add(item);
        else stack.m_stack += item.m_stack;
        return true;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    /// <summary>Takes up to amount from the matching stacks in order.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);
}

public class Recipe
{
    public ItemDrop m_item = null!;
    public int m_amount = 1;
    public CraftingStation? m_craftingStation;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
    public bool m_requireOnlyOneIngredient;
}

public class Piece : MonoBehaviour
{
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public class Requirement
    {
        public ItemDrop? m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;

        /// <summary>Quality level 1 or below is a new item; higher levels are upgrades.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
}
