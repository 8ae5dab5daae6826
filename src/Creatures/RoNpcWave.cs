/*
 * Describes the Nine Tail mob and swaps its wolf tail for four separate meshes. Def takes the Wolf
 * body through TemplateBody and adds NineTailTails, whose Awake hangs one mesh from each tail
 * bone. It then points every skinned bone slot of those tails at a tiny dummy, so the template
 * tail collapses out of sight. NineTailVisual plays a bite on the attack timer and footsteps by
 * distance walked.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

public static class NineTail
{
    public const string PrefabName = "RO_NineTail";

    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Nine Tail",
        Template = "Wolf",
        TemplateBody = true,
        Skin = PrefabName,
        Sound = "garm",
        Models = NineTailTails.Models,
        BodyExtra = typeof(NineTailTails),
        Health = 80f,
        WalkSpeed = 2f,
        Speed = 4.5f,
        RunSpeed = 7f,
        AttackInterval = 0.84f,
        AttackGap = 1.2f,
        Radius = 0.45f,
        Height = 1.1f,
        Passive = false,
        Attacks =
        [
            (PrefabName + "_bite1", "Wolf_Attack1",
                new HitData.DamageTypes { m_slash = 25f, m_fire = 8f }),
            (PrefabName + "_bite2", "Wolf_Attack2",
                new HitData.DamageTypes { m_slash = 25f, m_fire = 8f }),
            (PrefabName + "_bite3", "Wolf_Attack3",
                new HitData.DamageTypes { m_slash = 25f, m_fire = 8f }),
        ],
        AttackForce = 25f,
        KeepTemplateDrops = false,
        Drops =
        [
            ("RO_NineTails", 0.4f, 1, 1),
            ("Resin", 1f, 1, 2),
            ("WolfMeat", 0.05f, 1, 1),
        ],
        Biome = Heightmap.Biome.BlackForest,
        Visual = typeof(NineTailVisual),
    };
}

/// <summary>
/// Attaches the tail meshes to the template's tail bones and rebinds the skinned template tail to a
/// tiny hidden dummy so only the new tails show.
/// </summary>
public class NineTailTails : MonoBehaviour
{
    /// <summary>
    /// Both names double as markers. A bone that already holds a Piece child is skipped and an
    /// existing Hidden dummy is reused, so a second Awake adds nothing twice.
    /// </summary>
    private const string Piece = "RO_NineTailPiece";
    private const string Hidden = "RO_NineTailHide";

    /// <summary>
    /// Models[i] is hung on Bones[i], so the two arrays must keep the same order, and Models must
    /// be at least as long as Bones.
    /// </summary>
    public static readonly string[] Models = ["RO_NineTail_Tail", "RO_NineTail_Tail1", "RO_NineTail_Tail2", "RO_NineTail_Tail3"];
    private static readonly string[] Bones = ["Tail", "Tail1", "Tail2", "Tail3"];

    private void Awake()
    {
        var bones = new Dictionary<string, Transform>();
        // Where names repeat, the first transform found wins.
        foreach (var candidate in GetComponentsInChildren<Transform>(true))
            if (!bones.ContainsKey(candidate.name)) bones[candidate.name] = candidate;

        // Without a Tail bone that has a parent nothing is done, since the dummy is placed under
        // that parent.
        if (!bones.TryGetValue(Bones[0], out var root) || !root.parent) return;

        for (var i = 0; i < Bones.Length; i++)
        {
            if (!bones.TryGetValue(Bones[i], out var bone) || bone.Find(Piece)) continue;

            var (mesh, materials) = RoMobs.Model(Models[i]);

            // A model that fails to load skips only its own bone.
            if (!mesh) continue;

            var go = new GameObject(Piece);
            go.transform.SetParent(bone, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        }

        var hidden = root.parent.Find(Hidden);
        if (!hidden)
        {
            hidden = new GameObject(Hidden).transform;
            hidden.SetParent(root.parent, false);
            hidden.localPosition = root.localPosition;
            hidden.localRotation = root.localRotation;
            // The dummy takes Tail's local pose but at 0.0001 scale, so vertices bound to it
            // shrink to a point at the tail root.
            hidden.localScale = Vector3.one * 0.0001f;
        }

        var source = new HashSet<string>(Bones);

        foreach (var skinned in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var map = skinned.bones;
            var changed = false;

            // Slots are matched by bone name against the four tail names. The edited array only
            // takes effect once it is assigned back to bones.
            for (var i = 0; i < map.Length; i++)
                if (map[i] && source.Contains(map[i].name))
                {
                    map[i] = hidden;
                    changed = true;
                }

            if (changed) skinned.bones = map;
        }
    }
}

/// <summary>
/// Nine Tail sounds: a bite during the attack and footsteps by distance walked.
/// </summary>
public class NineTailVisual : RoMobVisual
{
    private const float BiteSound = 0.25f;
    private const float Stride = 0.9f;
    private float _walked;

    protected override float AttackTime => 1.2f;

    protected override float HurtTime => 0.5f;

    protected override void Build()
    {
    }

    protected override void Pose(float dt)
    {
        if (Crossed(AttackT, dt, BiteSound)) Play("attack", 0.5f);

        // Standing still parks the counter at half the 0.9 stride, so the first step sounds after
        // 0.45 units. At a Speed of 4.5, steps come every 0.9 / 4.5 = 0.2 s.
        if (Speed < 0.4f)
        {
            _walked = 0.45f;
            return;
        }

        if ((_walked += Speed * dt) < Stride) return;

        _walked = 0f;
        Play("move", BiteSound);
    }
}
