using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Powers;

public static class Summons
{
    /// <summary>
    /// These keys are written on the summon's ZDO. Renaming any of them stops summons already saved
    /// in a world from being recognised, because every reader goes by the key.
    /// </summary>
    private const string KeySummon = "LLA_Summon";
    private const string KeyOwner = "LLA_SummonOwner";
    private const string KeyDamage = "LLA_SummonDamageMult";
    private const string KeyScale = "LLA_SummonScale";
    private const string KeyHitDamage = "LLA_SummonHitDamage";
    private const string KeyInvulnerable = "LLA_SummonInvulnerable";
    private const string KeyLook = "LLA_SummonLook";

    /// <summary>The look name saved with a summon, or "".</summary>
    public static string LookOf(Character c)
    {
        // A null character, or one without a network view, yields "" instead of throwing.
        var z = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
        return z == null ? "" : z.GetString(KeyLook, "");
    }

    /// <summary>Whether the character was made by a summon effect.</summary>
    public static bool IsSummon(Character c)
    {
        var z = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
        return z != null && z.GetBool(KeySummon);
    }

    /// <summary>
    /// A summon's shield: nothing harms it at all. Distinct from the damage
    /// meter, which only caps what a hit deals. The flag lives on the summon's
    /// ZDO, so it behaves the same wherever the summon is simulated.
    /// </summary>
    public static bool IsInvulnerable(Character c)
    {
        var z = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
        // Both flags are required, so an invulnerable flag on a non-summon has no effect.
        return z != null && z.GetBool(KeySummon) && z.GetBool(KeyInvulnerable);
    }
    // ---------------------------------------------------------------- registry

    private class Active
    {
        /// <summary>
        /// One entry for each summon this client spawned. Only Spawn adds entries.
        /// </summary>
        public Character Character;
        public string Group;
        public float Until;
    }

    /// <summary>
    /// Cleared on Game.Start and by DespawnAll. A summon spawned by another client never appears
    /// here.
    /// </summary>
    private static readonly List<Active> Mine = new List<Active>();
    private static Coroutine _loop;

    // ------------------------------------------------------------------- spawn

