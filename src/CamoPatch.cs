using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DynamiteLauncher;

/// <summary>
/// Gives a launcher its variant's name and icon, and paints its barrel with its family's camo and a silver variant's
/// trim with the silver atlas, on the per-renderer copies of its materials, so the game's own Anti-Zooka asset keeps its
/// look. The looks are local: each client paints its own copy when the item gets its instance data.
/// </summary>
[HarmonyPatch(typeof(Item), nameof(Item.SetItemInstanceDataRPC))]
public static class CamoPatch
{
    /// <summary>Names of the Anti-Zooka model's barrel and trim materials; the copies carry " (Instance)" after them.</summary>
    private const string BarrelMaterial = "Barrel";
    private const string TrimMaterial = "Trim";

    /// <summary>
    /// Each material copy's texture before it was first painted. Once Renderer.materials has handed out copies, the
    /// renderer no longer holds the asset, so turning a setting off restores from here.
    /// </summary>
    private static readonly Dictionary<Material, Texture> Originals = [];

    /// <summary>The live launcher is an Anti-Zooka on the network, so its name and icon come from its variant here, on
    /// each client that knows the variants.</summary>
    private static void Postfix(Item __instance)
    {
        int variant = Plugin.VariantOf(__instance);
        if (variant != 0)
        {
            __instance.UIData.itemName = Variants.TextKey(variant);
            __instance.UIData.icon = Variants.Icon(variant);
        }
        Paint(__instance);
    }

    /// <summary>Repaints every live launcher, after a visual setting changed.</summary>
    public static void RefreshAll()
    {
        foreach (Item item in Object.FindObjectsOfType<Item>())
        {
            Paint(item);
        }
    }

    private static void Paint(Item item)
    {
        int variant = Plugin.VariantOf(item);
        // Ordinary items are never painted, so their materials are never copied either.
        if (variant == 0 || item.mainRenderer == null)
        {
            return;
        }
        Texture2D camo = Variants.IsJump(variant) ? Plugin.CamoGreen : Variants.IsGuided(variant) ? Plugin.CamoBlue : Plugin.Camo;
        bool silver = variant is Plugin.SilverVariant or Plugin.JumpSilverVariant or Plugin.GuidedSilverVariant;
        foreach (Material material in item.mainRenderer.materials)
        {
            if (!Originals.TryGetValue(material, out Texture original))
            {
                Originals[material] = original = material.mainTexture;
            }
            if (material.name.StartsWith(BarrelMaterial))
            {
                material.mainTexture = Plugin.CamoEnabled.Value ? camo : original;
            }
            else if (material.name.StartsWith(TrimMaterial))
            {
                material.mainTexture = silver && Plugin.SilverTrim.Value ? Plugin.SilverAtlas : original;
            }
        }
    }
}
