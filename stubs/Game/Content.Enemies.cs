// Plain stand-in for the game's content, enemies part, written from this project's calls and
// enemies.yml: the effect prefabs (auras, poison cloud, mending, summons, pull), the frost status
// effect, and the spawners the enemy count works on. The creatures are Content's.
using UnityEngine;

public static partial class Content
{
    static partial void AddEnemies()
    {
        // Effects: aura prefabs, the poison cloud, the mending glow and the summon/pull flash.
        foreach (string fx in new[] { "fx_Potion_fireresist", "fx_Potion_frostresist", "fx_Potion_poisonresist",
                     "vfx_blob_attack", "vfx_Potion_health_medium", "fx_perfectdodge" })
            EffectPrefab(fx, typeof(ParticleSystem));

        // The frost status effect that frost damage puts on a character.
        var frost = ScriptableObject.CreateInstance<StatusEffect>();
        frost.name = "Frost";
        frost.m_name = "$se_frost_name";
        frost.m_ttl = 5f;
        StatusEffects.Add(frost);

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
}
