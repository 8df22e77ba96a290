// The example host: it does BepInEx's and the game's part around the plug-in. It builds the stand-in world, loads
// Plugin as BepInEx does (a GameObject with Plugin added), runs the frame loop and turns typed commands into the
// player's input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DynamiteLauncher;
using ExitGames.Client.Photon;
using Peak;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// Holds no state of its own: Me reads Character.localCharacter on each use, so every command acts
/// on whichever character is local at that moment.
/// </summary>
public static class Host
{
    /// <summary>
    /// Printed once at start, again for any command that matches no case, and after a caught error.
    /// </summary>
    private const string Usage = "commands: give <1-6> | press|release primary|secondary | look <x> <y> | wait <seconds> | "
        + "loot <pool> <rolls> | remote give <variant> | remote fire | remote blast <x> <y> <z> | room off | lang <index> | state";

    private static Character Me => Character.localCharacter;

    public static void Main()
    {
        Start();
        Console.WriteLine(Usage);
        // The loop ends when ReadLine returns null, that is, at the end of the input.
        for (string line; (line = Console.ReadLine()) != null;)
        {
            Execute(line);
        }
    }

    /// <summary>Builds the world, loads the plug-in and runs its first frame.</summary>
    public static void Start()
    {
        // The world is built before Plugin is added. One frame is then stepped, so the plug-in has
        // run a frame before the first command arrives.
        GameWorld.Build();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        EngineLoop.Step();
    }

    public static void Execute(string line)
    {
        // Repeated spaces give no empty words. An empty line leaves a empty, so the switch sees
        // ("", 0) and prints the usage.
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Console.WriteLine("> " + line);
        try
        {
            // The command word and the word count are matched together, so "give 2 3" is ("give",
            // 3), which matches no case and prints the usage.
            switch (a.Length > 0 ? a[0] : "", a.Length)
            {
                case ("give", 2):
                    Plugin.GiveLauncher(int.Parse(a[1]));
                    break;
                case ("press" or "release", 2) when a[1] is "primary" or "secondary":
                    Button(a[1] == "primary", a[0] == "press");
                    break;
                // Returns without stepping a frame. The character's update adds lookInput to the
                // look values every frame and never clears it, so "look 1 0" followed by "wait 1"
                // keeps turning one degree per frame until another look command.
                case ("look", 3):
                    Me.input.lookInput = new Vector2(Number(a[1]), Number(a[2]));
                    return;
                case ("wait", 2):
                    // Runs the frames itself, so no extra frame follows.
                    EngineLoop.Run(Number(a[1]));
                    return;
                case ("loot", 3):
                    // An unknown pool name makes Enum.Parse throw an ArgumentException, and a bad
                    // roll count makes int.Parse throw a FormatException. The catch below reports
                    // either one.
                    List<GameObject> spawned = Loot(Enum.Parse<SpawnPool>(a[1]), int.Parse(a[2]));
                    // Grouping by Name lists variant launchers under their prefab names. Sorting
                    // by key gives the same order on every run.
                    foreach (IGrouping<string, GameObject> group in spawned.GroupBy(Name).OrderBy(g => g.Key))
                    {
                        Console.WriteLine($"{group.Key}: {group.Count()}");
                    }
                    // The counted loot is destroyed straight away, so the room is not left filled
                    // by a test roll.
                    spawned.ForEach(Object.Destroy);
                    break;
                case ("remote", 3) when a[1] == "give":
                    Plugin.GiveLauncher(int.Parse(a[2]));
                    // The launcher is first given to the local player, then taken out of the local
                    // hand and picked up by the remote character. If no item was given, given is
                    // null and nothing is picked up.
                    Item given = Me.data.currentItem;
                    Me.data.currentItem = null;
                    given?.RequestPickup(GameWorld.Remote.photonView);
                    break;
                case ("remote", 2) when a[1] == "fire":
                    // Throws a NullReferenceException when the remote character holds nothing. The
                    // catch reports this as "cannot do that now".
                    Action_RaycastSpawnSomething action = GameWorld.Remote.data.currentItem.GetComponent<Action_RaycastSpawnSomething>();
                    PhotonNetwork.InstantiateFromRemote(action.prefabToSpawn.name, action.Target(), Quaternion.identity);
                    break;
                case ("remote", 5) when a[1] == "blast":
                    // Delivers a raw Photon event with code 77 and the three coordinates, marked
                    // as sent by the remote player.
                    PhotonNetwork.NetworkingClient.Receive(new EventData
                    {
                        Code = 77, CustomData = new[] { Number(a[2]), Number(a[3]), Number(a[4]) }, Sender = PhotonNetwork.RemotePlayer.ActorNumber,
                    });
                    break;
                case ("room", 2) when a[1] == "off":
                    PhotonNetwork.InRoom = false;
                    return;
                case ("lang", 2):
                    // The cast does no range check, so an index outside the enum gives an
                    // undefined Language value rather than an error.
                    LocalizedText.CURRENT_LANGUAGE = (LocalizedText.Language)int.Parse(a[1]);
                    break;
                case ("state", 1):
                    State();
                    return;
                default:
                    Console.WriteLine(Usage);
                    return;
            }
            // The command takes effect in the next frame, as input would.
            EngineLoop.Step();
        }
        catch (Exception e) when (e is FormatException or ArgumentException or NullReferenceException)
        {
            Console.WriteLine($"cannot do that now ({e.Message}); {Usage}");
        }
    }

