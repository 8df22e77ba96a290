// Stand-in for the game's systems: the item database, loot tables and weighted rolls, run settings, the localisation
// table, the item prompts of the GUI, and the player's settings and input scheme.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace Zorro.Core
{
    public static class SingletonAsset<T> where T : class
    {
        public static T Instance;
    }
}

namespace Zorro.Settings
{
    public enum OffOnMode
    {
        OFF,
    }
}

namespace Zorro.ControllerSupport
{
    public enum InputScheme
    {
        KeyboardMouse,
    }

    public static class InputHandler
    {
        public static InputScheme CurrentScheme;

        public static InputScheme GetCurrentUsedInputScheme() => CurrentScheme;
    }
}

public class ItemDatabase
{
    public Dictionary<ushort, Item> itemLookup = new();
    public List<Item> Objects = [];

    public void AddRuntimeEntry(Item item) => Objects.Add(item);
}

[Flags]
public enum SpawnPool
{
    None = 0,
    Luggage = 1 << 0,
    Chest = 1 << 1,
    SpiritVessel = 1 << 2,
    CommonCabinet = 1 << 3,
    Crate = 1 << 4,
    Gift = 1 << 5,
    Box = 1 << 6,
    CoffinIsland_Backpack = 1 << 7,
    Tent = 1 << 8,
    Preset_Gear = 1 << 9,
    Preset_Luggage = 1 << 10,
    WeaponsCache = 1 << 11,
}

public enum Rarity
{
    Common,
    Uncommon,
    Rare,
    Legendary,
    Mythic,
}

public static class RunSettings
{
    private static readonly Dictionary<SETTINGTYPE, int> Values = new();

    public enum SETTINGTYPE
    {
        WeaponDynamite,
    }

    public static int GetValue(SETTINGTYPE type, bool isOffline) => Values.TryGetValue(type, out int value) ? value : 0;

    /// <summary>Stand-in only: the run's settings as the host chose them.</summary>
    public static void SetValue(SETTINGTYPE type, int value) => Values[type] = value;
}

public class LootData : MonoBehaviour
{
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;
    public static Dictionary<Rarity, int> RarityWeights = new()
    {
        [Rarity.Common] = 100,
        [Rarity.Uncommon] = 50,
        [Rarity.Rare] = 30,
        [Rarity.Legendary] = 15,
        [Rarity.Mythic] = 5,
    };
    private static readonly System.Random Random = new(1);

    public SpawnPool spawnLocations;
    public GameObject useOtherItemForSpawningValidity;
    public Rarity Rarity;

    /// <summary>Builds each pool's table of item ID to weight from the loot data of the database's items.</summary>
    public static void PopulateLootData()
    {
        AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        foreach (SpawnPool pool in Enum.GetValues(typeof(SpawnPool)))
        {
            AllSpawnWeightData[pool] = new Dictionary<ushort, int>();
            foreach (Item item in SingletonAsset<ItemDatabase>.Instance.Objects)
            {
                if (pool != SpawnPool.None && item.TryGetComponent(out LootData loot) && loot.spawnLocations.HasFlag(pool))
                {
                    AllSpawnWeightData[pool][item.itemID] = RarityWeights[loot.Rarity];
                }
            }
        }
    }

    /// <summary>Picks items by weight from the pool's table, or from the WeaponsCache table when that run setting
    /// is 1.</summary>
    public static List<GameObject> GetRandomItems(SpawnPool spawnPool, int count)
    {
        if (AllSpawnWeightData == null)
        {
            PopulateLootData();
        }
        SpawnPool pool = RunSettings.GetValue(RunSettings.SETTINGTYPE.WeaponDynamite, false) == 1 ? SpawnPool.WeaponsCache : spawnPool;
        Dictionary<ushort, int> weights = new(AllSpawnWeightData[pool]);
        List<GameObject> picks = new(count);
        while (picks.Count < count && weights.Count > 0)
        {
            int roll = Random.Next(weights.Values.Sum());
            ushort id = weights.Keys.First(key => (roll -= weights[key]) < 0);
            picks.Add(SingletonAsset<ItemDatabase>.Instance.itemLookup[id].gameObject);
            weights.Remove(id);
        }
        return picks;
    }
}

public static class LocalizedText
{
    public static Dictionary<string, List<string>> mainTable = new();
    public static Language CURRENT_LANGUAGE;

    /// <summary>The plug-in's text arrays fix the order; the host picks the others by their index.</summary>
    public enum Language
    {
        English,
    }

    public static string GetNameIndex(string s) => "NAME_" + s;

    public static string GetDescriptionIndex(string s) => "DESC_" + s;

    /// <summary>The text in the current language, else the English one; an unknown id comes back as it is.</summary>
    public static string GetText(string id)
    {
        if (!mainTable.TryGetValue(id.ToUpperInvariant(), out List<string> texts))
        {
            return id;
        }
        int language = (int)CURRENT_LANGUAGE;
        return language < texts.Count && !string.IsNullOrEmpty(texts[language]) ? texts[language] : texts[0];
    }
}

/// <summary>Shows the observed character's item prompts every frame.</summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public TMPro.TextMeshProUGUI itemPromptMain;
    public TMPro.TextMeshProUGUI itemPromptSecondary;

    private void Awake() => instance = this;

    private void LateUpdate() => UpdateItemPrompts();

    public void UpdateItemPrompts()
    {
        Item item = Character.observedCharacter != null ? Character.observedCharacter.data.currentItem : null;
        itemPromptMain.gameObject.SetActive(item != null);
        itemPromptSecondary.gameObject.SetActive(item != null && item.CanUseSecondary());
        itemPromptMain.text = LocalizedText.GetText("PROMPT_USE");
        itemPromptSecondary.text = LocalizedText.GetText("PROMPT_USESECONDARY");
    }
}

public class GameHandler
{
    public static GameHandler Instance;
    public SettingsHandler SettingsHandler = new();
}

public class SettingsHandler
{
    public List<Setting> settings =
    [
        new MouseSensitivitySetting { Value = 1f }, new ControllerSensitivitySetting { Value = 1f }, new InvertXSetting(), new InvertYSetting(),
    ];

    public T GetSetting<T>() where T : Setting => settings.OfType<T>().First();
}

public abstract class Setting
{
}

public class FloatSetting : Setting
{
    public float Value;
}

public class OffOnSetting : Setting
{
    public Zorro.Settings.OffOnMode Value;
}

public class MouseSensitivitySetting : FloatSetting
{
}

public class ControllerSensitivitySetting : FloatSetting
{
}

public class InvertXSetting : OffOnSetting
{
}

public class InvertYSetting : OffOnSetting
{
}
