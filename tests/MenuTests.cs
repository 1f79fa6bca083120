/*
 * Drives the settings window through a recorded GUI. Home opens it, Click and ClickInRow press
 * buttons by label, Type edits a text field given its current text, and Has, ShowsText and
 * GUI.Drawn inspect what was drawn. Each test changes tab weights, multipliers, presets, options
 * or input and checks the result in Cats, Plugin settings, LootData or files in the config folder.
 * Button labels carry their state, such as a value or a loaded marker, so each click must use the
 * label as it reads after the previous step.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

namespace SeldaVel.Tests;

public class MenuTests : MenuTest
{
    /// <summary>
    /// Database ID for an item name, used to index LootData weights.
    /// </summary>
    static ushort Id(string name) { ItemDatabase.TryGetItem(name, out var it); return it.itemID; }

    [Fact]
    public void F6_opens_the_window_and_X_closes_it()
    {
        Home();
        Assert.True(Shown);
        Click("X");
        Assert.False(Shown);
        Engine.Press(KeyCode.F6);
        Engine.Frame();
        Assert.True(Shown);
    }

    [Fact]
    public void Rows_and_ALL_set_weights_in_the_current_tab()
    {
        Home();
        // Opens the luggage group, whose sub-tabs include Big, Ancient and a tab for all luggage.
        Click("Luggages ▸");
        Assert.True(Has("Big") && Has("Ancient") && Has("Luggages (all)"));
        // Rope starts at weight 1, so + gives 2; the 20 button then sets the value directly.
        ClickInRow("Rope", "+");
        Assert.Equal(2, Cats.Of("Luggage", "Rope"));
        ClickInRow("Rope", "20");
        Assert.Equal(20, Cats.Of("Luggage", "Rope"));
        ShowsText("Luggage · Rope = 20");
        // Global keeps Rope at 1 because row buttons touch only the open tab.
        Assert.Equal(1, Cats.Of("Global", "Rope"));

        // ALL steps every row of the tab: Rope goes from 20 to 19 and Apple from 1 to 0.
        ClickInRow("ALL", "−");
        Assert.Equal(19, Cats.Of("Luggage", "Rope"));
        Assert.Equal(0, Cats.Of("Luggage", "Apple"));

        Type("", "19");   // a number lists the items of that weight
        Assert.True(Has("Rope", "Label"));
        Assert.False(Has("Apple", "Label"));
        Type("19", "app");   // else by name
        Assert.True(Has("Apple", "Label"));
        Assert.False(Has("Rope", "Label"));
    }

    [Fact]
    public void Tab_switches_multipliers_vanilla_and_apply()
    {
        Home();
        Click("Luggages ▸");
        // Randomize in the group view marks the whole group vanilla, Luggage Big included; turning
        // it off again reaches plain Luggage too.
        Click("Randomize:  ON");
        Assert.True(Cats.IsVanilla("Luggage Big"));
        ShowsText("this tab is left as the game has it");
        Click("Randomize:  OFF (vanilla)");
        Assert.False(Cats.IsVanilla("Luggage"));
        // The multiplier moves in steps of 0.5, so x3 becomes 3.5, and it reaches the Luggage Big
        // tab.
        ClickInRow("Multiplier  x3", "+");
        Assert.Equal(3.5f, Cats.AmountOf("Luggage Big"));

        Click("◀ All tabs");
        Click("Bushes");
        ClickInRow("Spots  x1", "+");
        Assert.Equal(1.5f, Cats.SpotsOf("Bushes"));
        Click("Vanilla");   // the game's rarity, on 1-20
        Assert.Equal(20, Cats.Of("Bushes", "Apple"));
        Assert.Equal(12, Cats.Of("Bushes", "Rope"));
        // Vanilla only edits the tab. The pool keeps Rope at 1 until Apply Changes rebuilds it,
        // with Rope at 12 and Bandage at 8.
        Assert.Equal(1, LootData.AllSpawnWeightData[Host.Bushes][Id("Rope")]);
        Click("Apply Changes");
        Assert.Equal(12, LootData.AllSpawnWeightData[Host.Bushes][Id("Rope")]);
        Assert.Equal(8, LootData.AllSpawnWeightData[Host.Bushes][Id("Bandage")]);
    }

    [Fact]
    public void Presets_save_share_import_load_overwrite_delete_and_default()
    {
        // Presets and main files go to the test folder so they can be checked on disk.
        Paths.ConfigPath = HostFolder;
        Home();
        ClickInRow("Rope", "5");
        Click("Presets");
        Click("Save");   // no name: nothing saved
        Assert.False(File.Exists(Path.Combine(HostFolder, "SeldaVel_preset_.txt")));
        Type("", "Mine");
        Click("Save");
        ShowsText("preset 'Mine' saved");
        Assert.True(File.Exists(Path.Combine(HostFolder, "SeldaVel_preset_Mine.txt")));

        // A row label gains '<- loaded' once its preset is saved or loaded, and clicks must match
        // that label.
        ClickInRow("Mine   <- loaded", "Share");
        // Share puts a code with this prefix on the clipboard. Importing it back under a name
        // already taken yields 'Mine 2'.
        Assert.StartsWith("ELTATEC1:", GUIUtility.systemCopyBuffer);
        Click("Import from clipboard");
        ShowsText("imported as 'Mine 2'");
        // Clipboard text without the prefix is refused.
        GUIUtility.systemCopyBuffer = "hello";
        Click("Import from clipboard");
        ShowsText("clipboard holds no preset code");

        ClickInRow("Mine 2", "Load");
        ShowsText("preset 'Mine 2' loaded");
        // Closes the preset panel so the weight rows can be clicked again.
        Click("Presets  ▾");
        ClickInRow("Rope", "10");
        Click("Presets");
        ClickInRow("Mine 2   <- loaded", "Overwrite");
        ShowsText("preset 'Mine 2' saved");
        Assert.Contains("Rope = 10", File.ReadAllText(Path.Combine(HostFolder, "SeldaVel_items.txt")));   // the main files too
        ClickInRow("Mine 2   <- loaded", "Delete");
        Assert.False(File.Exists(Path.Combine(HostFolder, "SeldaVel_preset_Mine 2.txt")));
        // Loading Mine brings back Rope 5 and makes Mine the preset the footer button writes into.
        ClickInRow("Mine", "Load");

        // the footer writes into the loaded preset
        Click("Presets  ▾");
        Click("Save/Overwrite preset");
        ShowsText("saved into preset 'Mine'");
        // the next start loads the last used preset
        Assert.Contains("Rope=5", PoolLine(RunExample(HostFolder), 1024));

        // Default drops the loaded preset and returns Rope to 1.
        Click("Presets");
        Click("Default");
        ShowsText("default restored");
        Assert.Equal(1, Cats.Of("Luggage", "Rope"));
        Click("Presets  ▾");
        Click("Save/Overwrite preset");   // nothing loaded: asks for a name
        ShowsText("your settings are NOT saved yet");
    }

    [Fact]
    public void Options_switch_settings_beans_and_theme()
    {
        Home();
        Click("Options");
        // Each toggle flips its setting and relabels itself, so the next click must name the new
        // state.
        Click("Enable Mod  ON");
        Assert.False(Plugin.Enabled.Value);
        Click("Enable Mod  OFF");
        Click("Giga Randomize  OFF");
        Assert.True(Plugin.Giga.Value);
        Click("Showing: names");
        Assert.True(Plugin.ShowIcons.Value);
        Click("Showing: icons");

        Click("Super Bean Mode:  OFF");
        // The count is set from outside the window; a frame lets the row label show 4.
        Plugin.SuperBeanCount.Value = 4;
        Engine.Frame();
        ClickInRow("Beans  4", "+");
        // At 5 the + has no effect, so 5 is the ceiling for the bean count.
        ClickInRow("Beans  5", "+");
        Assert.Equal(5, Plugin.SuperBeanCount.Value);
        ClickInRow("Beans  5", "−");
        Assert.Equal(4, Plugin.SuperBeanCount.Value);
        var field = GUI.Drawn.Last(d => d.Kind == "TextField");
        // 5000 is clamped to 3000 and the field shows the clamped value. Non-numeric text leaves
        // the setting unchanged.
        Click(field, "5000");
        Assert.Equal(3000f, Plugin.BeanForce.Value);
        Assert.Equal("3000", GUI.Drawn.Last(d => d.Kind == "TextField").Text);
        Click(GUI.Drawn.Last(d => d.Kind == "TextField"), "abc");
        Assert.Equal(3000f, Plugin.BeanForce.Value);

        Plugin.Theme.Value = 99;   // outside the table: Classic, with the styles built once
        Engine.Frame();
        // The next texture gets exactly the following ID only if drawing the frame created no
        // texture, which shows the styles are built once.
        int next = new Texture2D(1, 1).GetInstanceID() + 1;
        Engine.Frame();
        Assert.Equal(next, new Texture2D(1, 1).GetInstanceID());
        Click("Ocean");
        ShowsText("Colour scheme - Ocean");
        // Picking a theme saves it to the config file at once; Ocean is stored as 3.
        Assert.Contains("Theme = 3", File.ReadAllText(Path.Combine(HostFolder, Plugin.GUID + ".cfg")));
        Click("Classic");
    }

    [Fact]
    public void Open_menu_takes_the_cursor_and_the_players_input()
    {
        var input = new GameObject("Player").AddComponent<CharacterInput>();
        new GameObject("Cursor").AddComponent<CursorHandler>();
        Home();
        // While the menu is open, W and E must reach neither movement nor interaction, and the
        // cursor must be free.
        Engine.Press(KeyCode.W);
        Engine.Press(KeyCode.E);
        Engine.Frame();
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        Assert.Equal(0f, input.movementInput.y);
        Assert.False(input.interactWasPressed || input.interactIsPressed || input.interactWasReleased);

        Click("X");
        // After closing, the cursor locks again and W and R reach the player, with R registering
        // as emote.
        Engine.Press(KeyCode.W);
        Engine.Press(KeyCode.R);
        Engine.Frame();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Equal(1f, input.movementInput.y);
        Assert.True(input.emoteIsPressed);
    }

    [Fact]
    public void Icons_show_per_row_with_the_warp_ball_and_the_poison_tag()
    {
        Plugin.ShowIcons.Value = true;
        Home();
        ItemDatabase.TryGetItem("Apple", out var apple);
        // Icons mode draws each item's own icon texture, and poisonous items also get a (Poison)
        // tag.
        Assert.Contains(GUI.Drawn, d => d.Texture == apple.UIData.icon);
        ShowsText("(Poison)");
        Type("", "Warpsketball");
        // The warp ball is the only texture drawn 29 wide. It is built at 8 px from the ball icon
        // and tinted so blue outweighs red on average.
        var ball = GUI.Drawn.Single(d => d.Kind == "Texture" && d.Rect.width == 29).Texture as Texture2D;
        Assert.Equal(8, ball.width);   // made from the ball icon, recoloured from orange to blue
        Assert.True(ball.GetPixels().Average(c => c.b) > ball.GetPixels().Average(c => c.r));
    }
}
