using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot
{
    // A search field above the crafting list that filters the recipes by item name.
    public static class RecipeSearch
    {
        private const string Name = "LLA_RecipeSearch";
        private const float Height = 30f;

        private static TMP_InputField _field;
        /// <summary>
        /// The filter reads this copy, not the field's text.
        /// </summary>
        private static string _query = "";
        private static TMP_Text _hint;

        // True while the player is typing into the field or the on-screen keyboard is up.
        public static bool Focused => _field != null && (_field.isFocused || OnScreenKeyboard.Blocking);

        // Whether the field can bring up the platform's own on-screen keyboard.
        private static bool SteamKeyboardAvailable()
        {
            try
            {
                // The member is looked up by name. If it is absent or the call throws, the
                // platform keyboard is treated as unavailable and ours is used.
                MethodInfo m = AccessTools.Method(_field.GetType(), "VirtualKeyboardAvailable");
                return m != null && (bool)m.Invoke(_field, null);
            }
            catch { return false; }
        }

        // Presses the repair button when it is shown and usable.
        private static void PressRepair()
        {
            try
            {
                InventoryGui igui = InventoryGui.instance;
                Button repair = igui != null ? igui.m_repairButton : null;
                if (repair != null && repair.gameObject.activeInHierarchy && repair.interactable)
                {
                    igui.OnRepairPressed();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Recipe search: repair: " + ex.Message);
            }
        }

        // Built once from the minimap's own name box, which is the game's text input:
        // cloning it keeps the font, sizing and virtual keyboard wiring.
        private static void Create(InventoryGui gui)
        {
            try
            {
                RectTransform list = gui.m_recipeListRoot;
                ScrollRect scroll = list != null ? list.GetComponentInParent<ScrollRect>() : null;
                RectTransform host = scroll != null ? (RectTransform)scroll.transform
                                   : list != null ? (RectTransform)list.parent : null;
                // The field anchors to the scroll rect, or failing that the list's parent. Without
                // either, no search is added.
                if (host == null) { return; }

                // The prototype exists only while a Minimap instance does, and is read by
                // reflection.
                TMP_InputField proto = Minimap.instance != null
                    ? AccessTools.Field(typeof(Minimap), "m_nameInput")?.GetValue(Minimap.instance) as TMP_InputField
                    : null;
                if (proto == null)
                {
                    Plugin.Log.LogWarning("Recipe search: no text field to copy.");
                    return;
                }

                // The field is parented to the host's parent, making it a sibling of the list
                // rather than scrolling inside it.
                GameObject go = UnityEngine.Object.Instantiate(proto.gameObject, host.parent, false);
                go.name = Name;
                // The copied field may be inactive.
                go.SetActive(true);
                _field = go.GetComponent<TMP_InputField>();
                _field.onValueChanged.RemoveAllListeners();
                _field.onSubmit.RemoveAllListeners();
                _field.onEndEdit.RemoveAllListeners();
                // The text is cleared before OnChanged is attached, so this does not trigger a
                // refilter.
                _field.text = "";
                // The on-screen keyboard also enforces this limit in Press.
                _field.characterLimit = 30;
                _field.lineType = TMP_InputField.LineType.SingleLine;
                // Members missing from this TMP_InputField, or of another type, are skipped
                // silently.
                SetMember(_field, "VirtualKeyboardTitle", "Search recipes");
                SetMember(_field, "VirtualKeyboardOnActivate", true);
                SetMember(_field, "CaretOnGamepadUsage", true);

                // The copied placeholder gets the search prompt.
                TMP_Text label = _field.placeholder as TMP_Text;
                if (label != null) { label.text = "Search recipes..."; label.enableWordWrapping = false; }

                _field.onValueChanged.AddListener(OnChanged);
                // Enter ends editing; the list already filters as the text changes.
                _field.onSubmit.AddListener(_ => _field.DeactivateInputField());

                // Placed above the list, which is shrunk to make room for it.
                RectTransform rt = (RectTransform)go.transform;
                // The field takes the top 30-unit strip of the host's rect, using the host's
                // horizontal anchors and offsets.
                rt.anchorMin = new Vector2(host.anchorMin.x, host.anchorMax.y);
                rt.anchorMax = new Vector2(host.anchorMax.x, host.anchorMax.y);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.offsetMin = new Vector2(host.offsetMin.x, host.offsetMax.y - Height);
                rt.offsetMax = new Vector2(host.offsetMax.x, host.offsetMax.y);
                rt.SetAsLastSibling();
                // The list's top edge moves down by 34, which is the field height plus a 4 gap.
                // Create runs only while _field is null, so the list is shrunk once.
                host.offsetMax = new Vector2(host.offsetMax.x, host.offsetMax.y - Height - 4f);

                // A gamepad hint at the right end of the field, naming the button that
                // opens the keyboard.
                if (_field.textComponent != null)
                {
                    // The field's text object is cloned to inherit its font. Every other behaviour
                    // on the clone is destroyed so only the text remains.
                    GameObject h = UnityEngine.Object.Instantiate(_field.textComponent.gameObject, go.transform, false);
                    h.name = "LLA_SearchHint";
                    foreach (MonoBehaviour junk in h.GetComponents<MonoBehaviour>())
                    {
                        if (!(junk is TMP_Text)) { UnityEngine.Object.Destroy(junk); }
                    }
                    _hint = h.GetComponent<TMP_Text>();
                    RectTransform hrt = (RectTransform)h.transform;
                    hrt.anchorMin = new Vector2(1f, 0f);
                    hrt.anchorMax = new Vector2(1f, 1f);
                    hrt.pivot = new Vector2(1f, 0.5f);
                    hrt.sizeDelta = new Vector2(60f, 0f);
                    hrt.anchoredPosition = new Vector2(-6f, 0f);
                    _hint.alignment = TextAlignmentOptions.Right;
                    _hint.richText = true;
                    _hint.raycastTarget = false;
                }

                Plugin.Debug("[UI] Recipe search added.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Recipe search: " + ex.Message);
            }
        }

        private static void SetMember(object target, string name, object value)
        {
            FieldInfo f = AccessTools.Field(target.GetType(), name);
            // The type check skips a same-named member of another type instead of throwing.
            if (f != null && f.FieldType.IsInstanceOfType(value)) { f.SetValue(target, value); }
        }

        private static void OnChanged(string text)
        {
            _query = text ?? "";
            // Re-filter now rather than on the next redraw.
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                InventoryGui.instance.UpdateCraftingPanel(false);
            }
        }

        // Built on the first draw of the panel, which is when the inventory opens.
        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
        private static class Patch_Create
        {
            private static void Prefix(InventoryGui __instance)
            {
                // If Create returns early without a field, it retries on every panel draw. The
                // setting is checked only until the field exists.
                if (_field == null && Plugin.RecipeSearchEnabled.Value) { Create(__instance); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static class Patch_Filter
        {
            private static void Prefix(List<Recipe> recipes)
            {
                // An empty or whitespace-only query leaves the list untouched.
                if (recipes == null || string.IsNullOrWhiteSpace(_query) || !Plugin.RecipeSearchEnabled.Value) { return; }
                string q = _query.Trim();
                // The list is edited in place before the original reads it. The match is a
                // case-insensitive substring of the localized name, so "axe" keeps any name
                // containing it. A null recipe or item has an empty name and is dropped.
                recipes.RemoveAll(r =>
                    (r != null && r.m_item != null
                        ? Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name)
                        : "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0);
            }
        }

        // On a controller, the right stick opens a keyboard for the field: the platform's
        // own where there is one and it is not overridden, otherwise ours.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class Patch_Input
        {
            private static void Postfix(InventoryGui __instance)
            {
                if (_field == null || !InventoryGui.IsVisible()) { return; }
                bool shown = _field.gameObject.activeInHierarchy;
                bool gamepad = ZInput.IsGamepadActive();

                if (_hint != null)
                {
                    // The hint hides while typing, since it only names the button that opens a
                    // keyboard.
                    bool showHint = gamepad && !Focused;
                    if (_hint.gameObject.activeSelf != showHint) { _hint.gameObject.SetActive(showHint); }
                    // The hint is reread every frame so a rebound button shows at once.
                    if (showHint) { _hint.text = Localization.instance.GetBoundKeyString("JoyRStick", true); }
                }

                if (shown & gamepad && !Focused && ZInput.GetButtonDown("JoyRStick"))
                {
                    if (!Plugin.AlwaysModKeyboard.Value && SteamKeyboardAvailable())
                    {
                        _field.Select();
                        _field.ActivateInputField();
                        // Returning here keeps our keyboard from opening on top of the platform
                        // one.
                        return;
                    }
                    OnScreenKeyboard.Open(_field);
                }
            }
        }

        // While the search is being typed into, the game treats it like chat input, so
        // the keys do not drive the player.
        [HarmonyPatch(typeof(Chat), "HasFocus")]
        private static class Patch_Typing
        {
            private static void Postfix(ref bool __result)
            {
                // This only ever forces true and leaves other chat focus as it was.
                if (RecipeSearch.Focused) { __result = true; }
            }
        }

        // A search must not survive its inventory window: reopening should show the
        // full list, not the last narrowing.
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class Patch_Clear
        {
            private static void Postfix()
            {
                if (_field == null) { return; }
                // Editing ends before the text is cleared.
                if (_field.isFocused) { _field.DeactivateInputField(); }
                if (_field.text.Length > 0) { _field.text = ""; }
                // This is reset directly, so the query is empty even when the text already was.
                _query = "";
            }
        }
    }
}
