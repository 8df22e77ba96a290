/*
 * Tests the hosted plugin's startup: the config file is written with its defaults, textures load
 * and patches apply; six items are registered from a source item, with localized names, icons,
 * uses and loot pools; registration logs an error and adds nothing when that source is missing;
 * and config edits, including a write-then-rename save, are taken only after a delay. The tests
 * share the host from HostTest and drive it through Do commands. The failure test swaps the
 * database singleton and resets a private flag, restoring both in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Xunit;
using Zorro.Core;

namespace DynamiteLauncher.Tests;

/// <summary>Load, register and config reload (jobs 1, 2 and 15).</summary>
public class LoadTests : HostTest
{
    private static ItemDatabase Database => SingletonAsset<ItemDatabase>.Instance;

    [Fact]
    public void Load_WritesEveryEntryWithItsDefault_LoadsTexturesAndAppliesPatches()
    {
        string config = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);

        Assert.Contains("[Flare]", config);
        Assert.Contains("Speed = 14", config);
        Assert.Contains("CameraBlendMs = 400", config);
        Assert.Contains("ChestLootRarity = Uncommon", config);
        // Each written entry has the form "Key = value", so counting lines that contain " = "
        // counts the entries; 37 are expected.
        Assert.Equal(37, config.Split('\n').Count(l => l.Contains(" = ")));
        Assert.Equal((256, 256), (Plugin.Camo.width, Plugin.Camo.height));
        Assert.Equal(64, Plugin.GuidedGoldIcon.width);
        Assert.Equal(15, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void Register_AddsSixItemsAfterTheHighestId_WithNamesIconsAndUses()
    {
        string[] order = ["DynamiteLauncherGold", "DynamiteLauncher", "DynamiteJumperGold", "DynamiteJumper", "DynamiteGuidedGold", "DynamiteGuided"];

        // Range(58, 6) yields ids 58 to 63, which must map to these names in this exact order,
        // each gold variant before its plain one.
        Assert.Equal(order, Enumerable.Range(58, 6).Select(id => Database.itemLookup[(ushort)id].name));
        Item gold = Database.itemLookup[58];
        Assert.Equal("Golden Dynamite Launcher", LocalizedText.GetText(LocalizedText.GetNameIndex(gold.UIData.itemName)));
        Assert.StartsWith("Fires a slow red flare", LocalizedText.GetText(LocalizedText.GetDescriptionIndex(gold.UIData.itemName)));
        Assert.Same(Plugin.GoldIcon, gold.UIData.icon);
        Assert.Equal(3, gold.totalUses);
        Assert.Equal(SpawnPool.None, gold.GetComponent<LootData>().spawnLocations);
        // Switching language must re-resolve the same name key to its French text.
        Do("lang 1");
        Assert.Equal("Lance-dynamite doré", LocalizedText.GetText(LocalizedText.GetNameIndex(gold.UIData.itemName)));
    }

    [Fact]
    public void Register_WithoutAntiZooka_LogsAnErrorAndAddsNothing()
    {
        ItemDatabase real = Database;
        FieldInfo registered = typeof(Plugin).GetField("_registered", BindingFlags.Instance | BindingFlags.NonPublic);
        try
        {
            // The new database holds only the item at id 10. Clearing _registered lets the plugin
            // attempt registration again during the wait.
            SingletonAsset<ItemDatabase>.Instance = new ItemDatabase();
            Database.itemLookup[10] = real.itemLookup[10];
            Database.Objects.Add(real.itemLookup[10]);
            registered.SetValue(Plugin.Instance, false);

            Do("wait 0.1");

            Assert.Contains("Source item 'AntiZooka' not found in ItemDatabase", Log);
            // Only the copied item remains, so nothing was added.
            Assert.Single(Database.Objects);
        }
        finally
        {
            SingletonAsset<ItemDatabase>.Instance = real;
            registered.SetValue(Plugin.Instance, true);
        }
    }

    [Fact]
    public void ConfigReload_TakesNewValues_ThreeTenthsOfASecondAfterTheLastWrite()
    {
        string path = Plugin.Instance.Config.ConfigFilePath;
        FieldInfo changed = typeof(Plugin).GetField("_changed", BindingFlags.Instance | BindingFlags.NonPublic);
        void Save(Action write)
        {
            write();
            // Polls the private _changed flag every 10 ms for up to about 5 s, then waits 100 ms
            // more so the write is seen before timing starts.
            for (int waited = 0; waited < 5000 && !(bool)changed.GetValue(Plugin.Instance); waited += 10)
            {
                Thread.Sleep(10);
            }
            Thread.Sleep(100);
        }
        Save(() => File.WriteAllText(path, File.ReadAllText(path).Replace("Speed = 14", "Speed = 30")));

        // This wait is shorter than the reload delay, so the old speed of 14 must still hold.
        Do("wait 0.25");
        Assert.Equal(14f, Plugin.FlareSpeed.Value);
        Do("wait 0.1", "give 1");
        Fire();

        Assert.Equal(30f, Plugin.FlareSpeed.Value);
        // The new speed must show up as the flare's forward velocity, checked to 3 decimal places.
        Assert.Equal(30f, Flares.Single().GetComponent<UnityEngine.Rigidbody>().linearVelocity.z, 3);

        // An editor that saves by writing a new file and renaming it over the old one.
        Save(() =>
        {
            File.WriteAllText(path + ".tmp", File.ReadAllText(path).Replace("Camo = true", "Camo = false"));
            File.Move(path + ".tmp", path, true);
        });
        // 0.35 s is past the 0.3 s delay, so the renamed file must already be reloaded.
        Do("wait 0.35");
        Assert.False(Plugin.CamoEnabled.Value);
    }
}
