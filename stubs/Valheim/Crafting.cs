// Stand-in for the game's recipes, crafting panel and HUD (Recipe, InventoryGui, Hud, MessageHud)
// (assembly_valheim). The panel keeps its state in fields and plain UI components; nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>Station level needed to make this quality: the minimum for a new item, one more per upgrade.</summary>
    internal int StationLevelFor(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

/// <summary>A line of the crafting list: the recipe, and the item it upgrades (null for a new one).</summary>
public struct RecipeDataPair
{
    public Recipe Recipe;
    public ItemDrop.ItemData ItemData;

    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData)
    {
        Recipe = recipe;
        ItemData = itemData;
    }
}

/// <summary>The inventory and crafting panel: a craft tab of new items, an upgrade tab of the items carried.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public float m_craftTimer = -1f;
    public Image m_minStationLevelIcon;
    public Text m_minStationLevelText;
    public Color m_minStationLevelBasecolor = Color.white;
    public Button m_craftButton;
    private bool m_visible;
    private bool m_upgradeTab;

    private void Awake()
    {
        instance = this;
        m_minStationLevelIcon = Part<Image>("MinStationLevelIcon");
        m_minStationLevelText = Part<Text>("MinStationLevelText");
        m_minStationLevelText.color = m_minStationLevelBasecolor;
        m_craftButton = Part<Button>("CraftButton");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private T Part<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<T>();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Opens the panel on the craft tab.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_upgradeTab = false;
        UpdateCraftingPanel();
    }

    public void Hide() => m_visible = false;

    public void OnTabUpgradePressed()
    {
        m_upgradeTab = true;
        UpdateCraftingPanel();
    }

    // The recipes the local player's station lists, into the list of the open tab, the first one selected.
    private void UpdateCraftingPanel()
    {
        var player = Player.m_localPlayer;
        var recipes = new List<Recipe>();
        if (player != null && ObjectDB.instance != null)
            foreach (var r in ObjectDB.instance.m_recipes)
                if (r != null && r.m_enabled && r.m_item != null && player.RequiredCraftingStation(r, 1, false))
                    recipes.Add(r);
        UpdateRecipeList(recipes);
        SetRecipe(0, false);
    }

    /// <summary>Fills the list: on the craft tab every recipe that can make a new item, on the upgrade tab one
    /// line per carried item the recipe can raise a quality.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        var player = Player.m_localPlayer;
        foreach (var recipe in recipes)
        {
            if (!m_upgradeTab)
            {
                if (!recipe.m_noCraftOnlyUpgrade) m_availableRecipes.Add(new RecipeDataPair(recipe, null));
                continue;
            }
            if (player == null) continue;
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    m_availableRecipes.Add(new RecipeDataPair(recipe, item));
        }
    }

    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        UpdateRecipe(Player.m_localPlayer, 0f);
    }

    /// <summary>Shows the station level the selected line needs and lets the craft button be pressed when the
    /// player has the materials and the station.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        var recipe = m_selectedRecipe.Recipe;
        if (recipe == null || player == null)
        {
            m_minStationLevelIcon.gameObject.SetActive(false);
            m_craftButton.interactable = false;
            return;
        }
        var item = m_selectedRecipe.ItemData;
        int quality = item == null ? 1 : item.m_quality + 1;
        m_minStationLevelIcon.gameObject.SetActive(recipe.m_craftingStation != null);
        m_minStationLevelText.text = recipe.StationLevelFor(quality).ToString();
        m_minStationLevelText.color = m_minStationLevelBasecolor;
        m_craftButton.interactable = player.HaveRequirements(recipe, false, quality)
                                     && player.RequiredCraftingStation(recipe, quality, true);
    }

    /// <summary>Finishes the craft under way: makes m_craftRecipe's item, or raises m_craftUpgradeItem one
    /// quality, and takes that quality's materials out of the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        if (recipe == null || player == null) return;
        var inv = player.GetInventory();
        var upgrading = m_craftUpgradeItem;
        if (upgrading != null && (!inv.GetAllItems().Contains(upgrading) || upgrading.m_quality >= upgrading.m_shared.m_maxQuality)) return;
        int quality = upgrading != null ? upgrading.m_quality + 1 : 1;
        if (!player.HaveRequirements(recipe, false, quality)) return;
        if (upgrading != null)
        {
            upgrading.m_quality = quality;
            upgrading.m_durability = upgrading.m_shared.m_maxDurability;
        }
        else
            inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
        player.ConsumeResources(recipe.m_resources, quality);
        m_craftTimer = -1f;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public bool m_userHidden;

    private void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = new GameObject("hudroot");
            m_rootObject.transform.SetParent(transform, false);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>Messages on the screen: kept in m_shown and printed as "[HUD] text".</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;
    public List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_shown.Add(text);
        System.Console.WriteLine("[HUD] " + text);
    }
}
