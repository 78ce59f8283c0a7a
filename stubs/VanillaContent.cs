// Stand-in for Valheim's game content: the 12 vanilla staff prefabs, each an ItemDrop with a primary and a
// secondary Attack, the payload and summon prefabs their attacks fire or spawn and the status effects they apply,
// with plausible vanilla values.
// Load() builds it all anew; the start and the tests both use it.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class VanillaContent
{
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    public static void Load()
    {
        Prefabs.Clear();
        Staff("StaffFireball", new Attack { m_attackEitr = 35f, m_attackForce = 20f, m_projectileVel = 30f, m_attackDrawTime = 0.8f, m_attackWarmup = 0.4f,
            m_attackProjectile = Prefab("staff_fireball_projectile", new Projectile { m_ttl = 10f, m_force = 60f, m_forceStagger = 60f,
                m_spawnOnHit = Prefab("staff_fireball_explosion", new Aoe { m_radius = 3.5f, m_force = 60f, m_forceStagger = 60f }) }) });
        Staff("StaffIceShards", new Attack { m_attackEitr = 5f, m_attackForce = 5f, m_projectileVel = 60f, m_projectileAccuracyMin = 3f, m_projectiles = 2, m_attackWarmup = 0.1f,
            m_attackProjectile = Prefab("staff_iceshards_projectile", new Projectile { m_ttl = 2f, m_force = 10f, m_forceStagger = 10f,
                m_statusEffect = new StatusEffect { name = "staff_iceshards_frost", m_name = "$se_frost", m_duration = 5f, m_ttl = 5f } }) });
        Staff("StaffClusterbomb", new Attack { m_attackEitr = 30f, m_attackForce = 30f, m_projectileVel = 20f, m_projectileAccuracyMin = 10f, m_projectiles = 12, m_attackDrawTime = 0.5f, m_attackWarmup = 0.3f,
            m_attackProjectile = Prefab("staff_clusterbomb_projectile", new Projectile { m_ttl = 3f, m_force = 50f, m_forceStagger = 50f,
                m_spawnOnHit = Prefab("staff_clusterbomb_explosion", new Aoe { m_radius = 4f, m_force = 50f, m_forceStagger = 50f }) }) });
        Staff("StaffGreenRoots", new Attack { m_attackEitr = 55f, m_attackCooldown = 3f, m_projectiles = 3, m_attackWarmup = 0.5f,
            m_attackProjectile = Spawner("staff_greenroots_spawn", 3, 0f, Prefab("staff_greenroots_tentaroot", new Character { m_health = 80f },
                new Attack { m_attackCooldown = 2f, m_damageMultiplier = 1f }, new Tameable())) });
        Staff("StaffLightning", new Attack { m_attackEitr = 25f, m_attackForce = 10f, m_projectileVel = 50f, m_projectileAccuracyMin = 2f, m_projectiles = 12, m_attackWarmup = 0.3f,
            m_attackProjectile = Prefab("staff_lightning_projectile", new Projectile { m_ttl = 1.5f, m_force = 20f, m_forceStagger = 20f }) });
        Staff("StaffOrbofAhri", new Attack { m_attackEitr = 25f, m_attackForce = 10f, m_projectileVel = 15f, m_projectileAccuracyMin = 1f, m_attackWarmup = 0.4f,
            m_attackProjectile = Prefab("staff_orbofahri_projectile", new Projectile { m_ttl = 8f, m_maxBounces = 5, m_force = 15f, m_forceStagger = 15f }) });
        var animals = new List<GameObject>();
        foreach (string animal in new[] { "Wolf", "Boar", "Moose", "Bjorn" })
            animals.Add(Summon(animal + "_spiritcaller", 80f, 2f, 8f, Weapon(animal.ToLowerInvariant() + "_spiritcaller_bite", ItemType.OneHandedWeapon, new HitData.DamageTypes { m_slash = 30f }, default, 2f)));
        Staff("StaffSpiritCaller", new Attack { m_attackEitr = 100f, m_attackHealthPercentage = 40f, m_attackCooldown = 2f, m_attackWarmup = 0.6f,
            m_attackProjectile = Spawner("staff_spiritcaller_spawn", 3, 2f, animals.ToArray()) });
        var sphere = new StatusEffect { name = "SE_VengeanceSphere", m_name = "$se_vengeance_sphere", m_ttl = 60f, m_radius = 5f };
        Staff("StaffFrostOrbs", new Attack { m_attackEitr = 100f, m_attackHealthPercentage = 40f, m_attackWarmup = 0.5f, m_attackStatusEffect = sphere,
            m_attackProjectile = Prefab("staff_frostorb_projectile", new Projectile { m_ttl = 5f,
                m_statusEffect = new StatusEffect { name = "staff_frostorb_chill", m_name = "$se_frost", m_duration = 4f, m_ttl = 4f } }) });
        Staff("StaffThunderBlood", new Attack { m_attackEitr = 40f, m_attackWarmup = 0.7f,
            m_attackProjectile = Prefab("staff_thunderblood_strike", new Aoe { m_radius = 3f, m_force = 20f, m_forceStagger = 20f }) });
        Staff("StaffShield", new Attack { m_attackEitr = 60f, m_attackHealthPercentage = 40f, m_attackCooldown = 2f, m_attackWarmup = 0.5f,
            m_attackStatusEffect = new SE_Shield { name = "SE_Shield", m_name = "$se_shield", m_ttl = 120f, m_absorbDamage = 200f, m_absorbDamagePerSkillLevel = 5f } });
        Staff("StaffSkeleton", new Attack { m_attackEitr = 100f, m_attackHealthPercentage = 40f, m_attackCooldown = 3f, m_attackWarmup = 0.6f,
            m_attackProjectile = Spawner("staff_skeleton_spawn", 1, 1.5f,
                Summon("Skeleton_Friendly", 40f, 2f, 5f, Weapon("skeleton_sword_friendly", ItemType.OneHandedWeapon, new HitData.DamageTypes { m_slash = 20f }, new HitData.DamageTypes { m_slash = 5f }, 2f)),
                Summon("SkeletonArcher_Friendly", 40f, 2f, 5f, Weapon("skeleton_bow_friendly", ItemType.Bow, new HitData.DamageTypes { m_pierce = 15f }, new HitData.DamageTypes { m_pierce = 4f }, 3f))) });
        Staff("StaffRedTroll", new Attack { m_attackEitr = 120f, m_attackHealthPercentage = 60f, m_attackCooldown = 5f, m_attackWarmup = 0.8f,
            m_attackProjectile = Spawner("staff_redtroll_spawn", 2, 2f,
                Summon("Troll_Summoned", 600f, 3f, 7f, Weapon("troll_summoned_punch", ItemType.OneHandedWeapon, new HitData.DamageTypes { m_blunt = 70f }, default, 3f))) });
    }

    private static GameObject Prefab(string name, params Component[] components)
    {
        var prefab = new GameObject(name);
        foreach (Component component in components) prefab.Add(component);
        Prefabs[name] = prefab;
        return prefab;
    }

    private static GameObject Item(string name, ItemDrop.ItemData.SharedData shared)
    {
        var drop = new ItemDrop();
        drop.m_itemData.m_shared = shared;
        drop.m_itemData.m_dropPrefab = Prefab(name, drop);
        return drop.m_itemData.m_dropPrefab;
    }

    private static void Staff(string name, Attack attack) =>
        Item(name, new ItemDrop.ItemData.SharedData { m_attack = attack, m_secondaryAttack = new Attack { m_attackForce = 20f, m_attackCooldown = 1f } });

    private static GameObject Weapon(string name, ItemType type, HitData.DamageTypes damages, HitData.DamageTypes damagesPerLevel, float aiAttackInterval) =>
        Item(name, new ItemDrop.ItemData.SharedData { m_itemType = type, m_attack = new Attack(), m_damages = damages, m_damagesPerLevel = damagesPerLevel, m_aiAttackInterval = aiAttackInterval });

    private static GameObject Summon(string name, float health, float walkSpeed, float runSpeed, GameObject weapon) =>
        Prefab(name, new Humanoid { m_health = health, m_walkSpeed = walkSpeed, m_runSpeed = runSpeed, m_defaultItems = new[] { weapon } }, new Tameable());

    private static GameObject Spawner(string name, int maxSpawns, float spawnRadius, params GameObject[] creatures)
    {
        var levels = new List<SpawnAbility.LevelUpSettings>
        {
            new SpawnAbility.LevelUpSettings { m_skillLevel = 30, m_maxSpawns = maxSpawns + 1 },
            new SpawnAbility.LevelUpSettings { m_skillLevel = 60, m_maxSpawns = maxSpawns + 2 }
        };
        return Prefab(name, new SpawnAbility { m_spawnPrefab = creatures, m_maxSpawns = maxSpawns, m_spawnRadius = spawnRadius, m_setMaxInstancesFromWeaponLevel = true, m_levelUpSettings = levels });
    }
}
