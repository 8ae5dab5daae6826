/*
 * Drives the job system through dev commands and simulated keys and clicks, then asserts on the
 * text each call returns and on the player's saved job data. Every test starts with Fresh, which
 * resets the local player and runs the test's own command lines in the same call, so the first log
 * holds both. All tests share one local player and one world. They rely on Fresh and World.Calm to
 * undo what earlier tests left behind: issued-weapon flags, open windows, beaten bosses and stray
 * creatures. Has checks the bag, ReadyToCast prepares a mage to cast, and MaxHealth reads health
 * after a short wait.
 */
using System.Linq;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The job system as a player runs it: the job commands, job EXP from kills, the Job Altar and the
// Valkyrie shrine, the skill and status windows and the SeneaL tabs.
public class JobTests
{
    /// <summary>
    /// Every helper and test acts on this single local player, so anything one test changes carries
    /// into the next unless it is reset.
    /// </summary>
    private static Player P => Player.m_localPlayer;

    // A fresh Novice Lv 1 with an empty bag and no job weapon issued yet, no window or menu
    // open, no boss beaten, job bonuses on.
    private static string Fresh(params string[] lines)
    {
        World.Calm();
        // Removes every key ending in _WeaponsIssued so each job hands out its weapon again.
        // ToList copies the keys first, because removing from a Dictionary while enumerating its
        // Keys throws.
        foreach (string key in P.m_customData.Keys.Where(k => k.EndsWith("_WeaponsIssued")).ToList()) P.m_customData.Remove(key);
        // The reset commands run first and the test's lines are appended to them. All go in one
        // World.Dev call, so the returned log holds both. ro_resetall needs the confirm word, or
        // it only prompts.
        return World.Dev(new[] { "ro_resetall confirm", "ro_empty", "ro_defeat all undo", "ro_job_bonus on" }.Concat(lines).ToArray());
    }

