using Jotunn.Entities;

namespace RagnarokJobs.Commands
{
    /// <summary>
    /// Tops every living dummy (immortal and mortal) back up before a new measurement run,
    /// and restarts their DPS counters. Dead ones are skipped.
    /// </summary>
    public class DummyRefreshCommand : ConsoleCommand
    {
        public override string Name => "ro_dummy_refresh";
        public override string Help => "[dev] Refill every living dummy's health (ro_dummy and ro_dummy_live) and reset their DPS counters";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            int refreshed = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Dead dummies are skipped so they are not brought back to full health.
                if (!Dev.TrainingDummy.IsDummy(c) || c.IsDead()) continue;

                // Health writes need ownership of the network view, so it is claimed when another
                // peer holds it.
                if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                c.SetHealth(c.GetMaxHealth());
                // Only DPS dummies have to carry DummyStats, so the reset is skipped when the
                // component is absent.
                c.GetComponent<Dev.DummyStats>()?.ResetWindow();
                refreshed++;
            }

            Console.instance.Print($"Refreshed {refreshed} dummies");
        }
    }
}
