// Plain stand-in for the game's scene parts the item powers use, written from this project's
// calls: the HUD's damage numbers, which the crit marker restyles.
using UnityEngine;

public static partial class World
{
    static partial void LoadPowers(GameObject hud) => hud.AddComponent<DamageText>();
}
