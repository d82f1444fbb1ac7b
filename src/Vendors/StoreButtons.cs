/*
 * Adds two buttons beside the store's own Sell button: "Sell gear", which opens SellBox for the
 * current trader, and a reroll button that shows the next reroll price. On every StoreGui.Show,
 * the Harmony postfix creates any button that is missing by cloning Sell, then lays them out. A
 * plain vendor gets only Sell gear, centred; a shop gets both side by side. The static fields keep
 * the buttons and price label between shows. SetFor further hides reroll outside the Store tab,
 * and a successful reroll refreshes the list and restores the selection index.
 */
using System.Collections.Generic;
using HarmonyLib;
using LegendaryLoot.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot.Vendors;

public static class StoreButtons
{
    /// <summary>
    /// Unity's == null turns true once the object is destroyed, so Ensure recreates a button if the
    /// store UI is rebuilt.
    /// </summary>
    private static Button _sell;
    private static Button _reroll;
    private static TMP_Text _price;
    /// <summary>
    /// Records whether the dice sprite loaded; UpdateRerollLabel adds the word "Reroll" only when
    /// it did not.
    /// </summary>
    private static bool _diceShown;

    private static void Ensure(StoreGui store)
    {
        // Make clones the Sell button into the root panel, so both must exist.
        if (store == null || store.m_sellButton == null || store.m_rootPanel == null) return;
        if (_sell == null)
        {
            // Sell gear prefers the left bumper and reroll the right; each takes the other only if
            // its first choice is already used.
            _sell = Make(store, "LLA_SellGearButton", "Sell gear", new[] { "JoyLBumper", "JoyRBumper" }, OnSell);
            Image icon = Icon(_sell);
            Sprite overrideSprite = Weathering.LoadOverride("sellgear.png");
            if (icon != null && overrideSprite != null) SetSprite(icon, overrideSprite);
        }
        if (_reroll == null)
        {
            _reroll = Make(store, "LLA_RerollButton", "Reroll today's item type", new[] { "JoyRBumper", "JoyLBumper" }, OnReroll);
            SetupReroll(store, _reroll);
        }
    }

    private static Button Make(StoreGui store, string name, string tooltip, string[] keys, System.Action onClick)
    {
        Button original = store.m_sellButton;
        var go = Object.Instantiate(original.gameObject, store.m_rootPanel.transform, false);
        go.name = name;
        var button = go.GetComponent<Button>();
        // A fresh event drops the listeners copied from Sell, so the clone never triggers the
        // stock sell action.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => onClick());
        button.interactable = true;
        foreach (var comp in go.GetComponentsInChildren<Component>(true))
            if (comp != null && comp.GetType().Name == "Localize") Object.Destroy(comp);
        var tip = go.GetComponent<UITooltip>();
        if (tip != null) { tip.m_topic = ""; tip.m_text = tooltip; }

        RectTransform rt = (RectTransform)go.transform;
        RectTransform ow = (RectTransform)original.transform;
        // Anchored at the bottom centre with a top pivot, so Layout's y of -10 puts the button's
        // top 10 units below the panel's bottom edge.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
        rt.pivot = new Vector2(0.5f, 1f);
        // The width is at least 180; the height falls back to 40 while the original has no
        // laid-out height.
        rt.sizeDelta = new Vector2(Mathf.Max(ow.rect.width, 180f), ow.rect.height > 1f ? ow.rect.height : 40f);
        SetupPad(store, go, keys);
        return button;
    }

    /// <summary>The button's icon: the coin picture, else the smallest visible picture.</summary>
    private static Image Icon(Button button)
    {
        if (button == null) return null;
        // exclude hint graphics: they live in m_hint
        UIGamePad pad = button.GetComponent<UIGamePad>();
        Transform hintRoot = pad != null && pad.m_hint != null ? pad.m_hint.transform : null;
        Image coin = null, fallback = null;
        float best = float.MaxValue;
        foreach (Image picture in button.GetComponentsInChildren<Image>(true))
        {
            // Skips the button's own background image.
            if (picture.gameObject == button.gameObject) continue;
            if (hintRoot != null && picture.transform.IsChildOf(hintRoot)) continue;
            string sprite = picture.sprite != null ? picture.sprite.name : "";
            Plugin.Debug($"{button.name}: picture '{picture.name}' sprite '{sprite}' {picture.rectTransform.rect.size} active={picture.gameObject.activeSelf}");
            // The coin test runs before the visibility test, so a hidden coin image is still
            // chosen.
            if (coin == null && sprite.IndexOf("coin", System.StringComparison.OrdinalIgnoreCase) >= 0) coin = picture;
            if (!picture.gameObject.activeSelf || !picture.enabled || picture.sprite == null) continue;
            Rect r = picture.rectTransform.rect;
            float area = r.width * r.height;
            // The fallback is the smallest visible picture with a sprite and a positive area.
            if (area > 0f && area < best) { best = area; fallback = picture; }
        }
        return coin ?? fallback;
    }

    private static void SetSprite(Image img, Sprite sprite)
    {
        img.sprite = sprite; img.preserveAspect = true; img.color = Color.white;
    }

