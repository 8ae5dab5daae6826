using HarmonyLib;
using RagnarokJobs.Items;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.Patches;

/// <summary>
/// Adds a staff's MATK to its tooltip, the wearer's own MATK for the Mage family and Acolytes,
/// the max eitr bonus, the staff shot for staves without their own attack, and any element
/// bonus.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
public static class StaffTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
    {
        if (!Staffs.TryGetStats(item, qualityLevel, out Staffs.Stats stats))
            return;

        string extra = $"\n\n<color=#C9A0FF>MATK: <color=orange>{stats.Matk:0}</color></color>";
        var player = Player.m_localPlayer;
        if (player != null)
        {
            var job = JobData.GetJob(player);
            if (JobInfo.IsFamily(job, Job.Mage) || Acolyte.IsAcolyte(player))
            {
                // The wearer's MATK uses the same formula as skill attacks, so the tooltip value
                // matches real damage.
                extra += $" <color=#C9A0FF>(yours: <color=orange>{SkillAttacks.Matk(player, stats):0.#}</color>)</color>";
            }
        }

        extra += $"\n<color=#C9A0FF>Max eitr: <color=orange>+{stats.Eitr:0}</color></color>" +
                 " <color=#999999>(Mage, Wizard, Acolyte)</color>";
        if (!Staffs.OwnAttack(item))
        {
            // The shot is 0.4 × MATK, with 50% of that hitting enemies within 2.5 m.
            extra += $"\n<color=#C9A0FF>Shot: <color=orange>{Staffs.ShotMatk:0.#} × MATK</color> Neutral, " +
                     $"{Staffs.SplashShare:P0} to enemies within {Staffs.SplashRadius:0.#} m, " +
                     $"<color=orange>{Staffs.ShotEitr(item):0}</color> eitr</color>";
            if (Staffs.IsForeignStaff(item))
                extra += " <color=#999999>(replaces its own attack)</color>";
        }
        if (Staffs.TryGetElementBonus(item, out Element element, out float ratio))
            extra += $"\n<color=#C9A0FF>{element} magic damage <color=orange>+{ratio * 100f:0}%</color></color>";
        __result += extra;
    }
}

/// <summary>
/// Adds a mace's max eitr bonus to its tooltip and notes that it carries no MATK.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
public static class MaceTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (!Acolyte.IsMace(item))
            return;

        __result += $"\n\n<color=#C9A0FF>Max eitr: <color=orange>+{Acolyte.MaceEitr(item):0}</color></color> " +
                    "<color=#999999>(Acolyte, Priest; no MATK)</color>";
    }
}
