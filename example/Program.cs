using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;

// The host's part and no more: the config folder (argument 1, default BepInEx/config), the item
// database, the plugin's load, the game's loot build and a few frames.
Host.Start(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
LootData.PopulateLootData();
for (int i = 0; i < 3; i++) Engine.Frame();

Console.WriteLine("loot pools after the game's build:");
foreach (var pool in LootData.AllSpawnWeightData.OrderBy(p => (int)p.Key))
    Console.WriteLine("  pool " + (int)pool.Key + ": " + string.Join(", ", pool.Value.Select(r => Host.NameOf(r.Key) + "=" + r.Value)));

// one more event of the game's: a luggage is opened
var luggage = Host.Spawner<Luggage>("LuggageBig", Host.Luggage, 2);
luggage.TrySpawnItems();
Console.WriteLine("a luggage opened: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<Item>(false).Select(i => i.name)));
