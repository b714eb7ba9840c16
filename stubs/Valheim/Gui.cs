/*
 * Stand-in for the game's inventory screen (crafting panel and requirement rows) and the build
 * HUD: plain versions of what the plug-ins call and patch.
 */
using System;
using TMPro;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance = null!;
    public Recipe? m_craftRecipe;
    public RecipeDataPair m_selectedRecipe;
    public ItemDrop.ItemData? m_craftUpgradeItem;
    public int m_multiCraftAmount = 1;
    public Container? m_currentContainer;
    public GameObject[] m_recipeRequirementList = null!;
    private bool m_visible;
    private int m_craftFrame = -1;

    public struct RecipeDataPair
    {
        public Recipe? Recipe;
    }

    public void Awake()
    {
        instance = this;
        m_recipeRequirementList = NewRows("recipe");
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Shows the screen, with a container's inventory beside the player's when one is given.</summary>
    public void Show(Container? container)
    {
        m_visible = true;
        if (container == null) return;
        m_currentContainer = container;
        container.SetInUse(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer?.SetInUse(false);
        m_currentContainer = null;
    }

    /// <summary>Starts crafting the selected recipe; DoCrafting runs on the next frame.</summary>
    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        // The upgrade item is always cleared, so a craft started here never upgrades; the game
        // takes it from the selected recipe pair.
        m_craftUpgradeItem = null;
        // The craft runs one frame later here instead of after the game's timed craft duration.
        m_craftFrame = Time.frameCount;
    }

    public void OnCraftCancelPressed() => m_craftFrame = -1;

    /// <summary>The crafting timer, once a frame.</summary>
    public void UpdateCrafting(Player player)
    {
        if (m_craftFrame < 0 || Time.frameCount <= m_craftFrame) return;
        m_craftFrame = -1;
        DoCrafting(player);
    }

    public void DoCrafting(Player player)
    {
        Recipe? recipe = m_craftRecipe;
        if (recipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        bool free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && !player.HaveRequirements(recipe, false, quality, m_multiCraftAmount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (!free && recipe.m_requireOnlyOneIngredient)
        {
            ItemDrop.ItemData? item = player.GetFirstRequiredItem(player.GetInventory(), recipe, quality, out int amount, out int _, m_multiCraftAmount);
            if (item == null)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            player.GetInventory().RemoveItem(item.m_shared.m_name, amount, item.m_quality);
        }
        else if (!free)
        {
            player.ConsumeResources(recipe.m_resources, quality, -1, m_multiCraftAmount);
        }

        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
        }
        else
        {
            player.GetInventory().AddItem(new ItemDrop.ItemData
            {
                m_shared = recipe.m_item.m_itemData.m_shared,
                m_stack = recipe.m_amount * m_multiCraftAmount,
                m_dropPrefab = recipe.m_item.gameObject
            });
        }
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + recipe.m_item.m_itemData.m_shared.m_name);
    }

    /// <summary>The requirement rows of the selected recipe, with craft on.</summary>
    public void SetupRequirementList(Player player)
    {
        Recipe? recipe = m_selectedRecipe.Recipe;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            if (recipe != null && i < recipe.m_resources.Length) SetupRequirement(m_recipeRequirementList[i].transform, recipe.m_resources[i], player, true, 1, m_multiCraftAmount);
            else m_recipeRequirementList[i].SetActive(false);
        }
    }

    /// <summary>
    /// Fills a row's name and amount, the amount marked red when the inventory holds less, and
    /// returns whether the row shows.
    /// </summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        int needed = req?.m_resItem == null ? 0 : req.GetAmount(quality) * craftMultiplier;
        elementRoot.gameObject.SetActive(needed > 0);
        if (needed <= 0) return false;
        string name = req!.m_resItem!.m_itemData.m_shared.m_name;
        elementRoot.Find("res_name")!.GetComponent<TMP_Text>().text = Localization.instance.Localize(name);
        TMP_Text amount = elementRoot.Find("res_amount")!.GetComponent<TMP_Text>();
        amount.text = needed.ToString();
        amount.color = player.GetInventory().CountItems(name) < needed ? Color.red : Color.white;
        return true;
    }

    /// <summary>Four rows, each with res_name and res_amount texts on rect transforms.</summary>
    internal static GameObject[] NewRows(string prefix)
    {
        GameObject[] rows = new GameObject[4];
        for (int i = 0; i < rows.Length; i++)
        {
            rows[i] = new GameObject($"{prefix}_req{i}", typeof(RectTransform));
            foreach (string child in new[] { "res_name", "res_amount" })
            {
                GameObject text = new(child, typeof(RectTransform), typeof(TMP_Text));
                text.transform.parent = rows[i].transform;
                ((RectTransform)text.transform).anchoredPosition = child == "res_name" ? new Vector2(0, 20) : new Vector2(0, -20);
                ((RectTransform)text.transform).rect = new Rect(0, 0, 64, 24);
            }
        }
        return rows;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance = null!;
    public GameObject m_buildUi = null!;
    public GameObject[] m_requirementItems = null!;
    public int m_fullStatusUpdates;

    public void Awake()
    {
        instance = this;
        m_buildUi = new GameObject("BuildHud");
        m_buildUi.SetActive(false);
        m_requirementItems = InventoryGui.NewRows("build");
    }

    /// <summary>
    /// Both always return false in this stub; the game reports whether the piece selection or the
    /// radial menu is open.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;
    public static bool InRadial() => false;

    /// <summary>A forced update recomputes every piece's status for the held tool and says so.</summary>
    public void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        if (!m_buildUi.activeSelf || !forceUpdateAllBuildStatuses) return;
        m_fullStatusUpdates++;
        foreach (Piece piece in player.GetRightItem()?.m_shared.m_buildPieces ?? new())
        {
            bool can = player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            Console.WriteLine($"[hud] build status of {piece.name}: {(can ? "can build" : "missing requirements")}");
        }
    }

    /// <summary>Fills a row for each requirement of the piece, with craft off; the other rows hide.</summary>
    public void SetupPieceInfo(Piece piece)
    {
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            if (i < piece.m_resources.Length) InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], Player.m_localPlayer!, false, 0, 1);
            else m_requirementItems[i].SetActive(false);
        }
    }
}
