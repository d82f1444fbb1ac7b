using System.Text;
using HarmonyLib;
using LegendaryLoot.Core;
using TMPro;
using UnityEngine;

namespace LegendaryLoot.Vendors;

/// <summary>
/// The mystery trade row's title, flowing.
///
/// Each letter samples the tier colours a little later than the one before, so a wave runs
/// along the name. Phases come straight off the clock instead of being accumulated.
/// </summary>
public class MysteryText : MonoBehaviour
{
    /// <summary>
    /// One sweep across the stops takes 1 / 0.35, about 2.9 seconds, then it runs back.
    /// </summary>
    private const float Speed = 0.35f;
    /// <summary>
    /// Each letter lags 0.06, so the tenth letter trails the first by 0.54.
    /// </summary>
    private const float Spread = 0.06f;

    // The tier colours the wave passes through, in order.
    private static readonly Tier[] Stops =
    {
        Tier.Uncommon, Tier.Magic, Tier.Rare, Tier.Epic, Tier.Legendary, Tier.Unique,
    };

    public string Plain;

    private TMP_Text _text;
    private readonly StringBuilder _sb = new StringBuilder();

    private void Awake() => _text = GetComponent<TMP_Text>();

    private void Update()
    {
        if (_text == null || string.IsNullOrEmpty(Plain)) return;
        _sb.Clear();
        // Unscaled time keeps the wave moving while the game is paused or slowed.
        float t = Time.unscaledTime * Speed;
        for (int i = 0; i < Plain.Length; i++)
        {
            char c = Plain[i];
            // Spaces get no colour tag.
            if (c == ' ') { _sb.Append(c); continue; }
            Color color = Sample(t - i * Spread);
            _sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(color)).Append('>')
               .Append(c).Append("</color>");
        }
        // The text is rebuilt every frame from Plain.
        _text.text = _sb.ToString();
    }

    // Ping-pong across the stops rather than looping.
    private static Color Sample(float t)
    {
        // f runs 0..5 across the six stops.
        float f = Mathf.PingPong(t, 1f) * (Stops.Length - 1);
        // At f = 5 the last pair is used with weight 1, avoiding an index past the end.
        int i = Mathf.Min(Mathf.FloorToInt(f), Stops.Length - 2);
        return Color.Lerp(Tiers.GetColor(Stops[i]), Tiers.GetColor(Stops[i + 1]), f - i);
    }

    // After the list is filled, the mystery row's name gets the animation; a sold-out row is
    // greyed out instead.
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
    private static class Patch_FillList
    {
        private static void Postfix(StoreGui __instance)
        {
            Trader.TradeItem mystery = Shop.MysteryEntry;
            if (mystery == null || __instance.m_trader == null) return;
            // Row i is taken to be the i-th available item.
            int i = __instance.m_trader.GetAvailableItems().IndexOf(mystery);
            if (i < 0 || i >= __instance.m_itemList.Count) return;

            Transform name = __instance.m_itemList[i].transform.Find("name");
            var label = name != null ? name.GetComponent<TMP_Text>() : null;
            if (label == null) return;

            // Reused on later refills, so a label carries one animator.
            var flow = label.GetComponent<MysteryText>() ?? label.gameObject.AddComponent<MysteryText>();
            flow.Plain = mystery.m_name;

            if (Shop.IsSoldOut(mystery))
            {
                // Disabled so Update doesn't overwrite the grey plain name.
                flow.enabled = false;
                label.text = mystery.m_name;
                label.color = Color.grey;

                // Dim the icon too.
                Transform icon = __instance.m_itemList[i].transform.Find("icon");
                var img = icon != null ? icon.GetComponent<UnityEngine.UI.Image>() : null;
                if (img != null) img.color = new Color(0.45f, 0.45f, 0.45f, 0.8f);
            }
            else
            {
                flow.enabled = true;
            }
        }
    }
}
