// Plain stand-in for the game's inventory, crafting, store and HUD screens, its text localization
// and its input, written from this project's calls. The screens keep their state and build plain
// UI objects; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Each frame InventoryGui rebuilds the player grid and, while a container is open, the container
/// grid, passing along the item being dragged so its slot is drawn grey. A grid click goes through
/// OnSelectedItem: with a drag under way it drops the dragged item on that slot; otherwise it
/// starts a drag, splits a stack, moves an item between the two grids or throws it on the ground.
/// StoreGui lists what the trader it was opened for offers, keeps the selection by index across
/// rebuilds, and charges for purchases in coin items from the player's inventory. Every slot or row
/// tooltip shares one static popup, and all shown text passes through Localization.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Button m_repairButton;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    [NonSerialized] public Container m_currentContainer;
    [NonSerialized] public ItemDrop.ItemData m_dragItem;
    [NonSerialized] public Inventory m_dragInventory;
    [NonSerialized] public int m_dragAmount = 1;
    [NonSerialized] public Recipe m_selectedRecipe;
    [NonSerialized] public ItemDrop.ItemData m_craftUpgradeItem;
    [NonSerialized] public List<Recipe> m_availableRecipes = new List<Recipe>();
    [NonSerialized] public List<GameObject> m_recipeList = new List<GameObject>();
    [NonSerialized] public bool m_visible;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        SetupDragItem(null, null, 1);
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_craftUpgradeItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_visible) return;
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || ZInput.GetButtonDown("Inventory"))
        {
            Hide();
            return;
        }
        if (ZInput.IsGamepadActive()) UpdateRecipeGamepadInput();
        UpdateInventory(player);
        UpdateContainer(player);
    }

    void UpdateInventory(Player player)
    {
        if (m_playerGrid != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            if (m_containerGrid != null) m_containerGrid.m_inventory = null;
            return;
        }
        if (!m_currentContainer.isActiveAndEnabled && m_currentContainer.gameObject.activeSelf)
        {
            Hide();
            return;
        }
        if (m_containerName != null) m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
        if (m_containerGrid != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    /// <summary>Lists the enabled recipes the local player knows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
        // This stub ignores focusView and any crafting station, so every enabled known recipe is
        // listed. The game lists only what the station in use, or bare hands, can craft.
        var player = Player.m_localPlayer;
        var recipes = new List<Recipe>();
        if (player != null && ObjectDB.instance != null)
            foreach (var r in ObjectDB.instance.m_recipes)
                if (r != null && r.m_enabled && r.m_item != null && player.m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name))
                    recipes.Add(r);
        UpdateRecipeList(recipes);
    }

    /// <summary>One list row per recipe, keeping the selection when it is still listed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (var go in m_recipeList) Destroy(go);
        m_recipeList.Clear();
        m_availableRecipes.Clear();
        foreach (var r in recipes)
        {
            m_availableRecipes.Add(r);
            GameObject row = Instantiate(m_recipeElementPrefab, m_recipeListRoot, false);
            var name = row.GetComponentInChildren<TMP_Text>(true);
            if (name != null && r.m_item != null) name.text = Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name);
            m_recipeList.Add(row);
        }
        if (m_selectedRecipe == null || !m_availableRecipes.Contains(m_selectedRecipe))
            m_selectedRecipe = m_availableRecipes.Count > 0 ? m_availableRecipes[0] : null;
    }

    /// <summary>Stick or d-pad up and down walk the recipe list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeGamepadInput()
    {
        if (m_availableRecipes.Count == 0) return;
        int index = Mathf.Max(0, m_availableRecipes.IndexOf(m_selectedRecipe));
        if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) index++;
        if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) index--;
        m_selectedRecipe = m_availableRecipes[Mathf.Clamp(index, 0, m_availableRecipes.Count - 1)];
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>A click on a grid slot: drops a dragged item there, or moves, picks up, splits or
    /// drops the clicked one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player == null || grid == null) return;
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        Inventory playerInv = player.GetInventory();
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (m_currentContainer == null) return;
                if (grid == m_playerGrid) m_currentContainer.GetInventory().MoveItemToThis(playerInv, item);
                else if (grid == m_containerGrid) playerInv.MoveItemToThis(m_currentContainer.GetInventory(), item);
                break;
            case InventoryGrid.Modifier.Split:
                if (item.m_stack > 1) SetupDragItem(item, grid.GetInventory(), item.m_stack / 2);
                break;
            case InventoryGrid.Modifier.Drop:
                var t = player.transform;
                grid.GetInventory().RemoveItem(item);
                ItemDrop.DropItem(item, item.m_stack, t.position + t.forward + Vector3.up, t.rotation);
                break;
            default:
                SetupDragItem(item, grid.GetInventory(), item.m_stack);
                break;
        }
    }

    /// <summary>Moves everything from the open container into the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        Inventory from = m_currentContainer.GetInventory();
        player.GetInventory().MoveAll(from);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll()
    {
        if (m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.StackAll();
    }

    /// <summary>Repairs the first worn item in the player's inventory.</summary>
    public void OnRepairPressed()
    {
        // This stub needs no crafting station and repairs any repairable worn item. The game
        // repairs only items the station in use can repair.
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var item in player.GetInventory().GetAllItems())
        {
            if (!item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied || item.m_durability >= item.GetMaxDurability()) continue;
            item.m_durability = item.GetMaxDurability();
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired " + item.m_shared.m_name), 0, null);
            return;
        }
    }

    /// <summary>Crafts the selected recipe: takes its requirements from the player's inventory and
    /// adds the result with the player as crafter. With an upgrade item the result replaces it,
    /// one quality higher, in its slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_selectedRecipe;
        if (player == null || recipe == null || recipe.m_item == null) return;
        Inventory inv = player.GetInventory();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        if (upgrade != null && !inv.ContainsItem(upgrade)) return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        foreach (var req in recipe.m_resources)
        {
            if (req?.m_resItem == null) continue;
            if (inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(quality)) return;
        }
        int variant = upgrade != null ? upgrade.m_variant : 0;
        var pos = new Vector2i { x = -1, y = -1 };
        if (upgrade != null)
        {
            pos = upgrade.m_gridPos;
            inv.RemoveItem(upgrade);
        }
        else if (!inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full", 0, null);
            return;
        }
        ItemDrop.ItemData made = inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, quality, variant,
            player.GetPlayerID(), player.GetPlayerName(), pos, false, true, true);
        if (made == null)
        {
            if (upgrade != null) inv.AddItem(upgrade, pos);
            return;
        }
        foreach (var req in recipe.m_resources)
            if (req?.m_resItem != null) inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality));
        m_craftUpgradeItem = null;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public int m_width = 4;
    public int m_height = 4;
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public List<InventoryElement> m_elements = new List<InventoryElement>();
    [NonSerialized] public Vector2i m_selected;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGamepad();
        UpdateGui(player, dragItem);
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x < 0 || y < 0 || x >= width || index < 0 || index >= m_elements.Count ? null : m_elements[index];
    }

    /// <summary>One element per slot; filled slots show their item's icon, count and tooltip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        if (m_width != m_inventory.GetWidth() || m_height != m_inventory.GetHeight() || m_elements.Count != m_width * m_height)
        {
            m_width = m_inventory.GetWidth();
            m_height = m_inventory.GetHeight();
            foreach (var e in m_elements) if (e != null) Destroy(e.gameObject);
            m_elements.Clear();
            for (int i = 0; i < m_width * m_height; i++) m_elements.Add(CreateElement());
        }
        foreach (var e in m_elements)
        {
            if (e.m_icon != null) e.m_icon.enabled = false;
            if (e.m_amount != null) e.m_amount.text = "";
        }
        foreach (var item in m_inventory.GetAllItems())
        {
            var e = GetElement(item.m_gridPos.x, item.m_gridPos.y, m_width);
            if (e == null) continue;
            if (e.m_icon != null)
            {
                e.m_icon.enabled = true;
                e.m_icon.sprite = item.GetIcon();
                e.m_icon.color = item == dragItem ? Color.grey : Color.white;
            }
            if (e.m_amount != null)
                e.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString(CultureInfo.InvariantCulture) : "";
            if (e.m_tooltip != null) CreateItemTooltip(item, e.m_tooltip);
        }
    }

    InventoryElement CreateElement()
    {
        GameObject go;
        if (m_elementPrefab != null) go = Instantiate(m_elementPrefab, transform, false);
        else
        {
            go = new GameObject("Element", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var icon = new GameObject("icon", typeof(RectTransform));
            icon.transform.SetParent(go.transform, false);
            icon.AddComponent<Image>();
            var amount = new GameObject("amount", typeof(RectTransform));
            amount.transform.SetParent(go.transform, false);
            amount.AddComponent<TextMeshProUGUI>();
        }
        var e = go.GetComponent<InventoryElement>() ?? go.AddComponent<InventoryElement>();
        var iconT = go.transform.Find("icon");
        if (e.m_icon == null && iconT != null) e.m_icon = iconT.GetComponent<Image>();
        var amountT = go.transform.Find("amount");
        if (e.m_amount == null && amountT != null) e.m_amount = amountT.GetComponent<TMP_Text>();
        if (e.m_tooltip == null) e.m_tooltip = go.GetComponent<UITooltip>();
        return e;
    }

    /// <summary>Drops amount of a dragged item on the slot at pos.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    /// <summary>Sets the slot tooltip to the item's name and tooltip text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (item == null || tooltip == null) return;
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), tooltip.m_anchor, tooltip.m_fixedPosition);
    }

    /// <summary>The d-pad walks the selected slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepad()
    {
        if (m_inventory == null || !ZInput.IsGamepadActive()) return;
        int x = m_selected.x, y = m_selected.y;
        if (ZInput.GetButtonDown("JoyDPadLeft")) x--;
        if (ZInput.GetButtonDown("JoyDPadRight")) x++;
        if (ZInput.GetButtonDown("JoyDPadUp")) y--;
        if (ZInput.GetButtonDown("JoyDPadDown")) y++;
        m_selected = new Vector2i { x = Mathf.Clamp(x, 0, m_inventory.GetWidth() - 1), y = Mathf.Clamp(y, 0, m_inventory.GetHeight() - 1) };
    }
}

