// Stand-in for the game's content and scene: the prefabs that the plug-in uses (Anti-Zooka, flare, dynamite with its
// explosion, anti-gravity sphere), an item database whose highest ID is 57, loot tables, the localisation table, and a
// scene with ground, a wall 20 m ahead of the local player and the remote player 3 m to the side.
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

public static class GameWorld
{
    /// <summary>
    /// Unity's Shader has no public constructor, and shaders come from Shader.Find; this stub
    /// builds one from a name and a list of its property names and types, which the materials below
    /// then fill in.
    /// </summary>
    private static readonly Shader Standard = new("Game/Standard", ("_Tint", ShaderPropertyType.Color),
        ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture));
    private static GameObject _prefabs;

    public static Character Remote { get; private set; }

    public static void Build()
    {
        _prefabs = new GameObject("Prefabs");
        _prefabs.SetActive(false);
        SingletonAsset<ItemDatabase>.Instance = new ItemDatabase();
        GameHandler.Instance = new GameHandler();
        LocalizedText.mainTable["PROMPT_USE"] = ["Use", "Utiliser"];
        LocalizedText.mainTable["PROMPT_USESECONDARY"] = ["Aim", "Viser"];

        GameObject sphere = Prefab("AntiSphere_Projectile", "AntiSphere_Projectile");
        sphere.AddComponent<PhotonView>();
        sphere.AddComponent<Peak.AntiSphere>();

        GameObject zooka = Prefab("AntiZooka", "0_Items/AntiZooka");
        Item launcher = AddItem(zooka, 57, "Anti-Zooka", SpawnPool.Chest, Rarity.Legendary);
        launcher.totalUses = 3;
        GameObject model = Child(zooka, "Model", Vector3.zero);
        launcher.mainRenderer = Paint(model, Mat("Barrel", Color.white, Tex("antizooka_barrel", new Color32(90, 90, 90, 255))),
            Mat("Trim", Color.white, Tex("antizooka_trim_gold", new Color32(212, 175, 55, 255))));
        Peak.Action_RaycastSpawnSomething spawn = zooka.AddComponent<Peak.Action_RaycastSpawnSomething>();
        spawn.prefabToSpawn = sphere;
        spawn.rayOrigin = Child(zooka, "Muzzle", new Vector3(0f, 0f, 0.5f)).transform;
        zooka.AddComponent<Action_ReduceUses>();

        GameObject flare = Prefab("Flare", "0_Items/Flare");
        AddItem(flare, 32, "Flare", SpawnPool.Luggage, Rarity.Common);
        flare.AddComponent<Rigidbody>();
        flare.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
        flare.AddComponent<Flare>().flareColor = new Color(1f, 0.6f, 0.2f);
        flare.AddComponent<AudioSource>().volume = 0.8f;
        Child(flare, "Light", Vector3.zero).AddComponent<Light>().enabled = false;

        GameObject orb = Prefab("ExplosionOrb", null);
        Paint(orb, Mat("Orb", new Color(1f, 0.5f, 0f), null));
        GameObject explosion = Prefab("DynamiteExplosion", null);
        ParticleSystem particles = explosion.AddComponent<ParticleSystem>();
        particles.startColor = new ParticleSystem.MinMaxGradient(Color.red);
        particles.lifetimeEnabled = true;
        Gradient fade = new();
        fade.SetKeys([new GradientColorKey(Color.red, 0f), new GradientColorKey(Color.yellow, 1f)], [new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f)]);
        particles.lifetimeColor = new ParticleSystem.MinMaxGradient(fade);
        explosion.AddComponent<Light>().color = new Color(1f, 0.5f, 0f);
        Material fire = Mat("Fire", Color.red, Tex("explosion_fire", new Color32(255, 40, 0, 255)));
        fire.SetTexture("_BumpMap", Tex("explosion_normal", new Color32(128, 128, 255, 255)));
        Paint(explosion, fire);
        explosion.AddComponent<AOE>();
        explosion.AddComponent<ExplosionEffect>().explosionOrb = orb;

        GameObject dynamite = Prefab("Dynamite", "0_Items/Dynamite");
        AddItem(dynamite, 45, "Dynamite", SpawnPool.Luggage | SpawnPool.Chest | SpawnPool.WeaponsCache, Rarity.Rare);
        dynamite.AddComponent<Dynamite>().explosionPrefab = explosion;
        AddItem(Prefab("RopeSpool", "0_Items/RopeSpool"), 10, "Rope Spool", SpawnPool.Luggage, Rarity.Common);

        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
        Box("Wall", new Vector3(0f, 5f, 20.5f), new Vector3(40f, 10f, 1f));
        Character.localCharacter = Character.observedCharacter = Player("Player", Vector3.zero, PhotonNetwork.LocalPlayer, 1);
        Remote = Player("Remote", new Vector3(3f, 0f, 0f), PhotonNetwork.RemotePlayer, 2);
        GameObject camera = new("Main Camera");
        camera.AddComponent<MainCamera>();
        camera.AddComponent<MainCameraMovement>();
        GUIManager gui = new GameObject("GUIManager").AddComponent<GUIManager>();
        gui.itemPromptMain = Child(gui.gameObject, "ItemPromptMain", Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>();
        gui.itemPromptSecondary = Child(gui.gameObject, "ItemPromptSecondary", Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>();
    }

    private static GameObject Prefab(string name, string path)
    {
        GameObject prefab = Child(_prefabs, name, Vector3.zero);
        if (path != null)
        {
            // Unity's Resources class offers no way to add an asset at run time. Here the prefab
            // is registered under this path so that Resources.Load finds it, and the network
            // stub's spawns load prefabs through it.
            Resources.Add(path, prefab);
        }
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    private static Item AddItem(GameObject prefab, ushort id, string itemName, SpawnPool pools, Rarity rarity)
    {
        prefab.AddComponent<PhotonView>();
        Item item = prefab.AddComponent<Item>();
        item.itemID = id;
        item.UIData.itemName = itemName;
        LootData loot = prefab.AddComponent<LootData>();
        loot.spawnLocations = pools;
        loot.Rarity = rarity;
        LocalizedText.mainTable[LocalizedText.GetNameIndex(itemName).ToUpperInvariant()] = [itemName];
        SingletonAsset<ItemDatabase>.Instance.itemLookup[id] = item;
        SingletonAsset<ItemDatabase>.Instance.Objects.Add(item);
        return item;
    }

    private static Texture2D Tex(string name, Color32 color)
    {
        Texture2D texture = new(4, 4) { name = name };
        Color32[] pixels = new Color32[16];
        System.Array.Fill(pixels, color);
        texture.SetPixels32(pixels);
        return texture;
    }

    private static Material Mat(string name, Color tint, Texture2D texture)
    {
        Material material = new(Standard) { name = name };
        material.SetColor("_Tint", tint);
        material.SetTexture("_MainTex", texture);
        return material;
    }

    private static Renderer Paint(GameObject target, params Material[] materials)
    {
        Renderer renderer = target.AddComponent<Renderer>();
        renderer.sharedMaterials = materials;
        return renderer;
    }

    private static void Box(string name, Vector3 center, Vector3 size)
    {
        GameObject box = new(name);
        box.transform.position = center;
        box.AddComponent<BoxCollider>().size = size;
    }

    private static Character Player(string name, Vector3 feet, Player owner, int viewId)
    {
        GameObject root = new(name);
        root.transform.position = feet;
        PhotonView view = root.AddComponent<PhotonView>();
        view.ViewID = viewId;
        view.Owner = owner;
        root.AddComponent<CharacterMovement>();
        CharacterRagdoll ragdoll = root.AddComponent<CharacterRagdoll>();
        foreach ((string part, float height, Vector3 size) in new[] { ("Hip", 1f, new Vector3(0.5f, 1f, 0.4f)), ("Head", 1.6f, new Vector3(0.3f, 0.3f, 0.3f)) })
        {
            GameObject body = Child(root, part, new Vector3(0f, height, 0f));
            Rigidbody rig = body.AddComponent<Rigidbody>();
            (rig.mass, rig.linearDamping) = (10f, 2f);
            body.AddComponent<BoxCollider>().size = size;
            Bodypart bodypart = body.AddComponent<Bodypart>();
            bodypart.standHeight = height;
            ragdoll.partList.Add(bodypart);
        }
        return root.AddComponent<Character>();
    }
}
