// Stand-in for the host game: items and their database, the loot pools, the spawners, the map
// segments and campfires, the characters, the player input and the cursor. The game's part is
// done plainly; what the plugin's patches change is left to them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum ItemState { Ground, Held, InBackpack }

public class UIData
{
    public Texture2D icon;
    public Texture2D GetIcon() { return icon; }
}

public class Item : MonoBehaviour
{
    public ushort itemID;
    public UIData UIData;
    public ItemState itemState;
    // what the RPCs below were last given
    public bool isKinematic;
    public Vector3 lastForce;

    public bool IsValidToSpawn() { return true; }
    private void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation) { isKinematic = value; transform.position = position; }
    private void ApplyForceRPC(Vector3 force, Vector3 torque) { lastForce = force; }
}

public static class ItemDatabase
{
    private static readonly List<Item> Items = new();

    /// <summary>The host adds an item prefab; a prefab is an asset, not a scene object.</summary>
    public static void Add(Item prefab)
    {
        prefab.gameObject.asset = true;
        Items.Add(prefab);
    }

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = Items.Find(i => i.itemID == itemID);
        return item != null;
    }

    public static bool TryGetItem(string prefabName, out Item item)
    {
        item = Items.Find(i => i.gameObject.name == prefabName);
        return item != null;
    }

    internal static IEnumerable<Item> All => Items;
}

public class Backpack : MonoBehaviour { }
public class Action_InflictPoison : MonoBehaviour { }
public class Capybara : MonoBehaviour { }

public enum DataEntryKey { IsDormant }
public class OptionableBoolItemData { public bool HasData; }

public class MagicBean : MonoBehaviour
{
    private Dictionary<DataEntryKey, object> _data;
    public T GetData<T>(DataEntryKey key) where T : new()
    {
        _data ??= new Dictionary<DataEntryKey, object>();
        if (!_data.TryGetValue(key, out var d)) _data[key] = d = new T();
        return (T)d;
    }
}

[Flags]
public enum SpawnPool { None = 0, SpikyVines = 32 }

public class LootData : MonoBehaviour
{
    public bool banInSolo;
    public bool excludeBasedOnCustomRunSetting;
    /// <summary>The pools this item is in, with its weight there (set by the host).</summary>
    public Dictionary<SpawnPool, int> pools = new();

    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;
    private static readonly System.Random Rng = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateLootData()
    {
        AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        foreach (var item in ItemDatabase.All)
        {
            var ld = item.GetComponent<LootData>();
            if (ld == null) continue;
            foreach (var p in ld.pools)
            {
                if (!AllSpawnWeightData.TryGetValue(p.Key, out var table)) AllSpawnWeightData[p.Key] = table = new Dictionary<ushort, int>();
                table[item.itemID] = p.Value;
            }
        }
    }

    /// <summary>One item drawn by weight from the pool, or null.</summary>
    internal static Item Draw(SpawnPool pool)
    {
        if (AllSpawnWeightData == null || !AllSpawnWeightData.TryGetValue(pool, out var table)) return null;
        int sum = 0;
        foreach (var w in table.Values) sum += Math.Max(0, w);
        if (sum <= 0) return null;
        int roll = Rng.Next(sum);
        foreach (var row in table)
        {
            roll -= Math.Max(0, row.Value);
            if (roll < 0) return ItemDatabase.TryGetItem(row.Key, out var item) ? item : null;
        }
        return null;
    }

    internal static int Between(Vector2 range) { return Rng.Next((int)range.x, (int)range.y + 1); }
    internal static double Roll() { return Rng.NextDouble(); }
}

public class SpawnList
{
    /// <summary>The prefabs for a vine or cluster: count items drawn from the pool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<GameObject> GetSpawns(SpawnPool pool, int count)
    {
        var list = new List<GameObject>();
        for (int i = 0; i < count; i++)
        {
            var item = LootData.Draw(pool);
            if (item != null) list.Add(item.gameObject);
        }
        return list;
    }
}

public interface ISpawner { void TrySpawnItems(); }

public enum SpawnMode { Multiple, SingleItem }

public class Spawner : MonoBehaviour, ISpawner
{
    public float baseSpawnChance = 1f;
    public GameObject spawnedObjectPrefab;
    public SpawnMode spawnMode;
    public SpawnPool spawnPool;
    public List<Transform> spawnSpots = new();
#pragma warning disable CS0414 // read by reflection
    private bool _hasTriedToSpawn;
#pragma warning restore CS0414

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void TrySpawnItems()
    {
        _hasTriedToSpawn = true;
        if (LootData.Roll() < baseSpawnChance) SpawnItems(spawnSpots);
    }

