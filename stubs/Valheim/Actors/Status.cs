// Stand-in for Valheim's status effects (StatusEffect, SE_Stats, SE_Poison, SEMan): effects are cloned from
// ObjectDB by name hash, timed, and asked to modify stats; nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public bool m_cooldownIcon;
    public string m_tooltip = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    /// <summary>
    /// Creates the start effects but keeps no handle on them, so Stop in this stub never removes
    /// them, unlike Valheim, which destroys the start effect instances when the status effect
    /// stops.
    /// </summary>
    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffects?.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() => m_stopEffects?.Create(m_character.GetCenterPoint(), m_character.transform.rotation);
    public virtual bool CanAdd(Character character) => true;
    public virtual string GetTooltipString() => m_tooltip;
    public void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
    }

    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyArmorMods(ref float armor)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }
}

public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_staminaUpFront;
    public float m_eitrUpFront;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_addArmor;
    public float m_armorMultiplier = 1f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthUpFront > 0f)
        {
            character.Heal(m_healthUpFront);
        }
        if (character is Player player)
        {
            if (m_staminaUpFront > 0f)
            {
                player.AddStamina(m_staminaUpFront);
            }
            if (m_eitrUpFront > 0f)
            {
                player.AddEitr(m_eitrUpFront);
            }
        }
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) => drain += baseDrain * m_runStaminaDrainModifier;
    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_jumpStaminaUseModifier;
    public override void ModifyEitrRegen(ref float eitrRegen) => eitrRegen *= m_eitrRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyArmorMods(ref float armor) => armor = (armor + m_addArmor) * m_armorMultiplier;
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
}

public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_baseTTL = 2f;
    public float m_TTLPerDamage = 0.5f;
    public float m_damageLeft;
    private float m_damagePerHit;
    private float m_timer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || m_damageLeft <= 0f)
        {
            return;
        }
        m_timer = m_damageInterval;
        float damage = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= damage;
        var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Poisoned };
        hit.m_damage.m_damage = damage;
        m_character.ApplyDamage(hit, true, false);
    }

    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft)
        {
            return;
        }
        m_damageLeft = damage;
        m_ttl = m_baseTTL + Mathf.Pow(damage * m_TTLPerDamage, 0.5f);
        m_damagePerHit = m_damageLeft / Mathf.Max(1f, m_ttl / m_damageInterval);
        ResetTime();
    }
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public readonly Character m_character;
    protected readonly ZNetView m_nview;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>
    /// Always adds the effect locally; Valheim's SEMan adds it directly only when its network view
    /// is owned and otherwise forwards the request by RPC, and this stub never reads m_nview.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        return nameHash == 0 ? null : Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel, variant);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, short variant)
    {
        StatusEffect se = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se ? AddStatusEffect(se, resetTime, itemLevel, skillLevel, variant) : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing)
        {
            if (resetTime)
            {
                existing.ResetTime();
                existing.SetLevel(itemLevel, skillLevel);
            }
            return existing;
        }
        if (!statusEffect.CanAdd(m_character))
        {
            return null;
        }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (!se || !m_statusEffects.Remove(se))
        {
            return false;
        }
        if (!quiet)
        {
            se.Stop();
        }
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            RemoveStatusEffect(se, quiet);
        }
    }

    /// <summary>
    /// Only advances timers and drops finished effects; Valheim's SEMan also keeps the active
    /// effect hashes in step with the network object, which this stub never does.
    /// </summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                RemoveStatusEffect(se);
            }
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.OnDamaged(hit, attacker);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyMaxCarryWeight(baseLimit, ref limit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyEitrRegen(ref eitrMultiplier);
        }
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyStaminaRegen(ref staminaMultiplier);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifyArmorMods(ref float armor)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyArmorMods(ref armor);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyAttack(skill, ref hitData);
        }
    }
}
