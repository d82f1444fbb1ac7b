using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot.Vendors;

/// <summary>The one line under "Shop" that tells a new player how to unlock wares.</summary>
public static class StoreNote
{
    public const string Text = "Discover new lands and recipes so I can offer new item types!";
    private const float Room = 44f;           // height of the line
    public const float TopPad = 10f;          // gap between the title and the note, and note to list
    private static TMP_Text _note;
    private static StoreGui _shifted;

    private static void Ensure(StoreGui store)
    {
        // Built once; later Show calls only toggle and retext it.
        if (_note != null || store.m_rootPanel == null) return;
        TMP_Text title = FindTitle(store);
        if (title == null) { Plugin.Debug("Shop note: no title found."); return; }

        var go = new GameObject("LLA_ShopNote", typeof(RectTransform));
        go.transform.SetParent(title.transform.parent, false);
        var note = go.AddComponent<TextMeshProUGUI>();
        note.font = title.font;
        // 42% of the title size, at least 14: a 40-point title gives 16.8.
        note.fontSize = Mathf.Max(14f, title.fontSize * 0.42f);
        note.fontStyle = FontStyles.Italic;
        note.color = new Color(0.93f, 0.86f, 0.72f);
        note.alignment = TextAlignmentOptions.Center;
        note.enableWordWrapping = true;
        note.raycastTarget = false;
        note.text = Text;

        RectTransform trt = title.rectTransform;
        RectTransform nrt = (RectTransform)go.transform;
        nrt.anchorMin = trt.anchorMin;
        nrt.anchorMax = trt.anchorMax;
        nrt.pivot = new Vector2(0.5f, 1f);
        float panelWidth = ((RectTransform)store.m_rootPanel.transform).rect.width;
        // Leaves 30 units on each side of the panel; falls back to 360 while the panel is
        // unmeasured.
        nrt.sizeDelta = new Vector2(panelWidth > 1f ? panelWidth - 60f : 360f, Room);
        // stands below the title; ShiftList moves the list down to make room for it
        float titleBottom = trt.anchoredPosition.y - trt.rect.height * trt.pivot.y;
        // Title bottom is y minus height times pivot.y: y -20, height 50, pivot 0.5 gives -45, so
        // the note's top sits at -65.
        nrt.anchoredPosition = new Vector2(trt.anchoredPosition.x, titleBottom - TopPad - TopPad);
        _note = note;
        ShiftList(store, title.transform);
    }

    /// <summary>The visible 'Shop' label: the biggest text on the panel outside the list,
    /// the buttons and the gold counter.</summary>
    public static TMP_Text FindTitle(StoreGui store)
    {
        TMP_Text best = null;
        foreach (var t in store.m_rootPanel.GetComponentsInChildren<TMP_Text>(true))
        {
            // The list, button labels and coin counter are skipped. The largest font wins, and
            // ties keep the first found.
            if (store.m_listRoot != null && t.transform.IsChildOf(store.m_listRoot)) continue;
            if (t.GetComponentInParent<Button>() != null) continue;
            if (t == store.m_coinText) continue;
            if (best == null || t.fontSize > best.fontSize) best = t;
        }
        return best;
    }

    /// <summary>Shrink the list's height by the note's room and push it down past the note.</summary>
    private static void ShiftList(StoreGui store, Transform title)
    {
        // Runs once per store window, so repeated Shows never push the list further down, and a
        // window built anew after a world reload is shifted again.
        if (_shifted == store) return;
        _shifted = store;
        Transform root = store.m_rootPanel.transform;
        var moved = new System.Collections.Generic.HashSet<Transform>();
        foreach (Transform start in new[] { store.m_listRoot, store.m_listScroll != null ? store.m_listScroll.transform : null })
        {
            Transform c = start;
            while (c != null && c.parent != null && c.parent != root && !title.IsChildOf(c.parent)) c = c.parent;
            // Either way the top edge drops by 54 (44 + 10) and the bottom stays put. An ancestor
            // that the list and the scrollbar share moves once.
            if (c is RectTransform rt && moved.Add(rt))
            {
                // Valheim sometimes stretches the list between two anchors (offsets) and sometimes
                // pins it with an anchor and a size (anchoredPosition) - handle both.
                if (rt.anchorMin.y != rt.anchorMax.y)
                    rt.offsetMax = new Vector2(rt.offsetMax.x, rt.offsetMax.y - Room - TopPad);
                else
                {
                    // Height shrinks by 54 and the pivot drops by 54 × pivot.y (27 at 0.5), so the
                    // top moves down 54 whatever the pivot.
                    float h = rt.sizeDelta.y;
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, h - Room - TopPad);
                    rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y - (Room + TopPad) * rt.pivot.y);
                }
            }
        }
    }

    /// <summary>On the Quests tab the Shop-only line goes, replaced by how quests work.</summary>
    public const string QuestText = "Up to 3 quests at a time. Accepted quests are marked on your map.";
    /// <summary>Shown when the story has nowhere left to send you.</summary>
    public const string EmptyText = "No work for you yet. Defeat the next boss and new lands open up, then come back.";

    /// <summary>Keep the note in step with the open store and active tab.</summary>
    public static void SetFor(Tabs.Tab tab)
    {
        if (_note == null) return;
        if (tab != Tabs.Tab.Quests) { _note.text = Text; return; }
        // Empty-quest text depends on the last quest list shown.
        _note.text = QuestBoard.LastListEmpty ? EmptyText : QuestText;
    }

    [HarmonyPatch(typeof(StoreGui), "Show")]
    private static class Patch_Show
    {
        private static void Postfix(StoreGui __instance)
        {
            // The note is built for every store but shown only for shops.
            Ensure(__instance);
            // hidden for plain vendors
            if (_note != null) _note.gameObject.SetActive(Shop.ShopOf(__instance.m_trader, out _) != null);
        }
    }
}
