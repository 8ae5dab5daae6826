// Stand-in for Valheim's HitData (damage types, modifiers, armour) and EffectList: plain arithmetic;
// effects are instantiated, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512,
        Physical = 31,
        Elemental = 224
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone() => this;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifiers Clone() => this;

        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null)
            {
                return;
            }
            foreach (DamageModPair pair in modifiers)
            {
                Set(pair.m_type, pair.m_modifier);
            }
        }

        private void Set(DamageType type, DamageModifier mod)
        {
            if (mod == DamageModifier.Normal)
            {
                return;
            }
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break;
                case DamageType.Slash: m_slash = mod; break;
                case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break;
                case DamageType.Pickaxe: m_pickaxe = mod; break;
                case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break;
                case DamageType.Lightning: m_lightning = mod; break;
                case DamageType.Poison: m_poison = mod; break;
                case DamageType.Spirit: m_spirit = mod; break;
            }
        }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public HitType m_hitType;
    public int m_variant;
    public Collider m_hitCollider;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance)
        {
            return null;
        }
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public static float ApplyArmor(float dmg, float ac)
    {
        float result = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
        return ac < dmg / 2f ? dmg - ac : result;
    }

    public void ApplyArmor(float ac)
    {
        if (ac <= 0f)
        {
            return;
        }
        float total = m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_fire + m_damage.m_frost
            + m_damage.m_lightning + m_damage.m_poison + m_damage.m_spirit;
        if (total <= 0f)
        {
            return;
        }
        float f = ApplyArmor(total, ac) / total;
        m_damage.m_blunt *= f;
        m_damage.m_slash *= f;
        m_damage.m_pierce *= f;
        m_damage.m_fire *= f;
        m_damage.m_frost *= f;
        m_damage.m_lightning *= f;
        m_damage.m_poison *= f;
        m_damage.m_spirit *= f;
    }

    private static float Factor(DamageModifier mod)
    {
        switch (mod)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.Immune: return 0f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            default: return 1f;
        }
    }

    private static void Apply(ref float damage, DamageModifier mod, ref DamageModifier significant, ref float biggest)
    {
        if (damage <= 0f)
        {
            return;
        }
        if (damage > biggest)
        {
            biggest = damage;
            significant = mod == DamageModifier.Ignore ? DamageModifier.Normal : mod;
        }
        damage *= Factor(mod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float biggest = 0f;
        Apply(ref m_damage.m_blunt, modifiers.m_blunt, ref significantModifier, ref biggest);
        Apply(ref m_damage.m_slash, modifiers.m_slash, ref significantModifier, ref biggest);
        Apply(ref m_damage.m_pierce, modifiers.m_pierce, ref significantModifier, ref biggest);
        Apply(ref m_damage.m_chop, modifiers.m_chop, ref significantModifier, ref biggest);
        Apply(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref significantModifier, ref biggest);
        Apply(ref m_damage.m_fire, modifiers.m_fire, ref significantModifier, ref biggest);
        Apply(ref m_damage.m_frost, modifiers.m_frost, ref significantModifier, ref biggest);
        Apply(ref m_damage.m_lightning, modifiers.m_lightning, ref significantModifier, ref biggest);
        Apply(ref m_damage.m_poison, modifiers.m_poison, ref significantModifier, ref biggest);
        Apply(ref m_damage.m_spirit, modifiers.m_spirit, ref significantModifier, ref biggest);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];


    /// <summary>
    /// Every instance is placed at basePos with baseRot exactly as given. In the game, an effect
    /// entry can also ask for a random rotation or inherit its parent's rotation and scale, and
    /// this stub's EffectData has no fields for those.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID creator = default)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs ?? new EffectData[0])
        {
            if (e == null || !e.m_enabled || !e.m_prefab || (variant >= 0 && e.m_variant >= 0 && variant != e.m_variant))
            {
                continue;
            }
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_scale)
            {
                go.transform.localScale = e.m_prefab.transform.localScale * scale;
            }
            if (e.m_attach && baseParent)
            {
                go.transform.SetParent(baseParent, true);
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}
