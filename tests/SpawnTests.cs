/*
 * Calls spawner methods directly under the patches and checks what comes out. It covers extra
 * luggage items and armed beans, and scaled bush and vine counts with one kind per spawner unless
 * Giga rolls each spot. It also covers single spawners choosing a tab by prefab or parent, the
 * flare box, spawn-chance scaling and the oxygen tank gate. NewItems records the names of items
 * created during its action, and Only narrows a tab to given weights, so the drawn names show
 * which tab was used. Fields changed for a call are checked to return to their values afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Peak;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace SeldaVel.Tests;

public class SpawnTests : HostTest
{
    /// <summary>
    /// The newest item with this name, inactive ones included, so its physics and data can be
    /// inspected after a spawn.
    /// </summary>
    static Item Spawned(string name) { return Object.FindObjectsOfType<Item>(true).Last(i => i.name == name); }

    [Fact]
    public void Luggage_gets_extra_items_from_its_tab_and_armed_beans()
    {
        // Rope is set to 0 and the pools are rebuilt; a Rope in any of ten random runs would mean
        // a 0 weight was drawn.
        Cats.Set("Luggage", "Rope", 0);
        LootData.PopulateLootData();
        for (int i = 0; i < 10; i++)
        {
            var items = NewItems(() => Host.Spawner<Luggage>("LuggageBig", Host.Luggage, 2).TrySpawnItems());
            Assert.Equal(2 + 4, items.Count);   // two spots, Multiplier 3: four extras
            Assert.DoesNotContain("Rope", items);
            // Stone is also at 0 by default, so it must never appear.
            Assert.DoesNotContain("Stone", items);
        }

        // With Super Bean on, two beans appear, dormant, not kinematic and pushed with the set
        // force of 1000.
        Plugin.SuperBean.Value = true;
        Plugin.BeanForce.Value = 1000f;
        var withBeans = NewItems(() => Host.Spawner<Luggage>("LuggageSmall", Host.Luggage, 2).TrySpawnItems());
        Assert.Equal(2, withBeans.Count(n => n == "MagicBean"));
        var bean = Spawned("MagicBean");
        Assert.True(bean.GetComponent<MagicBean>().GetData<OptionableBoolItemData>(DataEntryKey.IsDormant).HasData);
        Assert.False(bean.isKinematic);
        Assert.Equal(1000f, Mathf.Sqrt(bean.lastForce.sqrMagnitude), 1);

        // A vanilla tab gets no extras, only one item for each of its two spots.
        Cats.SetVanilla("Luggage", true);
        Assert.Equal(2, NewItems(() => Host.Spawner<Luggage>("LuggageBig", Host.Luggage, 2).TrySpawnItems()).Count);
    }

    [Fact]
    public void Bush_range_is_scaled_for_the_call_and_giga_rolls_each_spot()
    {
        // Amount 2 doubles possibleBerries for this call, so 5 becomes 10 berries.
        Cats.SetAmount("Bushes", 2f);
        var bush = Host.Spawner<BerryBush>("Bush", Host.Bushes, 12);
        bush.possibleBerries = new Vector2(5f, 5f);
        var items = NewItems(() => bush.TrySpawnItems());
        Assert.Equal(10, items.Count);
        Assert.Single(items.Distinct());          // one kind, as the game places it
        // The range is put back after the call.
        Assert.Equal(new Vector2(5f, 5f), bush.possibleBerries);

        // Giga draws a kind per spot, so over ten berries several kinds are expected.
        Plugin.Giga.Value = true;
        Assert.True(NewItems(() => bush.TrySpawnItems()).Distinct().Count() > 1);
    }

    [Fact]
    public void Vines_and_clusters_get_one_kind_from_their_tab()
    {
        // the tabs change without Apply Changes: the pools still hold every kind
        Only("Vines Jungle", ("Rope", 5), ("Bandage", 5));
        Only("Vines Spiky", ("Apple", 1));
        Only("Mushroom Clusters", ("Flare", 1));
        // The spawn pool picks the tab: Host.JungleVines or SpawnPool.SpikyVines.
        var jungle = Host.Spawner<BerryVine>("Vine", Host.JungleVines, 6);
        var spiky = Host.Spawner<BerryVine>("Vine", SpawnPool.SpikyVines, 6);
        var cluster = Host.Spawner<GroundPlaceSpawner>("Cluster", Host.Clusters, 6);
        jungle.possibleBerries = spiky.possibleBerries = cluster.possibleItems = new Vector2(4f, 4f);

        // Four berries of one kind, drawn from the tab's Rope and Bandage.
        var j = NewItems(() => jungle.TrySpawnItems());
        Assert.Equal(4, j.Count);
        Assert.Single(j.Distinct());
        Assert.Contains(j[0], new[] { "Rope", "Bandage" });
        Assert.Equal(new[] { "Apple" }, NewItems(() => spiky.TrySpawnItems()).Distinct());
        Assert.Equal(new[] { "Flare" }, NewItems(() => cluster.TrySpawnItems()).Distinct());
    }

    static SingleItemSpawner Single(string prefab, GameObject parent = null)
    {
        var s = new GameObject("Spot").AddComponent<SingleItemSpawner>();
        s.prefab = new GameObject(prefab);
        if (parent != null) s.transform.parent = parent.transform;
        return s;
    }

    [Fact]
    public void Single_spawners_spawn_from_their_tab_and_restore_their_limits()
    {
        Only("Capybara", ("Rope", 1));
        Only("Beehive", ("Bandage", 1));
        Only("Campfire Backpack", ("Apple", 1));
        Ascents.currentAscent = 5;
        var capybara = Single("Winterberry Yellow", new GameObject("Capy").AddComponent<Capybara>().gameObject);
        var beehive = Single("Beehive");
        var backpack = Single("Backpack", new GameObject("Fire").AddComponent<Campfire>().gameObject);
        backpack.belowAscentRequirement = 3;

        Assert.Equal(new[] { "Rope" }, NewItems(() => capybara.TrySpawnItems()));
        Assert.Equal(new[] { "Bandage" }, NewItems(() => beehive.TrySpawnItems()));
        var bp = NewItems(() => backpack.TrySpawnItems());
        Assert.Equal(new[] { "Apple" }, bp);
        // The spawned Apple is kinematic, while the spawner keeps its own false flag and its
        // requirement of 3, so both were changed only for the call.
        Assert.True(Spawned("Apple").isKinematic);
        Assert.False(backpack.isKinematic);
        Assert.Equal(3, backpack.belowAscentRequirement);

        // An item registered at ID 30 under the prefab's name spawns as itself.
        Host.AddItem(30, "Scorpion");
        Assert.Equal(new[] { "Scorpion" }, NewItems(() => Single("Scorpion").TrySpawnItems()));
    }

    [Fact]
    public void Flare_box_spawns_while_its_tab_is_randomized()
    {
        Only("Flare Box", ("Rope", 1));
        var box = new GameObject("Box").AddComponent<EndgameFlareSpawner>();
        box.prefab = new GameObject("Flare");
        Assert.Equal(new[] { "Rope" }, NewItems(() => box.TrySpawnItems()));
        // Drawing from the tab does not set Ascents.shouldSpawnFlare.
        Assert.False(Ascents.shouldSpawnFlare);

        // Left to the game while shouldSpawnFlare is false, the box spawns nothing.
        Cats.SetVanilla("Flare Box", true);
        Assert.Empty(NewItems(() => box.TrySpawnItems()));
    }

    /// <summary>
    /// Records the baseSpawnChance in effect when SpawnItems runs and spawns nothing, which shows
    /// what TrySpawnItems passes on.
    /// </summary>
    class ChanceProbe : Spawner
    {
        public readonly List<float> Seen = new();
        public override List<PhotonView> SpawnItems(List<Transform> spawnSpots) { Seen.Add(baseSpawnChance); return new List<PhotonView>(); }
    }

    [Fact]
    public void Spots_scale_the_spawn_chance_for_the_call_only()
    {
        // Spots 2 doubles the 0.5 chance to 1 for the call, and 0.5 is restored afterwards.
        Cats.SetSpots("Bushes", 2f);
        var probe = new GameObject("Bush").AddComponent<ChanceProbe>();
        probe.spawnPool = Host.Bushes;
        probe.baseSpawnChance = 0.5f;
        probe.TrySpawnItems();
        Assert.Equal(new[] { 1f }, probe.Seen);
        Assert.Equal(0.5f, probe.baseSpawnChance);

        // a tab left to the game keeps the game's chance
        Cats.SetVanilla("Bushes", true);
        probe.Seen.Clear();
        // Forty tries at the game's 0.5 chance make reaching SpawnItems at least once all but
        // certain.
        for (int i = 0; i < 40; i++) probe.TrySpawnItems();
        Assert.NotEmpty(probe.Seen);
        Assert.All(probe.Seen, c => Assert.Equal(0.5f, c));
    }

    [Fact]
    public void Oxygen_tank_is_drawn_only_while_its_mod_or_the_room_allows_it()
    {
        // The tank is the only kind in the tab, at weight 20.
        Only("Luggage", (Host.TfaTank, 20));
        // Without the room flag the tank is never drawn.
        var gated = NewItems(() => Host.Spawner<Luggage>("LuggageBig", Host.Luggage, 2).TrySpawnItems());
        Assert.DoesNotContain(Host.TfaTank, gated);

        PhotonNetwork.InRoom = true;
        PhotonNetwork.CurrentRoom = new Room();
        // The room property APO allows it, and then all four extras of a two-spot Luggage Big are
        // tanks.
        PhotonNetwork.CurrentRoom.CustomProperties["APO"] = true;
        var allowed = NewItems(() => Host.Spawner<Luggage>("LuggageBig", Host.Luggage, 2).TrySpawnItems());
        Assert.Equal(4, allowed.Count(n => n == Host.TfaTank));
    }
}
