using System.Linq;
using UnityEngine;
using Xunit;

namespace SeldaVel.Tests;

/// <summary>Drives the plugin's window as a person would: keys, clicks and typing, frame by frame.</summary>
public abstract class MenuTest : HostTest
{
    protected static bool Shown => Has("SeldaVel  ·  3.3.7", "Label");

    protected static bool Has(string text, string kind = "Button") { return GUI.Drawn.Any(d => d.Kind == kind && d.Text == text); }

    protected static Drawn Find(string text, string kind = "Button") { return GUI.Drawn.First(d => d.Kind == kind && d.Text == text); }

    /// <summary>Clicks the control (typing into a text field), then steps a frame to see the result.</summary>
    protected static void Click(Drawn d, string typed = null)
    {
        Engine.Click(d.Rect.x + d.Rect.width / 2, d.Rect.y + d.Rect.height / 2, typed);
        Engine.Frame();
        Engine.Frame();
    }

    protected static void Click(string text) { Click(Find(text)); }

    protected static void Type(string fieldText, string typed) { Click(Find(fieldText, "TextField"), typed); }

    /// <summary>The button of a list row, found by the row's label.</summary>
    protected static void ClickInRow(string rowLabel, string button)
    {
        var row = Find(rowLabel, "Label").Rect;
        Click(GUI.Drawn.First(d => d.Kind == "Button" && d.Text == button
                                   && d.Rect.y + d.Rect.height / 2 > row.y && d.Rect.y + d.Rect.height / 2 < row.y + row.height));
    }

    protected static void ShowsText(string part) { Assert.Contains(GUI.Drawn, d => d.Text != null && d.Text.Contains(part)); }

    /// <summary>The open window on its main page, at the top tab row, with an empty search.</summary>
    protected static void Home()
    {
        Engine.Frame();
        if (!Shown) { Engine.Press(KeyCode.F6); Engine.Frame(); }
        if (Has("Options  ▾")) Click("Options  ▾");
        if (Has("Presets  ▾")) Click("Presets  ▾");
        while (GUI.Drawn.FirstOrDefault(d => d.Kind == "Button" && d.Text.StartsWith("◀")) is Drawn back) Click(back);
        if (GUI.Drawn.FirstOrDefault(d => d.Kind == "TextField") is Drawn search && search.Text != "") Click("x");
    }
}
