// The local player's timed self buffs: when each one ends and at what level
// it was cast, by id.
using System.Collections.Generic;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    public static class Buffs
    {
        public const string Endure = "endure";
        public const string Concentration = "concentration";
        public const string MagnumFire = "magnum_fire";
        public const string Quicken = "quicken";
        public const string AutoCounter = "auto_counter";
        public const string Sight = "sight";
        public const string Hiding = "hiding";
        public const string Cloaking = "cloaking";
        public const string EnchantPoison = "enchant_poison";
        public const string PoisonReact = "poison_react";
        public const string DualWield = "dual_wield";
        public const string FearBreeze = "fear_breeze";
        public const string WeaponPerfection = "weapon_perfection";
        public const string MaximizePower = "maximize_power";

        private static readonly Dictionary<string, float> Until = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> Levels = new Dictionary<string, int>();

        // there is no Time.time epoch, it is whatever the scene loaded with, so a
        // saved future expiry would mean nothing in the next session.
        public static void Start(string id, int level, float seconds)
        {
            // Expiry uses Time.time and only lasts for this session.
            Until[id] = Time.time + seconds;
            Levels[id] = level;
            BuffIcons.Show(Player.m_localPlayer, id, seconds);
        }

        public static void Stop(string id)
        {
            // Levels keeps the stale entry. Level() hides it because IsActive fails once Until has
            // no entry.
            Until.Remove(id);
            BuffIcons.Remove(Player.m_localPlayer, id);
        }

        // Ends every buff but Hiding, Cloaking and Dual Wield.
        public static void Dispel(Player p)
        {
            if (p == null) return;
            RagnarokJobs.SkillSystem.Sight.End(p);
            // The keys are copied because Stop removes entries while the loop runs.
            foreach (string id in new List<string>(Until.Keys))
            {
                if (id == Buffs.Hiding || id == Buffs.Cloaking || id == Buffs.DualWield) continue;
                Stop(id);
            }
        }

        // Clears the lot.
        public static void ResetAll(Player p)
        {
            if (p == null) return;
            RagnarokJobs.SkillSystem.Sight.End(p);
            Thief.Reveal(p);
            Assassin.EndDualWield(p);
            foreach (string id in new List<string>(Until.Keys)) Stop(id);
            // Levels is cleared only here. Stop and Dispel leave it in place.
            Levels.Clear();
        }

        public static bool IsActive(string id)
        {
            // An entry past its end time still counts as present in Until until Stop runs, but it
            // reads as inactive here.
            return Until.TryGetValue(id, out float end) && Time.time < end;
        }

        public static int Level(string id)
        {
            return IsActive(id) && Levels.TryGetValue(id, out int lv) ? lv : 0;
        }

        public static float Remaining(string id)
        {
            // This is not gated by IsActive. An expired buff left in Until gives 0 from Max.
            return Until.TryGetValue(id, out float end) ? Mathf.Max(0f, end - Time.time) : 0f;
        }
    }
}