/// <summary>One slot of an inventory grid.</summary>
public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public UITooltip m_tooltip;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public ScrollRect m_listScroll;
    public ItemDrop m_coinPrefab;
    public TMP_Text m_coinText;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    public float m_hideDistance = 5f;
    public float m_itemSpacing = 64f;
    [NonSerialized] public List<GameObject> m_itemList = new List<GameObject>();
    [NonSerialized] public Trader.TradeItem m_selectedItem;
    // The items the list shows, row by row, until the next FillList.
    readonly List<Trader.TradeItem> m_shownItems = new List<Trader.TradeItem>();
    [NonSerialized] public Trader m_trader;
    [NonSerialized] public bool m_visible;

    public void Awake()
    {
        instance = this;
        if (m_rootPanel != null) m_rootPanel.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Opens the store for the trader with its available items listed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        if (m_trader == trader && IsVisible()) return;
        m_trader = trader;
        m_visible = true;
        m_selectedItem = null;
        if (m_rootPanel != null) m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_visible = false;
        m_selectedItem = null;
        if (m_rootPanel != null) m_rootPanel.SetActive(false);
    }

    /// <summary>Closes when the trader is gone or the player walks away; keeps the button and coins current.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!IsVisible()) return;
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || m_trader == null
            || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance
            || ZInput.GetButtonDown("JoyButtonB"))
        {
            Hide();
            return;
        }
        UpdateBuyButton();
        if (m_coinText != null) m_coinText.text = GetPlayerCoins().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>One row per available item (icon, name, price) under m_listRoot; the selection is kept by index.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillList()
    {
        int selected = GetSelectedItemIndex();
        foreach (var go in m_itemList) Destroy(go);
        m_itemList.Clear();
        m_shownItems.Clear();
        if (m_trader == null) return;
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        m_shownItems.AddRange(items);
        for (int i = 0; i < items.Count; i++)
        {
            var ti = items[i];
            GameObject row = Instantiate(m_listElement, m_listRoot, false);
            row.SetActive(true);
            row.transform.localPosition = new Vector3(0f, -i * m_itemSpacing, 0f);
            var icon = row.transform.Find("icon");
            var image = icon != null ? icon.GetComponent<Image>() : null;
            if (image != null) image.sprite = ti.m_prefab != null ? ti.m_prefab.m_itemData.GetIcon() : ti.m_icon;
            var name = row.transform.Find("name");
            var nameText = name != null ? name.GetComponent<TMP_Text>() : null;
            if (nameText != null)
            {
                string n = !string.IsNullOrEmpty(ti.m_name) || ti.m_prefab == null ? ti.m_name : ti.m_prefab.m_itemData.m_shared.m_name;
                if (ti.m_stack > 1) n += " x" + ti.m_stack.ToString(CultureInfo.InvariantCulture);
                nameText.text = Localization.instance.Localize(n);
                nameText.color = CanAfford(ti) ? Color.white : Color.grey;
            }
            var price = row.transform.Find("price");
            var priceText = price != null ? price.GetComponent<TMP_Text>() : null;
            if (priceText != null) priceText.text = ti.m_price.ToString(CultureInfo.InvariantCulture);
            var tooltip = row.GetComponent<UITooltip>();
            if (tooltip != null)
            {
                if (ti.m_prefab != null) tooltip.Set(ti.m_prefab.m_itemData.m_shared.m_name, ti.m_prefab.m_itemData.GetTooltip(ti.m_stack));
                else tooltip.Set(ti.m_name, ti.m_tooltip);
            }
            m_itemList.Add(row);
        }
        SelectItem(Mathf.Max(selected, 0), false);
    }

    /// <summary>Selects the row at index (clamped), or nothing when the list is empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectItem(int index, bool center)
    {
        int count = Mathf.Min(m_shownItems.Count, m_itemList.Count);
        if (count == 0) index = -1;
        else index = Mathf.Clamp(index, 0, count - 1);
        for (int i = 0; i < m_itemList.Count; i++)
        {
            var mark = m_itemList[i].transform.Find("selected");
            if (mark != null) mark.gameObject.SetActive(i == index);
        }
        m_selectedItem = index >= 0 ? m_shownItems[index] : null;
        UpdateBuyButton();
    }

    public int GetSelectedItemIndex() => m_selectedItem == null ? -1 : m_shownItems.IndexOf(m_selectedItem);

    public void UpdateBuyButton()
    {
        if (m_buyButton != null) m_buyButton.interactable = m_selectedItem != null && CanAfford(m_selectedItem);
    }

    string CoinName() => m_coinPrefab != null ? m_coinPrefab.m_itemData.m_shared.m_name : "$item_coins";

    public int GetPlayerCoins()
    {
        var player = Player.m_localPlayer;
        return player == null ? 0 : player.GetInventory().CountItems(CoinName());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAfford(Trader.TradeItem item) => item != null && GetPlayerCoins() >= item.m_price;

    /// <summary>Pays the price in coins from the player's inventory and adds the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        var player = Player.m_localPlayer;
        Trader.TradeItem ti = m_selectedItem;
        if (player == null || ti == null || ti.m_prefab == null || !CanAfford(ti)) return;
        Inventory inv = player.GetInventory();
        int stack = Mathf.Min(ti.m_stack, ti.m_prefab.m_itemData.m_shared.m_maxStackSize);
        if (!inv.CanAddItem(ti.m_prefab.gameObject, stack))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full", 0, null);
            return;
        }
        ItemDrop.ItemData bought = inv.AddItem(ti.m_prefab.gameObject.name, stack, ti.m_prefab.m_itemData.m_quality,
            ti.m_prefab.m_itemData.m_variant, 0L, "");
        if (bought == null) return;
        inv.RemoveItem(CoinName(), ti.m_price);
        m_buyEffects?.Create(transform.position, Quaternion.identity);
        player.ShowPickupMessage(bought, stack);
        m_trader.OnBought(ti);
        FillList();
    }
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public Sprite m_icon;
        public string m_tooltip = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    [Serializable] public class TraderUseItem { }
    [Serializable] public class ConditionalDialog { }

    public string m_name = "";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public float m_hoverOffset;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public float m_hideDialogDelay = 5f;
    public float m_randomTalkInterval = 30f;
    public float m_dialogHeight = 1.5f;
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public List<string> m_randomGiveItemNo = new List<string>();
    public List<string> m_randomUseItemAlreadyRecieved = new List<string>();
    public List<ConditionalDialog> m_randomTalkConditionals = new List<ConditionalDialog>();
    public EffectList m_randomTalkFX = new EffectList();
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();
    public EffectList m_randomStartTradeFX = new EffectList();
    public EffectList m_randomBuyFX = new EffectList();
    public EffectList m_randomSellFX = new EffectList();
    [NonSerialized] public bool m_didGreet;
    [NonSerialized] public bool m_didGoodbye;

    public void Start() => InvokeRepeating(nameof(RandomTalk), m_randomTalkInterval, m_randomTalkInterval);

    /// <summary>Greets the local player coming into greet range and says goodbye once they leave bye range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        float d = Vector3.Distance(player.transform.position, transform.position);
        if (!m_didGreet && d < m_greetRange)
        {
            m_didGreet = true;
            m_didGoodbye = false;
            Say(m_randomGreets, "Greet");
            m_randomGreetFX?.Create(transform.position, Quaternion.identity);
        }
        if (m_didGreet && !m_didGoodbye && d > m_byeRange)
        {
            m_didGoodbye = true;
            m_didGreet = false;
            Say(m_randomGoodbye, "Greet");
            m_randomGoodbyeFX?.Create(transform.position, Quaternion.identity);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RandomTalk()
    {
        if (StoreGui.IsVisible() || !Player.IsPlayerInRange(transform.position, m_greetRange)) return;
        Say(m_randomTalk, "Talk");
        m_randomTalkFX?.Create(transform.position, Quaternion.identity);
    }

    public void Say(List<string> texts, string trigger)
    {
        if (texts == null || texts.Count == 0) return;
        Say(texts[UnityEngine.Random.Range(0, texts.Count)], trigger);
    }

    /// <summary>Shows the line above the trader in the chat's NPC texts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Say(string text, string trigger)
    {
        // The trigger argument is ignored in this stub. The game also fires it as an animator
        // trigger on the trader, for example "Greet" or "Talk".
        if (Chat.instance != null)
            Chat.instance.SetNpcText(gameObject, Vector3.up * m_dialogHeight, 20f, m_hideDialogDelay, "", text, false);
    }

    /// <summary>Opens the store for this trader.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (StoreGui.instance != null) StoreGui.instance.Show(this);
        Say(m_randomStartTrade, "Talk");
        m_randomStartTradeFX?.Create(transform.position, Quaternion.identity);
        return true;
    }

    /// <summary>The items whose required global key (if any) is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        foreach (var ti in m_items)
            if (string.IsNullOrEmpty(ti.m_requiredGlobalKey) || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(ti.m_requiredGlobalKey))
                list.Add(ti);
        return list;
    }

    public void OnBought(TradeItem item)
    {
        Say(m_randomBuy, "Buy");
        m_randomBuyFX?.Create(transform.position, Quaternion.identity);
    }

    public void OnSold()
    {
        Say(m_randomSell, "Sell");
        m_randomSellFX?.Create(transform.position, Quaternion.identity);
    }
}

