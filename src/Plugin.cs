/*
 * Turns the game's stock AntiZooka item into six launcher variants (silver and gold, each as
 * launcher, jumper and guided). It binds the settings, loads embedded textures, and reloads the
 * config file whenever it changes on disk. Each clone is registered in the item database at
 * runtime. A launcher is told apart by an integer variant stored in its item data, next to the
 * actor number of the client that created it. For players without the mod, two Harmony patches
 * work together. HeldLauncherPatch records the launcher each remote character holds, every frame.
 * RemoteShotPatch then checks each new sphere against that record and, when the sphere came from a
 * launcher this client created, fires a flare in its place and removes the sphere everywhere.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace DynamiteLauncher;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set first thing in Awake. The static patch classes use it to start coroutines, which only a
    /// MonoBehaviour instance can run.
    /// </summary>
    public static Plugin Instance { get; private set; } = null!;
    public static Texture2D Camo { get; private set; } = null!;
    public static Texture2D SilverAtlas { get; private set; } = null!;
    public static Texture2D SilverIcon { get; private set; } = null!;
    public static Texture2D GoldIcon { get; private set; } = null!;
    /// <summary>
    /// The prefab properties stay null until TryRegisterItems succeeds. Until then, code that reads
    /// them sees null.
    /// </summary>
    public static GameObject SilverPrefab { get; private set; } = null!;
    public static GameObject GoldPrefab { get; private set; } = null!;

    // The variant and the creator's actor number travel as item data.
    public const DataEntryKey VariantKey = (DataEntryKey)200;
    public const DataEntryKey CreatorKey = (DataEntryKey)201;
    /// <summary>
    /// Variant numbers run from 1 to 6. VariantOf returns 0 for anything without a variant entry,
    /// so 0 means a stock item.
    /// </summary>
    public const int SilverVariant = 1;
    public const int GoldVariant = 2;
    public const int JumpSilverVariant = 3;
    public const int JumpGoldVariant = 4;

    public const string SilverPrefabName = "DynamiteLauncher";
    public const string GoldPrefabName = "DynamiteLauncherGold";
    public const string JumpSilverPrefabName = "DynamiteJumper";
    public const string JumpGoldPrefabName = "DynamiteJumperGold";
    public static Texture2D CamoGreen { get; private set; } = null!;
    public static Texture2D JumpSilverIcon { get; private set; } = null!;
    public static Texture2D JumpGoldIcon { get; private set; } = null!;
    public static GameObject JumpSilverPrefab { get; private set; } = null!;
    public static GameObject JumpGoldPrefab { get; private set; } = null!;

    public const int GuidedSilverVariant = 5;
    public const int GuidedGoldVariant = 6;
    public const string GuidedSilverPrefabName = "DynamiteGuided";
    public const string GuidedGoldPrefabName = "DynamiteGuidedGold";
    public static Texture2D CamoBlue { get; private set; } = null!;
    public static Texture2D GuidedSilverIcon { get; private set; } = null!;
    public static Texture2D GuidedGoldIcon { get; private set; } = null!;
    public static GameObject GuidedSilverPrefab { get; private set; } = null!;
    public static GameObject GuidedGoldPrefab { get; private set; } = null!;

    /// <summary>
    /// The loot settings are host only, per their descriptions. A client's own values for them have
    /// no effect on synced loot.
    /// </summary>
    internal static ConfigEntry<bool> SpawnInLoot { get; private set; } = null!;
    internal static ConfigEntry<bool> EnableRareChestLoot { get; private set; } = null!;
    internal static ConfigEntry<Rarity> ChestLootRarity { get; private set; } = null!;
    internal static ConfigEntry<bool> EnableMagicalLoot { get; private set; } = null!;
    internal static ConfigEntry<bool> JumperEnableRareChestLoot { get; private set; } = null!;
    internal static ConfigEntry<Rarity> JumperChestLootRarity { get; private set; } = null!;
    internal static ConfigEntry<bool> JumperEnableMagicalLoot { get; private set; } = null!;
    internal static ConfigEntry<bool> GuidedEnableRareChestLoot { get; private set; } = null!;
    internal static ConfigEntry<Rarity> GuidedChestLootRarity { get; private set; } = null!;
    internal static ConfigEntry<bool> GuidedEnableMagicalLoot { get; private set; } = null!;
    public static ConfigEntry<int> GuidedSilverAmmo { get; private set; } = null!;
    public static ConfigEntry<bool> GuidedGoldInfiniteAmmo { get; private set; } = null!;
    public static ConfigEntry<int> GuidedCameraHeight { get; private set; } = null!;
    public static ConfigEntry<int> GuidedCameraBack { get; private set; } = null!;
    public static ConfigEntry<int> GuidedCameraBlendTime { get; private set; } = null!;
    public static ConfigEntry<int> GuidedTurnSpeed { get; private set; } = null!;
    public static ConfigEntry<int> GuidedTurnSmoothing { get; private set; } = null!;
    public static ConfigEntry<int> JumpSilverAmmo { get; private set; } = null!;
    public static ConfigEntry<bool> JumpGoldInfiniteAmmo { get; private set; } = null!;
    public static ConfigEntry<float> JumpLaunchSpeed { get; private set; } = null!;
    public static ConfigEntry<float> JumpBlastRange { get; private set; } = null!;
    public static ConfigEntry<float> JumpUpwardBias { get; private set; } = null!;
    /// <summary>
    /// Debounce window for config reloads. Each file event pushes the pending reload this many
    /// seconds into the future.
    /// </summary>
    private const float ReloadDelay = 0.3f;
    public static ConfigEntry<int> SilverAmmo { get; private set; } = null!;
    public static ConfigEntry<bool> GoldInfiniteAmmo { get; private set; } = null!;
    public static ConfigEntry<float> ChargeSpeedMultiplier { get; private set; } = null!;
    public static ConfigEntry<bool> DetonateOnRightClick { get; private set; } = null!;
    public static ConfigEntry<bool> ReplaceOthersShots { get; private set; } = null!;
    public static ConfigEntry<float> FlareSpeed { get; private set; } = null!;
    public static ConfigEntry<float> FlareLifetime { get; private set; } = null!;
    public static ConfigEntry<float> FlareRadius { get; private set; } = null!;
    public static ConfigEntry<float> FlareSpawnOffset { get; private set; } = null!;
    public static ConfigEntry<bool> FlareLit { get; private set; } = null!;
    public static ConfigEntry<string> FlareColorHex { get; private set; } = null!;
    public static ConfigEntry<float> ExplosionOffset { get; private set; } = null!;
    public static ConfigEntry<float> DynamiteDestroyDelay { get; private set; } = null!;
    public static ConfigEntry<bool> CamoEnabled { get; private set; } = null!;
    public static ConfigEntry<bool> SilverTrim { get; private set; } = null!;

    // Source asset in the game Resources the mod's prefab is spawned from
    internal const string SourcePrefabName = "AntiZooka";
    internal const string ItemsFolder = "0_Items/";
    internal const string DynamitePrefabName = "Dynamite";
    internal const string FlarePrefabName = "Flare";

    /// <summary>
    /// Watches only the plugin's own config file, in its own directory.
    /// </summary>
    private FileSystemWatcher? _configWatcher;
    /// <summary>
    /// Volatile because FileSystemWatcher raises its events on a thread-pool thread, while Update
    /// reads and clears the flag on Unity's main thread.
    /// </summary>
    private volatile bool _changed;
    /// <summary>
    /// A value of 0 means no reload is pending. Any positive value is the realtime at which
    /// Config.Reload should run.
    /// </summary>
    private float _reloadAt;
    /// <summary>
    /// Becomes true after registration succeeds, or when the source item is missing. Either way
    /// Update stops retrying.
    /// </summary>
    private bool _registered;

    /// <summary>
    /// The order matters. The config entries must exist before handlers attach to them, and before
    /// PatchAll, because the patches read ReplaceOthersShots.Value on their first run. A missing
    /// embedded texture throws inside LoadTextures and stops Awake before the watcher and the
    /// patches start.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        BindConfig();
        LoadTextures();
        // Both visual settings re-run CamoPatch.RefreshAll, so a toggle updates launchers that
        // already exist, not only new ones.
        CamoEnabled.SettingChanged += (_, _) => CamoPatch.RefreshAll();
        SilverTrim.SettingChanged += (_, _) => CamoPatch.RefreshAll();
        JumpBlast.Subscribe();
        StartConfigWatcher();
        new Harmony(MyPluginInfo.PLUGIN_GUID).PatchAll();
    }

    /// <summary>
    /// Three entries share the key "SilverAmmo" and two share "GoldInfiniteAmmo". They sit in
    /// different sections (Guided, Jumper, Ammo), so each is a separate setting.
    /// </summary>
    private void BindConfig()
    {
        SpawnInLoot = Config.Bind("Loot", "SpawnInLoot", false,
            "Host only. Master switch: while false, no launcher or jumper appears in world loot, whatever the settings below say.");
        EnableRareChestLoot = Config.Bind("Loot", "EnableRareChestLoot", false,
            "Host only. Add both launchers to ordinary luggage using ChestLootRarity.");
        ChestLootRarity = Config.Bind("Loot", "ChestLootRarity", Rarity.Uncommon,
            "Host only. Rarity of both launchers in ordinary luggage when EnableRareChestLoot is enabled.");
        EnableMagicalLoot = Config.Bind("Loot", "EnableMagicalLoot", false,
            "Host only. Add both launchers to statue rewards and ancient luggage as Mythic loot.");
        JumperEnableRareChestLoot = Config.Bind("Loot", "JumperEnableRareChestLoot", false,
            "Host only. Add both Dynamite Jumpers to ordinary luggage using JumperChestLootRarity.");
        JumperChestLootRarity = Config.Bind("Loot", "JumperChestLootRarity", Rarity.Uncommon,
            "Host only. Rarity of both Dynamite Jumpers in ordinary luggage when JumperEnableRareChestLoot is enabled.");
        JumperEnableMagicalLoot = Config.Bind("Loot", "JumperEnableMagicalLoot", false,
            "Host only. Add both Dynamite Jumpers to statue rewards and ancient luggage as Mythic loot.");
        GuidedEnableRareChestLoot = Config.Bind("Loot", "GuidedEnableRareChestLoot", false,
            "Host only. Add both Guided Dynamite Launchers to ordinary luggage using GuidedChestLootRarity.");
        GuidedChestLootRarity = Config.Bind("Loot", "GuidedChestLootRarity", Rarity.Uncommon,
            "Host only. Rarity of both Guided Dynamite Launchers in ordinary luggage when GuidedEnableRareChestLoot is enabled.");
        GuidedEnableMagicalLoot = Config.Bind("Loot", "GuidedEnableMagicalLoot", false,
            "Host only. Add both Guided Dynamite Launchers to statue rewards and ancient luggage as Mythic loot.");

        // The AcceptableValueRange keeps the value between 1 and 999 shots. This value applies
        // only to launchers spawned after it is set.
        GuidedSilverAmmo = Config.Bind("Guided", "SilverAmmo", 3,
            new ConfigDescription("Shots in the silver Guided Dynamite Launcher. Applies to newly spawned launchers.",
                new AcceptableValueRange<int>(1, 999)));
        GuidedGoldInfiniteAmmo = Config.Bind("Guided", "GoldInfiniteAmmo", true,
            "If false, the golden Guided Dynamite Launcher spends ammo like the silver one.");
        // The camera offsets are whole centimetres. For example, 30 means 0.3 m.
        GuidedCameraHeight = Config.Bind("Guided", "CameraHeightCm", 30,
            new ConfigDescription("How far above the flare axis the camera is mounted, in centimetres (fixed to the flare).",
                new AcceptableValueRange<int>(0, 3000)));
        GuidedCameraBack = Config.Bind("Guided", "CameraBackCm", 30,
            new ConfigDescription("How far behind the flare centre the camera is mounted, in centimetres (fixed to the flare).",
                new AcceptableValueRange<int>(0, 3000)));
        GuidedCameraBlendTime = Config.Bind("Guided", "CameraBlendMs", 400,
            new ConfigDescription("How long the camera takes to fly from your eyes onto the flare, in milliseconds.",
                new AcceptableValueRange<int>(50, 3000)));
        GuidedTurnSpeed = Config.Bind("Guided", "TurnSpeedPercent", 100,
            new ConfigDescription("Mouse steering strength in percent, on top of the game's mouse sensitivity setting.",
                new AcceptableValueRange<int>(10, 500)));
        GuidedTurnSmoothing = Config.Bind("Guided", "TurnSmoothing", 8,
            new ConfigDescription("How quickly steering follows the mouse. Lower is smoother but laggier.",
                new AcceptableValueRange<int>(1, 60)));

        JumpSilverAmmo = Config.Bind("Jumper", "SilverAmmo", 3,
            new ConfigDescription("Shots in the silver Dynamite Jumper. Applies to newly spawned jumpers.",
                new AcceptableValueRange<int>(1, 999)));
        JumpGoldInfiniteAmmo = Config.Bind("Jumper", "GoldInfiniteAmmo", true,
            "If false, the gold Dynamite Jumper spends ammo like the silver one.");
        // With the defaults, a blast gives up to 120 m/s at point-blank range. The push fades over
        // the 6 m blast range, per the descriptions.
        JumpLaunchSpeed = Config.Bind("Jumper", "LaunchSpeed", 120f,
            new ConfigDescription("Speed in m/s the blast gives at point-blank range; it fades with distance.",
                new AcceptableValueRange<float>(0f, 300f)));
        JumpBlastRange = Config.Bind("Jumper", "BlastRange", 6f,
            new ConfigDescription("Radius of the blast; the push fades with distance.",
                new AcceptableValueRange<float>(0.5f, 30f)));
        JumpUpwardBias = Config.Bind("Jumper", "UpwardBias", 0.7f,
            new ConfigDescription("Extra upward component of the push. 0 pushes straight away from the blast point.",
                new AcceptableValueRange<float>(0f, 5f)));

        SilverAmmo = Config.Bind("Ammo", "SilverAmmo", 3,
            new ConfigDescription("Shots in the silver launcher. Applies to newly spawned launchers; the host's value matters for synced items.",
                new AcceptableValueRange<int>(1, 999)));
        GoldInfiniteAmmo = Config.Bind("Ammo", "GoldInfiniteAmmo", true,
            "If false, the gold launcher spends ammo like the silver one.");
        ChargeSpeedMultiplier = Config.Bind("Launcher", "ChargeSpeedMultiplier", 1f,
            new ConfigDescription("Charge speed for both launcher variants. 1 keeps the stock speed; 2 charges twice as fast.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        DetonateOnRightClick = Config.Bind("Launcher", "DetonateOnRightClick", true,
            "Right mouse button detonates all flares in flight fired from the launcher you hold.");
        // Only launchers this client created qualify, and only while this client is in the same
        // room. RemoteShotPatch checks the creator actor number to enforce this.
        ReplaceOthersShots = Config.Bind("Launcher", "ReplaceOthersShots", false,
            "Launchers you created: when a player without the mod fires one, replace their anti-gravity sphere with the flare (you must be in the room).");

        FlareSpeed = Config.Bind("Flare", "Speed", 14f,
            new ConfigDescription("Flare flight speed, m/s.", new AcceptableValueRange<float>(1f, 200f)));
        FlareLifetime = Config.Bind("Flare", "LifetimeSeconds", 25f,
            new ConfigDescription("The flare is deleted after this many seconds without hitting anything.",
                new AcceptableValueRange<float>(1f, 600f)));
        FlareRadius = Config.Bind("Flare", "CollisionRadius", 0.12f,
            new ConfigDescription("Sphere-cast radius used to detect obstacles.", new AcceptableValueRange<float>(0.01f, 2f)));
        FlareSpawnOffset = Config.Bind("Flare", "SpawnOffset", 0.6f,
            "Distance in front of the muzzle where the flare appears.");
        FlareLit = Config.Bind("Flare", "Lit", true,
            "Fire a lit, glowing flare. If false, the flare flies unlit.");
        // Stored as a raw string. The setting does not validate the hex format itself.
        FlareColorHex = Config.Bind("Flare", "ColorHex", "#FF1A1A",
            "Flare light color as HTML hex, e.g. #FF1A1A.");

        ExplosionOffset = Config.Bind("Explosion", "OffsetFromSurface", 0.3f,
            "How far from the hit surface (along its normal) the dynamite explodes.");
        DynamiteDestroyDelay = Config.Bind("Explosion", "DynamiteDestroyDelaySeconds", 0.2f,
            "Time before the exploded dynamite object is removed.");
        SilverTrim = Config.Bind("Visual", "SilverTrim", true,
            "Silver stars/outline/frame on the silver launcher (local only); gold launcher keeps the original gold.");
        CamoEnabled = Config.Bind("Visual", "Camo", true, "Red camo on the launcher barrel (local only).");
    }

    /// <summary>
    /// The three camo textures go through LoadCamo, which sets tiling and compression. The atlas
    /// and the icons are left as plain uncompressed textures.
    /// </summary>
    private void LoadTextures()
    {
        Camo = LoadCamo("camo_red.png");
        CamoGreen = LoadCamo("camo_green.png");
        CamoBlue = LoadCamo("camo_blue.png");
        SilverAtlas = LoadTexture("silver_atlas.png");
        GuidedSilverIcon = LoadTexture("icon_blue_silver.png");
        GuidedGoldIcon = LoadTexture("icon_blue_gold.png");
        JumpSilverIcon = LoadTexture("icon_jump_silver.png");
        JumpGoldIcon = LoadTexture("icon_jump_gold.png");
        SilverIcon = LoadTexture("icon_silver.png");
        GoldIcon = LoadTexture("icon_gold.png");
    }

    /// <summary>
    /// Changed, Created and Renamed only raise a flag. The reload happens later in Update on the
    /// main thread, so editors that save by writing a temp file and renaming it still trigger a
    /// reload. Deletions are not watched.
    /// </summary>
    private void StartConfigWatcher()
    {
        _configWatcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath)!, Path.GetFileName(Config.ConfigFilePath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
            EnableRaisingEvents = true
        };
        _configWatcher.Changed += (_, _) => _changed = true;
        _configWatcher.Created += (_, _) => _changed = true;
        _configWatcher.Renamed += (_, _) => _changed = true;
    }

    /// <summary>
    /// Undoes the JumpBlast subscription and stops the watcher, so no file events arrive after the
    /// plugin is gone.
    /// </summary>
    private void OnDestroy()
    {
        JumpBlast.Unsubscribe();
        _configWatcher?.Dispose();
    }

    /// <summary>
    /// Repeat wrap lets UVs outside 0..1 tile the camo pattern across the barrel. Compress(true)
    /// asks for high-quality compression. It must run after LoadImage has filled the pixels.
    /// </summary>
    private static Texture2D LoadCamo(string fileName)
    {
        Texture2D texture = LoadTexture(fileName);
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.Compress(true);
        return texture;
    }

    /// <summary>
    /// Embedded resource names carry the assembly's namespace prefix. For example, "camo_red.png"
    /// is looked up as "DynamiteLauncher.camo_red.png". A missing resource throws
    /// FileNotFoundException.
    /// </summary>
    private static Texture2D LoadTexture(string fileName)
    {
        using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("DynamiteLauncher." + fileName)
            ?? throw new FileNotFoundException("Embedded texture not found.", fileName);
        using MemoryStream buffer = new();
        stream.CopyTo(buffer);
        // The 2x2 size is only a placeholder. LoadImage replaces it with the image's real
        // dimensions and pixels.
        Texture2D texture = new(2, 2);
        ImageConversion.LoadImage(texture, buffer.ToArray());
        return texture;
    }

    /// <summary>
    /// Example of the debounce: a file event at realtime 10.0 sets _reloadAt to 10.3. A second
    /// event at 10.2 pushes it to 10.5, so a single reload runs on the first frame at or after
    /// 10.5. Realtime is used so that game pauses or timeScale changes don't delay the reload.
    /// </summary>
    private void Update()
    {
        if (_changed)
        {
            _changed = false;
            _reloadAt = Time.realtimeSinceStartup + ReloadDelay;
        }
        if (_reloadAt > 0f && Time.realtimeSinceStartup >= _reloadAt)
        {
            _reloadAt = 0f;
            Config.Reload();
        }
        // Called every frame until it succeeds. The item database may still be empty during the
        // first frames.
        if (!_registered)
        {
            TryRegisterItems();
        }
    }

    /// <summary>
    /// Returns 0 for a null item, an item without data, or an item with no variant entry. Callers
    /// treat 0 as not one of this mod's launchers.
    /// </summary>
    public static int VariantOf(Item? item)
    {
        return item != null && item.data != null && item.data.TryGetDataEntry(VariantKey, out IntItemData data) ? data.Value : 0;
    }

    // Spawns a networked launcher straight into the local character's hand.
    public static void GiveLauncher(int variant)
    {
        // Does nothing without a local character or outside a Photon room, since
        // PhotonNetwork.Instantiate needs a room.
        Character character = Character.localCharacter;
        if (character == null || !PhotonNetwork.InRoom)
        {
            return;
        }
        // Spawns the stock AntiZooka resource path, "0_Items/AntiZooka", not a registered clone.
        // The variant comes from the item data written next.
        GameObject instance = PhotonNetwork.Instantiate(ItemsFolder + SourcePrefabName, character.Center, Quaternion.identity);
        Item item = instance.GetComponent<Item>();
        InitializeLauncher(item, variant);
        // Pickup is requested for the local character's PhotonView, so the new item lands in that
        // character's hand.
        item.RequestPickup(character.GetComponent<PhotonView>());
    }

    // Runs on the owner when the item is instantiated. The creator number lets
    // the creating client recognise shots fired from its launchers.
    internal static void InitializeLauncher(Item item, int variant)
    {
        // GetData creates the entry if it is absent. The writes go into item.data, which the RPC
        // below then broadcasts.
        item.GetData<IntItemData>(VariantKey).Value = variant;
        item.GetData<IntItemData>(CreatorKey).Value = PhotonNetwork.LocalPlayer.ActorNumber;
        // The stock Fuel entry serves as the ammo counter. HasData must be true, or the value is
        // treated as unset.
        OptionableIntItemData ammo = item.GetData<OptionableIntItemData>(DataEntryKey.Fuel);
        ammo.HasData = true;
        ammo.Value = Variants.Ammo(variant);
        item.GetData<FloatItemData>(DataEntryKey.ItemFuel).Value = 1f;
        // Sends the whole data set to all clients, the sender included. This is how the variant
        // and creator reach players who did not spawn the item, and it must follow all the writes
        // above.
        item.GetComponent<PhotonView>().RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
    }

    private void TryRegisterItems()
    {
        ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
        // Returns quietly and retries next frame while the database is missing or its lookup table
        // is empty.
        if (database == null || database.itemLookup.Count == 0)
        {
            return;
        }
        // Looks up the source by GameObject name, not by item ID.
        Item? source = null;
        foreach (Item item in database.Objects)
        {
            if (item != null && item.gameObject.name == SourcePrefabName)
            {
                source = item;
                break;
            }
        }
        if (source == null)
        {
            // Logs the error and gives up for good, since the database is not expected to change
            // its contents later.
            Logger.LogError("Source item 'AntiZooka' not found in ItemDatabase");
            _registered = true;
            return;
        }

        // Starts from the highest existing ID, so every ++nextId below lands above all stock
        // items. For example, if the highest key is 120, the variants get 121 to 126 in call
        // order: gold 121, silver 122, jump gold 123, jump silver 124, guided gold 125, guided
        // silver 126.
        ushort nextId = 0;
        foreach (ushort key in database.itemLookup.Keys)
        {
            nextId = key > nextId ? key : nextId;
        }
        // An inactive holder keeps the clones below from running Item.Awake.
        GameObject holder = new("DynamiteLauncherTemplates");
        holder.SetActive(false);
        // Keeps the template clones alive across scene loads, because the database keeps
        // references to them.
        DontDestroyOnLoad(holder);
        GoldPrefab = RegisterVariant(database, source, holder, GoldVariant, ++nextId, LauncherText.GoldNames, LauncherText.GoldDescriptions);
        SilverPrefab = RegisterVariant(database, source, holder, SilverVariant, ++nextId, LauncherText.SilverNames, LauncherText.SilverDescriptions);
        JumpGoldPrefab = RegisterVariant(database, source, holder, JumpGoldVariant, ++nextId, LauncherText.JumpGoldNames, LauncherText.JumpGoldDescriptions);
        JumpSilverPrefab = RegisterVariant(database, source, holder, JumpSilverVariant, ++nextId, LauncherText.JumpSilverNames, LauncherText.JumpSilverDescriptions);
        GuidedGoldPrefab = RegisterVariant(database, source, holder, GuidedGoldVariant, ++nextId, LauncherText.GuidedGoldNames, LauncherText.GuidedGoldDescriptions);
        GuidedSilverPrefab = RegisterVariant(database, source, holder, GuidedSilverVariant, ++nextId, LauncherText.GuidedSilverNames, LauncherText.GuidedSilverDescriptions);
        _registered = true;
    }

    /// <summary>
    /// Clones the source under the inactive holder, then renames and retunes the clone. It writes
    /// localized name and description rows for the variant's text key, and adds the item to both
    /// the database's runtime entries and its ID lookup.
    /// </summary>
    private GameObject RegisterVariant(ItemDatabase database, Item source, GameObject holder, int variant,
        ushort id, string[] names, string[] descriptions)
    {
        GameObject prefab = Instantiate(source.gameObject, holder.transform);
        string prefabName = Variants.PrefabName(variant);
        string textKey = Variants.TextKey(variant);
        prefab.name = prefabName;
        Item item = prefab.GetComponent<Item>();
        if (prefab.TryGetComponent(out LootData loot))
        {
            // SpawnPool.None takes the clone out of every pool it inherited from the source.
            // useOtherItemForSpawningValidity points the clone at the source item.
            loot.spawnLocations = SpawnPool.None;
            loot.useOtherItemForSpawningValidity = source.gameObject;
        }
        // totalUses uses the same Variants.Ammo value that InitializeLauncher writes into the ammo
        // data.
        item.totalUses = Variants.Ammo(variant);
        item.itemID = id;
        item.UIData.itemName = textKey;
        item.UIData.icon = Variants.Icon(variant);
        // Each row is replaced with a new list copied from the given array, so later edits to the
        // array don't reach the table.
        LocalizedText.mainTable[LocalizedText.GetNameIndex(textKey)] = new List<string>(names);
        LocalizedText.mainTable[LocalizedText.GetDescriptionIndex(textKey)] = new List<string>(descriptions);
        database.AddRuntimeEntry(item);
        database.itemLookup[id] = item;
        return prefab;
    }

    /// <summary>
    /// Must be run with StartCoroutine on a MonoBehaviour. It spawns a networked Dynamite at the
    /// point, makes every client run RPC_Explode on it, and removes it after DynamiteDestroyDelay
    /// seconds.
    /// </summary>
    public IEnumerator ExplodeDynamite(Vector3 position)
    {
        GameObject dynamite = PhotonNetwork.Instantiate(ItemsFolder + DynamitePrefabName, position, Quaternion.identity);
        dynamite.GetComponent<PhotonView>().RPC("RPC_Explode", RpcTarget.All);
        yield return new WaitForSeconds(DynamiteDestroyDelay.Value);
        // Unity's null check is false if the object was already destroyed during the wait, which
        // avoids destroying it twice.
        if (dynamite != null)
        {
            PhotonNetwork.Destroy(dynamite);
        }
    }
}

// When a player without the mod fires a launcher this client created, their
// sphere is replaced with a flare.
[HarmonyPatch(typeof(AntiSphere), "FixedUpdate")]
public static class RemoteShotPatch
{
    /// <summary>
    /// A marker component. FixedUpdate runs every physics step, and this marker limits each sphere
    /// to one check.
    /// </summary>
    private class Checked : MonoBehaviour;

    /// <summary>
    /// What a remote character held at its last frame. Muzzle and Time let a later sphere be traced
    /// back to that launcher.
    /// </summary>
    private class Snapshot
    {
        public Item Item = null!;
        public int Variant;
        public bool IsCreator;
        public Vector3 Muzzle;
        public float Time;
    }

    /// <summary>
    /// Keyed by character. Each frame a remote character holds a launcher, Remember replaces its
    /// entry.
    /// </summary>
    private static readonly Dictionary<Character, Snapshot> Held = new();
    /// <summary>
    /// 204 is the event code PUN uses for its own destroy event. The payload below follows PUN's
    /// format, with the view ID under key 0.
    /// </summary>
    private const byte DestroyEventCode = 204;
    private const int DestroyResends = 4;
    private const float DestroyResendDelay = 0.4f;
    /// <summary>
    /// A snapshot older than 2 seconds is ignored. The launcher may no longer be in hand.
    /// </summary>
    private const float HeldMemory = 2f;

    /// <summary>
    /// Runs before each AntiSphere.FixedUpdate. Only the first call per sphere does any work. The
    /// marker is added before the ownership check, so spheres this client owns are also never
    /// examined again.
    /// </summary>
    private static void Prefix(AntiSphere __instance)
    {
        if (!Plugin.ReplaceOthersShots.Value || __instance.GetComponent<Checked>() != null)
        {
            return;
        }
        __instance.gameObject.AddComponent<Checked>();
        PhotonView view = __instance.GetComponent<PhotonView>();
        // A sphere this client owns came from its own shot, so it is left alone.
        if (view == null || view.IsMine)
        {
            return;
        }
        foreach (Character character in Character.AllCharacters)
        {
            // Finds the character owned by the sphere's owner that has a recent snapshot.
            // Characters that fail the test are skipped.
            if (character.photonView.Owner != view.Owner
                || !Held.TryGetValue(character, out Snapshot snapshot)
                || Time.time - snapshot.Time > HeldMemory)
            {
                continue;
            }
            // The shooter held a mod launcher this client did not create. The sphere stays, and
            // the search ends.
            if (!snapshot.IsCreator)
            {
                return;
            }
            // Aim from the muzzle toward where the sphere appeared; fall back
            // to the bearer's facing when the two coincide.
            Vector3 toward = __instance.transform.position - snapshot.Muzzle;
            // 0.01 squared magnitude is a distance of 0.1 m. Closer than that, the direction would
            // be unreliable, so the bearer's forward is used. The flare starts at the recorded
            // muzzle.
            ShootPatch.Launch(snapshot.Item, snapshot.Variant, snapshot.Muzzle,
                toward.sqrMagnitude > 0.01f ? toward.normalized : character.transform.forward, false);
            DestroyRemote(view);
            return;
        }
    }

    // Called after Character.Update for remote characters; records the
    // launcher they hold.
    internal static void Remember(Character character)
    {
        Item item = character.data.currentItem;
        if (item == null)
        {
            return;
        }
        int variant = Plugin.VariantOf(item);
        if (variant == 0)
        {
            return;
        }
        Held[character] = new Snapshot
        {
            Item = item,
            Variant = variant,
            IsCreator = IsCreator(item),
            Muzzle = item.GetComponent<Action_RaycastSpawnSomething>().rayOrigin.position,
            Time = Time.time
        };
    }

    /// <summary>
    /// True only when the item's creator entry matches this client's actor number. An item without
    /// the entry counts as not created here.
    /// </summary>
    private static bool IsCreator(Item item)
    {
        return item.data.TryGetDataEntry(Plugin.CreatorKey, out IntItemData creator)
            && creator.Value == PhotonNetwork.LocalPlayer.ActorNumber;
    }

    /// <summary>
    /// PhotonNetwork.Destroy works on objects this client owns, so it handles those directly. For
    /// others, the local copy is removed at once and the other clients are asked to remove theirs.
    /// </summary>
    private static void DestroyRemote(PhotonView view)
    {
        if (view.IsMine)
        {
            PhotonNetwork.Destroy(view.gameObject);
            return;
        }
        Plugin.Instance.StartCoroutine(SendDestroyRepeatedly(view.ViewID));
        UnityEngine.Object.Destroy(view.gameObject);
    }

    // Asks the other clients to remove the object, resending the request a few times.
    private static IEnumerator SendDestroyRepeatedly(int viewId)
    {
        ExitGames.Client.Photon.Hashtable data = new() { [(byte)0] = viewId };
        for (int i = 0; i < DestroyResends; i++)
        {
            PhotonNetwork.NetworkingClient.OpRaiseEvent(DestroyEventCode, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            yield return new WaitForSeconds(DestroyResendDelay);
        }
    }
}

// Runs after the game's own Character.Update.
[HarmonyPatch(typeof(Character), "Update")]
internal static class HeldLauncherPatch
{
    /// <summary>
    /// Runs only while ReplaceOthersShots is on and only for remote characters. The local player's
    /// own shots never need replacing.
    /// </summary>
    private static void Postfix(Character __instance)
    {
        if (Plugin.ReplaceOthersShots.Value && !__instance.IsLocal)
        {
            RemoteShotPatch.Remember(__instance);
        }
    }
}
