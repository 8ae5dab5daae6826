using System;
using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

// The RO Ifrit is drawn HOVERING, always in its flame. IfritBody lifts the
// whole visual a fixed amount and hangs the fire in WORLD space, placed on the
// bones every frame, so it stays with the model while it moves.
public class IfritBody : RoBulkBody
{
    protected override string Key => "Ifrit";
    protected override Dictionary<string, (float, bool)> Bulk => Build;
    protected override (string, string, float, float, float, float, float,
        (float, float, float, float, float))[] Parts => IfritPartsData.Parts;

    // height the visual is lifted above the body
    public const float Lift = 0.3f;

    public static readonly string[] Models = IfritPartsData.Parts.Select(p => p.Item1).Distinct().ToArray();

    // -- the whole-body bulk --
    private static readonly Dictionary<string, (float factor, bool tapered)> Build = new()
    {
        ["Hips"] = (1.1f, false), ["Spine"] = (1.2f, false),
        ["Spine1"] = (1.6f, false), ["Spine2"] = (1.8f, false), ["Neck"] = (1.8f, false),
        ["LeftShoulder"] = (2f, false), ["RightShoulder"] = (2f, false),
        ["LeftArm"] = (2f, true), ["RightArm"] = (2f, true),
        ["LeftForeArm"] = (1.9f, true), ["RightForeArm"] = (1.9f, true),
        ["LeftHand"] = (1.55f, false), ["RightHand"] = (1.55f, false),
        ["LeftUpLeg"] = (1.35f, true), ["RightUpLeg"] = (1.35f, true),
        ["LeftLeg"] = (1.2f, true), ["RightLeg"] = (1.2f, true),
    };

    private const float Sway = 4f;         // degrees of side sway; also the speed smoothing rate

    // forward tilt: degrees per m/s of speed, capped
    private const float Trail = 6f;
    private const float TrailMax = 22f;

    // (bone suffix, scale) - applied to <Side><suffix>, so the legs taper
    // towards the feet.
    private static readonly (string, float)[] Taper =
    {
        ("UpLeg", 0.65f), ("Leg", 0.55f), ("Foot", 0.15f),
    };

    private Transform _visual;
    private Transform _hips, _head, _handL, _handR;

    // the tapered leg bones and their resting local rotations
    private readonly List<(Transform t, Quaternion local)> _legs = [];
    private Transform _upL, _upR, _footL, _footR;

    private bool _ragdoll;
    private Transform _hair, _hairRoots;
    private Transform _tailHigh, _tailMid, _tailTip;
    private Transform _fistL, _fistR;
    private Transform _light;
    private Vector3 _lastPos;
    private float _speed;                                        // smoothed world speed
    private float _seed;

    protected override void Awake()
    {
        base.Awake();
        _ragdoll = GetComponent<Ragdoll>();
        // Random offset into the sway sine and the glow noise; range 0 to 10.
        _seed = UnityEngine.Random.value * 10f;   // so several Ifrits are not in lockstep

        // The equipment body model is preferred; a child skinned renderer named "body" is the
        // fallback. Without a mesh no bones are resolved, so every later step skips on its null
        // checks.
        var mr = GetComponent<VisEquipment>()?.m_bodyModel
                 ?? GetComponentsInChildren<SkinnedMeshRenderer>(true)
                     .FirstOrDefault(r => r.name == "body");
        if (mr == null || mr.sharedMesh == null) return;
        Transform[] bones = mr.bones;
        Transform Bone(string boneName) => bones.FirstOrDefault(b => b != null && b.name == boneName);
        Matrix4x4[] pose = mr.sharedMesh.bindposes;

        _visual = transform.Find("Visual");
        _hips = Bone("Hips");
        _head = Bone("Head");
        _handL = Bone("LeftHand");
        _handR = Bone("RightHand");

        foreach (string side in new[] { "Left", "Right" })
            foreach (var (name, s) in Taper)
            {
                // Bones are looked up by exact name such as "LeftUpLeg"; a side or suffix that is
                // missing is skipped, so a rig lacking some leg bones still works.
                int i = Array.FindIndex(bones, b => b != null && b.name == side + name);
                if (i < 0) continue;
                Transform bone = bones[i];
                // The scale is absolute, not multiplied by the current scale, so running this
                // twice gives the same taper.
                bone.localScale = Vector3.one * s;
                // the bone's resting local rotation, computed from the parent's
                // and its own bindposes when they are available
                int pi = bone.parent ? Array.IndexOf(bones, bone.parent) : -1;
                // Bindposes are only used when they line up one to one with the bone array;
                // otherwise the current local rotation stands in as the rest pose.
                Quaternion rest = pi >= 0 && pose.Length == bones.Length
                    ? Quaternion.Inverse(pose[pi].inverse.rotation) * pose[i].inverse.rotation
                    : bone.localRotation;
                _legs.Add((bone, rest));
            }

        _upL = Bone("LeftUpLeg");
        _upR = Bone("RightUpLeg");
        _footL = Bone("LeftFoot");
        _footR = Bone("RightFoot");
    }

