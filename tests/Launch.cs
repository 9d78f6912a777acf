using System;
using System.IO;
using BepInEx;
using UnityEngine;
using ValheimSupersampling;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test launches the game and the plug-in afresh, through the example's loading code, with its settings in a
/// folder of its own, and quits the game at the end.
/// </summary>
public abstract class Launch : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    protected World World;
    protected string Settings => Path.Combine(Folder, Plugin.Id + ".cfg");
    protected string Recovery => Path.Combine(Folder, Plugin.Id + ".recovery.json");

    protected Launch() { Engine.Reset(); Paths.ConfigPath = Folder; }

    public void Dispose() { Engine.Quit(); Directory.Delete(Folder, true); }

    /// <summary>Loads the plug-in and presses F8 until its start is over and the window opens.</summary>
    protected void Start()
    {
        World = World.Load();
        do { Engine.Press(KeyCode.F8); World.Wait(0); } while (Engine.Lines.Count == 0);
    }

    protected void Relaunch() { Engine.Quit(); Engine.Reset(); Start(); }

    /// <summary>Each click, then a frame that shows what it did.</summary>
    protected static void Click(params string[] texts)
    {
        foreach (string text in texts) { Engine.Click(text); Engine.Frame(); Engine.Frame(); }
    }

    protected static void Until(string line)
    {
        for (int frame = 0; !Engine.Lines.Contains(line); frame++)
        {
            Assert.True(frame < 100, "Never shown: " + line);
            Engine.Frame();
        }
    }

    protected static void AssertOutput(int width, int height, FullScreenMode mode) =>
        Assert.Equal((width, height, mode), (Screen.width, Screen.height, Screen.fullScreenMode));

    /// <summary>System DSR at 3840 x 2160, kept.</summary>
    protected static void EnterDsr()
    {
        Click("System DSR", "3840 x 2160  @ 60 Hz", "Apply");
        Until("[Keep]");
        Click("Keep");
        Until("Active: System DSR   |   Output: 3840 x 2160  @ 60 Hz");
    }
}