    /// <summary>One item per spot, drawn from the pool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        var kinds = new List<GameObject>();
        foreach (var spot in spawnSpots) kinds.Add(LootData.Draw(spawnPool)?.gameObject);
        return Place(kinds, spawnSpots);
    }

    protected static List<PhotonView> Place(List<GameObject> kinds, List<Transform> spots)
    {
        var spawned = new List<PhotonView>();
        for (int i = 0; i < kinds.Count && spots.Count > 0; i++)
        {
            if (kinds[i] == null) continue;
            var spot = spots[i % spots.Count];
            var go = PhotonNetwork.InstantiateItemRoom(kinds[i].name, spot.position, spot.rotation, true);
            if (go != null) spawned.Add(go.GetComponent<PhotonView>());
        }
        return spawned;
    }
}

public class Luggage : Spawner { }
public class RespawnChest : Luggage { }
public class LuggageCursed : Luggage { }

public class BerryBush : Spawner
{
    public Vector2 possibleBerries = new Vector2(1f, 3f);

    /// <summary>One kind from the pool, a count from possibleBerries of it on the spots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        var kind = LootData.Draw(spawnPool)?.gameObject;
        int n = Math.Min(LootData.Between(possibleBerries), spawnSpots.Count);
        var kinds = new List<GameObject>();
        for (int i = 0; i < n; i++) kinds.Add(kind);
        return Place(kinds, spawnSpots);
    }
}

public class BerryVine : Spawner
{
    public Vector2 possibleBerries = new Vector2(1f, 3f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        return Place(SpawnList.GetSpawns(spawnPool, LootData.Between(possibleBerries)), spawnSpots);
    }
}

public class GroundPlaceSpawner : Spawner
{
    public Vector2 possibleItems = new Vector2(1f, 3f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        return Place(SpawnList.GetSpawns(spawnPool, LootData.Between(possibleItems)), spawnSpots);
    }
}

public static class Ascents
{
    /// <summary>The run's ascent level (set by the host).</summary>
    public static int currentAscent;

    public static bool shouldSpawnFlare { [MethodImpl(MethodImplOptions.NoInlining)] get { return false; } }
}

public class SingleItemSpawner : MonoBehaviour, ISpawner
{
    public GameObject prefab;
    public bool isKinematic;
    public int belowAscentRequirement = -1;

    /// <summary>Its prefab at its place, unless the ascent is at or above the requirement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void TrySpawnItems()
    {
        if (belowAscentRequirement != -1 && Ascents.currentAscent >= belowAscentRequirement) return;
        var go = PhotonNetwork.InstantiateItemRoom(prefab.name, transform.position, transform.rotation, true);
        if (go != null && isKinematic)
            go.GetComponent<PhotonView>().RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, go.transform.position, go.transform.rotation);
    }
}

namespace Peak
{
    public class EndgameFlareSpawner : SingleItemSpawner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TrySpawnItems()
        {
            if (Ascents.shouldSpawnFlare) base.TrySpawnItems();
        }
    }
}

public enum Segment { Shore, Jungle, Snow, Volcano, Summit }

public class MapSegment
{
    public GameObject wallNext;
    public GameObject segmentParent { get; set; }
}

public class MapHandler : Singleton<MapHandler>
{
    public MapSegment[] segments = new MapSegment[0];
    public Segment currentSegment;

    public Segment GetCurrentSegment() { return currentSegment; }

    /// <summary>Tries the campfire's own spawners; its single-item spawners are left alone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCampfireItems(GameObject campfireRoot)
    {
        foreach (var s in campfireRoot.GetComponentsInChildren<Spawner>()) s.TrySpawnItems();
    }
}

public class Campfire : MonoBehaviour
{
    private static readonly List<Campfire> ALL_CAMPFIRES = new();
    public Segment advanceToSegment;
    public bool lit;

    private void Awake() { ALL_CAMPFIRES.Add(this); }
    private void OnDestroy() { ALL_CAMPFIRES.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment) { lit = true; }
}

public class CharacterData { public bool dead; }

public class Character : MonoBehaviour
{
    public static readonly List<Character> AllCharacters = new();
    public CharacterData data = new();
    public Vector3 Center => transform.position;

    private void Awake() { AllCharacters.Add(this); }
    private void OnDestroy() { AllCharacters.Remove(this); }
}

public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public bool interactWasPressed, interactIsPressed, interactWasReleased, emoteIsPressed;

    private void Update() { Sample(true); }

    /// <summary>Fills the input from this frame's keys: W moves, E interacts, R emotes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive)
    {
        movementInput = playerMovementActive && Input.GetKeyDown(KeyCode.W) ? new Vector2(0f, 1f) : Vector2.zero;
        interactWasPressed = interactIsPressed = interactWasReleased = Input.GetKeyDown(KeyCode.E);
        emoteIsPressed = Input.GetKeyDown(KeyCode.R);
    }
}

public class CursorHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}
