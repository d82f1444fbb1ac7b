// Plain stand-in for the parts of the game's scene that world events use, written from this
// project's calls: the large map's root with its biome caption (the countdown hangs under it) and
// the main camera that follows the player (the ward's health bar faces it).
using TMPro;
using UnityEngine;

public static partial class World
{
    static partial void LoadEvents(GameObject hud)
    {
        var map = hud.GetComponent<Minimap>();
        map.m_largeRoot = new GameObject("large", typeof(RectTransform));
        map.m_largeRoot.transform.SetParent(hud.transform, false);
        map.m_largeRoot.SetActive(false);
        var caption = new GameObject("biome", typeof(RectTransform));
        caption.transform.SetParent(map.m_largeRoot.transform, false);
        map.m_biomeNameLarge = caption.AddComponent<TextMeshProUGUI>();
        map.m_biomeNameLarge.fontSize = 36f;

        var camera = new GameObject("_MainCamera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<Follow>();
        camera.transform.position = new Vector3(0f, 2f, -4f);
    }

    /// <summary>Keeps the camera 2 m above and 4 m behind the local player, each frame.</summary>
    sealed class Follow : MonoBehaviour
    {
        void LateUpdate()
        {
            if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 2f, -4f);
        }
    }
}
