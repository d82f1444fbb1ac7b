// Plain stand-in for the game's content, enemies part, written from this project's calls and
// enemies.yml: the creatures and bosses the code and data name, the effect prefabs (auras, poison
// cloud, mending, summons, pull), and the spawners the enemy count works on.
using UnityEngine;

public static partial class Content
{
    static partial void AddEnemies()
    {
        // Creatures: name, shown name, humanoid, base health, faction.
        Creature("Greyling", "Greyling", false, 20f, Character.Faction.ForestMonsters);
        Creature("Greydwarf", "Greydwarf", true, 40f, Character.Faction.ForestMonsters);
        Creature("Skeleton", "Skeleton", true, 40f, Character.Faction.Undead);
        // Bosses set their global key when defeated.
        Boss(Creature("Eikthyr", "Eikthyr", false, 500f, Character.Faction.Boss), "defeated_eikthyr");
        Boss(Creature("gd_king", "The Elder", false, 2500f, Character.Faction.Boss), "defeated_gdking");

        // Effects: aura prefabs, the poison cloud, the mending glow and the summon/pull flash.
        foreach (string fx in new[] { "fx_Potion_fireresist", "fx_Potion_frostresist", "fx_Potion_poisonresist",
                     "vfx_blob_attack", "vfx_Potion_health_medium", "fx_perfectdodge" })
            if (Find(fx) == null) Prefabs.Add(Prefab(fx, typeof(ParticleSystem)));

        // The frost status effect that frost damage puts on a character.
        if (!StatusEffects.Exists(s => s.name == "Frost"))
        {
            var frost = ScriptableObject.CreateInstance<StatusEffect>();
            frost.name = "Frost";
            frost.m_name = "$se_frost_name";
            frost.m_ttl = 5f;
            StatusEffects.Add(frost);
        }

        // Spawners: a zone's spawn list, a nest (spawn area) and a fixed spawn point.
        var zone = Prefab("_ZoneCtrl", typeof(SpawnSystem)).GetComponent<SpawnSystem>();
        zone.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Greydwarfs", m_prefab = Find("Greydwarf"), m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, m_maxSpawned = 2, m_groupSizeMin = 1, m_groupSizeMax = 2 });
        zone.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Eikthyr", m_prefab = Find("Eikthyr"), m_biome = Heightmap.Biome.Meadows, m_maxSpawned = 1, m_spawnChance = 0f });
        Prefabs.Add(zone.gameObject);
        var nest = Prefab("Spawner_GreydwarfNest", typeof(ZNetView), typeof(SpawnArea)).GetComponent<SpawnArea>();
        nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = Find("Greydwarf") });
        nest.m_maxNear = 2;
        nest.m_maxTotal = 6;
        Prefabs.Add(nest.gameObject);
        var point = Prefab("Spawner_Skeleton", typeof(ZNetView), typeof(CreatureSpawner)).GetComponent<CreatureSpawner>();
        point.m_creaturePrefab = Find("Skeleton");
        point.m_respawnTimeMinuts = 0f;
        Prefabs.Add(point.gameObject);
    }

    /// <summary>A creature with its AI, drops and a body: a renderer, an animator and level looks
    /// for levels 2 and 3. Kept as it is when another area has made it already.</summary>
    public static GameObject Creature(string name, string shown, bool humanoid, float health, Character.Faction faction)
    {
        GameObject go = Find(name);
        if (go != null) return go;
        go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), humanoid ? typeof(Humanoid) : typeof(Character), typeof(MonsterAI), typeof(CharacterDrop));
        var c = go.GetComponent<Character>();
        c.m_name = shown;
        c.m_health = health;
        c.m_faction = faction;
        go.GetComponent<MonsterAI>().m_minAttackInterval = 2f;
        var body = new GameObject("Visual");
        body.transform.SetParent(go.transform, false);
        foreach (var type in new[] { typeof(SkinnedMeshRenderer), typeof(Animator), typeof(LevelEffects) }) body.AddComponent(type);
        body.GetComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = name + "_mat" };
        foreach (float scale in new[] { 1.1f, 1.2f })
        {
            var star = new GameObject("star" + scale);
            star.transform.SetParent(body.transform, false);
            star.SetActive(false);
            body.GetComponent<LevelEffects>().m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = scale, m_enableObject = star });
        }
        Prefabs.Add(go);
        return go;
    }

    static void Boss(GameObject go, string key)
    {
        var c = go.GetComponent<Character>();
        c.m_boss = true;
        c.m_defeatSetGlobalKey = key;
    }
}
