/*
 * Runs a BepInEx plugin that supersamples the game's 3D view in one of two ways: in-game, by
 * rendering into a larger target through NativeRenderer, or by switching the OS output to a higher
 * system mode through a DisplayTransaction that has timed confirmation and a recovery file. Awake
 * binds the configuration and installs the Harmony hooks. Start waits two seconds, fills in the
 * native reference, and then either recovers a mode left over from an earlier session or resumes
 * InGame. Update advances the transaction every frame, and when its phase changes it syncs
 * RuntimeMode and the saved Mode. The IMGUI window edits draft fields that only ApplySettings
 * commits, while afterRestoreMode and returnMode hold the mode to adopt once a restore reaches
 * Idle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace ValheimSupersampling
{
    /// <summary>
    /// One component holds all plugin state. The static Instance lets the static Harmony patch
    /// methods below read the live windowOpen flag.
    /// </summary>
    [BepInPlugin(Id, Name, Version)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim.x86_64")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "mods.valheim.supersampling";
        public const string Name = "SuperSampling (DSR)";
        public const string Version = "0.1.4";
        /// <summary>
        /// Set in Awake and cleared in Shutdown only while it still points at this object. Every
        /// patch method checks it for null first.
        /// </summary>
        internal static Plugin Instance;

        internal NativeRenderer Renderer;
        internal UiCompensation Ui;
        ConfigEntry<SamplingMode> modeEntry;
        ConfigEntry<float> scaleEntry, uiAdjustmentEntry;
        ConfigEntry<bool> keepUiEntry, mipEntry;
        ConfigEntry<int> nativeWidthEntry, nativeHeightEntry;
        ConfigEntry<string> resolutionEntry;
        ConfigEntry<KeyboardShortcut> menuKey, resetKey;
        Harmony harmony;
        DisplayTransaction display;
        UnityDisplayHost displayHost;
        bool initialized, shutdown;
        /// <summary>
        /// Single status line shown at the bottom of the settings window. Most paths replace it
        /// rather than add to it.
        /// </summary>
        string notice = "Starting...";
        /// <summary>
        /// Set by RenderingFailed and consumed on the next Update, so the turn-off and the
        /// reopening of the window happen in the frame loop rather than at the caller.
        /// </summary>
        bool renderFailed;
        /// <summary>
        /// Mode that was running before DSR was entered. ApplySettings records it only while not
        /// already in DSR, so a DSR-to-DSR switch keeps the earlier value.
        /// </summary>
        SamplingMode returnMode;
        /// <summary>
        /// Mode that Update adopts, and also saves to config, when the display transaction reaches
        /// Idle.
        /// </summary>
        SamplingMode afterRestoreMode;
        bool windowOpen;
        CursorLockMode previousCursorLock;
        bool previousCursorVisible;
        /// <summary>
        /// EventSystems that Update disabled while the window was open. SetWindow re-enables each
        /// of them on close, then clears the set.
        /// </summary>
        readonly HashSet<EventSystem> blockedEvents = new HashSet<EventSystem>();
        internal SamplingMode RuntimeMode { get; private set; }
        internal float RenderScale => scaleEntry.Value;
        internal bool Mipmapped => mipEntry.Value;
        /// <summary>
        /// A value of zero or below falls back to the current Screen size on every read. Start
        /// replaces any stored value under 320x240 with a one-time estimate.
        /// </summary>
        internal int NativeWidth => nativeWidthEntry.Value > 0 ? nativeWidthEntry.Value : Screen.width;
        internal int NativeHeight => nativeHeightEntry.Value > 0 ? nativeHeightEntry.Value : Screen.height;
        internal float UiAdjustment => uiAdjustmentEntry.Value;
        /// <summary>
        /// True only while SystemDSR is the runtime mode, the keep-UI setting is on, and
        /// UiCompensation reports support.
        /// </summary>
        internal bool CompensateUi => RuntimeMode == SamplingMode.SystemDSR && keepUiEntry.Value && Ui.Supported;
        /// <summary>
        /// Seconds read from the high-resolution Stopwatch, which does not depend on Unity's time
        /// scale. Each transaction call receives this value so it can measure its confirmation and
        /// revert timeouts.
        /// </summary>
        internal static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        internal void LogInfo(string text) => Logger.LogInfo(text);
        internal void LogWarning(string text) => Logger.LogWarning(text);

        void Awake()
        {
            Instance = this;
            // Batch mode and a null graphics device leave display null, so Start exits at its
            // first check and no config is bound.
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                enabled = false;
                return;
            }

            // Deliberately not an echo of the live resolution: leaving SSAA off must
            // leave Valheim's own graphics settings alone.
            modeEntry = Config.Bind("General", "Mode", SamplingMode.Off,
                "Off or InGame can resume on launch. SystemDSR is applied manually with F8 each session.");
            // The AcceptableValueRange makes BepInEx keep stored values between 100 and 300.
            // ApplySettings also checks typed text against the same range before writing it here.
            scaleEntry = Config.Bind("In-game", "RenderScale", 150f, new ConfigDescription("Percentage of output width AND height. 200% renders four times the pixels.", new AcceptableValueRange<float>(100f, 300f)));
            mipEntry = Config.Bind("In-game", "MipmappedDownsampling", true, "Trilinear mipmapped downsampling. Disable for a sharper basic bilinear filter.");
            keepUiEntry = Config.Bind("System DSR", "KeepUiAtNativeSize", true, "Compensate Valheim's GuiScaler to preserve native apparent UI size. InGame always keeps normal UI rendering.");
            uiAdjustmentEntry = Config.Bind("System DSR", "UiSizeAdjustment", 1f, new ConfigDescription("Extra UI size adjustment. 1 = automatic compensation only.", new AcceptableValueRange<float>(0.5f, 2f)));
            resolutionEntry = Config.Bind("System DSR", "Resolution", "", "Previously selected system mode; does not enable DSR in the driver.");
            // Zero marks the reference as unset. Start captures an estimate on the first launch
            // after that.
            nativeWidthEntry = Config.Bind("Display reference", "NativeWidth", 0, "Monitor native width. 0 captures the desktop/output size at startup; verify in F8.");
            nativeHeightEntry = Config.Bind("Display reference", "NativeHeight", 0, "Monitor native height. 0 captures the desktop/output size at startup; verify in F8.");
            menuKey = Config.Bind("Keys", "Settings", new KeyboardShortcut(KeyCode.F8), "Open settings.");
            // Update tests this shortcut before the menu key, and the else-if means a frame that
            // matches both only runs the emergency branch.
            resetKey = Config.Bind("Keys", "EmergencyOff", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl), "Disable supersampling and restore the pre-DSR resolution.");

            // Renderer and Ui must exist before their hooks are installed, and harmony must exist
            // before InstallInputHooks calls PatchIfPresent.
            Renderer = new NativeRenderer(this);
            Ui = new UiCompensation();
            harmony = new Harmony(Id);
            Renderer.Install(harmony);
            Ui.Install(harmony, this);
            InstallInputHooks();
            // The recovery file lives next to the BepInEx config. Start reads it to spot a session
            // that ended while the output was still switched.
            displayHost = new UnityDisplayHost(Path.Combine(Paths.ConfigPath, Id + ".recovery.json"));
            display = new DisplayTransaction(displayHost);
            Logger.LogInfo(Name + " " + Version + "; Unity " + Application.unityVersion + "; " + SystemInfo.graphicsDeviceName + "; " + SystemInfo.graphicsDeviceType);
            Logger.LogInfo("Reference target: Valheim " + GameApiContract.ReferenceGame + "; Unity " + GameApiContract.ReferenceUnity + "; BepInExPack " + GameApiContract.RequiredBepInExPack + ". Runtime hooks are checked separately.");
            Logger.LogInfo("Press " + menuKey.Value + " for settings; " + resetKey.Value + " for emergency Off.");
        }

        /// <summary>
        /// Coroutine that runs once after Awake. It waits two real-time seconds, fills the native
        /// reference, and picks the startup mode: recovery forces Off, a saved InGame resumes if
        /// the renderer is supported, and anything else becomes Off. Errors still mark the plugin
        /// initialized so hotkeys and the window keep working.
        /// </summary>
        IEnumerator Start()
        {
            if (!enabled || display == null) yield break;
            // Let the game and GUI settle before changing anything OS-level.
            yield return new WaitForSecondsRealtime(2f);
            // The delay gives Shutdown or a disable time to happen, so both are checked again
            // before anything changes.
            if (shutdown || !enabled) yield break;
            try
            {
                DisplayMode recovery = displayHost.ReadRecovery();
                // Values under 320x240, including the default 0, count as unset. Math.Max takes
                // the larger of window and desktop sizes: a 1920x1080 window on a 2560x1440
                // desktop gives 2560x1440. Config.Save below makes the estimate persistent.
                if (nativeWidthEntry.Value < 320 || nativeHeightEntry.Value < 240)
                {
                    Resolution desktop = Screen.currentResolution;
                    // A prior DSR mode is a bad estimate for the physical monitor. Its recorded
                    // original output is far safer; the desktop is a fallback for the first run.
                    nativeWidthEntry.Value = recovery != null ? recovery.Width : Math.Max(Screen.width, desktop.width);
                    nativeHeightEntry.Value = recovery != null ? recovery.Height : Math.Max(Screen.height, desktop.height);
                }
                initialized = true;
                // A recovery file means the earlier session left the output in a switched mode.
                // The saved mode and the mode after restore are both forced to Off before the
                // recorded mode is put back.
                if (recovery != null)
                {
                    modeEntry.Value = SamplingMode.Off; afterRestoreMode = SamplingMode.Off;
                    display.Recover(recovery, Now);
                    notice = "Restoring display settings from the previous session.";
                }
                else if (modeEntry.Value == SamplingMode.InGame && Renderer.Supported) { RuntimeMode = SamplingMode.InGame; notice = "In-game supersampling enabled."; }
                else { modeEntry.Value = SamplingMode.Off; notice = "Press " + menuKey.Value + " to choose supersampling."; }
                Config.Save();
            }
            catch (Exception ex)
            {
                // initialized is set here as well, so a failed startup still lets Update, the
                // hotkeys and the window run.
                initialized = true;
                notice = "Startup recovery: " + ex.GetBaseException().Message;
                LogWarning(notice);
            }
        }

        /// <summary>
        /// Per-frame loop: it handles hotkeys and deferred render failures, advances the display
        /// transaction, mirrors phase changes into RuntimeMode and config, and keeps UI events
        /// blocked while the window is open.
        /// </summary>
        void Update()
        {
            if (!initialized || shutdown) return;
            if (resetKey.Value.IsDown()) { TurnOff(); SetWindow(false); }
            else if (menuKey.Value.IsDown()) SetWindow(!windowOpen);
            // The failure is handled here rather than in RenderingFailed. TurnOff(false) keeps the
            // error text that RenderingFailed stored in notice.
            if (renderFailed) { renderFailed = false; TurnOff(false); SetWindow(true); }
            try
            {
                // The phase is read before Tick, so the syncing below runs only in the frame where
                // Tick changes it.
                SwitchPhase previous = display.Phase;
                display.Tick(Now);
                if (previous != display.Phase)
                {
                    notice = display.Notice;
                    if (display.Phase == SwitchPhase.Idle)
                    {
                        // Reaching Idle applies afterRestoreMode. That is InGame after a DSR to
                        // InGame change, the pre-DSR mode after a cancel, and Off after TurnOff or
                        // recovery.
                        RuntimeMode = afterRestoreMode; modeEntry.Value = afterRestoreMode; Config.Save(); LoadDraft();
                    }
                    else if (display.Phase == SwitchPhase.Restoring || display.Phase == SwitchPhase.Failed)
                    {
                        // While restoring or after a failure, the runtime mode follows whether the
                        // output is still in DSR, and any in-game render targets are released.
                        RuntimeMode = display.InDsr ? SamplingMode.SystemDSR : SamplingMode.Off;
                        Renderer.ReleaseAll();
                    }
                    else if (display.Phase == SwitchPhase.Active) RuntimeMode = SamplingMode.SystemDSR;
                }
            }
            catch (Exception ex)
            {
                notice = "Display switch: " + ex.GetBaseException().Message;
                LogWarning(notice);
                // A throwing transaction drops to Off and requests a restore, and keeps the error
                // text in notice.
                TurnOff(false);
            }
            if (windowOpen)
            {
                // Checked every frame because EventSystem.current can change while the window is
                // open. Each one that gets disabled is recorded so SetWindow can re-enable it.
                EventSystem events = EventSystem.current;
                if (events && events.enabled) { events.enabled = false; blockedEvents.Add(events); }
            }
        }

        /// <summary>
        /// Runs after the game's Update calls, so the cursor stays free even if game code locked it
        /// earlier in the frame.
        /// </summary>
        void LateUpdate()
        {
            if (windowOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        internal void RenderingFailed(string error)
        {
            // Only the first error is kept until Update consumes the flag. Later calls in the same
            // window are ignored.
            if (renderFailed) return;
            notice = "Supersampling disabled: " + error;
            LogWarning(notice);
            renderFailed = true;
            RuntimeMode = SamplingMode.Off;
        }

        /// <summary>
        /// Opening saves the cursor state, frees the cursor and reloads the draft. Closing first
        /// cancels any display change that still awaits confirmation, then restores EventSystems
        /// and the saved cursor state. A repeated call with the same state does nothing.
        /// </summary>
        void SetWindow(bool open)
        {
            if (open == windowOpen) return;
            if (!open && display != null && display.NeedsConfirmation)
            {
                // If the cancel throws, the window still closes. The recovery file is left to
                // restore the output at the next launch.
                try { CancelDisplay(); }
                catch (Exception ex) { notice = "Display restore failed; recovery is saved for next launch: " + ex.GetBaseException().Message; LogWarning(notice); }
            }
            windowOpen = open;
            if (open)
            {
                previousCursorLock = Cursor.lockState;
                previousCursorVisible = Cursor.visible;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                LoadDraft(); return;
            }
            foreach (EventSystem events in blockedEvents) if (events) events.enabled = true;
            blockedEvents.Clear();
            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisible;
        }

        /// <summary>
        /// Drops to Off at once, saves Off, releases render targets and requests a restore where
        /// one is still needed. Failure paths pass false to keep their own error text in notice.
        /// </summary>
        void TurnOff(bool replaceNotice = true)
        {
            RuntimeMode = SamplingMode.Off; afterRestoreMode = SamplingMode.Off; Renderer?.ReleaseAll();
            if (modeEntry != null) { modeEntry.Value = SamplingMode.Off; Config.Save(); }
            try
            {
                // Exit is skipped when the transaction is already Idle, or when it is already
                // Restoring and no longer in DSR. In every other phase, including a Restoring that
                // is still in DSR, a restore is requested.
                if (display != null && display.Phase != SwitchPhase.Idle && (display.Phase != SwitchPhase.Restoring || display.InDsr)) display.Exit(Now);
            }
            catch (Exception ex) { LogWarning("Restore request failed: " + ex.GetBaseException().Message); }
            if (replaceNotice) notice = "Supersampling off. Restoring the previous display mode if needed.";
            if (windowOpen) LoadDraft();
        }

        /// <summary>
        /// afterRestoreMode is set before Cancel, so when the transaction later reaches Idle,
        /// Update adopts the mode from before DSR. RuntimeMode stays SystemDSR only while the
        /// output is still switched.
        /// </summary>
        void CancelDisplay()
        {
            afterRestoreMode = returnMode; display.Cancel(Now);
            RuntimeMode = display.InDsr ? SamplingMode.SystemDSR : SamplingMode.Off;
            Renderer.ReleaseAll(); notice = display.Notice;
        }

        /// <summary>
        /// Checks every draft field first and writes nothing to config until all checks pass. It
        /// then does one of three things: starts a DSR switch, leaves DSR so InGame can start after
        /// the restore, or enables InGame at once. Off goes straight to TurnOff.
        /// </summary>
        void ApplySettings()
        {
            if (display.Busy) { notice = "Finish the current display change first."; return; }
            if (draftMode == SamplingMode.Off) { TurnOff(); return; }
            if (!Renderer.Supported) { notice = Renderer.Detail; return; }
            if (!float.TryParse(scaleText, NumberStyles.Float, CultureInfo.InvariantCulture, out float scale))
            { notice = "Enter a render scale such as 150 or 162.5."; return; }
            // In DSR, Screen reports the switched mode, so the recorded original output is used as
            // the base. With a 2560x1440 original in a 5120x2880 mode, the size is checked against
            // 2560x1440.
            int appliedWidth = display.InDsr && display.Original != null ? display.Original.Width : Screen.width;
            int appliedHeight = display.InDsr && display.Original != null ? display.Original.Height : Screen.height;
            string detail;
            int referenceWidth, referenceHeight;
            // For SystemDSR the scale passed is 100, so this only checks the output size against
            // the texture limit. The in-game scale plays no part there. The size results are not
            // needed.
            if (!RenderMath.TrySize(appliedWidth, appliedHeight, draftMode == SamplingMode.InGame ? scale : 100f,
                SystemInfo.maxTextureSize, out _, out _, out detail)) { notice = detail; return; }
            // TrySize above receives the raw parsed value. This range check runs only after it has
            // passed.
            if (scale < 100f || scale > 300f || float.IsNaN(scale) || float.IsInfinity(scale))
            { notice = "Use a render scale from 100% to 300%."; return; }
            // The reference must parse as integers from 320x240 up to 16384 per side.
            if (!int.TryParse(nativeWidthText, out referenceWidth) || !int.TryParse(nativeHeightText, out referenceHeight) ||
                referenceWidth < 320 || referenceHeight < 240 ||
                referenceWidth > 16384 || referenceHeight > 16384)
            { notice = "Enter the monitor's native width and height."; return; }
            if (display.InDsr)
            {
                // NativeWidth and NativeHeight are the stored values, so while the output is
                // switched, only an unchanged reference is accepted.
                if (referenceWidth != NativeWidth || referenceHeight != NativeHeight)
                { notice = "Turn DSR off before changing the native display reference."; return; }
            }
            DisplayMode selected = null;
            if (draftMode == SamplingMode.SystemDSR)
            {
                if (Application.platform != RuntimePlatform.WindowsPlayer)
                { notice = "System DSR switching requires Windows. Use In-Game on this platform."; return; }
                if (draftKeepUi && !Ui.Supported)
                { notice = Ui.Detail; return; }
                // An empty list leaves selectedResolution at -1, which lands here.
                if (selectedResolution < 0 || selectedResolution >= resolutions.Count)
                { notice = "No higher system resolution is selected. Enable DSR/DLDSR in the driver, then refresh."; return; }
                selected = resolutions[selectedResolution];
                if (!RenderMath.IsHigher(selected, referenceWidth, referenceHeight))
                { notice = "Choose a resolution above the native reference."; return; }
                // The mode list is queried again, because the list shown in the window may be
                // stale.
                if (!UnityDisplayHost.Available().Any(x => x.Key == selected.Key))
                { notice = "That display mode is no longer available. Refresh the list."; return; }
            }
            // From here on the draft is committed. Render targets are released so they are rebuilt
            // at the new scale or output.
            scaleEntry.Value = scale; keepUiEntry.Value = draftKeepUi; mipEntry.Value = draftMipmaps;
            uiAdjustmentEntry.Value = draftUiAdjustment; nativeWidthEntry.Value = referenceWidth; nativeHeightEntry.Value = referenceHeight;
            Renderer.ReleaseAll();
            if (draftMode == SamplingMode.SystemDSR)
            {
                // returnMode is taken only on the first entry into DSR. A switch between two DSR
                // modes keeps the mode from before the first one.
                if (!display.InDsr) returnMode = RuntimeMode;
                afterRestoreMode = returnMode;
                // Mode is saved as Off, so a crash while switched does not try to resume DSR at
                // launch. The recovery file restores the output instead.
                resolutionEntry.Value = selected.Key; modeEntry.Value = SamplingMode.Off; Config.Save();  // recovery file already carries exact original
                RuntimeMode = SamplingMode.SystemDSR;
                try { display.Begin(selected, Now); notice = display.Notice; }
                catch (Exception ex)
                {
                    // OSFullScreen can fail before its rendering state is clearly unchanged.
                    // Prefer a deterministic rollback path but always leave a recovery file.
                    RuntimeMode = display.InDsr ? SamplingMode.SystemDSR : returnMode;
                    notice = "Could not switch display: " + ex.GetBaseException().Message; LogWarning(notice);
                    try { if (display.NeedsConfirmation) CancelDisplay(); } catch (Exception inner) { LogWarning(inner.GetBaseException().Message); }
                    // A SystemDSR runtime mode is stored as Off, and anything else is stored as it
                    // is.
                    modeEntry.Value = RuntimeMode == SamplingMode.SystemDSR ? SamplingMode.Off : RuntimeMode; Config.Save();
                }
            }
            else
            {
                // Going from DSR to InGame restores the original output first. The Idle transition
                // in Update then applies afterRestoreMode and activates InGame.
                if (display.InDsr)
                {
                    // RenderScale is not a safe substitute for a missing pre-DSR output size.
                    // Exit uses the exact recorded mode; InGame becomes active afterward.
                    afterRestoreMode = SamplingMode.InGame;
                    // InGame stays inactive until the restore finishes, because its size must be
                    // based on the restored output.
                    RuntimeMode = SamplingMode.Off;
                    modeEntry.Value = SamplingMode.InGame; Config.Save();
                    display.Exit(Now);
                    notice = "Restoring the previous display resolution before enabling In-Game.";
                    return;
                }
                // Outside DSR, InGame starts immediately with no display change.
                RuntimeMode = SamplingMode.InGame; modeEntry.Value = SamplingMode.InGame; Config.Save();
                notice = "In-game supersampling enabled. HUD and menus keep their normal resolution.";
            }
        }

        /// <summary>
        /// Two postfixes override game results, and two prefixes skip the original methods while
        /// the window is open. Each hook is optional and is skipped with a warning when its target
        /// cannot be resolved or patched.
        /// </summary>
        void InstallInputHooks()
        {
            PatchIfPresent(GameApiContract.MenuVisible, "MenuVisible", false);
            PatchIfPresent(GameApiContract.TakeInput, "TakeInput", false);
            PatchIfPresent(GameApiContract.MouseCapture, "MouseCapture", true);
            PatchIfPresent(GameApiContract.UpdateCamera, "CameraUpdate", true);
        }
        /// <summary>
        /// Resolves the target by type name, then patches it with the static Plugin method named by
        /// patch, as a prefix or a postfix. On any failure, patches from this Id already on the
        /// method are removed. method stays null if Resolve threw, and RemoveOwnPatches skips null.
        /// </summary>
        void PatchIfPresent(ApiMember target, string patch, bool prefix)
        {
            MethodInfo method = null;
            try
            {
                method = (MethodInfo)target.Resolve(AccessTools.TypeByName);
                HarmonyMethod replacement = new HarmonyMethod(typeof(Plugin), patch);
                harmony.Patch(method, prefix ? replacement : null, prefix ? null : replacement);
            }
            catch (Exception ex)
            {
                RemoveOwnPatches(method);
                LogWarning("Optional settings input hook unavailable: " + target + "; " + ex.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Removes only patches owned by this Id. A failure on one method is logged and the rest
        /// are still processed.
        /// </summary>
        internal void RemoveOwnPatches(params MethodBase[] methods)
        {
            foreach (MethodBase method in methods)
            {
                if (method == null) continue;
                try { harmony.Unpatch(method, HarmonyPatchType.All, Id); }
                catch (Exception ex) { LogWarning("Patch rollback: " + ex.GetBaseException().Message); }
            }
        }
        /// <summary>
        /// Postfix that reports a menu as visible while the window is open.
        /// </summary>
        static void MenuVisible(ref bool __result) { if (Instance != null && Instance.windowOpen) __result = true; }
        /// <summary>
        /// Postfix that reports no game input while the window is open.
        /// </summary>
        static void TakeInput(ref bool __result) { if (Instance != null && Instance.windowOpen) __result = false; }
        /// <summary>
        /// Prefix that frees the cursor and returns false, so the original capture logic does not
        /// run while the window is open.
        /// </summary>
        static bool MouseCapture() { if (Instance == null || !Instance.windowOpen) return true; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; return false; }
        /// <summary>
        /// Prefix that skips the original camera update while the window is open.
        /// </summary>
        static bool CameraUpdate() => Instance == null || !Instance.windowOpen;

        void OnApplicationQuit()
        {
            // Quit, destroy and disable all lead to Shutdown. Its shutdown flag means only the
            // first call does the work.
            Shutdown();
        }

        void OnDestroy()
        {
            Shutdown();
        }

        void OnDisable()
        {
            Shutdown();
        }

        /// <summary>
        /// Closes the window, releases render targets, sets the original output directly through
        /// the host instead of going through the transaction, and removes all patches. Each step is
        /// wrapped so that one failure does not stop the next.
        /// </summary>
        void Shutdown()
        {
            if (shutdown) return; shutdown = true; SetWindow(false); RuntimeMode = SamplingMode.Off;
            try { Renderer?.ReleaseAll(); } catch (Exception ex) { LogWarning("Render cleanup: " + ex.GetBaseException().Message); }
            // Runs only when the transaction recorded an original output. A failure here is
            // logged, and the recovery file is left for the next launch.
            try { if (display?.Original != null) displayHost.Set(display.Original); }
            catch (Exception ex) { LogWarning("Display restoration is saved for next launch: " + ex.GetBaseException().Message); }
            // The finally block clears Instance even if unpatching throws, so the static patches
            // stop acting on this object.
            try { harmony?.UnpatchSelf(); }
            finally { if (Instance == this) Instance = null; }
        }

        /// <summary>
        /// Draft copies that the window edits. Nothing reaches config or RuntimeMode until
        /// ApplySettings accepts them.
        /// </summary>
        SamplingMode draftMode;
        string scaleText = "150", nativeWidthText = "1920", nativeHeightText = "1080";
        bool draftKeepUi = true, draftMipmaps = true;
        float draftUiAdjustment = 1f;
        void LoadDraft()
        {
            // Returns early when config was never bound, as in batch mode or with a null graphics
            // device.
            if (scaleEntry == null) return;
            // The active runtime mode wins. Only when it is Off does the saved Mode fill the
            // draft.
            draftMode = RuntimeMode != SamplingMode.Off ? RuntimeMode : modeEntry.Value;
            // The format drops trailing zeros: 150 becomes "150" and 162.5 becomes "162.5".
            scaleText = RenderScale.ToString("0.####", CultureInfo.InvariantCulture);
            draftKeepUi = keepUiEntry.Value;
            draftMipmaps = Mipmapped;
            draftUiAdjustment = UiAdjustment;
            nativeWidthText = NativeWidth.ToString(); nativeHeightText = NativeHeight.ToString();
            RefreshModes();
        }
        List<DisplayMode> resolutions = new List<DisplayMode>();
        int selectedResolution = -1;
        /// <summary>
        /// Rebuilds the list of modes above the reference, using the typed reference text when it
        /// parses and the stored values otherwise. It selects the saved resolution key if it is
        /// present, and the first entry if not. An error empties the list and sets the selection to
        /// -1.
        /// </summary>
        void RefreshModes()
        {
            int width = int.TryParse(nativeWidthText, out int w) ? w : NativeWidth;
            int height = int.TryParse(nativeHeightText, out int h) ? h : NativeHeight;
            try
            {
                resolutions = RenderMath.HigherModes(UnityDisplayHost.Available(), width, height);
                selectedResolution = resolutions.FindIndex(x => x.Key == resolutionEntry.Value);
                if (selectedResolution < 0 && resolutions.Count > 0) selectedResolution = 0;
            }
            catch (Exception ex) { resolutions.Clear(); selectedResolution = -1; notice = "Display mode list unavailable: " + ex.GetBaseException().Message; }
        }

        /// <summary>
        /// Draws the window in units scaled to a 1080-pixel design height and restores the GUI
        /// matrix and depth afterwards, even if drawing throws. Nothing is drawn before
        /// initialization, after shutdown, or while the window is closed.
        /// </summary>
        void OnGUI()
        {
            if (!initialized || !windowOpen || shutdown) return;
            // Escape is consumed before drawing, so the same key press does not also reach the
            // game's GUI.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            { Event.current.Use(); SetWindow(false); return; }
            Matrix4x4 oldMatrix = GUI.matrix;
            int oldDepth = GUI.depth;
            try
            {
                // Examples: 2160 rows give a scale of 2, and 720 rows give 0.667. The clamp keeps
                // the scale from 0.65 to 8.
                float designScale = Mathf.Clamp(Screen.height / 1080f, .65f, 8f);
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * designScale);
                GUI.depth = -10000;
                if (textStyle == null) { textStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true }; titleStyle = new GUIStyle(textStyle) { fontSize = 20, fontStyle = FontStyle.Bold }; buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 16, padding = new RectOffset(12, 12, 8, 8), wordWrap = true }; boxStyle = new GUIStyle(GUI.skin.box) { padding = new RectOffset(16, 16, 12, 12) }; toggleStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 16, wordWrap = true }; fieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 16, padding = new RectOffset(8, 8, 6, 6) }; }
                // The window is re-centred only when the screen size changes, with sizes in design
                // units. At 1920x1080 and scale 1, the window is 780x870 placed at 570,105.
                if (lastWidth != Screen.width || lastHeight != Screen.height) { lastWidth = Screen.width; lastHeight = Screen.height; float width = Mathf.Min(780f, Screen.width / designScale - 24f), height = Mathf.Min(870f, Screen.height / designScale - 24f); windowRect = new Rect((Screen.width / designScale - width) / 2f, (Screen.height / designScale - height) / 2f, width, height); }
                windowRect = GUILayout.Window(0x56335353, windowRect, DrawWindow, Name + "  |  " + Version, GUI.skin.window);
            }
            finally { GUI.matrix = oldMatrix; GUI.depth = oldDepth; }
        }
        GUIStyle textStyle, titleStyle, buttonStyle, boxStyle, toggleStyle, fieldStyle;
        int lastWidth, lastHeight;
        bool showReference;
        Vector2 scroll, resolutionScroll;
        Rect windowRect;
        void Label(string value) => GUILayout.Label(value, textStyle);
        bool Button(string value, params GUILayoutOption[] options) => GUILayout.Button(value, buttonStyle, options);

        /// <summary>
        /// Builds the window contents: a confirmation box while a display change is pending, a
        /// scrolling area for mode and options, then the notice, the action buttons and the hotkey
        /// hint. Buttons change state directly or call ApplySettings, TurnOff and CancelDisplay.
        /// </summary>
        void DrawWindow(int id)
        {
            GUILayout.Space(8f);
            GUILayout.Label("Sharper world. Readable UI.", titleStyle);
            Label("Active: " + ModeLabel(RuntimeMode) + "   |   Output: " + displayHost.Capture());
            if (display.NeedsConfirmation)
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label(display.Phase == SwitchPhase.Applying ? "Testing display mode..." : "Keep this resolution?", titleStyle);
                Label("Automatic revert in " + Math.Ceiling(display.SecondsLeft(Now)) + " seconds.");
                GUILayout.BeginHorizontal();
                // Keep is clickable only in the Confirming phase. While Applying, only Revert
                // works.
                GUI.enabled = display.Phase == SwitchPhase.Confirming;
                if (Button("Keep")) { if (display.Keep()) notice = display.Notice; }
                GUI.enabled = true;
                if (Button("Revert")) { try { CancelDisplay(); } catch (Exception ex) { notice = "Display restore failed; recovery is saved for next launch: " + ex.GetBaseException().Message; LogWarning(notice); } }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
            scroll = GUILayout.BeginScrollView(scroll);
            // Mode and option controls are greyed out while the transaction is busy.
            GUI.enabled = !display.Busy;
            // The toolbar index is cast straight to SamplingMode, so the button order follows the
            // enum's integer values.
            draftMode = (SamplingMode)GUILayout.Toolbar((int)draftMode, new[] { "Off", "In-Game", "System DSR" }, buttonStyle);
            GUILayout.Space(12f);
            if (draftMode == SamplingMode.InGame)
            {
                Label("Renders the 3D world above the current output resolution, then downsamples it. HUD and menus remain at normal resolution and size.");
                GUILayout.Space(8f);
                GUILayout.BeginHorizontal();
                foreach (int percent in new[] { 125, 150, 175, 200 })
                    if (Button(percent + "%")) scaleText = percent.ToString();
                GUILayout.EndHorizontal();
                // A failed parse leaves 0, which the slider shows as 100. TrySize below still
                // receives the raw parsed value.
                float parsed; float.TryParse(scaleText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);
                float clean = float.IsNaN(parsed) || float.IsInfinity(parsed) ? 100f : Mathf.Clamp(parsed, 100f, 300f);
                float slider = GUILayout.HorizontalSlider(clean, 100f, 300f);
                // The text is rewritten only when the slider actually moves, so a typed fractional
                // value such as 162.5 survives until the user drags.
                if (Math.Abs(slider - clean) > .01f) scaleText = Mathf.RoundToInt(slider).ToString();
                GUILayout.BeginHorizontal(); Label("Render scale (%)"); scaleText = GUILayout.TextField(scaleText, 8, fieldStyle, GUILayout.Width(115)); GUILayout.EndHorizontal();
                int appliedWidth = display.InDsr && display.Original != null ? display.Original.Width : Screen.width;
                int appliedHeight = display.InDsr && display.Original != null ? display.Original.Height : Screen.height;
                string detail; int width, height;
                if (RenderMath.TrySize(appliedWidth, appliedHeight, parsed, SystemInfo.maxTextureSize, out width, out height, out detail))
                    Label(width + " x " + height + " world -> " + appliedWidth + " x " + appliedHeight + " output\n" + ((double)width * height / (appliedWidth * (double)appliedHeight)).ToString("0.####", CultureInfo.InvariantCulture) + "x as many world pixels. Higher scales use more GPU time and VRAM.");
                else Label(detail);
                draftMipmaps = GUILayout.Toggle(draftMipmaps, "Prefilter downsampling (smoother edges)", toggleStyle);
                Label(draftMipmaps ? "Trilinear mipmaps; 200% provides a 2 x 2 downsampling footprint." : "Basic bilinear filter; can look sharper at fractional scales.");
                // A disabled toggle that is always shown as checked. Afterwards GUI.enabled
                // returns to the busy-based state rather than to true.
                GUI.enabled = false; GUILayout.Toggle(true, "Keep UI at native size (automatic in this mode)", toggleStyle); GUI.enabled = !display.Busy;
            }
            else if (draftMode == SamplingMode.SystemDSR)
            {
                Label("NVIDIA DSR / DLDSR or other higher system resolutions. Enable the desired factors in your driver first. This mode uses exclusive fullscreen and restores your previous window/fullscreen mode when you leave it.");
                Label("Unity lists available modes, but cannot label them as DSR versus DLDSR. Driver settings choose the downsampling method.");
                GUILayout.Space(8f);
                Label("Native reference: " + nativeWidthText + " x " + nativeHeightText);
                if (Button("Refresh available resolutions")) RefreshModes();
                if (resolutions.Count == 0) Label("No higher modes found. Check the native reference below, enable DSR/DLDSR in the driver, then restart Valheim if needed.");
                else
                {
                    resolutionScroll = GUILayout.BeginScrollView(resolutionScroll, GUILayout.Height(145f));
                    // One column, so each available mode gets its own row in the 145-unit scroll
                    // area.
                    selectedResolution = GUILayout.SelectionGrid(selectedResolution, resolutions.Select(x => x.ToString()).ToArray(), 1, buttonStyle);
                    GUILayout.EndScrollView();
                }
                draftKeepUi = GUILayout.Toggle(draftKeepUi, "Keep UI at native size", toggleStyle);
                Label("DSR UI size adjustment: " + (draftUiAdjustment * 100f).ToString("0", CultureInfo.InvariantCulture) + "%");
                // The slider value is rounded to hundredths, which matches the whole percent shown
                // in the label.
                draftUiAdjustment = Mathf.Round(GUILayout.HorizontalSlider(draftUiAdjustment, .5f, 2f) * 100f) / 100f;
                Label("100% preserves the normal apparent size. Raise it for larger text and HUD elements.");
                if (!Ui.Supported) Label(Ui.Detail);
            }
            else Label("Valheim uses its own graphics settings. Turning this off also restores the resolution used before System DSR.");
            GUILayout.Space(10f);
            showReference = GUILayout.Toggle(showReference, "Display reference and diagnostics", toggleStyle);
            if (showReference)
            {
                Label("Set these to the monitor's native resolution. The first-run estimate can be wrong if the desktop already uses DSR or you change monitors.");
                GUILayout.BeginHorizontal();
                Label("Width"); nativeWidthText = GUILayout.TextField(nativeWidthText, 5, fieldStyle, GUILayout.Width(100));
                Label("Height"); nativeHeightText = GUILayout.TextField(nativeHeightText, 5, fieldStyle, GUILayout.Width(100));
                GUILayout.EndHorizontal();
                // Hidden while in DSR, because Screen then reports the switched mode rather than
                // the monitor.
                if (!display.InDsr && Button("Use current game output as native reference")) { nativeWidthText = Screen.width.ToString(); nativeHeightText = Screen.height.ToString(); RefreshModes(); }
                Label(Renderer.Detail); Label(Ui.Detail);
                if (Button("Write diagnostic report")) WriteDiagnosticReport();
                // A reload only refreshes the draft. Nothing becomes active until Apply is
                // pressed.
                if (Button("Reload configuration file")) { try { Config.Reload(); LoadDraft(); notice = "Configuration loaded. Select a mode and Apply."; } catch (Exception ex) { notice = ex.Message; } }
            }
            // Reset here so the notice and the Off and Close buttons stay usable while the
            // transaction is busy.
            GUI.enabled = true;
            GUILayout.EndScrollView();
            GUILayout.Space(8f);
            GUILayout.BeginVertical(boxStyle);
            Label(notice);
            GUILayout.EndVertical();
            GUILayout.BeginHorizontal();
            GUI.enabled = !display.Busy;
            // Exceptions that escape ApplySettings end up in the notice, so the window keeps
            // drawing.
            if (Button("Apply")) { try { ApplySettings(); } catch (Exception ex) { notice = "Could not apply: " + ex.GetBaseException().Message; LogWarning(notice); } }
            GUI.enabled = true;
            if (Button("Off / restore")) TurnOff();
            if (Button("Close")) SetWindow(false);
            GUILayout.EndHorizontal();
            Label(menuKey.Value + ": settings   |   " + resetKey.Value + ": emergency Off");
            // Only the top 24 units of the window act as the drag handle.
            GUI.DragWindow(new Rect(0, 0, windowRect.width, 24));
        }

        /// <summary>
        /// Any value other than SystemDSR or InGame is labelled Off.
        /// </summary>
        static string ModeLabel(SamplingMode mode)
        {
            switch (mode) { case SamplingMode.SystemDSR: return "System DSR"; case SamplingMode.InGame: return "In-Game"; }
            return "Off";
        }

        /// <summary>
        /// Writes a plain-text snapshot of the environment, settings, cameras, loaded plugins and
        /// available higher modes to a fixed file in the config folder, replacing any earlier
        /// report. Any failure is shown in the notice instead of being thrown.
        /// </summary>
        void WriteDiagnosticReport()
        {
            try
            {
                var builder = new StringBuilder();
                builder.AppendLine(Name + " " + Version);
                builder.AppendLine("UTC: " + DateTime.UtcNow.ToString("O"));
                builder.AppendLine("Unity: " + Application.unityVersion + "; game: " + Application.version);
                builder.AppendLine("Reference target: Valheim " + GameApiContract.ReferenceGame + "; Unity " + GameApiContract.ReferenceUnity + "; BepInExPack " + GameApiContract.RequiredBepInExPack);
                builder.AppendLine("Loaded BepInEx: " + typeof(BaseUnityPlugin).Assembly.GetName().Version);
                builder.AppendLine("GPU: " + SystemInfo.graphicsDeviceName + "; VRAM MiB: " + SystemInfo.graphicsMemorySize);
                builder.AppendLine("Graphics: " + SystemInfo.graphicsDeviceType + "; " + SystemInfo.graphicsDeviceVersion);
                builder.AppendLine("Output: " + displayHost.Capture() + "; fullscreen: " + Screen.fullScreenMode);
                builder.AppendLine("Desktop/current display: " + Screen.currentResolution);
                builder.AppendLine("Native reference: " + NativeWidth + "x" + NativeHeight);
                builder.AppendLine("Mode: " + RuntimeMode + "; scale: " + RenderScale + "; mipmaps: " + Mipmapped + "; UI compensation: " + CompensateUi);
                builder.AppendLine("Framebuffer: " + Renderer.Detail + "; owned targets: " + Renderer.Count);
                builder.AppendLine("UI: " + Ui.Detail);
                builder.AppendLine("Display transaction: " + display.Phase + "; " + notice);
                builder.AppendLine("Cameras:");
                foreach (Camera camera in Camera.allCameras)
                    builder.AppendLine("  " + camera.name + "; depth " + camera.depth + "; target " + (camera.targetTexture ? camera.targetTexture.width + "x" + camera.targetTexture.height : "screen") + "; " + camera.actualRenderingPath);
                builder.AppendLine("BepInEx plugins:");
                foreach (BepInEx.PluginInfo item in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                    builder.AppendLine("  " + item.Metadata.GUID + " " + item.Metadata.Version);
                builder.AppendLine("Available higher display modes:");
                foreach (DisplayMode item in RenderMath.HigherModes(UnityDisplayHost.Available(), NativeWidth, NativeHeight))
                    builder.AppendLine("  " + item + " [" + item.Key + "]");
                File.WriteAllText(Path.Combine(Paths.ConfigPath, Id + ".diagnostics.txt"), builder.ToString());
                notice = "Saved BepInEx/config/" + Id + ".diagnostics.txt";
            }
            catch (Exception ex) { notice = "Could not save diagnostics: " + ex.Message; }
        }
    }
}
