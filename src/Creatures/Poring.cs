/*
 * Describes the Poring as static data and adds Is, which checks whether a component's mob
 * definition is this Def.
 */
using BepInEx.Configuration;
using UnityEngine;
namespace RagnarokJobs.Creatures;

/// <summary>The Poring: a passive, bouncing slime of the Meadows.</summary>
public static class Poring
{
    public const string PrefabName = "RO_Poring";
    /// <summary>
    /// Relies on RoMobs.Of returning this same Def instance for Poring components.
    /// </summary>
    public static bool Is(Component c) => RoMobs.Of(c) == Def;

    /// <summary>
    /// Passive is true, and no AttackForce is set here, unlike the Poison Spore.
    /// </summary>
    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Poring",
        Template = "Boar",
        Sound = "poring",
        Models = ["RO_Poring", "RO_PoringDrop"],

        Health = 20f,
        WalkSpeed = 1.2f,
        Speed = 1.6f,
        RunSpeed = 3.2f,
        Radius = 0.36f,
        Height = 0.72f,
        Passive = true,
        AttackName = "RO_Poring_attack",
        Damage = new HitData.DamageTypes { m_blunt = 10f },
        Drops = [("Wood", 1f, 1, 1), ("Resin", 1f, 1, 1), ("Raspberry", 0.3f, 1, 1)],

        Visual = typeof(PoringVisual),
        Death = typeof(PoringDeath),
        DeathLifetime = PoringDeath.Lifetime,

        SpawnLike = "Boar",
        Density = () => ModConfig.PoringDensity,
        Biome = Heightmap.Biome.Meadows,
        Spacing = 35,
    };
}