    private static void SetupReroll(StoreGui store, Button button)
    {
        if (button == null) return;
        Image dice = Icon(button);
        Sprite sprite = Weathering.LoadOverride("dice.png");
        float diceWidth = 0f;
        if (dice != null)
        {
            if (sprite != null)
            {
                SetSprite(dice, sprite);
                RectTransform drt = dice.rectTransform;
                // Uses 32 while the rect is not yet laid out. A 32-wide dice moves 16 + 6 = 22
                // units left.
                diceWidth = drt.rect.width > 1f ? drt.rect.width : 32f;
                // move the dice left so the price fits to its right
                drt.anchoredPosition = new Vector2(drt.anchoredPosition.x - diceWidth / 2f - 6f, drt.anchoredPosition.y);
            }
            else dice.enabled = false;
        }

        var go = new GameObject("LLA_RerollPrice", typeof(RectTransform));
        go.transform.SetParent(button.transform, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        TMP_Text template = store.m_coinText;
        // Matches the gold counter's font at 80% of its size.
        if (template != null) { text.font = template.font; text.fontSharedMaterial = template.fontSharedMaterial; text.fontSize = template.fontSize * 0.8f; text.fontStyle = template.fontStyle; }
        text.color = new Color(1f, 0.82f, 0.2f);
        text.raycastTarget = false;
        text.enableWordWrapping = false;
        // With the dice shown, the label is pivoted at its left edge 2 units right of centre, so
        // it starts beside the shifted dice. Without it, a 170-wide label is centred.
        text.alignment = sprite != null ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Center;
        RectTransform trt = (RectTransform)go.transform;
        trt.anchorMin = trt.anchorMax = new Vector2(0.5f, 0.5f);
        trt.pivot = new Vector2(sprite != null ? 0f : 0.5f, 0.5f);
        trt.sizeDelta = new Vector2(sprite != null ? 90f : 170f, 36f);
        trt.anchoredPosition = new Vector2(sprite != null ? 2f : 0f, 0f);
        _price = text;
        _diceShown = sprite != null;
    }

    /// <summary>Each of our own buttons carries its own controller key, one that no other
    /// button on the panel uses.</summary>
    private static void SetupPad(StoreGui store, GameObject go, string[] keys)
    {
        UIGamePad pad = go.GetComponent<UIGamePad>();
        if (pad == null) return;
        // Collects the keys of every other pad on the panel, including the clone made earlier.
        // Sell gear is created first, so reroll sees the left bumper taken.
        var used = new HashSet<string>();
        foreach (UIGamePad other in store.m_rootPanel.GetComponentsInChildren<UIGamePad>(true))
            if (other != pad && !string.IsNullOrEmpty(other.m_zinputKey)) used.Add(other.m_zinputKey);
        string key = null;
        foreach (string candidate in keys)
            if (!used.Contains(candidate)) { key = candidate; break; }
        if (key == null) { Object.Destroy(pad); return; } // better no key than another button's
        pad.m_zinputKey = key;
        if (pad.m_hint == null) return;
        string glyph = null;
        // Any exception is swallowed; the glyph stays null and the label keeps its copied text.
        try { glyph = Localization.instance.GetBoundKeyString(key, true); } catch { }
        TMP_Text label = pad.m_hint.GetComponentInChildren<TMP_Text>(true);
        if (label != null && !string.IsNullOrEmpty(glyph)) label.text = glyph;
        // a Localize copied from Sell would overwrite the glyph
        foreach (var comp in pad.m_hint.GetComponentsInChildren<Component>(true))
            if (comp != null && comp.GetType().Name == "Localize") Object.Destroy(comp);
        Plugin.Debug($"{go.name} uses {key} on controllers (hint '{glyph}').");
    }

    private static void Layout(StoreGui store)
    {
        bool shop = Shop.ShopOf(store.m_trader, out _) != null;
        if (_reroll != null) _reroll.gameObject.SetActive(shop);
        // Half the button width plus 6: a 180-wide Sell gives 96, placing the buttons at -96 and
        // +96 with a 12-unit gap between them.
        float half = _sell != null ? ((RectTransform)_sell.transform).sizeDelta.x / 2f + 6f : 100f;
        if (_sell != null) ((RectTransform)_sell.transform).anchoredPosition = new Vector2(shop ? -half : 0f, -10f);
        if (_reroll != null) ((RectTransform)_reroll.transform).anchoredPosition = new Vector2(half, -10f);
        UpdateRerollLabel();
    }

    private static void UpdateRerollLabel()
    {
        if (_price == null || StoreGui.instance == null) return;
        // the dice icon already says reroll; the word only when the dice failed to load
        string value = Coins.Exact(Shop.NextRerollPrice(StoreGui.instance.m_trader));
        _price.text = _diceShown ? value : "Reroll " + value;
    }

    /// <summary>Shows Reroll only on the Store tab of a shop.</summary>
    public static void SetFor(Tabs.Tab tab)
    {
        StoreGui store = StoreGui.instance;
        bool shop = store != null && Shop.ShopOf(store.m_trader, out _) != null;
        // Layout shows reroll for any shop on Show; this also hides it on the other tabs.
        if (_reroll != null) _reroll.gameObject.SetActive(shop && tab == Tabs.Tab.Store);
    }

    private static void OnSell()
    {
        StoreGui store = StoreGui.instance;
        SellBox.Open(store != null ? store.m_trader : null);
    }

    private static void OnReroll()
    {
        StoreGui store = StoreGui.instance;
        // If Shop.Reroll reports no reroll, the label and list stay unchanged.
        if (store == null || !Shop.Reroll(store)) return;
        UpdateRerollLabel();
        // FillList rebuilds the rows, so the index is read first and reselected afterwards; the
        // item at that index may have changed.
        int index = store.GetSelectedItemIndex();
        store.FillList();
        if (index >= 0) store.SelectItem(index, false);
    }

    [HarmonyPatch(typeof(StoreGui), "Show")]
    private static class Patch_Show
    {
        /// <summary>
        /// Ensure must run before Layout, since Layout positions the buttons Ensure creates.
        /// </summary>
        private static void Postfix(StoreGui __instance) { Ensure(__instance); Layout(__instance); }
    }
}
