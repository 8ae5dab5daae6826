/*
 * Fades the Light on the same GameObject from its starting intensity to zero over Duration
 * seconds, counted from Awake.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
[SuppressMessage("ReSharper", "ConstantConditionalAccessQualifier")]
[SuppressMessage("ReSharper", "ConditionalAccessQualifierIsNonNullableAccordingToAPIContract")]
public class FadingLight : MonoBehaviour
{
    public float Duration = 0.5f;
    private Light? _light;
    private float _start;
    private float _intensity;

    private void
        Awake()
    {
        _light = GetComponent<Light>();
        // Intensity and start time are captured once in Awake, but Duration is read only in
        // Update, so a value set right after AddComponent still applies.
        _intensity = _light ? _light.intensity : 0f;
        _start = Time.time;
    }

    private void
        Update()
    {
        if (!_light)
        {
            return;
        }

        // Example: with Duration 0.6, at 0.3 s fade is 0.5 and intensity is halved; after 0.6 s
        // the clamp keeps it at zero.
        var fade = 1f - (Time.time - _start) / Duration;
        _light.intensity = _intensity * Math.Clamp(fade, 0f, 1f);
    }
}