    /// <summary>The game's roll of a pool, once per roll, with each pick spawned as room loot.</summary>
    public static List<GameObject> Loot(SpawnPool pool, int rolls)
    {
        List<GameObject> spawned = [];
        for (int i = 0; i < rolls; i++)
        {
            foreach (GameObject pick in LootData.GetRandomItems(pool, 1))
            {
                spawned.Add(PhotonNetwork.InstantiateItemRoom(pick.name, Me.Center + Vector3.forward * 2f, Quaternion.identity));
            }
        }
        return spawned;
    }

    private static void Button(bool primary, bool pressed)
    {
        CharacterInput input = Me.input;
        // A press gives (true, true, false) and a release gives (false, false, true). The
        // character update clears the pressed and released flags after one frame, but
        // usePrimaryIsPressed stays set until the release, so the primary cast keeps charging
        // while the button is held.
        if (primary)
        {
            (input.usePrimaryWasPressed, input.usePrimaryIsPressed, input.usePrimaryWasReleased) = (pressed, pressed, !pressed);
        }
        else
        {
            (input.useSecondaryWasPressed, input.useSecondaryWasReleased) = (pressed, !pressed);
        }
    }

    /// <summary>
    /// The invariant culture makes "0.5" parse the same way whatever the machine's locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// A variant launcher shows its prefab name. Any other item's name loses the "(Clone)" that
    /// instantiation adds, so "Flare(Clone)" becomes "Flare".
    /// </summary>
    private static string Name(GameObject item) =>
        Plugin.VariantOf(item.GetComponent<Item>()) is var variant and not 0 ? Variants.PrefabName(variant) : item.name.Replace("(Clone)", "");

    private static void State()
    {
        foreach (Character character in Character.AllCharacters)
        {
            // The velocity shown is that of part 0, the same part whose position Center reports.
            Console.WriteLine($"{character.name}: at {character.Center}, velocity {character.refs.ragdoll.partList[0].Rig.linearVelocity}, "
                + $"injury {character.data.injury:F2}, fall damage capped for {character.refs.movement.FallDamageCapLeft:F1} s");
        }
        Item item = Me.data.currentItem;
        if (item != null)
        {
            Material[] looks = item.mainRenderer.sharedMaterials;
            // The uses shown come from the Fuel data once a use has set it, and from totalUses
            // before that.
            item.data.TryGetDataEntry(DataEntryKey.Fuel, out OptionableIntItemData uses);
            Console.WriteLine($"held: {LocalizedText.GetText(LocalizedText.GetNameIndex(item.UIData.itemName))} (variant {Plugin.VariantOf(item)}), "
                + $"uses {(uses is { HasData: true } ? uses.Value : item.totalUses)}, shootable {item.UIData.isShootable}, "
                + $"barrel {Texture(looks[0].mainTexture)}, trim {Texture(looks[1].mainTexture)}");
        }
        foreach (FlareProjectile flare in Object.FindObjectsOfType<FlareProjectile>())
        {
            Light light = flare.GetComponentInChildren<Light>(true);
            Console.WriteLine($"flare: at {flare.transform.position}, velocity {flare.GetComponent<Rigidbody>().linearVelocity}, "
                + $"lit {light.enabled} #{ColorUtility.ToHtmlStringRGB(light.color)}, sound volume {flare.GetComponent<AudioSource>().volume:F2}");
        }
        Transform view = MainCamera.instance.transform;
        Console.WriteLine($"camera: at {view.position}, looking {view.forward}");
        GUIManager gui = GUIManager.instance;
        // An inactive prompt is printed as an empty string.
        Console.WriteLine($"prompts: \"{(gui.itemPromptMain.gameObject.activeSelf ? gui.itemPromptMain.text : "")}\", "
            + $"\"{(gui.itemPromptSecondary.gameObject.activeSelf ? gui.itemPromptSecondary.text : "")}\"");
    }

    /// <summary>
    /// The plug-in's own textures are named by setting. Any other texture shows its own name.
    /// </summary>
    private static string Texture(Texture texture) =>
        texture == Plugin.Camo ? "camo_red" : texture == Plugin.CamoGreen ? "camo_green" : texture == Plugin.CamoBlue ? "camo_blue"
        : texture == Plugin.SilverAtlas ? "silver_atlas" : texture.name;
}
