/*
 * Each test readies a job with Ready, casts through World.Type with ro_cast, and reads the result
 * from the returned messages, the inventory, status effects, and the hit count and damage total
 * the dummy keeps in its ZDO. Ready fails early if the player is already dead, turns cooldowns
 * back on, clears other creatures and sets a new dummy ahead of the player, so the tests do not
 * depend on their order. Waits after casts give delays, projectiles and traps time to land before
 * counts are read.
 */
using System.Linq;
using RagnarokJobs.Dev;
using UnityEngine;
using Xunit;

// Skills of the Swordman, Archer, Thief and Merchant lines cast as a player does (ro_cast, the same path as
// the bar) against an immortal ro_dummy, which records every hit it takes.
public class SkillTests
{
    private static Player Me => Player.m_localPlayer;

    // A fully skilled job with a big stamina pool, the job's weapon of that biome in hand, no wild
    // creatures about, and a fresh dummy the player has walked up to.
    private static Character Ready(string job, string biome, float walk = 1.5f, float x = 0f)
    {
        _ = World.StartLog;
        // Fails early with a clear message when an earlier test left the player dead or fallen,
        // instead of letting every cast fail.
        Assert.False(Me.IsDead() || RagnarokJobs.SkillSystem.Fallen.IsFallen(Me), "the player died in an earlier test");
        // Costs and delays are part of what is tested: ro_nocd (a toggle) goes off.
        if (RagnarokJobs.SkillSystem.SkillCaster.DevNoCooldown)
            World.Dev("ro_nocd");
        World.Calm();
        // ro_dummy clear removes old dummies so the counters start at 0, and ro_weapon_ plus the
        // biome gives the job's weapon of that biome.
        World.Dev("ro_dummy clear", "ro_empty all", "ro_testjob " + job, "ro_max_stamina 1000", "ro_weapon_" + biome);
        // Every character except the player and the dummies is destroyed; ToList copies the list
        // before any of them goes.
        foreach (Character c in Character.GetAllCharacters().ToList())
            if (c != Me && !TrainingDummy.IsDummy(c))
                ZNetScene.instance.Destroy(c.gameObject);
        // The player moves to (x, his height, 0) facing +z; the hunter trap test uses x to stand
        // at 40.
        Me.transform.SetPositionAndRotation(new Vector3(x, Me.transform.position.y, 0f), Quaternion.identity);
        // He aims that way too: an earlier test's /walk may have left him looking elsewhere.
        Me.SetLookDir(Vector3.forward);
        // The dummy appears ahead of the player. After two seconds he moves walk units toward it,
        // 1.5 by default, while 0 keeps him where he stands.
        World.Dev("ro_dummy", "/wait 2");
        Me.transform.position += Me.transform.forward * walk;
        return Character.GetAllCharacters().First(TrainingDummy.IsDummy);
    }

    /// <summary>
    /// Both counters sit on the dummy's ZDO under DummyStats keys and add up over the whole test.
    /// </summary>
    private static int Hits(Character d) => d.m_nview.GetZDO().GetInt(DummyStats.KeyHits);
    private static float Dealt(Character d) => d.m_nview.GetZDO().GetFloat(DummyStats.KeyTotal);
    private static int Count(string prefab) => Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
    private static bool Has(Character c, string se) => c.GetSEMan().GetStatusEffects().Any(s => s.name == se);

    [Fact]
    public void BashStrikesHarderThanASwingCostsStaminaAndWaitsOutItsDelay()
    {
        Character dummy = Ready("swordman", "swamp");
        float stamina = Me.GetStamina();
        // The two casts go back to back; the second falls inside Bash's delay and is refused, so
        // one hit lands.
        string said = World.Type("ro_cast bash", "ro_cast bash", "/wait 1");
        Assert.Contains("Bash!", said);
        Assert.Contains("Bash did not fire", said);
        Assert.Equal(1, Hits(dummy));
        // The iron sword's swing is 55 slash times the game's skill roll (0.25-0.55 unskilled),
        // so a plain swing deals 30 at most; Bash Lv 10 is 300% of it, 41 at least.
        Assert.True(Dealt(dummy) > 55f * 0.6f, "Bash dealt " + Dealt(dummy));
        // Bash's stamina cost shows as a drop of more than 20.
        Assert.True(Me.GetStamina() < stamina - 20f);
    }

    [Fact]
    public void MagnumBreakBlastsAroundAndEndureStandsFirmUntilItsCooldown()
    {
        Character dummy = Ready("swordman", "swamp");
        World.Type("ro_cast magnum_break", "/wait 1.6");
        Assert.Equal(1, Hits(dummy));
        Assert.True(Has(Me, "RO_Buff_magnum_fire"));
        // Endure is cast twice half a second apart; the buff stays and the second cast is refused.
        string said = World.Type("ro_cast endure", "/wait 0.5", "ro_cast endure");
        Assert.True(Has(Me, "RO_Buff_endure"));
        Assert.Contains("Endure did not fire", said);
    }

