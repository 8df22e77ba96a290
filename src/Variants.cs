using UnityEngine;

namespace DynamiteLauncher;

/// <summary>
/// The rules of the six variants: three families (launcher, jumper, guided), each with a silver and a gold variant,
/// numbered by Plugin's constants.
/// </summary>
public static class Variants
{
    public static bool IsJump(int variant) => variant is Plugin.JumpSilverVariant or Plugin.JumpGoldVariant;

    public static bool IsGuided(int variant) => variant is Plugin.GuidedSilverVariant or Plugin.GuidedGoldVariant;

    /// <summary>Only a gold variant spends nothing, and only while its family's GoldInfiniteAmmo is on; otherwise it
    /// spends like the silver one.</summary>
    public static bool InfiniteAmmo(int variant) => variant switch
    {
        Plugin.GoldVariant => Plugin.GoldInfiniteAmmo.Value,
        Plugin.JumpGoldVariant => Plugin.JumpGoldInfiniteAmmo.Value,
        Plugin.GuidedGoldVariant => Plugin.GuidedGoldInfiniteAmmo.Value,
        _ => false,
    };

    /// <summary>The family's SilverAmmo: the gold variant starts with the same count, which it spends only when its
    /// ammo is not infinite.</summary>
    public static int Ammo(int variant) => IsJump(variant) ? Plugin.JumpSilverAmmo.Value
        : IsGuided(variant) ? Plugin.GuidedSilverAmmo.Value
        : Plugin.SilverAmmo.Value;

    public static string PrefabName(int variant) => variant switch
    {
        Plugin.SilverVariant => Plugin.SilverPrefabName,
        Plugin.GoldVariant => Plugin.GoldPrefabName,
        Plugin.JumpSilverVariant => Plugin.JumpSilverPrefabName,
        Plugin.JumpGoldVariant => Plugin.JumpGoldPrefabName,
        Plugin.GuidedSilverVariant => Plugin.GuidedSilverPrefabName,
        Plugin.GuidedGoldVariant => Plugin.GuidedGoldPrefabName,
        _ => "",
    };

    /// <summary>The variant whose prefab name this is; 0 for any other item's name.</summary>
    public static int FromPrefabName(string name)
    {
        for (int variant = Plugin.SilverVariant; variant <= Plugin.GuidedGoldVariant; variant++)
        {
            if (name == PrefabName(variant))
            {
                return variant;
            }
        }
        return 0;
    }

    /// <summary>The localisation key of the variant's name and description. The game upper-cases a key before it looks
    /// it up, so the key is upper case; the prefab names make it unique and keep it apart from the game's own
    /// keys.</summary>
    public static string TextKey(int variant) => PrefabName(variant).ToUpperInvariant();

    public static Texture2D Icon(int variant) => variant switch
    {
        Plugin.SilverVariant => Plugin.SilverIcon,
        Plugin.GoldVariant => Plugin.GoldIcon,
        Plugin.JumpSilverVariant => Plugin.JumpSilverIcon,
        Plugin.JumpGoldVariant => Plugin.JumpGoldIcon,
        Plugin.GuidedSilverVariant => Plugin.GuidedSilverIcon,
        Plugin.GuidedGoldVariant => Plugin.GuidedGoldIcon,
        _ => null,
    };
}
