/*
 * Sets up a test host around the SeldaVel plugin. Start points the config folder at the given
 * directory and fills ItemDatabase with item prefabs and their loot-pool weights. Only then does
 * it load SeldaVel.dll and add its plugin type as a component on Loader. The order matters: the
 * plugin's constructor builds its config path from Paths.ConfigPath, and AddComponent runs the
 * plugin's Awake at once, when the database must already be filled. Spawner and NameOf are helpers
 * for building spawners with placed spots and for naming item ids.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Example;

/// <summary>The host's part: the game's item database and loot pools, and the loader's start.</summary>
public static class Host
{
    /// <summary>
    /// These are pool keys for the weights below, cast from numbers because the SpawnPool stub
    /// names only None and SpikyVines. Draw looks a pool up by exact key, so an item is found only
    /// under the very value it was added with.
    /// </summary>
    public const SpawnPool Luggage = (SpawnPool)1024, Bushes = (SpawnPool)8, JungleVines = (SpawnPool)256,
        Clusters = (SpawnPool)4, CampfireFood = (SpawnPool)33554432;
    /// <summary>
    /// Used below as the prefab name of item 26, so looking an item up by name finds it only under
    /// this whole string.
    /// </summary>
    public const string TfaTank = "com.SampleModder.peak.truefinalascent:FA_OxygenTank";

    /// <summary>
    /// Holds the plugin component, so destroying this object also destroys the plugin and runs its
    /// OnDestroy.
    /// </summary>
    public static GameObject Loader;

    /// <summary>Points the config folder, fills the item database and loads the plugin.</summary>
    public static void Start(string configFolder)
    {
        // This must come first, because the BaseUnityPlugin constructor combines Paths.ConfigPath
        // with the plugin GUID. A relative folder is made absolute against the current directory.
        Paths.ConfigPath = Path.GetFullPath(configFolder);
        Directory.CreateDirectory(Paths.ConfigPath);
        AddItems();
        // Takes the first type that carries BepInPlugin; First throws if the assembly has none.
        var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SeldaVel.dll")).GetTypes()
            .First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent(plugin);
    }

    private static void AddItems()
    {
        AddItem(1, "Apple", (Luggage, 100), (Bushes, 50));
        AddItem(2, "Rope", (Luggage, 50));
        AddItem(3, "Bandage", (Luggage, 35));
        AddItem(4, "Compass", (Luggage, 20));
        AddItem(5, "Berry Red", (Bushes, 100), (JungleVines, 100));
        AddItem(6, "Berry Spiky", (SpawnPool.SpikyVines, 100));
        AddItem(7, "Mushroom", (Clusters, 100));
        var spores = new GameObject("Spores");
        spores.AddComponent<Action_InflictPoison>();
        // The spores object hangs under the cluster prefab, which ItemDatabase.Add marks as an
        // asset. It therefore counts as out of the scene too, and the frame loop never updates it.
        spores.transform.parent = AddItem(8, "Mushroom Cluster Poison", (Clusters, 50)).transform;
        AddItem(9, "Marshmallow", (CampfireFood, 100));
        AddItem(10, "Flare", (Luggage, 6));
        // not in any pool: the plugin offers them as extra items
        AddItem(20, "Stone");
        AddItem(21, "MagicBean").gameObject.AddComponent<MagicBean>();
        // Both balls share this one 8x8 texture, so a change to its pixels shows on both.
        var ball = Gradient(8);
        AddItem(22, "Basketball").UIData.icon = ball;
        AddItem(23, "Warpsketball").UIData.icon = ball;
        AddItem(24, "Backpack").gameObject.AddComponent<Backpack>();
        AddItem(25, "Beehive");
        AddItem(26, TfaTank);
    }

    public static Item AddItem(ushort id, string name, params (SpawnPool Pool, int Weight)[] pools)
    {
        var item = new GameObject(name).AddComponent<Item>();
        item.itemID = id;
        // Every item starts with its own 2x2 icon, which callers above may replace.
        item.UIData = new UIData { icon = Gradient(2) };
        // An item with no pools gets no LootData, so PopulateLootData skips it and Draw can never
        // return it.
        if (pools.Length > 0)
        {
            var loot = item.gameObject.AddComponent<LootData>();
            // A pool given twice keeps its last weight. Weights reach the draw tables only when
            // LootData.PopulateLootData runs.
            foreach (var p in pools) loot.pools[p.Pool] = p.Weight;
        }
        ItemDatabase.Add(item);
        return item;
    }

    // an icon that runs from dark to light orange
    private static Texture2D Gradient(int size)
    {
        var tex = new Texture2D(size, size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                tex.SetPixel(x, y, new Color(0.9f * (y + 1) / size, 0.5f * (y + 1) / size, 0.1f, 1f));
        return tex;
    }

    /// <summary>A spawner of the game's, with its spawn spots one metre apart.</summary>
    public static T Spawner<T>(string name, SpawnPool pool, int spots) where T : Spawner
    {
        var spawner = new GameObject(name).AddComponent<T>();
        spawner.spawnPool = pool;
        // Spots sit at world x = 0, 1, …, spots − 1. With spots 0 the spawner has no spots, and
        // Place then spawns nothing.
        for (int i = 0; i < spots; i++)
        {
            var spot = new GameObject("Spot" + i);
            spot.transform.position = new Vector3(i, 0f, 0f);
            spot.transform.parent = spawner.transform;
            spawner.spawnSpots.Add(spot.transform);
        }
        return spawner;
    }

    /// <summary>
    /// An unknown id gives a placeholder such as "id99" instead of failing.
    /// </summary>
    public static string NameOf(ushort id) { return ItemDatabase.TryGetItem(id, out var it) ? it.name : "id" + id; }
}