public class UITooltip : MonoBehaviour
{
    /// <summary>The one tooltip popup shown, and the UITooltip that shows it.</summary>
    public static GameObject m_tooltip;
    public static UITooltip m_current;

    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public string m_text = "";
    public string m_topic = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        if (m_current == this && m_tooltip != null) UpdateTextElements();
    }

    /// <summary>Shows this tooltip's popup, made from m_tooltipPrefab.</summary>
    public void OnHoverStart(GameObject go)
    {
        if (m_current != this) HideTooltip();
        m_current = this;
        if (m_tooltip == null && m_tooltipPrefab != null) m_tooltip = Instantiate(m_tooltipPrefab);
        UpdateTextElements();
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }

    /// <summary>Hides the popup once its owner is gone or inactive.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_current == this && !gameObject.activeInHierarchy) HideTooltip();
    }

    public void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }

    /// <summary>Writes the localized topic and text into the popup's "Topic" and "Text" children.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextElements()
    {
        if (m_tooltip == null) return;
        var topic = Utils.FindChild(m_tooltip.transform, "Topic", Utils.IterativeSearchType.DepthFirst);
        var topicText = topic != null ? topic.GetComponent<TMP_Text>() : null;
        if (topicText != null) topicText.text = Localization.instance.Localize(m_topic);
        var text = Utils.FindChild(m_tooltip.transform, "Text", Utils.IterativeSearchType.DepthFirst);
        var textText = text != null ? text.GetComponent<TMP_Text>() : null;
        if (textText != null) textText.text = Localization.instance.Localize(m_text);
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
    }

    public float m_elementSpace = 70f;
    [NonSerialized] public List<ElementData> m_elements = new List<ElementData>();
    [NonSerialized] public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null) UpdateIcons(player);
    }

    /// <summary>Eight slots showing the items in the first inventory row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        if (player == null || player.IsDead())
        {
            foreach (var e in m_elements) Destroy(e.m_go);
            m_elements.Clear();
            return;
        }
        player.GetInventory().GetBoundItems(m_items);
        while (m_elements.Count < 8)
        {
            var go = new GameObject("Slot", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(m_elements.Count * m_elementSpace, 0f, 0f);
            var icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(go.transform, false);
            var amount = new GameObject("amount", typeof(RectTransform), typeof(TextMeshProUGUI));
            amount.transform.SetParent(go.transform, false);
            m_elements.Add(new ElementData { m_go = go, m_icon = icon.GetComponent<Image>(), m_amount = amount.GetComponent<TMP_Text>() });
        }
        foreach (var e in m_elements)
        {
            e.m_icon.enabled = false;
            e.m_amount.text = "";
        }
        foreach (var item in m_items)
        {
            int x = item.m_gridPos.x;
            if (x < 0 || x >= m_elements.Count) continue;
            var e = m_elements[x];
            e.m_icon.enabled = true;
            e.m_icon.sprite = item.GetIcon();
            if (item.m_shared.m_maxStackSize > 1) e.m_amount.text = item.m_stack.ToString(CultureInfo.InvariantCulture);
        }
    }
}

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public TMP_Text m_textArea;
    [NonSerialized] public List<TextInfo> m_texts = new List<TextInfo>();
    [NonSerialized] public int m_selectionIndex;

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        UpdateTextsList();
        ShowText(0);
    }

    /// <summary>Rebuilds the topic list. The lore texts the player has read live in the player
    /// profile, which is not part of this stand-in, so the list starts empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        m_texts.Clear();
    }

    public void ShowText(int index)
    {
        if (index < 0 || index >= m_texts.Count) return;
        m_selectionIndex = index;
        if (m_textArea != null) m_textArea.text = Localization.instance.Localize(m_texts[index].m_text);
    }

    /// <summary>The d-pad steps through the topics.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_texts.Count == 0) return;
        if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) ShowText(Mathf.Min(m_selectionIndex + 1, m_texts.Count - 1));
        if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) ShowText(Mathf.Max(m_selectionIndex - 1, 0));
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public GuiBar m_healthFast;
        public GuiBar m_healthSlow;
        public TMP_Text m_name;
    }

    public static EnemyHud instance;
    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public float m_maxShowDistance = 10f;
    [NonSerialized] public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake() => instance = this;

    public void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player != null) UpdateHuds(player, Time.deltaTime);
    }

    /// <summary>A HUD for every living character near the player (bosses at any distance): name,
    /// health bars and the level stars; HUDs of dead, gone or distant characters are removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == player || c.IsDead() || m_huds.ContainsKey(c)) continue;
            if (!c.IsBoss() && Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            m_huds[c] = CreateHud(c);
        }
        foreach (var kv in m_huds.ToList())
        {
            Character c = kv.Key;
            HudData hud = kv.Value;
            bool gone = c == null || c.IsDead()
                || !c.IsBoss() && Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance;
            if (gone)
            {
                if (hud.m_gui != null) Destroy(hud.m_gui);
                m_huds.Remove(kv.Key);
                continue;
            }
            float pct = c.GetMaxHealth() > 0f ? c.GetHealth() / c.GetMaxHealth() : 0f;
            if (hud.m_healthFast != null) hud.m_healthFast.SetValue(pct);
            if (hud.m_healthSlow != null) hud.m_healthSlow.SetValue(pct);
            if (hud.m_level2 != null) hud.m_level2.gameObject.SetActive(c.GetLevel() == 2);
            if (hud.m_level3 != null) hud.m_level3.gameObject.SetActive(c.GetLevel() == 3);
            if (hud.m_name != null) hud.m_name.text = Localization.instance.Localize(c.GetHoverName());
        }
    }

    HudData CreateHud(Character c)
    {
        GameObject gui = Instantiate(c.IsBoss() ? m_baseHudBoss : m_baseHud, transform, false);
        gui.SetActive(true);
        var hud = new HudData { m_character = c, m_gui = gui };
        var fast = gui.transform.Find("Health/health_fast");
        var slow = gui.transform.Find("Health/health_slow");
        hud.m_healthFast = fast != null ? fast.GetComponent<GuiBar>() : null;
        hud.m_healthSlow = slow != null ? slow.GetComponent<GuiBar>() : null;
        hud.m_level2 = gui.transform.Find("level_2") as RectTransform;
        hud.m_level3 = gui.transform.Find("level_3") as RectTransform;
        var name = gui.transform.Find("Name");
        hud.m_name = name != null ? name.GetComponent<TMP_Text>() : null;
        return hud;
    }
}

