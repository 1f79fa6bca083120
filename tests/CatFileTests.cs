/*
 * Checks the categories file. Load renames the old-named file only while the new one is absent. It
 * reads an old file without a [Format] section, where a vanilla group name expands to its kinds,
 * and Save then writes the current format back.
 */
using System.IO;
using BepInEx;
using Xunit;

namespace SeldaVel.Tests;

public class CatFileTests : HostTest
{
    [Fact]
    public void Categories_file_is_renamed_once_and_round_trips()
    {
        string old = Path.Combine(Paths.ConfigPath, "SeldaVel_kategorien.txt");
        string file = Path.Combine(Paths.ConfigPath, "SeldaVel_categories.txt");
        // an old file: no [Format] section, so a vanilla group takes its kinds along
        File.WriteAllText(old, "[Vanilla]\nVines = 1\n[Settings]\nGigaRandomize = 1\n"
                               + "[Luggage Big]\nMultiplier = 4\nDefault = 3\nRope = 7\n");
        CatFile.Load();
        Assert.False(File.Exists(old));
        Assert.True(Cats.IsVanilla("Vines Spiky"));
        Assert.True(Plugin.Giga.Value);
        Assert.Equal(7, Cats.Of("Luggage Big", "Rope"));
        // Apple is not listed, so it takes the tab's Default of 3.
        Assert.Equal(3, Cats.Of("Luggage Big", "Apple"));

        CatFile.Save();
        var text = File.ReadAllLines(file);
        foreach (var line in new[] { "[Format]", "Version = 3", "[Vanilla]", "Vines Spiky = 1", "[Settings]",
                     "GigaRandomize = 1", "[Luggage Big]", "Multiplier = 4", "Default = 3", "Rope = 7" })
            Assert.Contains(line, text);

        CatFile.ApplyDefault();
        Plugin.Giga.Value = false;
        // Defaults are cleared and Giga is off, so everything asserted below must be read back
        // from the saved file rather than from this Rope = 2.
        File.WriteAllText(old, "[Luggage]\nRope = 2\n");
        CatFile.Load();
        Assert.True(File.Exists(old));   // the new file exists: no second rename
        Assert.True(Cats.IsVanilla("Vines Jungle"));
        Assert.True(Plugin.Giga.Value);
        Assert.Equal(7, Cats.Of("Luggage Big", "Rope"));
        Assert.Equal(4f, Cats.AmountOf("Luggage Big"));
    }
}
