// The host's part: the game stand-in's world, and the plug-in loaded into it as BepInEx loads it.
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimSupersampling;

public sealed class World
{
    public Camera Camera;
    public UpscaledFrameBuffer Buffer;
    public RawImage Surface;
    public GuiScaler Gui;
    public GameCamera GameCamera;
    public PlayerController Player;
    public EventSystem Events;

    /// <summary>
    /// Each AddComponent runs Awake and OnEnable at once, so m_camera and the subscriber are set
    /// after the buffer's Awake but before its Start, which runs in the first frame; the plug-in is
    /// added last so every other object exists by its Awake.
    /// </summary>
    public static World Load()
    {
        var world = new World();
        world.Camera = new GameObject("Main Camera").AddComponent<Camera>();
        world.Buffer = world.Camera.gameObject.AddComponent<UpscaledFrameBuffer>();
        world.Buffer.m_camera = world.Camera;
        var surface = new GameObject("Display surface");
        world.Surface = surface.AddComponent<RawImage>();
        world.Buffer.m_subscribers.Add(surface.AddComponent<FrameBufferScaler>());
        world.Gui = new GameObject("GUI").AddComponent<GuiScaler>();
        world.Events = new GameObject("EventSystem").AddComponent<EventSystem>();
        world.GameCamera = world.Camera.gameObject.AddComponent<GameCamera>();
        world.Player = new GameObject("Player").AddComponent<PlayerController>();
        var info = new PluginInfo { Metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>() };
        // The plug-in's entry goes into Chainloader.PluginInfos before AddComponent, so it is
        // already there when the plug-in's constructor and Awake run inside that call.
        Chainloader.PluginInfos[info.Metadata.GUID] = info;
        info.Instance = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        return world;
    }

    /// <summary>Runs frames for this many seconds of real time.</summary>
    public static void Wait(double seconds)
    {
        var clock = Stopwatch.StartNew();
        // The do-while runs at least one frame, even for zero or negative seconds; with 10 ms
        // sleeps, wait 1 runs at most about 100 frames.
        do { Engine.Frame(); Thread.Sleep(10); } while (clock.Elapsed.TotalSeconds < seconds);
    }

    public string State()
    {
        // A null target texture means the camera draws straight to the screen, reported as
        // "screen"; the RenderTexture converts to false when null or destroyed.
        RenderTexture world = Camera.targetTexture;
        return "Game: output " + Screen.width + "x" + Screen.height + " " + Screen.fullScreenMode +
               "; world target " + (world ? world.width + "x" + world.height + " " + world.filterMode + (world.useMipMap ? " mipmapped" : "") : "screen") +
               "; surface " + (Surface.texture ? Surface.texture.width + "x" + Surface.texture.height : "none") +
               "; UI factor " + Gui.GetScreenSizeFactor() + "; cursor " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden") +
               "; menu visible " + Menu.IsVisible() + "; take input " + Player.TakeInput(true);
    }
}