public class GuiBar : MonoBehaviour
{
    [NonSerialized] public float m_value = 1f;

    /// <summary>
    /// This stub only stores the value clamped to 0..1; nothing is resized. The game's bar also
    /// scales its graphic to the value. For example, SetValue(1.4f) stores 1.
    /// </summary>
    public void SetValue(float value) => m_value = Mathf.Clamp01(value);
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3, Hildir }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public string m_author = "";
        public bool m_checked;
        public bool m_doubleSize;
        public bool m_animate;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public GameObject m_largeRoot;
    public TMP_Text m_biomeNameLarge;
    public TMP_InputField m_nameInput;
    public List<SpriteData> m_icons = new List<SpriteData>();
    [NonSerialized] public MapMode m_mode = MapMode.Small;
    [NonSerialized] public List<PinData> m_pins = new List<PinData>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Player.m_localPlayer == null) return;
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdatePins();
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_largeRoot != null) m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public Sprite GetSprite(PinType type) => m_icons.FirstOrDefault(i => i.m_name == type)?.m_icon;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData
        {
            m_type = type,
            m_name = name ?? "",
            m_pos = pos,
            m_icon = GetSprite(type),
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author ?? "",
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null) return;
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        m_pins.Remove(pin);
    }

    public bool RemovePin(Vector3 pos, float radius)
    {
        var pin = m_pins.Where(p => p.m_save && Vector3.Distance(p.m_pos, pos) < radius)
            .OrderBy(p => Vector3.Distance(p.m_pos, pos)).FirstOrDefault();
        if (pin == null) return false;
        RemovePin(pin);
        return true;
    }

    /// <summary>Gives every pin an icon element under the map and sets its sprite, colour and size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (var pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                var go = new GameObject("pin", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(transform, false);
                pin.m_uiElement = (RectTransform)go.transform;
                pin.m_iconElement = go.GetComponent<Image>();
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_checked ? new Color(0.7f, 0.7f, 0.7f, 0.8f) : Color.white;
            float size = pin.m_worldSize > 0f ? pin.m_worldSize : pin.m_doubleSize ? 64f : 32f;
            pin.m_uiElement.sizeDelta = new Vector2(size, size);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, oldest first.</summary>
    [NonSerialized] public List<KeyValuePair<MessageType, string>> m_messages = new List<KeyValuePair<MessageType, string>>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The icon argument is ignored in this stub, and every message is appended to m_messages with
    /// no limit, queueing or expiry. The game shows the icon beside top-left messages.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount.ToString(CultureInfo.InvariantCulture);
        m_messages.Add(new KeyValuePair<MessageType, string>(type, shown));
    }
}

