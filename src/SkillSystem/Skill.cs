using System;
using RagnarokJobs.Jobs;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// a skill that must be learned to the given level before this one can be
/// </summary>
public sealed class Prereq
{
    public readonly string Id;
    public readonly int Level;
    public Prereq(string id, int level) { this.Id = id; this.Level = level; }
}

/// <summary>what a skill is cast with: player, definition, level and whether the cast is free of cost</summary>
public sealed class SkillContext
{
    public Player Player;
    public SkillDef Def;
    public int Level;
    public bool Free;
    /// <summary>
    /// a free cast costs no stamina or eitr, whatever the definition says
    /// </summary>
    public float Stamina => Free ? 0f : Def.StaminaFor(Player, Level);
    public float Eitr => Free ? 0f : Def.EitrCost(Level);
}

public sealed class SkillDef
{
    public string Id, Name;
    public Job Job;
    public int MaxLevel = 10;
    public Prereq[] Prereqs = Array.Empty<Prereq>();

    /// <summary>weapon types the skill may be cast with</summary>
    public WeaponReq Weapon;

    /// <summary>key of an item texture for the skill tree</summary>
    public string Icon;
    public string Abbrev;
    public Func<int, string> Describe = _ => "";
    public Func<int, float> StaminaCost = _ => 0f;

    /// <summary>stamina per swing, used instead of the flat cost when set: the real cost of a swing times a multiplier</summary>
    public Func<int, float> StaminaPerSwing;

    /// <summary>
    /// the per-swing cost applies only when set and a player is present; without a player the flat
    /// cost is used even if per-swing is set
    /// </summary>
    public float StaminaFor(Player p, int level) =>
        StaminaPerSwing != null && p ? StaminaPerSwing(level) * SkillAttacks.SwingStamina(p.GetCurrentWeapon()) : StaminaCost(level);

    public Func<int, float> EitrCost = _ => 0f;

    /// <summary>post-cast delay (seconds)</summary>
    public Func<int, float> AfterCastDelay = _ => 0f;

    public Func<int, float> Cooldown = _ => 0f;

    /// <summary>an active skill rather than a passive one</summary>
    public bool Active;

    /// <summary>charges to be spent on a skill before cooldown starts</summary>
    public Func<int, int> Charges = _ => 1;

    /// <summary>effect implemented</summary>
    public bool Implemented = true;

    /// <summary>runs the skill's effect</summary>
    public Func<SkillContext, bool> Execute;
}
