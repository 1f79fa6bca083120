using System;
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
        Plugin.Enabled.Value = true;
        Plugin.Giga.Value = false;
        Plugin.SuperBean.Value = false;
        CatFile.ApplyDefault();
        LootData.PopulateLootData();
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
