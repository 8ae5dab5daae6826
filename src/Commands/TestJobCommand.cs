/*
 * Turns the local player into a fully levelled test character for one job: it marks the first job
 * advanced or not, changes to the target job, maxes both job levels and every visible skill,
 * cancels the points left over with negative bonus points, hands out the job's kit and fills the
 * skill bar with its actives. Skills are levelled before the points are balanced, so the balance
 * sees every skill already maxed; the bar is filled from the same Visible list after the job
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>Dev helper to test a job's actives: max job levels, every skill maxed, a starter kit per job and the actives on bar stacks I-II.</summary>
public class TestJobCommand : ConsoleCommand
{
    /// <summary>
    /// Starter items per job as prefab name and count; a job that parses but has no entry here is
    /// rejected with the usage text.
    /// </summary>
    static readonly Dictionary<Job, (string prefab, int qty)[]> Kits = new()
    {
        { Job.Swordman, new[] { ("SwordBronze", 1), ("THSwordKrom", 1) } },
        { Job.Archer,   new[] { ("BowFineWood", 1), ("ArrowFlint", 200) } },
        { Job.Mage,     new[] { ("RO_StaffGreydwarf", 1), ("RO_StaffAncientBark", 1), ("RO_StaffFrostCrystal", 1) } },
        { Job.Thief,    new[] { ("KnifeCopper", 1), ("KnifeChitin", 1), ("KnifeSilver", 1) } },
        { Job.Acolyte,  new[] { ("RO_StaffAncientBark", 1), ("MaceIron", 1), ("ShieldBronzeBuckler", 1) } },
        { Job.Merchant, new[] { ("AxeIron", 1), ("SwordIron", 1), ("ShieldBronzeBuckler", 1), ("Coins", 500) } },
        { Job.Knight,   new[] { ("SwordBlackmetal", 1), ("THSwordKrom", 1), ("SpearWolfFang", 1) } },
        { Job.Hunter,   new[] { ("BowDraugrFang", 1), ("ArrowNeedle", 200), ("RO_HuntersTrap", 50) } },
        { Job.Wizard,   new[] { ("RO_StaffBlackMetal", 1), ("StaffIceShards", 1) } },
        { Job.Assassin, new[] { ("KnifeBlackMetal", 1), ("KnifeSilver", 1), ("KnifeSkollAndHati", 1), ("RO_TwinknivesNaught", 1), ("Ooze", 20) } },
        { Job.Priest,   new[] { ("RO_StaffBlackMetal", 1), ("MaceNeedle", 1), ("ShieldBlackmetal", 1) } },
        { Job.Blacksmith, new[] { ("AxeBlackMetal", 1), ("MaceNeedle", 1), ("ShieldBlackmetal", 1), ("Coins", 500),
            // Materials.
            ("SurtlingCore", 10), ("FreezeGland", 10), ("Thunderstone", 3), ("Ooze", 20), ("BlackMetal", 20), ("Coal", 20) } },
    };

    public override string Name  => "ro_testjob";
    public override string Help  => "[dev] Become a fully skilled job for testing: ro_testjob <swordman|archer|mage|thief|acolyte|merchant|knight|hunter|wizard|assassin|priest|blacksmith>";
    public override bool   IsCheat => true;

    public override List<string> CommandOptionList() =>
        new() { "swordman", "archer", "mage", "thief", "acolyte", "merchant", "knight", "hunter", "wizard", "assassin", "priest", "blacksmith" };

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        if (args.Length < 1 || !JobInfo.TryParse(args[0], out var job) || !Kits.ContainsKey(job))
        {
            Console.instance.Print("Usage: ro_testjob <swordman|archer|mage|thief|acolyte|merchant|knight|hunter|wizard|assassin|priest|blacksmith>");
            return;
        }

        // First job (advanced when the target is a second job), then the change to the target job.
        var basic = JobInfo.FirstJobOf(job);
        // For a second job the first job is marked advanced before the change; for a first job the
        // flag is false.
        JobData.SetAdvanced(player, basic, JobInfo.IsSecondJob(job));
        JobChange.Change(player, job, true);

        JobData.SetJobLevel(player, basic, JobInfo.MaxLevel(basic));
        JobData.SetJobLevel(player, job,   JobInfo.MaxLevel(job));
        JobData.SetJobExp(player, job, 0);

        foreach (SkillDef skill in SkillData.Visible(player))
            SkillData.SetLevel(player, skill.Job, skill.Id, skill.MaxLevel);

        // Bonus points are cleared, then offset by the points still available.
        foreach (var j in new[] { basic, job })
        {
            JobData.SetBonusPoints(player, j, 0);
            // Clearing first means AvailablePoints is read without any earlier bonus; the new
            // bonus is its negative, e.g. 7 unspent points give a bonus of -7.
            JobData.SetBonusPoints(player, j, -SkillData.AvailablePoints(player, j));
        }

        // Gear last.
        var given = new List<string>();
        foreach (var (prefab, qty) in Kits[job])
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab);
            // A missing prefab or full inventory skips that entry; only items actually added are
            // listed in the message.
            if (item != null && player.GetInventory().AddItem(item, qty)) given.Add($"{prefab} x{qty}");
        }

        // The job's actives on bar stacks I-II in skillbook order, no matter their earlier bindings.
        var actives = SkillData.Visible(player).Where(d => d.Active && d.Implemented).OrderBy(d => d.Job == job ? 0 : 1).ToList();
        for (var stack = 1; stack <= SkillBar.Stacks; stack++)
            for (var slot = 0; slot < 8; slot++)
            {
                // Eight slots per stack map to one running index, e.g. stack 2 slot 3 takes active
                // 11; slots past the list get null, clearing earlier bindings.
                var i = (stack - 1) * 8 + slot;
                SkillBar.Set(player, stack, slot, i < actives.Count ? actives[i] : null);
            }
        // Stack 1 is selected so keys 1-8 fire the first eight actives, as the message says.
        SkillBar.SetStack(1);

        Console.instance.Print($"{job} Lv {JobInfo.MaxLevel(job)}, all skills max, {actives.Count} actives on stacks I-II, keys 1-8 = Skills I."
            + (given.Count > 0 ? " Given: " + string.Join(", ", given) : ""));
        Console.instance.Print("Equip the weapon, aim at a dummy (ro_dummy) and press 1-8. ro_nocd removes delays and costs.");
    }
}
