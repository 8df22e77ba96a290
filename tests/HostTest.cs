using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamiteLauncher.Tests;

/// <summary>
/// Loads the plug-in once for the whole run, through the example host, and puts the world back between tests:
/// nothing held or in flight, players standing where they started, every setting at its default.
/// </summary>
public abstract class HostTest
{
    protected static readonly StringWriter Output = new();

    static HostTest()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "dynamite-tests-" + Guid.NewGuid(), "config");
        Console.SetOut(Output);
        Host.Start();
    }

    protected HostTest()
    {
        foreach (PropertyInfo property in typeof(Plugin).GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(ConfigEntry<>)))
        {
            object entry = property.GetValue(null);
            property.PropertyType.GetProperty("Value").SetValue(entry, property.PropertyType.GetProperty("DefaultValue").GetValue(entry));
        }
        PhotonNetwork.InRoom = true;
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        RunSettings.SetValue(RunSettings.SETTINGTYPE.WeaponDynamite, 0);
        Character.observedCharacter = Me;
        foreach (Component leftover in Flares.Concat<Component>(Object.FindObjectsOfType<Peak.AntiSphere>()))
        {
            Object.DestroyImmediate(leftover.gameObject);
        }
        // Lets the last test's coroutines (dynamite removal, destroy resends, pushes) run out.
        EngineLoop.Run(2f);
        foreach (Character character in Character.AllCharacters)
        {
            character.data = new CharacterData();
            character.input = new CharacterInput();
            character.refs.movement.CapFallDamage(0f, -1f);
            foreach (Bodypart part in character.refs.ragdoll.partList)
            {
                part.Rig.position = new Vector3(character == Me ? 0f : 3f, part.standHeight, 0f);
                part.Rig.linearVelocity = Vector3.zero;
            }
        }
        EngineLoop.Step();
        Output.GetStringBuilder().Clear();
    }

    protected static Character Me => Character.localCharacter;

    protected static Item Held => Me.data.currentItem;

    protected static FlareProjectile[] Flares => Object.FindObjectsOfType<FlareProjectile>();

    protected static string Log => Output.ToString();

    protected static void Do(params string[] lines)
    {
        foreach (string line in lines)
        {
            Host.Execute(line);
        }
    }

    /// <summary>Holds the primary button past the stock charge time, then lets go.</summary>
    protected static void Fire() => Do("press primary", "wait 1.05", "release primary");

    protected static int Uses(Item item) => item.GetData<OptionableIntItemData>(DataEntryKey.Fuel).Value;

    /// <summary>An ordinary Anti-Zooka in the local player's hand.</summary>
    protected static Item GiveOrdinary()
    {
        Item item = PhotonNetwork.Instantiate("0_Items/AntiZooka", Me.Center, Quaternion.identity).GetComponent<Item>();
        item.RequestPickup(Me.photonView);
        return item;
    }

    protected static int Count(string text) => Log.Split(text).Length - 1;
}
