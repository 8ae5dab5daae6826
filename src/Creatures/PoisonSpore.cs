/*
 * Describes the Poison Spore as static data: stats, damage, drops, the visual and death component
 * types, and spawn settings. Its two cap constants are shared by the visual and death components,
 * so both place the cap identically.
 */
using BepInEx.Configuration;
using UnityEngine;
namespace RagnarokJobs.Creatures;

/// <summary>The Poison Spore: a hostile, hopping mushroom of the Black Forest that hits with poison.</summary>
public static class PoisonSpore
{
    public const string PrefabName = "RO_PoisonSpore";

    /// <summary>
    /// Density is a lambda, so the configured value is read each time it is called rather than
    /// captured here.
    /// </summary>
    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Poison Spore",
        Template = "Boar",
        Sound = "spore",
        Models = ["RO_PoisonSpore", "RO_PoisonSporeCap", "RO_PoisonSporePuff"],

        Health = 90f,
        WalkSpeed = 1f,
        Speed = 1.6f,
        RunSpeed = 3.6f,
        Radius = 0.42f,
        Height = 0.95f,
        Passive = false,
        AttackName = "RO_PoisonSpore_attack",
        Damage = new HitData.DamageTypes { m_blunt = 10f, m_poison = 12f },
        AttackForce = 20f,
        Drops = [("Mushroom", 1f, 1, 1), ("Resin", 1f, 1, 1), ("FineWood", 0.1f, 1, 1)],

        Visual = typeof(PoisonSporeVisual),
        Death = typeof(PoisonSporeDeath),
        DeathLifetime = PoisonSporeDeath.Lifetime,

        SpawnLike = "Greydwarf",
        Density = () => ModConfig.PoisonSporeDensity,
        Biome = Heightmap.Biome.BlackForest,
        Spacing = 25,
    };

    /// <summary>
    /// Height of the cap above the body's origin; the death effect and the visual's hinge both
    /// start from it.
    /// </summary>
    internal const float CapY = 0.4f;
    /// <summary>
    /// The visual puts the hinge at Rim × 0.9 = 0.378 forward and offsets the cap back by the same
    /// amount, so the cap rests centred but swings about its front edge.
    /// </summary>
    internal const float Rim = 0.42f;
}
