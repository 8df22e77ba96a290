/*
 * Drives the six launcher variants through console lines and checks the held item, its data, the
 * flares in flight, the console log and the GUI prompts. Variants come in pairs per family
 * (launcher 1 and 2, jumper 3 and 4, guided 5 and 6), odd ones silver and even ones golden. Fire
 * holds the primary button 1.05, just past the stock charge time, so shot timing counts from
 * there. Since HostTest resets every Plugin setting to its default before each test, tests change
 * settings freely, and ordinary Anti-Zookas from GiveOrdinary serve as the unmodified baseline.
 */
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Peak;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DynamiteLauncher.Tests;

/// <summary>Giving, ammo, charge, firing, impact, the right button, prompts, looks and replaced shots (jobs 3 to 8, 11,
/// 13 and 14).</summary>
public class LauncherTests : HostTest
{
    [Fact]
    public void Give_PutsTheVariantInTheLocalHand_WithCreatorAmmoAndName_OnlyInARoom()
    {
        // Display names indexed by variant minus one.
        string[] names = ["Dynamite Launcher", "Golden Dynamite Launcher", "Dynamite Jumper", "Golden Dynamite Jumper", "Guided Dynamite Launcher", "Golden Guided Dynamite Launcher"];
        for (int variant = 1; variant <= 6; variant++)
        {
            // Each give puts a fresh variant in the local hand with creator 1, 3 uses and its name
            // in English.
            Do($"give {variant}");

            Assert.Equal(variant, Plugin.VariantOf(Held));
            Assert.Equal(1, Held.GetData<IntItemData>(Plugin.CreatorKey).Value);
            Assert.Equal(3, Uses(Held));
            Assert.Equal(names[variant - 1], LocalizedText.GetText(LocalizedText.GetNameIndex(Held.UIData.itemName)));
        }
        Item last = Held;
        // Outside a room give does nothing, so the previous item stays held.
        Do("room off", "give 1");
        Assert.Same(last, Held);
    }

    [Fact]
    public void Ammo_SilverSpendsOneAShotAndStopsWhenEmpty_GoldSpendsNoneWhileItsFamilyIsInfinite()
    {
        Do("give 1");
        // Silver spends one use a shot: two shots leave 1, the third empties and removes the item,
        // and the fourth finds nothing held, so only three flares are logged.
        Fire();
        Fire();
        Assert.Equal(1, Uses(Held));
        Fire();
        Fire();
        Assert.True(Held == null);
        Assert.Equal(3, Count("instantiate 0_Items/Flare"));

        (ConfigEntry<bool> Setting, int Variant)[] golds = [(Plugin.GoldInfiniteAmmo, 2), (Plugin.JumpGoldInfiniteAmmo, 4), (Plugin.GuidedGoldInfiniteAmmo, 6)];
        // Each round turns exactly one gold family's infinite ammo off; its gold variant drops
        // from 3 to 2 uses after a shot while the other two stay at 3.
        foreach ((ConfigEntry<bool> off, _) in golds)
        {
            foreach ((ConfigEntry<bool> setting, _) in golds)
            {
                setting.Value = setting != off;
            }
            foreach ((ConfigEntry<bool> setting, int variant) in golds)
            {
                Do($"give {variant}");
                Fire();
                Assert.Equal(setting == off ? 2 : 3, Uses(Held));
            }
        }
    }

    [Fact]
    public void Charge_TakesTheStockTimeOverTheMultiplier_ForVariantsOnly()
    {
        // Multiplier 2 halves the stock 1 s charge: no flare at 0.45 s, one by 0.55 s, and
        // usingTimePrimary still reads the stock 1.
        Plugin.ChargeSpeedMultiplier.Value = 2f;
        Do("give 1", "press primary", "wait 0.45");
        Assert.Empty(Flares);
        Do("wait 0.1", "release primary");
        Assert.Single(Flares);
        Assert.Equal(1f, Held.usingTimePrimary);

        // The ordinary Anti-Zooka keeps the full charge: no sphere at 0.6 s, one after 1.05 s.
        GiveOrdinary();
        Do("press primary", "wait 0.6");
        Assert.DoesNotContain("AntiSphere_Projectile", Log);
        Do("wait 0.45", "release primary");
        Assert.Contains("instantiate AntiSphere_Projectile", Log);
        Assert.Equal(1f, Held.usingTimePrimary);
    }