    /// <summary>
    /// Matches on the drop prefab's name, not the display name. Items whose m_dropPrefab is missing
    /// fail Unity's truthiness check and are skipped.
    /// </summary>
    private static bool Has(string prefab) =>
        P.GetInventory().GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);

    // A mage with a staff in hand, free casting, and no other creature about (left by other tests).
    private static void ReadyToCast()
    {
        // ToList snapshots the creatures before any are destroyed, so the loop does not enumerate
        // a list that is changing.
        foreach (Character c in Character.GetAllCharacters().Where(c => c != P).ToList()) ZNetScene.instance.Destroy(c.gameObject);
        // First throws if no RO_StaffGreydwarf is in the bag, so callers must give the mage kit
        // (ro_testjob mage) before calling this.
        P.EquipItem(P.GetInventory().GetAllItems().First(i => i.m_dropPrefab && i.m_dropPrefab.name == "RO_StaffGreydwarf"));
        // ro_nocd toggles, so it is sent only while the flag is off. Sending it without checking
        // would switch free casting back off.
        if (!SkillCaster.DevNoCooldown) World.Dev("ro_nocd");
        World.Type("/wait 1");
    }

    private static float MaxHealth()
    {
        // The wait gives the job's health bonus time to be reapplied after a command changed the
        // job, level or bonus switch.
        World.Type("/wait 1.1");
        return P.GetMaxHealth();
    }

    [Fact]
    public void JobShowsJobLevelExpAndSkillPoints()
    {
        // A fresh Novice needs 15 EXP for Lv 2, caps at 10 and has no points.
        Assert.Contains("Novice  Job Lv 1/10 (max 10)  EXP 0/15  Skill points 0", Fresh("ro_job"));
        // At Swordman Lv 10 there are 9 points, one per level above 1. The shown cap of 30 sits
        // below the job's max of 50.
        string log = World.Dev("ro_setjob swordman", "ro_setlevel 10", "ro_job");
        Assert.Contains("Job set to Swordman (Job Lv 1)", log);
        Assert.Contains("Swordman  Job Lv 10/30 (max 50)  EXP 0/141  Skill points 9", log);
        // Beating the elder raises the cap from 30 to 40 while the level stays at 10.
        Assert.Contains("Swordman  Job Lv 10/40", World.Dev("ro_defeat elder", "ro_job"));
    }

    [Fact]
    public void SetJobAndSetLevelRefuseBadInputAndClampToTheMax()
    {
        string log = Fresh("ro_setjob", "ro_setjob foo", "ro_setlevel 0", "ro_setlevel 5 foo", "ro_job");
        // Split returns one more piece than there are matches, so Length - 1 counts usage lines:
        // bare ro_setjob and an unknown job give two. ro_setlevel 0 and a non-job second word give
        // two more, and the player stays Novice Lv 1.
        Assert.Equal(2, log.Split("Usage: ro_setjob").Length - 1);
        Assert.Equal(2, log.Split("Usage: ro_setlevel").Length - 1);
        Assert.Contains("Novice  Job Lv 1/10", log);
        // 99 is clamped to Wizard's max of 50. Naming a job sets that job's level without
        // switching to it, as the final assertion shows.
        Assert.Contains("Wizard job level set to 50", World.Dev("ro_setlevel 99 wizard"));
        // Without a job name the current job is used and clamped to its own max: 10 for Novice.
        Assert.Contains("Novice job level set to 10", World.Dev("ro_setlevel 12"));
        Assert.Equal(Job.Novice, JobData.GetJob(P));
    }

    [Fact]
    public void AddExpLevelsUpSeveralLevelsAndKeepsTheRestAtTheCap()
    {
        string log = Fresh("ro_addexp 0", "ro_addexp -5", "ro_addexp abc", "ro_addexp 20", "ro_job");
        // 0, -5 and abc are all refused. 20 EXP from Lv 1 passes the 15 needed and leaves 5 toward
        // the next 20.
        Assert.Equal(3, log.Split("Usage: ro_addexp").Length - 1);
        Assert.Contains("Novice Job Level 2!", log);
        Assert.Contains("Novice  Job Lv 2/10 (max 10)  EXP 5/20", log);
        // 1000 EXP climbs several levels in one call. At the Novice cap the surplus is kept and
        // shown as 705/MAX rather than dropped.
        log = World.Dev("ro_addexp 1000", "ro_job");
        Assert.Contains("Novice Job Level 10! You can now change job.", log);
        Assert.Contains("Job Lv 10/10 (max 10)  EXP 705/MAX", log);
    }

    [Fact]
    public void LearnSetsClampedLevelsAndSkillsListsThem()
    {
        // The first two ro_learn lines run while still a Novice. Mage Lv 12 then has 11 points,
        // and fire_bolt Lv 3 spends 3, leaving 8.
        string log = Fresh("ro_learn", "ro_learn nope", "ro_setjob mage", "ro_setlevel 12", "ro_learn fire_bolt 3", "ro_skills");
        Assert.Contains("Usage: ro_learn", log);
        Assert.Contains("Unknown skill 'nope'", log);
        Assert.Matches(@"fire_bolt\s+Fire Bolt\s+Lv 3/10", log);
        Assert.Contains("Skill points left: 8", log);
        // The reply echoes the asked level 99, but each skill is clamped to its own max: Sight to
        // 1, Thunderstorm to 10.
        log = World.Dev("ro_learn all 99", "ro_skills");
        Assert.Contains("Set 13 skill(s) to Lv 99", log);
        Assert.Matches(@"sight\s+Sight\s+Lv 1/1", log);
        Assert.Matches(@"thunderstorm\s+Thunderstorm\s+Lv 10/10", log);
    }

    [Fact]
    public void ResetSkillsRefundsEveryPointButNotForANovice()
    {
        Assert.Contains("A Novice has no skills.", Fresh("ro_resetskills"));
        // ro_testjob wizard leaves Mage at Lv 50 with all points spent. The reset refunds all 49,
        // one per level above 1.
        string log = World.Dev("ro_testjob wizard", "ro_resetskills", "ro_skills");
        Assert.Contains("Skills reset; Mage has 49 points", log);
        // Only the text after the reset line is checked. The regex matches Lv 1 or higher before
        // the slash, so Lv 0/ lines may remain.
        Assert.DoesNotMatch(@"Lv [1-9]\d*/", log.Substring(log.IndexOf("Skills reset")));
        Assert.Equal(49, SkillData.AvailablePoints(P, Job.Mage));
    }

    [Fact]
    public void ResetAllNeedsConfirmThenMakesANoviceAndKeepsItems()
    {
        // Without confirm, ro_resetall only prompts, so the player is still Archer 20.
        string log = Fresh("ro_setjob archer", "ro_setlevel 20", "ro_learn all", "ro_resetall", "ro_job");
        Assert.Contains("Type: ro_resetall confirm", log);
        Assert.Contains("Archer  Job Lv 20", log);
        // CONFIRM in capitals is accepted here. After the reset, taking Archer again starts at Lv
        // 1 with no learned skills.
        log = World.Dev("ro_resetall CONFIRM", "ro_job", "ro_setjob archer", "ro_job");
        Assert.Contains("You are a Novice again", log);
        Assert.Contains("Novice  Job Lv 1/10", log);
        Assert.Contains("Archer  Job Lv 1/30", log);
        Assert.Equal(0, SkillData.GetLevel(P, Job.Archer, "double_strafe"));
        // The bow issued before the reset stays in the bag.
        Assert.True(Has("RO_ArcherBow"));
    }

    [Fact]
    public void JobBonusOffDropsTheJobHealthAndOnlyLowerCaseOffTurnsItOff()
    {
        Fresh("ro_setjob swordman", "ro_setlevel 50");
        // 25 is the base health. Swordman at Lv 50 adds its full SwordmanHealth. The last argument
        // of Assert.Equal is the number of decimal places compared.
        Assert.Equal(25f + JobBonuses.SwordmanHealth, MaxHealth(), 1);
        Assert.Contains("Job bonuses off", World.Dev("ro_job_bonus off"));
        Assert.Equal(25f, MaxHealth(), 1);
        // OFF in capitals leaves the bonus on rather than turning it off. A bare ro_job_bonus
        // flips the current state each time: off, then on again.
        Assert.Contains("Job bonuses on", World.Dev("ro_job_bonus OFF"));
        Assert.Contains("Job bonuses off", World.Dev("ro_job_bonus"));
        Assert.Contains("Job bonuses on", World.Dev("ro_job_bonus"));
        Assert.Equal(25f + JobBonuses.SwordmanHealth, MaxHealth(), 1);
    }

    [Fact]
    public void TestJobMakesAFullySkilledKnightWithItsKit()
    {
        // ro_testjob refuses Novice and prints its usage.
        Assert.Contains("Usage: ro_testjob", Fresh("ro_testjob novice"));
        string log = World.Dev("ro_testjob knight", "ro_job", "ro_skills");
        Assert.Contains("Knight Lv 50, all skills max", log);
        // The Given list names the extra kit. The job weapon RO_SwordmanSword is issued besides
        // it, so both that sword and THSwordKrom are checked.
        Assert.Contains("Given: SwordBlackmetal x1, THSwordKrom x1, SpearWolfFang x1", log);
        // The level is shown as 50 against a cap of 30; setting the level this way is not held to
        // the cap.
        Assert.Contains("Knight  Job Lv 50/30", log);
        Assert.Contains("Skill points left: 0", log);
        Assert.Matches(@"bowling_bash\s+Bowling Bash\s+Lv 10/10", log);
        Assert.True(Has("RO_SwordmanSword") && Has("THSwordKrom"));
        // testjob also fills the skill bar: this slot now holds a Knight skill.
        Assert.Equal(Job.Knight, SkillBar.Get(P, 1, 0).Job);
    }

    [Fact]
    public void KillGivesJobExpByCreatureHealthAndLevelsUp()
    {
        // 65 EXP plus the Boar's 10 makes 75. That passes the Lv 5 threshold and leaves 5, as the
        // last assertion expects.
        Fresh("ro_testjob mage", "ro_setlevel 5", "ro_addexp 65");
        ReadyToCast();
        // ro_dummy_live gives a dummy that can die. Its kill credits job EXP under the creature
        // name, here Boar.
        string log = World.Dev("ro_dummy_live Boar", "ro_cast fire_bolt", "/wait 2", "ro_job");
        Assert.Contains("Dummy KILLED", log);
        Assert.Contains("+10 Job EXP (Boar)", log);
        Assert.Contains("Mage Job Level 6!", log);
        Assert.Contains("Mage  Job Lv 6/30 (max 50)  EXP 5/", log);
    }

    [Fact]
    public void JobAltarGivesAFirstJobFromNoviceLevel10()
    {
        // At Lv 9 the altar's screen shows the refusal, and clicking Swordman leaves the job
        // unchanged.
        string log = Fresh("ro_setlevel 9", "ro_altar", "/walk RO_JobAltar", "/use RO_JobAltar", "/screen", "/click Swordman", "ro_job");
        Assert.Contains("Job Altar spawned. Use it with E.", log);
        Assert.Contains("You are a Novice, Job Lv 9/10.", log);
        Assert.Contains("Reach Novice Job Lv 10 first", log);
        Assert.Contains("Novice  Job Lv 9/10", log);
        // At Lv 10 the same click changes the job and issues the weapon. \r is stripped so the
        // two-line message matches whatever the line ending.
        log = World.Dev("ro_setlevel 10", "/use RO_JobAltar", "/click Swordman", "ro_job");
        Assert.Contains("You are now a Swordman!\nReceived: Swordman's Sword", log.Replace("\r", ""));
        Assert.Contains("Swordman  Job Lv 1/30", log);
        Assert.True(Has("RO_SwordmanSword"));
    }

    [Fact]
    public void JobAltarTradesTheJobWeaponAndReplacesItForAnAntler()
    {
        // ro_empty after setjob takes the issued sword away. The altar then asks for the sword
        // before a trade, and Replace weapon asks for a Hard antler.
        Fresh("ro_setjob swordman", "ro_empty", "ro_altar");
        string log = World.Dev("/walk RO_JobAltar", "/use RO_JobAltar", "/screen", "/click Archer", "/click Replace weapon", "ro_job");
        Assert.Contains("Bring your Swordman's Sword to trade it in", log);
        Assert.Contains("(Needs 1 Hard antler)", log);
        Assert.Contains("Swordman  Job Lv", log);
        // With the antler in the bag, Replace weapon uses it up and issues a new sword.
        P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("HardAntler"), 1);
        log = World.Dev("/use RO_JobAltar", "/click Replace weapon");
        Assert.Contains("Received: Swordman's Sword", log);
        Assert.True(Has("RO_SwordmanSword"));
        Assert.False(Has("HardAntler"));
        // Holding the sword again, switching to Archer trades it in for the bow.
        log = World.Dev("/use RO_JobAltar", "/click Archer", "ro_job");
        Assert.Contains("You are now a Archer!\nReceived: Archer's Bow", log.Replace("\r", ""));
        Assert.False(Has("RO_SwordmanSword"));
        Assert.True(Has("RO_ArcherBow"));
    }

    [Fact]
    public void ModerKillRaisesTheValkyrieWhereAMageAdvancesAndReturns()
    {
        Fresh("ro_testjob mage", "ro_setlevel 39");
        // Existing altars are removed, so the search below finds only one raised by the kill.
        foreach (JobAltarInteract a in Object.FindObjectsOfType<JobAltarInteract>()) Object.Destroy(a.gameObject);
        ReadyToCast();
        // The dragon is placed 6 m ahead, along the line ReadyToCast left the player facing.
        Object.Instantiate(ZNetScene.instance.GetPrefab("Dragon"), P.transform.position + P.transform.forward * 6f, Quaternion.identity);
        string log = World.Dev("ro_cast fire_bolt", "/wait 2");
        // The boss kill gives no job EXP. It sets the defeated_dragon global key and raises an
        // altar flagged Valkyrie.
        Assert.DoesNotContain("Job EXP (Dragon)", log);
        Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_dragon"));
        Assert.Contains(Object.FindObjectsOfType<JobAltarInteract>(), a => a.Valkyrie);

        log = World.Dev("/walk RO_ValkyrieShrine", "/use RO_ValkyrieShrine", "/screen", "/click Advance: Wizard", "ro_job");
        Assert.Contains("Valkyrie Statue", log);
        // Advancing also needs Mage Lv 40, so at 39 the click changes nothing.
        Assert.Contains("Needs: Reach Mage Job Lv 40 (now 39)", log);
        Assert.Contains("Mage  Job Lv 39", log);
        log = World.Dev("ro_setlevel 40", "/use RO_ValkyrieShrine", "/screen", "/click Advance: Wizard", "ro_job");
        Assert.Contains("Ready: Moder is defeated and Mage is Job Lv 40+.", log);
        Assert.Contains("You are now a Wizard", log);
        Assert.Contains("Wizard  Job Lv 1/30", log);
        // Return takes the player back to Mage with its Lv 40 kept. The Wizard progress does not
        // replace it.
        log = World.Dev("/use RO_ValkyrieShrine", "/click Return: Mage", "ro_job");
        Assert.Contains("Mage  Job Lv 40/30", log);
        // Undoes the Moder defeat so later tests see no boss beaten.
        World.Dev("ro_defeat moder undo");
    }

    [Fact]
    public void SkillWindowLearnsLowersAndResets()
    {
        Fresh("ro_setjob swordman", "ro_setlevel 10");
        // LeftAlt+K opens the skill window. At Swordman Lv 10 it shows 9 points.
        string log = World.Type("/key LeftAlt+K", "/screen");
        Assert.Contains("Swordman   Job Lv 10 / 30   ·   EXP 0 / 141   ·   Skill points 9", log);
        log = World.Type("/click Bash", "/click Learn (+1)", "/click Learn (+1)");
        Assert.Contains("Bash Lv 2", log);
        // Two learns then one lower leave Bash at 1 with 8 points: 9 - 2 + 1.
        Assert.Contains("Bash Lv 1 (1 point back)", World.Type("/click Lower (−1)"));
        Assert.Equal(8, SkillData.AvailablePoints(P, Job.Swordman));
        // Reset takes a second click on the relabelled button before it acts.
        log = World.Type("/click Reset skills", "/click Click again to reset");
        Assert.Contains("Skill points reset", log);
        Assert.Equal(0, SkillData.GetLevel(P, Job.Swordman, "bash"));
        Assert.Equal(9, SkillData.AvailablePoints(P, Job.Swordman));
    }

    [Fact]
    public void SkillWindowLearnsMissingPrerequisitesOnlyWithPointsForAll()
    {
        // At Lv 5 there are only 4 points, fewer than Magnum Break plus its missing Bash levels
        // need. So nothing is learned, not even part of the chain.
        Fresh("ro_setjob swordman", "ro_setlevel 5");
        string log = World.Type("/key LeftAlt+K", "/click Magnum Break", "/click Learn (+1)");
        Assert.Equal(0, SkillData.GetLevel(P, Job.Swordman, "magnum_break"));
        Assert.Equal(0, SkillData.GetLevel(P, Job.Swordman, "bash"));
        // At Lv 10 the 9 points cover Bash Lv 5 and Magnum Break Lv 1 in one click, leaving 3.
        World.Dev("ro_setlevel 10");
        log = World.Type("/wait 0.6", "/click Magnum Break", "/click Learn (+1)");
        Assert.Contains("Bash Lv 5", log);
        Assert.Contains("Magnum Break Lv 1", log);
        Assert.Equal(3, SkillData.AvailablePoints(P, Job.Swordman));
    }

    [Fact]
    public void StatusWindowShowsJobBonusAndJobCards()
    {
        Fresh("ro_setjob swordman", "ro_setlevel 20");
        // LeftAlt+A opens the status window. The Swordman Lv 20 bonus reads armour +4, health +14.
        string log = World.Type("/key LeftAlt+A", "/wait 0.2", "/screen");
        Assert.Contains("JobSwordman Lv 20", log);
        Assert.Contains("Job bonus: armour +4, health +14", log);
        log = World.Type("/click Jobs", "/wait 0.2", "/screen");
        Assert.Contains("Lv 20 / 50  cap 30", log);
        // 19 free points is Lv 20 minus 1, with none spent. The card shows cap 30 and advancement
        // at 40.
        Assert.Contains("Points 0 spent · 19 free · advance at Lv 40", log);
        World.Calm();
    }

    [Fact]
    public void SeneaLTabsOpenTheJobAndStatusWindows()
    {
        Fresh("ro_setjob thief");
        // Tab opens the SeneaL tabs. Clicking Job opens the job window.
        string log = World.Type("/key Tab", "/wait 0.1", "/click Job", "/wait 0.2", "/screen");
        Assert.Contains("Tab Job (open)", log);
        Assert.Contains("Thief   Job Lv 1 / 30", log);
        // Opening Status closes the Job tab, so only one is open at a time.
        log = World.Type("/click Status", "/wait 0.2", "/screen");
        Assert.Contains("Tab Status (open)", log);
        Assert.Contains("JobThief Lv 1", log);
        Assert.DoesNotContain("Tab Job (open)", log);
        World.Calm();
    }

    [Fact]
    public void MasteredKnightLendsItsHealthToEveryOtherJob()
    {
        Fresh("ro_setlevel 50 swordman", "ro_setlevel 49 knight", "ro_setjob archer");
        // Swordman at 50 and Knight at 49 add nothing here. Archer at Lv 1 adds ArcherHealth / 50.
        Assert.Equal(25f + JobBonuses.ArcherHealth / 50f, MaxHealth(), 1);
        World.Dev("ro_setlevel 50 knight");
        // Once Knight reaches 50, the full Swordman bonus and 50 more join the Archer share, and
        // the status window names Knight.
        Assert.Equal(25f + JobBonuses.SwordmanHealth + 50f + JobBonuses.ArcherHealth / 50f, MaxHealth(), 1);
        string log = World.Type("/key LeftAlt+A", "/wait 0.2", "/screen");
        Assert.Contains("Mastered jobs (Job Lv 50) keep these in every job.", log);
        Assert.Contains("with Knight", log);
        World.Calm();
    }
}