    /// <summary>
    /// Summons a tameable creature and hands it to the player. It then
    /// behaves like any other tame: it follows, and it fights whatever
    /// that player is fighting without targeting players itself.
    /// </summary>
    public static Character Spawn(Player owner, string prefabName, Vector3 position, float duration, float damageMult, float healthMult, float scale, int max, string group, float hitDamage = 0f, bool invulnerable = false, string look = null)
    {
        if (owner == null || ZNetScene.instance == null)
        {
            return null;
        }

        // A '|' separated list lets one effect summon a creature with no catalogue
        // entry of its own, by falling back onto a related one.
        GameObject prefab = null;
        // A null name is treated as empty so Split cannot throw. The first name that resolves to a
        // prefab wins.
        foreach (string name in (prefabName ?? "").Split('|'))
        {
            prefab = ZNetScene.instance.GetPrefab(name.Trim());
            if (prefab != null)
            {
                break;
            }
        }
        if (prefab == null)
        {
            Plugin.Log.LogWarning($"Summon: no creature called '{prefabName}'.");
            return null;
        }

        // Dead or destroyed summons are pruned first so they do not hold slots under the cap.
        Mine.RemoveAll(a => a.Character == null || a.Character.IsDead());

        // A cap replaces the oldest of this group instead of letting them pile up.
        var ofGroup = Mine.FindAll(a => a.Group == group);
        // A max of zero or below means no cap. FindAll keeps spawn order, so index 0 is the
        // oldest. With max 2 and two alive, one is removed and the new one brings the count back
        // to 2.
        while (max > 0 && ofGroup.Count >= max)
        {
            Despawn(ofGroup[0].Character);
            Mine.Remove(ofGroup[0]);
            ofGroup.RemoveAt(0);
        }

        var go = Object.Instantiate(prefab, position, Quaternion.LookRotation(owner.transform.forward));
        var character = go.GetComponent<Character>();
        if (character == null)
        {
            // A prefab without a Character cannot be tracked as a summon, so the object is removed
            // again.
            Object.Destroy(go);
            return null;
        }

        // A multiplier of zero or below, or about 1, leaves health as the prefab defines it.
        // Otherwise current health is set as well so the summon starts full: 200 × 1.5 gives 300
        // for both.
        if (healthMult > 0f && !Mathf.Approximately(healthMult, 1f))
        {
            float health = character.GetMaxHealth() * healthMult;
            character.SetMaxHealth(health);
            character.SetHealth(health);
        }

        // on the ally side
        character.m_faction = Character.Faction.Players;

        var nview = go.GetComponent<ZNetView>();
        var zdo = nview != null ? nview.GetZDO() : null;
        // Without a ZDO none of the keys are written, and every check here will not see this
        // character as a summon.
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_tamed, true);
            zdo.Set(ZDOVars.s_tamedName, "Ally");
            zdo.Set(ZDOVars.s_follow, owner.GetPlayerName());
            zdo.Set(KeySummon, true);
            zdo.Set(KeyOwner, owner.GetPlayerName());
            // A non-positive multiplier or scale is stored as 1, so readers always get a usable
            // factor.
            zdo.Set(KeyDamage, damageMult > 0f ? damageMult : 1f);
            zdo.Set(KeyScale, scale > 0f ? scale : 1f);
            // Written only when set. Readers fall back to 0 for hit damage and false for
            // invulnerable.
            if (hitDamage > 0f)
            {
                zdo.Set(KeyHitDamage, hitDamage);
            }
            if (invulnerable)
            {
                zdo.Set(KeyInvulnerable, true);
            }
            if (!string.IsNullOrEmpty(look))
            {
                zdo.Set(KeyLook, look);
            }
        }

        // after the save values above, so the look survives the re-create it causes
        SummonLooks.Apply(character);

        // Only this client sets the scale here. SyncLoop re-applies it from the ZDO everywhere
        // else.
        if (scale > 0f && !Mathf.Approximately(scale, 1f))
        {
            go.transform.localScale = Vector3.one * scale;
        }

        // Becomes a tame so the game keeps it following its owner.
        var tameable = go.GetComponent<Tameable>();
        if (tameable != null)
        {
            // An empty effect list means taming plays no effect.
            tameable.m_tamedEffect = new EffectList();
            tameable.Tame();
        }
        else
        {
            // Some humanoids lack it; without it nothing tells the game who it follows.
            go.AddComponent<Tameable>();
        }

        // The follow and targeting settings below exist only on MonsterAI, so an AnimalAI is
        // swapped for one.
        var ai = go.GetComponent<MonsterAI>();
        if (ai == null)
        {
            var animal = go.GetComponent<AnimalAI>();
            if (animal != null)
            {
                Object.Destroy(animal);
                ai = go.AddComponent<MonsterAI>();
            }
        }

        if (ai != null)
        {
            ai.SetFollowTarget(owner.gameObject);

            // Don't chase on its own, but once the player swings at something it
            // joins in.
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            // The 60 m range and 180° view hold for 10 seconds. NormalAwareness then sets 20 m and
            // 90°.
            ai.m_alertRange = ai.m_viewRange = ai.m_hearRange = 60f;
            ai.m_viewAngle = 180f;

            // Wide awareness at first, then drop back to normal.
            Plugin.Instance.StartCoroutine(NormalAwareness(ai, 10f));
        }

        Mine.Add(new Active { Character = character, Group = group, Until = Time.time + duration });
        Plugin.Instance.StartCoroutine(Timer(character, duration));

        return character;
    }

    private static IEnumerator NormalAwareness(MonsterAI ai, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The AI is destroyed along with a summon that is already gone.
        if (ai == null)
        {
            yield break;
        }
        ai.m_alertRange = ai.m_viewRange = ai.m_hearRange = 20f;
        ai.m_viewAngle = 90f;
    }
    // ----------------------------------------------------------------- lifetime

    private static IEnumerator Timer(Character c, float duration)
    {
        // A duration of zero or below still lasts one second.
        yield return new WaitForSeconds(Mathf.Max(1f, duration));
        // A summon that has already died gets no despawn effect.
        if (c != null && !c.IsDead())
        {
            Despawn(c);
        }
    }

    public static void Despawn(Character c)
    {
        if (c == null)
        {
            return;
        }

        // The effect plays on whichever client calls this. Only the owner actually removes the
        // object.
        var effect = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_perfectdodge") : null;
        if (effect != null)
        {
            Object.Instantiate(effect, c.transform.position, Quaternion.identity);
        }

        // Only the owner may remove a network object.
        if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner() && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    public static void DespawnAll()
    {
        // Summons this client does not own are skipped by Despawn, but they are still dropped from
        // the registry.
        foreach (var a in Mine)
        {
            Despawn(a.Character);
        }
        Mine.Clear();
    }

    // ------------------------------------------------------------------ patches

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    private static class Patch_IsEnemy
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // This can only turn hostility off. It never makes two characters enemies.
            if (__result && Ignores(a, b))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "SetTarget")]
    private static class Patch_SetTarget
    {
        private static bool Prefix(MonsterAI __instance, Character attacker)
        {
            // Returning false skips the original, so being hit does not make a wild creature turn
            // on a shielded summon.
            return !Ignores(__instance.m_character, attacker);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    private static class Patch_UpdateTarget
    {
        private static void Postfix(MonsterAI __instance)
        {
            // Clears any shielded summon that the game's own target pick chose.
            if (__instance.m_targetCreature != null && Ignores(__instance.m_character, __instance.m_targetCreature))
            {
                __instance.m_targetCreature = null;
            }
        }
    }

    /// <summary>True when "me" should leave "other" alone because "other" is someone's shielded summon.</summary>
    private static bool Ignores(Character me, Character other)
    {
        // Players and tames are exempt. Since summons are tamed, only wild creatures ignore
        // shielded summons.
        return other != null && me != null && !me.IsPlayer() && !me.IsTamed() && IsInvulnerable(other);
    }

    [HarmonyPatch(typeof(Game), "Start")]
    private static class Patch_Start
    {
        private static void Postfix()
        {
            // Stops the previous loop so entering another world does not run two loops at once.
            if (_loop != null)
            {
                Plugin.Instance.StopCoroutine(_loop);
            }
            _loop = Plugin.Instance.StartCoroutine(SyncLoop());
            // Entries from the previous world refer to characters that no longer exist.
            Mine.Clear();
        }
    }

    /// <summary>
    /// Keeps summons on the ally side. A character's faction comes from its
    /// definition, not its tame state, so it is set again when the character
    /// starts and on a loop for the ones that are already around.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Start")]
    private static class Patch_CharacterStart
    {
        private static void Postfix(Character __instance)
        {
            if (!IsSummon(__instance))
            {
                return;
            }
            __instance.m_faction = Character.Faction.Players;
            // covers a look that did not exist when the save was written
            SummonLooks.Apply(__instance);
        }
    }

    private static IEnumerator SyncLoop()
    {
        // One wait object is reused for every pass.
        var wait = new WaitForSeconds(0.5f);
        while (true)
        {
            yield return wait;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || !IsSummon(character))
                {
                    continue;
                }

                character.m_faction = Character.Faction.Players;
                // a look chosen after this one was made still applies at once
                SummonLooks.Apply(character);

                var ai = character.GetComponent<MonsterAI>();
                // Spawn sets this only on the client that made the summon. This pass applies it to
                // every copy.
                if (ai != null && ai.m_attackPlayerObjects)
                {
                    ai.m_attackPlayerObjects = false;
                }

                // Only the owner picks targets, so one client decides for each summon.
                if (ai != null && character.m_nview.IsOwner())
                {
                    PickFight(character, ai);
                }

                // The 0.01 tolerance avoids rewriting the same scale every half second. A scale of
                // 1 is left alone.
                float wanted = character.m_nview.GetZDO().GetFloat(KeyScale, 1f);
                if (wanted > 0f && !Mathf.Approximately(wanted, 1f) && Mathf.Abs(character.transform.localScale.x - wanted) > 0.01f)
                {
                    character.transform.localScale = Vector3.one * wanted;
                }
            }
        }
    }

    /// <summary>
    /// When the summon has no living target, the nearest enemy within range
    /// becomes its target; from then its own target handling keeps it there.
    /// </summary>
    private static void PickFight(Character summon, MonsterAI ai)
    {
        var current = ai.m_targetCreature;
        if (current != null && !current.IsDead())
        {
            return;
        }

        Character victim = null;
        // Squared distance, so 900 is a 30 m radius and no square root is needed.
        float best = 30f * 30f;
        Vector3 from = summon.transform.position;

        foreach (var other in Character.GetAllCharacters())
        {
            // Players, summons and tames are never chosen, whatever IsEnemy says.
            if (other == null || other == summon || other.IsDead() || other.IsPlayer() || IsSummon(other) || other.IsTamed())
            {
                continue;
            }
            if (!BaseAI.IsEnemy(summon, other))
            {
                continue;
            }
            float d = (other.transform.position - from).sqrMagnitude;
            if (d < best)
            {
                best = d;
                victim = other;
            }
        }

        if (victim == null)
        {
            return;
        }

        ai.m_targetCreature = victim;
        // Alerting makes it engage at once rather than idle toward the target.
        ai.SetAlerted(true);
    }

    /// <summary>The damage meter: a summon deals only a fraction of what it should.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    private static class Patch_Damage
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null)
            {
                return;
            }

            // A shielded summon cannot be harmed by anything. Zeroing the
            // damage is enough: Damage() then deals nothing and raises no
            // hit, so neither the health bar nor any hit-based effect fires
            if (IsSummon(__instance) && __instance.m_nview.GetZDO().GetBool(KeyInvulnerable))
            {
                // An empty damage set replaces every damage type at once.
                hit.m_damage = new HitData.DamageTypes();
                return;
            }

            // From here on, only hits dealt by a summon are changed.
            var attacker = hit.GetAttacker();
            if (attacker == null || !IsSummon(attacker))
            {
                return;
            }

            // A summon never harms a player or another summon.
            if (__instance.IsPlayer() || IsSummon(__instance))
            {
                hit.m_damage = new HitData.DamageTypes();
                return;
            }

            var zdo = attacker.m_nview.GetZDO();

            // A flat amount per blow, whatever the blow was built for: a weapon
            // meant to fell a boss would otherwise do the same to anything else.
            float flat = zdo.GetFloat(KeyHitDamage, 0f);
            // The scale factor makes the total equal the flat amount while keeping the split
            // between types. A hit of 80 with flat 20 is scaled by 0.25. A total of zero is
            // skipped to avoid dividing by it.
            float current = hit.GetTotalDamage();
            if (flat > 0f && current > 0f)
            {
                hit.m_damage.Modify(flat / current);
            }

            // then the damage meter scales what it deals
            float mult = zdo.GetFloat(KeyDamage, 1f);
            // Applied after the flat amount, so it scales that: flat 20 with a multiplier of 1.5
            // deals 30.
            if (!Mathf.Approximately(mult, 1f))
            {
                hit.m_damage.Modify(mult);
            }
        }
    }

    /// <summary>A summon drops nothing when it dies.</summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    private static class Patch_NoDrops
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null)
            {
                return;
            }
            if (IsSummon(__instance.GetComponent<Character>()))
            {
                // Cleared in place, since the caller uses this same list.
                __result.Clear();
            }
        }
    }

    /// <summary>A summon may not damage buildings.</summary>
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    private static class Patch_NoBuildingDamage
    {
        private static bool Prefix(HitData hit)
        {
            // Returning false skips the whole original Damage. Hits from anything else pass
            // through unchanged.
            return hit == null || !IsSummon(hit.GetAttacker());
        }
    }

    /// <summary>Nor may it damage placed pieces that are destructible.</summary>
    [HarmonyPatch(typeof(Destructible), "Damage")]
    private static class Patch_NoPlacedObjectDamage
    {
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            if (hit == null || !IsSummon(hit.GetAttacker()))
            {
                return true;
            }
            // A player's own building counts as a placed piece; natural objects do not.
            return __instance.GetComponent<Piece>() == null;
        }
    }

    /// <summary>The summon never outlives the world it was made in.</summary>
    [HarmonyPatch(typeof(Game), "ContinueLogout")]
    private static class Patch_Logout
    {
        private static void Prefix()
        {
            // A prefix, so the summons are removed before the original logout runs.
            DespawnAll();
        }
    }

    /// <summary>
    /// Clears summons saved in the world, reaching any the registry has
    /// lost track of. Read from the ZDO rather than held references.
    /// </summary>
    [HarmonyPatch(typeof(Game), "SpawnPlayer")]
    private static class Patch_Cleanup
    {
        private static void Postfix()
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                return;
            }

            // Summons are matched by the owner name stored at spawn.
            string name = player.GetPlayerName();
            // Collected first and destroyed afterwards, so the instance dictionary is not changed
            // while it is being enumerated.
            var targets = new List<ZNetView>();

            foreach (var nview in ZNetScene.instance.m_instances.Values)
            {
                var zdo = nview != null ? nview.GetZDO() : null;
                if (zdo == null || !zdo.GetBool(KeySummon) || zdo.GetString(KeyOwner, "") != name)
                {
                    continue;
                }
                targets.Add(nview);
            }

            foreach (var nview in targets)
            {
                // Only the owner may destroy a network object. Other copies are left to their
                // owner.
                if (nview.IsOwner())
                {
                    nview.Destroy();
                }
            }
        }
    }
}
