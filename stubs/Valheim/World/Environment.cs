// Stand-in for Valheim's environment, camera, music and input (EnvMan, EnvZone, GameCamera, MusicMan, ZInput, PlatformPrefs): keeps values, renders and plays nothing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds environment, camera, music and input state without rendering. Each frame EnvMan picks the
/// forced environment or the first one, derives the day fraction from network time or Unity time,
/// and sets the fog. MusicMan uses that fraction and environment to choose day or night music
/// unless a trigger is pending. GameCamera clamps the zoom, decays the shake and places itself
/// behind the local player along the look direction. ZInput maps button names to fixed keys,
/// refreshes press times and pad activity once per frame, and suppresses a reset button for that
/// frame.
/// </summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public float m_fogDensityDay = 0.01f;
    public float m_fogDensityNight = 0.01f;
    public string m_musicDay = "";
    public string m_musicNight = "";
    public GameObject[] m_psystems;
}

public class EnvZone : MonoBehaviour
{
    public string m_environment = "";
    public MeshRenderer m_exteriorMesh;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    public float m_smoothDayFraction;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<string> m_interiorBuildingOverrideEnvironments = new List<string>();
    public EnvSetup m_currentEnv;
    // The environment the env cheat forces; "" for the place's weather.
    public string m_debugEnv = "";
    private GameObject[] m_currentPSystems;

