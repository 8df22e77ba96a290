using HarmonyLib;
using UnityEngine;

namespace DynamiteLauncher;

/// <summary>
/// Re-applies the guided camera's position, aim, and mouse after the base game's own MainCameraMovement.LateUpdate,
/// which resets all three each frame.
/// </summary>
[HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
internal static class GuidedCameraPatch
{
    private static void Postfix()
    {
        if (GuidedCamera.Active)
        {
            GuidedCamera.Tick();
        }
    }
}

/// <summary>
/// Stops look input turning the character's camera in guided flight, since the look input steers the flare then.
/// </summary>
[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.CanMoveCamera))]
internal static class GuidedLookLockPatch
{
    private static void Postfix(ref bool __result)
    {
        if (GuidedCamera.Active)
        {
            __result = false;
        }
    }
}

/// <summary>
/// Replaces the item prompts while holding a launcher flare with a "fire" prompt, and a secondary prompt for variants
/// that use the right button.
/// </summary>
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdateItemPrompts))]
public static class ItemPromptPatch
{
    private static void Postfix(GUIManager __instance)
    {
        Item item = Character.localCharacter != null ? Character.localCharacter.data.currentItem : null;

        // Prompts are left alone while spectating another player, since the held item is the local
        // player's.
        if (item == null || Character.localCharacter != Character.observedCharacter)
        {
            return;
        }

        int variant = Plugin.VariantOf(item);

        // Variant 0 is an ordinary item, so the game's prompts stay.
        if (variant == 0)
        {
            return;
        }

        // The prompt tables are indexed by the language enum's value.
        int language = (int)LocalizedText.CURRENT_LANGUAGE;
        bool jump = Variants.IsJump(variant);

        __instance.itemPromptMain.text = (jump ? LauncherText.FireForwardPrompts : LauncherText.FirePrompts)[language];
        __instance.itemPromptMain.gameObject.SetActive(true);

        if (SecondaryUsePatch.UsesRightButton(variant))
        {
            __instance.itemPromptSecondary.text = (jump ? LauncherText.FireBackPrompts : LauncherText.DetonatePrompts)[language];
            __instance.itemPromptSecondary.gameObject.SetActive(true);
        }
    }
}
