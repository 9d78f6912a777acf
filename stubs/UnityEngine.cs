// Stand-in for the Unity engine, the plug-in's host, which can't be had here. It holds only the members that the
// plug-in and the other stand-ins call: objects with a frame loop (Engine), one display device, input, and an IMGUI
// that draws nothing but records each control as a line of text and takes the clicks and typing the host queues.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum EventType { KeyDown = 4, Repaint = 7, Used = 12 }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308
    }

    /// <summary>
    /// The host's side of the engine: it builds objects, runs frames, feeds input and reads the IMGUI screen.
    /// </summary>
    public static class Engine
    {
        static readonly List<Component> components = new List<Component>();
        static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> coroutines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly List<string> Clicks = new List<string>();
        internal static readonly Dictionary<string, string> Typed = new Dictionary<string, string>();
        /// <summary>The IMGUI screen of the last frame, one line a control.</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Keys go down in the next frame, every one of them held.</summary>
        public static void Press(params KeyCode[] keys) { Held.UnionWith(keys); Event.current = new Event { type = EventType.KeyDown, keyCode = keys.Last() }; }
        /// <summary>A click in the next frame on the enabled control with this text.</summary>
        public static void Click(string text) => Clicks.Add(text);
        /// <summary>Text typed in the next frame into the field after the label with this text.</summary>
        public static void Type(string label, string text) => Typed[label] = text;

        public static void Reset()
        {
            components.Clear(); coroutines.Clear(); Held.Clear(); Clicks.Clear(); Typed.Clear(); Lines.Clear();
            Screen.Reset(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true; EventSystem.current = null;
            Application.isBatchMode = false; Application.platform = RuntimePlatform.WindowsPlayer;
        }

        public static void Frame()
        {
            Screen.ApplyPending();
            foreach (MonoBehaviour behaviour in Live().Where(b => !b.started))
            {
                behaviour.started = true;
                if (Send(behaviour, "Start") is IEnumerator routine) Run(behaviour, routine);
            }
            Broadcast("Update");
            foreach (KeyValuePair<MonoBehaviour, IEnumerator> item in coroutines.ToArray())
                if (!(item.Value.Current is WaitForSecondsRealtime wait && wait.keepWaiting)) { coroutines.Remove(item); Run(item.Key, item.Value); }
            Broadcast("LateUpdate");
            if (Event.current == null) Event.current = new Event { type = EventType.Repaint };
            Lines.Clear(); GUI.enabled = true;
            // Unity calls OnGUI several times a frame, for layout and for each event and repaint;
            // here it runs once, with either the queued key event or a repaint, and clicks, typing
            // and held keys queued before the frame last for this one frame only.
            Broadcast("OnGUI");
            Event.current = null; Held.Clear(); Clicks.Clear(); Typed.Clear();
        }

        /// <summary>The game quits: OnApplicationQuit on every behaviour, then each is disabled and destroyed.</summary>
        public static void Quit()
        {
            Broadcast("OnApplicationQuit", false);
            foreach (Component component in components.ToArray()) Object.Destroy(component);
            Screen.ApplyPending();
        }

        internal static void Add(Component component)
        {
            components.Add(component);
            if (!(component is Behaviour behaviour)) return;
            Send(behaviour, "Awake");
            behaviour.awake = true;
            if (behaviour.enabled) Send(behaviour, "OnEnable");
        }

        internal static void Remove(Component component)
        {
            if (!components.Remove(component)) return;
            if (component is Behaviour behaviour && behaviour.enabled) Send(behaviour, "OnDisable");
            Send(component, "OnDestroy");
            coroutines.RemoveAll(x => x.Key == component);
        }

        internal static IEnumerable<T> All<T>() where T : Component => components.OfType<T>();
        static IEnumerable<MonoBehaviour> Live() => All<MonoBehaviour>().Where(b => b.enabled).ToArray();
        static void Broadcast(string message, bool enabledOnly = true)
        {
            foreach (MonoBehaviour behaviour in enabledOnly ? Live() : All<MonoBehaviour>().ToArray())
                if (behaviour) Send(behaviour, message);
        }

        /// <summary>A message is any method of that name, private or public, that takes no arguments.</summary>
        internal static object Send(Component target, string message) =>
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)?.Invoke(target, null);

        static void Run(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine));
        }

        internal static bool Clicked(string text) => GUI.enabled && Clicks.Remove(text);
        internal static void Draw(string line) => Lines.Add(GUI.enabled ? line : line + " (disabled)");
    }

    public class Object
    {
        string objectName;
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags;
        /// <summary>
        /// Unity destroys an object at the end of the current frame; this stub destroys it at once,
        /// running OnDisable and OnDestroy inside the call, with a GameObject's components going
        /// first.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject) foreach (Component component in gameObject.components.ToArray()) Destroy(component);
            if (target is Component item) { item.gameObject.components.Remove(item); Engine.Remove(item); }
            target.destroyed = true;
        }
        public static implicit operator bool(Object target) => target is object && !target.destroyed;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; }
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Engine.Add(component);
            return component;
        }
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awake, started;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; if (awake && this) Engine.Send(this, value ? "OnEnable" : "OnDisable"); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class WaitForSecondsRealtime
    {
        readonly long until;
        public WaitForSecondsRealtime(float time) { until = Stopwatch.GetTimestamp() + (long)(time * Stopwatch.Frequency); }
        public bool keepWaiting => Stopwatch.GetTimestamp() < until;
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
    }

    /// <summary>
    /// One 1920x1080 60 Hz monitor. A mode set takes effect by the next frame; the current resolution is the
    /// desktop's except in exclusive full screen.
    /// </summary>
    public static class Screen
    {
        static readonly Resolution desktop = Mode(1920, 1080, 60);
        static Resolution output;
        static Resolution? pending;
        static FullScreenMode pendingMode;
        static Screen() { Reset(); }
        public static int width => output.width;
        public static int height => output.height;
        public static FullScreenMode fullScreenMode { get; private set; }
        public static Resolution currentResolution => fullScreenMode == FullScreenMode.ExclusiveFullScreen ? output : desktop;
        /// <summary>
        /// A fixed list of eight modes, the same on every call, where Unity lists the display's own
        /// modes.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            Mode(1280, 720, 60), Mode(1600, 900, 60), Mode(1920, 1080, 50), Mode(1920, 1080, 60), Mode(2560, 1440, 60),
            Mode(2560, 1600, 60), Mode(2880, 1620, 60), Mode(3840, 2160, 60)
        };
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            pending = new Resolution { width = width, height = height, refreshRateRatio = preferredRefreshRate };
            pendingMode = fullscreenMode;
        }
        internal static void ApplyPending()
        {
            if (pending == null) return;
            output = pending.Value; fullScreenMode = pendingMode; pending = null;
        }
        internal static void Reset() { output = desktop; fullScreenMode = FullScreenMode.FullScreenWindow; pending = null; }
        static Resolution Mode(int width, int height, uint hz) => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = hz, denominator = 1 } };
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static string unityVersion => "engine stand-in";
        public static string version => "game stand-in";
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed values for one device, where Unity reads them from the graphics device in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
        public static string graphicsDeviceName => "stand-in display device";
        public static string graphicsDeviceVersion => "stand-in";
        public static int graphicsMemorySize => 8192;
        public static int maxTextureSize => 16384;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        /// <summary>
        /// A key counts as down and as held only in the frame after Engine.Press, since Frame
        /// clears Held; in Unity GetKey stays true for as long as the key is held and GetKeyDown
        /// only in its first frame.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Engine.Held.Contains(key);
        public static bool GetKey(KeyCode key) => Engine.Held.Contains(key);
    }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public bool stereoEnabled => false;
        public float depth { get; set; }
        public RenderingPath actualRenderingPath => RenderingPath.Forward;
        public static Camera[] allCameras => Engine.All<Camera>().Where(c => c.enabled).ToArray();
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
        public float mipMapBias;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class RenderTexture : Texture
    {
        bool created;
        public int antiAliasing;
        public bool useMipMap, autoGenerateMips;
        /// <summary>
        /// The depth and format arguments are ignored, and Create allocates nothing but marks the
        /// texture as created, where Unity allocates it on the graphics device.
        /// </summary>
        public RenderTexture(int width, int height, int depth, Experimental.Rendering.DefaultFormat format) { this.width = width; this.height = height; }
        public bool Create() => created = true;
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    /// <summary>Public fields only, as Unity serializes them.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json here also writes public properties that have a setter, which Unity's
        /// JsonUtility never serializes.
        /// </summary>
        public static string ToJson(object value, bool prettyPrint) => JsonSerializer.Serialize(value, value.GetType(), new JsonSerializerOptions { IncludeFields = true, WriteIndented = prettyPrint, IgnoreReadOnlyProperties = true });
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws an ArgumentException when min is greater than max, where Unity's
        /// Mathf.Clamp returns a value without throwing.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2 { public float x, y; }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion { public static Quaternion identity => new Quaternion(); }

    /// <summary>The IMGUI stand-in draws nothing, so a matrix keeps no transform.</summary>
    public struct Matrix4x4 { public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4(); }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public void Use() => type = EventType.Used;
    }

    public sealed class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public bool wordWrap;
        public FontStyle fontStyle;
        public RectOffset padding;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; fontStyle = other.fontStyle; padding = other.padding; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle(), toggle = new GUIStyle(), textField = new GUIStyle(), window = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Matrix4x4 matrix { get; set; }
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// Does nothing, so windows never move, where Unity lets the user drag the window by this
        /// area.
        /// </summary>
        public static void DragWindow(Rect position) { }
    }

    /// <summary>
    /// Each control adds a line to Engine.Lines: buttons in brackets, toggles with [x] or [ ], toolbar and grid items
    /// with (o) on the selected one, a text field's text after the label before it; disabled ones are marked.
    /// </summary>
    public static class GUILayout
    {
        static string lastLabel;
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style) { Engine.Draw(text); func(id); return screenRect; }
        public static void Label(string text, GUIStyle style) { Engine.Lines.Add(text); lastLabel = text; }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Engine.Draw("[" + text + "]");
            return Engine.Clicked(text);
        }
        public static bool Toggle(bool value, string text, GUIStyle style)
        {
            Engine.Draw((value ? "[x] " : "[ ] ") + text);
            return Engine.Clicked(text) ? !value : value;
        }
        public static int Toolbar(int selected, string[] texts, GUIStyle style) => SelectionGrid(selected, texts, texts.Length, style);
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style)
        {
            int result = selected;
            for (int row = 0; row < texts.Length; row += xCount)
                Engine.Draw(string.Join("  ", texts.Skip(row).Take(xCount).Select((text, i) =>
                {
                    if (Engine.Clicked(text)) result = row + i;
                    return (row + i == selected ? "(o) " : "( ) ") + text;
                })));
            return result;
        }
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            // maxLength is ignored, so typed text of any length is taken whole, where Unity stops
            // typing at that length.
            if (GUI.enabled && lastLabel != null && Engine.Typed.Remove(lastLabel, out string typed)) text = typed;
            int last = Engine.Lines.Count - 1;
            Engine.Lines[last] += " [" + text + "]" + (GUI.enabled ? "" : " (disabled)");
            return text;
        }
        /// <summary>
        /// The value is drawn but never changed and the range is ignored, so this slider can't be
        /// moved, unlike Unity's, which returns the dragged value within the range.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue) { Engine.Draw("<" + value + ">"); return value; }
        public static void Space(float pixels) { }
        public static void BeginVertical(GUIStyle style) { }
        public static void EndVertical() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }

    public static class GraphicsSettings
    {
        /// <summary>The built-in render pipeline.</summary>
        public static Object currentRenderPipeline => null;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum DefaultFormat { LDR = 0, HDR = 1 }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        void Awake() => current = this;
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture texture { get; set; }
    }
}
