// Plain stand-in content for the item powers, written from this project's calls: the staffs and
// the bomb whose projectiles lend the powers their hit effects, meteors and lobs; the skeleton
// staff whose cast raises the One-Eyed King; the melee weapons' secondary swings and the thrown
// spears; the creatures the powers summon (Wolf, which bites), borrow a body from (Seagal) or a
// stomp from (Eikthyr); the effect prefabs the code and powers.yml name; the status effects the
// powers copy or block; and the player's animated body, whose speed the attack-speed powers change.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public static partial class Content
{
    static partial void AddPowers()
    {
        foreach (var name in new[] { "vfx_seagull_death", "sfx_archery_target_hit" })
            EffectPrefab(name);

        // Weapon, its projectile, the projectile's hit effect and blast radius.
        Launcher(Find("StaffFireball").GetComponent<ItemDrop>(), "staff_fireball_projectile", "vfx_fireball_hit", 2f);
        Launcher(Weapon("StaffLightning", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, "lightning 30", null), "staff_lightning_projectile", "vfx_lightning_hit", 0f);
        Launcher(Weapon("StaffIceShards", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, "frost 20", null), "staff_iceshard_projectile", "vfx_iceshard_hit", 0f);
        Launcher(Weapon("BombOoze", ItemType.OneHandedWeapon, SkillType.None, "poison 30", null), "bomb_ooze_projectile", "vfx_ooze_hit", 3f).m_gravity = 20f;
        // The melee weapons swing a heavier secondary attack.
        foreach (var name in new[] { "AxeFlint", "Club", "KnifeFlint", "SwordBronze", "AtgeirBronze", "MaceIron", "Battleaxe", "SwordSilver", "AtgeirBlackmetal", "SwordFlametal" })
            Find(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack = new Attack();
        // A spear is thrown by its secondary attack and comes down as an item where it hits.
        var spear = Find("SpearFlint").GetComponent<ItemDrop>().m_itemData.m_shared;
        spear.m_secondaryAttack = new Attack { m_attackStamina = 0f, m_projectileAccuracy = 0f, m_projectileAccuracyMin = 0f };
        var thrown = Prefab("spear_projectile", typeof(ZNetView), typeof(Projectile)).GetComponent<Projectile>();
        thrown.m_respawnItemOnHit = true;
        Prefabs.Add(thrown.gameObject);
        spear.m_secondaryAttack.m_attackProjectile = thrown.gameObject;
        Find("SpearWolfFang").GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack = spear.m_secondaryAttack.Clone();

        // The skeleton staff's cast: an ability that raises a friendly skeleton where it lands. The
        // friendly skeleton dies as a skeleton does.
        var friend = Creature("Skeleton_Friendly", "$enemy_skeleton", 20f, Character.Faction.PlayerSpawned);
        friend.GetComponent<Character>().m_deathEffects = Find("Skeleton").GetComponent<Character>().m_deathEffects;
        var raise = Prefab("staff_skeleton_action", typeof(SpawnAbility)).GetComponent<SpawnAbility>();
        raise.m_spawnPrefab = new[] { friend };
        Prefabs.Add(raise.gameObject);
        var cast = Find("StaffSkeleton").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        cast.m_attackProjectile = raise.gameObject;
        cast.m_attackStamina = 0f;

        // Bows shoot arrows and crossbows bolts from the bags; the crossbow loads each bolt before it fires.
        Ammo("Bow", "ArrowWood", "$ammo_arrows", "pierce 22", "bow_projectile");
        Ammo("CrossbowArbalest", "BoltBone", "$ammo_bolts", "pierce 32", "arbalest_projectile_bone");
        Find("CrossbowArbalest").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_requiresReload = true;

        var wolf = Find("Wolf");
        wolf.AddComponent<Tameable>();
        wolf.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Find("LeatherScraps") });

        // The gull's body: an animated child that flies.
        var wings = Creature("Seagal", "Seagal", 1f, Character.Faction.AnimalsVeg, false).transform.Find("Visual").GetComponent<Animator>();
        foreach (var flag in new[] { "flying", "landed", "idle" })
            wings.m_parameters.Add(new AnimatorControllerParameter { name = flag, type = AnimatorControllerParameterType.Bool });

        // The wolf bites with a start effect; the boss's stomp has a trigger effect.
        CreatureAttack("Wolf", "Wolf_Attack1", ItemType.OneHandedWeapon).m_startEffect = Effect("sfx_wolf_attack");
        CreatureAttack("Eikthyr", "Eikthyr_stomp", ItemType.TwoHandedWeapon).m_triggerEffect = Effect("vfx_stomp");

        var shield = ScriptableObject.CreateInstance<SE_Shield>();
        shield.name = "Staff_shield";
        shield.m_absorbDamageWorldLevel = 20f;
        var tar = ScriptableObject.CreateInstance<SE_Stats>();
        tar.name = "Tared";
        tar.m_speedModifier = -0.5f;
        var burning = ScriptableObject.CreateInstance<SE_Stats>();
        burning.name = "Burning";
        StatusEffects.AddRange(new StatusEffect[] { shield, tar, burning });

        var body = Child("Visual", PlayerPrefab.transform);
        body.AddComponent<Animator>();
        body.AddComponent<CharacterAnimEvent>();
    }

    // A creature's own attack item, which it equips when it starts.
    static Attack CreatureAttack(string creature, string name, ItemType type)
    {
        var attack = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
        attack.m_itemData.m_shared.m_itemType = type;
        Find(creature).GetComponent<Humanoid>().m_defaultItems = new[] { attack.gameObject };
        return attack.m_itemData.m_shared.m_attack;
    }

    static void Ammo(string weapon, string name, string kind, string damages, string projectile)
    {
        Find(weapon).GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = kind;
        var ammo = Weapon(name, ItemType.Ammo, SkillType.None, damages, null).m_itemData.m_shared;
        ammo.m_ammoType = kind;
        ammo.m_maxStackSize = 100;
        ammo.m_attack.m_attackProjectile = Prefab(projectile, typeof(ZNetView), typeof(Projectile));
        Prefabs.Add(ammo.m_attack.m_attackProjectile);
    }

    static Projectile Launcher(ItemDrop weapon, string projectile, string hitEffect, float aoe)
    {
        var shot = Prefab(projectile, typeof(ZNetView), typeof(Projectile)).GetComponent<Projectile>();
        shot.m_hitEffects = Effect(hitEffect);
        shot.m_aoe = aoe;
        Prefabs.Add(shot.gameObject);
        var attack = weapon.m_itemData.m_shared.m_attack;
        attack.m_attackProjectile = shot.gameObject;
        attack.m_attackStamina = 0f;
        attack.m_projectileAccuracy = attack.m_projectileAccuracyMin = 0f;
        attack.m_attackEitr = weapon.m_itemData.m_shared.m_skillType == SkillType.ElementalMagic ? 10f : 0f;
        return shot;
    }
}
