using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace DynamiteLauncher;

/// <summary>
/// Scales how long the primary use must be held to fire the flare. Temporarily divides usingTimePrimary across
/// StartUsePrimary and ContinueUsePrimary: StartUsePrimary snapshots the value the fixed update counts up against, and
/// ContinueUsePrimary is where that count is actually tested.
/// </summary>
[HarmonyPatch]
internal static class ChargeSpeedPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Item), nameof(Item.StartUsePrimary));
        yield return AccessTools.Method(typeof(Item), nameof(Item.ContinueUsePrimary));
    }

    /// <summary>
    /// __state holds the original charge time only when this call changed it, so the finalizer
    /// restores only values it divided.
    /// </summary>
    private static void Prefix(Item __instance, out float? __state)
    {
        __state = null;

        float multiplier = Plugin.ChargeSpeedMultiplier.Value;

        // A multiplier of 1 changes nothing. A multiplier of 2 halves a 1 s charge to 0.5 s.
        if (multiplier == 1f || Plugin.VariantOf(__instance) == 0)
        {
            return;
        }

        __state = __instance.usingTimePrimary;
        __instance.usingTimePrimary /= multiplier;
    }

    /// <summary>
    /// Runs even if the original throws, so the item's charge time is never left divided.
    /// </summary>
    private static void Finalizer(Item __instance, float? __state)
    {
        if (__state.HasValue)
        {
            __instance.usingTimePrimary = __state.Value;
        }
    }
}

/// <summary>
/// Marks a launcher's flare item as shootable on every fixed update of its raycast spawn action.
/// </summary>
[HarmonyPatch(typeof(Peak.Action_RaycastSpawnSomething), nameof(Peak.Action_RaycastSpawnSomething.FixedUpdate))]
public static class RangePatch
{
    private static void Postfix(Item ___item)
    {
        if (Plugin.VariantOf(___item) != 0)
        {
            ___item.UIData.isShootable = true;
        }
    }
}

/// <summary>
/// Skips reducing the item's uses for variants with infinite ammunition.
/// </summary>
[HarmonyPatch(typeof(Action_ReduceUses), "ReduceUsesRPC")]
public static class InfiniteAmmoPatch
{
    /// <summary>
    /// Returning false skips the original, so the use count stays the same for infinite-ammo
    /// variants.
    /// </summary>
    private static bool Prefix(Item ___item) => !Variants.InfiniteAmmo(Plugin.VariantOf(___item));
}
