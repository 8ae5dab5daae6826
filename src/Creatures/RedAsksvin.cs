/*
 * Declares a fire-damage variant of the Asksvin that keeps the template's own body and gait, with
 * three attacks tied to the template's bite, headbutt and pounce.
 */
using HarmonyLib;

namespace RagnarokJobs.Creatures;

/// <summary>
///     Red Asksvin — the template's body and gait, fire in its attacks, and the Asksvin's drops.
/// </summary>
public static class RedAsksvin
{
    public const string PrefabName = "RO_RedAsksvin";

    /// <summary>
    /// TemplateBody with an empty Models list keeps the base mesh. KeepTemplateDrops with DropsFrom
    /// takes the Asksvin's loot, and every attack deals more fire than physical damage.
    /// </summary>
    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Red Asksvin",
        Template = "Asksvin",
        TemplateBody = true,
        Sound = "red_asksvin",
        Skin = PrefabName,
        Models = [], // the template's own body is kept
        Health = 450f,
        WalkSpeed = 2f,
        Speed = 5f,
        RunSpeed = 9f,
        AttackInterval = 2f,
        Radius = 0.6f,
        Height = 2.2f,
        Passive = false,
        RoDefence = true,
        Attacks =
        [
            ("RO_RedAsksvin_bite", "Asksvin_Bite", new HitData.DamageTypes { m_slash = 40f, m_fire = 110f }),
            ("RO_RedAsksvin_headbutt", "Asksvin_Headbutt", new HitData.DamageTypes { m_blunt = 30f, m_fire = 90f }),
            ("RO_RedAsksvin_pounce", "Asksvin_Pounce", new HitData.DamageTypes { m_blunt = 40f, m_fire = 110f })
        ],
        AttackForce = 40f,
        KeepTemplateDrops = true,
        DropsFrom = "Asksvin",
        Visual = typeof(RedAsksvinVisual),
        Biome = Heightmap.Biome.AshLands
    };
}
