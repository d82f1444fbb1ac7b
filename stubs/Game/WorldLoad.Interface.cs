// Plain stand-in for the game's HUD scene parts that this project's interface code reads, written
// from its calls: a root canvas; the inventory screen with the player grid and its slot prefab
// (icon, amount, tooltip), the crafting panel with its recipe list, row prefab and repair button;
// the minimap's name field (the text input the recipe search copies); the hotbar; the enemy HUD
// with its hud prefabs (health bars, level star rows, name); the tooltip popup prefab (a box with
// "Topic" and "Text"); the compendium (TextsDialog); the game's TMP fonts and the audio mixer's
// SFX and GUI groups. Prefabs sit under an inactive root until instantiated.
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public static partial class World
{
    static partial void LoadInterface(GameObject hud)
    {
        hud.AddComponent<Canvas>();
        var prefabs = new GameObject("_GuiPrefabs", typeof(RectTransform)).transform;
        prefabs.gameObject.SetActive(false);

        // The game's own TMP fonts: the texts ship in the bold one.
        var body = ScriptableObject.CreateInstance<TMP_FontAsset>();
        body.name = "Norsebold SDF";
        ScriptableObject.CreateInstance<TMP_FontAsset>().name = "Norse SDF";

        // Tooltip popup: the box (the background image) holds the title and the text.
        var tooltip = InterfacePart("InventoryTooltip", prefabs, typeof(Image));
        InterfaceText(tooltip, "Topic", body, 20f);
        InterfaceText(tooltip, "Text", body, 16f);

        // Inventory screen: the player grid, its slot prefab, and the crafting panel.
        var gui = hud.GetComponent<InventoryGui>();
        var inventory = InterfacePart("Inventory", hud.transform);
        var slot = InterfacePart("InventoryElement", prefabs, typeof(Image), typeof(UITooltip));
        slot.GetComponent<UITooltip>().m_tooltipPrefab = tooltip;
        InterfacePart("icon", slot.transform, typeof(Image));
        InterfaceText(slot, "amount", body, 14f);
        gui.m_playerGrid = InterfacePart("PlayerGrid", inventory.transform).AddComponent<InventoryGrid>();
        gui.m_playerGrid.m_elementPrefab = slot;
        var crafting = InterfacePart("Crafting", inventory.transform);
        var list = InterfacePart("RecipeList", crafting.transform, typeof(ScrollRect));
        var listRect = (RectTransform)list.transform;
        listRect.anchorMin = Vector2.zero;
        listRect.anchorMax = Vector2.one;
        listRect.offsetMin = new Vector2(10f, 60f);
        listRect.offsetMax = new Vector2(-10f, -10f);
        gui.m_recipeListRoot = (RectTransform)InterfacePart("Recipes", list.transform).transform;
        gui.m_recipeElementPrefab = InterfacePart("RecipeElement", prefabs, typeof(Image));
        InterfaceText(gui.m_recipeElementPrefab, "name", body, 16f);
        gui.m_repairButton = InterfacePart("RepairButton", crafting.transform, typeof(Image), typeof(Button)).GetComponent<Button>();

        // The minimap's pin name field, hidden until a pin is named.
        var nameInput = InterfacePart("PinNameInput", hud.transform, typeof(Image), typeof(TMP_InputField));
        var input = nameInput.GetComponent<TMP_InputField>();
        input.textComponent = InterfaceText(nameInput, "Text", body, 18f);
        input.placeholder = InterfaceText(nameInput, "Placeholder", body, 18f);
        hud.GetComponent<Minimap>().m_nameInput = input;
        nameInput.SetActive(false);

        // Hotbar: its eight slots (icon and amount) are made on the first update.
        InterfacePart("HotKeyBar", hud.transform).AddComponent<HotkeyBar>();

        // Enemy HUD: health bars, the one- and two-star rows, the name; the boss one is wider.
        var enemyHud = hud.GetComponent<EnemyHud>();
        enemyHud.m_baseHud = InterfaceEnemyHud("EnemyHud", prefabs, body, 100f);
        enemyHud.m_baseHudBoss = InterfaceEnemyHud("EnemyHudBoss", prefabs, body, 600f);

        // Compendium: the text area, shown when opened.
        var texts = InterfacePart("TextsDialog", hud.transform);
        var dialog = texts.AddComponent<TextsDialog>();
        dialog.m_textArea = InterfaceText(texts, "TextArea", body, 16f);
        texts.SetActive(false);

        var mixer = new AudioMixer { name = "Master" };
        foreach (var group in new[] { "SFX", "GUI" }) mixer.groups.Add(new AudioMixerGroup { name = group, audioMixer = mixer });
        AudioMan.instance.m_masterMixer = mixer;
    }

    static GameObject InterfaceEnemyHud(string name, Transform parent, TMP_FontAsset font, float width)
    {
        var go = InterfacePart(name, parent);
        var health = InterfacePart("Health", go.transform);
        ((RectTransform)health.transform).sizeDelta = new Vector2(width, 12f);
        InterfacePart("health_fast", health.transform, typeof(GuiBar));
        InterfacePart("health_slow", health.transform, typeof(GuiBar));
        for (int level = 2; level <= 3; level++)
        {
            var row = InterfacePart("level_" + level, go.transform);
            for (int i = 0; i < level - 1; i++)
            {
                var star = (RectTransform)InterfacePart("star", row.transform, typeof(Image)).transform;
                star.sizeDelta = new Vector2(14f, 14f);
                star.anchoredPosition = new Vector2(i * 16f, 0f);
            }
            row.SetActive(false);
        }
        InterfaceText(go, "Name", font, 30f);
        return go;
    }

    static GameObject InterfacePart(string name, Transform parent, params System.Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        foreach (var c in components) go.AddComponent(c);
        return go;
    }

    static TextMeshProUGUI InterfaceText(GameObject parent, string name, TMP_FontAsset font, float size)
    {
        var text = InterfacePart(name, parent.transform).AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = size;
        return text;
    }
}
