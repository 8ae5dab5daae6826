/*
 * Defines Garm's mob and boss entries, a visual component that times animation cues, and a
 * component that builds an ice-shard coat onto the body on Awake. Def names GarmIceFur as
 * BodyExtra and lists RO_GarmIceShard in Models, which is the mesh GarmIceFur requests from
 * RoMobs.Model. GarmIceFur reads the shard table, moves each shard into the local space of the
 * bone it names, and merges the shards per bone into one mesh. It caches that mesh in a static
 * dictionary by bone name and scale, so later bodies reuse it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>Garm: a mountain boss built on the Wolf template and body, with a coat of ice shards, frost bites and ice magic.</summary>
public static class Garm
{
    public const string PrefabName = "RO_Garm";
    private static readonly MobState[] Chase = new[] { MobState.Chase };
    private static readonly MobState[] Attack = new[] { MobState.Attack };
    private static readonly MobState[] ChaseAttack =
        new[] { MobState.Chase, MobState.Attack };

    /// <summary>
    /// All three bites deal the same slash and frost damage and differ only in name and wolf
    /// animation.
    /// </summary>
    public static readonly RoMobDef Def = new RoMobDef
    {
        Prefab = PrefabName,
        Name = "Garm",
        Template = "Wolf",
        TemplateBody = true,
        Skin = "RO_Garm",
        Sound = "garm",
        Models = new[] { "RO_MvpTomb", "RO_GarmIceShard" },
        BodyExtra = typeof(GarmIceFur),
        Health = 7100f,
        WalkSpeed = 2f, Speed = 4f, RunSpeed = 6.5f,
        AttackInterval = 0.9f, AttackGap = 1.5f,
        MatkPercent = 0.315f,
        Radius = 0.45f, Height = 1.3f, Scale = 1.5f,
        Passive = false,
        Boss = true,
        Attacks = new[]
        {
            ("RO_Garm_bite1", "Wolf_Attack1", new HitData.DamageTypes { m_slash = 124f, m_frost = 19f }),
            ("RO_Garm_bite2", "Wolf_Attack2", new HitData.DamageTypes { m_slash = 124f, m_frost = 19f }),
            ("RO_Garm_bite3", "Wolf_Attack3", new HitData.DamageTypes { m_slash = 124f, m_frost = 19f }),
        },
        AttackForce = 50f,
        KeepTemplateDrops = true,
        Drops = new[]
        {
            ("RO_FangOfGarm", 0.15f, 1, 1),
            ("RO_TrophyGarm", 0.6f, 1, 1),
        },
        Visual = typeof(GarmVisual),
        Biome = Heightmap.Biome.Mountain,
        Skills = new[]
        {
            new RoMobSkill { Name = "Agility Up", States = Attack, Delay = 30f, Cancelable = true,
                Condition = MobCondition.HpBelow, Value = 0.3f, Use = RoNpcSkills.AgilityUp },
            new RoMobSkill { Name = "Water Attribute Attack", States = ChaseAttack, Rate = 0.2f, Delay = 5f,
                Use = RoNpcSkills.NextHit("water") },
            new RoMobSkill { Name = "Wide Freeze", States = ChaseAttack, Rate = 0.1f, Cast = 0.8f, Delay = 20f,
                Use = RoNpcSkills.WideFreezeMatk(7f, 1.25f) },
            new RoMobSkill { Name = "Storm Gust", States = ChaseAttack, Rate = 0.2f, Cast = 1f, Delay = 15f,
                Use = RoNpcSkills.StormGustMatk(10, 0.3f) },
            new RoMobSkill { Name = "Decrease AGI", States = Chase, Rate = 0.2f, Delay = 60f,
                Use = RoNpcSkills.DecreaseAgi },
        },
    };

    public static readonly RoMvpDef Mvp = new RoMvpDef
    {
        Mob = Def,
        Title = "Garm, the Frost Wolf",
        BiomeName = "Mountains",
        Key = "ro_mvp_garm",
        SummonGroup = new[] { "Wolf", "Wolf", "Wolf" },
        SummonBelow = 0.75f,
        SummonDelay = 20f,
    };
}

/// <summary>Animation cues for Garm: a bite on attack, a second attack animation when summoning, and a move cue per stride.</summary>
public class GarmVisual : RoMobVisual
{
    private const float BiteSound = 0.25f;
    private const float Stride = 1.3f;

    private float _walked;

    protected override float AttackTime => 1.2f;
    protected override float HurtTime => 0.5f;

    protected override void Build() { }

    public override void Signal(string name)
    {
        if (name == "ro_summon") Play("attack2", 1f);
    }

    protected override void Pose(float dt)
    {
        if (Crossed(AttackT, dt, BiteSound)) Play("attack", 0.9f);
        // Standing still primes the counter at 0.65, half of Stride 1.3. At Speed 4 the first move
        // cue follows after about 0.16 s, then one every 0.325 s.
        if (Speed < 0.4f) { _walked = 0.65f; return; }
        if ((_walked += Speed * dt) < Stride) return;
        _walked = 0f;
        Play("move", 0.5f);
    }
}

/// <summary>Builds a coat of ice shards on the body: shards are placed by the shard table, grouped per bone into one combined mesh each, and the meshes are cached per bone name and scale.</summary>
public class GarmIceFur : MonoBehaviour
{
    public const string Model = "RO_GarmIceShard";
    private const string Coat = "RO_GarmCoat";
    /// <summary>
    /// The cache is static, so every GarmIceFur in the process shares it. Entries whose mesh has
    /// been destroyed are rebuilt below.
    /// </summary>
    private static readonly Dictionary<string, Mesh> Made = new();

    private void Awake()
    {
        var (mesh, mats) = RoMobs.Model(Model);
        // Without the shard mesh nothing is built and the body stays bare.
        if (!mesh) return;
        var self = transform;
        var scale = self.lossyScale.x;
        var bones = new Dictionary<string, Transform>();
        foreach (var bone in GetComponentsInChildren<Transform>(true))
            if (!bones.ContainsKey(bone.name)) bones[bone.name] = bone; // the first bone of a name wins
        var clusters = new Dictionary<Transform, List<CombineInstance>>();
        foreach (var (bone, x, y, z, ux, uy, uz, size, yaw) in GarmIceFurData.Shards)
        {
            if (!bones.TryGetValue(bone, out var tree)) continue;
            if (!clusters.TryGetValue(tree, out var shards)) clusters[tree] = shards = new List<CombineInstance>();
            // Offsets are scaled by lossyScale.x alone and placed in world space from the root.
            // The matrix below then takes them into the bone's local space, so the merged coat
            // moves with that bone.
            var position = self.position + self.rotation * (new Vector3(x, y, z) * scale);
            var normal = self.rotation * new Vector3(ux, uy, uz);
            // The shard's up axis is turned onto the normal. Yaw then spins the shard about that
            // new up axis, because the Euler rotation is applied first.
            var rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, yaw, 0f);
            shards.Add(new CombineInstance { mesh = mesh, transform = tree.worldToLocalMatrix * Matrix4x4.TRS(position, rotation, Vector3.one * (size * scale)) });
        }
        foreach (var (tree, parts) in clusters)
        {
            // A bone that already has a child named RO_GarmCoat is skipped, so running Awake again
            // on the same hierarchy adds no second coat.
            if (tree.Find(Coat)) continue;
            // For example, a bone named Spine at scale 1.5 gives "Spine/1.50". On a cache hit, the
            // mesh baked for the first body is reused and the shard list just built is discarded.
            var key = tree.name + "/" + scale.ToString("0.00");
            if (!Made.TryGetValue(key, out var bake) || !bake)
            {
                bake = new Mesh { name = Coat };
                // Passing true for both flags merges all shards into one submesh and applies each
                // shard's matrix, which is why one material is enough.
                bake.CombineMeshes(parts.ToArray(), true, true);
                bake.RecalculateBounds();
                Made[key] = bake;
            }
            var coat = new GameObject(Coat);
            coat.transform.SetParent(tree, false);
            coat.AddComponent<MeshFilter>().sharedMesh = bake;
            coat.AddComponent<MeshRenderer>().sharedMaterials = new[] { mats[0] };
        }
    }
}
