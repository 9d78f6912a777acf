/*
 * Tests the plug-in's parts directly, without loading the game: RenderMath sizing and mode
 * filtering, DisplayTransaction phases, ApiMember reflection lookup and the recovery file round
 * trip. DisplayTransaction runs against a small IDisplayHost that records Set and recovery calls.
 * Time is passed in seconds to Begin, Tick, Cancel, Exit and Recover, so timeouts are reached by
 * choosing numbers rather than waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValheimSupersampling;
using Xunit;

/// <summary>The rules the jobs rest on: sizes and modes, the display switch, the game API contract and recovery.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Fullscreen holds the FullScreenMode number, as the recovery JSON in JobTests shows, where 1
    /// is the windowed full-screen output. The rate defaults to 60/1.
    /// </summary>
    static DisplayMode Mode(int width, int height, int fullscreen, uint hz = 60) =>
        new DisplayMode { Width = width, Height = height, Fullscreen = fullscreen, RateNumerator = hz, RateDenominator = 1 };

    /// <summary>
    /// A mode read back from the recovery file is a new object, so it is compared field by field
    /// through this tuple.
    /// </summary>
    static (int, int, int, uint, uint) Fields(DisplayMode mode) => (mode.Width, mode.Height, mode.Fullscreen, mode.RateNumerator, mode.RateDenominator);

    [Fact]
    public void RenderSizesAndHigherModes()
    {
        Assert.True(RenderMath.TrySize(1366, 770, 125f, 16384, out int width, out int height, out string error));
        // 1366 x 1.25 = 1707.5 and 770 x 1.25 = 962.5. Both halves go up to 1708 and 963, not to
        // the nearest even number.
        Assert.Equal((1708, 963, ""), (width, height, error));
        Assert.False(RenderMath.TrySize(1920, 1080, 99f, 16384, out _, out _, out error));
        Assert.Equal("Use a render scale from 100% to 300%.", error);
        // 1920 x 3 = 5760 exceeds the 4096 limit.
        Assert.False(RenderMath.TrySize(1920, 1080, 300f, 4096, out _, out _, out error));
        Assert.False(RenderMath.TrySize(3840, 2160, 300f, 16384, out _, out _, out error));
        Assert.Equal("That resolution exceeds the texture size limit. Choose a lower scale.", error);

        // A higher mode must be larger and keep close to the 16:9 reference. 2560 x 1080 fails,
        // 2592 x 1440 (ratio 1.8) passes, and 2600 x 1440 (about 1.806) fails.
        Assert.False(RenderMath.IsHigher(Mode(2560, 1080, 0), 1920, 1080));
        Assert.True(RenderMath.IsHigher(Mode(2592, 1440, 0), 1920, 1080));
        Assert.False(RenderMath.IsHigher(Mode(2600, 1440, 0), 1920, 1080));
        DisplayMode first = Mode(2560, 1440, 0);
        // The 1280 x 720 mode is dropped as lower. The fullscreen-3 duplicate of 2560 x 1440 is
        // dropped because Key does not include Fullscreen.
        List<DisplayMode> modes = RenderMath.HigherModes(new[] { Mode(3840, 2160, 0), first, Mode(2560, 1440, 3), Mode(2560, 1440, 0, 120), Mode(1280, 720, 0) }, 1920, 1080);
        // Modes are ordered by size, and within one size the higher refresh rate comes first.
        Assert.Equal(new[] { "2560x1440@120/1", "2560x1440@60/1", "3840x2160@60/1" }, modes.Select(x => x.Key));
        // Among duplicates, the first one given is the one kept.
        Assert.Same(first, modes[1]);

        // A zero dimension on either side gives a ratio of 1, whatever the third argument is.
        Assert.Equal(1f, RenderMath.UiRatio(2160, 0, 1.5f));
        Assert.Equal(1f, RenderMath.UiRatio(0, 1080, 1.5f));
    }

    sealed class Host : IDisplayHost
    {
        /// <summary>
        /// Set changes Current only while Follows is true, so a test can make the output ignore a
        /// switch. Saved is null after ClearRecovery.
        /// </summary>
        public DisplayMode Current = Mode(1920, 1080, 1), Saved;
        public bool Follows = true;
        public DisplayMode Capture() => Current;
        public void Set(DisplayMode mode) { if (Follows) Current = mode; }
        public void SaveRecovery(DisplayMode original) => Saved = original;
        public void ClearRecovery() => Saved = null;
    }

    /// <summary>
    /// Every tick uses the same time, so a call counts frames without advancing any timeout.
    /// </summary>
    static void Ticks(DisplayTransaction display, int frames, double now)
    {
        for (int i = 0; i < frames; i++) display.Tick(now);
    }

    [Fact]
    public void SwitchIsConfirmedAfterThreeMatchingFramesAndKeptOnlyWhileItHolds()
    {
        var host = new Host();
        var display = new DisplayTransaction(host);
        DisplayMode native = host.Current, dsr = Mode(3840, 2160, 0);
        display.Begin(dsr, 0);
        Assert.Same(native, host.Saved);
        Assert.False(display.Keep());
        // One mismatching frame between matches resets the count. Only the third consecutive match
        // moves the switch to Confirming.
        Ticks(display, 2, 1);
        host.Current = native;
        display.Tick(1);
        host.Current = dsr;
        Ticks(display, 2, 1);
        Assert.Equal(SwitchPhase.Applying, display.Phase);
        display.Tick(1);
        Assert.Equal(SwitchPhase.Confirming, display.Phase);
        host.Current = Mode(3840, 2160, 1);
        // Keep re-checks the live output, so a mode that drifts to another Fullscreen value is
        // refused.
        Assert.False(display.Keep());
        host.Current = dsr;
        Assert.True(display.Keep());
        Assert.Equal(SwitchPhase.Active, display.Phase);
    }

    [Fact]
    public void UnansweredOrUnseenSwitchesRevertAndAnUnseenRestoreFails()
    {
        var host = new Host();
        var display = new DisplayTransaction(host);
        DisplayMode native = host.Current, dsr = Mode(3840, 2160, 0);
        display.Begin(dsr, 0);
        Ticks(display, 3, 1);
        display.Tick(15.9);
        Assert.Equal(SwitchPhase.Confirming, display.Phase);
        // Confirmation came at time 1, and the 15-second prompt reverts at 16, not at 15.9.
        display.Tick(16);
        Assert.Equal((SwitchPhase.Restoring, native), (display.Phase, host.Current));
        Assert.Same(native, host.Saved);
        // The recovery copy survives until three frames confirm the restore; only then is it
        // cleared and Idle reached.
        Ticks(display, 3, 17);
        Assert.Equal(SwitchPhase.Idle, display.Phase);
        Assert.Null(host.Saved);

        host.Follows = false;
        display.Begin(dsr, 100);
        host.Current = Mode(1280, 720, 1);
        display.Tick(119.9);
        Assert.Equal(SwitchPhase.Applying, display.Phase);
        // Because the host ignores Set, the 1280 x 720 output never matches. Applying gives up 20
        // seconds after Begin at 100.
        display.Tick(120);
        Assert.Equal(SwitchPhase.Restoring, display.Phase);
        display.Tick(134.9);
        display.Tick(135);
        // The restore is also never seen, and it fails 15 seconds later at 135. It keeps the
        // recovery copy and refuses any further Begin.
        Assert.Equal(SwitchPhase.Failed, display.Phase);
        Assert.Same(native, host.Saved);
        Assert.Throws<InvalidOperationException>(() => display.Begin(dsr, 136));
    }

    [Fact]
    public void ChainedSwitchKeepsTheFirstOriginalAndRecoverRestoresTheSavedMode()
    {
        var host = new Host();
        var display = new DisplayTransaction(host);
        DisplayMode native = host.Current, first = Mode(2560, 1440, 0);
        display.Begin(first, 0);
        Ticks(display, 3, 0);
        display.Keep();
        display.Begin(Mode(3840, 2160, 0), 1);
        // A second Begin made from Active keeps the first native mode as Original, so the full way
        // back is not lost.
        Assert.Same(native, display.Original);
        Ticks(display, 3, 1);
        display.Cancel(2);
        Ticks(display, 3, 2);
        // Cancel returns to the previous kept mode and stays Active, with recovery still pointing
        // at native.
        Assert.Equal((SwitchPhase.Active, first, native), (display.Phase, host.Current, host.Saved));
        display.Exit(3);
        Ticks(display, 3, 3);
        Assert.Equal((SwitchPhase.Idle, native), (display.Phase, host.Current));
        Assert.Null(host.Saved);

        DisplayMode saved = Mode(1920, 1080, 3);
        display.Recover(saved, 10);
        // Recover makes the saved mode both the Original and the requested output.
        Assert.Equal((saved, saved), (display.Original, host.Current));
        Ticks(display, 3, 10);
        Assert.Equal(SwitchPhase.Idle, display.Phase);
    }

    class Base { public int m_inherited; }

    class Sample<T> : Base
    {
        public Dictionary<string, List<int>> m_map;
        void Go(T value) { }
        void Go(int value) { }
        bool Check() => true;
    }

    [Fact]
    public void GameMembersResolveOnlyWhenOwnerTypeAndStaticnessMatchExactlyOnce()
    {
        Func<string, Type> find = name => name == "Sample" ? typeof(Sample<int>) : null;
        Assert.Equal("m_map", new ApiMember("Sample", "m_map", "System.Collections.Generic.Dictionary<System.String,System.Collections.Generic.List<System.Int32>>", true).Resolve(find).Name);
        Assert.Throws<TypeLoadException>(() => new ApiMember("Missing", "m_map", "System.Int32", true).Resolve(find));
        // The field exists but its type differs, which counts as missing.
        Assert.Throws<MissingMemberException>(() => new ApiMember("Sample", "m_map", "System.Object", true).Resolve(find));
        // Fields declared only on the base type are not found on Sample.
        Assert.Throws<MissingMemberException>(() => new ApiMember("Sample", "m_inherited", "System.Int32", true).Resolve(find));
        // Check is an instance method, so a request for a static Check is refused.
        Assert.Throws<MissingMemberException>(() => new ApiMember("Sample", "Check", "System.Boolean", false, true).Resolve(find));
        // Sample<int> has Go(T) and Go(int), both taking Int32. Two matches fail the rule that a
        // member must match exactly once.
        Assert.Throws<MissingMemberException>(() => new ApiMember("Sample", "Go", "System.Void", false, false, "System.Int32").Resolve(find));
    }

    [Fact]
    public void RecoveryFileReadsBackWhatWasSavedAndIsReplacedWhole()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(folder, "recovery.json");
        var host = new UnityDisplayHost(path);
        Assert.Null(host.ReadRecovery());
        // Junk written first shows that SaveRecovery replaces the whole file rather than
        // overwriting its start.
        RecoveryFile.Write(path, new string('x', 1000));
        DisplayMode mode = Mode(2560, 1440, 3, 144);
        host.SaveRecovery(mode);
        Assert.Equal(Fields(mode), Fields(host.ReadRecovery()));
        // A single file in the folder means no side file is left behind after the save.
        Assert.Single(Directory.GetFiles(folder));
        File.WriteAllText(path, "{\"Width\":100}");
        // A mode missing fields is rejected instead of being read with defaults.
        Assert.Throws<InvalidDataException>(() => host.ReadRecovery());
        Directory.Delete(folder, true);
    }
}
