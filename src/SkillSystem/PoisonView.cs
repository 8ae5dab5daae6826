using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

//Poison StatusEffect mirror: a purple body tint as colors-only material overrides that lift on cure, plus a
//recurring burst while the poison lasts
[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
public class PoisonView : MonoBehaviour
{
    /// <summary>
    /// Stores the poison's end as server ticks, so every client can read how much time is left.
    /// </summary>
    private const string ZdoKey = "RO_PoisonUntil";

    //poison body tint and glow
    private static readonly Color
        Tint = new(0.82f, 0.55f, 0.95f);

    private static readonly Color
        Glow = new(0.25f, 0.05f, 0.30f);

    private static GameObject? _template;
    private Character? _character;
    private GameObject? _burst;
    private bool _shown;
    private float _nextCheck;
    private float _nextBurst;
    private long _written;

    private void
        Awake()
    {
        _character = GetComponent<Character>();
    }

    private void
        Update()
    {
        // Without a valid network view there is no ZDO to read or write, so this instance stays
        // idle.
        if (!_character || _character.m_nview == null! || !_character.m_nview.IsValid())
        {
            return;
        }

        // The burst runs on its own one-second cycle, separate from the 0.25 s state polling.
        if (_shown && Time.time >= _nextBurst)
        {
            _nextBurst = Time.time + 1f;
            PlayBurst();
        }

        if (Time.time < _nextCheck)
        {
            return;
        }

        _nextCheck = Time.time + 0.25f;
        //the owning client mirrors its poison out
        if (_character.m_nview.IsOwner())
        {
            WriteState();
        }

        // The dead are never tinted, even with poison time left.
        bool poisoned = Remaining() > 0f && !_character.IsDead();
        // The tint changes only on a state change, so overrides are not rewritten four times a
        // second.
        if (poisoned == _shown)
        {
            return;
        }

        _shown = poisoned;
        _nextBurst = Time.time; //the first burst plays on the next frame
        SetTint(poisoned);
    }

    private void
        OnDestroy()
    {
        //scrub the tint overrides so they do not outlive the instance
        if (_shown && MaterialMan.instance != null!)
        {
            SetTint(false);
        }
    }

    private void
        WriteState()
    {
        // With no poison, the value is 0, which readers treat as not poisoned.
        StatusEffect? se = _character!.m_seman.GetStatusEffect(SEMan.s_statusEffectPoison);
        //GetTime() is server-synced: stable across Unload/Reload
        long until = se == null
            ? 0
            : ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(se.GetRemaningTime()).Ticks;
        //skip the write unless the remaining time moved
        if (Math.Abs(until - _written) < TimeSpan.FromSeconds(0.5).Ticks)
        {
            return;
        }

        _written = until;
        _character.m_nview.GetZDO().Set(ZdoKey, until);
    }

    private float
        Remaining()
    {
        long until = _character!.m_nview.GetZDO().GetLong(ZdoKey);
        // When the deadline has passed, the value goes negative and the character counts as not
        // poisoned.
        return until == 0L || ZNet.instance == null!
            ? 0f
            : (float)new TimeSpan(until - ZNet.instance.GetTime().Ticks).TotalSeconds;
    }

    //colors-only material overrides, left alone while the character is frozen
    private void
        SetTint(bool on)
    {
        // While frozen the tint is not touched, so no override is applied or cleared; the _shown
        // flag still flips.
        if (Freeze.IsFrozen(_character!))
        {
            return;
        }

        GameObject? visual = _character!.GetVisual();
        // Falls back to the root object when the character has no separate visual.
        GameObject o = visual ? visual : _character.gameObject;
        if (on)
        {
            MaterialMan.instance.SetValue(o, ShaderProps._Color, Tint);
            MaterialMan.instance.SetValue(o, ShaderProps._EmissionColor, Glow);
        }
        else
        {
            MaterialMan.instance.ResetValue(o, ShaderProps._Color);
            MaterialMan.instance.ResetValue(o, ShaderProps._EmissionColor);
        }
    }

    //the burst is a template clone local to this client: it spawns directly (no ZNetScene/ZDO)
    private void
        PlayBurst()
    {
        // The burst is instanced once per character and replayed afterward.
        if (!_burst)
        {
            GameObject? template = Template();
            if (!template)
            {
                return;
            }

            _burst = Instantiate(template, transform, false);
            _burst.SetActive(true);
            //placed near the top of the body and scaled with its height, compensated through the parent scale
            float height = _character!.GetHeight() * transform.lossyScale.y;
            // The offset is divided by the parent's scale, since localPosition is later multiplied
            // by it; 0.01 guards against dividing by zero.
            _burst.transform.localPosition = Vector3.up * (height * 0.95f / Mathf.Max(0.01f, transform.lossyScale.y));
            // A 1.8-tall body gives scale 1, clamped to between 0.6 and 3.
            float s = Mathf.Clamp(height / 1.8f, 0.6f, 3f);
            Vector3 p = transform.lossyScale;
            // Dividing by the parent's scale per axis makes the world size equal s.
            _burst.transform.localScale = new Vector3(s / p.x, s / p.y, s / p.z);
        }

        foreach (ParticleSystem ps in _burst.GetComponentsInChildren<ParticleSystem>())
        {
            // Play(false) starts only this system; the loop already covers every child.
            ps.Play(false);
        }
    }

    //the burst: a swirl, puffs on both sides and two crossing streaks
    private static GameObject
        Template()
    {
        // A Unity null check, so a destroyed template is rebuilt.
        if (_template)
        {
            return _template;
        }

        var root = new GameObject("RO_PoisonBurst");
        // Kept inactive and across scene loads so the template never plays itself and survives for
        // cloning.
        root.SetActive(false);
        DontDestroyOnLoad(root);

        Local(root, "Swirl", Vector3.zero,
            ps =>
            {
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = 0.15f;
                main.startSize = 0.5f;
                main.startColor = new Color(1f, 0f, 1f);
                FxBuilder.Burst(ps, 1);
                FxBuilder.Grow(ps, 1f, 2.0f);
                ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = -120f;
                Alpha(ps, 1f, 0.5f);
            });
        foreach (int side in new[] { -1, 1 })
        {
            for (var f = 0; f < 3; f++)
            {
                // Each side has three puffs staggered in delay and fading in starting alpha.
                float delay = new[] { 0.033f, 0.067f, 0.083f }[f];
                float alpha = new[] { 0.75f, 0.5f, 0.38f }[f];
                Local(root, $"Puff{side}{f}", new Vector3(0.18f * side, -0.12f, 0f),
                    ps =>
                    {
                        ParticleSystem.MainModule main = ps.main;
                        main.startDelay = delay;
                        main.startLifetime = 0.18f;
                        main.startSize = 0.45f;
                        main.startColor = new Color(1f, 0f, 0.63f);
                        FxBuilder.Burst(ps, 1);
                        FxBuilder.Grow(ps, 1f, 2.5f);
                        Alpha(ps, alpha, 0f);
                    });
            }
        }

        // the crossing streaks, each with its own color and angle
        for (var pair = 0; pair < 2; pair++)
        {
            float delay = 0.017f * (pair + 1);
            Color color = pair == 0 ? new Color(1f, 0f, 1f) : new Color(1f, 0f, 0.43f);
            // An angle of 512 degrees is the same as 152 degrees.
            float angle = pair == 0 ? 171f : 512f;
            Local(root, $"Streak{pair}", Vector3.zero,
                ps =>
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.startDelay = delay;
                    main.startLifetime = 0.08f;
                    main.startSize = 0.9f;
                    main.startRotation = angle * Mathf.Deg2Rad;
                    main.startColor = color;
                    FxBuilder.Burst(ps, 1);
                    ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
                    rot.enabled = true;
                    rot.z = 40f;
                    Alpha(ps, 0.75f, 0f);
                });
        }

        FxBuilder.ApplyMaterials(root);
        _template = root;
        return root;
    }

    //one-shot child in local simulation space that does not play on awake: Play is the only way it runs
    private static void
        Local(GameObject parent, string name, Vector3 offset, Action<ParticleSystem> setup)
    {
        ParticleSystem.MainModule main = FxBuilder.Particles(parent, name, ps =>
        {
            ParticleSystem.MainModule m = ps.main;
            m.duration = 0.3f;
            m.startSpeed = 0f;
            m.maxParticles = 2;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            setup(ps);
        }, offset).main;
        // playOnAwake is switched off after setup, so clones do not fire when they are activated.
        main.playOnAwake = false;
    }

    //per-life alpha ramp on the start color
    private static void
        Alpha(ParticleSystem ps, float from, float to)
    {
        // Keys stay white, so only alpha changes and the start color is kept.
        ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
        c.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            [new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)],
            [new GradientAlphaKey(from, 0f), new GradientAlphaKey(to, 1f)]);
        c.color = gradient;
    }
}