    private void Start()
    {
        _lastPos = transform.position;

        // props and ragdolls get no fire: only a live character burns
        if (_ragdoll || !GetComponent<Character>()) return;
        BuildFire();
    }

    private void LateUpdate()
    {
        if (_ragdoll) return;
        // Clamped so a zero delta time after a pause cannot divide by zero in the speed below.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);

        // world speed from the position we actually landed on last frame
        Vector3 delta = transform.position - _lastPos;
        _lastPos = transform.position;
        // Only horizontal speed counts, so falling or hovering does not tilt the legs.
        delta.y = 0f;
        // Speed is divided by scale so a larger Ifrit tilts the same at the same stride; scale is
        // clamped at 0.1 to keep tiny ones finite. The blend factor is 1 - e^(-4·dt), about 6.4%
        // per frame at 60 fps.
        _speed = Mathf.Lerp(_speed, delta.magnitude / dt / Mathf.Max(0.1f, transform.lossyScale.x),
            1f - Mathf.Exp(-dt * Sway));

        // the hover: the whole visual is lifted
        if (_visual != null)
            _visual.localPosition = new Vector3(0f, Lift, 0f);

        // the rest pose of the tapered legs
        foreach (var (t, local) in _legs)
            if (t != null) t.localRotation = local;

        // both upper legs meet at the hip centre; the legs tilt forward with
        // speed and sway slowly side to side
        if (_upL != null && _upR != null)
        {
            // The hip centre is taken before either leg moves, so both legs get the same pivot.
            Vector3 hip = (_upL.position + _upR.position) * 0.5f;
            // Example: at 2 m/s the tilt is 12 degrees; from about 3.7 m/s it stays at 22.
            float tilt = Mathf.Min(TrailMax, _speed * Trail);
            // Sway is ±4 degrees with a period of about 4.8 seconds.
            float sway = Mathf.Sin(Time.time * 1.3f + _seed) * Sway;
            Quaternion turn = Quaternion.AngleAxis(
                tilt, transform.right) * Quaternion.AngleAxis(sway, transform.forward);
            foreach (Transform t in new[] { _upL, _upR })
            {
                t.position = hip;
                // The tilt is applied on top of the rest rotation set above, so it does not pile
                // up from frame to frame.
                t.rotation = turn * t.rotation;
            }
        }
        // Fire is placed last, after the legs have moved, so the tail follows the posed feet.
        PlaceFire();
    }

