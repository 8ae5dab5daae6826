// Stand-in for Valheim's Skills: per-type levels 0..100 that rise with use, saved with the player; factors are level / 100.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Dodge = 108,
        Ride = 110,
        All = 999
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        /// <summary>
        /// Adds the factor straight to the accumulator, while Valheim's Skills also scales each
        /// gain by the skill's increase step and the game's skill gain rate before comparing it
        /// with the requirement.
        /// </summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }
            m_accumulator += factor;
            if (m_accumulator < GetNextLevelRequirement())
            {
                return false;
            }
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake()
    {
        m_player = GetComponent<Player>();
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill { m_type = skillType };
            m_skillData[skillType] = skill;
        }
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float factor = GetSkillFactor(skillType);
        float center = Mathf.Lerp(0.4f, 1f, factor);
        min = Mathf.Clamp01(center - 0.15f);
        max = Mathf.Clamp01(center + 0.15f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRandomSkillFactor(SkillType skillType)
    {
        GetRandomSkillRange(out float min, out float max, skillType);
        return Mathf.Lerp(min, max, Random.value);
    }

    /// <summary>
    /// Writes only the count and the entries, while Valheim's Skills writes a version number ahead
    /// of the count, so the two layouts differ.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (Skill skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_type);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            Skill skill = GetSkill((SkillType)pkg.ReadInt());
            skill.m_level = pkg.ReadSingle();
            skill.m_accumulator = pkg.ReadSingle();
        }
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }
        GetSkill(skillType).Raise(factor);
    }
}
