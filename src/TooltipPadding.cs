/*
 * Pads the title and body text of a tooltip by widening their TMP margins, so the panel gets a
 * frame. The untouched margins are stored once in a component on the tooltip root. Each call
 * rebuilds from those stored values, so repeated calls never stack padding, and turning the frame
 * off restores them.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot;

// Puts some padding around the game's item tooltips so the panel has a frame.
public static class TooltipPadding
{
    public const float Breathing = 20f;
    public const float FrameBand = 10f;
    public const float Edge = 30f;        // outer padding
    private const float BetweenTitleAndBody = 4f;

    public static void Apply(GameObject root, GameObject box, bool isItem)
    {
        if (root == null)
        {
            return;
        }
        bool framed = isItem && Plugin.TooltipFrame.Value;
        Original orig = root.GetComponent<Original>();
        // The stored-margins component is only added when framing is wanted. A tooltip that was
        // never framed has nothing to restore.
        if (orig == null)
        {
            if (!framed)
            {
                return;
            }
            orig = root.AddComponent<Original>();
        }
        TMP_Text topic = Find(root, "Topic");
        TMP_Text body = Find(root, "Text");
        foreach (TMP_Text text in new[] { topic, body })
        {
            if (text == null)
            {
                continue;
            }
            // Only the first margin seen for each text is recorded as the base.
            if (!orig.Margins.ContainsKey(text))
            {
                orig.Margins[text] = text.margin;   // left, top, right, bottom — per text
            }
            Vector4 margin = orig.Margins[text];
            if (framed)
            {
                bool hasTopic = topic != null && topic.gameObject.activeInHierarchy && !string.IsNullOrEmpty(topic.text);
                // For example, with a visible title, the title gets 30 on top and 0 below, and the
                // body gets 4 on top and 30 below. With no visible title, the body gets 30 on top.
                bool isTopic = text == topic || !hasTopic;
                bool isBody  = text == body || body == null;
                Vector4 pad = new(Edge, isTopic ? Edge : BetweenTitleAndBody, Edge, isBody ? Edge : 0);
                margin = new Vector4(margin.x + pad.x, margin.y + pad.y, margin.z + pad.z, margin.w + pad.w);
            }
            if (text.margin != margin)
            {
                text.margin = margin;
            }
        }
        orig.Applied = framed;
        if (box != null)
        {
            // Asks the layout to rebuild so the panel resizes around the new margins.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)box.transform);
        }
    }

    private static TMP_Text Find(GameObject root, string name)
    {
        Transform t = Utils.FindChild(root.transform, name);
        return t != null ? t.GetComponent<TMP_Text>() : null;
    }

    private class Original : MonoBehaviour
    {
        public readonly Dictionary<TMP_Text, Vector4> Margins = [];
        public bool Applied;
    }
}
