using System.Linq;
using Jotunn.Entities;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.Commands
{
    // ro_clear_buffs: end every RO buff on the player - own skill buffs, Acolyte/Priest party buffs and RO debuffs -
    // food and the Valheim mead effects stay.
    public class ClearBuffsCommand : ConsoleCommand
    {
        /// <summary>
        /// Matched against each status effect name with StartsWith, so RO_Mob covers every name
        /// that begins with it.
        /// </summary>
        private static readonly string[] Prefixes =
        {
            "RO_Buff_",         // RO_Buff_*: own skills (Blessing, Angelus, ...)
            "RO_Acolyte_",      // party member copies: Blessing, Increase AGI, Decrease AGI
            "RO_Mob" 
        };

        public override string Name => "ro_clear_buffs";
        public override string Help => "[dev] End every RO buff on you (own skills, Acolyte/Priest buffs, RO debuffs); food and meads stay";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Buffs.ResetAll runs before the status effects are removed.
            Buffs.ResetAll(player);

            SEMan seman = player.GetSEMan();
            // Copied to a list first because removing while walking the live effect collection
            // would change it mid loop.
            System.Collections.Generic.List<StatusEffect> found = seman.GetStatusEffects()
                .Where(se => Prefixes.Any(se.name.StartsWith)).ToList();
            foreach (StatusEffect se in found)
                seman.RemoveStatusEffect(se, false);

            Console.instance.Print($"Cleared RO buffs ({found.Count} status effects removed)");
        }
    }

    // Singular spelling - same behaviour
    public class ClearBuffCommand : ClearBuffsCommand
    {
        /// <summary>
        /// Only the name differs, so both spellings register as separate commands.
        /// </summary>
        public override string Name => "ro_clear_buff";
    }
}
