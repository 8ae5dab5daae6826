/*
 * Drives six arm bones toward stored rest rotations on every LateUpdate. A weight moves toward 0
 * while the Character is attacking and toward 1 otherwise, at 8 per second. Awake finds the bones
 * by name among all children, inactive ones included, and skips any that are missing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Creatures;

// Holds the arms in a fixed pose outside attacks and hands them back to the
// animation while the character is attacking.
public abstract class RoMummyBody : RoBulkBody
{
    private const float LetGo = 8F;

    // Bone and the local rotation (xyzw) it is held at outside attacks.
    private static readonly (string bone, Quaternion rest)[] Arms =
    {
        ("LeftArm", new(0.0692858F, 0.2202987F, -0.7067233F, 0.6687377F)),
        ("LeftForeArm", new(0.0456618F, -0.000182F, -0.0024927F, 0.9989539F)),
        ("LeftHand", new(0.048994F, 0.0143125F, 0.1198528F, 0.9914788F)),
        ("RightArm", new(0.0692858F, -0.2202988F, 0.7067233F, 0.6687377F)),
        ("RightForeArm", new(0.0456619F, 0.000182F, 0.0024927F, 0.9989538F)),
        ("RightHand", new(0.048994F, -0.0143125F, -0.1198529F, 0.9914788F))
    };

    private static readonly Dictionary<string, (float, bool)> None = new();

    protected override Dictionary<string, (float, bool)> Bulk => None;

    protected Character Living { get; private set; }
    private readonly List<(Transform bone, Quaternion raised)> _arms = new();
    /// <summary>
    /// Starting at 1 holds the arms in the rest pose from the first frame.
    /// </summary>
    private float _hold = 1F;

    protected override void Awake()
    {
        base.Awake();
        Living = GetComponent<Character>();
        if (!Living) return;
        var bones = GetComponentsInChildren<Transform>(true);
        foreach (var (bone, rest) in Arms)
        {
            var seat = bones.FirstOrDefault(b => b.name == bone);
            if (seat) _arms.Add((seat, rest));
        }
    }

    protected virtual void LateUpdate()
    {
        // Without a Character, or once it is dead, the animated pose is left alone.
        if (!Living || Living.IsDead()) return;
        // At 8 per second a full switch between held and free takes 0.125 s.
        _hold = Mathf.MoveTowards(_hold, Living.InAttack() ? 0F : 1F, LetGo * Time.deltaTime);
        // LateUpdate runs after animation, so at a weight of 1 the stored rotation replaces the
        // animated one, and at 0 the animated rotation stays.
        foreach (var (bone, raised) in _arms)
            if (bone) bone.localRotation = Quaternion.Slerp(bone.localRotation, raised, _hold);
    }
}