    [Fact]
    public void Fire_SendsALitFlareFromTheMuzzle_ThatExplodesOffTheWall()
    {
        Do("give 1");
        // The muzzle is read before firing because the flare is logged 0.6 ahead of it.
        Vector3 muzzle = Held.GetComponent<Action_RaycastSpawnSomething>().rayOrigin.position;
        Fire();

        FlareProjectile flare = Flares.Single();
        Assert.Contains($"instantiate 0_Items/Flare at {muzzle + Vector3.forward * 0.6f}", Log);
        // The flare flies at 14 along forward with its light on in the default colour FF1A1A.
        Assert.Equal(new Vector3(0f, 0f, 14f), flare.GetComponent<Rigidbody>().linearVelocity);
        Light light = flare.GetComponentInChildren<Light>(true);
        Assert.True(light.enabled);
        Assert.Equal("FF1A1A", ColorUtility.ToHtmlStringRGB(light.color));
        Assert.True(Held.UIData.isShootable);

        // After 1.5 s dynamite appears at z 19.7 on the muzzle's line and explodes by RPC, the
        // flare is gone, and the dynamite is destroyed within a further 0.25 s.
        Do("wait 1.5");
        Assert.Contains($"instantiate 0_Items/Dynamite at {new Vector3(muzzle.x, muzzle.y, 19.7f)}", Log);
        Assert.Contains("RPC RPC_Explode to All", Log);
        Assert.Empty(Flares);
        Do("wait 0.25");
        Assert.Contains("destroy Dynamite(Clone)", Log);
    }

    [Fact]
    public void Flare_IsRedWhenTheColourIsNoColour()
    {
        // A colour that does not parse falls back to plain red.
        Plugin.FlareColorHex.Value = "nonsense";
        Do("give 1");
        Fire();
        Assert.Equal(Color.red, Flares.Single().GetComponentInChildren<Light>(true).color);
    }

    [Fact]
    public void Flare_HittingNothing_IsRemovedAfterItsLifetimeWithoutExploding()
    {
        // With lifetime 1 and the view tilted so nothing is hit, the flare is still there at 0.8
        // s, gone by 1.1 s, and no Dynamite appears in the log.
        Plugin.FlareLifetime.Value = 1f;
        Do("give 1", "look 0 45", "wait 0.02", "look 0 0");
        Fire();
        Do("wait 0.8");
        Assert.Single(Flares);
        Do("wait 0.3");
        Assert.Empty(Flares);
        Assert.DoesNotContain("Dynamite", Log);
    }

    [Fact]
    public void Flare_OverlappingAtTheStart_ExplodesWhereItIs()
    {
        Do("give 1");
        // Launched at z 20.2, the flare overlaps something at once and dynamite appears at 20.8,
        // 0.6 further on.
        ShootPatch.Launch(Held, 1, new Vector3(0f, 5f, 20.2f), Vector3.forward, true);
        Do("wait 0.1");
        Assert.Contains($"instantiate 0_Items/Dynamite at {new Vector3(0f, 5f, 20.8f)}", Log);
    }

    [Fact]
    public void Flare_PassesThroughTheLocalBody_ButHitsAnotherPlayer()
    {
        Do("give 1");
        // Both start behind the players: the one at x 0 passes the local body and reaches z 19.7,
        // while the one at x 3 stops at the remote player, at z -0.5.
        ShootPatch.Launch(Held, 1, new Vector3(0f, 1f, -2f), Vector3.forward, true);
        ShootPatch.Launch(Held, 1, new Vector3(3f, 1f, -2f), Vector3.forward, true);
        Do("wait 2");
        Assert.Contains($"Dynamite at {new Vector3(0f, 1f, 19.7f)}", Log);
        Assert.Contains($"Dynamite at {new Vector3(3f, 1f, -0.5f)}", Log);
    }

