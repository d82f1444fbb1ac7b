// Plain stand-in for the parts of the game's scene that the vendors' code reads, written from this
// project's calls: the store window (its panel, title, coin counter, the item list with its row
// template and scrollbar, the buy and sell buttons with their gamepad hints) and the inventory
// screen's container grid and Take-all and Stack-all buttons. Nothing is drawn; sizes are plain
// numbers.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class World
{
    static partial void LoadVendors(GameObject hud)
    {
        var store = hud.GetComponent<StoreGui>();
        GameObject panel = StoreNode("Store", hud.transform, new Vector2(600f, 700f), Vector2.zero);
        panel.SetActive(false);
        store.m_rootPanel = panel;
        StoreText(panel.transform, "topic", "Store", 40f, new Vector2(0f, 320f));
        store.m_coinText = StoreText(panel.transform, "coins", "0", 24f, new Vector2(200f, 320f));
        store.m_coinPrefab = Content.Find("Coins").GetComponent<ItemDrop>();

        // The list: a view holding the rows' root, with the scrollbar beside it.
        GameObject view = StoreNode("ItemList", panel.transform, new Vector2(500f, 480f), new Vector2(-10f, 0f));
        store.m_listRoot = (RectTransform)StoreNode("ListRoot", view.transform, new Vector2(500f, 480f), Vector2.zero).transform;
        store.m_listScroll = StoreNode("Scrollbar", panel.transform, new Vector2(12f, 480f), new Vector2(250f, 0f)).AddComponent<ScrollRect>();
        store.m_listScroll.content = store.m_listRoot;

        // The row template: icon, name, price and the selection mark.
        GameObject row = StoreNode("ItemElement", store.m_listRoot, new Vector2(480f, 56f), Vector2.zero);
        row.AddComponent<Image>();
        row.AddComponent<UITooltip>();
        StoreNode("icon", row.transform, new Vector2(48f, 48f), new Vector2(-210f, 0f)).AddComponent<Image>();
        StoreText(row.transform, "name", "", 20f, new Vector2(-40f, 0f));
        StoreText(row.transform, "price", "", 20f, new Vector2(200f, 0f));
        StoreNode("selected", row.transform, new Vector2(480f, 56f), Vector2.zero).SetActive(false);
        row.SetActive(false);
        store.m_listElement = row;

        store.m_buyButton = StoreButton(panel.transform, "BuyButton", "Buy", "JoyButtonA", new Vector2(-100f, -310f));
        store.m_buyButton.onClick.AddListener(store.BuySelectedItem);
        store.m_sellButton = StoreButton(panel.transform, "SellButton", "Sell", "JoyButtonX", new Vector2(100f, -310f));
        Image coin = StoreNode("coin icon", store.m_sellButton.transform, new Vector2(32f, 32f), new Vector2(-60f, 0f)).AddComponent<Image>();
        coin.sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        coin.sprite.name = "coins";

        // The inventory screen's container side: its grid, name and buttons.
        var gui = hud.GetComponent<InventoryGui>();
        GameObject inventory = StoreNode("Inventory_screen", hud.transform, new Vector2(800f, 800f), Vector2.zero);
        gui.m_containerGrid = StoreNode("ContainerGrid", inventory.transform, new Vector2(560f, 280f), new Vector2(0f, 200f)).AddComponent<InventoryGrid>();
        gui.m_containerName = StoreText(inventory.transform, "container_name", "", 24f, new Vector2(0f, 360f));
        gui.m_takeAllButton = StoreButton(inventory.transform, "TakeAll", "Take all", "JoyButtonY", new Vector2(-100f, 60f));
        gui.m_takeAllButton.onClick.AddListener(gui.OnTakeAll);
        gui.m_stackAllButton = StoreButton(inventory.transform, "StackAll", "Stack all", "JoyButtonX", new Vector2(100f, 60f));
        gui.m_stackAllButton.onClick.AddListener(gui.OnStackAll);
    }

    static GameObject StoreNode(string name, Transform parent, Vector2 size, Vector2 position)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = size;
        rt.anchoredPosition = position;
        return go;
    }

    static TMP_Text StoreText(Transform parent, string name, string text, float size, Vector2 position)
    {
        var label = StoreNode(name, parent, new Vector2(200f, size * 1.5f), position).AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        return label;
    }

    /// <summary>A button with its image, label and gamepad key, the hint shown while a pad is in use.</summary>
    static Button StoreButton(Transform parent, string name, string text, string key, Vector2 position)
    {
        GameObject go = StoreNode(name, parent, new Vector2(180f, 40f), position);
        go.AddComponent<Image>();
        var button = go.AddComponent<Button>();
        StoreText(go.transform, "Text", text, 20f, Vector2.zero);
        var pad = go.AddComponent<UIGamePad>();
        pad.m_zinputKey = key;
        pad.m_hint = StoreNode("gamepad_hint", go.transform, new Vector2(32f, 32f), new Vector2(-100f, 0f));
        StoreText(pad.m_hint.transform, "key", Localization.instance.GetBoundKeyString(key), 16f, Vector2.zero);
        go.AddComponent<UITooltip>();
        return button;
    }
}
