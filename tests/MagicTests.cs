/*
 * Casts Mage, Wizard, Acolyte and Priest skills through ro_cast, the skill bar keys, pad buttons,
 * lock-on and buff macros. It then counts the dummy's damage lines in the returned log or checks
 * status effects on the player. xUnit builds a new instance per test, so the constructor and
 * Dispose switch the spawners off and back on around each one. Ready rebuilds the scene and
 * returns the one dummy; Aim turns the player, Cast sends the cast and waits, and Hits and Has
 * read the results. Static switches such as the no-cooldown cheat, lock-on and the shown stack
 * outlive a test, so Ready or the test itself resets them.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RagnarokJobs.Items;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;
using UnityEngine;
using Xunit;

// Mage, Wizard, Acolyte and Priest skills cast as a player casts them: ro_cast, the skill bar keys,
// lock-on and buff macros, against a training dummy or on the player.
public class MagicTests : System.IDisposable
{
    private static Player P => Player.m_localPlayer;

    // The world's spawners stay off while a test runs, so no wandering boar shoves the caster.
    public MagicTests()
    {
        // Reads World.StartLog before anything else; the value is discarded.
        _ = World.StartLog;
        foreach (SpawnSystem s in SpawnSystem.m_instances) s.enabled = false;
    }

    public void Dispose()
    {
        foreach (SpawnSystem s in SpawnSystem.m_instances) s.enabled = true;
    }

    // The job fully skilled with a staff in hand, full eitr, no buffs, no cooldown cheat, and one
    // dummy 3 m ahead with nothing else about (the world's own spawns would push the player).
    private static Character Ready(string job)
    {
        World.Calm();
        // ro_testjob is sent only when the job's enum name, lowercased, differs from the argument.
        // A test repeating the job keeps its current state.
        if (JobData.GetJob(P).ToString().ToLowerInvariant() != job) World.Dev("ro_testjob " + job);
        // ro_nocd toggles, so it is sent only when the cheat is on. Tests then start with real
        // delays and costs.
        if (SkillCaster.DevNoCooldown) World.Dev("ro_nocd");
        foreach (Character c in Character.GetAllCharacters().ToList())
            if (c != P)
            {
                // Every creature but the player is claimed and destroyed, so the dummy spawned
                // below is the only other character.
                c.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
            }
        // Drops any lock-on left by an earlier test, so spells follow the look direction.
        LockOn.Release();
        // A fixed position facing +Z makes the dummy's spot and the tests' aim offsets the same in
        // every test.
        P.transform.position = new Vector3(0f, 32f, 0f);
        P.SetLookDir(Vector3.forward);
        // A staff already in hand is kept. Otherwise the Plains staff is equipped, and First
        // throws if the bag has none.
        if (!Staffs.IsStaff(P.GetCurrentWeapon()))
            P.EquipItem(P.GetInventory().GetAllItems().First(i => i.m_dropPrefab && i.m_dropPrefab.name == Staffs.PlainsStaff));
        P.SetHealth(P.GetMaxHealth());
        // The 2 s wait lets the dummy appear before the lookup below.
        World.Dev("ro_clear_buffs", "ro_max_eitr 1000", "ro_dummy", "/wait 2");
        return Character.GetAllCharacters().First(c => c != P);
    }

    private static void Aim(Vector3 at)
    {
        // Aims from the eye point, so the crosshair ray runs through the given point.
        P.SetLookDir(at - P.GetEyePoint());
        World.Type("/wait 0.1");
    }

    /// <summary>
    /// The default 2 s wait gives projectiles time to land before the log is returned.
    /// </summary>
    private static string Cast(string id, float wait = 2f) => World.Type("ro_cast " + id, "/wait " + wait);

    // Damage lines the dummy reports for one damage type (fi, fr, li, sp, ...).
    private static int Hits(string log, string type) =>
        Regex.Matches(log, @"^Dummy hit .*" + type + @" [1-9]", RegexOptions.Multiline).Count;

    /// <summary>
    /// Acolyte buffs are status effects named RO_Acolyte_ plus the skill id.
    /// </summary>
    private static bool Has(Character c, string buff) =>
        c.GetSEMan().GetStatusEffects().Any(se => se.name == "RO_Acolyte_" + buff);

    [Fact]
    public void BoltsRainOnTheAimedEnemyOneAPerLevelAndCostEitr()
    {
        Character dummy = Ready("wizard");
        Aim(dummy.GetCenterPoint());
        float eitr = P.GetEitr();
        // Eitr is checked right after the command, before any bolt lands, so the cost is paid at
        // cast time.
        string log = World.Type("ro_cast fire_bolt");
        Assert.True(P.GetEitr() < eitr);
        log += World.Type("/wait 3");
        Assert.Contains("Player: Fire Bolt!", log);
        // Fire Bolt at Lv 10 drops ten separate fire hits.
        Assert.Equal(10, Hits(log, "fi"));

        // With the aim 8 m beside the dummy, no enemy is where it points, and the bolt is refused.
        Aim(dummy.GetCenterPoint() + Vector3.right * 8f);
        Assert.Contains("No enemy in range (10 m)", Cast("cold_bolt"));
    }

    [Fact]
    public void StaffSpellsFlyToWhatTheCrosshairIsOn()
    {
        Character dummy = Ready("wizard");
        Aim(dummy.GetCenterPoint());
        // Fire Ball lands once. Soul Strike at this level lands five spirit hits.
        Assert.Equal(1, Hits(Cast("fire_ball"), "fi"));
        Assert.Equal(5, Hits(Cast("soul_strike"), "sp"));
    }

    [Fact]
    public void AreaSpellStrikesWhereTheGroundIsAimed()
    {
        Character dummy = Ready("wizard");
        Aim(dummy.transform.position);
        // Aiming at the dummy's feet puts the storm on it. Only a minimum of 5 lightning hits is
        // asserted, not an exact count.
        Assert.True(Hits(Cast("thunderstorm", 4f), "li") >= 5);

        // The wait lets the first storm end before the second. Aimed 7 m away, the cast still goes
        // off but hits nothing.
        World.Type("/wait 3");
        Aim(dummy.transform.position + Vector3.right * 7f);
        string log = Cast("thunderstorm", 4f);
        Assert.Contains("Player: Thunderstorm!", log);
        Assert.Equal(0, Hits(log, "li"));
    }

    [Fact]
    public void StoneCurseAndFrostDiverHoldTheTarget()
    {
        Character dummy = Ready("wizard");
        Aim(dummy.GetCenterPoint());
        // The cheat allows quick repeats. The loops show petrify and freeze do not land on every
        // cast, so each retries until the effect holds, up to a fixed bound.
        World.Dev("ro_nocd");
        string log = "";
        for (int i = 0; i < 12 && !Stone.IsPetrified(dummy); i++) log += Cast("stone_curse", 1f);
        Assert.Contains("TrainingDummy petrified for 5.0 s", log);
        Assert.True(Stone.IsPetrified(dummy));

        // Ready spawns a fresh dummy and turns the cheat off again, so ro_nocd is resent.
        dummy = Ready("wizard");
        Aim(dummy.GetCenterPoint());
        World.Dev("ro_nocd");
        log = "";
        for (int i = 0; i < 20 && !Freeze.IsFrozen(dummy); i++) log += Cast("frost_diver", 1f);
        Assert.Contains("TrainingDummy frozen for", log);
        Assert.True(Freeze.IsFrozen(dummy));
        Assert.DoesNotContain("not found", log);
    }

    [Fact]
    public void IceWallHasTwoChargesThenWaitsForOne()
    {
        Character dummy = Ready("wizard");
        Aim(dummy.transform.position);
        // Two casts fire back to back. The third is refused while a cooldown runs.
        Assert.Contains("Player: Ice Wall!", Cast("ice_wall", 1f));
        Assert.Contains("Player: Ice Wall!", Cast("ice_wall", 1f));
        Assert.Contains("Ice Wall did not fire", Cast("ice_wall", 1f));
        Assert.True(SkillCaster.CooldownRemaining("ice_wall") > 0f);
    }

    [Fact]
    public void HealRestoresWhatIncreaseAgiCosts()
    {
        Ready("priest");
        float full = P.GetHealth();
        Assert.Contains("Player: Increase AGI!", Cast("increase_agi"));
        // Increase AGI costs the caster 15 health, and Heal then restores exactly that much.
        Assert.Equal(full - 15f, P.GetHealth(), 1);
        Assert.True(Has(P, "increase_agi"));
        Assert.Contains("Player: Heal!", Cast("heal"));
        Assert.Equal(full, P.GetHealth(), 1);
    }

    [Fact]
    public void SupportBuffsLandOnThePlayerAndTheClearCommandsEndThem()
    {
        Ready("priest");
        foreach (string id in new[] { "blessing", "kyrie_eleison", "magnificat", "angelus" })
        {
            // Each success line ends in '!', so this checks that every buff fired and then landed
            // on the player.
            Assert.Contains("!", Cast(id, 2.5f));
            Assert.True(Has(P, id), id);
        }
        Assert.Contains("Cleared RO buffs (4 status effects removed)", World.Dev("ro_clear_buffs"));
        Assert.False(Has(P, "blessing"));

        // ro_buff all grants nine buffs at Lv 10. The singular ro_clear_buff clears them just as
        // ro_clear_buffs does.
        Assert.Contains("Gave suffragium, angelus, kyrie_eleison, bs_sacramenti, aspersio, magnificat, blessing, impositio_manus, increase_agi Lv 10",
            World.Dev("ro_buff all"));
        Assert.Equal(10, AcolyteBuffs.Level(P, "kyrie_eleison"));
        Assert.Contains("Cleared RO buffs (9 status effects removed)", World.Dev("ro_clear_buff"));
        World.Dev("ro_buff blessing 3");
        Assert.Equal(3, AcolyteBuffs.Level(P, "blessing"));
    }

    [Fact]
    public void AfterCastDelayEitrAndTheNoCooldownCheat()
    {
        Ready("priest");
        // The 0.75 s wait is shorter than the after-cast delay. AcdFraction is still above zero,
        // and a second cast is refused.
        Assert.Contains("Player: Blessing!", World.Type("ro_cast blessing", "/wait 0.75"));
        Assert.True(SkillCaster.AcdFraction > 0f);
        Assert.Contains("Blessing did not fire", World.Type("ro_cast blessing"));

        // With the cheat on, a cast leaves eitr unchanged. The second ro_nocd turns costs back on.
        Assert.Contains("Skill delays and costs OFF (dev)", World.Dev("ro_nocd"));
        float eitr = P.GetEitr();
        Assert.Contains("Player: Blessing!", World.Type("ro_cast blessing"));
        Assert.Equal(eitr, P.GetEitr(), 1);
        Assert.Contains("Skill delays and costs ON", World.Dev("ro_nocd"));

        // A max eitr of 5 is too little for Magnificat. The old limit is restored afterwards.
        World.Dev("ro_max_eitr 5", "/wait 2");
        Assert.Contains("Not enough eitr", World.Type("ro_cast magnificat"));
        World.Dev("ro_max_eitr 1000");
    }

    [Fact]
    public void SkillBarKeysCastTheSlotOnTheShownStack()
    {
        Ready("priest");
        SkillDb.TryGet("blessing", out SkillDef blessing);
        // Slot index 2 is key 3. LeftAlt+S cycles key modes until Mode is 1 (Skills I), at most
        // once per stack.
        SkillBar.Set(P, 1, 2, blessing);
        SkillBar.SetStack(0);
        string screen = "";
        for (int i = 0; i < SkillBar.Stacks && SkillBar.Mode != 1; i++) screen = World.Type("/key LeftAlt+S");
        Assert.Contains("Keys 1-8: Skills I", screen);
        Assert.Contains("Skills I   1-8: cast", World.Type("/screen"));

        // In this mode LeftAlt+3 does not cast, so LastCastTime stays the same; the plain key
        // casts.
        float last = SkillCaster.LastCastTime;
        World.Type("/key LeftAlt+Alpha3", "/wait 0.1");
        Assert.Equal(last, SkillCaster.LastCastTime);
        Assert.Contains("Player: Blessing!", World.Type("/key Alpha3"));
        Assert.True(Has(P, "blessing"));

        // LeftAlt+E switches keys 1-8 to items. After that, only LeftAlt plus the number casts the
        // slot.
        World.Dev("ro_clear_buffs", "/wait 2");
        Assert.Contains("Keys 1-8: Items", World.Type("/key LeftAlt+E"));
        World.Type("/key Alpha3", "/wait 0.1");
        Assert.False(Has(P, "blessing"));
        Assert.Contains("Player: Blessing!", World.Type("/key LeftAlt+Alpha3"));
    }

    // The pad: LT + D-pad down pages to slots 5-8, LT + B casts the third of them (JoystickButton10 LT, 13 D-pad down, 1 B).
    [Fact]
    public void PadTriggerWithAFaceButtonCastsThatSlotOfThePage()
    {
        Ready("priest");
        SkillDb.TryGet("blessing", out SkillDef blessing);
        // The slot's old skill is kept so it can be put back at the end.
        SkillDef old = SkillBar.Get(P, 1, 6);
        SkillBar.Set(P, 1, 6, blessing);
        SkillBar.SetStack(1);
        // Each LT + D-pad-down press pages once. Up to 8 presses are tried until stack 1's second
        // half (slots 5-8) is shown.
        for (int i = 0; i < 8 && (SkillBar.ShownStack, SkillBar.PadHalf) != (1, 1); i++) World.Type("/key JoystickButton10+JoystickButton13");
        Assert.Contains("Player: Blessing!", World.Type("/key JoystickButton10+JoystickButton1"));
        Assert.True(Has(P, "blessing"));
        World.Type("/key JoystickButton10+JoystickButton12", "/key LeftShift");
        // Puts the previous skill back, so later tests find the bar as before.
        SkillBar.Set(P, 1, 6, old);
    }

    [Fact]
    public void LockOnKeepsSpellsOnTheTargetWhileLookingAway()
    {
        Ready("wizard");
        // With the dummy cleared, LeftAlt+F finds nothing to lock.
        Assert.Contains("No target", World.Dev("ro_dummy clear", "/key LeftAlt+F"));
        World.Dev("ro_dummy");
        Character dummy = Character.GetAllCharacters().First(c => c != P);

        Aim(dummy.GetCenterPoint());
        // Locks the aimed dummy, then looks away along +X. All ten bolts still hit the locked
        // target.
        World.Type("/key LeftAlt+F");
        Assert.Equal(dummy, LockOn.Target);
        P.SetLookDir(Vector3.right);
        Assert.Equal(10, Hits(Cast("lightning_bolt", 3f), "li"));
        // Meanwhile the view has eased back onto the target.
        Assert.True(Vector3.Angle(P.GetLookDir(), dummy.GetCenterPoint() - GameCamera.instance.transform.position) < 5f);
        // A second LeftAlt+F releases the lock.
        World.Type("/key LeftAlt+F");
        Assert.Null(LockOn.Target);
    }

    [Fact]
    public void BuffMacroCastsItsBuffsOneAfterAnother()
    {
        Ready("priest");
        BuffMacro.Clear(P, 1);
        // Slot index 5 is key 6 on stack 1. An empty macro reports that it is empty instead of
        // casting.
        SkillBar.Set(P, 1, 5, BuffMacro.Defs[0]);
        SkillBar.SetStack(1);
        Assert.Contains("Buff Macro I is empty", World.Type("/key Alpha6", "/wait 0.1"));

        foreach (string id in new[] { "blessing", "increase_agi", "kyrie_eleison" })
        {
            SkillDb.TryGet(id, out SkillDef def);
            // Toggle returns true when it adds a buff. The macro keeps the order added, as the
            // summary shows.
            Assert.True(BuffMacro.Toggle(P, 1, def));
        }
        Assert.Equal("Blessing → Increase AGI → Kyrie Eleison", BuffMacro.Summary(P, 1));
        // 6 s is enough for the whole chain to finish, after which IsRunning is false.
        World.Type("/key Alpha6", "/wait 6");
        Assert.True(Has(P, "blessing") && Has(P, "increase_agi") && Has(P, "kyrie_eleison"));
        Assert.False(BuffMacro.IsRunning);
    }

    [Fact]
    public void CastAndLearnCommandsRefuseWhatTheyCannotDo()
    {
        Ready("wizard");
        // A bare ro_cast and an unknown id both print the usage.
        Assert.Contains("Usage: ro_cast <skillId>", World.Type("ro_cast"));
        Assert.Contains("Usage: ro_cast <skillId>", World.Type("ro_cast gloria"));
        Assert.Contains("Usage: ro_learn <skillId|all> [level]", World.Dev("ro_learn"));
        Assert.Contains("Unknown skill 'nope'", World.Dev("ro_learn nope"));
        Assert.Contains("Safety Wall: coming soon", World.Type("ro_cast safety_wall"));
        Assert.Contains("Increase SP Recovery is passive", World.Type("ro_cast inc_sp_recovery"));

        // Lv 0 unlearns the skill, so casting is refused. Lv 99 is reported as set, but the
        // effective level is capped at 10.
        Assert.Contains("Set 1 skill(s) to Lv 0", World.Dev("ro_learn fire_bolt 0"));
        Assert.Contains("Fire Bolt not learned", Cast("fire_bolt"));
        Assert.Contains("Set 1 skill(s) to Lv 99", World.Dev("ro_learn fire_bolt 99"));
        SkillDb.TryGet("fire_bolt", out SkillDef bolt);
        Assert.Equal(10, SkillData.EffectiveLevel(P, bolt));

        // With nothing in hand, the staff requirement stops the cast.
        P.UnequipItem(P.GetCurrentWeapon());
        Assert.Contains("Fire Bolt needs a staff", Cast("fire_bolt"));
    }
}
