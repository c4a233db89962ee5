// Stand-in for the game: the third-person camera, light level-of-detail with a shadow budget, and the render-resolution setting.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 6f, m_height = 1.8f, m_pitch = 20f, m_yaw;
    public float m_farPlane = 1000f;
    Camera m_camera;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_camera.farClipPlane = m_farPlane;
        m_camera.fieldOfView = 65f;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public void Rotate(float yaw, float pitch) { m_yaw += yaw; m_pitch = Mathf.Clamp(m_pitch + pitch, -60f, 80f); }

    void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Quaternion rot = Quaternion.Euler(m_pitch, m_yaw, 0f);
        Vector3 target = p.transform.position + Vector3.up * m_height;
        transform.position = target - rot * Vector3.forward * m_distance;
        transform.rotation = rot;
    }
}

// Lights switch off beyond m_lightDistance from the camera; only the m_shadowLimit nearest cast shadows.
public class LightLod : MonoBehaviour
{
    public static int m_shadowLimit = 8;
    static readonly List<LightLod> s_lights = new List<LightLod>();
    static int s_sortedFrame = -1;
    public float m_lightDistance = 40f;
    public LightShadows m_shadows = LightShadows.Soft;
    Light m_light;
    float m_cameraDistance;

    void Awake()
    {
        m_light = GetComponent<Light>();
        s_lights.Add(this);
    }

    void OnDestroy() => s_lights.Remove(this);

    void Update()
    {
        Camera cam = Utils.GetMainCamera();
        if (m_light == null || cam == null) return;
        m_cameraDistance = Vector3.Distance(cam.transform.position, transform.position);
        m_light.enabled = m_cameraDistance < m_lightDistance;
        if (s_sortedFrame == Time.frameCount) return;
        s_sortedFrame = Time.frameCount;
        s_lights.Sort((a, b) => a.m_cameraDistance.CompareTo(b.m_cameraDistance));
        int shadows = 0;
        foreach (LightLod l in s_lights)
            if (l.m_light != null) l.m_light.shadows = l.m_light.enabled && shadows++ < m_shadowLimit ? l.m_shadows : LightShadows.None;
    }
}

// The 3D view is rendered at a target height (or the screen's, when automatic) and scaled to the screen.
public class UpscaledFrameBuffer : MonoBehaviour
{
    public static bool m_autoTargetResolution = true;
    public static uint m_targetResolutionVertical = 1080;
    public int m_renderWidth, m_renderHeight;

    /// <summary>
    /// In this stub only the target width and height are worked out; nothing is rendered into a
    /// smaller buffer or scaled up to the screen, unlike the game's component, which renders the 3D
    /// view at that size.
    /// </summary>
    void LateUpdate()
    {
        int h = m_autoTargetResolution ? Screen.height : (int)Mathf.Clamp(m_targetResolutionVertical, 240, Screen.height);
        m_renderHeight = h;
        m_renderWidth = Mathf.RoundToInt(Screen.width * (float)h / Mathf.Max(1, Screen.height));
    }
}
