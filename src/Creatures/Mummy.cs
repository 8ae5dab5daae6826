/*
 * Defines the Mummy creature as data. Def gathers its stats, single fist attack, drops and two
 * skills usable only in the attack state. MummyBody adds a head model and, through RoMummyBody,
 * holds the arms in a fixed pose outside attacks. MummyVisual plays the attack and step sounds.
 */
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Creatures;

public static class Mummy
{
    public const string PrefabName = "RO_Mummy";

    /// <summary>
    /// Shared by both skills, so each can fire only while attacking.
    /// </summary>
    private static readonly MobState[] Attack = { MobState.Attack };

    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName, Name = "Mummy",
        Template = "Draugr_Elite", Sound = "mummy", Skin = PrefabName, Wear = new[] { "RO_MummyWraps" },
        Models = MummyBody.Models, BodyExtra = typeof(MummyBody),
        Health = 300F, WalkSpeed = 1.2F, Speed = 2.2F, RunSpeed = 3F,
        AttackInterval = 1.77F, AttackGap = 1.8F, Radius = 0.45F, Height = 1.9F, Passive = false,
        RoDefence = true, RoAi = true, RoAiMode = RoAiMode.Angry, RoAiSight = 20F,
        Attacks = new[] { ("RO_Mummy_fist", "PlayerUnarmed", new HitData.DamageTypes { m_blunt = 60F }) },
        AttackForce = 25,
        KeepTemplateDrops = false,
        Drops = new[] { ("RO_RottenBandage", 0.5F, 1, 2), ("LinenThread", 0.35F, 1, 2), ("BoneFragments", 0.5F, 1, 2) },
        Visual = typeof(MummyVisual),
        Biome = Heightmap.Biome.Plains,
        Skills = new[]
        {
            new RoMobSkill { Name = "Combo Attack", States = Attack, Rate = 0.15F, Cast = 0.7F, Delay = 15F, Use = RoNpcSkills.ComboAttack },
            new RoMobSkill { Name = "Undead Attack", States = Attack, Rate = 0.2F, Delay = 15F, Use = RoNpcSkills.UndeadAttack }
        }
    };
}

public class MummyVisual : RoMobVisual
{
    private const float StrikeSound = 0.25F, Stride = 1F;
    private float _walked;

    /// <summary>
    /// The step and strike cues mirror MoonlightVisual, with a shorter attack and a different
    /// strike mark.
    /// </summary>
    protected override float AttackTime => 0.9F;
    protected override float HurtTime => 0.5F;

    protected override void Build() { }

    protected override void Pose(float dt)
    {
        if (Crossed(AttackT, dt, StrikeSound))
            Play("attack", 0.9F);
        // Below 0.3 speed the counter sits at half a stride, so the first step sound after
        // starting comes after 0.5 units of distance.
        if (Speed < 0.3F) { _walked = 0.5F; return; }
        if ((_walked += Speed * dt) < Stride) return;
        _walked = 0F;
        Play("move", 0.4F);
    }
}

public class MummyBody : RoMummyBody
{
    protected override string Key => "Mummy";

    private static readonly (string model, string bone, float x, float y, float z, float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] AllParts =
    {
        ("RO_MummyHead", "Head", 0F, 1.7F, 0F, 0F, 0F, (1, 0, 1, 0, 1))
    };

    /// <summary>
    /// Declared after AllParts, which it reads during static initialisation.
    /// </summary>
    public static readonly string[] Models = AllParts.Select(p => p.model).ToArray();

    protected override (string model, string bone, float x, float y, float z, float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] Parts => AllParts;
}
