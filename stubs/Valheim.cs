// Stand-in for the game Valheim, which can't be had here: just the classes and members that the plug-in's
// GameApiContract names, with plain behaviour. Methods are never inlined, so a patch is never bypassed.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Sits on the world camera; the game's own way renders the world straight to the output.</summary>
public class UpscaledFrameBuffer : MonoBehaviour
{
    public Camera m_camera;
    public RenderTexture m_renderTexture;
    public Camera m_clearCamera;
    public bool m_isUsingScaledRendering;
    public List<FrameBufferScaler> m_subscribers = new List<FrameBufferScaler>();

    void Update() => UpdateCameraTarget();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCameraTarget() => ReleaseTextureIfExists();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ReleaseTextureIfExists()
    {
        if (!m_renderTexture) return;
        m_camera.targetTexture = null;
        m_renderTexture.Release();
        Destroy(m_renderTexture);
        m_renderTexture = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateClearCamera()
    {
        m_clearCamera = new GameObject("Clear camera").AddComponent<Camera>();
        m_clearCamera.depth = m_camera.depth - 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() => ReleaseTextureIfExists();
}

/// <summary>The display surface: shows the world texture in its RawImage.</summary>
public class FrameBufferScaler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBufferCreated(UpscaledFrameBuffer buffer, RenderTexture texture) => GetComponent<RawImage>().texture = texture;
}

/// <summary>A UI made for 1920x1080 that never grows past 1.</summary>
public class GuiScaler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetScreenSizeFactor() => Mathf.Min(1f, Mathf.Min(Screen.width / 1920f, Screen.height / 1080f));
}

public class Menu : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) => true;
}

public class GameCamera : MonoBehaviour
{
    public int m_cameraUpdates;

    void LateUpdate() { UpdateMouseCapture(); UpdateCamera(1f / 60f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt) => m_cameraUpdates++;
}