public class Chat : Terminal
{
    public class NpcText
    {
        public string m_topic;
        public string m_text;
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public float m_shownAt;
        public bool m_large;
    }

    static Chat s_instance;
    public static Chat instance
    {
        get
        {
            if (s_instance == null) s_instance = FindObjectOfType<Chat>();
            return s_instance;
        }
    }

    [NonSerialized] public bool m_focused;
    [NonSerialized] public List<NpcText> m_npcTexts = new List<NpcText>();

    /// <summary>True while the chat input is being typed into.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasFocus() => m_focused && gameObject.activeInHierarchy;

    /// <summary>Puts a line of text above the talker for ttl seconds, replacing its previous one.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // cullDistance and large are only stored in this stub; nothing reads them. The game hides
        // the text once the viewer is farther away than cullDistance.
        m_npcTexts.RemoveAll(t => t.m_go == null || t.m_go == talker || Time.time - t.m_shownAt > t.m_ttl);
        m_npcTexts.Add(new NpcText
        {
            m_go = talker,
            m_offset = offset,
            m_cullDistance = cullDistance,
            m_ttl = ttl,
            m_topic = Localization.instance.Localize(topic ?? ""),
            m_text = Localization.instance.Localize(text ?? ""),
            m_shownAt = Time.time,
            m_large = large,
        });
    }

    /// <summary>The talker's current line, or null once it has timed out.</summary>
    public string GetNpcText(GameObject talker)
    {
        var t = m_npcTexts.LastOrDefault(n => n.m_go == talker);
        return t == null || Time.time - t.m_shownAt > t.m_ttl ? null : t.m_text;
    }
}

