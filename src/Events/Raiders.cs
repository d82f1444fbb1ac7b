/*
 * Gives event shrines their behaviour through Harmony patches keyed on the KeyWardMax ZDO float:
 * any WearNTear with a positive value is treated as a shrine. The Awake postfix reruns SetupWard
 * whenever a shrine loads, restoring its health, name and health bar. The two damage prefixes drop
 * hits from players and tamed creatures. The MonsterAI postfix keeps creatures whose ZDO holds
 * KeyTarget locked onto that shrine. WardHealthBar draws a world-space bar above the shrine.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace LegendaryLoot.Events
{
    public static class Raiders
    {
        /// <summary>
        /// Written by EventRunner on Defend raiders, holding the shrine's id.
        /// </summary>
        public const string KeyTarget = "LLA_RaidTarget";
        /// <summary>
        /// Written by EventRunner on the shrine, holding its maximum health.
        /// </summary>
        public const string KeyWardMax = "LLA_WardMax";

        /// <summary>
        /// Called by EventRunner right after tagging the shrine and by the Awake patch on every
        /// load. The component check keeps repeated calls from stacking health bars.
        /// </summary>
        internal static void SetupWard(GameObject go)
        {
            foreach (var area in go.GetComponentsInChildren<PrivateArea>(true))
                Object.Destroy(area);
            ZNetView zn = go.GetComponent<ZNetView>();
            float max = zn != null && zn.IsValid() ? zn.GetZDO().GetFloat(KeyWardMax, 0f) : 0f;
            WearNTear wnt = go.GetComponent<WearNTear>();
            // A missing or zero stored value leaves the prefab's health untouched.
            if (wnt != null && max > 0f)
                wnt.m_health = max;
            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "Shrine of Protection";
                piece.m_canBeRemoved = false;
            }
            if (go.GetComponent<WardHealthBar>() == null)
                go.AddComponent<WardHealthBar>();
        }

        /// <summary>
        /// A Harmony prefix returning false skips the original, so blocked hits deal no damage.
        /// Both the direct Damage path and the RPC_Damage path are covered.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        private static class Patch_WardDamage
        {
            private static bool Prefix(WearNTear __instance, HitData hit)
            {
                return !PlayerHitsWard(__instance, hit);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static class Patch_WardRpcDamage
        {
            private static bool Prefix(WearNTear __instance, HitData hit)
            {
                return !PlayerHitsWard(__instance, hit);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Awake")]
        private static class Patch_WardAwake
        {
            private static void Postfix(WearNTear __instance)
            {
                ZNetView zn = __instance.m_nview;
                if (zn == null || !zn.IsValid() || zn.GetZDO().GetFloat(KeyWardMax, 0f) <= 0f)
                    return;
                SetupWard(__instance.gameObject);
            }
        }

        private static bool PlayerHitsWard(WearNTear wnt, HitData hit)
        {
            ZNetView zn = wnt.m_nview;
            // Only shrines are protected; all other objects take damage normally.
            if (hit == null || zn == null || !zn.IsValid() || zn.GetZDO().GetFloat(KeyWardMax, 0f) <= 0f)
                return false;
            Character attacker = hit.GetAttacker();
            // Hits with no attacker still go through.
            return attacker != null && (attacker.IsPlayer() || attacker.IsTamed());
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class Patch_Target
        {
            /// <summary>
            /// Overrides the game's own target choice after it runs: drops any creature target,
            /// allows attacking player objects, and sets the ref flags so the caller treats the
            /// shrine as seen and heard. It stops applying while the shrine instance is not loaded.
            /// </summary>
            private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            {
                ZNetView zn = __instance.m_nview;
                if (zn == null || !zn.IsValid())
                    return;
                ZDOID id = zn.GetZDO().GetZDOID(KeyTarget);
                if (id == ZDOID.None)
                    return;
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                StaticTarget target = go != null ? go.GetComponent<StaticTarget>() : null;
                if (target == null)
                    return;
                __instance.m_attackPlayerObjects = true;
                __instance.m_targetCreature = null;
                __instance.m_targetStatic = target;
                canHearTarget = true;
                canSeeTarget = true;
            }
        }
    }
    public class WardHealthBar : MonoBehaviour
    {
        private WearNTear _wnt;
        private RectTransform _fill;
        private Image _fillImage;
        private GameObject _root;

        /// <summary>
        /// The canvas is 220 × 26 units at 0.01 scale, about 2.2 m by 0.26 m, placed 3 m above the
        /// shrine.
        /// </summary>
        void Start()
        {
            _wnt = GetComponent<WearNTear>();
            _root = new GameObject("LLA_WardBar", typeof(RectTransform));
            _root.transform.SetParent(transform, false);
            _root.transform.localPosition = Vector3.up * 3f;
            _root.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var rt = (RectTransform)_root.transform;
            rt.sizeDelta = new Vector2(220f, 26f);
            rt.localScale = Vector3.one * 0.01f;
            // Negative inset pushes the border 3 units outside the bar, while the fill sits 2
            // units inside it.
            Image(_root.transform, "Border", new Color(0.05f, 0.04f, 0.03f, 0.95f), Vector2.zero, Vector2.one, -3f);
            Image(_root.transform, "Back", new Color(0.18f, 0.15f, 0.12f, 0.9f), Vector2.zero, Vector2.one, 0f);
            _fillImage = Image(_root.transform, "Fill", new Color(0.35f, 0.65f, 1f), Vector2.zero, Vector2.one, 2f);
            _fill = _fillImage.rectTransform;
        }

        /// <summary>
        /// Stretches the image across its parent's anchors, shrunk inward by inset on every side;
        /// raycasts are off.
        /// </summary>
        private static Image Image(Transform parent, string name, Color color, Vector2 min, Vector2 max, float inset)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            Image img = go.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        void LateUpdate()
        {
            if (_root == null || _wnt == null)
                return;
            Camera cam = Utils.GetMainCamera();
            // Hides the bar beyond 80 m from the camera.
            bool near = cam != null && Vector3.Distance(cam.transform.position, transform.position) < 80f;
            if (_root.activeSelf != near)
                _root.SetActive(near);
            if (!near)
                return;
            // Turns the canvas to face along the camera's view direction.
            _root.transform.rotation = Quaternion.LookRotation(_root.transform.position - cam.transform.position);
            float pct = Mathf.Clamp01(_wnt.GetHealthPercentage());
            // The fill width follows health. Its colour is red at 15% health or below and blue at
            // 75% or above, smoothly blended between; 45% gives InverseLerp 0.5, which lands
            // halfway between the two.
            _fill.anchorMax = new Vector2(pct, 1f);
            _fillImage.color = Color.Lerp(new Color(0.9f, 0.2f, 0.15f), new Color(0.35f, 0.65f, 1f),
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.75f, pct)));
        }
    }
}
