/*
 * Runs the plugin's start-up through RunExample in a prepared config folder and reads back its
 * log, config file, items file and pool lines. Folder writes the given files into a fresh folder,
 * and PoolLine picks one pool's weights from the output. Each test thus checks what start-up
 * derives from the files it finds.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace SeldaVel.Tests;

public class StartTests : HostTest
{
    /// <summary>
    /// Name of the plugin's BepInEx config file.
    /// </summary>
    const string Cfg = "seldavel.peak.eltatec.cfg";

    [Fact]
    public void Load_binds_settings_reads_them_back_and_logs()
    {
        // Enabled is read from the file and written back along with defaults such as F6 and Theme
        // 0.
        string folder = Folder((Cfg, "[General]\nEnabled = false\n"));
        string output = RunExample(folder);
        Assert.Contains("SeldaVel 3.3.7 loaded. enabled=False pools=True vines=True menu=F6", output);
        string cfg = File.ReadAllText(Path.Combine(folder, Cfg));
        Assert.Contains("Enabled = False", cfg);
        Assert.Contains("ToggleKey = F6", cfg);
        Assert.Contains("Theme = 0", cfg);
    }

    [Fact]
    public void Load_applies_all_patches_and_the_hand_made_ones()
    {
        // Lists every method Harmony has patched, as Type.Method.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (var m in new[] { "LootData.PopulateLootData", "Spawner.SpawnItems", "Spawner.TrySpawnItems",
                     "SingleItemSpawner.TrySpawnItems", "Campfire.Light_Rpc", "SpawnList.GetSpawns",
                     "CursorHandler.Update", "CharacterInput.Sample" })
            Assert.Contains(m, patched);
    }

    [Fact]
    public void Harvest_writes_the_items_file_and_gives_pools_the_tab_weights()
    {
        string folder = NewFolder();
        string output = RunExample(folder);
        string items = File.ReadAllText(Path.Combine(folder, "SeldaVel_items.txt"));
        Assert.Contains("\nRope = 1", items);
        // Stone is written with 0 and so never drawn; Compass is blocked and not written at all.
        Assert.Contains("\nStone = 0", items);
        Assert.DoesNotContain("\nCompass =", items);   // blocked
        // the luggage pool holds the Luggage tab's weights: every allowed kind at 1, no blocked or 0 item
        string luggage = PoolLine(output, 1024);
        Assert.Contains("Berry Red=1", luggage);
        Assert.Contains("Rope=1", luggage);
        Assert.DoesNotContain("Compass", luggage);
        Assert.DoesNotContain("Stone", luggage);
    }

    [Fact]
    public void Start_state_is_the_last_preset_else_the_saved_categories()
    {
        var cats = ("SeldaVel_categories.txt", "[Luggage]\nRope = 7\n");
        var preset = ("SeldaVel_preset_Mine.txt", "[Luggage]\nRope = 9\n");
        // LastPreset names 'mine' in lower case and still selects SeldaVel_preset_Mine.txt, whose
        // Rope 9 wins over the categories' 7. Without LastPreset the categories file applies.
        Assert.Contains("Rope=9", PoolLine(RunExample(Folder(cats, preset, (Cfg, "[General]\nLastPreset = mine\n"))), 1024));
        Assert.Contains("Rope=7", PoolLine(RunExample(Folder(cats, preset)), 1024));
    }

    [Fact]
    public void Hand_edited_weights_change_the_draw_and_survive_the_template()
    {
        // Apple at 0 leaves the pool, Rope's 100 tops the range and Stone's 5 is kept as is.
        string folder = Folder(("SeldaVel_items.txt", "# mine\nApple = 0\nRope = 100\nStone = 5\n"));
        string luggage = PoolLine(RunExample(folder), 1024);
        Assert.DoesNotContain("Apple", luggage);
        Assert.Contains("Rope=20", luggage);   // an old 0-100 value, mapped onto 1-20
        Assert.Contains("Stone=5", luggage);
        // The rewritten file keeps the hand-made values.
        string items = File.ReadAllText(Path.Combine(folder, "SeldaVel_items.txt"));
        Assert.Contains("\nApple = 0", items);
        Assert.Contains("\nStone = 5", items);
        Assert.Contains("\nBandage = 1", items);   // a new name appended
    }

    [Fact]
    public void Observe_writes_the_session_banner_and_roll_lines()
    {
        // With Observe on, start-up writes a session banner and pool lines to
        // SeldaVel_observe.log.
        string folder = Folder((Cfg, "[Diagnostics]\nObserve = true\n"));
        RunExample(folder);
        string log = File.ReadAllText(Path.Combine(folder, "SeldaVel_observe.log"));
        Assert.Contains("===== session start", log);
        Assert.Contains("| SeldaVel v3.3.7 =====", log);
        Assert.Contains("[KLP-POOL] 6 Pool(s) neu belegt.", log);
    }
}
