// Plain stand-in content for the item powers, written from this project's calls: the staffs and
// the bomb whose projectiles lend the powers their hit effects, meteors and lobs; the creatures
// the powers summon (Wolf), borrow a body from (Seagal) or a stomp from (Eikthyr); the effect
// prefabs the code and powers.yml name; the status effects the powers copy or block; and the
// player's animated body, whose speed the attack-speed powers change.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public static partial class Content
{
    static partial void AddPowers()
    {
        foreach (var name in new[] { "vfx_fireball_hit", "vfx_lightning_hit", "vfx_iceshard_hit", "vfx_ooze_hit", "vfx_stomp",
                     "fx_perfectdodge", "vfx_seagull_death", "sfx_archery_target_hit" })
            Prefabs.Add(Prefab(name));

        // Item, type, skill, damage, its projectile, the projectile's hit effect and blast radius.
        Launcher("StaffFireball", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, "fire 40", "staff_fireball_projectile", "vfx_fireball_hit", 2f);
        Launcher("StaffLightning", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, "lightning 30", "staff_lightning_projectile", "vfx_lightning_hit", 0f);
        Launcher("StaffIceShards", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, "frost 20", "staff_iceshard_projectile", "vfx_iceshard_hit", 0f);
        Launcher("BombOoze", ItemType.OneHandedWeapon, SkillType.None, "poison 30", "bomb_ooze_projectile", "vfx_ooze_hit", 3f).m_gravity = 20f;
        // A spear is thrown by its secondary attack and comes down as an item where it hits.
        var spear = Weapon("SpearFlint", ItemType.OneHandedWeapon, SkillType.Spears, "pierce 20", null).m_itemData.m_shared;
        spear.m_secondaryAttack = new Attack { m_attackStamina = 0f, m_projectileAccuracy = 0f, m_projectileAccuracyMin = 0f };
        var thrown = Prefab("spear_projectile", typeof(ZNetView), typeof(Projectile)).GetComponent<Projectile>();
        thrown.m_respawnItemOnHit = true;
        Prefabs.Add(thrown.gameObject);
        spear.m_secondaryAttack.m_attackProjectile = thrown.gameObject;

        var wolf = Creature("Wolf", "Wolf", Character.Faction.ForestMonsters, 80f, typeof(Humanoid), typeof(MonsterAI), typeof(Tameable), typeof(CharacterDrop));
        wolf.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Find("LeatherScraps") });
        Visual(wolf, typeof(Animator), typeof(MeshRenderer));

        // The gull's body: an animated child that flies.
        var gull = Creature("Seagal", "Seagal", Character.Faction.AnimalsVeg, 1f, typeof(Character), typeof(AnimalAI));
        var body = Visual(gull, typeof(Animator), typeof(MeshRenderer));
        foreach (var flag in new[] { "flying", "landed", "idle" })
            body.GetComponent<Animator>().m_parameters.Add(new AnimatorControllerParameter { name = flag, type = AnimatorControllerParameterType.Bool });

        // The boss whose default stomp attack has a trigger effect.
        var eikthyr = Creature("Eikthyr", "Eikthyr", Character.Faction.Boss, 500f, typeof(Humanoid), typeof(MonsterAI));
        var stomp = Prefab("Eikthyr_stomp", typeof(ItemDrop)).GetComponent<ItemDrop>();
        stomp.m_itemData.m_shared.m_attack.m_triggerEffect = Effect("vfx_stomp");
        var boss = eikthyr.GetComponent<Humanoid>();
        boss.m_boss = true;
        boss.m_defaultItems = new[] { stomp.gameObject };

        var shield = ScriptableObject.CreateInstance<SE_Shield>();
        shield.name = "Staff_shield";
        shield.m_absorbDamageWorldLevel = 20f;
        var tar = ScriptableObject.CreateInstance<SE_Stats>();
        tar.name = "Tared";
        tar.m_speedModifier = -0.5f;
        var burning = ScriptableObject.CreateInstance<SE_Stats>();
        burning.name = "Burning";
        StatusEffects.AddRange(new StatusEffect[] { shield, tar, burning });

        Visual(PlayerPrefab, typeof(Animator), typeof(CharacterAnimEvent));
    }

    static EffectList Effect(string prefab) => new() { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Find(prefab), m_scale = true } } };

    static Projectile Launcher(string name, ItemType type, SkillType skill, string damages, string projectile, string hitEffect, float aoe)
    {
        var shot = Prefab(projectile, typeof(ZNetView), typeof(Projectile)).GetComponent<Projectile>();
        shot.m_hitEffects = Effect(hitEffect);
        shot.m_aoe = aoe;
        Prefabs.Add(shot.gameObject);
        var item = Find(name)?.GetComponent<ItemDrop>() ?? Weapon(name, type, skill, damages, null);
        var attack = item.m_itemData.m_shared.m_attack;
        attack.m_attackProjectile = shot.gameObject;
        attack.m_attackStamina = 0f;
        attack.m_projectileAccuracy = attack.m_projectileAccuracyMin = 0f;
        attack.m_attackEitr = skill == SkillType.ElementalMagic ? 10f : 0f;
        return shot;
    }

    /// <summary>A creature with these parts; one another area made already gets the parts it lacks.</summary>
    static GameObject Creature(string name, string token, Character.Faction faction, float health, System.Type character, params System.Type[] parts)
    {
        var go = Find(name);
        if (go == null)
        {
            go = Prefab(name, typeof(ZNetView), typeof(Collider));
            go.AddComponent(character);
            Prefabs.Add(go);
        }
        var c = go.GetComponent<Character>();
        c.m_name = token;
        c.m_faction = faction;
        c.m_health = health;
        foreach (var part in parts)
            if (go.GetComponent(part) == null) go.AddComponent(part);
        if (go.GetComponent<Collider>() == null) go.AddComponent<Collider>();
        return go;
    }

    /// <summary>The "Visual" child of a prefab, made when it has none.</summary>
    static GameObject Visual(GameObject go, params System.Type[] parts)
    {
        var visual = go.transform.Find("Visual")?.gameObject;
        if (visual == null) new GameObject("Visual").transform.SetParent(go.transform, false);
        visual = go.transform.Find("Visual").gameObject;
        foreach (var part in parts)
            if (visual.GetComponent(part) == null) visual.AddComponent(part);
        return visual;
    }
}