    [Fact]
    public void KnightSpearSkillsNeedASpearAndPierceTheDummy()
    {
        Character dummy = Ready("knight", "black");
        // The black-biome knight weapon is no spear, so Pierce is refused until ro_weapon_meadow
        // supplies one.
        Assert.Contains("Pierce needs a spear or atgeir", World.Type("ro_cast pierce"));
        World.Dev("ro_weapon_meadow");
        World.Type("ro_cast pierce", "/wait 1");
        Assert.True(Hits(dummy) >= 1 && Dealt(dummy) > 0f);
        Me.EquipItem(Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "THSwordKrom"));
        // Two-Hand Quicken fires once the two-handed sword is held.
        Assert.Contains("Two-Hand Quicken!", World.Type("/wait 1", "ro_cast two_hand_quicken"));
        Assert.True(Has(Me, "RO_Buff_quicken"));
    }

    [Fact]
    public void DoubleStrafeLoosesTwoArrowsForOne()
    {
        // With walk 0, the archer shoots from where Ready placed him.
        Character dummy = Ready("archer", "black", 0f);
        int arrows = Count("ArrowBronze");
        World.Type("ro_cast double_strafe", "/wait 2");
        // One arrow leaves the bag, yet the dummy takes two hits.
        Assert.Equal(arrows - 1, Count("ArrowBronze"));
        Assert.Equal(2, Hits(dummy));
    }

    [Fact]
    public void TrapsArePlantedFromHuntersTrapsTripUnderTheDummyAndComeBackWhenRemoved()
    {
        Character dummy = Ready("hunter", "black", 0f, 40f);
        // Every trap planted takes one RO_HuntersTrap from the bag.
        int traps = Count("RO_HuntersTrap");
        // A second trap where the first is is too close; once armed, the first blows up under the dummy.
        Assert.Contains("Too close to another trap", World.Type("ro_cast land_mine", "/wait 1.1", "ro_cast land_mine"));
        // Two more seconds let the armed trap trip under the dummy.
        World.Type("/wait 2");
        Assert.Equal(traps - 1, Count("RO_HuntersTrap"));
        Assert.True(Hits(dummy) >= 1 && Dealt(dummy) > 0f);
        // Turned away from the dummy a trap waits, and Remove Trap picks it up again.
        Me.transform.rotation = Quaternion.LookRotation(-Me.transform.forward);
        // Skid Trap is planted behind the player, where nothing steps on it, so the bag is down
        // two traps.
        World.Type("ro_cast skid_trap", "/wait 1.2");
        Assert.Equal(traps - 2, Count("RO_HuntersTrap"));
        Assert.Contains("Remove Trap!", World.Type("ro_cast remove_trap", "/wait 1"));
        Assert.Equal(traps - 1, Count("RO_HuntersTrap"));
    }

    [Fact]
    public void BlitzBeatNeedsTheCrowThatRoCrowCalls()
    {
        Character dummy = Ready("hunter", "black", 0f);
        // ro_crow toggles the crow. If this call summoned it, a second call sends it away, so the
        // test starts with no crow.
        if (World.Dev("ro_crow").Contains("Your crow comes"))
            World.Dev("ro_crow");
        Assert.Contains("Blitz Beat needs your crow", World.Type("ro_cast blitz_beat"));
        Assert.Contains("Your crow comes", World.Dev("ro_crow"));
        World.Type("/wait 1", "ro_cast blitz_beat", "/wait 4");
        // With the crow present, Blitz Beat must land five hits within four seconds.
        Assert.Equal(5, Hits(dummy));
    }

    [Fact]
    public void EnvenomPoisonsAndHidingTogglesOff()
    {
        Character dummy = Ready("thief", "black");
        // The dummy carries nothing to steal, so Steal reports that.
        Assert.Contains("has nothing to steal", World.Type("ro_cast steal"));
        World.Type("/wait 1", "ro_cast envenom", "/wait 1.5");
        Assert.Equal(1, Hits(dummy));
        // Poison damage on the dummy's last hit shows that Envenom applied poison.
        Assert.True(dummy.m_lastHit.m_damage.m_poison > 0f);
        Assert.Contains("Hidden", World.Type("ro_cast hiding"));
        Assert.True(Has(Me, "RO_Buff_hiding"));
        // Hiding is a toggle, so the second cast a second later removes the buff.
        Assert.Contains("Revealed", World.Type("/wait 1", "ro_cast hiding"));
        Assert.False(Has(Me, "RO_Buff_hiding"));
    }

    [Fact]
    public void SonicBlowStabsEightTimesAndGrimtoothWantsHiding()
    {
        Character dummy = Ready("assassin", "black");
        // Grimtooth is refused while the assassin is not hidden.
        Assert.Contains("Grimtooth only works while hidden", World.Type("ro_cast grimtooth"));
        World.Type("ro_cast sonic_blow", "/wait 3");
        // Sonic Blow lands eight separate hits within three seconds.
        Assert.Equal(8, Hits(dummy));
    }

    [Fact]
    public void TwinKnivesComeInEveryKind()
    {
        // No Ready call is made here, since the test needs no dummy, only an assassin with an
        // empty bag.
        World.Dev("ro_setjob assassin", "ro_empty");
        Assert.Contains("Gave Primal Twinknives of Naught (quality 2)", World.Dev("ro_twinknives all 2"));
        // ro_twinknives all 2 is expected to give four items whose prefab names start with
        // RO_Twinknives.
        Assert.Equal(4, Me.GetInventory().GetAllItems().Count(i => i.m_dropPrefab.name.StartsWith("RO_Twinknives")));
    }

    [Fact]
    public void MammoniteSpendsCoinsAndBurdenSwingSweepsAround()
    {
        Character dummy = Ready("merchant", "swamp");
        int coins = Count("Coins");
        World.Type("ro_cast mammonite", "/wait 1.5");
        // Mammonite is paid in coins, so the bag holds fewer after the cast.
        Assert.True(Count("Coins") < coins);
        Assert.Equal(1, Hits(dummy));
        World.Type("ro_cast cart_revolution", "/wait 1.5");
        // The dummy's counter keeps adding up, so cart_revolution brings it to 2.
        Assert.Equal(2, Hits(dummy));
    }

    [Fact]
    public void HammerFallAndTheBlacksmithBuffs()
    {
        Character dummy = Ready("blacksmith", "swamp");
        World.Type("ro_cast hammer_fall", "/wait 1.6");
        Assert.Equal(1, Hits(dummy));
        // Each buff gets 1.1 seconds after its cast, and all three must be on the player at the
        // end; the Adrenaline Rush effect carries the RO_Acolyte_ prefix.
        World.Type("ro_cast adrenaline_rush", "/wait 1.1", "ro_cast weapon_perfection", "/wait 1.1", "ro_cast maximize_power", "/wait 1.1");
        Assert.True(Has(Me, "RO_Acolyte_adrenaline_rush") && Has(Me, "RO_Buff_weapon_perfection") && Has(Me, "RO_Buff_maximize_power"));
    }

    [Fact]
    public void ForgingFillsTheHeldWeaponsSlots()
    {
        Ready("blacksmith", "swamp");
        // ro_forge sets the held weapon's element and power, and each reply confirms what was set.
        Assert.Contains("element Fire", World.Dev("ro_forge element fire"));
        Assert.Contains("power +3% ATK", World.Dev("ro_forge power atk 3"));
        string screen = World.Type("ro_cast forging", "/screen");
        Assert.Contains("Forging Lv 5", screen);
    }

    [Fact]
    public void QuickSaleSellsFromTheBag()
    {
        Ready("merchant", "swamp");
        int coins = Count("Coins");
        string screen = World.Type("ro_cast item_appraisal", "/screen");
        Assert.Contains("Quick Sale", screen);
        // One Sell 1 click sells at once and raises the coins, unlike the whole-stack sale, which
        // needs a confirmation.
        World.Type("/click Sell 1  (20)");
        Assert.True(Count("Coins") > coins);
    }

    [Fact]
    public void EnlargeWeightLimitRaisesWhatAMerchantCarries()
    {
        World.Dev("ro_setjob merchant", "ro_learn enlarge_weight_limit 0");
        float carry = Me.GetMaxCarryWeight();
        World.Dev("ro_learn enlarge_weight_limit 10");
        // Carry weight rises by exactly Merchant.EnlargeWeight(10), and the next check shows that
        // value is above zero.
        Assert.Equal(carry + RagnarokJobs.SkillSystem.Merchant.EnlargeWeight(10), Me.GetMaxCarryWeight());
        Assert.True(Me.GetMaxCarryWeight() > carry);
    }

    [Fact]
    public void CastRefusesUnknownPassiveUnlearnedAndWrongWeapon()
    {
        Ready("swordman", "swamp");
        // ro_cast prints its usage both with no skill id and with an unknown one.
        Assert.Contains("Usage: ro_cast <skillId>", World.Type("ro_cast"));
        Assert.Contains("Usage: ro_cast <skillId>", World.Type("ro_cast no_such_skill"));
        Assert.Contains("Sword Mastery is passive", World.Type("ro_cast sword_mastery"));
        // A 5-point stamina pool cannot pay for Bash; 1000 then restores room for later casts.
        World.Dev("ro_max_stamina 5");
        Assert.Contains("Not enough stamina", World.Type("ro_cast bash"));
        World.Dev("ro_max_stamina 1000", "ro_learn bash 0");
        Assert.Contains("Bash not learned", World.Type("ro_cast bash"));
        World.Dev("ro_testjob archer");
        // After the switch to archer and two seconds' wait, Double Strafe is refused for want of a
        // bow.
        Assert.Contains("Double Strafe needs a bow", World.Type("/wait 2", "ro_cast double_strafe"));
        // ro_arrows takes an arrow kind and a count: an unknown kind is refused, and fire 10 gives
        // ten ArrowFire.
        Assert.Contains("No arrow or bolt called nothing", World.Dev("ro_arrows nothing"));
        Assert.Contains("Gave ArrowFire x10", World.Dev("ro_arrows fire 10"));
    }
}
