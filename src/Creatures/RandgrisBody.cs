/*
 * Drives Randgris' mounted-part rig each frame. It hands the part list from RandgrisPartsData to
 * the RoBulkBody base with an empty bulk table. Awake caches leg rest rotations and wing pieces
 * once. In LateUpdate it raises the Visual child into a hover that bobs with the wing beat, flaps
 * the wing pieces and pins the leg bones at set angles. Ground speed comes from the previous
 * frame's position, which Start seeds, and the beat phase is exposed so RandgrisVisual can sound
 * each wrap.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>
///     Randgris — valkyrie in plate, with a helm and wings mounted on her bones. She hovers,
///     beats her wings faster the quicker she moves, and holds her legs in a fixed pose.
/// </summary>
public class RandgrisBody : RoBulkBody
{
    /// <summary>
    /// Distinct model names from the part table, so each model appears once even when several parts
    /// share it.
    /// </summary>
    public static readonly string[] Models =
        RandgrisPartsData.Parts.Select(p => p.Item1).Distinct().ToArray();

    private static readonly Dictionary<string, (float factor, bool tapered)> None = new();

    protected override string Key => "Randgris";

    protected override Dictionary<string, (float factor, bool tapered)> Bulk => None;
    protected override (string model, string bone, float x, float y, float z, float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] Parts
        => RandgrisPartsData.Parts;

    public float Phase => _phase;

    protected override void Awake()
    {
        base.Awake();
        _ragdoll = GetComponent<Ragdoll>();
        _phase = Random.value;                     // each one starts at its own point of the beat
        var r = GetComponent<VisEquipment>()?.m_bodyModel
                ?? GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .FirstOrDefault(s => s.name == "body");
        if (r == null || r.sharedMesh == null) return;
        var bones = r.bones;
        var binds = r.sharedMesh.bindposes;
        _visual = transform.Find("Visual");
        // each leg's bind-pose rotation relative to its parent, and the angle it is held at
        foreach (var (name, angle) in RandgrisPartsData.LegPose)
        {
            var i = System.Array.FindIndex(bones, b => b && b.name == name);
            if (i < 0) continue;
            var bone = bones[i];
            var p = bone.parent ? System.Array.IndexOf(bones, bone.parent) : -1;
            // Parent-relative rest rotation, rebuilt from bind poses when the bone and bindpose
            // arrays line up; otherwise it falls back to the bone's current local rotation.
            var rest = p >= 0 && binds.Length == bones.Length
                ? Quaternion.Inverse(binds[p].inverse.rotation) * binds[i].inverse.rotation
                : bone.localRotation;
            _legs.Add((bone, rest, angle));
        }
        foreach (var t in GetComponentsInChildren<Transform>(true))
        {
            var w = RandgrisPartsData.Wings.FirstOrDefault(w => t.name.StartsWith("RO_RandgrisPiece" + w.Item1));
            if (w.Item1 != null) _wings.Add((t, t.localRotation, w.Item2));
        }
    }

    private void Start() => _lastPos = transform.position;

    private void LateUpdate()
    {
        // Set in Awake when a Ragdoll component is present; such a body is never posed.
        if (_ragdoll) return;
        var dt = Mathf.Max(Time.deltaTime, 0.0001f);
        var moved = transform.position - _lastPos;
        _lastPos = transform.position;
        moved.y = 0f;
        // Horizontal speed in scale-adjusted units, smoothed exponentially: at dt 0.02 the blend
        // factor is 1 - e^-0.08, about 0.077.
        _speed = Mathf.Lerp(_speed, moved.magnitude / dt / Mathf.Max(0.1f, transform.lossyScale.x), 1f - Mathf.Exp(-dt * 4f));
        // At rest this gives 0.9 beats a second, and speed is capped at 4, so the fastest rate is
        // 0.9 + 4 × 0.25 = 1.9.
        var rate = RandgrisPartsData.BeatHover + Mathf.Min(_speed, 4f) * RandgrisPartsData.BeatPerSpeed;
        _phase = Mathf.Repeat(_phase + dt * rate, 1f);
        _beat = RandgrisPartsData.Flap(_phase);
        if (_visual) _visual.localPosition = new Vector3(0f, RandgrisPartsData.Hover + (RandgrisPartsData.Hover - _beat) * 2f * RandgrisPartsData.Bob, 0f);
        foreach (var (leg, rest, angle) in _legs)
        {
            if (!leg) continue;
            // Resetting to rest first keeps the pose from piling up across frames; the angle is
            // then applied about the mob's right axis in world space.
            leg.localRotation = rest;
            leg.rotation = Quaternion.AngleAxis(angle, transform.right) * leg.rotation;
        }
        foreach (var (wing, rest, axis) in _wings)
        {
            if (!wing) continue;
            // WingAngle spans -10 to 50 degrees, and the ±1 axis mirrors that swing between the
            // left and right wing.
            wing.localRotation = rest * Quaternion.AngleAxis(RandgrisPartsData.WingAngle(_phase) * axis, Vector3.forward);
        }
    }

    private readonly List<(Transform Bone, Quaternion RestRotation, float Angle)> _legs = new();
    private readonly List<(Transform Piece, Quaternion RestRotation, float Axis)> _wings = new();
    private Transform _visual;
    private bool _ragdoll;
    private Vector3 _lastPos;
    private float _speed;
    private float _phase;
    private float _beat;
}
