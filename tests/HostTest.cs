using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using BepInEx;
using Example;
using Photon.Pun;
using SeldaVel;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldaVel.Tests;

/// <summary>
/// The plugin is loaded once per process, as the loader does, into the example's host. Each test
/// gets a fresh config folder and starts from the shipped default; a test that needs a fresh start
/// runs the example in a child process.
/// </summary>
public abstract class HostTest
{
    protected static readonly string HostFolder = NewFolder();

    static HostTest()
    {
        Host.Start(HostFolder);
        LootData.PopulateLootData();
        Engine.Frame();
    }

    protected HostTest()
    {
        Paths.ConfigPath = NewFolder();
        PhotonNetwork.IsMasterClient = true;
        PhotonNetwork.InRoom = false;
        PhotonNetwork.CurrentRoom = null;
        Ascents.currentAscent = 0;
        foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
            if (mb.gameObject != Host.Loader) UnityEngine.Object.Destroy(mb.gameObject);
        Plugin.Enabled.Value = true;
        Plugin.Giga.Value = false;
        Plugin.SuperBean.Value = false;
        Plugin.SuperBeanCount.Value = 2;
        Plugin.ShowIcons.Value = false;
        Plugin.CleanupPerFrame.Value = 10;
        CatFile.ApplyDefault();
        LootData.PopulateLootData();
    }

    /// <summary>The items that the action brought into the scene, by name.</summary>
    protected static List<string> NewItems(Action action)
    {
        var before = new HashSet<Item>(UnityEngine.Object.FindObjectsOfType<Item>(true));
        action();
        return UnityEngine.Object.FindObjectsOfType<Item>(true).Where(i => !before.Contains(i)).Select(i => i.name).ToList();
    }

    /// <summary>The tab's own list: every item at 0 but the given ones.</summary>
    protected static void Only(string tab, params (string Name, int Weight)[] rows)
    {
        foreach (var n in Core.UiNames) Cats.Set(tab, n, 0);
        foreach (var r in rows) Cats.Set(tab, r.Name, r.Weight);
    }

    protected static string NewFolder() { return Directory.CreateTempSubdirectory("seldavel-").FullName; }

    /// <summary>Runs the built example on the folder and returns what it printed.</summary>
    protected static string RunExample(string folder)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "Example.dll"), folder }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, output);
        return output;
    }

    /// <summary>A folder with the given files, for a fresh start.</summary>
    protected static string Folder(params (string Name, string Text)[] files)
    {
        string folder = NewFolder();
        foreach (var f in files) File.WriteAllText(Path.Combine(folder, f.Name), f.Text);
        return folder;
    }

    protected static string PoolLine(string output, int pool)
    {
        foreach (var line in output.Split('\n'))
            if (line.Trim().StartsWith("pool " + pool + ":")) return line.Trim();
        return null;
    }
}