public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey = "";
    public GameObject m_hint;

    /// <summary>The bound gamepad button was pressed this frame while the pad's object is shown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ButtonPressed()
        => !string.IsNullOrEmpty(m_zinputKey) && gameObject.activeInHierarchy && ZInput.IsGamepadActive() && ZInput.GetButtonDown(m_zinputKey);

    public void Update()
    {
        if (m_hint != null) m_hint.SetActive(ZInput.IsGamepadActive());
        if (!ButtonPressed()) return;
        var button = GetComponent<Button>();
        if (button != null && button.interactable) button.onClick.Invoke();
    }
}

/// <summary>The game's text lookup: $tokens become words from a small dictionary; a token it doesn't
/// know loses its '$'.</summary>
public class Localization
{
    static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);
    public static Localization instance = new Localization();

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "item_coins", "Coins" },
        { "item_unarmed", "Unarmed" },
        { "ammo_arrows", "Arrows" },
        { "ammo_bolts", "Bolts" },
        { "inventory_full", "Your inventory is full" },
        { "msg_noroom", "Your inventory is full" },
        { "msg_repaired", "Repaired" },
        { "inventory_pickup", "Pick up" },
        { "KEY_Use", "E" },
        { "item_crafter", "Crafter" },
        { "item_weight", "Weight" },
        { "item_quality", "Quality" },
        { "item_durability", "Durability" },
        { "item_value", "Value" },
        { "item_armor", "Armor" },
        { "item_blockarmor", "Block armor" },
        { "item_noteleport", "This item can't be teleported" },
        { "item_movement_modifier", "Movement speed" },
        { "item_food_health", "Health" },
        { "item_food_stamina", "Stamina" },
        { "item_food_eitr", "Eitr" },
        { "item_food_duration", "Duration" },
        { "inventory_damage", "Damage" },
        { "inventory_blunt", "Blunt" },
        { "inventory_slash", "Slash" },
        { "inventory_pierce", "Pierce" },
        { "inventory_chop", "Chop" },
        { "inventory_pickaxe", "Pickaxe" },
        { "inventory_fire", "Fire" },
        { "inventory_frost", "Frost" },
        { "inventory_lightning", "Lightning" },
        { "inventory_poison", "Poison" },
        { "inventory_spirit", "Spirit" },
        { "piece_cauldron", "Cauldron" },
    };

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value.Substring(1));
    }

    /// <summary>The key or button bound to an input, shown in brackets.</summary>
    public string GetBoundKeyString(string bindingName, bool emptyNoKeyString = false)
        => string.IsNullOrEmpty(bindingName) ? (emptyNoKeyString ? "" : "[?]") : "[" + bindingName + "]";
}