    private void Awake() => instance = this;

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);

    public int GetDay() => (int)(GetTime() / m_dayLengthSec);

    private double GetTime() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

    public static bool IsWet() => instance && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;

    public bool CheckInteriorBuildingOverride() =>
        m_currentEnv != null && m_interiorBuildingOverrideEnvironments.Contains(m_currentEnv.m_name);

    private void Update()
    {
        // The place's weather is the first environment: the stand-in has no biome weather.
        EnvSetup env = GetEnv(m_debugEnv) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (env == null)
            return;
        float fraction = (float)(GetTime() % m_dayLengthSec / m_dayLengthSec);
        m_smoothDayFraction = fraction;
        float day = fraction > 0.25f && fraction < 0.75f ? 1f : 0f;
        SetEnv(env, day, 1f - day, 0f, 0f, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_currentEnv = env;
        m_currentPSystems = env.m_psystems;
        // Only fog density is applied here, unlike the game, which also blends lighting, wind and
        // particle systems.
        RenderSettings.fogDensity = env.m_fogDensityDay * (dayInt + morningInt + eveningInt) + env.m_fogDensityNight * nightInt;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    public Camera m_skyCamera;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_zoomSens = 10f;
    public bool m_cameraShakeEnabled = true;
    public float m_shakeIntensity;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        ApplySettings();
    }

    public void ApplySettings() => m_cameraShakeEnabled = PlatformPrefs.GetInt("CameraShake", 1) == 1;

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (!m_cameraShakeEnabled)
            return;
        float distance = Vector3.Distance(point, transform.position);
        if (distance < range)
            m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - distance / range));
    }

    private void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
        if (!Player.m_localPlayer)
            return;
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        rot = Quaternion.LookRotation(player.GetLookDir());
        pos = player.transform.position + Vector3.up * 1.8f - player.GetLookDir() * m_distance;
    }
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    public UnityEngine.Audio.AudioMixerGroup m_musicMixer;
    public AudioSource m_musicSource;
    public string m_currentMusic = "";
    public string m_triggerMusic = "";

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
    }

    public string GetCurrentMusic() => m_currentMusic;

    public void StopMusic() => m_currentMusic = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerMusic(string name) => m_triggerMusic = name ?? "";

    private void Update() => UpdateCurrentMusic(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCurrentMusic(float dt)
    {
        if (m_triggerMusic != "")
        {
            m_currentMusic = m_triggerMusic;
            m_triggerMusic = "";
            return;
        }
        HandleEnvironmentMusic(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HandleEnvironmentMusic(float dt)
    {
        EnvSetup env = EnvMan.instance ? EnvMan.instance.m_currentEnv : null;
        if (env == null)
            return false;
        m_currentMusic = EnvMan.instance.m_smoothDayFraction > 0.25f && EnvMan.instance.m_smoothDayFraction < 0.75f
            ? env.m_musicDay : env.m_musicNight;
        return true;
    }
}

public enum InputLayout
{
    Default,
    Alternative1,
    Alternative2
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 },
        { "Jump", KeyCode.Space }, { "Use", KeyCode.E }, { "Inventory", KeyCode.Tab },
        { "Forward", KeyCode.W },
        // As in the game, the right mouse button opens the build menu with a hammer in hand.
        { "BuildMenu", KeyCode.Mouse1 },
        { "Hotbar1", KeyCode.Alpha1 }, { "Hotbar2", KeyCode.Alpha2 }, { "Hotbar3", KeyCode.Alpha3 },
        { "Hotbar4", KeyCode.Alpha4 }, { "Hotbar5", KeyCode.Alpha5 }, { "Hotbar6", KeyCode.Alpha6 },
        { "Hotbar7", KeyCode.Alpha7 }, { "Hotbar8", KeyCode.Alpha8 },
        // The pad in the default layout. The stand-in has no axes: the triggers, D-pad and left stick directions are buttons 10-19.
        { "JoyButtonA", KeyCode.JoystickButton0 }, { "JoyJump", KeyCode.JoystickButton0 },
        { "JoyButtonB", KeyCode.JoystickButton1 }, { "JoyDodge", KeyCode.JoystickButton1 },
        { "JoyButtonX", KeyCode.JoystickButton2 }, { "JoyUse", KeyCode.JoystickButton2 },
        { "JoyButtonY", KeyCode.JoystickButton3 }, { "JoyInventory", KeyCode.JoystickButton3 },
        { "JoyLBumper", KeyCode.JoystickButton4 }, { "JoyRBumper", KeyCode.JoystickButton5 }, { "JoySecondaryAttack", KeyCode.JoystickButton5 },
        { "JoySit", KeyCode.JoystickButton6 }, { "JoyRadial", KeyCode.JoystickButton7 },
        { "JoyLStick", KeyCode.JoystickButton8 }, { "JoyRStick", KeyCode.JoystickButton9 }, { "JoyHide", KeyCode.JoystickButton9 },
        { "JoyLTrigger", KeyCode.JoystickButton10 }, { "JoyRTrigger", KeyCode.JoystickButton11 }, { "JoyAttack", KeyCode.JoystickButton11 },
        { "JoyDPadUp", KeyCode.JoystickButton12 }, { "JoyGP", KeyCode.JoystickButton12 }, { "JoyCamZoomIn", KeyCode.JoystickButton12 },
        { "JoyDPadDown", KeyCode.JoystickButton13 }, { "JoyHotbarUse", KeyCode.JoystickButton13 }, { "JoyCamZoomOut", KeyCode.JoystickButton13 },
        { "JoyDPadLeft", KeyCode.JoystickButton14 }, { "JoyDPadRight", KeyCode.JoystickButton15 },
        { "JoyLStickUp", KeyCode.JoystickButton16 }, { "JoyLStickDown", KeyCode.JoystickButton17 },
        { "JoyLStickLeft", KeyCode.JoystickButton18 }, { "JoyLStickRight", KeyCode.JoystickButton19 }
    };
    private static readonly KeyCode[] m_allKeys = (KeyCode[])System.Enum.GetValues(typeof(KeyCode));

    private static readonly Dictionary<string, float> m_lastPressed = new Dictionary<string, float>();
    private static readonly Dictionary<string, int> m_reset = new Dictionary<string, int>();
    private static int m_updatedFrame = -1;
    public static InputLayout InputLayout = InputLayout.Default;
    private static bool m_gamepadActive;
    // True while the last key or button that went down was the pad's.
    public static bool GamepadActive { get { Refresh(); return m_gamepadActive; } }

    public static bool IsGamepadActive() => GamepadActive;

    private static void Refresh()
    {
        if (m_updatedFrame == Time.frameCount)
            return;
        m_updatedFrame = Time.frameCount;
        foreach (KeyValuePair<string, KeyCode> kv in m_buttons)
            if (Input.GetKeyDown(kv.Value))
                m_lastPressed[kv.Key] = Time.time;
        foreach (KeyCode key in m_allKeys)
            if (Input.GetKeyDown(key))
                m_gamepadActive = key >= KeyCode.JoystickButton0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetButtonState(string name, int state)
    {
        Refresh();
        if (!m_buttons.TryGetValue(name, out KeyCode key))
            return false;
        if (m_reset.TryGetValue(name, out int frame) && frame == Time.frameCount)
            return false;
        return state == 0 ? Input.GetKey(key) : state == 1 ? Input.GetKeyDown(key) : Input.GetKeyUp(key);
    }

    public static bool GetButton(string name) => TryGetButtonState(name, 0);

    public static bool GetButtonDown(string name) => TryGetButtonState(name, 1);

    public static bool GetButtonUp(string name) => TryGetButtonState(name, 2);

    public static void ResetButtonStatus(string name) => m_reset[name] = Time.frameCount;

    public static float GetButtonLastPressedTimer(string name)
    {
        Refresh();
        return m_lastPressed.TryGetValue(name, out float t) ? Time.time - t : float.MaxValue;
    }

    /// <summary>
    /// Always 0 here, unlike the game, which reads the right stick's horizontal axis.
    /// </summary>
    public static float GetJoyRightStickX() => 0f;

    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));

    public static bool GetKey(KeyCode key, bool logWarning = true) { Refresh(); return Input.GetKey(key); }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { Refresh(); return Input.GetKeyDown(key); }
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public static int GetInt(string key, int defaultValue = 0) => m_ints.TryGetValue(key, out int v) ? v : defaultValue;

    public static void SetInt(string key, int value) => m_ints[key] = value;

    /// <summary>
    /// The body is empty, so settings live only in memory for this process, unlike the game, which
    /// writes them to persistent storage.
    /// </summary>
    public static void Save()
    {
    }
}