    [Fact]
    public void RightButton_DetonatesTheHeldLaunchersFlares_WhileTheSettingIsOn()
    {
        // Two flares aimed upward stay in flight and an ordinary item launches a third; holding
        // their source again lets the right button detonate just its two.
        Do("give 1", "look 0 45", "wait 0.02", "look 0 0");
        Fire();
        Fire();
        Item other = GiveOrdinary();
        ShootPatch.Launch(other, 1, Vector3.up * 3f, Vector3.up, true);
        Me.data.currentItem = Object.FindObjectsOfType<FlareProjectile>().First().Source;
        Do("press secondary");

        Assert.Equal(2, Count("instantiate 0_Items/Dynamite"));
        Assert.Same(other, Flares.Single().Source);

        // A jumper's right button only turns its next shots around; its flare in flight keeps flying.
        Do("release secondary", "give 3");
        Fire();
        Do("press secondary");
        Assert.Equal(2, Flares.Length);

        // With detonation off, the right button on a plain launcher sets nothing off: still two
        // dynamite, and the new flare makes three in flight.
        Plugin.DetonateOnRightClick.Value = false;
        Do("release secondary", "give 1");
        Fire();
        Do("press secondary");
        Assert.Equal(2, Count("instantiate 0_Items/Dynamite"));
        Assert.Equal(3, Flares.Length);
    }

    [Fact]
    public void RightButton_HeldOnAJumper_FiresBackwards()
    {
        // Holding the right button while firing turns the jumper's flare around, to -14 along z.
        Do("give 3", "press secondary");
        Fire();
        Do("release secondary");
        Assert.Equal(new Vector3(0f, 0f, -14f), Flares.Single().GetComponent<Rigidbody>().linearVelocity);
    }

    [Fact]
    public void UsesRightButton_JumpersAlways_OthersWhileDetonateOnRightClick()
    {
        // Index 0, no variant, never uses the right button; jumpers 3 and 4 always do, and the
        // others only while DetonateOnRightClick is on.
        Assert.Equal([false, true, true, true, true, true, true], Enumerable.Range(0, 7).Select(SecondaryUsePatch.UsesRightButton));
        Plugin.DetonateOnRightClick.Value = false;
        Assert.Equal([false, false, false, true, true, false, false], Enumerable.Range(0, 7).Select(SecondaryUsePatch.UsesRightButton));
    }

    [Fact]
    public void Prompts_ShowFireAndTheRightButton_InTheCurrentLanguage()
    {
        GUIManager gui = GUIManager.instance;
        Do("give 1");
        // Prompts follow the language, lang 1 giving French; the jumper's prompts name its two
        // directions.
        Assert.Equal(("Fire", "Detonate"), (gui.itemPromptMain.text, gui.itemPromptSecondary.text));
        Do("lang 1");
        Assert.Equal(("Tirer", "Détoner"), (gui.itemPromptMain.text, gui.itemPromptSecondary.text));
        Do("lang 0", "give 3");
        Assert.Equal(("Fire forward", "Fire backward"), (gui.itemPromptMain.text, gui.itemPromptSecondary.text));
        // Watching the remote player hides the main prompt after a frame.
        Character.observedCharacter = GameWorld.Remote;
        Do("wait 0.02");
        Assert.False(gui.itemPromptMain.gameObject.activeSelf);

        Character.observedCharacter = Me;
        // An ordinary item shows the stock Use prompt and no secondary prompt.
        GiveOrdinary();
        Do("wait 0.02");
        Assert.Equal("Use", gui.itemPromptMain.text);
        Assert.False(gui.itemPromptSecondary.gameObject.activeSelf);
    }

    [Fact]
    public void Looks_FamilyCamoOnTheBarrel_SilverTrimOnSilverVariants()
    {
        // Expected barrel camo per variant, one texture per family; the gold trim is the stock
        // Anti-Zooka's second material texture.
        Texture[] camo = [Plugin.Camo, Plugin.Camo, Plugin.CamoGreen, Plugin.CamoGreen, Plugin.CamoBlue, Plugin.CamoBlue];
        Texture goldTrim = Resources.Load<GameObject>("0_Items/AntiZooka").GetComponent<Item>().mainRenderer.sharedMaterials[1].mainTexture;
        for (int variant = 1; variant <= 6; variant++)
        {
            Do($"give {variant}");
            Material[] looks = Held.mainRenderer.sharedMaterials;
            Assert.Same(camo[variant - 1], looks[0].mainTexture);
            // Odd variants carry the silver atlas trim, even ones keep the stock gold trim.
            Assert.Same(variant % 2 == 1 ? Plugin.SilverAtlas : goldTrim, looks[1].mainTexture);
        }
    }

