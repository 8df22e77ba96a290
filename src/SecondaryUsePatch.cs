using HarmonyLib;

namespace DynamiteLauncher;

/// <summary>
/// The right button of the variants: the launcher and the guided launcher detonate their flares in flight, and the
/// jumper holds it to fire backwards.
/// </summary>
[HarmonyPatch]
public static class SecondaryUsePatch
{
    /// <summary>Jumpers always use the right button (rear fire); the other variants only while DetonateOnRightClick
    /// is on.</summary>
    public static bool UsesRightButton(int variant)
    {
        return variant != 0 && (Variants.IsJump(variant) || Plugin.DetonateOnRightClick.Value);
    }

    /// <summary>The game passes the right button only to an item that can use it.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Item), nameof(Item.CanUseSecondary))]
    private static void CanUseSecondary(Item __instance, ref bool __result)
    {
        __result |= UsesRightButton(Plugin.VariantOf(__instance));
    }

    /// <summary>
    /// On the press, a launcher or guided launcher detonates every flare it has in flight. A jumper only holds the
    /// button: the game's isUsingSecondary then sends the shots fired meanwhile backwards.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Item), nameof(Item.StartUseSecondary))]
    private static void StartUseSecondary(Item __instance)
    {
        int variant = Plugin.VariantOf(__instance);
        if (UsesRightButton(variant) && !Variants.IsJump(variant))
        {
            FlareProjectile.DetonateAll(__instance);
        }
    }
}
