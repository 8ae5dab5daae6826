/*
 * Drives the game's own UI through World.Type commands (/click, /key, /type, /wait, /screen) and
 * dev console commands, then checks both what the screen shows and what is left in config entries,
 * the player and the world. The settings tests share InSettings, which saves every entry of two
 * config files as serialized text, opens the settings window from the main menu and puts
 * everything back in a finally block. The job-skill tests share Job and Done: Job leaves the
 * player alone at (-500, -500) with a chosen job and learned levels, and Done turns job bonuses
 * back on and returns him to (0, 0).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RagnarokJobs;
using RagnarokJobs.Jobs;
using RagnarokJobs.Ui;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using RagnarokJobs.SkillSystem;
using UnityEngine.UI;
using Xunit;

// The settings window from the main menu's button, the shrine put back at a boss's altar, the skill
// bar slots of the skill window, the jobs' passive skills and the windows no other test opens.
public class SettingsTests
{
    private static Player Me => Player.m_localPlayer;

    // The main menu, the mod's button clicked, the test run, and the menu and every setting put back.
    private static void InSettings(Action test)
    {
        // Read and discarded, as each entry point in these tests does before it touches the game.
        _ = World.StartLog;
        // Both the mod's config and the UI plugin's config, looked up through the BepInEx
        // chainloader, are covered, so that settings written to either during the test are put
        // back afterwards.
        var files = new[] { ModConfig.File, BepInEx.Bootstrap.Chainloader.PluginInfos["seneaL.valheim.ui"].Instance.Config };
        // ToList takes the snapshot now; if the query stayed lazy, the values would only be read
        // in the finally block, after the test had changed them.
        var saved = files.SelectMany(f => f.Select(kv => (kv.Value, kv.Value.GetSerializedValue()))).ToList();
        GameHost.StartMenu();
        try
        {
            World.Type("/wait 0.1", "/click Ragnarok RPG");
            test();
        }
        finally
        {
            // The cleanup sits in finally so that a failed assertion does not leave the window
            // open or a changed setting behind for later tests.
            SettingsWindow.Close();
            // Destroying the FejdStartup object removes the main menu that StartMenu brought up.
            UnityEngine.Object.Destroy(FejdStartup.instance.gameObject);
            // Esc in the settings also reaches the game's own menu, which the main menu would not have.
            if (Menu.IsVisible()) World.Type("/wait 0.1", "/key Escape");
            // Each entry gets back the text saved before the menu opened. For example, after
            // Recommended settings, Wood's stack size goes from 250 back to 50, which the reset
            // test checks once InSettings returns.
            foreach (var (entry, value) in saved)
                entry.SetSerializedValue(value);
            World.Type("/wait 0.1");
        }
    }

    /// <summary>
    /// Single throws when no row, or more than one row, is named Row_ plus the key, so a missing or
    /// duplicated row fails the calling test.
    /// </summary>
    private static Transform Row(string key) =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.name == "Row_" + key);

    // Clicks the button at that path in a setting's row, as the pointer does.
    private static string Click(string key, string path)
    {
        // The path is a slash path below the row, such as Control/More, Control/Key or Default.
        Engine.Click(Row(key).Find(path).GetComponent<Button>());
        World.Type("/wait 0.05");
        // The value is read back after a short wait through Shown. Shown takes the first non-empty
        // text under the row's Control that is not a < or > arrow: On or Off for a toggle, the
        // number for a stepper, and the chord for a binding.
        return Shown(key);
    }

    // The value the row shows.
    private static string Shown(string key) =>
        Row(key).Find("Control").GetComponentsInChildren<TMP_Text>().Select(t => t.text).FirstOrDefault(t => t.Length > 0 && t != "<" && t != ">");

    [Fact]
    public void TextTypedIntoASettingIsSavedToTheConfigFile()
    {
        InSettings(() =>
        {
            // Clicking the text (not set) focuses the empty folder field, and Return commits the
            // typed path, which must reach both the entry and the file on disk.
            World.Type("/click (not set)", "/type D:/RO", "/key Return");
            Assert.Equal("D:/RO", ModConfig.RoClientFolder.Value);
            Assert.Contains("RoClientFolder = D:/RO", System.IO.File.ReadAllText(ModConfig.File.ConfigFilePath));
        });
    }

    [Fact]
    public void MenuButtonOpensTheSettingsListingEveryEntryAndCloseShutsIt()
    {
        InSettings(() =>
        {
            Assert.True(SettingsWindow.IsOpen);
            string screen = World.Type("/screen");
            Assert.Contains("Ragnarok RPG settings", screen);
            Assert.Contains("Creature scaling  SERVER", screen);
            Assert.Contains("Skill window", screen);
            Assert.Contains("Point at a setting to read what it does.", screen);
            // Every entry of the mod's config but one gets a row, so the row count is the entry
            // count less one.
            Assert.Equal(ModConfig.File.Count() - 1, UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("Row_")));
            // Alt+K is the skill window binding as the row prints it.
            Assert.Equal("Alt+K", Shown("SkillWindow"));
            World.Type("/click Close");
            Assert.False(SettingsWindow.IsOpen);
            Assert.DoesNotContain("Ragnarok RPG settings", World.Type("/screen"));
            World.Type("/click Ragnarok RPG");
            Assert.True(SettingsWindow.IsOpen);
            World.Type("/key Escape");
            Assert.False(SettingsWindow.IsOpen);
        });
    }

    [Fact]
    public void RowsToggleStepAndBindTheirSettings()
    {
        InSettings(() =>
        {
            // Key hints start on, so one click turns them off and writes false to the file at
            // once.
            Assert.Equal("Off", Click("ShowKeyHints", "Control/Toggle"));
            Assert.False(ModConfig.ShowKeyHints.Value);
            Assert.Contains("ShowKeyHints = false", System.IO.File.ReadAllText(ModConfig.File.ConfigFilePath));
            // Stacks starts at 4, the value the reset test returns to. More shows 5, and four more
            // clicks would make 9, but the entry stops at 8.
            Assert.Equal("5", Click("Stacks", "Control/More"));
            foreach (int _ in Enumerable.Range(0, 4)) Click("Stacks", "Control/More");
            Assert.Equal(8, ModConfig.SkillStacks.Value);
            // One step up shows 1.5. Three steps down from there end at 0.1 instead of at or below
            // zero, and the float entry holds that value.
            Assert.Equal("1.5", Click("JobExpRate", "Control/More"));
            Click("JobExpRate", "Control/Less");
            Click("JobExpRate", "Control/Less");
            Assert.Equal("0.1", Click("JobExpRate", "Control/Less"));
            Assert.Equal(0.1f, ModConfig.JobExpRate.Value);
            // The Key button puts the row into capture mode. The next chord, LeftAlt+J, becomes
            // the binding: it shows as Alt+J and the entry holds the matching KeyboardShortcut.
            Assert.Equal("Press a key… (Esc: cancel)", Click("SkillWindow", "Control/Key"));
            World.Type("/key LeftAlt+J");
            Assert.Equal("Alt+J", Shown("SkillWindow"));
            Assert.Equal(new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt).ToString(), ModConfig.SkillWindowKey.Value.ToString());
            Click("StatusWindow", "Control/Key");
            // Escape during capture cancels only the capture: the window stays open and the old
            // Alt+A binding is kept.
            World.Type("/key Escape");
            Assert.True(SettingsWindow.IsOpen);
            Assert.Equal("Alt+A", Shown("StatusWindow"));
            // The Default button restores On and then hides itself, because the value now matches
            // the default.
            Assert.Equal("On", Click("ShowKeyHints", "Default"));
            Assert.True(ModConfig.ShowKeyHints.Value);
            Assert.False(Row("ShowKeyHints").Find("Default").gameObject.activeSelf);
        });
    }

    [Fact]
    public void ResetAllAndRecommendedTakeASecondClick()
    {
        InSettings(() =>
        {
            // Stacks goes from 4 to 5 so that the reset has something to undo.
            Click("Stacks", "Control/More");
            // The first click only arms the button and relabels it Click again to reset all;
            // nothing changes yet, so Stacks is still 5.
            World.Type("/click Reset all to defaults");
            Assert.Equal(5, ModConfig.SkillStacks.Value);
            World.Type("/click Click again to reset all");
            Assert.Equal(4, ModConfig.SkillStacks.Value);
            Assert.Equal("4", Shown("Stacks"));
            // Recommended settings also takes two clicks; after the first one, StackSizeMultiplier
            // is still 1.
            World.Type("/click Recommended settings");
            Assert.Equal(1, ModConfig.StackSizeMultiplier.Value);
            // The confirmation reports how many settings changed. After it, StackSizeMultiplier
            // shows 5 and camera shake shows Off.
            string said = World.Type("/click Click again to apply", "/screen");
            Assert.Matches(@"Applied: \d+ setting\(s\) changed", said);
            Assert.Equal("5", Shown("StackSizeMultiplier"));
            Assert.Equal("Off", Shown("CameraShake"));
            // The multiplier reaches live item data: Wood's 50 per stack times 5 gives 250.
            Assert.Equal(250, ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        });
        // Outside InSettings the saved values are back, so Wood's stack size is 50 again.
        Assert.Equal(50, ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
    }

    /// <summary>
    /// The comparison is strict, so a shrine exactly range away is not counted.
    /// </summary>
    private static JobAltarInteract[] ShrinesNear(Vector3 p, float range) =>
        UnityEngine.Object.FindObjectsOfType<JobAltarInteract>().Where(a => Vector3.Distance(a.transform.position, p) < range).ToArray();

    // Walking up to a beaten boss's altar puts back its missing shrine, once, toward the player.
    [Fact]
    public void MissingShrineComesBackAtABeatenBossesAltar()
    {
        _ = World.StartLog;
        // Both defeat keys are saved so that the finally block can restore the world as it was.
        bool eikthyr = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"), moder = ZoneSystem.instance.GetGlobalKey("defeated_dragon");
        Vector3 home = Me.transform.position;
        var made = new List<GameObject>();
        try
        {
            // Both defeats are undone, so no shrine is due at either altar until the loop beats
            // that boss.
            World.Dev("ro_defeat eikthyr undo", "ro_defeat moder undo");
            // Each tuple holds the altar prefab, the boss for ro_defeat, the shrine's name prefix,
            // the expected distance from the altar, and one coordinate used for both x and z. This
            // puts the altars at (300, 300) and (400, 400).
            foreach (var (altar, boss, shrine, distance, x) in new[] { ("offeraltar_deer", "eikthyr", "RO_JobShrine", 7f, 300f), ("offeraltar_dragon", "moder", "RO_ValkyrieShrine", 12f, 400f) })
            {
                // The altar stands on the ground height sampled at (x, x), and the player stands 5
                // units south of it, having walked up.
                Vector3 at = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, x)), x);
                Me.transform.position = at + Vector3.forward * -5f;
                GameObject bowl = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(altar), at, Quaternion.identity);
                made.Add(bowl);
                // With the boss unbeaten, 3.5 seconds pass with no shrine within 40 units.
                World.Type("/wait 3.5");
                Assert.Empty(ShrinesNear(at, 40f));
                // After the defeat, two more waits pass, and then exactly one shrine must stand
                // within 40 units.
                World.Dev("ro_defeat " + boss, "/wait 3.5", "/wait 3.5");
                JobAltarInteract put = Assert.Single(ShrinesNear(at, 40f));
                made.Add(put.gameObject);
                // Instantiated objects carry a (Clone) suffix, so only the start of the name is
                // compared.
                Assert.StartsWith(shrine, put.name);
                // Precision 1 rounds both values to one decimal place, so with 7 expected,
                // distances from about 6.95 up to 7.05 pass.
                Assert.Equal(distance, Vector3.Distance(put.transform.position, at), 1);
                // The player steps back 30 units and the shrine is destroyed; the wait then shows
                // that it is not put back a second time.
                Me.transform.position = at + Vector3.forward * -30f;
                UnityEngine.Object.Destroy(put.gameObject);
                World.Type("/wait 3.5");
                Assert.Empty(ShrinesNear(at, 40f));
            }
        }
        finally
        {
            // The implicit bool test skips objects that are already gone, such as the shrines
            // destroyed inside the loop.
            foreach (GameObject go in made) if (go) UnityEngine.Object.Destroy(go);
            // Both defeats are undone first, and each is set again only if it held before the
            // test.
            World.Dev("ro_defeat eikthyr undo", "ro_defeat moder undo");
            if (eikthyr) World.Dev("ro_defeat eikthyr");
            if (moder) World.Dev("ro_defeat moder");
            Me.transform.position = home;
        }
    }

    /// <summary>
    /// Bar indexes count from 0 while the slot buttons are named from 1, so the button labelled 3
    /// fills OnBar(2). This returns null for an empty slot.
    /// </summary>
    private static string OnBar(int slot) => SkillBar.Get(Me, 1, slot)?.Id;

    private static GameObject Slot(int n) =>
        UnityEngine.Object.FindObjectsOfType<ClickHandler>().Single(c => c.name == "Slot" + n).gameObject;

    // A drag from one skill bar slot, dropped on another or (none) off the bar.
    private static void Drag(int from, int? to)
    {
        // One PointerEventData travels through begin, drag, drop and end, in the event system's
        // order. With no target, no drop is sent and the skill leaves the bar.
        var e = new PointerEventData { dragging = true };
        Slot(from).GetComponent<DragHandler>().OnBeginDrag(e);
        Slot(from).GetComponent<DragHandler>().OnDrag(e);
        if (to != null) Slot(to.Value).GetComponent<DropHandler>().OnDrop(e);
        Slot(from).GetComponent<DragHandler>().OnEndDrag(e);
        World.Type("/wait 0.1");
    }

    [Fact]
    public void SkillWindowSlotsTakeTheSelectedSkillByClickOrDrag()
    {
        _ = World.StartLog;
        RagnarokJobs.Windows.CloseAll();
        if (Menu.IsVisible()) World.Type("/wait 0.1", "/key Escape");
        // A clean swordman at level 10 with Bash learned at level 1 and Magnum Break not learned.
        World.Dev("ro_resetall confirm", "ro_setjob swordman", "ro_setlevel 10", "ro_learn bash 1");
        // All eight slots of the bar are emptied, so each assertion sees only what this test
        // placed.
        for (int i = 0; i < 8; i++) SkillBar.Set(Me, 1, i, null);
        try
        {
            // Alt+K opens the skill window. Selecting Bash and clicking button 3 puts it at index
            // 2.
            World.Type("/key LeftAlt+K", "/click I", "/click Bash", "/click 3");
            Assert.Equal("bash", OnBar(2));
            // With Bash still selected, clicking another button moves it there, because a skill
            // holds one slot only; index 2 empties.
            World.Type("/click 5");
            Assert.Null(OnBar(2));
            Assert.Equal("bash", OnBar(4));
            // Dragging from button 5 to button 1 moves Bash from index 4 to index 0.
            Drag(5, 1);
            Assert.Equal("bash", OnBar(0));
            Assert.Null(OnBar(4));
            // Dropped off the bar, the dragged skill is removed.
            Drag(1, null);
            Assert.Null(OnBar(0));
            // Button 2 takes Bash again, and a right click on it then clears index 1.
            World.Type("/click 2");
            Slot(2).GetComponent<ClickHandler>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
            Assert.Null(OnBar(1));
            // A passive skill and an unlearned one are refused with a message and leave index 3
            // empty.
            Assert.Contains("Sword Mastery is passive", World.Type("/click Sword Mastery  passive", "/click 4"));
            Assert.Contains("Learn Magnum Break first", World.Type("/click Magnum Break", "/click 4"));
            Assert.Null(OnBar(3));
        }
        finally
        {
            RagnarokJobs.Windows.CloseAll();
        }
    }

    /// <summary>
    /// The ground height is sampled at (x, z) and used as y.
    /// </summary>
    private static Vector3 Ground(float x, float z) => new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);

    // A job with every skill at its top level and no job bonus, alone and unhurt away from the spawn
    // point, no window open and nothing in the bag but its gear.
    private static void Job(string job, params string[] lines)
    {
        World.Calm();
        Me.m_isDead = false;
        Me.transform.position = Ground(-500f, -500f);
        // ToList copies the list first, so destroying characters does not change the list being
        // walked.
        foreach (Character c in Character.GetAllCharacters().Where(c => c != Me).ToList()) ZNetScene.instance.Destroy(c.gameObject);
        // The caller's lines run after the fixed ones, so their ro_learn levels override the top
        // levels that ro_testjob sets.
        World.Dev(new[] { "ro_empty all", "ro_testjob " + job, "ro_job_bonus off", "ro_clear_buffs" }.Concat(lines).ToArray());
        // Status effects go and health is filled last, once the job has set its own maximum.
        Me.GetSEMan().RemoveAllStatusEffects();
        Me.SetHealth(Me.GetMaxHealth());
    }

    // Job bonuses back on, healed, at the spawn point.
    private static void Done()
    {
        // Undoes the ro_job_bonus off that Job sets.
        World.Dev("ro_job_bonus on", "ro_heal");
        Me.transform.position = Ground(0f, 0f);
    }

    // The status window opened, read, and closed.
    private static string Status()
    {
        RagnarokJobs.Ui.StatusWindow.Open();
        World.Type("/wait 0.1");
        // The window opens on the page it showed last; its Status tab brings that page to the front.
        Engine.Click(UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.name == "TabStatus"));
        string screen = World.Type("/wait 0.6", "/screen");
        RagnarokJobs.Windows.CloseAll();
        return screen;
    }

    [Fact]
    public void WeaponMasteriesRaiseTheAttackOfTheirWeaponsOnly()
    {
        try
        {
            // With Sword Mastery 0 and the iron sword from the swamp set, the weapon line names it
            // and no passive bonus line appears.
            Job("swordman", "ro_weapon_swamp", "ro_learn sword_mastery 0");
            string plain = Status();
            Assert.Contains("WeaponSwordIron", plain);
            Assert.DoesNotContain("Passive bonus", plain);
            World.Dev("ro_learn sword_mastery 10");
            Assert.Contains("Passive bonus+25%", Status());
            // Sword Mastery stays at 10, yet the two-handed sword with Two-Hand Mastery 0 shows no
            // bonus, so the sword bonus does not carry over.
            Me.EquipItem(Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "THSwordKrom"));
            World.Dev("ro_learn two_hand_mastery 0");
            string other = Status();
            Assert.Contains("WeaponTHSwordKrom", other);
            Assert.DoesNotContain("Passive bonus", other);
        }
        finally
        {
            Done();
        }
    }

    [Fact]
    public void IncreaseHpRecoveryHealsOnTheTenSecondTickStandingStill()
    {
        try
        {
            // Level 10 runs first and level 0 runs after it as the control.
            var healed = new Dictionary<int, float>();
            var max = new Dictionary<int, float>();
            foreach (int lv in new[] { 10, 0 })
            {
                Job("swordman", "ro_learn inc_hp_recovery " + lv);
                Me.SetHealth(10f);
                // The regen timer is set half a second short of the ten-second tick, so the
                // 0.7-second wait spans exactly one tick.
                Me.m_foodRegenTimer = 9.5f;
                World.Type("/wait 0.7");
                healed[lv] = Me.GetHealth() - 10f;
                // Max health is kept for each run because the 2% share depends on it.
                max[lv] = Me.GetMaxHealth();
            }
            // Lv 10: 5 + 2% of max health, with no food eaten.
            Assert.Equal(5f + 0.02f * max[10], healed[10], 1);
            // With no food eaten, level 0 heals nothing, so the level 10 heal comes from the skill
            // alone.
            Assert.Equal(0f, healed[0]);
        }
        finally
        {
            Done();
        }
    }

    private static void Wield(string prefab) =>
        Me.EquipItem(Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab));

    [Fact]
    public void IncreaseSpRecoveryDoublesTheEitrRegen()
    {
        try
        {
            var gain = new Dictionary<int, float>();
            foreach (int lv in new[] { 10, 0 })
            {
                Job("mage", "ro_learn inc_sp_recovery " + lv);
                // The staff is equipped and 1.1 seconds pass before all eitr is spent; regen is
                // then measured over 2 seconds from empty.
                Wield("RO_StaffGreydwarf");
                World.Type("/wait 1.1");
                Me.UseEitr(Me.GetEitr());
                World.Type("/wait 2");
                gain[lv] = Me.GetEitr();
            }
            // Without a positive gain at level 0, the ratio below would divide by zero.
            Assert.True(gain[0] > 0f);
            // Level 10 regains twice what level 0 does, to one decimal place, so ratios from 1.95
            // up to 2.05 pass.
            Assert.Equal(2f, gain[10] / gain[0], 1);
        }
        finally
        {
            Done();
        }
    }

    [Fact]
    public void HumbleSquireCarriesMoreAndCavalierMasteryRunsCheaper()
    {
        try
        {
            Job("knight", "ro_learn peco_ride 0", "ro_learn cavalier_mastery 0");
            float carry = Me.GetMaxCarryWeight(), drain = 10f;
            // The baseline carry weight and run drain are taken with both skills at 0;
            // ModifyRunStaminaDrain changes drain in place.
            Me.GetSEMan().ModifyRunStaminaDrain(10f, ref drain, Vector3.forward);
            World.Dev("ro_learn peco_ride 1", "ro_learn cavalier_mastery 5");
            // Peco Ride 1 adds exactly 100 carry weight.
            Assert.Equal(carry + 100f, Me.GetMaxCarryWeight());
            float cut = 10f;
            Me.GetSEMan().ModifyRunStaminaDrain(10f, ref cut, Vector3.forward);
            // Cavalier Mastery 5 leaves 60% of the baseline drain, compared to two decimals; for
            // example, a baseline of 10 would become 6.
            Assert.Equal(drain * 0.6f, cut, 2);
        }
        finally
        {
            Done();
        }
    }

    [Fact]
    public void DivineProtectionShieldsAnAcolyteFromTheUndeadOnly()
    {
        var lost = new Dictionary<string, float>();
        try
        {
            // There are four runs, each after a fresh Job so health and buffs are reset, with
            // results stored under keys such as Skeleton10.
            foreach (string lv in new[] { "0", "10" })
                foreach (string foe in new[] { "Skeleton", "Boar" })
                {
                    Job("acolyte", "ro_learn divine_protection " + lv);
                    // The foe spawns 30 units ahead only so the hit can name it as the attacker;
                    // the 10 blunt damage is applied directly.
                    GameObject attacker = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(foe), Me.transform.position + Vector3.forward * 30f, Quaternion.identity);
                    float before = Me.GetHealth();
                    var hit = new HitData();
                    hit.m_damage.m_blunt = 10f;
                    hit.SetAttacker(attacker.GetComponent<Character>());
                    Me.Damage(hit);
                    lost[foe + lv] = before - Me.GetHealth();
                    ZNetScene.instance.Destroy(attacker);
                }
            // A positive loss at level 0 keeps the 80% comparison from passing as 0 equals 0.
            Assert.True(lost["Skeleton0"] > 0f);
            // At level 10 the Skeleton's hit costs 80% of the level 0 loss, while the Boar's loss
            // stays the same.
            Assert.Equal(lost["Skeleton0"] * 0.8f, lost["Skeleton10"], 1);
            Assert.Equal(lost["Boar0"], lost["Boar10"], 1);
        }
        finally
        {
            Done();
        }
    }

    /// <summary>
    /// Items with no drop prefab are skipped, and stacks are summed, so several stacks of one
    /// prefab count together.
    /// </summary>
    private static int Count(string prefab) =>
        Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    // Quick Sale lists the bag, says why what can't be sold stays, and sells a whole stack only on a second click.
    [Fact]
    public void QuickSaleSellsAWholeStackOnlyOnTheSecondClick()
    {
        Job("merchant", "ro_learn item_appraisal 10");
        // ro_nocd is a toggle, so its state is saved, switched on only if it was off, and switched
        // back in the finally block.
        bool nocd = SkillCaster.DevNoCooldown;
        try
        {
            if (!nocd) World.Dev("ro_nocd");
            Me.GetInventory().AddItem("Wood", 40, 1, 0, 0L, "");
            string screen = World.Type("/wait 1", "ro_cast item_appraisal", "/screen");
            // Carriage returns are removed so that the two-line reason for keeping the job axe
            // matches with any line ending.
            Assert.Contains("Merchant's Axe\na job weapon", screen.Replace("\r", ""));
            int coins = Count("Coins");
            // The first click on All (40) only asks for confirmation, so all 40 Wood stay.
            World.Type("/click All  (40)");
            Assert.Equal(40, Count("Wood"));
            World.Type("/click Confirm?");
            Assert.Equal(0, Count("Wood"));
            // Selling the 40 Wood brings exactly 40 coins, one per piece.
            Assert.Equal(coins + 40, Count("Coins"));
            World.Type("/click X");
            Assert.False(AppraisalWindow.IsOpen);
        }
        finally
        {
            RagnarokJobs.Windows.CloseAll();
            Done();
            if (!nocd) World.Dev("ro_nocd");
        }
    }
}
