/*
 * Drives the loaded plug-in the way a player would, using the F8 window, mode clicks, typed render
 * scales, hot keys and quitting. It then checks the camera target, the screen output, the settings
 * file and the recovery file. Each test gets a fresh folder and a reset Engine from Launch, and
 * most call Start to open the window first. Click and Until step frames so the plug-in can act on
 * each input before the assertions read Engine.Lines.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimSupersampling;
using Xunit;

/// <summary>One test a job, as a player does it in the game, through the plug-in as the game loads it.</summary>
public sealed class JobTests : Launch
{
    [Fact]
    public void LoadAndStart()
    {
        Start();
        Assert.Contains("Press F8 to choose supersampling.", Engine.Lines);
        Assert.Contains("NativeWidth = 1920", File.ReadAllLines(Settings));
        Assert.Contains("NativeHeight = 1080", File.ReadAllLines(Settings));
        // Counting only methods whose patch owners include Plugin.Id ignores patches from any
        // other owner. Exactly seven game methods must be patched after start.
        Assert.Equal(7, Harmony.GetAllPatchedMethods().Count(x => Harmony.GetPatchInfo(x).Owners.Contains(Plugin.Id)));
    }

    [Fact]
    public void BatchModeDisablesThePlugin()
    {
        // Batch mode is set before World.Load, so the plug-in sees it from the first frame.
        // Waiting 2.1 seconds runs past the start that Launch.Start waits for, and afterwards
        // nothing may be enabled, written or patched.
        Application.isBatchMode = true;
        World = World.Load();
        World.Wait(2.1);
        Assert.False(Plugin.Instance.enabled);
        Assert.False(File.Exists(Settings));
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
    }

    [Fact]
    public void SettingsWindowTakesAndHandsBackTheGame()
    {
        Start();
        // These are the three ways to close the window. Each pass begins with the window open and
        // ends by reopening it with F8 for the next pass.
        foreach (System.Action close in new System.Action[] { () => Engine.Press(KeyCode.F8), () => Engine.Press(KeyCode.Escape), () => Engine.Click("Close") })
        {
            int updates = World.GameCamera.m_cameraUpdates;
            // This call locks and hides the cursor, yet one frame later the assertions expect it
            // free and visible, so the open window must win over the game's capture.
            World.GameCamera.UpdateMouseCapture();
            Engine.Frame();
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            Assert.False(World.Events.enabled);
            Assert.True(Menu.IsVisible());
            Assert.False(World.Player.TakeInput(true));
            // An unchanged count shows that the camera's LateUpdate did no camera update while the
            // window was open.
            Assert.Equal(updates, World.GameCamera.m_cameraUpdates);
            close();
            // Two frames, as in Click: one for the close input and one for the game to take input
            // back. An empty Engine.Lines then means the window is gone.
            Engine.Frame();
            Engine.Frame();
            Assert.Empty(Engine.Lines);
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
            Assert.True(World.Events.enabled);
            Assert.False(Menu.IsVisible());
            Assert.True(World.Player.TakeInput(true));
            Engine.Press(KeyCode.F8);
            Engine.Frame();
        }
    }

    [Fact]
    public void InGameRendersTheWorldAboveTheOutput()
    {
        Start();
        Click("In-Game");
        Engine.Type("Render scale (%)", "175");
        Click("Apply");
        RenderTexture world = World.Camera.targetTexture;
        // At 175%, 1920 x 1080 becomes 1920 x 1.75 = 3360 by 1080 x 1.75 = 1890. With the default
        // choices the texture uses trilinear filtering with mipmaps.
        Assert.Equal((3360, 1890, FilterMode.Trilinear, true), (world.width, world.height, world.filterMode, world.useMipMap));
        // The display surface's RawImage must show the very texture the camera renders into.
        Assert.Same(world, World.Surface.texture);
        Click("Prefilter downsampling (smoother edges)", "Apply");
        Assert.Equal((FilterMode.Bilinear, false), (World.Camera.targetTexture.filterMode, World.Camera.targetTexture.useMipMap));
        Assert.Contains("Mode = InGame", File.ReadAllLines(Settings));
        Assert.Contains("RenderScale = 175", File.ReadAllLines(Settings));
        world = World.Camera.targetTexture;
        // One input is not a number and one is above 300. Each must show its notice, keep the same
        // texture object and leave the saved scale at 175.
        foreach ((string typed, string notice) in new[] { ("abc", "Enter a render scale such as 150 or 162.5."), ("350", "Use a render scale from 100% to 300%.") })
        {
            Engine.Type("Render scale (%)", typed);
            Click("Apply");
            Assert.Contains(notice, Engine.Lines);
            Assert.Same(world, World.Camera.targetTexture);
            Assert.Contains("RenderScale = 175", File.ReadAllLines(Settings));
        }
        // After a fresh launch the saved In-Game mode at 175% is applied again, giving the same
        // 3360 width.
        Relaunch();
        Assert.Contains("Active: In-Game   |   Output: 1920 x 1080  @ 60 Hz", Engine.Lines);
        Assert.Equal(3360, World.Camera.targetTexture.width);
    }

    [Fact]
    public void SystemDsrSwitchesTheOutputUntilKeptOrReverted()
    {
        Start();
        // On a non-Windows platform, System DSR is refused and the output stays as it was.
        Application.platform = RuntimePlatform.LinuxPlayer;
        Click("System DSR", "Apply");
        Assert.Contains("System DSR switching requires Windows. Use In-Game on this platform.", Engine.Lines);
        AssertOutput(1920, 1080, FullScreenMode.FullScreenWindow);
        Application.platform = RuntimePlatform.WindowsPlayer;
        // The offered modes are those above 1920 x 1080, smallest first. Replacing "(o)" makes the
        // check independent of which entry is selected.
        Assert.Equal(new[] { "( ) 2560 x 1440  @ 60 Hz", "( ) 2880 x 1620  @ 60 Hz", "( ) 3840 x 2160  @ 60 Hz" },
                     Engine.Lines.Where(x => x.Contains(" x ") && x.StartsWith("(")).Select(x => x.Replace("(o)", "( )")));
        Click("3840 x 2160  @ 60 Hz", "Apply");
        AssertOutput(3840, 2160, FullScreenMode.ExclusiveFullScreen);
        // The recovery file exists for as long as a switch is pending, until it is kept or
        // reverted.
        Assert.True(File.Exists(Recovery));
        Assert.Contains("[Keep] (disabled)", Engine.Lines);
        Until("Keep this resolution?");
        Assert.Contains("Automatic revert in 15 seconds.", Engine.Lines);
        Click("Revert");
        Until("[Apply]");
        Assert.Contains("Active: Off   |   Output: 1920 x 1080  @ 60 Hz", Engine.Lines);
        AssertOutput(1920, 1080, FullScreenMode.FullScreenWindow);
        EnterDsr();
        // The unpatched factor would be min(1, min(3840/1920, 2160/1080)) = 1. Expecting 2 shows
        // the UI is sized against the 1920 x 1080 reference rather than the 4K output.
        Assert.Equal(2f, World.Gui.GetScreenSizeFactor());
        // The native reference is locked while in DSR.
        Click("Display reference and diagnostics");
        Assert.DoesNotContain("[Use current game output as native reference]", Engine.Lines);
        Engine.Type("Width", "2560");
        Click("Apply");
        Assert.Contains("Turn DSR off before changing the native display reference.", Engine.Lines);
    }

    [Fact]
    public void OffRestoresTheOriginalOutput()
    {
        Start();
        // The two ways to turn the mode off are the button and Ctrl+F8.
        foreach (System.Action off in new System.Action[] { () => Engine.Click("Off / restore"), () => Engine.Press(KeyCode.LeftControl, KeyCode.F8) })
        {
            EnterDsr();
            off();
            Engine.Frame();
            Engine.Frame();
            // Ctrl+F8 closes the window as well.
            if (Engine.Lines.Count == 0) Engine.Press(KeyCode.F8);
            Until("[Apply]");
            Assert.Contains("Active: Off   |   Output: 1920 x 1080  @ 60 Hz", Engine.Lines);
            AssertOutput(1920, 1080, FullScreenMode.FullScreenWindow);
            // Turning off must delete the recovery file and save Mode = Off.
            Assert.False(File.Exists(Recovery));
            Assert.Contains("Mode = Off", File.ReadAllLines(Settings));
        }
        Click("In-Game", "Apply");
        Assert.True(World.Camera.targetTexture);
        Click("Off / restore");
        // A RenderTexture that has been destroyed, or is null, tests false, so Off must remove the
        // In-Game target.
        Assert.False(World.Camera.targetTexture);
        EnterDsr();
        Click("In-Game", "Apply");
        Until("Active: In-Game   |   Output: 1920 x 1080  @ 60 Hz");
        Engine.Frame();
        // Going from DSR to In-Game first restores 1920 x 1080 output, then renders at the default
        // 150%, giving 1920 x 1.5 = 2880. The extra frame lets the texture be rebuilt for that
        // output.
        Assert.Equal(2880, World.Camera.targetTexture.width);
    }

    [Fact]
    public void RecoveryRestoresTheModeOfAnEarlierSession()
    {
        // This imitates a session that ended inside a 4K exclusive switch. Fullscreen 1 is
        // FullScreenMode.FullScreenWindow, the mode Start must return to.
        File.WriteAllText(Recovery, "{\"Width\":1920,\"Height\":1080,\"Fullscreen\":1,\"RateNumerator\":60,\"RateDenominator\":1}");
        Screen.SetResolution(3840, 2160, FullScreenMode.ExclusiveFullScreen, new RefreshRate { numerator = 60, denominator = 1 });
        Start();
        Assert.Contains("Restoring display settings from the previous session.", Engine.Lines);
        Until("Recovered the display settings from the previous session.");
        AssertOutput(1920, 1080, FullScreenMode.FullScreenWindow);
        Assert.Contains("Mode = Off", File.ReadAllLines(Settings));
        Assert.False(File.Exists(Recovery));
        // An unreadable recovery file must produce exactly one "Startup recovery: " line, and the
        // window must still offer Apply.
        File.WriteAllText(Recovery, "{");
        Relaunch();
        Assert.StartsWith("Startup recovery: ", Engine.Lines.Single(x => x.StartsWith("Startup")));
        Assert.Contains("[Apply]", Engine.Lines);
    }

    [Fact]
    public void DiagnosticReportIsWritten()
    {
        Start();
        Click("Display reference and diagnostics", "Write diagnostic report");
        Assert.Contains("Saved BepInEx/config/mods.valheim.supersampling.diagnostics.txt", Engine.Lines);
        string[] report = File.ReadAllLines(Path.Combine(Folder, "mods.valheim.supersampling.diagnostics.txt"));
        Assert.Contains("  Main Camera; depth 0; target screen; Forward", report);
        Assert.Contains("  mods.valheim.supersampling 0.1.4", report);
        // Each display mode appears with its DisplayMode.Key in brackets, in the same width x
        // height @ rate numerator / denominator form that RuleTests checks.
        Assert.Contains("  3840 x 2160  @ 60 Hz [3840x2160@60/1]", report);
    }

    [Fact]
    public void ReloadShowsEditedSettings()
    {
        Start();
        // The file is edited on disk behind the plug-in's back; only the reload may bring the 200
        // into the window.
        File.WriteAllText(Settings, File.ReadAllText(Settings).Replace("RenderScale = 150", "RenderScale = 200"));
        Click("Display reference and diagnostics", "Reload configuration file");
        Assert.Contains("Configuration loaded. Select a mode and Apply.", Engine.Lines);
        Click("In-Game");
        Assert.Contains("Render scale (%) [200]", Engine.Lines);
    }

    [Fact]
    public void AnotherRendererTurnsSupersamplingOff()
    {
        Start();
        Click("In-Game", "Apply");
        Engine.Press(KeyCode.F8);
        Engine.Frame();
        var other = new RenderTexture(1920, 1080, 24, UnityEngine.Experimental.Rendering.DefaultFormat.LDR);
        // Another component takes over the camera by setting its own target texture while In-Game
        // is active.
        World.Camera.targetTexture = other;
        Engine.Frame();
        Engine.Frame();
        Assert.StartsWith("Supersampling disabled: Another renderer owns this camera.", Engine.Lines.Single(x => x.StartsWith("Supersampling")));
        Assert.Contains("Active: Off   |   Output: 1920 x 1080  @ 60 Hz", Engine.Lines);
        // Turning off must leave the other component's texture in place rather than clearing it.
        Assert.Same(other, World.Camera.targetTexture);
    }

    [Fact]
    public void QuitInsideDsrSetsTheOutputBack()
    {
        Start();
        EnterDsr();
        // Quitting while in DSR must restore the 1920 x 1080 window and remove every patch.
        Engine.Quit();
        AssertOutput(1920, 1080, FullScreenMode.FullScreenWindow);
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
    }
}
