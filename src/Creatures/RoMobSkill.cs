/*
 * Plain data for one mob skill, with no behaviour of its own. Rate starts at 1 and every other
 * field starts at its type's default, so a skill only needs the fields it uses set.
 */
using System;
using Jotunn.Entities;

namespace RagnarokJobs.Creatures
{
    /// <summary>
    /// A mob skill used by its <see cref="RoMobSkillBrain"/>.
    /// </summary>
    public sealed class RoMobSkill
    {
        public string Name;
        public MobState[] States;
        public float Cast;
        public float Delay;
        public bool Cancelable;
        public Action<RoMobSkillBrain, Character> Use;
        public Func<RoMobSkillBrain, bool> When;
        public MobCondition Condition;
        public float Value;
        public float Range;
        public float Rate = 1f;
        public float Window;
        public string Emote;
    }
}
