using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace DynamiteLauncher;

/// <summary>
/// Fires a flare instead of the anti-gravity sphere when a variant launcher's cast finishes. An ordinary Anti-Zooka
/// keeps its sphere.
/// </summary>
[HarmonyPatch(typeof(Action_RaycastSpawnSomething), nameof(Action_RaycastSpawnSomething.RunAction))]
public static class ShootPatch
{
    /// <summary>Returning false skips the sphere for variant launchers.</summary>
    private static bool Prefix(Action_RaycastSpawnSomething __instance, Item ___item)
    {
        int variant = Plugin.VariantOf(___item);
        if (variant == 0)
        {
            return true;
        }
        Launch(___item, variant, __instance.rayOrigin.position, __instance.rayOrigin.forward, true);
        return false;
    }

    /// <summary>
    /// Spawns the networked flare SpawnOffset ahead of the muzzle and hands it its flight; the flare's own Start does
    /// the rest on the next frame. Only this client's own shot (own) from a jumper whose right button is held leaves
    /// backwards; a replaced remote shot keeps the direction it is given, and gets no source, so this client neither
    /// steers it nor detonates it.
    /// </summary>
    public static void Launch(Item source, int variant, Vector3 muzzle, Vector3 direction, bool own)
    {
        if (own && Variants.IsJump(variant) && source.isUsingSecondary)
        {
            direction = -direction;
        }
        GameObject flare = PhotonNetwork.Instantiate(Plugin.ItemsFolder + Plugin.FlarePrefabName,
            muzzle + (direction * Plugin.FlareSpawnOffset.Value), FlareProjectile.RotationFor(direction));
        FlareProjectile projectile = flare.AddComponent<FlareProjectile>();
        projectile.Direction = direction;
        projectile.Source = own ? source : null;
        projectile.Variant = variant;
    }
}