/// <summary>The game's input. Nothing is pressed unless a host or test says so: <see cref="Press"/>
/// holds a button and makes it "down" for one frame, the axes are plain settable values.</summary>
public class ZInput
{
    static readonly HashSet<string> s_held = new HashSet<string>();
    static readonly Dictionary<string, int> s_downFrame = new Dictionary<string, int>();
    public static bool s_gamepadActive;
    public static float s_mouseScrollWheel;
    public static float s_joyRightStickX;
    public static float s_joyRightStickY;

    /// <summary>Presses a button: down in the current frame when called during one, else in the next.</summary>
    public static void Press(string name)
    {
        s_held.Add(name);
        s_downFrame[name] = Engine.InFrame ? Time.frameCount : Time.frameCount + 1;
    }

    public static void Release(string name) => s_held.Remove(name);

    public static void Reset()
    {
        s_held.Clear();
        s_downFrame.Clear();
        s_gamepadActive = false;
        s_mouseScrollWheel = s_joyRightStickX = s_joyRightStickY = 0f;
    }

    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_downFrame.TryGetValue(name, out int f) && f == Time.frameCount;
    public static bool IsGamepadActive() => s_gamepadActive;
    public static float GetMouseScrollWheel() => s_mouseScrollWheel;
    public static float GetJoyRightStickX() => s_joyRightStickX;
    public static float GetJoyRightStickY() => s_joyRightStickY;
}
