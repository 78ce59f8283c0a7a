/*
 * Tunes the game's vanilla magic staffs from the server. It rewrites fields on their prefabs and
 * on objects reachable from them, and patches several game methods for effects that live outside
 * the prefabs. Awake binds one ServerStaffConfig per staff in VanillaStaffs.All. Once Jotunn
 * reports vanilla prefabs, CaptureBaselines snapshots each staff into ServerBaseline and
 * GraphFieldBaseline objects and seeds first-run config values, then ApplyAll writes the settings.
 * Each write comes from a snapshot or a config value, so ApplyAll can rerun on any config change
 * or sync without compounding. The Harmony patches reach the configs through the static _instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using MagicStaffTweaker.Core;
using UnityEngine;

namespace MagicStaffTweaker.Server;

/// <summary>
/// Plugin entry point. Harmony patch methods are static, so the nested patch classes reach this
/// instance's configs through _instance. The dependency attribute makes BepInEx load Jotunn at the
/// stated minimum version before this plugin.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.jotunn.jotunn", "2.30.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid is also the Harmony instance id in Awake, so UnpatchSelf in OnDestroy removes only the
    /// patches applied under this id.
    /// </summary>
    public const string Guid = "com.magicstafftweaker.server";
    public const string Name = "Magic Staff Tweaker Server";
    public const string Version = "2.3.3";

    /// <summary>
    /// Set in Awake and cleared in OnDestroy. Every patch and the star coroutine check it for null
    /// and then do nothing, so patches that fire after teardown leave the game's behaviour as it
    /// is.
    /// </summary>
    private static Plugin _instance;
    /// <summary>
    /// One config per staff, keyed by StaffDefinition.Prefab. Patches look entries up with literal
    /// prefab names such as "StaffSkeleton" and "StaffFrostOrbs", so those keys must match.
    /// </summary>
    private readonly Dictionary<string, ServerStaffConfig> _configs = new Dictionary<string, ServerStaffConfig>();
    /// <summary>
    /// Snapshot of each staff's untouched values, filled in CaptureBaselines. ApplyAll skips a
    /// staff with no entry here, because its writes are computed from this snapshot.
    /// </summary>
    private readonly Dictionary<string, ServerBaseline> _baselines = new Dictionary<string, ServerBaseline>();
    private Harmony _harmony;
    /// <summary>
    /// False until vanilla prefabs exist. Config-change and sync events before that are ignored,
    /// because there is no prefab to write to and no snapshot to compute from.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// These statics and _deadRaiserLevelUpSettings keep the Dead Raiser spawn ability's first-seen
    /// limit settings for the life of the process. Turning Ignore Summon Limit off therefore
    /// restores them however many applies came before.
    /// </summary>
    private static bool _deadRaiserSpawnBaselineCaptured;
    private static bool _deadRaiserSetMaxFromWeaponLevel;
    private static int _deadRaiserMaxSpawns;

    private void Awake()
    {
        // Set before any config is bound, so patches can find the plugin as soon as Harmony runs.
        _instance = this;
        foreach (StaffDefinition staff in VanillaStaffs.All)
        {
            // Each config binds its entries into this plugin's config file under the staff's
            // display name. Its Changed event fires on any subscribed mode or value change and
            // reruns ApplyAll.
            var cfg = new ServerStaffConfig(Config, staff);
            _configs[staff.Prefab] = cfg;
            cfg.Changed += ApplyAll;
        }
        // Baselines can only be captured once Jotunn reports the vanilla prefabs loaded;
        // OnVanillaPrefabsAvailable does the capture and the first apply.
        PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        // After Jotunn synchronizes configuration, ApplyAll reruns so the prefabs match the
        // synchronized values.
        SynchronizationManager.OnConfigurationSynchronized += OnConfigurationSynchronized;
        _harmony = new Harmony(Guid);
        // PatchAll applies every [HarmonyPatch] class in this assembly, including the nested patch
        // classes at the end of this class.
        _harmony.PatchAll();
        Logger.LogInfo($"{Name} {Version} loaded. Server-side staff tuning is authoritative.");
    }

    private void OnDestroy()
    {
        // Undoes Awake: patches, Jotunn handlers and the per-config Changed handlers are removed,
        // so no callback reaches a destroyed plugin.
        _instance = null;
        _harmony?.UnpatchSelf();
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
        SynchronizationManager.OnConfigurationSynchronized -= OnConfigurationSynchronized;
        foreach (ServerStaffConfig cfg in _configs.Values) cfg.Changed -= ApplyAll;
    }

    private void OnConfigurationSynchronized(object sender, ConfigurationSynchronizationEventArgs e)
    {
        // Ignored until prefabs and baselines exist.
        if (_ready) ApplyAll();
    }

    private void OnVanillaPrefabsAvailable()
    {
        // _ready is already true during the capture. Seeding config values inside CaptureBaselines
        // can raise SettingChanged and so call ApplyAll, which then applies the staffs captured so
        // far. The explicit ApplyAll below covers all of them.
        _ready = true;
        CaptureBaselines();
        ApplyAll();
    }

    private void CaptureBaselines()
    {
        // A missing prefab is logged and gets no baseline, which makes ApplyAll skip that staff
        // for the rest of the session.
        foreach (StaffDefinition staff in VanillaStaffs.All)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(staff.Prefab);
            if (prefab == null) { Logger.LogWarning($"Could not find vanilla staff prefab '{staff.Prefab}'."); continue; }
            // Capture reads the prefab before this plugin writes to it, so the snapshot holds the
            // game's own values. Capturing again after ApplyAll would store tuned values as
            // vanilla.
            ServerBaseline baseline = ServerBaseline.Capture(prefab);
            _baselines[staff.Prefab] = baseline;
            // Seeding fills newly created config entries with the captured vanilla values and
            // hides entries the staff has no field for.
            if (_configs.TryGetValue(staff.Prefab, out ServerStaffConfig cfg)) cfg.InitializeVanillaValues(baseline);
        }
    }

    private void ApplyAll()
    {
        // ApplyAll is reachable from config events before prefabs exist; this guard keeps it from
        // touching anything too early.
        if (!_ready) return;
        foreach (StaffDefinition staff in VanillaStaffs.All)
        {
            if (!_baselines.TryGetValue(staff.Prefab, out ServerBaseline baseline)) continue;
            GameObject prefab = PrefabManager.Instance.GetPrefab(staff.Prefab);
            // The prefab is looked up again on each apply. The config indexer cannot miss, because
            // Awake built one config for every staff in the same VanillaStaffs.All list.
            if (prefab != null) ApplyStaff(prefab, baseline, _configs[staff.Prefab]);
        }
    }

    private static void ApplyStaff(GameObject prefab, ServerBaseline baseline, ServerStaffConfig cfg)
    {
        // Null when the prefab has no ItemDrop or no item data, in which case nothing on this
        // staff is changed.
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        if (shared == null) return;
        // The primary attack is flagged so ApplyAttack can route Summons Per Cast to its
        // projectile count; the secondary attack uses Projectile Count.
        ApplyAttack(shared.m_attack, baseline.Primary, cfg, true);
        ApplyAttack(shared.m_secondaryAttack, baseline.Secondary, cfg, false);
        // These passes touch objects reached from the attacks (projectiles, areas, status effects,
        // summons) rather than the Attack itself. A field reachable from both attacks appears in
        // both snapshot lists and gets the same computed value twice.
        ApplyGraph(baseline.Primary, cfg);
        ApplyGraph(baseline.Secondary, cfg);
        ApplySummonGraph(baseline.Primary, cfg);
        ApplySummonGraph(baseline.Secondary, cfg);
        // Staff-specific extras are picked by prefab-name prefix and run after the generic passes,
        // so where they write the same field theirs is the value that stays. For StaffSkeleton
        // this includes m_maxSpawns on "staff_skeleton_spawn" if the summon graph also captured
        // it.
        if (prefab.name.StartsWith("StaffSkeleton", StringComparison.Ordinal)) ApplyDeadRaiserSpawnLimit(cfg);
        if (prefab.name.StartsWith("StaffGreenRoots", StringComparison.Ordinal) || prefab.name.StartsWith("StaffSpiritCaller", StringComparison.Ordinal)) ApplyExtendedSummonControls(baseline, cfg);
        if (prefab.name.StartsWith("StaffFrostOrbs", StringComparison.Ordinal)) ApplyNorthernVengeanceEffect(shared.m_attack, cfg);
    }

    /// <summary>
    /// Adjusts the Dead Raiser spawn ability found by its fixed prefab name, independent of the
    /// captured graph. Fields are looked up by reflection, including non-public ones. Without
    /// m_setMaxInstancesFromWeaponLevel or m_maxSpawns nothing is done.
    /// </summary>
    private static void ApplyDeadRaiserSpawnLimit(ServerStaffConfig cfg)
    {
        var spawnAbility = PrefabManager.Instance.GetPrefab("staff_skeleton_spawn")?.GetComponent<SpawnAbility>();
        if (spawnAbility == null) return;
        var type = spawnAbility.GetType();
        var setMax = type.GetField("m_setMaxInstancesFromWeaponLevel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        var maxSpawns = type.GetField("m_maxSpawns", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        var levelUp = type.GetField("m_levelUpSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        if (setMax == null || maxSpawns == null) return;
        // The first call snapshots the ability's own settings into statics and later calls reuse
        // them. The else branch therefore restores the values seen before this method first wrote.
        if (!_deadRaiserSpawnBaselineCaptured)
        {
            _deadRaiserSetMaxFromWeaponLevel = Convert.ToBoolean(setMax.GetValue(spawnAbility));
            _deadRaiserMaxSpawns = Convert.ToInt32(maxSpawns.GetValue(spawnAbility));
            if (levelUp?.GetValue(spawnAbility) is System.Collections.IList levels)
            {
                // The level-up list is copied element by element into an array, because the live
                // list is cleared below and a reference to it would lose its contents.
                _deadRaiserLevelUpSettings = new object[levels.Count];
                levels.CopyTo(_deadRaiserLevelUpSettings, 0);
            }
            _deadRaiserSpawnBaselineCaptured = true;
        }
        // Takes effect only for staffs whose visible set holds Ignore Summon Limit; otherwise the
        // else branch restores the snapshot.
        if (cfg.IgnoreSummonLimit.IntendedVisible && cfg.IgnoreSummonLimit.Value.Value)
        {
            // Weapon-level scaling is switched off and the level-up list emptied, so the
            // m_maxSpawns written next is the one limit setting left set.
            setMax.SetValue(spawnAbility, false);
            if (levelUp?.GetValue(spawnAbility) is System.Collections.IList list) list.Clear();
            // The cap is the larger of Summons Per Cast and Summon Max Spawns, and at least 1. For
            // example, 3 per cast with a max of 2 gives 3, and 0 with 0 gives 1.
            int effectiveMax = Math.Max(1, Math.Max(cfg.SummonsPerCast.Value.Value, cfg.SummonMaxSpawns.Value.Value));
            maxSpawns.SetValue(spawnAbility, effectiveMax);
        }
        else
        {
            // Restores the three captured settings. The level-up list is refilled from the saved
            // array, so it holds the same entry objects as before.
            setMax.SetValue(spawnAbility, _deadRaiserSetMaxFromWeaponLevel);
            maxSpawns.SetValue(spawnAbility, _deadRaiserMaxSpawns);
            if (levelUp?.GetValue(spawnAbility) is System.Collections.IList list)
            {
                list.Clear();
                foreach (var entry in _deadRaiserLevelUpSettings) list.Add(entry);
            }
        }
    }


    /// <summary>
    /// Applies the summon-limit and spread-radius controls to every SpawnAbility captured from
    /// either attack of Staff of the Wild or Spirit Caller.
    /// </summary>
    private static void ApplyExtendedSummonControls(ServerBaseline baseline, ServerStaffConfig cfg)
    {
        ApplyExtendedSummonControls(baseline.Primary.SummonGraphFields, cfg);
        ApplyExtendedSummonControls(baseline.Secondary.SummonGraphFields, cfg);
    }

    private static void ApplyExtendedSummonControls(List<GraphFieldBaseline> fields, ServerStaffConfig cfg)
    {
        // One SpawnAbility can appear once per captured field (m_maxSpawns and m_spawnRadius).
        // Targets are de-duplicated by reference so each ability is handled once per call.
        var seen = new HashSet<object>();
        foreach (var field in fields)
        {
            if (field.ComponentTypeName != "SpawnAbility" || !seen.Add(field.Target)) continue;
            var type = field.Target.GetType();
            var setMax = type.GetField("m_setMaxInstancesFromWeaponLevel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            var levelUp = type.GetField("m_levelUpSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            var maxSpawns = type.GetField("m_maxSpawns", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            var spawnRadius = type.GetField("m_spawnRadius", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // First-seen values are stored per SpawnAbility object in static dictionaries and
            // never overwritten, so the restore branch returns to the pre-tuning state however
            // often this runs.
            if (setMax != null && !_summonSetMaxFromWeaponBaseline.ContainsKey(field.Target)) _summonSetMaxFromWeaponBaseline[field.Target] = Convert.ToBoolean(setMax.GetValue(field.Target));
            if (levelUp?.GetValue(field.Target) is System.Collections.IList currentLevels && !_summonLevelSettingsBaseline.ContainsKey(field.Target))
            {
                var saved = new object[currentLevels.Count];
                currentLevels.CopyTo(saved, 0);
                _summonLevelSettingsBaseline[field.Target] = saved;
            }
            if (cfg.IgnoreSummonLimit.IntendedVisible && cfg.IgnoreSummonLimit.Value.Value)
            {
                // Same cap rule as the Dead Raiser path: the larger of Summons Per Cast and Summon
                // Max Spawns, at least 1. Abilities without m_maxSpawns skip the write.
                setMax?.SetValue(field.Target, false);
                if (levelUp?.GetValue(field.Target) is System.Collections.IList list) list.Clear();
                if (maxSpawns != null)
                {
                    int effectiveMax = Math.Max(1, Math.Max(cfg.SummonsPerCast.Value.Value, cfg.SummonMaxSpawns.Value.Value));
                    maxSpawns.SetValue(field.Target, effectiveMax);
                }
            }
            else
            {
                // Restores only what was snapshotted; an ability whose level list was not an IList
                // at capture is left as it is.
                if (setMax != null && _summonSetMaxFromWeaponBaseline.TryGetValue(field.Target, out bool restore)) setMax.SetValue(field.Target, restore);
                if (levelUp?.GetValue(field.Target) is System.Collections.IList list && _summonLevelSettingsBaseline.TryGetValue(field.Target, out object[] saved))
                {
                    list.Clear();
                    foreach (var entry in saved) list.Add(entry);
                }
            }
            // Spread radius is written straight from the config whether or not the limit is
            // ignored. Init seeds it with 0 for Staff of the Wild, and RangeFor keeps it within 0
            // to 10.
            if (cfg.SummonSpawnRadius.IntendedVisible && spawnRadius != null) spawnRadius.SetValue(field.Target, cfg.SummonSpawnRadius.Value.Value);
        }
    }



    /// <summary>
    /// Sets m_radius on the status effect held in the Northern Vengeance primary attack's
    /// m_attackStatusEffect, reached by reflection. The config value is written as is, not scaled
    /// from vanilla. The first-seen radius of each effect object is kept in
    /// _vengeanceRadiusBaseline.
    /// </summary>
    private static void ApplyNorthernVengeanceEffect(Attack attack, ServerStaffConfig cfg)
    {
        if (attack == null) return;
        var field = attack.GetType().GetField("m_attackStatusEffect", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        var effect = field?.GetValue(attack);
        if (effect == null) return;
        var effectType = effect.GetType();
        var radius = effectType.GetField("m_radius", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        // The float type check matters because FieldInfo.SetValue with a boxed float throws on a
        // field of any other type.
        if (radius != null && radius.FieldType == typeof(float) && cfg.VengeanceSphereRadius.IntendedVisible)
        {
            if (!_vengeanceRadiusBaseline.ContainsKey(effect)) _vengeanceRadiusBaseline[effect] = Convert.ToSingle(radius.GetValue(effect));
            radius.SetValue(effect, cfg.VengeanceSphereRadius.Value.Value);
        }
    }



    /// <summary>
    /// Recognises the Vengeance sphere by a case-insensitive substring of either its asset name or
    /// its m_name. Any effect whose names contain "FrostOrbs" or "Vengeance" counts; null and
    /// unnamed effects give false.
    /// </summary>
    private static bool IsVengeanceSphere(StatusEffect effect)
    {
        if (effect == null) return false;
        string name = effect.name ?? string.Empty;
        string displayName = effect.m_name ?? string.Empty;
        return name.IndexOf("FrostOrbs", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Vengeance", StringComparison.OrdinalIgnoreCase) >= 0
            || displayName.IndexOf("frostorbs", StringComparison.OrdinalIgnoreCase) >= 0
            || displayName.IndexOf("vengeance", StringComparison.OrdinalIgnoreCase) >= 0;
    }


    /// <summary>
    /// Recognises Spirit Caller animals by a case-insensitive substring of the object name, so
    /// suffixes added to spawned objects' names still match.
    /// </summary>
    private static bool IsSpiritCallerAnimal(Character character)
    {
        if (character == null) return false;
        string prefab = character.gameObject?.name ?? string.Empty;
        return prefab.IndexOf("Boar_spiritcaller", StringComparison.OrdinalIgnoreCase) >= 0
            || prefab.IndexOf("Wolf_spiritcaller", StringComparison.OrdinalIgnoreCase) >= 0
            || prefab.IndexOf("Bjorn_spiritcaller", StringComparison.OrdinalIgnoreCase) >= 0
            || prefab.IndexOf("Moose_spiritcaller", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Reports whether this peer owns the character's network view, reached through
    /// Character.m_nview and its IsOwner method by reflection. It answers true when the view or
    /// method is absent or the call throws, so callers go ahead rather than skip.
    /// </summary>
    private static bool IsNetworkOwner(Character character)
    {
        try
        {
            object view = AccessTools.Field(typeof(Character), "m_nview")?.GetValue(character);
            if (view == null) return true;
            var owner = AccessTools.Method(view.GetType(), "IsOwner", Type.EmptyTypes);
            return owner == null || Convert.ToBoolean(owner.Invoke(view, null));
        }
        catch { return true; }
    }

    /// <summary>
    /// Coroutine started by SpiritCallerStarPatch for each Spirit Caller animal. It waits,
    /// re-checks the character and config, and rolls a level once per instance ID. It then sets
    /// that level on the character and in its network data.
    /// </summary>
    private static System.Collections.IEnumerator ApplySpiritCallerStarAfterSpawn(Character character)
    {
        // The level is set 0.35 s after Start rather than during it. The character may be gone by
        // then, which Unity's null check on the next line catches.
        yield return new WaitForSeconds(0.35f);
        Plugin plugin = _instance;
        if (plugin == null || character == null || !IsSpiritCallerAnimal(character)) yield break;
        int instanceId = character.GetInstanceID();
        // Each instance ID is rolled at most once. The ID is recorded even when the roll gives
        // level 1, so another Start on the same object cannot reroll.
        if (_spiritStarProcessed.Contains(instanceId)) yield break;
        ServerStaffConfig cfg;
        // Settings are read from the "StaffSpiritCaller" config when the delay ends, so the roll
        // uses the values current at that moment.
        if (!plugin._configs.TryGetValue("StaffSpiritCaller", out cfg) || !cfg.AllowStarredSummons.IntendedVisible || !cfg.AllowStarredSummons.Value.Value) yield break;
        // Only the owning peer rolls, so other peers do not pick their own level for the same
        // creature.
        if (!IsNetworkOwner(character)) yield break;

        // Chances are percentages clamped to 0–100. The two-star band is checked first, then the
        // one-star band stacked on top of it, capped at 100. With 10 and 30, a roll of 5 gives
        // level 3, 25 gives level 2 and 55 gives level 1. With 70 and 50, the one-star band covers
        // 70 to 100.
        float twoStarChance = Mathf.Clamp(cfg.TwoStarChance.Value.Value, 0f, 100f);
        float oneStarChance = Mathf.Clamp(cfg.OneStarChance.Value.Value, 0f, 100f);
        float roll = UnityEngine.Random.Range(0f, 100f);
        int level = roll < twoStarChance ? 3 : roll < Mathf.Min(100f, twoStarChance + oneStarChance) ? 2 : 1;
        _spiritStarProcessed.Add(instanceId);
        // Level 1 means neither band was hit, so nothing is written.
        if (level <= 1) yield break;

        // SetLevel is looked up on the runtime type first, then on Character. If neither exists,
        // the level is only written to network data.
        var setLevel = AccessTools.Method(character.GetType(), "SetLevel", new Type[] { typeof(int) }) ?? AccessTools.Method(typeof(Character), "SetLevel", new Type[] { typeof(int) });
        setLevel?.Invoke(character, new object[] { level });
        try
        {
            // The level is also stored in the ZDO under the "level" key. Any reflection failure
            // here is swallowed, and the local SetLevel call above still stands.
            object view = AccessTools.Field(typeof(Character), "m_nview")?.GetValue(character);
            var zdo = view == null ? null : AccessTools.Method(view.GetType(), "GetZDO", Type.EmptyTypes)?.Invoke(view, null);
            if (zdo != null) AccessTools.Method(zdo.GetType(), "Set", new Type[] { typeof(string), typeof(int) })?.Invoke(zdo, new object[] { "level", level });
        }
        catch { }
        // SetLevel is applied once more after 0.25 s, if the character still exists.
        yield return new WaitForSeconds(0.25f);
        if (character != null) setLevel?.Invoke(character, new object[] { level });
    }


    /// <summary>
    /// Writes the Attack's own numeric fields from its snapshot and the matching tuning. Each
    /// helper returns at once for tunings hidden from this staff, leaving those fields as they are
    /// on the prefab.
    /// </summary>
    private static void ApplyAttack(Attack attack, ServerAttackBaseline baseline, ServerStaffConfig cfg, bool primary)
    {
        if (attack == null) return;
        SetFloat(attack, "m_attackEitr", baseline.AttackEitr, cfg.EitrCost);
        SetPercentFloat(attack, "m_attackHealthPercentage", baseline.HealthPercent, cfg.HealthCostPercent);
        SetFloat(attack, "m_attackCooldown", baseline.Cooldown, cfg.Cooldown);
        SetFloat(attack, "m_attackForce", baseline.AttackForce, cfg.AttackForce);
        SetFloat(attack, "m_attackForceForward", baseline.AttackForceForward, cfg.AttackForceForward);
        SetFloat(attack, "m_projectileVel", baseline.ProjectileVelocity, cfg.ProjectileSpeed);
        SetFloat(attack, "m_projectileAccuracyMin", baseline.ProjectileAccuracyMin, cfg.ProjectileAccuracyMin);
        // On the primary attack of a staff that shows Summons Per Cast, m_projectiles takes that
        // value. Every other attack uses Projectile Count, which Lightning Strike shows as Strikes
        // Per Cast.
        SetInt(attack, "m_projectiles", baseline.Projectiles, primary && cfg.SummonsPerCast.IntendedVisible ? cfg.SummonsPerCast : cfg.ProjectileCount);
        if (cfg.CastTimeMultiplier.IntendedVisible)
        {
            // The multiplier is clamped to 0.1–3 and rounded to one decimal, so 0.47 becomes 0.5
            // and 5 becomes 3. A changed value is written back to the config. That raises Changed
            // and reruns ApplyAll with the rounded value, where no further write-back happens.
            float speedMultiplier = MathF.Round(MathF.Max(0.1f, MathF.Min(3f, cfg.CastTimeMultiplier.Value.Value)) * 10f) / 10f;
            if (Math.Abs(cfg.CastTimeMultiplier.Value.Value - speedMultiplier) > 0.0001f) cfg.CastTimeMultiplier.Value.Value = speedMultiplier;
            // Draw time and warmup scale with the multiplier, while the animation speed factor is
            // divided by it. At 0.5, a 1.0 s draw becomes 0.5 s and a factor of 1 becomes 2. Zero
            // snapshot values are left untouched.
            if (baseline.DrawTime > 0f) SetField(attack, "m_attackDrawTime", baseline.DrawTime * speedMultiplier);
            if (baseline.AttackWarmup > 0f) SetField(attack, "m_attackWarmup", baseline.AttackWarmup * speedMultiplier);
            if (baseline.AttackAnimationSpeedFactor > 0f) SetField(attack, "m_attackAnimationSpeedFactor", baseline.AttackAnimationSpeedFactor / speedMultiplier);
        }
        // Chain settings follow the same rule as the fields above: each is computed from its
        // snapshot value and written only when the tuning is in the staff's visible set.
        SetFloat(attack, "m_chainChance", baseline.ChainChance, cfg.ChainChance);
        SetFloat(attack, "m_chainChancePerTarget", baseline.ChainChancePerTarget, cfg.ChainChancePerTarget);
        SetInt(attack, "m_chainMaxTargets", baseline.ChainMaxTargets, cfg.ChainMaxTargets);
        SetFloat(attack, "m_chainDelay", baseline.ChainDelay, cfg.ChainDelay);
        SetFloat(attack, "m_chainStartChance", baseline.ChainStartChance, cfg.ChainStartChance);
        SetFloat(attack, "m_chainStartChanceFalloff", baseline.ChainStartChanceFalloff, cfg.ChainStartChanceFalloff);
        SetFloat(attack, "m_chainStartDelay", baseline.ChainStartDelay, cfg.ChainStartDelay);
        SetInt(attack, "m_chainMinTargets", baseline.ChainMinTargets, cfg.ChainMinTargets);
        SetFloat(attack, "m_chainAttackMaxTime", baseline.ChainAttackMaxTime, cfg.ChainAttackMaxTime);
        SetInt(attack, "m_attackChainLevels", baseline.AttackChainLevels, cfg.AttackChainLevels);
    }

    /// <summary>
    /// Tunes summoned creatures and their spawn abilities through the fields captured in
    /// SummonGraphFields. Scaled values are recomputed from each field's vanilla snapshot, so
    /// multipliers never stack across applies.
    /// </summary>
    private static void ApplySummonGraph(ServerAttackBaseline baseline, ServerStaffConfig cfg)
    {
        // Movement speed is clamped, rounded and written back like Cast Time Multiplier. This must
        // happen before the ApplyGraphField calls below read the value.
        if (cfg.SummonMovementSpeed.IntendedVisible)
        {
            float speedMultiplier = MathF.Round(MathF.Max(0.1f, MathF.Min(3f, cfg.SummonMovementSpeed.Value.Value)) * 10f) / 10f;
            if (Math.Abs(cfg.SummonMovementSpeed.Value.Value - speedMultiplier) > 0.0001f) cfg.SummonMovementSpeed.Value.Value = speedMultiplier;
        }
        ApplyGraphField(baseline.SummonGraphFields, new[] { "Character", "Humanoid" }, "m_health", cfg.SummonHealth);
        // Walk and run speed share the Summon Movement Speed tuning, whose mode TuneFloat sets to
        // Multiplier by naming that key.
        ApplyGraphField(baseline.SummonGraphFields, new[] { "Humanoid" }, "m_walkSpeed", cfg.SummonMovementSpeed);
        ApplyGraphField(baseline.SummonGraphFields, new[] { "Humanoid" }, "m_runSpeed", cfg.SummonMovementSpeed);
        ApplyGraphField(baseline.SummonGraphFields, new[] { "Attack" }, "m_damageMultiplier", cfg.SummonAttackDamageMultiplier);
        if (cfg.SummonAttackSpeed.IntendedVisible)
        {
            // Cooldowns, draw times and AI attack intervals are divided by the attack-speed
            // multiplier, and the animation speed factor is multiplied by it. At 2.0 a 4 s
            // cooldown becomes 2 s and a factor of 1 becomes 2; at 0.5 the same cooldown becomes 8
            // s.
            float attackSpeedMultiplier = MathF.Round(MathF.Max(0.1f, MathF.Min(3f, cfg.SummonAttackSpeed.Value.Value)) * 10f) / 10f;
            if (Math.Abs(cfg.SummonAttackSpeed.Value.Value - attackSpeedMultiplier) > 0.0001f) cfg.SummonAttackSpeed.Value.Value = attackSpeedMultiplier;
            foreach (var field in baseline.SummonGraphFields)
            {
                // A cooldown is written even when its vanilla value is 0, which stays 0; the other
                // three fields skip non-positive snapshots.
                if (field.ComponentTypeName == "Attack" && field.FieldName == "m_attackCooldown")
                {
                    float vanilla = Convert.ToSingle(field.VanillaValue, System.Globalization.CultureInfo.InvariantCulture);
                    field.Field.SetValue(field.Target, vanilla / attackSpeedMultiplier);
                }
                else if (field.ComponentTypeName == "Attack" && field.FieldName == "m_attackDrawTime")
                {
                    float vanilla = Convert.ToSingle(field.VanillaValue, System.Globalization.CultureInfo.InvariantCulture);
                    if (vanilla > 0f) field.Field.SetValue(field.Target, vanilla / attackSpeedMultiplier);
                }
                else if (field.ComponentTypeName == "Attack" && field.FieldName == "m_attackAnimationSpeedFactor")
                {
                    float vanilla = Convert.ToSingle(field.VanillaValue, System.Globalization.CultureInfo.InvariantCulture);
                    if (vanilla > 0f) field.Field.SetValue(field.Target, vanilla * attackSpeedMultiplier);
                }
                else if (field.FieldName == "m_aiAttackInterval")
                {
                    // m_aiAttackInterval is matched by name alone because its snapshot target is
                    // the item's shared data, so its type name is neither "Attack" nor "ItemDrop".
                    float vanilla = Convert.ToSingle(field.VanillaValue, System.Globalization.CultureInfo.InvariantCulture);
                    if (vanilla > 0f) field.Field.SetValue(field.Target, vanilla / attackSpeedMultiplier);
                }
            }
        }
        // With Ignore Summon Limit on, every captured m_maxSpawns gets the same cap as the Dead
        // Raiser path, bypassing the mode. Otherwise Summon Max Spawns goes through the normal int
        // modifier.
        if (cfg.IgnoreSummonLimit.IntendedVisible && cfg.IgnoreSummonLimit.Value.Value)
        {
            // For example, Summons Per Cast 4 and Summon Max Spawns 1 give a cap of 4.
            int desired = Math.Max(1, cfg.SummonsPerCast.Value.Value);
            int explicitLimit = Math.Max(1, cfg.SummonMaxSpawns.Value.Value);
            int effectiveMax = Math.Max(desired, explicitLimit);
            foreach (var field in baseline.SummonGraphFields)
                if (field.ComponentTypeName == "SpawnAbility" && field.FieldName == "m_maxSpawns")
                    field.Field.SetValue(field.Target, effectiveMax);
        }
        else
        {
            ApplyGraphField(baseline.SummonGraphFields, new[] { "SpawnAbility" }, "m_maxSpawns", cfg.SummonMaxSpawns);
        }
    }

    /// <summary>
    /// Maps a creature to the prefab key of the staff that summons it, by an ordinal substring of
    /// its object name. The result is used to look up _configs, so each string returned must be a
    /// key there. Null and unknown creatures give null.
    /// </summary>
    private static string GetSummonStaffPrefab(Character character)
    {
        if (character == null) return null;
        string name = character.gameObject.name;
        if (name.Contains("Skeleton_Friendly", StringComparison.Ordinal) || name.Contains("SkeletonArcher_Friendly", StringComparison.Ordinal)) return "StaffSkeleton";
        if (name.Contains("Troll_Summoned", StringComparison.Ordinal)) return "StaffRedTroll";
        if (name.Contains("staff_greenroots_tentaroot", StringComparison.Ordinal)) return "StaffGreenRoots";
        if (name.Contains("Boar_spiritcaller", StringComparison.Ordinal) || name.Contains("Wolf_spiritcaller", StringComparison.Ordinal) || name.Contains("Moose_spiritcaller", StringComparison.Ordinal) || name.Contains("Bjorn_spiritcaller", StringComparison.Ordinal)) return "StaffSpiritCaller";
        return null;
    }

    /// <summary>
    /// Shortcut for Dead Raiser skeletons using the same name mapping.
    /// </summary>
    private static bool IsDeadRaiserSummon(Character character) => GetSummonStaffPrefab(character) == "StaffSkeleton";

    /// <summary>
    /// Scales a hit's damage in place. Vanilla mode leaves the hit as it is. Otherwise
    /// Modifier.Apply on a base of 1 turns Summon Damage Multiplier into a factor, which multiplies
    /// each of the eleven damage types listed.
    /// </summary>
    private static void ApplyFinalSummonDamage(HitData hit, ServerStaffConfig cfg)
    {
        if (hit == null) return;
        Character owner = hit.GetAttacker();
        if (owner == null) return;
        ServerTuning<float> setting = cfg.SummonFinalDamageMultiplier;
        if (setting.Mode.Value == ModifierMode.Vanilla) return;
        float m = Modifier.Apply(1f, setting.Mode.Value, setting.Value.Value);
        hit.m_damage.m_damage *= m;
        hit.m_damage.m_blunt *= m;
        hit.m_damage.m_slash *= m;
        hit.m_damage.m_pierce *= m;
        hit.m_damage.m_chop *= m;
        hit.m_damage.m_pickaxe *= m;
        hit.m_damage.m_fire *= m;
        hit.m_damage.m_frost *= m;
        hit.m_damage.m_lightning *= m;
        hit.m_damage.m_poison *= m;
        hit.m_damage.m_spirit *= m;
    }
    /// <summary>
    /// Rewrites a Dead Raiser skeleton's equipped weapon damage. The first time an item object is
    /// seen, its damages are snapshotted in SummonWeaponBaselines. Every later call starts from
    /// that snapshot, so re-equipping never stacks the multiplier.
    /// </summary>
    private static void ApplySummonWeaponDamage(ItemDrop.ItemData item, ServerStaffConfig cfg)
    {
        if (item?.m_shared == null) return;
        var baseline = SummonWeaponBaselines.GetValue(item, value => new SummonWeaponDamageBaseline(value));
        // Bows count as ranged and use the archer multiplier; every other item type uses the melee
        // multiplier.
        bool ranged = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        HitData.DamageTypes damages = baseline.Damages;
        ApplyDamageTypes(ref damages, ranged ? cfg.SummonArcherDamageMultiplier : cfg.SummonMeleeDamageMultiplier);
        item.m_shared.m_damages = damages;
        HitData.DamageTypes damagesPerLevel = baseline.DamagesPerLevel;
        ApplyDamageTypes(ref damagesPerLevel, cfg.SummonDamagePerLevelMultiplier);
        item.m_shared.m_damagesPerLevel = damagesPerLevel;
    }

    /// <summary>
    /// Applies one tuning to all eleven fields of a damage set. When the tuning is hidden the set
    /// is left unchanged, so the caller writes the snapshot back unchanged.
    /// </summary>
    private static void ApplyDamageTypes(ref HitData.DamageTypes damages, ServerTuning<float> setting)
    {
        if (!setting.IntendedVisible) return;
        damages.m_damage = Modifier.Apply(damages.m_damage, setting.Mode.Value, setting.Value.Value);
        damages.m_blunt = Modifier.Apply(damages.m_blunt, setting.Mode.Value, setting.Value.Value);
        damages.m_slash = Modifier.Apply(damages.m_slash, setting.Mode.Value, setting.Value.Value);
        damages.m_pierce = Modifier.Apply(damages.m_pierce, setting.Mode.Value, setting.Value.Value);
        damages.m_chop = Modifier.Apply(damages.m_chop, setting.Mode.Value, setting.Value.Value);
        damages.m_pickaxe = Modifier.Apply(damages.m_pickaxe, setting.Mode.Value, setting.Value.Value);
        damages.m_fire = Modifier.Apply(damages.m_fire, setting.Mode.Value, setting.Value.Value);
        damages.m_frost = Modifier.Apply(damages.m_frost, setting.Mode.Value, setting.Value.Value);
        damages.m_lightning = Modifier.Apply(damages.m_lightning, setting.Mode.Value, setting.Value.Value);
        damages.m_poison = Modifier.Apply(damages.m_poison, setting.Mode.Value, setting.Value.Value);
        damages.m_spirit = Modifier.Apply(damages.m_spirit, setting.Mode.Value, setting.Value.Value);
    }

    /// <summary>
    /// Works out the animation speed for a cast with the given weapon, finding the config by the
    /// weapon's drop prefab name. Speed is the inverse of Cast Time Multiplier, so 0.5 gives 2 and
    /// 2.0 gives 0.5. It returns false, with speed 1, when the plugin, config or visible tuning is
    /// absent, the multiplier is non-positive or not finite, or the speed is about 1.
    /// </summary>
    private static bool TryGetCastSpeed(ItemDrop.ItemData weapon, out float speed)
    {
        speed = 1f;
        Plugin plugin = _instance;
        string name = weapon?.m_dropPrefab?.name;
        if (plugin == null || string.IsNullOrEmpty(name) || !plugin._configs.TryGetValue(name, out ServerStaffConfig cfg)) return false;
        if (!cfg.CastTimeMultiplier.IntendedVisible) return false;
        float multiplier = cfg.CastTimeMultiplier.Value.Value;
        if (multiplier <= 0f || float.IsNaN(multiplier) || float.IsInfinity(multiplier)) return false;
        speed = 1f / multiplier;
        return !Mathf.Approximately(speed, 1f);
    }

    /// <summary>
    /// Tunes the projectiles, area effects and status effects captured in GraphFields. Each new
    /// value is computed from the field's vanilla snapshot, so rerunning repeats the same writes.
    /// </summary>
    private static void ApplyGraph(ServerAttackBaseline baseline, ServerStaffConfig cfg)
    {
        // Knockback drives both m_force and m_forceStagger from one tuning, each from its own
        // vanilla value.
        ApplyGraphField(baseline.GraphFields, new[] { "Aoe", "EffectArea" }, "m_radius", cfg.ExplosionRadius);
        ApplyGraphField(baseline.GraphFields, new[] { "Projectile", "Aoe", "EffectArea" }, "m_force", cfg.Knockback);
        ApplyGraphField(baseline.GraphFields, new[] { "Projectile", "Aoe", "EffectArea" }, "m_forceStagger", cfg.Knockback);
        // Status Effect Duration reaches m_duration on plain StatusEffect objects and m_ttl on
        // StatusEffect and SE_Shield. Type names are compared exactly, so other StatusEffect
        // subclasses are not matched.
        ApplyGraphField(baseline.GraphFields, new[] { "StatusEffect" }, "m_duration", cfg.StatusEffectDuration);
        ApplyGraphField(baseline.GraphFields, new[] { "StatusEffect", "SE_Shield" }, "m_ttl", cfg.StatusEffectDuration);
        // Sphere Duration Multiplier rescales plain StatusEffect durations from vanilla, clamped
        // to 0.1–3 but not rounded, so 30 s at 1.5 becomes 45 s. It runs after the duration pass,
        // so it is the last write to any field both passes reach.
        if (cfg.VengeanceDurationMultiplier.IntendedVisible)
        {
            float durationMultiplier = MathF.Max(0.1f, MathF.Min(3f, cfg.VengeanceDurationMultiplier.Value.Value));
            foreach (var field in baseline.GraphFields)
            {
                if (field.ComponentTypeName != "StatusEffect") continue;
                if (field.FieldName == "m_duration" || field.FieldName == "m_ttl")
                {
                    float vanilla = Convert.ToSingle(field.VanillaValue, System.Globalization.CultureInfo.InvariantCulture);
                    if (vanilla > 0f) field.Field.SetValue(field.Target, vanilla * durationMultiplier);
                }
            }
        }
        // Shield absorption values scale the captured SE_Shield fields, each from its own vanilla
        // value.
        ApplyGraphField(baseline.GraphFields, new[] { "SE_Shield" }, "m_absorbDamage", cfg.ShieldAbsorption);
        ApplyGraphField(baseline.GraphFields, new[] { "SE_Shield" }, "m_absorbDamagePerSkillLevel", cfg.ShieldAbsorptionPerBloodMagicLevel);
        // Ally Application Radius also writes m_radius on captured Aoe and EffectArea objects. It
        // runs after the explosion-radius pass, so it is the last write to those fields when both
        // tunings are visible.
        if (cfg.VengeanceSphereRadius.IntendedVisible) ApplyGraphField(baseline.GraphFields, new[] { "Aoe", "EffectArea" }, "m_radius", cfg.VengeanceSphereRadius);
        // Projectile Lifetime sets both m_ttl and m_ttlMax, each from its own vanilla value.
        ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_ttl", cfg.ProjectileLifetime);
        ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_ttlMax", cfg.ProjectileLifetime);
        ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_projectileVelocity", cfg.ProjectileVelocity);
        ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_projectileVelocityMax", cfg.ProjectileVelocityMax);
        ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_maxBounces", cfg.ProjectileMaxBounces);
        ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_damageMultiplier", cfg.DamageMultiplier);
        ApplyGraphField(baseline.GraphFields, new[] { "Projectile", "Aoe", "EffectArea" }, "m_damage", cfg.Damage);
        ApplyGraphField(baseline.GraphFields, new[] { "Projectile", "Aoe", "EffectArea" }, "m_damagePerHit", cfg.DamagePerHit);
    }

    /// <summary>
    /// Writes one float tuning to every captured field matching the type names and field name. The
    /// value is Modifier.Apply on the field's vanilla snapshot, converted to the field's own
    /// numeric type. Integer fields use MathF.Round, which rounds halves to even: 2.6 gives 3 and
    /// 2.5 gives 2. Hidden tunings write nothing.
    /// </summary>
    private static void ApplyGraphField(List<GraphFieldBaseline> fields, string[] componentTypes, string fieldName, ServerTuning<float> setting)
    {
        if (!setting.IntendedVisible) return;
        foreach (var field in fields)
        {
            if (Array.IndexOf(componentTypes, field.ComponentTypeName) < 0 || field.FieldName != fieldName) continue;
            float vanilla = Convert.ToSingle(field.VanillaValue, System.Globalization.CultureInfo.InvariantCulture);
            float value = Modifier.Apply(vanilla, setting.Mode.Value, setting.Value.Value);
            if (field.Field.FieldType == typeof(float)) field.Field.SetValue(field.Target, value);
            else if (field.Field.FieldType == typeof(double)) field.Field.SetValue(field.Target, (double)value);
            else if (field.Field.FieldType == typeof(int)) field.Field.SetValue(field.Target, (int)MathF.Round(value));
            else if (field.Field.FieldType == typeof(long)) field.Field.SetValue(field.Target, (long)MathF.Round(value));
        }
    }

    /// <summary>
    /// Integer version. Snapshots are read as Int32 and the result is written to int or long
    /// fields; float fields matching the name are left untouched.
    /// </summary>
    private static void ApplyGraphField(List<GraphFieldBaseline> fields, string[] componentTypes, string fieldName, ServerTuning<int> setting)
    {
        if (!setting.IntendedVisible) return;
        foreach (var field in fields)
        {
            if (Array.IndexOf(componentTypes, field.ComponentTypeName) < 0 || field.FieldName != fieldName) continue;
            int vanilla = Convert.ToInt32(field.VanillaValue, System.Globalization.CultureInfo.InvariantCulture);
            int value = Modifier.Apply(vanilla, setting.Mode.Value, setting.Value.Value);
            if (field.Field.FieldType == typeof(int)) field.Field.SetValue(field.Target, value);
            else if (field.Field.FieldType == typeof(long)) field.Field.SetValue(field.Target, (long)value);
        }
    }

    /// <summary>
    /// Health-cost percentage. Vanilla mode writes the snapshot and Override writes the config
    /// number as entered. Any other mode combines the two through Modifier.Apply.
    /// </summary>
    private static void SetPercentFloat(object target, string field, float vanilla, ServerTuning<float> setting)
    {
        if (!setting.IntendedVisible) return;
        float percent = setting.Mode.Value == ModifierMode.Vanilla
            ? vanilla
            : setting.Mode.Value == ModifierMode.Override
                ? setting.Value.Value
                : Modifier.Apply(vanilla, setting.Mode.Value, setting.Value.Value);
        SetField(target, field, percent);
    }

    /// <summary>
    /// Float write for Attack fields: Modifier.Apply on the snapshot value, skipped when the tuning
    /// is hidden.
    /// </summary>
    private static void SetFloat(object target, string field, float vanilla, ServerTuning<float> setting)
    {
        if (!setting.IntendedVisible) return;
        float value = Modifier.Apply(vanilla, setting.Mode.Value, setting.Value.Value);
        SetField(target, field, value);
    }

    /// <summary>
    /// Int counterpart of SetFloat.
    /// </summary>
    private static void SetInt(object target, string field, int vanilla, ServerTuning<int> setting)
    {
        if (!setting.IntendedVisible) return;
        int value = Modifier.Apply(vanilla, setting.Mode.Value, setting.Value.Value);
        SetField(target, field, value);
    }

    /// <summary>
    /// Bool tunings have no arithmetic: Vanilla mode writes the snapshot and every other mode
    /// writes the config value.
    /// </summary>
    private static void SetBool(object target, string field, bool vanilla, ServerTuning<bool> setting)
    {
        if (!setting.IntendedVisible) return;
        bool value = setting.Mode.Value == ModifierMode.Vanilla ? vanilla : setting.Value.Value;
        SetField(target, field, value);
    }

    /// <summary>
    /// Sets a field by reflection, including non-public ones, only when the field's type accepts
    /// the boxed value's type. A float sent to an int field, or an absent field, is skipped without
    /// error. The value must not be null, because its type is read.
    /// </summary>
    private static void SetField(object target, string name, object value)
    {
        var field = target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        if (field == null || !field.FieldType.IsAssignableFrom(value.GetType())) return;
        field.SetValue(target, value);
    }

    /// <summary>
    /// Absent fields and fields of another type read as 0 (false for GetBool), so a snapshot of a
    /// field the game does not have holds 0.
    /// </summary>
    private static float GetFloat(object target, string name) => GetField(target, name, 0f) is float value ? value : 0f;

    private static int GetInt(object target, string name) => GetField(target, name, 0) is int value ? value : 0;

    private static bool GetBool(object target, string name) => GetField(target, name, false) is bool value && value;

    /// <summary>
    /// The fallback is returned both when the field does not exist and when its value is null.
    /// </summary>
    private static object GetField(object target, string name, object fallback)
    {
        return target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(target) ?? fallback;
    }

    /// <summary>
    /// Per-staff settings. The constructor binds the tunings. InitializeVanillaValues later fills
    /// first-run entries from captured game values and decides which entries the configuration
    /// manager shows. Visibility is fixed per staff by VisibleSettings, keyed by section name,
    /// which is the staff's display name.
    /// </summary>
    private sealed class ServerStaffConfig
    {
        private readonly string _displayName;
        /// <summary>
        /// Keys in each set must match the key strings passed to TuneFloat, TuneInt and TuneBool
        /// exactly (ordinal). A key absent for a staff makes that tuning hidden, and most apply
        /// helpers skip tunings that are not IntendedVisible.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> VisibleSettings =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
            {
                ["Staff of Embers"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Cooldown", "Projectile Speed", "Projectile Lifetime",
                    "Explosion / AOE Radius", "Knockback", "Attack Force", "Projectile Damage Multiplier"
                },
                ["Staff of Frost"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Cooldown", "Projectile Speed", "Projectile Count",
                    "Projectile Accuracy Min", "Projectile Lifetime", "Status Effect Duration",
                    "Knockback", "Attack Force", "Projectile Damage Multiplier"
                },
                ["Staff of Fracturing"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Cooldown", "Projectile Speed", "Projectile Count",
                    "Projectile Accuracy Min", "Projectile Lifetime", "Explosion / AOE Radius",
                    "Knockback", "Attack Force", "Projectile Damage Multiplier"
                },
                ["Staff of the Wild"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Cooldown", "Summons Per Cast", "Summon Max Spawns",
                    "Summon Health", "Summon Damage Multiplier", "Summon Attack Speed",
                    "Ignore Summon Limit", "Summon Spread Radius"
                },
                ["Dundr"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Cooldown", "Projectile Count", "Projectile Speed",
                    "Projectile Accuracy Min", "Projectile Lifetime", "Knockback", "Attack Force",
                    "Projectile Damage Multiplier"
                },
                ["Echo Spike"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Cooldown", "Projectile Speed", "Projectile Accuracy Min",
                    "Projectile Lifetime", "Projectile Max Bounces", "Knockback", "Attack Force",
                    "Projectile Damage Multiplier"
                },
                ["Spirit Caller"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Health Cost Percent", "Cooldown",
                    "Summons Per Cast", "Summon Max Spawns", "Summon Health",
                    "Summon Movement Speed", "Summon Damage Multiplier", "Summon Attack Speed",
                    "Ignore Summon Limit",
                    "Allow Starred Summons", "1-Star Summon Chance", "2-Star Summon Chance"
                },
                ["Northern Vengeance"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Health Cost Percent", "Ally Application Radius",
                    "Sphere Duration Multiplier", "Projectile Damage Multiplier"
                },
                ["Lightning Strike"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Explosion / AOE Radius", "Strikes Per Cast", "Projectile Damage Multiplier"
                },
                ["Staff of Protection"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Health Cost Percent", "Cooldown",
                    "Shield Absorption", "Shield Absorption Per Blood Magic Level",
                    "Status Effect Duration"
                },
                ["Dead Raiser"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Health Cost Percent", "Cooldown",
                    "Summons Per Cast", "Summon Max Spawns", "Summon Health",
                    "Summon Movement Speed", "Summon Melee Damage Multiplier", "Summon Archer Damage Multiplier",
                    "Summon Attack Speed", "Ignore Summon Limit"
                },
                ["Trollstav"] = new HashSet<string>(StringComparer.Ordinal)
                {
                    "Cast Time Multiplier", "Eitr Cost", "Health Cost Percent", "Cooldown",
                    "Summons Per Cast", "Summon Max Spawns", "Summon Health",
                    "Summon Movement Speed", "Summon Damage Multiplier", "Summon Attack Speed"
                }
            };

        /// <summary>
        /// Eitr costs used for seeding and for the "Vanilla:" hint. For the staffs listed they take
        /// precedence over the captured attack value.
        /// </summary>
        private static readonly Dictionary<string, float> VanillaEitrCosts =
            new Dictionary<string, float>(StringComparer.Ordinal)
            {
                ["Staff of Embers"] = 35f,
                ["Staff of Frost"] = 5f,
                ["Staff of Fracturing"] = 30f,
                ["Staff of the Wild"] = 55f,
                ["Dundr"] = 25f,
                ["Echo Spike"] = 25f,
                ["Spirit Caller"] = 100f,
                ["Northern Vengeance"] = 100f,
                ["Lightning Strike"] = 40f,
                ["Staff of Protection"] = 60f,
                ["Dead Raiser"] = 100f,
                ["Trollstav"] = 120f
            };

        /// <summary>
        /// Health-cost percentages for seeding. Staffs not listed fall back to the captured
        /// fraction times 100, so a captured 0.4 would give 40.
        /// </summary>
        private static readonly Dictionary<string, float> VanillaHealthCosts =
            new Dictionary<string, float>(StringComparer.Ordinal)
            {
                ["Spirit Caller"] = 40f,
                ["Northern Vengeance"] = 40f,
                ["Staff of Protection"] = 40f,
                ["Dead Raiser"] = 40f,
                ["Trollstav"] = 60f
            };

        /// <summary>
        /// Each tuning pairs a hidden mode entry with its value entry.
        /// </summary>
        public readonly ServerTuning<float> Durability, DurabilityPerLevel, MovementModifier;
        public readonly ServerTuning<float> BlockPower, BlockPowerPerLevel, DeflectionForce, DeflectionForcePerLevel;
        public readonly ServerTuning<float> TimedBlockBonus, BlockStaminaUseFlatValue, BlockStaminaUseModifier;
        public readonly ServerTuning<bool> UseDurability;
        public readonly ServerTuning<float> EitrCost, HealthCostPercent, Cooldown, AttackForce, AttackForceForward;
        public readonly ServerTuning<float> ProjectileAccuracyMin, ProjectileSpeed, ProjectileLifetime;
        public readonly ServerTuning<float> ProjectileVelocity, ProjectileVelocityMax;
        public readonly ServerTuning<int> ProjectileMaxBounces;
        public readonly ServerTuning<int> ProjectileCount;
        public readonly ServerTuning<float> CastTimeMultiplier;
        public readonly ServerTuning<float> ChainChance, ChainChancePerTarget, ChainDelay, ChainStartChance;
        public readonly ServerTuning<float> ChainStartChanceFalloff, ChainStartDelay, ChainAttackMaxTime;
        public readonly ServerTuning<int> ChainMaxTargets, ChainMinTargets, AttackChainLevels;
        public readonly ServerTuning<float> ExplosionRadius, Knockback, StatusEffectDuration;
        public readonly ServerTuning<float> ShieldAbsorption, ShieldAbsorptionPerBloodMagicLevel;
        public readonly ServerTuning<float> VengeanceSphereRadius, VengeanceDurationMultiplier;
        public readonly ServerTuning<float> SummonHealth;
        public readonly ServerTuning<float> SummonMovementSpeed, SummonRunSpeed;
        public readonly ServerTuning<float> SummonMeleeDamageMultiplier, SummonArcherDamageMultiplier;
        public readonly ServerTuning<float> SummonDamagePerLevelMultiplier;
        public readonly ServerTuning<float> SummonAttackDamageMultiplier, SummonFinalDamageMultiplier, SummonAttackSpeed;
        public readonly ServerTuning<int> SummonMaxSpawns, SummonsPerCast;
        public readonly ServerTuning<bool> IgnoreSummonLimit;
        public readonly ServerTuning<float> SummonSpawnRadius;
        public readonly ServerTuning<bool> AllowStarredSummons;
        public readonly ServerTuning<float> OneStarChance, TwoStarChance;
        public readonly ServerTuning<float> DamageMultiplier, Damage, DamagePerHit;

        /// <summary>
        /// Raised when any subscribed mode or value entry changes; Plugin wires it to ApplyAll.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Binds the entries in the staff's display-name section and subscribes them. Defaults of 0
        /// are replaced by InitializeVanillaValues while the entry is Uninitialized; multipliers
        /// default to 1.
        /// </summary>
        public ServerStaffConfig(ConfigFile config, StaffDefinition staff)
        {
            string s = staff.DisplayName;
            _displayName = s;
            Durability = TuneFloat(config, s, "Durability", 0f, "Staff durability.");
            DurabilityPerLevel = TuneFloat(config, s, "Durability Per Level", 0f, "Durability gained per quality level.");
            UseDurability = TuneBool(config, s, "Use Durability", true, "Whether durability is consumed.");
            MovementModifier = TuneFloat(config, s, "Movement Modifier", 0f, "Movement modifier while equipped.");
            BlockPower = TuneFloat(config, s, "Block Power", 0f, "Staff block power when exposed.");
            BlockPowerPerLevel = TuneFloat(config, s, "Block Power Per Level", 0f, "Staff block power gained per quality level.");
            DeflectionForce = TuneFloat(config, s, "Deflection Force", 0f, "Staff block deflection force when exposed.");
            DeflectionForcePerLevel = TuneFloat(config, s, "Deflection Force Per Level", 0f, "Staff block deflection gained per quality level.");
            TimedBlockBonus = TuneFloat(config, s, "Timed Block Bonus", 0f, "Staff timed-block/parry bonus when exposed.");
            BlockStaminaUseFlatValue = TuneFloat(config, s, "Block Stamina Use Flat", 0f, "Flat stamina use while blocking when exposed.");
            BlockStaminaUseModifier = TuneFloat(config, s, "Block Stamina Use Modifier", 0f, "Stamina-use modifier while blocking when exposed.");
            EitrCost = TuneFloat(config, s, "Eitr Cost", 0f, "Eitr consumed by the attack.");
            HealthCostPercent = TuneFloat(config, s, "Health Cost Percent", 0f, staff.MagicType == StaffMagicType.MaxHealth ? "Percentage of current health consumed per cast." : "Percentage of health consumed per cast.");
            Cooldown = TuneFloat(config, s, "Cooldown", 0f, "Time between casts.");
            AttackForce = TuneFloat(config, s, "Attack Force", 0f, "Attack/stagger force.");
            AttackForceForward = TuneFloat(config, s, "Attack Force Forward", 0f, "Forward attack force.");
            ProjectileAccuracyMin = TuneFloat(config, s, "Projectile Accuracy Min", 0f, "Minimum spread used when firing projectiles. Lower values generally produce a tighter spread.");
            ProjectileSpeed = TuneFloat(config, s, "Projectile Speed", 0f, "Travel speed of the spell projectile.");
            ProjectileLifetime = TuneFloat(config, s, "Projectile Lifetime", 0f, "How long the projectile remains active.");
            ProjectileVelocity = TuneFloat(config, s, "Projectile Velocity", 0f, "Projectile component velocity when exposed.");
            ProjectileVelocityMax = TuneFloat(config, s, "Projectile Velocity Max", 0f, "Projectile component maximum velocity when exposed.");
            ProjectileMaxBounces = TuneInt(config, s, "Projectile Max Bounces", 0, "Maximum number of times the projectile can bounce to another target.");
            // Lightning Strike binds this tuning under a different key, which also gives it its
            // own range and visibility lookup.
            ProjectileCount = TuneInt(config, s, s == "Lightning Strike" ? "Strikes Per Cast" : "Projectile Count", 0, s == "Lightning Strike" ? "Number of lightning strikes produced by each cast." : "Number of projectiles fired.");
            CastTimeMultiplier = TuneFloat(config, s, "Cast Time Multiplier", 1f, "Multiplier for the staff's normal cast time. 1.0 is vanilla, 0.5 casts in half the time, and 2.0 takes twice as long.");
            ChainChance = TuneFloat(config, s, "Chain Chance", 0f, "Chain chance.");
            ChainChancePerTarget = TuneFloat(config, s, "Chain Chance Per Target", 0f, "Per-target chain chance adjustment.");
            ChainMaxTargets = TuneInt(config, s, "Chain Max Targets", 0, "Maximum chain targets.");
            ChainDelay = TuneFloat(config, s, "Chain Delay", 0f, "Delay between chain targets.");
            ChainStartChance = TuneFloat(config, s, "Chain Start Chance", 0f, "Initial chain-start chance.");
            ChainStartChanceFalloff = TuneFloat(config, s, "Chain Start Chance Falloff", 0f, "Chain-start chance falloff.");
            ChainStartDelay = TuneFloat(config, s, "Chain Start Delay", 0f, "Delay before chain begins.");
            ChainMinTargets = TuneInt(config, s, "Chain Min Targets", 0, "Minimum number of targets required by the chain attack when the vanilla field exists.");
            ChainAttackMaxTime = TuneFloat(config, s, "Chain Attack Max Time", 0f, "Maximum time window for the chain attack when the vanilla field exists.");
            AttackChainLevels = TuneInt(config, s, "Attack Chain Levels", 0, "Number of chain levels supported by the attack when the vanilla field exists.");
            ExplosionRadius = TuneFloat(config, s, "Explosion / AOE Radius", 0f, "Radius of the spell's area of effect or explosion.");
            Knockback = TuneFloat(config, s, "Knockback", 0f, "Force applied when the spell or projectile hits a target.");
            StatusEffectDuration = TuneFloat(config, s, "Status Effect Duration", 0f, "Duration of the status effect applied by the staff.");
            ShieldAbsorption = TuneFloat(config, s, "Shield Absorption", 0f, "Base damage the Staff of Protection barrier can absorb.");
            ShieldAbsorptionPerBloodMagicLevel = TuneFloat(config, s, "Shield Absorption Per Blood Magic Level", 0f, "Additional barrier absorption per Blood Magic level.");
            VengeanceSphereRadius = TuneFloat(config, s, "Ally Application Radius", 1f, "Distance around the caster in which allies receive Vengeance Sphere. Vanilla: 5 m. This does not change the visual bubble size.");
            VengeanceDurationMultiplier = TuneFloat(config, s, "Sphere Duration Multiplier", 1f, "Multiplier for Northern Vengeance's normal sphere duration. 1.0 is vanilla, 0.5 is half duration, and 2.0 is double duration.");
            SummonHealth = TuneFloat(config, s, "Summon Health", 0f, "Base health of creatures summoned by this staff.");
            SummonMovementSpeed = TuneFloat(config, s, "Summon Movement Speed", 1f, "Multiplier for the summon creature's normal movement speed. 1.0 is vanilla, 0.5 is half speed, and 2.0 is double speed.");
            SummonRunSpeed = TuneFloat(config, s, "Summon Run Speed", 0f, "Running speed of creatures summoned by this staff.");
            SummonMeleeDamageMultiplier = TuneFloat(config, s, "Summon Melee Damage Multiplier", 0f, "Multiplier applied to Dead Raiser melee summon damage.");
            SummonArcherDamageMultiplier = TuneFloat(config, s, "Summon Archer Damage Multiplier", 0f, "Multiplier applied to Dead Raiser archer summon damage.");
            SummonDamagePerLevelMultiplier = TuneFloat(config, s, "Summon Damage Per Level Multiplier", 0f, "Multiplier applied to summon weapon m_damagesPerLevel. This is weapon-quality scaling, not Blood Magic skill scaling.");
            SummonAttackDamageMultiplier = TuneFloat(config, s, "Summon Attack Damage Multiplier", 0f, "Multiplier for a referenced summon Attack.m_damageMultiplier field when exposed.");
            SummonFinalDamageMultiplier = TuneFloat(config, s, "Summon Damage Multiplier", 1f, "Multiplier applied to damage dealt by summons created by this staff.");
            SummonAttackSpeed = TuneFloat(config, s, "Summon Attack Speed", 1f, "Multiplier for summon attack rate. 1.0 is vanilla, 0.5 is half speed, and 2.0 is twice as fast.");
            SummonMaxSpawns = TuneInt(config, s, "Summon Max Spawns", 0, "Maximum number of creatures this staff can keep summoned at once.");
            SummonsPerCast = TuneInt(config, s, "Summons Per Cast", 0, "Number of creatures this staff attempts to conjure with one cast.");
            IgnoreSummonLimit = TuneBool(config, s, "Ignore Summon Limit", false, "When enabled, this staff ignores its normal skill/quality-based summon-count restriction. The effective summon cap is raised to at least Summons Per Cast.");
            SummonSpawnRadius = TuneFloat(config, s, "Summon Spread Radius", 0f, "Radius around the cast point used to separate summoned creatures. Staff of the Wild is 0 m in vanilla.");
            AllowStarredSummons = TuneBool(config, s, "Allow Starred Summons", false, "Allows Spirit Caller to occasionally summon starred animal allies. Vanilla: Off.");
            OneStarChance = TuneFloat(config, s, "1-Star Summon Chance", 0f, "Chance for a Spirit Caller summon to be 1-star. Rolled after the 2-star chance.");
            TwoStarChance = TuneFloat(config, s, "2-Star Summon Chance", 0f, "Chance for a Spirit Caller summon to be 2-star. Rolled first.");
            DamageMultiplier = TuneFloat(config, s, "Projectile Damage Multiplier", 0f, "Multiplier applied to this staff's projectile or spell damage.");
            Damage = TuneFloat(config, s, "Direct Damage", 0f, "Direct projectile/AOE damage when exposed.");
            DamagePerHit = TuneFloat(config, s, "Damage Per Hit", 0f, "Damage per hit when exposed.");
            // Only the tunings that Tunings yields are subscribed, so a change to any other entry
            // does not raise Changed.
            foreach (IServerSettingGroup t in Tunings()) t.SubscribeChanged(() => Changed?.Invoke());
        }

        /// <summary>
        /// A tuning is visible only when its section has a set that holds the key.
        /// </summary>
        private static bool IsVisible(string section, string key)
        {
            return VisibleSettings.TryGetValue(section, out HashSet<string> keys) && keys.Contains(key);
        }

        /// <summary>
        /// Seeds first-run values from the captured baseline and sets each tuning's visibility and
        /// "Vanilla: x" description. It must run after the baseline capture and before the first
        /// ApplyAll. Assigning Value here can raise SettingChanged, and so Changed.
        /// </summary>
        public void InitializeVanillaValues(ServerBaseline baseline)
        {
            if (VanillaEitrCosts.TryGetValue(_displayName, out float vanillaEitr)) Init(EitrCost, vanillaEitr);
            else Init(EitrCost, baseline.Primary.AttackEitr);
            if (VanillaHealthCosts.TryGetValue(_displayName, out float vanillaHealth)) Init(HealthCostPercent, vanillaHealth);
            else Init(HealthCostPercent, baseline.Primary.HealthPercent * 100f);
            // Cooldown and Attack Force are hidden for staffs whose attack has none, even when
            // listed as visible.
            if (baseline.Primary.Cooldown > 0f) Init(Cooldown, baseline.Primary.Cooldown);
            else Cooldown.SetBrowsable(false);
            // Cast Time Multiplier is reset to 1 on first run or when the stored value is 0.1 or
            // less. It is then shown for every staff, with a 1.0x hint.
            if (CastTimeMultiplier.Uninitialized || CastTimeMultiplier.Value.Value <= 0.1f) CastTimeMultiplier.Value.Value = 1f;
            CastTimeMultiplier.Uninitialized = false;
            CastTimeMultiplier.SetBrowsable(true, CastTimeMultiplier.UiDescription + " Vanilla: 1.0x.");
            if (baseline.Primary.AttackForce > 0f) Init(AttackForce, baseline.Primary.AttackForce);
            else AttackForce.SetBrowsable(false);
            Init(ProjectileSpeed, baseline.Primary.ProjectileVelocity);
            // Dundr and Staff of Fracturing show 12 and Lightning Strike 1 as their vanilla count
            // instead of the captured m_projectiles.
            Init(ProjectileCount,
                _displayName == "Dundr" || _displayName == "Staff of Fracturing" ? 12 :
                _displayName == "Lightning Strike" ? 1 :
                baseline.Primary.Projectiles);
            if (baseline.Primary.ProjectileAccuracyMin > 0f) Init(ProjectileAccuracyMin, baseline.Primary.ProjectileAccuracyMin);
            else ProjectileAccuracyMin.SetBrowsable(false);
            // Lightning Strike uses a fixed 3. Other staffs take the first positive m_radius from
            // an Aoe, then from an EffectArea, or hide the tuning.
            if (_displayName == "Lightning Strike") Init(ExplosionRadius, 3f);
            else
            {
                InitPositiveGraphAny(baseline.Primary.GraphFields, new[] { "Aoe", "EffectArea" }, new[] { "m_radius" }, ExplosionRadius);
            }
            if (StatusEffectDuration.Value.Value <= 0f) StatusEffectDuration.Uninitialized = true; // A config file written while no effect was reached holds 0 here.
            // Forcing Uninitialized above lets this search replace a stored 0 with the first
            // positive duration found: StatusEffect before SE_Shield, and m_duration before m_ttl
            // within each.
            InitPositiveGraphAny(baseline.Primary.GraphFields, new[] { "StatusEffect", "SE_Shield" }, new[] { "m_duration", "m_ttl" }, StatusEffectDuration);
            // Staff of Protection uses fixed absorption values. Other staffs take them from
            // captured SE_Shield fields or hide them.
            if (_displayName == "Staff of Protection")
            {
                Init(ShieldAbsorption, 200f);
                Init(ShieldAbsorptionPerBloodMagicLevel, 5f);
            }
            else
            {
                InitGraph(baseline.Primary.GraphFields, "SE_Shield", "m_absorbDamage", ShieldAbsorption);
                InitGraph(baseline.Primary.GraphFields, "SE_Shield", "m_absorbDamagePerSkillLevel", ShieldAbsorptionPerBloodMagicLevel);
            }
            // Northern Vengeance seeds its radius with 5. Other staffs look for a ShieldDome
            // m_wrapSphereRadius and hide the tuning without one.
            if (_displayName == "Northern Vengeance")
            {
                Init(VengeanceSphereRadius, 5f);
            }
            else { InitGraph(baseline.Primary.GraphFields, "ShieldDome", "m_wrapSphereRadius", VengeanceSphereRadius); }
            if (_displayName == "Northern Vengeance")
            {
                // Same reset-to-1 rule as Cast Time Multiplier; this tuning is shown only for
                // Northern Vengeance.
                if (VengeanceDurationMultiplier.Uninitialized || VengeanceDurationMultiplier.Value.Value <= 0.1f) VengeanceDurationMultiplier.Value.Value = 1f;
                VengeanceDurationMultiplier.Uninitialized = false;
                VengeanceDurationMultiplier.SetBrowsable(true, VengeanceDurationMultiplier.UiDescription + " Vanilla: 1.0x (60 seconds per staff quality level). ");
            }
            else VengeanceDurationMultiplier.SetBrowsable(false);
            // Lifetime prefers the first positive Projectile m_ttl, then m_ttlMax.
            InitPositiveGraph(baseline.Primary.GraphFields, "Projectile", new[] { "m_ttl", "m_ttlMax" }, ProjectileLifetime);
            InitPositiveGraphAny(baseline.Primary.GraphFields, new[] { "Projectile", "Aoe", "EffectArea" }, new[] { "m_force", "m_forceStagger" }, Knockback);
            InitGraph(baseline.Primary.GraphFields, "Projectile", "m_maxBounces", ProjectileMaxBounces);
            // DamageMultiplier is seeded with 1 because it is a multiplier, not a captured value.
            Init(DamageMultiplier, 1f);
            if (SummonHealth.Value.Value <= 0f) SummonHealth.Uninitialized = true; // A config file written while humanoid summons were missed holds 0 here.
            // Summon health comes from the first positive m_health on a Character, then on a
            // Humanoid.
            InitPositiveGraphAny(baseline.Primary.SummonGraphFields, new[] { "Character", "Humanoid" }, new[] { "m_health" }, SummonHealth);
            // Movement speed gets the reset-to-1 rule; its visibility depends only on
            // VisibleSettings, not on any captured field.
            if (SummonMovementSpeed.Uninitialized || SummonMovementSpeed.Value.Value <= 0.1f) SummonMovementSpeed.Value.Value = 1f;
            SummonMovementSpeed.Uninitialized = false;
            SummonMovementSpeed.SetBrowsable(SummonMovementSpeed.IntendedVisible, SummonMovementSpeed.UiDescription + " Vanilla: 1.0x.");
            SummonRunSpeed.SetBrowsable(false);
            if (SummonAttackSpeed.Uninitialized || SummonAttackSpeed.Value.Value <= 0.1f) SummonAttackSpeed.Value.Value = 1f;
            SummonAttackSpeed.Uninitialized = false;
            // Attack speed is shown only when a captured summon field it scales has a positive
            // vanilla value, since otherwise the setting would reach no field.
            bool hasSummonAttackCooldown = baseline.Primary.SummonGraphFields.Exists(field => ((field.ComponentTypeName == "Attack" && (field.FieldName == "m_attackCooldown" || field.FieldName == "m_attackDrawTime" || field.FieldName == "m_attackAnimationSpeedFactor")) || field.FieldName == "m_aiAttackInterval") && Convert.ToSingle(field.VanillaValue) > 0f);
            SummonAttackSpeed.SetBrowsable(SummonAttackSpeed.IntendedVisible && hasSummonAttackCooldown, SummonAttackSpeed.UiDescription + " Vanilla: 1.0x.");
            // Summon Max Spawns comes from the first captured SpawnAbility m_maxSpawns, and
            // Summons Per Cast from the primary attack's m_projectiles.
            InitGraph(baseline.Primary.SummonGraphFields, "SpawnAbility", "m_maxSpawns", SummonMaxSpawns);
            Init(SummonsPerCast, baseline.Primary.Projectiles);
            // Spread radius is seeded with 0 only for Staff of the Wild and hidden for all other
            // staffs, whatever VisibleSettings says.
            if (_displayName == "Staff of the Wild") Init(SummonSpawnRadius, 0f);
            else SummonSpawnRadius.SetBrowsable(false);
            Init(SummonMeleeDamageMultiplier, 1f);
            Init(SummonArcherDamageMultiplier, 1f);
            Init(SummonFinalDamageMultiplier, 1f);
            // Runs after the graph seeding. If that seeding already cleared Uninitialized, this
            // call only replaces the hint with "Vanilla: 2". If no SpawnAbility was captured, it
            // seeds 2 and shows the tuning again when it is intended visible.
            if (_displayName == "Trollstav") Init(SummonMaxSpawns, 2);
        }

        /// <summary>
        /// A negative vanilla value hides the tuning, while 0 counts as valid. The config value is
        /// replaced only while Uninitialized is set. The hint is rebuilt from UiDescription each
        /// time, so "Vanilla:" is never appended twice.
        /// </summary>
        private static void Init(ServerTuning<float> setting, float vanilla)
        {
            if (vanilla < 0f) { setting.SetBrowsable(false); return; }
            if (setting.Uninitialized) { setting.Value.Value = vanilla; setting.Uninitialized = false; }
            setting.SetBrowsable(setting.IntendedVisible, $"{setting.UiDescription} Vanilla: {FormatVanilla(vanilla)}.");
        }

        private static void Init(ServerTuning<int> setting, int vanilla)
        {
            if (vanilla < 0) { setting.SetBrowsable(false); return; }
            if (setting.Uninitialized) { setting.Value.Value = vanilla; setting.Uninitialized = false; }
            setting.SetBrowsable(setting.IntendedVisible, $"{setting.UiDescription} Vanilla: {vanilla}.");
        }

        /// <summary>
        /// Whole numbers print without decimals and others with up to two: 35 gives "35", 2.5 gives
        /// "2.5" and 0.333 gives "0.33".
        /// </summary>
        private static string FormatVanilla(float value)
        {
            return Math.Abs(value - MathF.Round(value)) < 0.0001f ? ((int)MathF.Round(value)).ToString() : value.ToString("0.##");
        }


        /// <summary>
        /// Seeds from the first positive snapshot, trying components in the given order and field
        /// names in order within each. Zero or negative matches are passed over. With no positive
        /// match the tuning is hidden and its value left as it is.
        /// </summary>
        private static void InitPositiveGraphAny(List<GraphFieldBaseline> fields, string[] components, string[] fieldNames, ServerTuning<float> setting)
        {
            foreach (string component in components)
                foreach (string field in fieldNames)
                    foreach (var candidate in fields)
                        if (candidate.ComponentTypeName == component && candidate.Field.Name == field)
                        {
                            float value = Convert.ToSingle(candidate.VanillaValue);
                            if (value > 0f) { Init(setting, value); return; }
                        }
            setting.SetBrowsable(false);
        }

        /// <summary>
        /// Like InitPositiveGraphAny for one component, but with field-name order as the outer
        /// loop.
        /// </summary>
        private static void InitPositiveGraph(List<GraphFieldBaseline> fields, string component, string[] fieldNames, ServerTuning<float> setting)
        {
            foreach (string fieldName in fieldNames)
            {
                foreach (var candidate in fields)
                {
                    if (candidate.ComponentTypeName != component || candidate.Field.Name != fieldName) continue;
                    float value = Convert.ToSingle(candidate.VanillaValue);
                    if (value > 0f) { Init(setting, value); return; }
                }
            }
            setting.SetBrowsable(false);
        }

        /// <summary>
        /// Seeds from the first match whatever its sign; Init then hides it if negative. No match
        /// hides the tuning.
        /// </summary>
        private static void InitGraph(List<GraphFieldBaseline> fields, string component, string field, ServerTuning<float> setting)
        {
            foreach (var candidate in fields)
                if (candidate.ComponentTypeName == component && candidate.Field.Name == field)
                { Init(setting, Convert.ToSingle(candidate.VanillaValue)); return; }
            setting.SetBrowsable(false);
        }

        private static void InitGraph(List<GraphFieldBaseline> fields, string component, string field, ServerTuning<int> setting)
        {
            foreach (var candidate in fields)
                if (candidate.ComponentTypeName == component && candidate.Field.Name == field)
                { Init(setting, Convert.ToInt32(candidate.VanillaValue)); return; }
            setting.SetBrowsable(false);
        }

        /// <summary>
        /// Yields the tunings whose change events feed Changed; the order has no effect on
        /// subscription.
        /// </summary>
        private IEnumerable<IServerSettingGroup> Tunings()
        {
            yield return Durability; yield return DurabilityPerLevel; yield return UseDurability; yield return MovementModifier;
            yield return BlockPower; yield return BlockPowerPerLevel; yield return DeflectionForce; yield return DeflectionForcePerLevel;
            yield return TimedBlockBonus; yield return BlockStaminaUseFlatValue; yield return BlockStaminaUseModifier;
            yield return EitrCost; yield return HealthCostPercent; yield return Cooldown; yield return AttackForce; yield return AttackForceForward;
            yield return ProjectileAccuracyMin; yield return ProjectileSpeed; yield return ProjectileLifetime; yield return ProjectileVelocity; yield return ProjectileVelocityMax; yield return ProjectileMaxBounces; yield return ProjectileCount; yield return CastTimeMultiplier;
            yield return ChainChance; yield return ChainChancePerTarget; yield return ChainMaxTargets; yield return ChainDelay; yield return ChainStartChance;
            yield return ChainStartChanceFalloff; yield return ChainStartDelay;
            yield return ExplosionRadius; yield return Knockback; yield return StatusEffectDuration; yield return ShieldAbsorption; yield return ShieldAbsorptionPerBloodMagicLevel;
            yield return VengeanceSphereRadius; yield return VengeanceDurationMultiplier; yield return SummonHealth;
            yield return SummonMovementSpeed; yield return SummonRunSpeed; yield return SummonMeleeDamageMultiplier; yield return SummonArcherDamageMultiplier; yield return SummonDamagePerLevelMultiplier; yield return SummonAttackDamageMultiplier; yield return SummonFinalDamageMultiplier; yield return SummonsPerCast; yield return SummonMaxSpawns; yield return IgnoreSummonLimit; yield return SummonSpawnRadius; yield return AllowStarredSummons; yield return OneStarChance; yield return TwoStarChance; yield return SummonAttackSpeed;
            yield return DamageMultiplier; yield return Damage; yield return DamagePerHit;
        }
        /// <summary>
        /// Yields each listed tuning's mode entry followed by its value entry.
        /// </summary>
        private IEnumerable<ConfigEntryBase> Entries()
        {
            yield return Durability.Mode; yield return Durability.Value; yield return DurabilityPerLevel.Mode; yield return DurabilityPerLevel.Value;
            yield return UseDurability.Mode; yield return UseDurability.Value; yield return MovementModifier.Mode; yield return MovementModifier.Value;
            yield return BlockPower.Mode; yield return BlockPower.Value; yield return BlockPowerPerLevel.Mode; yield return BlockPowerPerLevel.Value;
            yield return DeflectionForce.Mode; yield return DeflectionForce.Value; yield return DeflectionForcePerLevel.Mode; yield return DeflectionForcePerLevel.Value;
            yield return TimedBlockBonus.Mode; yield return TimedBlockBonus.Value; yield return BlockStaminaUseFlatValue.Mode; yield return BlockStaminaUseFlatValue.Value;
            yield return BlockStaminaUseModifier.Mode; yield return BlockStaminaUseModifier.Value;
            yield return EitrCost.Mode; yield return EitrCost.Value; yield return HealthCostPercent.Mode; yield return HealthCostPercent.Value; yield return Cooldown.Mode; yield return Cooldown.Value;
            yield return AttackForce.Mode; yield return AttackForce.Value; yield return AttackForceForward.Mode; yield return AttackForceForward.Value;
            yield return ProjectileAccuracyMin.Mode; yield return ProjectileAccuracyMin.Value; yield return ProjectileSpeed.Mode; yield return ProjectileSpeed.Value;
            yield return ProjectileLifetime.Mode; yield return ProjectileLifetime.Value; yield return ProjectileVelocity.Mode; yield return ProjectileVelocity.Value; yield return ProjectileVelocityMax.Mode; yield return ProjectileVelocityMax.Value; yield return ProjectileMaxBounces.Mode; yield return ProjectileMaxBounces.Value; yield return ProjectileCount.Mode; yield return ProjectileCount.Value; yield return CastTimeMultiplier.Mode; yield return CastTimeMultiplier.Value;
            yield return ChainChance.Mode; yield return ChainChance.Value; yield return ChainChancePerTarget.Mode; yield return ChainChancePerTarget.Value;
            yield return ChainMaxTargets.Mode; yield return ChainMaxTargets.Value; yield return ChainDelay.Mode; yield return ChainDelay.Value;
            yield return ChainStartChance.Mode; yield return ChainStartChance.Value; yield return ChainStartChanceFalloff.Mode; yield return ChainStartChanceFalloff.Value;
            yield return ChainStartDelay.Mode; yield return ChainStartDelay.Value;
            yield return ExplosionRadius.Mode; yield return ExplosionRadius.Value; yield return Knockback.Mode; yield return Knockback.Value;
            yield return StatusEffectDuration.Mode; yield return StatusEffectDuration.Value;
            yield return ShieldAbsorption.Mode; yield return ShieldAbsorption.Value; yield return ShieldAbsorptionPerBloodMagicLevel.Mode; yield return ShieldAbsorptionPerBloodMagicLevel.Value;
            yield return VengeanceSphereRadius.Mode; yield return VengeanceSphereRadius.Value; yield return VengeanceDurationMultiplier.Mode; yield return VengeanceDurationMultiplier.Value; yield return SummonHealth.Mode; yield return SummonHealth.Value;
            yield return SummonMovementSpeed.Mode; yield return SummonMovementSpeed.Value; yield return SummonRunSpeed.Mode; yield return SummonRunSpeed.Value; yield return SummonMeleeDamageMultiplier.Mode; yield return SummonMeleeDamageMultiplier.Value; yield return SummonArcherDamageMultiplier.Mode; yield return SummonArcherDamageMultiplier.Value; yield return SummonDamagePerLevelMultiplier.Mode; yield return SummonDamagePerLevelMultiplier.Value; yield return SummonAttackDamageMultiplier.Mode; yield return SummonAttackDamageMultiplier.Value; yield return SummonFinalDamageMultiplier.Mode; yield return SummonFinalDamageMultiplier.Value; yield return SummonsPerCast.Mode; yield return SummonsPerCast.Value; yield return SummonMaxSpawns.Mode; yield return SummonMaxSpawns.Value; yield return IgnoreSummonLimit.Mode; yield return IgnoreSummonLimit.Value; yield return AllowStarredSummons.Mode; yield return AllowStarredSummons.Value; yield return OneStarChance.Mode; yield return OneStarChance.Value; yield return TwoStarChance.Mode; yield return TwoStarChance.Value; yield return SummonSpawnRadius.Mode; yield return SummonSpawnRadius.Value; yield return SummonAttackSpeed.Mode; yield return SummonAttackSpeed.Value; yield return DamageMultiplier.Mode; yield return DamageMultiplier.Value; yield return Damage.Mode; yield return Damage.Value; yield return DamagePerHit.Mode; yield return DamagePerHit.Value;
        }
        /// <summary>
        /// Checks run in order and the first hit wins, so the exact keys must stay above the
        /// generic "Chance" and "Multiplier" rules. That gives "1-Star Summon Chance" 0–100 rather
        /// than 0–1, and "Cast Time Multiplier" 0.1–3 rather than 0–5. Keys matching nothing get no
        /// range.
        /// </summary>
        private static AcceptableValueBase RangeFor(string key)
        {
            if (key == "Health Cost Percent") return new AcceptableValueRange<float>(0f, 100f);
            if (key == "Ally Application Radius") return new AcceptableValueRange<float>(1f, 20f);
            if (key == "Summon Spread Radius") return new AcceptableValueRange<float>(0f, 10f);
            if (key == "1-Star Summon Chance" || key == "2-Star Summon Chance") return new AcceptableValueRange<float>(0f, 100f);
            if (key == "Explosion / AOE Radius") return new AcceptableValueRange<float>(0.5f, 20f);
            if (key == "Summon Movement Speed") return new AcceptableValueRange<float>(0.1f, 3f);
            if (key == "Summon Attack Speed") return new AcceptableValueRange<float>(0.1f, 3f);
            if (key == "Cast Time Multiplier" || key == "Sphere Duration Multiplier") return new AcceptableValueRange<float>(0.1f, 3f);
            if (key.Contains("Chance", StringComparison.Ordinal)) return new AcceptableValueRange<float>(0f, 1f);
            if (key.Contains("Multiplier", StringComparison.Ordinal)) return new AcceptableValueRange<float>(0f, 5f);
            return null;
        }
        /// <summary>
        /// Binds a hidden mode entry under "Internal / " plus the section, and the value entry in
        /// the section with its range and UI attributes. Keys containing "Multiplier", and the
        /// listed speed and duration keys, get Multiplier mode; others get Override. The mode is
        /// reassigned at every bind, so a mode stored in the file does not persist.
        /// </summary>
        private static ServerTuning<float> TuneFloat(ConfigFile config, string section, string key, float value, string description)
        {
            bool visible = IsVisible(section, key);
            var modeUi = new ConfigurationManagerAttributes { Browsable = false };
            var mode = key.Contains("Multiplier", StringComparison.Ordinal) || key == "Summon Movement Speed" || key == "Summon Attack Speed" || key == "Cast Time Multiplier" || key == "Sphere Duration Multiplier"
                ? ModifierMode.Multiplier : ModifierMode.Override;
            // The mode entry's existence is checked before binding it, so created means the file
            // already had this tuning; only a new tuning is marked Uninitialized.
            bool created = config.ContainsKey(new ConfigDefinition("Internal / " + section, key + " Mode"));
            var modeEntry = config.BindConfigInOrder("Internal / " + section, key + " Mode", mode, "Internal modifier mode.", true, true, true, null, null, modeUi);
            modeEntry.Value = mode;
            // The same attributes object is kept in ServerTuning, so later SetBrowsable calls
            // change what the configuration manager shows for this entry.
            var valueUi = new ConfigurationManagerAttributes { Browsable = visible, Description = description };
            var valueEntry = config.BindConfigInOrder(section, key, value, description, true, false, true, RangeFor(key), null, valueUi);
            return new ServerTuning<float>(modeEntry, valueEntry, !created, valueUi, description, visible);
        }
        /// <summary>
        /// Int tunings always use Override mode. Ranges are set only for the listed keys, for
        /// example 1–50 for Projectile Count and 0–200 for Projectile Max Bounces.
        /// </summary>
        private static ServerTuning<int> TuneInt(ConfigFile config, string section, string key, int value, string description)
        {
            bool visible = IsVisible(section, key);
            var modeUi = new ConfigurationManagerAttributes { Browsable = false };
            bool created = config.ContainsKey(new ConfigDefinition("Internal / " + section, key + " Mode"));
            var modeEntry = config.BindConfigInOrder("Internal / " + section, key + " Mode", ModifierMode.Override, "Internal modifier mode.", true, true, true, null, null, modeUi);
            modeEntry.Value = ModifierMode.Override;
            AcceptableValueBase range = key == "Projectile Count" ? new AcceptableValueRange<int>(1, 50) : key == "Strikes Per Cast" ? new AcceptableValueRange<int>(1, 20) : key == "Summons Per Cast" ? new AcceptableValueRange<int>(1, 20) : key == "Summon Max Spawns" ? new AcceptableValueRange<int>(1, 100) : key == "Projectile Max Bounces" ? new AcceptableValueRange<int>(0, 200) : null;
            var valueUi = new ConfigurationManagerAttributes { Browsable = visible, Description = description };
            var valueEntry = config.BindConfigInOrder(section, key, value, description, true, false, true, range, null, valueUi);
            return new ServerTuning<int>(modeEntry, valueEntry, !created, valueUi, description, visible);
        }
        /// <summary>
        /// Bool tunings are never marked Uninitialized, so seeding never replaces their bound
        /// value.
        /// </summary>
        private static ServerTuning<bool> TuneBool(ConfigFile config, string section, string key, bool value, string description)
        {
            bool visible = IsVisible(section, key);
            var modeUi = new ConfigurationManagerAttributes { Browsable = false };
            var modeEntry = config.BindConfigInOrder("Internal / " + section, key + " Mode", ModifierMode.Override, "Internal modifier mode.", true, true, true, null, null, modeUi);
            modeEntry.Value = ModifierMode.Override;
            var valueUi = new ConfigurationManagerAttributes { Browsable = visible, Description = description };
            var valueEntry = config.BindConfigInOrder(section, key, value, description, true, false, true, null, null, valueUi);
            return new ServerTuning<bool>(modeEntry, valueEntry, false, valueUi, description, visible);
        }
    }

    /// <summary>
    /// Holds one tuning's mode and value entries with the UI state used for seeding and visibility.
    /// IntendedVisible is fixed at construction from VisibleSettings. SetBrowsable can still hide
    /// an intended-visible tuning when the staff lacks the field.
    /// </summary>
    private sealed class ServerTuning<T> : IServerSettingGroup
    {
        public ConfigEntry<ModifierMode> Mode { get; }
        public ConfigEntry<T> Value { get; }
        /// <summary>
        /// True only for a tuning whose entries were just created, or one forced back by a seeding
        /// rule; seeding clears it.
        /// </summary>
        public bool Uninitialized { get; set; }
        public ConfigurationManagerAttributes Ui { get; }
        public string UiDescription { get; }
        public bool IntendedVisible { get; }

        public ServerTuning(ConfigEntry<ModifierMode> mode, ConfigEntry<T> value, bool uninitialized, ConfigurationManagerAttributes ui, string description, bool intendedVisible)
        {
            Mode = mode;
            Value = value;
            Uninitialized = uninitialized;
            Ui = ui;
            UiDescription = description;
            IntendedVisible = intendedVisible;
        }

        /// <summary>
        /// Both the mode and the value entry raise the handler, so it runs once per changed entry.
        /// </summary>
        public void SubscribeChanged(Action handler)
        {
            Mode.SettingChanged += (_, _) => handler();
            Value.SettingChanged += (_, _) => handler();
        }

        /// <summary>
        /// A null description keeps the current one.
        /// </summary>
        public void SetBrowsable(bool visible, string description = null)
        {
            Ui.Browsable = visible;
            if (description != null) Ui.Description = description;
        }
    }

    /// <summary>
    /// Lets Tunings yield int, float and bool tunings in one sequence for subscription.
    /// </summary>
    private interface IServerSettingGroup
    {
        void SubscribeChanged(Action handler);
    }
    
    /// <summary>
    /// Dead Raiser level-up entries saved by the first ApplyDeadRaiserSpawnLimit call; empty until
    /// then.
    /// </summary>
    private static object[] _deadRaiserLevelUpSettings = Array.Empty<object>();
    /// <summary>
    /// Per SpawnAbility object: the first-seen weapon-level flag and level-up list, which
    /// ApplyExtendedSummonControls restores from.
    /// </summary>
    private static readonly Dictionary<object, bool> _summonSetMaxFromWeaponBaseline = new Dictionary<object, bool>();
    private static readonly Dictionary<object, object[]> _summonLevelSettingsBaseline = new Dictionary<object, object[]>();
    private static readonly Dictionary<object, float> _vengeanceDurationBaseline = new Dictionary<object, float>();
    /// <summary>
    /// First-seen Vengeance radius per status effect object, recorded by
    /// ApplyNorthernVengeanceEffect.
    /// </summary>
    private static readonly Dictionary<object, float> _vengeanceRadiusBaseline = new Dictionary<object, float>();
    /// <summary>
    /// Instance IDs of Spirit Caller animals already rolled; entries are added and never removed.
    /// </summary>
    private static readonly HashSet<int> _spiritStarProcessed = new HashSet<int>();
    /// <summary>
    /// Copy of an item's damage sets, taken the first time a Dead Raiser skeleton equips it.
    /// </summary>
    private sealed class SummonWeaponDamageBaseline
    {
        public readonly HitData.DamageTypes Damages;
        public readonly HitData.DamageTypes DamagesPerLevel;

        public SummonWeaponDamageBaseline(ItemDrop.ItemData item)
        {
            Damages = item.m_shared.m_damages;
            DamagesPerLevel = item.m_shared.m_damagesPerLevel;
        }
    }

    /// <summary>
    /// Holds one snapshot per item object without keeping items alive; GetValue creates the entry
    /// only on the first lookup.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, SummonWeaponDamageBaseline> SummonWeaponBaselines = new ConditionalWeakTable<ItemDrop.ItemData, SummonWeaponDamageBaseline>();

    /// <summary>
    /// Harmony postfix on Humanoid.StartAttack(Character, bool).
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) })]
    private static class StaffCastStartPatch
    {
        // Runs only when the attack started. The speed from TryGetCastSpeed is passed to a
        // reflected SetSpeed(float) on the character's m_zanim, so a 0.5 multiplier passes 2.
        private static void Postfix(Humanoid __instance, ref bool __result)
        {
            if (!__result) return;
            if (!TryGetCastSpeed(__instance.GetCurrentWeapon(), out float speed)) return;
            object anim = AccessTools.Field(typeof(Character), "m_zanim")?.GetValue(__instance);
            if (anim != null) AccessTools.Method(anim.GetType(), "SetSpeed", new[] { typeof(float) })?.Invoke(anim, new object[] { speed });
        }
    }

    /// <summary>
    /// Prefix on Tameable.UnsummonMaxInstances. Returning false makes Harmony skip the original,
    /// which happens when Ignore Summon Limit is on and visible for the staff that summoned this
    /// creature. Unmapped creatures, unknown staffs and a missing plugin return true and keep the
    /// original.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "UnsummonMaxInstances")]
    private static class TameableSummonLimitPatch
    {
        private static bool Prefix(Tameable __instance)
        {
            Plugin plugin = _instance;
            Character character = __instance?.gameObject?.GetComponent<Character>();
            string summoningStaff = character != null ? GetSummonStaffPrefab(character) : null;
            if (plugin == null || summoningStaff == null || !plugin._configs.TryGetValue(summoningStaff, out ServerStaffConfig cfg)) return true;
            return !cfg.IgnoreSummonLimit.IntendedVisible || !cfg.IgnoreSummonLimit.Value.Value;
        }
    }
    
    
    /// <summary>
    /// Prefix on Character.Damage, so the hit is scaled before the original runs. Attackers are
    /// mapped to a staff by name; hits from anything else pass through unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    private static class SummonFinalDamagePatch
    {
        private static void Prefix(HitData hit)
        {
            Plugin plugin = _instance;
            if (plugin == null || hit == null) return;
            Character attacker = hit.GetAttacker();
            if (attacker == null) return; // Environmental damage must remain untouched.
            string summoningStaff = GetSummonStaffPrefab(attacker);
            if (summoningStaff == null || !plugin._configs.TryGetValue(summoningStaff, out ServerStaffConfig cfg)) return;
            // An exception is logged and the hit goes on with whatever values it holds at that
            // point.
            try { ApplyFinalSummonDamage(hit, cfg); }
            catch (Exception e) { UnityEngine.Debug.LogError($"[MagicStaffTweaker] Final summon damage patch failed: {e}"); }
        }
    }

    /// <summary>
    /// Postfix on Humanoid.EquipItem. Only successful equips by Dead Raiser skeletons are changed,
    /// using the "StaffSkeleton" config.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static class SummonWeaponDamagePatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || item == null || __instance == null || !IsDeadRaiserCreature(__instance)) return;
            Plugin plugin = _instance;
            if (plugin == null || !plugin._configs.TryGetValue("StaffSkeleton", out ServerStaffConfig cfg)) return;
            try { ApplySummonWeaponDamage(item, cfg); }
            catch (Exception exception) { UnityEngine.Debug.LogError($"[MagicStaffTweakerServer] Summon weapon damage patch failed: {exception}"); }
        }

        /// <summary>
        /// Same name test as the StaffSkeleton branch of GetSummonStaffPrefab.
        /// </summary>
        private static bool IsDeadRaiserCreature(Humanoid humanoid)
        {
            string name = humanoid.gameObject.name;
            return name.Contains("Skeleton_Friendly", StringComparison.Ordinal) || name.Contains("SkeletonArcher_Friendly", StringComparison.Ordinal);
        }
    }
    /// <summary>
    /// Postfix on StatusEffect.SetLevel. For the Vengeance sphere it replaces m_ttl with 60 s per
    /// item level times the clamped multiplier. Level 3 at 1.5 gives 270 s, and level 0 counts as
    /// 1, giving 60 s at 1.0.
    /// </summary>
    [HarmonyPatch(typeof(StatusEffect), "SetLevel")]
    private static class NorthernVengeanceDurationPatch
    {
        private static void Postfix(StatusEffect __instance, int itemLevel)
        {
            Plugin plugin = _instance;
            if (plugin == null || __instance == null || !IsVengeanceSphere(__instance)) return;
            if (!plugin._configs.TryGetValue("StaffFrostOrbs", out ServerStaffConfig cfg) || !cfg.VengeanceDurationMultiplier.IntendedVisible) return;

            float multiplier = Mathf.Clamp(cfg.VengeanceDurationMultiplier.Value.Value, 0.1f, 3f);
            __instance.m_ttl = 60f * Mathf.Max(1, itemLevel) * multiplier;
        }
    }

    /// <summary>
    /// Postfix on Character.Start for Spirit Caller animals. The star roll runs as a coroutine on
    /// the plugin, so it stops if the plugin's object is destroyed.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Start")]
    private static class SpiritCallerStarPatch
    {
        private static void Postfix(Character __instance)
        {
            Plugin plugin = _instance;
            if (plugin == null || !IsSpiritCallerAnimal(__instance)) return;
            plugin.StartCoroutine(ApplySpiritCallerStarAfterSpawn(__instance));
        }
    }

    /// <summary>
    /// Snapshot of one staff's item data and both attacks. Fields the game lacks read as 0 or
    /// false. A prefab without ItemDrop data yields zeroed values with empty graph lists.
    /// </summary>
    private sealed class ServerBaseline
    {
        public float MaxDurability, DurabilityPerLevel, MovementModifier;
        public float BlockPower, BlockPowerPerLevel, DeflectionForce, DeflectionForcePerLevel, TimedBlockBonus;
        public float BlockStaminaUseFlatValue, BlockStaminaUseModifier;
        public bool UseDurability;
        public ServerAttackBaseline Primary = new ServerAttackBaseline();
        public ServerAttackBaseline Secondary = new ServerAttackBaseline();

        public static ServerBaseline Capture(GameObject prefab)
        {
            var data = new ServerBaseline();
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null) return data;
            data.MaxDurability = GetFloat(shared, "m_maxDurability"); data.DurabilityPerLevel = GetFloat(shared, "m_durabilityPerLevel"); data.UseDurability = GetBool(shared, "m_useDurability");
            data.MovementModifier = GetFloat(shared, "m_movementModifier");
            data.BlockPower = GetFloat(shared, "m_blockPower"); data.BlockPowerPerLevel = GetFloat(shared, "m_blockPowerPerLevel"); data.DeflectionForce = GetFloat(shared, "m_deflectionForce"); data.DeflectionForcePerLevel = GetFloat(shared, "m_deflectionForcePerLevel"); data.TimedBlockBonus = GetFloat(shared, "m_timedBlockBonus"); data.BlockStaminaUseFlatValue = GetFloat(shared, "m_blockStaminaUseFlatValue"); data.BlockStaminaUseModifier = GetFloat(shared, "m_blockStaminaUseModifier");
            // Both attacks are given the staff prefab, so components on the staff itself appear in
            // both GraphFields lists.
            data.Primary = ServerAttackBaseline.Capture(shared.m_attack, prefab);
            data.Secondary = ServerAttackBaseline.Capture(shared.m_secondaryAttack, prefab);
            return data;
        }
    }

    /// <summary>
    /// Snapshot of one Attack's fields plus the reflected fields reachable from it. The lists keep
    /// the live target objects so the apply code can write back to them.
    /// </summary>
    private sealed class ServerAttackBaseline
    {
        public float AttackEitr, HealthPercent, Cooldown, AttackForce, AttackForceForward, ProjectileAccuracyMin, ProjectileVelocity;
        public int Projectiles;
        public float DrawTime, AttackWarmup, AttackAnimationSpeedFactor;
        public float ChainChance, ChainChancePerTarget, ChainDelay, ChainStartChance, ChainStartChanceFalloff, ChainStartDelay;
        public int ChainMaxTargets, ChainMinTargets, AttackChainLevels;
        public float ChainAttackMaxTime;
        public readonly List<GraphFieldBaseline> GraphFields = new List<GraphFieldBaseline>();
        public readonly List<GraphFieldBaseline> SummonGraphFields = new List<GraphFieldBaseline>();

        /// <summary>
        /// A null attack gives a zeroed snapshot with empty lists.
        /// </summary>
        public static ServerAttackBaseline Capture(Attack attack, GameObject staffPrefab = null)
        {
            var data = new ServerAttackBaseline();
            if (attack == null) return data;
            data.AttackEitr = GetFloat(attack, "m_attackEitr"); data.HealthPercent = GetFloat(attack, "m_attackHealthPercentage");
            data.Cooldown = GetFloat(attack, "m_attackCooldown"); data.AttackForce = GetFloat(attack, "m_attackForce");
            data.AttackForceForward = GetFloat(attack, "m_attackForceForward"); data.ProjectileAccuracyMin = GetFloat(attack, "m_projectileAccuracyMin");
            data.ProjectileVelocity = GetFloat(attack, "m_projectileVel"); data.Projectiles = GetInt(attack, "m_projectiles");
            data.DrawTime = GetFloat(attack, "m_attackDrawTime"); data.AttackWarmup = GetFloat(attack, "m_attackWarmup"); data.AttackAnimationSpeedFactor = GetFloat(attack, "m_attackAnimationSpeedFactor");
            data.ChainChance = GetFloat(attack, "m_chainChance"); data.ChainChancePerTarget = GetFloat(attack, "m_chainChancePerTarget");
            data.ChainMaxTargets = GetInt(attack, "m_chainMaxTargets"); data.ChainDelay = GetFloat(attack, "m_chainDelay");
            data.ChainStartChance = GetFloat(attack, "m_chainStartChance"); data.ChainStartChanceFalloff = GetFloat(attack, "m_chainStartChanceFalloff");
            data.ChainStartDelay = GetFloat(attack, "m_chainStartDelay"); data.ChainMinTargets = GetInt(attack, "m_chainMinTargets");
            data.ChainAttackMaxTime = GetFloat(attack, "m_chainAttackMaxTime"); data.AttackChainLevels = GetInt(attack, "m_attackChainLevels");
            data.GraphFields.AddRange(CaptureGraphFields(attack, staffPrefab));
            data.SummonGraphFields.AddRange(CaptureSummonGraphFields(attack));
            return data;
        }

        /// <summary>
        /// Breadth-first walk from each GameObject field of the attack, following GameObject and
        /// GameObject-array fields of every component, children included. It collects whitelisted
        /// numeric fields from components named Character, Humanoid, Attack or SpawnAbility, plus
        /// m_aiAttackInterval from each ItemDrop's shared data.
        /// </summary>
        private static List<GraphFieldBaseline> CaptureSummonGraphFields(Attack attack)
        {
            var result = new List<GraphFieldBaseline>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<(GameObject Object, int Depth)>();
            var visitedRoots = new HashSet<int>();
            foreach (var field in attack.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                if (!typeof(GameObject).IsAssignableFrom(field.FieldType)) continue;
                if (field.GetValue(attack) is GameObject prefab && prefab != null) queue.Enqueue((prefab, 0));
            }
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                GameObject gameObject = item.Object;
                int depth = item.Depth;
                // Objects are visited once by instance ID, so reference cycles between prefabs end
                // the walk.
                if (gameObject == null || !visitedRoots.Add(gameObject.GetInstanceID())) continue;
                foreach (var component in gameObject.GetComponentsInChildren<Component>(true))
                {
                    if (component == null) continue;
                    // Type names are compared exactly, so subclasses with other names are not
                    // collected.
                    string typeName = component.GetType().Name;
                    if (typeName != "Character" && typeName != "Humanoid" && typeName != "Attack" && typeName != "SpawnAbility" && typeName != "ItemDrop") continue;
                    if (typeName == "ItemDrop" && component is ItemDrop drop && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        var shared = drop.m_itemData.m_shared;
                        var aiInterval = shared.GetType().GetField("m_aiAttackInterval", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (aiInterval != null && IsNumeric(aiInterval.FieldType))
                        {
                            // The target is the shared data object. The key carries the ItemDrop's
                            // instance ID, so each item is stored once.
                            object value = aiInterval.GetValue(shared); string key = component.GetInstanceID() + ":SharedData:m_aiAttackInterval";
                            if (value != null && seen.Add(key)) result.Add(new GraphFieldBaseline(shared, aiInterval, value));
                        }
                        continue;
                    }
                    foreach (var field in component.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                    {
                        if (!IsSummonField(typeName, field.Name) || !IsNumeric(field.FieldType)) continue;
                        object value = field.GetValue(component); if (value == null) continue;
                        // Keys combine the component's instance ID and the field name, so a field
                        // reached by two paths is stored once.
                        string key = component.GetInstanceID().ToString() + ":" + field.Name;
                        if (seen.Add(key)) result.Add(new GraphFieldBaseline(component, field, value));
                    }
                }
                // Roots are depth 0; objects at depth 3 are read but not expanded.
                if (depth >= 3) continue;
                foreach (var component in gameObject.GetComponentsInChildren<Component>(true))
                {
                    if (component == null) continue;
                    foreach (var field in component.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                    {
                        if (typeof(GameObject).IsAssignableFrom(field.FieldType))
                        {
                            if (field.GetValue(component) is GameObject child && child != null) queue.Enqueue((child, depth + 1));
                        }
                        else if (field.FieldType.IsArray && typeof(GameObject).IsAssignableFrom(field.FieldType.GetElementType()))
                        {
                            if (field.GetValue(component) is Array values)
                                foreach (object raw in values)
                                    if (raw is GameObject child && child != null) queue.Enqueue((child, depth + 1));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Whitelist of summon fields per exact type name.
        /// </summary>
        private static bool IsSummonField(string typeName, string fieldName)
        {
            if (typeName == "Character") return fieldName == "m_health";
            if (typeName == "Humanoid") return fieldName == "m_walkSpeed" || fieldName == "m_runSpeed" || fieldName == "m_health";
            if (typeName == "Attack") return fieldName == "m_damageMultiplier" || fieldName == "m_attackCooldown" || fieldName == "m_attackDrawTime" || fieldName == "m_attackAnimationSpeedFactor";
            if (typeName == "SpawnAbility") return fieldName == "m_maxSpawns" || fieldName == "m_spawnRadius";
            return typeName == "ItemDrop" && fieldName == "m_aiAttackInterval";
        }

        /// <summary>
        /// Same walk as CaptureSummonGraphFields, but also seeded with the staff prefab and
        /// expanded only to depth 2. It collects from Projectile, Aoe, EffectArea, StatusEffect,
        /// SE_Shield and ShieldDome. StatusEffect references found along the way are gathered and
        /// read after the walk.
        /// </summary>
        private static List<GraphFieldBaseline> CaptureGraphFields(Attack attack, GameObject staffPrefab)
        {
            var result = new List<GraphFieldBaseline>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<(GameObject Object, int Depth)>();
            var visitedRoots = new HashSet<int>();
            var effects = new List<StatusEffect>(); // Status effects are assets: only the fields that use them reach them.
            if (staffPrefab != null) queue.Enqueue((staffPrefab, 0));
            foreach (var field in attack.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                // Any attack field holding a StatusEffect, subclasses included, is added whatever
                // its declared type.
                if (field.GetValue(attack) is StatusEffect attackEffect) effects.Add(attackEffect);
                if (!typeof(GameObject).IsAssignableFrom(field.FieldType)) continue;
                if (field.GetValue(attack) is GameObject prefab && prefab != null) queue.Enqueue((prefab, 0));
            }
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                GameObject gameObject = item.Object;
                int depth = item.Depth;
                if (gameObject == null || !visitedRoots.Add(gameObject.GetInstanceID())) continue;
                foreach (var component in gameObject.GetComponentsInChildren<Component>(true))
                {
                    if (component == null) continue;
                    string typeName = component.GetType().Name;
                    if (typeName != "Projectile" && typeName != "Aoe" && typeName != "EffectArea" && typeName != "StatusEffect" && typeName != "SE_Shield" && typeName != "ShieldDome") continue;
                    if (typeName == "Attack" && (object)component == attack) continue;
                    foreach (var field in component.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                    {
                        if (!IsGraphField(typeName, field.Name) || !IsNumeric(field.FieldType)) continue;
                        object value = field.GetValue(component);
                        if (value == null) continue;
                        string key = component.GetInstanceID().ToString() + ":" + field.Name;
                        if (seen.Add(key)) result.Add(new GraphFieldBaseline(component, field, value));
                    }
                }
                // Depth-2 objects are read but not expanded.
                if (depth >= 2) continue;
                foreach (var component in gameObject.GetComponentsInChildren<Component>(true))
                {
                    if (component == null) continue;
                    // Status effects are picked up only from fields that are neither GameObjects
                    // nor GameObject arrays, and only on objects that get expanded.
                    foreach (var field in component.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                    {
                        if (typeof(GameObject).IsAssignableFrom(field.FieldType))
                        {
                            if (field.GetValue(component) is GameObject child && child != null) queue.Enqueue((child, depth + 1));
                        }
                        else if (field.FieldType.IsArray && typeof(GameObject).IsAssignableFrom(field.FieldType.GetElementType()))
                        {
                            if (field.GetValue(component) is Array values)
                                foreach (object raw in values)
                                    if (raw is GameObject child && child != null) queue.Enqueue((child, depth + 1));
                        }
                        else if (field.GetValue(component) is StatusEffect effect) effects.Add(effect);
                    }
                }
            }
            // Effects may repeat in the list; the shared seen set keeps each field of each effect
            // to one entry.
            foreach (StatusEffect effect in effects)
                foreach (var field in effect.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                    if (IsGraphField(effect.GetType().Name, field.Name) && IsNumeric(field.FieldType) && seen.Add(effect.GetInstanceID() + ":" + field.Name)) result.Add(new GraphFieldBaseline(effect, field, field.GetValue(effect)));
            return result;
        }

        
        /// <summary>
        /// Whitelist of tuned fields per exact type name.
        /// </summary>
        private static bool IsGraphField(string typeName, string fieldName)
        {
            if (typeName == "Projectile") return fieldName == "m_ttl" || fieldName == "m_ttlMax" || fieldName == "m_projectileVelocity" || fieldName == "m_projectileVelocityMax" || fieldName == "m_maxBounces" || fieldName == "m_damageMultiplier" || fieldName == "m_damage" || fieldName == "m_damagePerHit" || fieldName == "m_force" || fieldName == "m_forceStagger";
            if (typeName == "Aoe" || typeName == "EffectArea") return fieldName == "m_radius" || fieldName == "m_force" || fieldName == "m_forceStagger" || fieldName == "m_damage" || fieldName == "m_damagePerHit";
            if (typeName == "StatusEffect") return fieldName == "m_duration" || fieldName == "m_ttl";
            if (typeName == "SE_Shield") return fieldName == "m_ttl" || fieldName == "m_absorbDamage" || fieldName == "m_absorbDamagePerSkillLevel";
            return typeName == "ShieldDome" && (fieldName == "m_wrapSphereRadius" || fieldName == "m_reflectionHeight");
        }
        /// <summary>
        /// Only these four types are captured, matching the conversions in ApplyGraphField.
        /// </summary>
        private static bool IsNumeric(Type type) => type == typeof(float) || type == typeof(double) || type == typeof(int) || type == typeof(long);
    }

    /// <summary>
    /// One reflected field on a live object, with its value at capture time. The scaling code reads
    /// VanillaValue rather than the field, so writes to Target never feed back into later applies.
    /// </summary>
    private sealed class GraphFieldBaseline
    {
        public readonly object Target;
        public readonly System.Reflection.FieldInfo Field;
        public readonly object VanillaValue;
        /// <summary>
        /// Runtime type name of the target; for shared-data fields this is the shared data's type,
        /// not ItemDrop.
        /// </summary>
        public string ComponentTypeName => Target.GetType().Name;
        public string FieldName => Field.Name;
        public GraphFieldBaseline(object target, System.Reflection.FieldInfo field, object vanillaValue) { Target = target; Field = field; VanillaValue = vanillaValue; }
    }
}
