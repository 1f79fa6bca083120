/*
 * Checks the campfire hooks in two ways. When a fire's campfire items are spawned, the master must
 * try the campfire's spawners one frame later. When a fire is lit and advances the map, loose
 * items of the segment left behind must be deleted over several frames. Map builds a two-segment
 * world split at y=100 with a fire above the split. Put drops networked items into that world.
 * LightAndWait lights the fire and steps simulated time until deleting runs. Static settings such
 * as PhotonNetwork.IsMasterClient and Plugin values carry the conditions each test sets up.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace SeldaVel.Tests;

public class CampfireTests : HostTest
{
    /// <summary>
    /// Reads the private _hasTriedToSpawn flag by reflection. This shows whether a spawner
    /// attempted a spawn even when it produced nothing.
    /// </summary>
    static bool Tried(Spawner s) { return (bool)typeof(Spawner).GetField("_hasTriedToSpawn", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(s); }

    /// <summary>
    /// Reparents the component under root and hands it back, so a spawner can be built and placed
    /// in one expression.
    /// </summary>
    static T Child<T>(GameObject root, T c) where T : Component { c.transform.parent = root.transform; return c; }

    [Fact]
    public void Campfire_spawners_not_tried_are_tried_one_frame_later_by_the_master()
    {
        var map = new GameObject("Map").AddComponent<MapHandler>();
        // Limits the Campfire Backpack tab to Rope, so a Rope among the new items proves the
        // backpack spawner ran.
        Only("Campfire Backpack", ("Rope", 1));
        // Runs once as a client and once as master; only the master spawns, so the later
        // assertions compare against master.
        foreach (bool master in new[] { false, true })
        {
            PhotonNetwork.IsMasterClient = master;
            var root = new GameObject("Campfire");
            root.AddComponent<Campfire>();
            var backpack = Child(root, new GameObject("Bag").AddComponent<SingleItemSpawner>());
            backpack.prefab = new GameObject("Backpack");
            // these the game does not reach in its own call
            var food = Child(root, Host.Spawner<Spawner>("Food", Host.CampfireFood, 1));
            var statue = Child(root, Host.Spawner<RespawnChest>("Statue", Host.Luggage, 1));
            var bush = Child(root, Host.Spawner<BerryBush>("Bush", Host.Bushes, 1));
            // Kept inactive while SpawnCampfireItems runs so that call can't reach them, then
            // switched on inside the action.
            foreach (var s in new Component[] { food, statue, bush }) s.gameObject.SetActive(false);

            var items = NewItems(() =>
            {
                map.SpawnCampfireItems(root);
                foreach (var s in new Component[] { food, statue, bush }) s.gameObject.SetActive(true);
                // The bush is still untried before the frame, so any attempt must come from the
                // delayed pass, not from the direct call.
                Assert.False(Tried(bush));
                Engine.Frame();
            });
            // The backpack's Rope and the bush's attempt appear only for the master; food and the
            // statue stay untried either way.
            Assert.Equal(master, items.Contains("Rope"));
            Assert.Equal(master, Tried(bush));
            Assert.False(Tried(food) || Tried(statue));
        }
    }

    // the old segment 0 below a fog wall at y=100, the new segment 1 above it
    static Campfire Map(bool wall, bool bounds)
    {
        var old = new GameObject("Segment0");
        var next = new GameObject("Segment1");
        // Ground0 spans y 0 to 100 and Ground1 y 100 to 200 (centre 50 or 150, height 100), so a
        // point's height alone decides which segment's bounds hold it.
        Child(old, new GameObject("Ground0").AddComponent<Renderer>()).bounds = new Bounds(new Vector3(0f, 50f, 0f), new Vector3(2000f, 100f, 2000f));
        Child(next, new GameObject("Ground1").AddComponent<Renderer>()).bounds = new Bounds(new Vector3(0f, 150f, 0f), new Vector3(2000f, 100f, 2000f));
        var fog = new GameObject("FogWall");
        // A flat renderer at y=100, facing up, serves as the fog wall; it is linked to the old
        // segment only when wall is true.
        fog.AddComponent<Renderer>().bounds = new Bounds(new Vector3(0f, 100f, 0f), new Vector3(2000f, 0f, 2000f));
        fog.transform.forward = new Vector3(0f, 1f, 0f);
        var map = new GameObject("Map").AddComponent<MapHandler>();
        // Without bounds the handler has no segments, which leaves only the height rule below the
        // fire.
        if (bounds)
            map.segments = new[] { new MapSegment { segmentParent = old, wallNext = wall ? fog : null }, new MapSegment { segmentParent = next } };
        // Fire0 at y=10 sits in the old segment; the returned Fire1 at y=105 advances to segment
        // 1.
        var below = new GameObject("Fire0").AddComponent<Campfire>();
        below.transform.position = new Vector3(0f, 10f, 0f);
        var fire = new GameObject("Fire1").AddComponent<Campfire>();
        fire.advanceToSegment = (Segment)1;
        fire.transform.position = new Vector3(0f, 105f, 0f);
        return fire;
    }

    /// <summary>
    /// Instantiates a networked item at (x, y, 0) through PhotonNetwork.InstantiateItemRoom and
    /// returns its Item.
    /// </summary>
    static Item Put(string name, float x, float y)
    {
        return PhotonNetwork.InstantiateItemRoom(name, new Vector3(x, y, 0f), default, true).GetComponent<Item>();
    }

    /// <summary>
    /// Lights the fire, switches the old segment off and steps the frames with their time: past
    /// the waits (4 s, the segment, 8 s) to the first frame of deleting, then the given frames.
    /// </summary>
    static void LightAndWait(Campfire fire, bool updateSegment, int frames = 5)
    {
        fire.Light_Rpc(updateSegment);
        // Deactivates the parent of every Ground0, inactive ones included, so this also reaches
        // segments left over from earlier Map calls.
        foreach (var r in Object.FindObjectsOfType<Renderer>(true)) if (r.name == "Ground0") r.transform.parent.gameObject.SetActive(false);
        // Eleven 1 s frames and one 2 s frame add up to 13 s, past the 4 s and 8 s waits (12 s)
        // plus the segment step.
        for (int i = 0; i < 11; i++) Engine.Frame(1f);
        Engine.Frame(2f);
        // Zero extra frames stops on the first deleting frame; more frames let deleting go on.
        for (int i = 0; i < frames; i++) Engine.Frame();
    }

    [Fact]
    public void Cleanup_destroys_old_ground_items_over_frames_and_spares_the_protected()
    {
        // At two deletions per frame, five doomed items need three frames, so the first deleting
        // frame leaves some of them but not all.
        Plugin.CleanupPerFrame.Value = 2;
        var fire = Map(wall: true, bounds: true);
        // The living character at x=500 protects the Rope put at x=510. The dead one at x=-500
        // does not protect the Bandage beside it.
        new GameObject("Alive").AddComponent<Character>().transform.position = new Vector3(500f, 50f, 0f);
        var dead = new GameObject("Dead").AddComponent<Character>();
        dead.transform.position = new Vector3(-500f, 50f, 0f);
        dead.data.dead = true;

        // All five lie below the wall at y=100, in the old segment and away from the living
        // character.
        var doomed = new List<Item> { Put("Apple", 200f, 50f), Put("Rope", 300f, 20f), Put("Bandage", -500f, 50f), Put("Stone", 200f, 90f), Put("Apple", 0f, 1f) };
        var held = Put("Rope", 200f, 50f);
        held.itemState = ItemState.Held;
        // The held Rope, the Backpack and the Flare stay by state or kind. The Rope stays because
        // it is near the living character, and the Apple at y=150 because it is above the wall.
        var spared = new List<Item> { held, Put("Backpack", 200f, 50f), Put("Flare", 200f, 50f), Put("Apple", 0f, 80f),
                                      Put("Rope", 510f, 50f), Put("Apple", 200f, 150f) };
        var foreign = Put("Bandage", 250f, 50f);
        // An item whose PhotonView is not ours is left alone.
        foreign.GetComponent<PhotonView>().IsMine = false;
        spared.Add(foreign);

        LightAndWait(fire, updateSegment: true, frames: 0);
        int left = doomed.Count(i => i != null);
        // InRange instead of an exact count asks only that deleting has started and not finished.
        Assert.InRange(left, 1, doomed.Count - 1);   // deleting has begun and goes on
        for (int i = 0; i < 5; i++) Engine.Frame();
        // Destroyed Unity objects compare equal to null through Unity's overloaded ==, so this
        // checks destruction.
        Assert.All(doomed, i => Assert.True(i == null));
        Assert.All(spared, i => Assert.True(i != null));
    }

    [Fact]
    public void Without_a_wall_the_segment_bounds_then_the_height_below_the_fire_decide()
    {
        // With no wall, Ground0's bounds mark the item at y=40 as old, and Ground1's bounds keep
        // the one at y=150.
        var fire = Map(wall: false, bounds: true);
        var inOld = Put("Apple", 200f, 40f);
        var inNew = Put("Rope", 200f, 150f);
        LightAndWait(fire, updateSegment: true);
        Assert.True(inOld == null);
        Assert.True(inNew != null);

        fire = Map(wall: false, bounds: false);   // no segments: below the fire by BelowFire (50 m)
        // Fire1 at y=105 minus 50 m puts the cut at y=55: the item at y=40 is deleted and the one
        // at y=70 stays.
        var deep = Put("Apple", 200f, 40f);
        var shallow = Put("Rope", 200f, 70f);
        LightAndWait(fire, updateSegment: true);
        Assert.True(deep == null);
        Assert.True(shallow != null);

        var kept = Put("Bandage", 200f, 40f);
        // Lighting without advancing the segment deletes nothing, even below the cut.
        LightAndWait(fire, updateSegment: false);
        Assert.True(kept != null);
    }
}
