/*
 * Replaces the game's world framebuffer with a larger render texture so the 3D world is rendered
 * above the output resolution and then scaled down, while the UI stays at screen size. It also
 * runs a timed confirm-or-revert state machine for switching to higher display modes. RenderMath
 * sizes the texture and filters candidate modes. DisplayTransaction drives each mode switch
 * through an IDisplayHost. ApiMember and GameApiContract find the game's framebuffer members by
 * reflection, matching exact type names. NativeRenderer uses those members in a Harmony prefix
 * that installs its own texture, tells the buffer's subscribers about it, and tracks what it owns
 * so release and destroy can dispose of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;

namespace ValheimSupersampling
{
    /// <summary>
    /// Serializable description of one display mode; the refresh rate is kept as a rational
    /// numerator/denominator pair.
    /// </summary>
    [Serializable]
    public sealed class DisplayMode
    {
        public int Width;
        public int Height;
        public int Fullscreen;
        public uint RateNumerator;
        public uint RateDenominator;

        public double Hz
        {
            // A zero denominator yields 0 instead of dividing by zero; for example 60000/1001
            // gives about 59.94.
            get { return RateDenominator == 0 ? 0.0 : (double)RateNumerator / RateDenominator; }
        }

        /// <summary>
        /// Refresh rate is ignored, so a mode the display reports at a slightly different rate
        /// still counts as applied when DisplayTransaction compares captures against its target.
        /// </summary>
        public bool SameSizeAndMode(DisplayMode other)
        {
            return other != null && Width == other.Width && Height == other.Height &&
                   Fullscreen == other.Fullscreen;
        }

        public bool Valid
        {
            get { return Width >= 320 && Height >= 240 && Width <= 16384 && Height <= 16384 && Fullscreen >= 0 && Fullscreen <= 3; }
        }

        public string Key
        {
            // The key includes rate but not Fullscreen, so HigherModes treats modes that differ
            // only in Fullscreen as duplicates.
            get { return Width + "x" + Height + "@" + RateNumerator + "/" + RateDenominator; }
        }

        public override string ToString()
        {
            return Width + " x " + Height + "  @ " + Hz.ToString("0.###", CultureInfo.InvariantCulture) + " Hz";
        }
    }

    public static class RenderMath
    {
        /// <summary>
        /// Area cap of 67,108,864 pixels, checked in addition to the per-axis GPU limit.
        /// </summary>
        public const long MaxPixels = 64L * 1024L * 1024L;

        /// <summary>
        /// Percent scales each axis, so 200% on 1920x1080 gives 3840x2160, which is four times the
        /// pixels; out-of-range input is rejected before any size is computed.
        /// </summary>
        public static bool TrySize(int width, int height, float percent, int maxDimension,
                                   out int rw, out int rh, out string error)
        {
            rw = rh = 0;
            error = "";
            if (width < 8 || height < 8 || float.IsNaN(percent) || float.IsInfinity(percent) ||
                percent < 100f || percent > 300f)
            { error = "Use a render scale from 100% to 300%."; return false; }

            // Midpoint values round up, for example 1366 at 125% is 1707.5 and becomes 1708.
            rw = (int)Math.Round(width * (double)percent / 100.0, MidpointRounding.AwayFromZero);
            rh = (int)Math.Round(height * (double)percent / 100.0, MidpointRounding.AwayFromZero);
            // The long product avoids int overflow when maxDimension is large; 3840x2160 at 300%
            // is 11520x6480, about 74.6M pixels, so it is rejected even where 16384 is allowed per
            // axis.
            if (rw > maxDimension || rh > maxDimension || (long)rw * rh > MaxPixels)
            { error = "That resolution exceeds the texture size limit. Choose a lower scale."; return false; }
            return true;
        }

        public static bool IsHigher(DisplayMode mode, int nativeWidth, int nativeHeight)
        {
            if (mode == null || nativeWidth < 1 || nativeHeight < 1 || !mode.Valid) return false;
            // Compares the two aspect ratios as a quotient; 3840x2160 against 1920x1080 gives 0,
            // 2560x1600 against 1920x1080 gives about 0.1 and fails the 1.5% tolerance.
            double aspectDifference = Math.Abs((double)mode.Width / mode.Height / ((double)nativeWidth / nativeHeight) - 1.0);
            return mode.Width > nativeWidth && mode.Height > nativeHeight && aspectDifference < 0.015;
        }

        public static List<DisplayMode> HigherModes(IEnumerable<DisplayMode> modes, int width, int height)
        {
            // Duplicates by Key keep the first occurrence; the result is sorted by ascending pixel
            // area, then highest refresh first among equal areas.
            return modes.Where(x => IsHigher(x, width, height)).GroupBy(x => x.Key).Select(x => x.First())
                .OrderBy(x => (long)x.Width * x.Height).ThenByDescending(x => x.Hz).ToList();
        }

        public static float UiRatio(int outputHeight, int nativeHeight, float adjustment)
        {
            // Example: output height 2160 over native 1080 with adjustment 1 gives 2; a
            // non-positive height returns 1 without applying the adjustment.
            return nativeHeight <= 0 || outputHeight <= 0 ? 1f : ((float)((double)outputHeight / nativeHeight)) * adjustment;
        }
    }

    /// <summary>
    /// Phases run Idle to Applying (host must report the target for 3 consecutive ticks within 20
    /// s), then Confirming (Keep within 15 s or Cancel reverts), then Active. Restoring returns to
    /// an earlier mode and ends in Active or Idle, or in Failed on timeout, which blocks Begin.
    /// </summary>
    public sealed class DisplayTransaction
    {
        readonly IDisplayHost host;
        /// <summary>
        /// original is the mode before the first switch of a session, rollback the mode just before
        /// the current Begin (possibly an earlier switched mode), target the mode currently being
        /// applied or restored.
        /// </summary>
        DisplayMode original, rollback, target;
        /// <summary>
        /// previouslyActive records whether Begin started from Active; restoreToActive selects the
        /// phase a completed restore lands in.
        /// </summary>
        bool previouslyActive, restoreToActive;
        /// <summary>
        /// Consecutive matching captures; any mismatch resets it to 0.
        /// </summary>
        int matchingFrames;
        double deadline;

        public SwitchPhase Phase { get; private set; }
        /// <summary>
        /// True while the display is, or is about to be, in a mode other than the original,
        /// including a restore back to an earlier switched mode.
        /// </summary>
        public bool InDsr
        {
            get
            {
                return Phase == SwitchPhase.Applying || Phase == SwitchPhase.Confirming ||
                       Phase == SwitchPhase.Active || (Phase == SwitchPhase.Restoring && restoreToActive);
            }
        }
        public bool Busy { get { return Phase == SwitchPhase.Applying || Phase == SwitchPhase.Confirming || Phase == SwitchPhase.Restoring; } }
        public bool NeedsConfirmation { get { return Phase == SwitchPhase.Applying || Phase == SwitchPhase.Confirming; } }
        public DisplayMode Original { get { return original; } }
        public DisplayMode Target { get { return target; } }
        public double SecondsLeft(double now) { return Math.Max(0.0, deadline - now); }
        public string Notice { get; private set; }

        public DisplayTransaction(IDisplayHost host) { this.host = host; Notice = ""; }

        /// <summary>
        /// original is captured only when not already Active, so a chain of switches still restores
        /// to the first mode. Recovery is saved before Set, so an interrupted switch leaves that
        /// mode for the next launch.
        /// </summary>
        public void Begin(DisplayMode requested, double now)
        {
            if (requested == null || !requested.Valid) throw new ArgumentException("Invalid display mode.");
            if (Busy) throw new InvalidOperationException("Wait for the current display change.");
            if (Phase == SwitchPhase.Failed) throw new InvalidOperationException("Display recovery has not been verified. Restart Valheim before another DSR switch.");
            rollback = host.Capture();
            previouslyActive = Phase == SwitchPhase.Active;
            if (!previouslyActive) original = rollback;
            host.SaveRecovery(original);
            target = requested;
            Phase = SwitchPhase.Applying; matchingFrames = 0; deadline = now + 20.0;
            Notice = "Switching resolution...";
            host.Set(target);
        }

        /// <summary>
        /// Succeeds only while Confirming and only if the host still reports the target; otherwise
        /// nothing changes and the confirmation timeout keeps running.
        /// </summary>
        public bool Keep()
        {
            if (Phase != SwitchPhase.Confirming || !target.SameSizeAndMode(host.Capture())) return false;
            Phase = SwitchPhase.Active; Notice = "DSR resolution confirmed.";
            return true;
        }

        /// <summary>
        /// Reverts to rollback; cancelling a second switch lands back in Active on the earlier
        /// switched mode. Has no effect outside Applying and Confirming.
        /// </summary>
        public void Cancel(double now)
        {
            if (NeedsConfirmation) Restore(rollback, previouslyActive, now, "Display change reverted.");
        }

        /// <summary>
        /// Always lands in Idle on the original mode; does nothing when Idle or when no original is
        /// recorded.
        /// </summary>
        public void Exit(double now)
        {
            if (original == null || Phase == SwitchPhase.Idle) return;
            Restore(original, false, now, "Previous resolution restored.");
        }

        /// <summary>
        /// Setting original lets a successful restore clear the saved recovery in Tick.
        /// </summary>
        public void Recover(DisplayMode saved, double now)
        {
            if (saved == null || !saved.Valid) throw new ArgumentException("Invalid recovery resolution.");
            original = saved;
            Restore(saved, false, now, "Recovered the display settings from the previous session.");
        }

        /// <summary>
        /// Shared by Cancel, Exit and Recover; it gives a fresh 15 s deadline and restarts the
        /// match count.
        /// </summary>
        void Restore(DisplayMode value, bool activeAfter, double now, string notice)
        {
            target = value; restoreToActive = activeAfter; Phase = SwitchPhase.Restoring;
            matchingFrames = 0; deadline = now + 15.0; Notice = notice;
            host.Set(target);
        }

        /// <summary>
        /// Expects to be called every frame with a steadily increasing clock. With captures
        /// matching on two ticks and missing on the third, the count drops back to 0 and three new
        /// matches are needed.
        /// </summary>
        public void Tick(double now)
        {
            if (!Busy) return;
            if (Phase == SwitchPhase.Confirming) { if (now >= deadline) Cancel(now); return; }
            matchingFrames = target.SameSizeAndMode(host.Capture()) ? matchingFrames + 1 : 0;
            if (matchingFrames >= 3)
            {
                // A confirmed apply opens a new 15 s window for the user to keep the mode.
                if (Phase == SwitchPhase.Applying) { Phase = SwitchPhase.Confirming; deadline = now + 15.0; Notice = "Keep this resolution?"; return; }
                Phase = restoreToActive ? SwitchPhase.Active : SwitchPhase.Idle;
                // Returning to the original ends the session and clears recovery; returning to an
                // earlier switched mode keeps recovery because the original still differs.
                if (!restoreToActive) { host.ClearRecovery(); original = null; }
            }
            else if (now >= deadline)
            {
                // An apply timeout becomes a restore to rollback; a restore timeout becomes Failed
                // and leaves the saved recovery in place.
                if (Phase == SwitchPhase.Applying) { Cancel(now); return; }
                Phase = SwitchPhase.Failed; Notice = "The game did not confirm display restoration. Recovery is saved for the next launch.";
            }
        }
    }

    /// <summary>
    /// Expected signature of one game field or method, given as owner type name, member name and
    /// exact type names.
    /// </summary>
    internal sealed class ApiMember
    {
        public readonly string Owner;
        public readonly string Name;
        public readonly string ValueType;
        public readonly bool IsField;
        public readonly bool IsStatic;
        public readonly string[] Parameters;

        /// <summary>
        /// Method entries with parameters must pass isField and isStatic positionally before the
        /// params list.
        /// </summary>
        public ApiMember(string owner, string name, string valueType, bool isField = false, bool isStatic = false, params string[] parameters)
        {
            Owner = owner; Name = name; ValueType = valueType; IsField = isField; IsStatic = isStatic; Parameters = parameters;
        }

        /// <summary>
        /// Searches only members declared on the owner itself. A field must match static-ness and
        /// type name exactly; a method must have exactly one non-generic overload matching return
        /// and parameter type names. Anything else throws.
        /// </summary>
        public MemberInfo Resolve(Func<string, Type> findType)
        {
            Type type = findType(Owner) ?? throw new TypeLoadException("Missing game type: " + Owner);
            if (IsField)
            {
                FieldInfo field = type.GetField(Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null && field.IsStatic == IsStatic && TypeName(field.FieldType) == ValueType) return field;
            }
            else
            {
                MethodInfo[] found = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == Name && !m.IsGenericMethod && m.IsStatic == IsStatic && TypeName(m.ReturnType) == ValueType &&
                                m.GetParameters().Select(p => TypeName(p.ParameterType)).SequenceEqual(Parameters))
                    .ToArray();
                if (found.Length == 1) return found[0];
            }
            throw new MissingMemberException("Incompatible game API: " + this);
        }

        /// <summary>
        /// Formats generic types C#-style from full names, e.g. a List of FrameBufferScaler becomes
        /// "System.Collections.Generic.List&lt;FrameBufferScaler&gt;", matching the contract
        /// strings.
        /// </summary>
        static string TypeName(Type type)
        {
            if (!type.IsGenericType) return type.FullName;
            string generic = type.GetGenericTypeDefinition().FullName;
            // Drops the arity suffix such as "`1" from the generic definition name.
            string head = generic.Substring(0, generic.IndexOf('`'));
            return head + "<" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">";
        }

        public override string ToString()
        {
            // Used in the incompatibility message to show the full expected signature.
            return (IsStatic ? "static " : "instance ") + Owner + "." + Name + (IsField ? "" : "(" + string.Join(", ", Parameters) + ")") + " : " + ValueType;
        }
    }

    /// <summary>
    /// Signatures of every game member the framebuffer adapter depends on.
    /// </summary>
    internal static class GameApiContract
    {
        public const string ReferenceGame = "1.0.16";
        public const string ReferenceUnity = "6000.0.75f1";
        public const string RequiredBepInExPack = "5.4.2351";
        public static readonly ApiMember WorldCamera = new ApiMember("UpscaledFrameBuffer", "m_camera", "UnityEngine.Camera", true);
        public static readonly ApiMember WorldTexture = new ApiMember("UpscaledFrameBuffer", "m_renderTexture", "UnityEngine.RenderTexture", true);
        public static readonly ApiMember ClearCamera = new ApiMember("UpscaledFrameBuffer", "m_clearCamera", "UnityEngine.Camera", true);
        public static readonly ApiMember IsScaled = new ApiMember("UpscaledFrameBuffer", "m_isUsingScaledRendering", "System.Boolean", true);
        public static readonly ApiMember Subscribers = new ApiMember("UpscaledFrameBuffer", "m_subscribers", "System.Collections.Generic.List<FrameBufferScaler>", true);
        /// <summary>
        /// No parameter types are given, so only a parameterless overload matches.
        /// </summary>
        public static readonly ApiMember UpdateTarget = new ApiMember("UpscaledFrameBuffer", "UpdateCameraTarget", "System.Void");
        public static readonly ApiMember ReleaseTexture = new ApiMember("UpscaledFrameBuffer", "ReleaseTextureIfExists", "System.Void");
        public static readonly ApiMember CreateClearCamera = new ApiMember("UpscaledFrameBuffer", "CreateClearCamera", "System.Void");
        public static readonly ApiMember DestroyBuffer = new ApiMember("UpscaledFrameBuffer", "OnDestroy", "System.Void");
        /// <summary>
        /// Takes the buffer and the new texture; NativeRenderer invokes it with exactly these two
        /// arguments.
        /// </summary>
        public static readonly ApiMember BufferCreated = new ApiMember("FrameBufferScaler", "OnBufferCreated", "System.Void", false, false, "UpscaledFrameBuffer", "UnityEngine.RenderTexture");
        public static readonly ApiMember UiSize = new ApiMember("GuiScaler", "GetScreenSizeFactor", "System.Single");
        public static readonly ApiMember MenuVisible = new ApiMember("Menu", "IsVisible", "System.Boolean", false, true);
        public static readonly ApiMember TakeInput = new ApiMember("PlayerController", "TakeInput", "System.Boolean", false, false, "System.Boolean");
        public static readonly ApiMember MouseCapture = new ApiMember("GameCamera", "UpdateMouseCapture", "System.Void", false, false);
        public static readonly ApiMember UpdateCamera = new ApiMember("GameCamera", "UpdateCamera", "System.Void", false, false, "System.Single");
        public static readonly ApiMember[] All = { WorldCamera, WorldTexture, ClearCamera, IsScaled, Subscribers, UpdateTarget,
                                                   ReleaseTexture, CreateClearCamera, DestroyBuffer, BufferCreated, UiSize,
                                                   MenuVisible, TakeInput, MouseCapture, UpdateCamera };
    }

    /// <summary>
    /// Maps each framebuffer component to the texture installed for it, or to null when the buffer
    /// runs at native size.
    /// </summary>
    internal sealed class NativeRenderer
    {
        readonly Plugin plugin;
        Type bufferType;
        FieldInfo cameraField, textureField, clearCameraField, scaledField, subscribersField;
        MethodInfo updateMethod, destroyMethod, releaseMethod, createClearMethod, bufferCreated;
        readonly Dictionary<Component, RenderTexture> owned = new Dictionary<Component, RenderTexture>();

        public bool Supported { get; private set; }
        public string Detail { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// Unity's object truth test is false for destroyed objects, so destroyed components,
        /// destroyed textures and null entries are not counted.
        /// </summary>
        public int Count
        {
            get
            {
                return owned.Count(kv => kv.Key && kv.Value);
            }
        }

        public NativeRenderer(Plugin plugin) { this.plugin = plugin; Detail = "Not initialized."; }

        /// <summary>
        /// Every member is resolved before any patch is applied, so a mismatch stops before the
        /// game is changed. The camera field comes first because its declaring type identifies the
        /// buffer type. If a later patch fails, the catch removes whichever patches were already
        /// applied.
        /// </summary>
        public void Install(Harmony harmony)
        {
            try
            {
                cameraField = (FieldInfo)GameApiContract.WorldCamera.Resolve(AccessTools.TypeByName);
                bufferType = cameraField.DeclaringType;
                if (!typeof(Component).IsAssignableFrom(bufferType)) throw new NotSupportedException("The world framebuffer is no longer a Unity component.");
                textureField = (FieldInfo)GameApiContract.WorldTexture.Resolve(AccessTools.TypeByName);
                clearCameraField = (FieldInfo)GameApiContract.ClearCamera.Resolve(AccessTools.TypeByName);
                scaledField = (FieldInfo)GameApiContract.IsScaled.Resolve(AccessTools.TypeByName);
                subscribersField = (FieldInfo)GameApiContract.Subscribers.Resolve(AccessTools.TypeByName);
                updateMethod = (MethodInfo)GameApiContract.UpdateTarget.Resolve(AccessTools.TypeByName);
                releaseMethod = (MethodInfo)GameApiContract.ReleaseTexture.Resolve(AccessTools.TypeByName);
                createClearMethod = (MethodInfo)GameApiContract.CreateClearCamera.Resolve(AccessTools.TypeByName);
                destroyMethod = (MethodInfo)GameApiContract.DestroyBuffer.Resolve(AccessTools.TypeByName);
                bufferCreated = (MethodInfo)GameApiContract.BufferCreated.Resolve(AccessTools.TypeByName);
                // Priority.Last places this prefix after other prefixes, and returning false from
                // it skips the game's method.
                harmony.Patch(updateMethod, prefix: new HarmonyMethod(typeof(NativeRenderer), nameof(UpdatePrefix)) { priority = Priority.Last });
                harmony.Patch(destroyMethod, prefix: new HarmonyMethod(typeof(NativeRenderer), nameof(DestroyPrefix)));
                Supported = true; Detail = "Valheim world framebuffer adapter ready.";
            }
            catch (Exception e)
            {
                Supported = false;
                plugin.RemoveOwnPatches(updateMethod, destroyMethod);
                Detail = "Unsupported framebuffer API: " + e.GetBaseException().Message;
                plugin.LogWarning(Detail);
            }
        }

        /// <summary>
        /// Returning true lets the game's own update run; false skips it. On an exception this
        /// buffer's texture is released and the failure is reported, then true is returned so the
        /// game rebuilds its own target.
        /// </summary>
        static bool UpdatePrefix(Component __instance)
        {
            Plugin p = Plugin.Instance;
            if (p == null || p.Renderer == null || !p.Renderer.Supported || p.RuntimeMode == SamplingMode.Off) return true;
            try { return p.Renderer.Update(__instance); }
            catch (Exception e) { try { p.Renderer.Release(__instance); } catch (Exception re) { p.LogWarning(re.GetBaseException().Message); } p.RenderingFailed(e.GetBaseException().Message); return true; }
        }

        /// <summary>
        /// Acts only on buffers tracked here; the game's own OnDestroy still runs afterwards.
        /// </summary>
        static void DestroyPrefix(Component __instance)
        {
            NativeRenderer r = Plugin.Instance?.Renderer;
            if (r == null || !r.owned.ContainsKey(__instance)) return;
            try { r.Release(__instance); } catch (Exception e) { Plugin.Instance?.LogWarning("Framebuffer cleanup: " + e.GetBaseException().Message); }
        }

        /// <summary>
        /// Returns false once it has handled the target itself and true to defer to the game. A
        /// screen under 8 pixels returns false, skipping the update without changing anything.
        /// </summary>
        bool Update(Component instance)
        {
            if (!instance) return true;
            if (Screen.width < 8 || Screen.height < 8) return false;
            if (GraphicsSettings.currentRenderPipeline != null)
                throw new NotSupportedException("This build requires Valheim's built-in render pipeline.");

            Camera cam = cameraField.GetValue(instance) as Camera;
            // A missing camera reference is filled from the component and written back for later
            // calls.
            if (!cam) { cam = instance.GetComponent<Camera>(); cameraField.SetValue(instance, cam); }
            if (!cam) return true;
            if (cam.stereoEnabled) throw new NotSupportedException("Stereo/VR rendering is not supported.");
            RenderTexture game = textureField.GetValue(instance) as RenderTexture;
            if (cam.targetTexture && cam.targetTexture != game)
                throw new InvalidOperationException("Another renderer owns this camera. Supersampling was disabled.");

            IList subscribers = (IList)subscribersField.GetValue(instance);
            // Native path for SystemDSR mode, a scale of 100% or less, or no subscribers yet: the
            // game's scaled buffer is released and a null entry marks the buffer as known.
            if (plugin.RuntimeMode == SamplingMode.SystemDSR || plugin.RenderScale <= 100f || subscribers.Count == 0)
            {
                if (game || (bool)scaledField.GetValue(instance)) ReleaseNative(instance);
                owned[instance] = null; Width = Screen.width; Height = Screen.height;
                Detail = subscribers.Count == 0 && plugin.RuntimeMode == SamplingMode.InGame ? "Waiting for the world display surface." : "World renders at the current output resolution.";
                return false;
            }

            int w, h; string why;
            if (!RenderMath.TrySize(Screen.width, Screen.height, plugin.RenderScale, SystemInfo.maxTextureSize, out w, out h, out why))
                throw new NotSupportedException(why);

            bool mips = plugin.Mipmapped;
            RenderTexture current;
            // Rebuilds only when the entry is missing or destroyed, the game swapped textures, the
            // size or mip setting changed, or the GPU texture was lost; otherwise nothing is
            // allocated per frame.
            if (!owned.TryGetValue(instance, out current) || !current || current != game ||
                current.width != w || current.height != h || current.useMipMap != mips || !current.IsCreated())
            {
                // 24-bit depth, default LDR format, no MSAA; mipmaps with trilinear filtering are
                // used when the setting asks for them.
                RenderTexture rt = new RenderTexture(w, h, 24, DefaultFormat.LDR);
                rt.name = "Valheim Supersampling World"; rt.hideFlags = HideFlags.DontSave;
                rt.antiAliasing = 1; rt.useMipMap = mips; rt.autoGenerateMips = mips;
                rt.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
                rt.wrapMode = TextureWrapMode.Clamp; rt.anisoLevel = 0; rt.mipMapBias = 0f;
                try
                {
                    // The texture is created before the old buffer is released, so a GPU refusal
                    // leaves the current setup intact. The clear camera is rebuilt, then the
                    // texture is installed and the subscribers are told last.
                    if (!rt.Create()) throw new NotSupportedException("The GPU rejected the world render texture. Try a lower scale.");
                    ReleaseNative(instance);
                    createClearMethod.Invoke(instance, null);
                    textureField.SetValue(instance, rt);
                    cam.targetTexture = rt;
                    scaledField.SetValue(instance, true);
                    owned[instance] = rt;
                    for (int i = 0; i < subscribers.Count; i++)
                    {
                        Component subscriber = subscribers[i] as Component;
                        // The first check catches a plain null entry, the second a destroyed Unity
                        // object.
                        if (subscriber != null && subscriber) bufferCreated.Invoke(subscriber, new object[] { instance, rt });
                    }
                }
                catch
                {
                    // A texture already installed in the buffer is left for ReleaseNative to
                    // dispose; only one that was never installed is destroyed here before
                    // rethrowing.
                    RenderTexture installed = textureField.GetValue(instance) as RenderTexture;
                    if (rt && rt != installed) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                    throw;
                }
                plugin.LogInfo("World " + w + "x" + h + " -> output/UI " + Screen.width + "x" + Screen.height +
                               (mips ? "; trilinear mipmaps." : "; bilinear."));
            }
            Width = w; Height = h;
            Detail = "World " + w + " x " + h + "  |  UI " + Screen.width + " x " + Screen.height;
            return false;
        }

        void ReleaseNative(Component instance)
        {
            if (!instance) return;
            RenderTexture ours = textureField.GetValue(instance) as RenderTexture;
            Camera cam = cameraField.GetValue(instance) as Camera;
            // A camera target that belongs to someone else is remembered so it can be put back
            // after the game's release method runs.
            RenderTexture otherOwner = cam && cam.targetTexture && cam.targetTexture != ours ? cam.targetTexture : null;
            try { releaseMethod.Invoke(instance, null); }
            finally
            {
                // The finally block resets the buffer's state, destroys the texture and the clear
                // camera object, and removes the tracking entry even if the game's release method
                // throws.
                if (cam && otherOwner) cam.targetTexture = otherOwner;
                textureField.SetValue(instance, null);
                if (ours) { ours.Release(); UnityEngine.Object.Destroy(ours); }
                Camera clear = clearCameraField.GetValue(instance) as Camera;
                if (clear) { clear.enabled = false; UnityEngine.Object.Destroy(clear.gameObject); }
                clearCameraField.SetValue(instance, null);
                scaledField.SetValue(instance, false);
                RenderTexture previous;
                // Also destroys a texture recorded here that the buffer no longer holds.
                if (owned.TryGetValue(instance, out previous) && previous && previous != ours)
                { previous.Release(); UnityEngine.Object.Destroy(previous); }
                owned.Remove(instance);
            }
        }

        /// <summary>
        /// The extra Remove covers destroyed components, for which ReleaseNative returns before
        /// touching the dictionary.
        /// </summary>
        void Release(Component instance)
        {
            ReleaseNative(instance);
            owned.Remove(instance);
        }

        public void ReleaseAll()
        {
            // Iterates a copy because Release removes entries; each item has its own try so one
            // failure does not stop the rest.
            KeyValuePair<Component, RenderTexture>[] snapshot = owned.ToArray();
            for (int i = 0; i < snapshot.Length; i++) try
            {
                KeyValuePair<Component, RenderTexture> item = snapshot[i];
                if (item.Key) Release(item.Key);
                else if (item.Value) { item.Value.Release(); UnityEngine.Object.Destroy(item.Value); }
            }
            catch (Exception e) { plugin.LogWarning("Framebuffer restore: " + e.GetBaseException().Message); }
            // When the adapter is unsupported, Detail keeps its error text.
            owned.Clear(); Width = Height = 0; Detail = Supported ? "Supersampling off." : Detail;
        }
    }
}