    [Fact]
    public void Looks_TurnedOffRestoreTheOriginal_AndOrdinaryItemsStayUnpainted()
    {
        Do("give 1");
        // The array is a copy, but its materials are the renderer's own, so later setting changes
        // show up in these same materials.
        Material[] looks = Held.mainRenderer.sharedMaterials;
        Plugin.CamoEnabled.Value = false;
        Assert.Equal("antizooka_barrel", looks[0].mainTexture.name);
        Assert.Same(Plugin.SilverAtlas, looks[1].mainTexture);
        Plugin.SilverTrim.Value = false;
        Assert.Equal("antizooka_trim_gold", looks[1].mainTexture.name);
        Plugin.CamoEnabled.Value = true;
        Assert.Same(Plugin.Camo, looks[0].mainTexture);

        Item ordinary = GiveOrdinary();
        // Resending instance data by RPC must leave an ordinary item unpainted, its materials
        // still named Barrel and Trim.
        ordinary.GetComponent<PhotonView>().RPC("SetItemInstanceDataRPC", RpcTarget.All, ordinary.data);
        Assert.Equal(["Barrel", "Trim"], ordinary.mainRenderer.sharedMaterials.Select(m => m.name));
    }

    [Fact]
    public void ReplaceOthersShots_RemovesTheSphere_AndFliesAFlareFromTheRemoteMuzzle()
    {
        // With replacement on, a remote variant shot loses its sphere and a flare flies from the
        // remote muzzle.
        Plugin.ReplaceOthersShots.Value = true;
        Do("remote give 1");
        Vector3 muzzle = GameWorld.Remote.data.currentItem.GetComponent<Action_RaycastSpawnSomething>().rayOrigin.position;
        // The sphere is replaced in its first fixed step; one frame in six has none, two frames always have one.
        Do("remote fire", "wait 0.03");

        Assert.Empty(Object.FindObjectsOfType<AntiSphere>());
        Assert.Contains($"instantiate 0_Items/Flare at {muzzle + Vector3.forward * 0.6f}", Log);
        Do("wait 2");
        // Lines of event 204 are picked and the time parsed from the second word after its
        // two-character prefix; four sends, about 0.4 s apart, are expected.
        float[] sent = Log.Split('\n').Where(l => l.Contains("event 204 to Others: {0: ")).Select(l => float.Parse(l.Split(' ')[1][2..], CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(4, sent.Length);
        // A resend waits for the first frame after its 0.4 s, and the log rounds times to hundredths.
        Assert.All(sent.Skip(1).Zip(sent, (later, earlier) => later - earlier), gap => Assert.Equal(0.4f, gap, 0.03f));
        Assert.Contains($"Dynamite at {new Vector3(muzzle.x, muzzle.y, 19.7f)}", Log);

        // A replaced guided shot flies, but this client neither rides nor steers it.
        Do("remote give 5", "remote fire", "wait 0.03");
        Assert.Single(Flares);
        Assert.False(GuidedCamera.Active);
    }

    [Fact]
    public void ReplaceOthersShots_LeavesTheSphere_WhenNotTheCreatorOrOff()
    {
        Plugin.ReplaceOthersShots.Value = true;
        Do("remote give 1");
        // With the creator value changed to 2 the shot is not replaced and one sphere stays.
        GameWorld.Remote.data.currentItem.GetData<IntItemData>(Plugin.CreatorKey).Value = 2;
        Do("wait 0.02", "remote fire", "wait 0.03");
        Assert.Single(Object.FindObjectsOfType<AntiSphere>());

        Plugin.ReplaceOthersShots.Value = false;
        // With replacement off, a second shot also keeps its sphere and no flare flies.
        Do("remote give 1", "remote fire", "wait 0.03");
        Assert.Equal(2, Object.FindObjectsOfType<AntiSphere>().Length);
        Assert.Empty(Flares);
    }
}
