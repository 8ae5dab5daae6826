using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace RagnarokJobs.SkillSystem;

/// <summary>Focus colour grade: tints the active post-processing profile while focused and
/// restores the saved settings once the focus ends.</summary>
public static class Focus
{
    // Focus tint: less saturation, a warmer temperature, slight exposure and contrast boost,
    // and an amber vignette.
    const float Saturation = 0.65f;
    const float Temperature = 12f;
    const float Contrast = 1.05f;
    const float Exposure = 0.30f;
    static readonly Color VignetteColour = new(0.55f, 0.35f, 0.1f);
    const float VignetteIntensity = 0.25f;
    const float VignetteSmoothness = 0.45f;

    static PostProcessingProfile _profile;
    static ColorGradingModel.Settings _grading;
    static VignetteModel.Settings _vignette;
    static bool _gradingOn, _vignetteOn, _saved;

    /// <summary>Last focus strength applied; the profile is only rewritten when it changes.</summary>
    static float _applied;

    /// <summary>
    /// Applies focus strength t: zero or below restores the saved settings, and 1 is the full tint.
    /// Mathf.Lerp and Color.Lerp clamp t, so values above 1 look the same as 1.
    /// </summary>
    public static void Apply(float t)
    {
        if (t <= 0f) { Restore(); return; }
        PostProcessingProfile profile = CameraEffects.instance && (bool)CameraEffects.instance.m_postProcessing
            ? CameraEffects.instance.m_postProcessing.profile : null;
        if (!profile) return;
        // The active profile may have been swapped under us (then our saved copies belong to the old one).
        if (_saved && profile != _profile) Restore();
        if (_saved && t == _applied) return; // settings (and GPU upload) only on change
        _applied = t;
        // The snapshot is taken once, from the untinted profile. Every later blend starts from the
        // player's own values, so tints never build on each other.
        if (!_saved)
        {
            _profile = profile;
            _grading = profile.colorGrading.settings;
            _vignette = profile.vignette.settings;
            _gradingOn = profile.colorGrading.enabled;
            _vignetteOn = profile.vignette.enabled;
            _saved = true;
        }

        ColorGradingModel.Settings grading = _grading;
        // The saved grading was not on screen while it was disabled, so the blend starts from the
        // defaults instead.
        if (!_gradingOn) grading.basic = ColorGradingModel.BasicSettings.defaultSettings;
        // For example, saturation 1 at t = 0.5 becomes Lerp(1, 0.65, 0.5) = 0.825.
        grading.basic.saturation = Mathf.Lerp(grading.basic.saturation, grading.basic.saturation * Saturation, t);
        grading.basic.temperature = Mathf.Lerp(grading.basic.temperature, grading.basic.temperature + Temperature, t);
        grading.basic.postExposure = Mathf.Lerp(grading.basic.postExposure, grading.basic.postExposure + Exposure, t);
        grading.basic.contrast = Mathf.Lerp(grading.basic.contrast, grading.basic.contrast * Contrast, t);
        profile.colorGrading.enabled = true;
        profile.colorGrading.settings = grading;

        // A vignette that was off blends from black at zero intensity, so t near 0 shows almost
        // nothing.
        VignetteModel.Settings vignette = _vignetteOn ? _vignette : VignetteModel.Settings.defaultSettings;
        float original = _vignetteOn ? _vignette.intensity : 0f;
        vignette.mode = VignetteModel.Mode.Classic;
        vignette.color = Color.Lerp(_vignetteOn ? _vignette.color : Color.black, VignetteColour, t);
        // Max keeps a stronger existing vignette as it was: an original of 0.4 stays 0.4, while 0
        // at t = 0.5 gives 0.125.
        vignette.intensity = Mathf.Lerp(original, Mathf.Max(original, VignetteIntensity), t);
        vignette.smoothness = Mathf.Lerp(_vignetteOn ? _vignette.smoothness : VignetteSmoothness, VignetteSmoothness, t);
        profile.vignette.enabled = true;
        profile.vignette.settings = vignette;
    }

    static void Restore()
    {
        if (!_saved) return;
        // This is cleared before the profile check, so a destroyed profile leaves no stale
        // snapshot and the next Apply saves afresh.
        _saved = false;
        if (!_profile) return;
        _profile.colorGrading.settings = _grading;
        _profile.colorGrading.enabled = _gradingOn;
        _profile.vignette.settings = _vignette;
        _profile.vignette.enabled = _vignetteOn;
    }
}

/// <summary>While focused, GetCameraPosition sees a shortened camera distance; the real
/// distance is put back afterwards so the player's zoom setting is untouched.</summary>
[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
public static class LockOnZoomPatch
{
    static void Prefix(GameCamera __instance, out float __state)
    {
        // __state hands the real distance to Postfix, which always writes it back.
        __state = __instance.m_distance;
        if (LockOn.FocusAmount > 0f) __instance.m_distance = LockOn.FocusedDistance(__state);
    }

    static void Postfix(GameCamera __instance, float __state) => __instance.m_distance = __state;
}

/// <summary>While focused, adjusts the camera's field of view after each camera update and
/// keeps the sky camera in step.</summary>
[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
public static class LockOnFovPatch
{
    static void Postfix(GameCamera __instance)
    {
        if (LockOn.FocusAmount <= 0f || !__instance.m_camera) return;
        __instance.m_camera.fieldOfView = LockOn.FocusedFov(__instance.m_camera.fieldOfView);
        // Matching the sky camera keeps the sky's perspective in line with the world while zoomed.
        if (__instance.m_skyCamera) __instance.m_skyCamera.fieldOfView = __instance.m_camera.fieldOfView;
    }
}

/// <summary>For the local player, lets LockOn take over mouse look; the vanilla look runs
/// whenever LockOn declines.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
public static class LockOnLookPatch
{
    /// <summary>
    /// Returning false skips the vanilla look, and only when LockOn handled the local player.
    /// </summary>
    static bool Prefix(Player __instance, Vector2 mouseLook) => __instance != Player.m_localPlayer || !LockOn.Look(__instance, mouseLook);
}
