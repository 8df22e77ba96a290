/*
 * Two Harmony patches let the master client put launcher variants into loot. Before GetRandomItems
 * runs, the pool patch's Prefix swaps a widened copy of the rolled pool's weight table into
 * LootData.AllSpawnWeightData, and its Finalizer puts the saved table back. The spawn patch
 * redirects a variant prefab name to the base prefab, then initializes the spawned item as that
 * variant. Calls made outside a room or by a non-master client pass through unchanged.
 */
namespace DynamiteLauncher;

using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using Zorro.Settings;

/// <summary>
/// Adds the enabled launcher variants to the spawn weights of the rolled pool for the duration of one roll,
/// then restores the original weights.
/// </summary>
[HarmonyPatch(typeof(LootData), nameof(LootData.GetRandomItems))]
internal static class LauncherLootPoolPatch
{
    private static void Prefix(SpawnPool __0, out (SpawnPool Pool, Dictionary<ushort, int> Weights) __state)
    {
        // A default state leaves Weights null, which tells Finalizer there is nothing to restore.
        __state = default;
        if (!Plugin.SpawnInLoot.Value || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
            Plugin.SilverPrefab == null || Plugin.GoldPrefab == null || Plugin.JumpSilverPrefab == null || Plugin.JumpGoldPrefab == null ||
            Plugin.GuidedSilverPrefab == null || Plugin.GuidedGoldPrefab == null)
            return;

        // Maps item ID to Rarity. Families add to one map, so if two prefabs share
        // an ID, the later family's rarity wins.
        var additions = new Dictionary<ushort, Rarity>();
        AddFamily(__0, Plugin.EnableMagicalLoot.Value, Plugin.EnableRareChestLoot.Value, Plugin.ChestLootRarity.Value,
            Plugin.SilverPrefab, Plugin.GoldPrefab, additions);
        AddFamily(__0, Plugin.JumperEnableMagicalLoot.Value, Plugin.JumperEnableRareChestLoot.Value,
            Plugin.JumperChestLootRarity.Value, Plugin.JumpSilverPrefab, Plugin.JumpGoldPrefab, additions);
        AddFamily(__0, Plugin.GuidedEnableMagicalLoot.Value, Plugin.GuidedEnableRareChestLoot.Value,
            Plugin.GuidedChestLootRarity.Value, Plugin.GuidedSilverPrefab, Plugin.GuidedGoldPrefab, additions);
        // No family applies to this pool, so the weight table is left untouched.
        if (additions.Count == 0) return;

        // Fills the weight tables lazily so the lookup below has data.
        if (LootData.AllSpawnWeightData == null) LootData.PopulateLootData();
        // When the dynamite weapon run setting equals 1, weights are read from and written to
        // WeaponsCache instead of the passed pool.
        var pool = EffectivePool(__0);
        if (!LootData.AllSpawnWeightData.TryGetValue(pool, out var original)) return;

        // Works on a copy so the original can be restored as it was.
        var next = new Dictionary<ushort, int>(original);
        // Each added ID gets the weight of its rarity, for example RarityWeights[Mythic], or falls
        // back to Rare's weight if that rarity has no entry.
        foreach (var addition in additions)
            next[addition.Key] = LootData.RarityWeights.TryGetValue(addition.Value, out var weight) ? weight : LootData.RarityWeights[Rarity.Rare];
        __state = (pool, original);
        LootData.AllSpawnWeightData[pool] = next;
    }

    private static void AddFamily(SpawnPool pool, bool magicalEnabled, bool chestEnabled, Rarity chestRarity,
        UnityEngine.GameObject silver, UnityEngine.GameObject gold, Dictionary<ushort, Rarity> additions)
    {
        Rarity rarity;
        // Chest and SpiritVessel use Mythic, the container pools use the configured rarity, and
        // any other pool adds nothing.
        switch (pool)
        {
            case SpawnPool.Chest:
            case SpawnPool.SpiritVessel:
                if (!magicalEnabled) return;
                rarity = Rarity.Mythic;
                break;
            case SpawnPool.CommonCabinet:
            case SpawnPool.Crate:
            case SpawnPool.Gift:
            case SpawnPool.Luggage:
            case SpawnPool.Box:
            case SpawnPool.CoffinIsland_Backpack:
            case SpawnPool.Tent:
            case SpawnPool.Preset_Gear:
            case SpawnPool.Preset_Luggage:
                if (!chestEnabled) return;
                rarity = chestRarity;
                break;
            default:
                return;
        }
        // Silver and gold share one rarity, and a repeated ID overwrites the earlier entry.
        additions[silver.GetComponent<Item>().itemID] = rarity;
        additions[gold.GetComponent<Item>().itemID] = rarity;
    }

    private static void Finalizer((SpawnPool Pool, Dictionary<ushort, int> Weights) __state)
    {
        // Finalizer runs even if GetRandomItems throws, so the swapped table never outlives the
        // roll.
        if (__state.Weights != null) LootData.AllSpawnWeightData[__state.Pool] = __state.Weights;
    }

    private static SpawnPool EffectivePool(SpawnPool pool)
    {
        if (RunSettings.GetValue(RunSettings.SETTINGTYPE.WeaponDynamite, false) != 1)
            return pool;
        return SpawnPool.WeaponsCache;
    }
}

/// <summary>
/// On the master client, spawns launcher variants through the base rocket launcher prefab and then
/// initializes the spawned item as the requested variant.
/// </summary>
[HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.InstantiateItemRoom))]
internal static class LauncherLootSpawnPatch
{
    private static void Prefix(ref string __0, out int __state)
    {
        __state = 0;
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        // Zero means the name is not a variant, and a nonzero code is carried to Postfix through
        // __state.
        __state = Variants.FromPrefabName(__0);
        if (__state == 0) return;
        // The spawn goes through the base rocket launcher prefab name.
        __0 = Plugin.SourcePrefabName;
    }

    private static void Postfix(UnityEngine.GameObject __result, int __state)
    {
        // Skipped when no variant was redirected or the spawn returned null.
        if (__state != 0 && __result != null) Plugin.InitializeLauncher(__result.GetComponent<Item>(), __state);
    }
}