    // The flaming parts: hair, hair roots with curls, a three-part tail, both
    // fists, and a point light as the body glow.
    private void BuildFire()
    {
        // Uniform scale is assumed from the x axis; every size, box, speed and light range below
        // is multiplied by it.
        float s = transform.lossyScale.x;
        var fire = new GameObject("IfritFire");
        fire.transform.SetParent(transform, false);

        Color rose = new Color(1f, 0.8f, 0.35f);
        Color high = new Color(1f, 0.32f, 0.08f);
        Color bloom = new Color(1f, 0.95f, 0.3f);

        // box and velocity in body-local metres; PlaceFire positions the nodes
        _hair = Emitter(fire, "FireFallHair", 40f, (0.45f, 0.7f), (0.29f, 0.4f), 0.3f, s,
            new Vector3(0.3f, 0.1f, 0.26f), new Vector3(0f, 0.5f, -0.3f), rose);
        _hairRoots = Emitter(fire, "FlameBHairRoot", 30f, (0.35f, 0.55f), (0.2f, 0.23f), 0.35f, s,
            new Vector3(0.24f, 0.08f, 0.22f), new Vector3(0f, 0.25f, -0.1f), high);
        // The curls are a child of the hair roots, so they move with them and need no placing of
        // their own.
        Emitter(_hairRoots.gameObject, "FlameBHairCurl", 16f, (0.3f, 0.45f), (0.17f, 0.2f), 0.35f, s,
            new Vector3(0.32f, 0.2f, 0.2f), new Vector3(0f, 0.35f, -0.15f), bloom); // tip curls
        _tailHigh = Emitter(fire, "FlameBTailHigh", 34f, (0.35f, 0.55f), (0.36f, 0.42f), 0.3f, s,
            new Vector3(0.22f, 0.2f, 0.18f), new Vector3(0f, 0.35f, 0f), bloom);
        _tailMid = Emitter(fire, "FireFallTailMid", 30f, (0.4f, 0.6f), (0.24f, 0.4f), 0.3f, s,
            new Vector3(0.14f, 0.25f, 0.12f), new Vector3(0f, 0.45f, 0f), rose);
        _tailTip = Emitter(fire, "FireFallTailTip", 26f, (0.35f, 0.55f), (0.12f, 0.3f), 0.3f, s,
            new Vector3(0.06f, 0.12f, 0.06f), new Vector3(0f, 0.45f, 0f), rose);
        _fistL = Emitter(fire, "FlameAFistL", 14f, (0.3f, 0.45f), (0.16f, 0.16f), 0.25f, s,
            new Vector3(0.08f, 0.08f, 0.08f), new Vector3(0f, 0.45f, 0f), rose);
        _fistR = Emitter(fire, "FlameAFistR", 14f, (0.3f, 0.45f), (0.16f, 0.16f), 0.25f, s,
            new Vector3(0.08f, 0.08f, 0.08f), new Vector3(0f, 0.45f, 0f), rose);

        // body glow: a point light on the torso
        var lightObj = new GameObject("IfritLight");
        lightObj.transform.SetParent(fire.transform, false);
        var lt = lightObj.AddComponent<Light>();
        lt.type = LightType.Point;
        lt.color = new Color(1f, 0.45f, 0.15f);
        lt.range = 6f * s;
        lt.intensity = 1.3f;
        _light = lightObj.transform;

        FxBuilder.ApplyMaterials(fire);
        FxBuilder.ApplyRoTextures(fire, IfritFx.Textures);

        // cap the size of the quads
        foreach (var r in fire.GetComponentsInChildren<ParticleSystemRenderer>(true))
            r.maxParticleSize = 2f;
    }

