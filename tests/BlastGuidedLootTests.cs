/*
 * Exercises three behaviours through console lines and direct calls: the jumper's green blast with
 * the pushes and fall-damage caps it gives, the guided flight that moves the camera onto a flare
 * and steers it with look input, and the launcher variants added to loot rolls. Each test inherits
 * HostTest, whose constructor resets settings, players and leftover flares before every test, so a
 * test may change settings without undoing them. Blast and flight checks read the captured console
 * log, the first ragdoll part's velocity and the camera position. Loot checks roll hundreds of
 * items and compare per-variant counts against ranges wide enough for random spread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DynamiteLauncher.Tests;

/// <summary>The jumper's blast, guided flight and loot (jobs 9, 10 and 12).</summary>
public class BlastGuidedLootTests : HostTest
{
    /// <summary>
    /// The first ragdoll part stands in for the whole body; tests that compare magnitudes zero
    /// every part first.
    /// </summary>
    private static Vector3 Velocity(Character character) => character.refs.ragdoll.partList[0].Rig.linearVelocity;

    /// <summary>The loot settings are internal to the plug-in; binding them again hands out the same entries.</summary>
    private static void Loot(params string[] keys)
    {
        foreach (string key in keys)
        {
            // Binding with default false returns the existing entry, and setting Value to true
            // switches that loot option on for the rest of the test.
            Plugin.Instance.Config.Bind("Loot", key, false).Value = true;
        }
    }

    /// <summary>
    /// Feeds an event into the networking client as if sender 2 had raised it, so payload shapes
    /// the console command never builds can be tested.
    /// </summary>
    private static void Receive(byte code, object payload) =>
        PhotonNetwork.NetworkingClient.Receive(new EventData { Code = code, CustomData = payload, Sender = 2 });

    [Fact]
    public void JumperBlast_IsAGreenHarmlessBurst_ThatLaunchesThePlayers()
    {
        // The view is tilted briefly so the jumper's shot lands near both players, then levelled
        // before firing.
        Do("give 3", "look 0 -19", "wait 0.03", "look 0 0");
        Fire();

        // The burst's particles and orb are logged in their recoloured green, not the game's red.
        Assert.Contains("particles RGBA(0.500, 1.000, 0.000, 1.000), orb RGBA(0.000, 1.000, 0.000, 1.000)", Log);
        // The push reaches the remote player by RPC and other clients by event 77, and no AOE
        // damage is logged.
        Assert.Contains("RPC RPCA_AddForceAtPosition to All on Remote", Log);
        Assert.Contains("event 77 to Others", Log);
        Assert.DoesNotContain("AOE hurts", Log);
        // A blast ahead throws the local player up and back (negative z); the remote player,
        // standing at x 3, is thrown along positive x.
        Assert.True(Velocity(Me).y > 5f && Velocity(Me).z < 0f);
        Assert.True(Velocity(GameWorld.Remote).x > 5f);
        // A fall-damage cap between 7 and 8 is set, so after waiting 8 the landing has caused no
        // injury.
        Assert.InRange(Me.refs.movement.FallDamageCapLeft, 7f, 8f);
        Do("wait 8");
        Assert.Equal(0f, Me.data.injury);
    }

    [Fact]
    public void Recolor_SwapsRedAndGreenOnce_AndLeavesTheGamesExplosionAlone()
    {
        // Two blasts in a row must end up with the same texture object, showing the recolour is
        // made once and reused.
        JumpBlast.Trigger(new Vector3(0f, 0f, 10f));
        JumpBlast.Trigger(new Vector3(0f, 0f, 12f));
        Do("wait 0.05");

        // materials hands out per-renderer copies, so mainTexture read through it is what each
        // burst actually shows.
        Texture[] textures = Object.FindObjectsOfType<ExplosionEffect>().Select(e => e.GetComponent<Renderer>().materials[0].mainTexture).ToArray();
        Assert.Same(textures[^1], textures[^2]);
        // The first pixel reads red 40, green 255, blue 0, while the stock texture's red stays
        // 255: red and green were swapped on a copy.
        Color32 pixel = ((Texture2D)textures[^1]).GetPixels32()[0];
        Assert.Equal((40, 255, 0), (pixel.r, pixel.g, pixel.b));
        // Blit makes its target the active render texture, so a null here shows the recolour set
        // it back afterwards.
        Assert.Null(RenderTexture.active);
        // The game's own dynamite explosion prefab keeps its red start colour, red texture and AOE
        // component.
        GameObject original = Resources.Load<GameObject>("0_Items/Dynamite").GetComponent<Dynamite>().explosionPrefab;
        Assert.Equal(Color.red, original.GetComponent<ParticleSystem>().main.startColor.color);
        Assert.Equal(255, ((Texture2D)original.GetComponent<Renderer>().sharedMaterials[0].mainTexture).GetPixels32()[0].r);
        Assert.NotNull(original.GetComponent<AOE>());
    }

    [Fact]
    public void Push_FadesWithDistance_DownToItsFloor()
    {
        // Pairs of distance and expected factor: 3 gives 0.5, 5.5 gives 0.35, and 6.5 gives 0.
        foreach ((float distance, float factor) in new[] { (3f, 0.5f), (5.5f, 0.35f), (6.5f, 0f) })
        {
            // Every part is stopped so each case measures only its own push.
            Me.refs.ragdoll.partList.ForEach(p => p.Rig.linearVelocity = Vector3.zero);
            JumpBlast.Trigger(Me.Center + new Vector3(distance, 0f, 0f));
            // Expected speed is 120 times the factor, over 0.15, times 0.02; at distance 3 that is
            // 120 × 0.5 / 0.15 × 0.02 = 8, and at 6.5 it is 0.
            Assert.Equal(120f * factor / 0.15f * 0.02f, Velocity(Me).magnitude, 3);
        }
    }

    [Fact]
    public void RemoteBlast_ShowsTheBurst_AndCapsFallDamageOnlyInRange()
    {
        // A remote blast about 28 away shows one burst at its point but leaves the local
        // fall-damage cap at 0.
        Do("remote blast 20 0 20");
        Assert.Single(Object.FindObjectsOfType<ExplosionEffect>(), e => e.transform.position == new Vector3(20f, 0f, 20f));
        Assert.Equal(0f, Me.refs.movement.FallDamageCapLeft);

        // A remote blast close by sets the cap yet adds no velocity to the local player.
        Do("remote blast 1 0 1");
        Assert.InRange(Me.refs.movement.FallDamageCapLeft, 7.9f, 8f);
        Assert.Equal(Vector3.zero, Velocity(Me));
    }

    [Fact]
    public void RemoteBlast_IgnoresOtherCodesAndPayloads()
    {
        // Code 78, a two-float payload and an int array are each ignored: no new burst and no cap.
        int bursts = Object.FindObjectsOfType<ExplosionEffect>().Length;
        Receive(78, new[] { 1f, 0f, 1f });
        Receive(77, new[] { 1f, 0f });
        Receive(77, new[] { 1, 0, 1 });
        Do("wait 0.05");
        Assert.Equal(bursts, Object.FindObjectsOfType<ExplosionEffect>().Length);
        Assert.Equal(0f, Me.refs.movement.FallDamageCapLeft);
    }

    [Fact]
    public void GuidedFlight_RidesAndSteersTheFlare_UntilTheRightButton()
    {
        // Variant 5 is the guided launcher; 0.4 s after firing, the camera sits 0.3 up and 0.3
        // back from the flare and the flare's sound is at 0.08.
        Do("give 5");
        Fire();
        Do("wait 0.4");
        FlareProjectile flare = Flares.Single();
        Transform view = MainCamera.instance.transform;
        Assert.Equal(flare.transform.position + new Vector3(0f, 0.3f, -0.3f), view.position);
        Assert.Equal(0.08f, flare.GetComponent<AudioSource>().volume, 3);

        // Look input during the ride turns the flare towards positive x, while the player's own
        // look values stay where they were.
        Vector2 look = Me.data.lookValues;
        Do("look 1 0", "wait 0.5", "look 0 0");
        Assert.True(flare.Direction.x > 0.1f);
        Assert.Equal(look, Me.data.lookValues);

        // The right button ends the ride: no flare remains and the camera is back at the eyes.
        Do("press secondary");
        Assert.Empty(Flares);
        Assert.Equal(Me.Eyes, view.position);
    }

    [Fact]
    public void GuidedFlight_GivesControlBackOnDeath_AndHoldsPitchWithin85Degrees()
    {
        Do("give 5");
        Fire();
        // A look of 200 upward is clamped: the direction's y lies between 0.99 and sin 85°, about
        // 0.9962.
        Do("look 0 200", "wait 0.3", "look 0 0");
        Assert.InRange(Flares.Single().Direction.y, 0.99f, Mathf.Sin(85f * Mathf.Deg2Rad) + 1e-4f);

        // Marking the player dead ends the ride within a frame; the camera returns to the eyes and
        // the still-flying flare is back at volume 0.8.
        Me.data.dead = true;
        Do("wait 0.05");
        Assert.False(GuidedCamera.Active);
        Assert.Equal(Me.Eyes, MainCamera.instance.transform.position);
        Assert.Equal(0.8f, Flares.Single().GetComponent<AudioSource>().volume, 3);
    }

    /// <summary>
    /// Loot data is populated on first use; the pool's live dictionary is returned so callers can
    /// compare its identity.
    /// </summary>
    private static Dictionary<ushort, int> Table(SpawnPool pool)
    {
        if (LootData.AllSpawnWeightData == null)
        {
            LootData.PopulateLootData();
        }
        return LootData.AllSpawnWeightData[pool];
    }

    private static Dictionary<int, int> Roll(SpawnPool pool, int rolls = 1000)
    {
        Dictionary<ushort, int> table = Table(pool);
        List<GameObject> spawned = Host.Loot(pool, rolls);
        // The pool's table must be the same object after the roll as before it.
        Assert.Same(table, Table(pool));
        return Counts(spawned);
    }

    /// <summary>How many of each variant (0: any other item) were spawned; they are removed afterwards.</summary>
    private static Dictionary<int, int> Counts(List<GameObject> spawned)
    {
        spawned.ForEach(Object.Destroy);
        return spawned.GroupBy(item => Plugin.VariantOf(item.GetComponent<Item>())).ToDictionary(g => g.Key, g => g.Count());
    }

    [Fact]
    public void Loot_AddsEnabledFamiliesAtTheirRarity_AsInitializedAntiZookas()
    {
        // With SpawnInLoot and rare chest loot, luggage gets variants 1 and 2, each 110 to 200
        // times in 1000, and no jumper (3).
        Loot("SpawnInLoot", "EnableRareChestLoot");
        List<GameObject> spawned = Host.Loot(SpawnPool.Luggage, 1000);

        GameObject gold = spawned.First(item => Plugin.VariantOf(item.GetComponent<Item>()) == 2);
        // A looted gold item is an Anti-Zooka clone with creator 1 and 3 uses, like a given one.
        Assert.Equal(("AntiZooka(Clone)", 1, 3), (gold.name, gold.GetComponent<Item>().GetData<IntItemData>(Plugin.CreatorKey).Value, Uses(gold.GetComponent<Item>())));
        Dictionary<int, int> counts = Counts(spawned);
        Assert.InRange(counts[1], 110, 200);
        Assert.InRange(counts[2], 110, 200);
        Assert.False(counts.ContainsKey(3));

        // Magical loot for all three families puts each of variants 1 to 6 into chests 30 to 110
        // times in 1000.
        Loot("EnableMagicalLoot", "JumperEnableMagicalLoot", "GuidedEnableMagicalLoot");
        counts = Roll(SpawnPool.Chest);
        Assert.All(Enumerable.Range(1, 6), variant => Assert.InRange(counts.GetValueOrDefault(variant), 30, 110));
    }

    [Fact]
    public void Loot_NeverAddsLaunchers_WhenOffOutOfTheRoomOrToOtherPools()
    {
        // A single group means only other items (key 0) came out: first with SpawnInLoot off, then
        // from the weapons cache pool, then outside a room.
        Loot("EnableRareChestLoot", "EnableMagicalLoot");
        Assert.Single(Roll(SpawnPool.Luggage, 300));
        Loot("SpawnInLoot");
        Assert.Single(Roll(SpawnPool.WeaponsCache, 300));
        Do("room off");
        Assert.Single(Roll(SpawnPool.Chest, 300));
    }

    [Fact]
    public void Loot_OneMissingPrefabAddsNothing()
    {
        // The guided gold prefab is nulled by reflection; with it missing no family is added, and
        // finally puts it back because the static property outlives this test.
        PropertyInfo prefab = typeof(Plugin).GetProperty(nameof(Plugin.GuidedGoldPrefab));
        object kept = prefab.GetValue(null);
        Loot("SpawnInLoot", "EnableRareChestLoot");
        try
        {
            prefab.SetValue(null, null);
            Assert.Single(Roll(SpawnPool.Luggage, 300));
        }
        finally
        {
            prefab.SetValue(null, kept);
        }
    }

    [Fact]
    public void Loot_UsesTheWeaponsCacheTable_WhenTheRunSettingIsOne()
    {
        Loot("SpawnInLoot", "EnableRareChestLoot");
        // Run setting 1 makes luggage draw variant 1 far more often, 300 to 470 times in 1000.
        RunSettings.SetValue(RunSettings.SETTINGTYPE.WeaponDynamite, 1);
        Dictionary<int, int> counts = Roll(SpawnPool.Luggage);
        Assert.InRange(counts[1], 300, 470);
    }

    [Fact]
    public void Loot_RestoresTheTable_WhenTheRollThrows()
    {
        Loot("SpawnInLoot", "EnableRareChestLoot");
        Dictionary<ushort, int> table = Table(SpawnPool.Luggage);
        // A negative count throws from the roll, yet the pool's table object must stay the same.
        Assert.ThrowsAny<ArgumentException>(() => LootData.GetRandomItems(SpawnPool.Luggage, -1));
        Assert.Same(table, Table(SpawnPool.Luggage));
    }
}
