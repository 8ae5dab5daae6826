/*
 * A status effect that, on Setup for the locally owned player only, drains stamina and eitr by the
 * amounts set in RoNpcSkills and shows a message.
 */
namespace RagnarokJobs.Creatures
{
    // Tears stamina and eitr from the afflicted player when applied.
    public class SE_RoSoulDrain : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            // Non-players and other peers' copies return after base setup, so the drain is applied
            // once.
            if (!(character is Player player) || !player.m_nview || !player.m_nview.IsOwner())
            {
                return;
            }

            player.UseStamina(RoNpcSkills.SoulDrainStamina);
            player.UseEitr(RoNpcSkills.SoulDrainEitr);
            player.Message(MessageHud.MessageType.TopLeft, "Soul Drain: your stamina and eitr are torn away");
        }
    }
}