    // One looping flame emitter: box shape, world-space particles, local
    // velocity, growing then shrinking, fading out.
    private static Transform Emitter(GameObject parent, string name, float rate,
        (float, float) life, (float, float) size, float spread, float s, Vector3 box, Vector3 velocity,
        Color tint)
    {
        ParticleSystem ps = FxBuilder.Particles(parent, name, p =>
        {
            var main = p.main;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.Item1, life.Item2);
            main.startSpeed = 0f;  // all motion is the velocity module
            main.startSize3D = true;
            // Example: a size of 0.45 with a spread of 0.3 and a scale of 1 gives a start width
            // between 0.315 and 0.45.
            main.startSizeX = new ParticleSystem.MinMaxCurve(size.Item1 * s * (1 - spread), size.Item1 * s);
            main.startSizeY = new ParticleSystem.MinMaxCurve(size.Item2 * s * (1 - spread), size.Item2 * s);
            main.startSizeZ = 1f;
            main.startColor = tint;
            main.maxParticles = 200;
            // World simulation lets particles trail behind as the node moves, so the flame streams
            // away while the Ifrit walks.
            main.simulationSpace = ParticleSystemSimulationSpace.World;  // particles stay in world space
            main.scalingMode = ParticleSystemScalingMode.Local;  // sizes are already scaled by s

            var em = p.emission;
            em.enabled = true;
            em.rateOverTime = rate;

            var shape = p.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box * s;

            var vel = p.velocityOverLifetime;
            vel.enabled = true;
            // Velocity is in the emitter's local space; PlaceFire sets the emitter rotation to the
            // body rotation, so "up" and "back" follow the body.
            vel.space = ParticleSystemSimulationSpace.Local;
            // Sideways and forward drift get a fixed ±0.05 m/s jitter, scaled by s; upward speed
            // ranges from 70% to 120% of the given value.
            vel.x = new ParticleSystem.MinMaxCurve(velocity.x * s - 0.05f * s, velocity.x * s + 0.05f * s);
            vel.y = new ParticleSystem.MinMaxCurve(velocity.y * s * 0.7f, velocity.y * s * 1.2f);
            vel.z = new ParticleSystem.MinMaxCurve(velocity.z * s - 0.05f * s, velocity.z * s + 0.05f * s);

            var size_ = p.sizeOverLifetime;
            size_.enabled = true;
            size_.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.25f)));

            FxBuilder.Fade(p, Color.white, new Color(1f, 0.7f, 0.45f),
                new Color(0.6f, 0.2f, 0.1f), 0.95f);
        });

        var main2 = ps.main;
        // Looping is set after FxBuilder.Particles has returned, so it stays on whatever that
        // builder sets.
        main2.loop = true;
        ps.Play();
        return ps.transform;
    }

    // the emitters are placed on the bones every frame, in world space, with
    // the body's rotation
    private void PlaceFire()
    {
        float s = transform.lossyScale.x;
        Vector3 up = transform.up;
        Quaternion rot = transform.rotation;

        if (_head != null)
        {
            // above and slightly behind the head
            Vector3 head = _head.position + up * (0.27f * s) - transform.forward * (0.02f * s);
            // Every node gets the body rotation as well as a position, because the local velocity
            // depends on that rotation.
            if (_hair != null) _hair.SetPositionAndRotation(head + up * (0.05f * s), rot);
            if (_hairRoots != null) _hairRoots.SetPositionAndRotation(head - up * (0.04f * s), rot);
        }
        if (_upL != null && _upR != null && _footL != null && _footR != null)
        {
            Vector3 hips = (_upL.position + _upR.position) * 0.5f;
            Vector3 ankles = (_footL.position + _footR.position) * 0.5f;
            // The tail runs from the hip centre down to the ankle centre: 20%, 55%, then at the
            // ankles.
            if (_tailHigh != null) _tailHigh.SetPositionAndRotation(Vector3.Lerp(hips, ankles, 0.2f), rot);
            if (_tailMid != null) _tailMid.SetPositionAndRotation(Vector3.Lerp(hips, ankles, 0.55f), rot);
            if (_tailTip != null) _tailTip.SetPositionAndRotation(ankles, rot);
        }
        if (_fistL != null && _handL != null) _fistL.SetPositionAndRotation(_handL.position, rot);
        if (_fistR != null && _handR != null) _fistR.SetPositionAndRotation(_handR.position, rot);
        if (_light != null && _hips != null)
        {
            _light.position = _hips.position + up * (0.5f * s);
            var l = _light.GetComponent<Light>();
            // Intensity flickers between 1.2 and 1.45; the seed gives each Ifrit its own noise
            // row.
            if (l != null) l.intensity = 1.2f + 0.25f * Mathf.PerlinNoise(Time.time * 6f, _seed);
        }
    }
}

// Ifrit's worn parts: sash, arm bands and bracers on their bones.
internal static class IfritPartsData
{
    internal static readonly (string, string, float, float, float, float, float,
        (float, float, float, float, float))[] Parts =
    {
        ("RO_IfritSash", "Hips", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_IfritArmBandL", "LeftArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_IfritArmBandR", "RightArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_IfritBracerL", "LeftForeArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_IfritBracerR", "RightForeArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
    };
}
