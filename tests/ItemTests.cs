/*
 * Each test sends console commands and key, click, drag and type steps through World.Dev,
 * World.Type, Engine.Click and Host.Click, then reads the printed text, the gear the player wears,
 * the inventory and objects in the scene. Most tests begin with Fresh, which puts the player alive
 * at the origin with an empty inventory and the job the test asks for. Place spawns a prefab 3 m
 * in front of the player to act as a forge, chest, cooking station or drop. There is no Dispose
 * here, so tests that change shared state undo it in finally blocks: loot filter entries, config
 * values, placed pieces and weather.
 */
using System.IO;
using System.Linq;
using RagnarokJobs.Ui;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Item and QoL commands and windows: gear commands, heal/repair/empty, the Adventurer's Pack, loot filter,
// build materials, auto-cook, repair all, settings, stack sizes, trinkets, the raincoat, crafting, music and the dumps.
public class ItemTests
{
    private static Player Me => Player.m_localPlayer;

    /// <summary>
    /// Looks only at equipped items and matches the name of the drop prefab; returns null when
    /// nothing matches.
    /// </summary>
    private static ItemDrop.ItemData Worn(string prefab) =>
        Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped && i.m_dropPrefab && i.m_dropPrefab.name == prefab);

    /// <summary>
    /// Like Worn, but it also counts items that are carried and not worn.
    /// </summary>
    private static bool Has(string prefab) =>
        Me.GetInventory().GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);

    // A fresh start: alive at the spawn point with no creature about, empty-handed, with the job asked for.
    private static void Fresh(string job)
    {
        _ = World.StartLog;
        // Clears the dead flag before health is set, so a player left dead by an earlier test
        // starts alive.
        Me.m_isDead = false;
        Me.SetHealth(Me.GetMaxHealth());
        Me.transform.position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
        // The inventory is emptied both before and after the job change, so anything the job
        // change hands out is removed too.
        World.Dev("ro_empty all", "ro_setjob " + job, "ro_empty all", "ro_heal", "/wait 0.5");
    }

    // Builds a vanilla piece (or drops an item) 3 m ahead, as the hammer would.
    private static GameObject Place(string prefab)
    {
        Transform t = Me.transform;
        // Appears at the player's height, 3 m along their facing; loose items have no Piece, so ?.
        // skips the creator call for them.
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), t.position + t.forward * 3f, Quaternion.identity);
        go.GetComponent<Piece>()?.SetCreator(Me.GetPlayerID());
        return go;
    }

    [Fact]
    public void ArmorCommandGivesAndWearsTheSetClampedToItsQuality()
    {
        Fresh("swordman");
        string said = World.Dev("ro_armor_meadow");
        Assert.Contains("Leather set (meadow)", said);
        // The meadow set comes at quality 3; below, an asked quality of 9 is clamped to the
        // flametal helmet's 4, and 0 is raised to 1.
        Assert.Equal(3, Worn("ArmorLeatherChest").m_quality);
        Assert.NotNull(Worn("CapeDeerHide"));
        World.Dev("ro_armor_ash 9");
        Assert.Equal(4, Worn("HelmetFlametal").m_quality);
        World.Dev("ro_armor_plains 0");
        Assert.Equal(1, Worn("ArmorPaddedCuirass").m_quality);
    }

    [Fact]
    public void WeaponCommandWieldsTheJobsBiomeWeapon()
    {
        Fresh("novice");
        // A novice is refused outright, and a job without a weapon for that biome says so.
        Assert.Contains("Novices have no job weapons", World.Dev("ro_weapon_black"));
        Fresh("mage");
        Assert.Contains("Mage has no meadow weapon", World.Dev("ro_weapon_meadow"));
        Fresh("archer");
        // The archer gets a quality 2 bow equipped along with 100 bronze arrows.
        Assert.Contains("BowFineWood q2", World.Dev("ro_weapon_black 2"));
        Assert.NotNull(Worn("BowFineWood"));
        Assert.Equal(100, Me.GetInventory().CountItems("$item_arrowbronze"));
    }

    [Fact]
    public void WeaponsCommandGivesEveryWeaponOfTheJob()
    {
        Fresh("thief");
        string said = World.Dev("ro_weapons");
        Assert.Contains("Thief weapons, weakest first", said);
        // The thief's list runs from silver knives to Skoll and Hati and holds no sword from
        // another job.
        Assert.True(Has("KnifeSilver") && Has("KnifeSkollAndHati"));
        Assert.False(Has("SwordIron"));
    }

    [Fact]
    public void FullsetGivesArmourAndWeaponOrTheUsage()
    {
        Fresh("swordman");
        // Both a missing biome and an unknown one print the usage.
        Assert.Contains("Usage: ro_fullset", World.Dev("ro_fullset"));
        Assert.Contains("Usage: ro_fullset", World.Dev("ro_fullset lava"));
        World.Dev("ro_fullset mountain");
        Assert.NotNull(Worn("ArmorWolfChest"));
        Assert.NotNull(Worn("SwordSilver"));
    }

    [Fact]
    public void FeastDropsFeastsAndClearDropsTakesThemAway()
    {
        Fresh("novice");
        World.Dev("ro_clear_drops 0");
        Assert.Contains("Dropped FeastAshlands", World.Dev("ro_feast"));
        // ro_feast leaves exactly three Feast drops, and the default 50 m clear removes all three.
        Assert.Equal(3, Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith("Feast")));
        Assert.Contains("Removed 3 dropped item(s) within 50 m", World.Dev("ro_clear_drops"));
        Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("Feast"));
    }

    [Fact]
    public void EmptyKeepsWornItemsUnlessAll()
    {
        Fresh("swordman");
        World.Dev("ro_armor_meadow");
        Me.GetInventory().AddItem("Wood", 20, 1, 0, 0L, "");
        // With the meadow set worn, only the added Wood stack counts as removed.
        Assert.Contains("Removed 1 stacks from your inventory (worn items kept)", World.Dev("ro_empty"));
        Assert.NotNull(Worn("ArmorLeatherChest"));
        // The chest form needs an open container.
        Assert.Contains("Open a chest first", World.Dev("ro_empty chest"));
        World.Dev("ro_empty all");
        Assert.Empty(Me.GetInventory().GetAllItems());
    }

    [Fact]
    public void RepairAndHealFillDurabilityAndHealth()
    {
        Fresh("swordman");
        World.Dev("ro_armor_meadow");
        // Durability 5 on a single piece means exactly one item needs repair.
        Worn("ArmorLeatherChest").m_durability = 5f;
        Assert.Contains("Repaired 1 item(s)", World.Dev("ro_repair"));
        Assert.Equal(Worn("ArmorLeatherChest").GetMaxDurability(), Worn("ArmorLeatherChest").m_durability);
        Assert.Contains("Nothing needs repairing", World.Dev("ro_repair"));
        Me.SetHealth(3f);
        // Drains all stamina, so the heal has to refill stamina as well as health.
        Me.UseStamina(Me.GetStamina());
        Assert.Contains("Healed", World.Dev("ro_heal"));
        Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
        Assert.Equal(Me.GetMaxStamina(), Me.GetStamina());
    }

    [Fact]
    public void MaxStatCommandsSetAndRestoreTheCap()
    {
        Fresh("novice");
        // Both caps are switched off first, so normal is the uncapped value that off has to
        // restore.
        World.Dev("ro_max_stamina off", "ro_max_eitr off");
        float normal = Me.GetMaxStamina();
        Assert.Contains("Max stamina set to 321", World.Dev("ro_max_stamina 321"));
        Assert.Equal(321f, Me.GetMaxStamina());
        Assert.Contains("Max eitr set to 77", World.Dev("ro_max_eitr 77"));
        Assert.Equal(77f, Me.GetMaxEitr());
        // A negative number and a non-numeric value are both rejected with the usage.
        Assert.Contains("Usage: ro_max_eitr", World.Dev("ro_max_eitr -5"));
        Assert.Contains("Usage: ro_max_stamina", World.Dev("ro_max_stamina lots"));
        // The two commands share one log, and only the stamina message is checked in it.
        Assert.Contains("Max stamina back to normal", World.Dev("ro_max_stamina off", "ro_max_eitr 0"));
        Assert.Equal(normal, Me.GetMaxStamina());
    }

    [Fact]
    public void AdventurersPackOpensAContainerOfItsLevel()
    {
        Fresh("merchant");
        // Level 3 of the pack must give a 4 by 3 grid of 12 slots; the cast's log becomes the
        // failure message if the inventory did not open.
        string cast = World.Dev("ro_learn adventurers_pack 3", "/wait 1", "ro_cast adventurers_pack");
        Assert.True(InventoryGui.IsVisible(), cast);
        string said = World.Dev("ro_packdebug");
        Assert.Contains("inv Adventurer's Pack  0/120 4x3", said);
        Assert.Contains("grid 4x3 elements 12", said);
        World.Type("/key Escape");
        Assert.False(InventoryGui.IsVisible());
        // Escape closes the inventory, and the pack's container is released with it.
        Assert.Contains("container none", World.Dev("ro_packdebug"));
    }

    [Fact]
    public void RepairAllAtTheForgeRepairsEveryWornItemItCan()
    {
        Fresh("swordman");
        World.Dev("ro_armor_meadow");
        // The forge is destroyed in finally, so it is gone even when an assert fails.
        GameObject forge = Place("forge");
        try
        {
            // The 3.5 s wait gives the forge time to open the inventory window.
            World.Type("/walk forge", "/use forge", "/wait 3.5");
            Assert.True(InventoryGui.IsVisible());
            Worn("ArmorLeatherChest").m_durability = 1f;
            Worn("HelmetLeather").m_durability = 2f;
            Worn("CapeDeerHide").m_durability = 3f;
            // Durabilities are lowered after the window is open; only chest and helmet are
            // repaired, and the deer-hide cape stays at 3.
            Assert.Contains("Repaired 2 items", World.Type("/click Repair all"));
            Assert.Equal(Worn("HelmetLeather").GetMaxDurability(), Worn("HelmetLeather").m_durability);
            Assert.Equal(Worn("ArmorLeatherChest").GetMaxDurability(), Worn("ArmorLeatherChest").m_durability);
            Assert.Equal(3f, Worn("CapeDeerHide").m_durability);
        }
        finally
        {
            World.Type("/key Escape");
            Object.Destroy(forge);
        }
    }

    [Fact]
    public void BuildMaterialsWindowTakesAKnownPiecesMaterialsFromAChest()
    {
        Fresh("novice");
        // 30 stone, one hard antler and 5 resin are carried, then all of it is dragged into the
        // chest.
        Me.GetInventory().AddItem("Stone", 30, 1, 0, 0L, "");
        Me.GetInventory().AddItem("HardAntler", 1, 1, 0, 0L, "");
        Me.GetInventory().AddItem("Resin", 5, 1, 0, 0L, "");
        GameObject chest = Place("piece_chest_wood");
        try
        {
            Inventory stock = chest.GetComponent<Container>().GetInventory();
            World.Type("/walk piece_chest_wood", "/use piece_chest_wood", "/drag Stone to chest", "/drag HardAntler to chest", "/drag Resin 5 to chest", "/key Escape");
            Assert.Equal(30, stock.CountItems("$item_stone"));
            World.Type("/key LeftAlt+B");
            Assert.True(BuildMaterialsWindow.IsOpen);
            string screen = World.Type("/click Job Altar", "/screen");
            Assert.Contains("Job Altar", screen);
            // For the Job Altar the window counts stone carried (0) and stone in chests (30).
            Assert.Contains("carrying 0 · chests 30", screen);
            World.Type("/click Take");
            // Take brings 20 stone over, leaving 10 in the chest, and also brings back all 5
            // resin.
            Assert.Equal(20, Me.GetInventory().CountItems("$item_stone"));
            Assert.Equal(10, stock.CountItems("$item_stone"));
            Assert.Equal(5, Me.GetInventory().CountItems("$item_resin"));
        }
        finally
        {
            // The hotkey toggles the window, so this press closes it.
            World.Type("/key LeftAlt+B");
            Object.Destroy(chest);
        }
        Assert.False(BuildMaterialsWindow.IsOpen);
    }

    [Fact]
    public void LootFilterWindowTurnsTheFilterOffAndOn()
    {
        World.Type("/key LeftAlt+L");
        Assert.Contains("Filter: On", World.Type("/screen"));
        // The button's label flips between On and Off; it is switched back on before the window
        // closes, so the filter stays on for later tests.
        World.Type("/click Filter: On");
        Assert.Contains("Filter: Off", World.Type("/screen"));
        World.Type("/click Filter: Off", "/key LeftAlt+L");
        Assert.DoesNotContain("Filter: On", World.Type("/screen"));
    }

    // The pad (JoystickButton13 D-pad down, 0 A, 1 B): focus moves down from the first switch to the boss-drops
    // switch, one of three named alike, and stays there for a second A.
    [Fact]
    public void LootFilterPadMovesToASwitchAndATogglesIt()
    {
        World.Calm();
        World.Type("/key LeftAlt+L", "/wait 0.1", "/key JoystickButton13", "/key JoystickButton0");
        string screen = World.Type("/screen");
        // After the first A the boss-drops switch still reads As listed and the main filter is
        // untouched; the second A changes it to Always.
        Assert.Contains("Boss drops: As listed", screen);
        Assert.Contains("Filter: On", screen);
        World.Type("/key JoystickButton0");
        Assert.Contains("Boss drops: Always", World.Type("/screen"));
        // B and then LeftShift must leave the window closed.
        World.Type("/key JoystickButton1", "/wait 0.5", "/key LeftShift");
        Assert.False(LootFilterWindow.IsOpen);
    }

    // The item cells of the loot filter's picker, each read by the name its hover shows.
    private static string[] Picked() => Object.FindObjectsOfType<LootFilterHover>().Where(h => h.name == "Item").Select(h =>
    {
        // A hover with a null event fills the hint with the cell's item name, which is then read
        // back.
        h.OnPointerEnter(null);
        return LootFilterWindow.Panel.Find("Hint/Text").GetComponent<TMPro.TMP_Text>().text;
    }).ToArray();

    [Fact]
    public void LootFilterSearchTypedLeavesOnlyTheMatchingItems()
    {
        Fresh("novice");
        foreach (string m in new[] { "FeastMeadows", "Wood" })
            Me.GetInventory().AddItem(m, 1, 1, 0, 0L, "");
        // The two items were carried once and are now removed, so the inventory is empty while the
        // picker must still list them.
        Me.GetInventory().RemoveAll();
        try
        {
            World.Type("/key LeftAlt+L", "/click Add");
            Assert.Contains("Wood", Picked());
            World.Type("/click Search items...", "/type feast");
            Assert.Contains("FeastMeadows", Picked());
            // After typing feast, every name left must contain it, ignoring case.
            Assert.All(Picked(), n => Assert.Contains("feast", n, System.StringComparison.OrdinalIgnoreCase));
            // Backspace turns feast into feas, and x makes it feasx, which matches no item.
            World.Type("/key Backspace", "/type x");
            Assert.Empty(Picked());
        }
        finally
        {
            World.Type("/click Done", "/key LeftAlt+L");
        }
        Assert.False(LootFilterWindow.IsOpen);
    }

    // Whether a fresh drop of that item gets a map mark.
    private static bool Marked(string prefab)
    {
        GameObject drop = Place(prefab);
        // Waits 1.5 s for the mark to appear and another 1.5 s after destroying the drop, so calls
        // do not see each other's pins; a pin counts when it lies within 0.5 m of the drop.
        World.Type("/wait 1.5");
        bool marked = Minimap.instance.m_pins.Any(p => p.m_icon && Vector3.Distance(p.m_pos, drop.transform.position) < 0.5f);
        Object.Destroy(drop);
        World.Type("/wait 1.5");
        return marked;
    }

    [Fact]
    public void RareBelowPercentTypedDecidesWhichDropsAreMarked()
    {
        Fresh("novice");
        try
        {
            // Wolf meat drops 5 % of the time, coal 50 %.
            World.Type("/key LeftAlt+L", "/click off", "/type 5", "/key Return", "/key LeftAlt+L");
            // With the threshold at 5 the 5 % wolf meat is marked and the 50 % coal is not; once 0
            // is typed, coal is marked too.
            Assert.True(Marked("WolfMeat"));
            Assert.False(Marked("Coal"));
            World.Type("/key LeftAlt+L", "/click 5", "/type 0", "/key LeftAlt+L");
            Assert.True(Marked("Coal"));
        }
        finally
        {
            // Set back directly in code, so the typed threshold does not carry into later tests.
            RagnarokJobs.Items.LootFilter.RareBelow = 0f;
        }
    }

    [Fact]
    public void RareDropGetsAMapMarkUntilPickedUp()
    {
        Fresh("novice");
        // Putting Crystal in the very rare group earns its drop a pin; finally sets it back to
        // Normal.
        RagnarokJobs.Items.LootFilter.Set("Crystal", RagnarokJobs.Items.LootFilter.Group.VeryRare);
        GameObject drop = Place("Crystal");
        try
        {
            World.Type("/wait 1.5");
            Minimap.PinData pin = Minimap.instance.m_pins.FirstOrDefault(p => p.m_icon && Vector3.Distance(p.m_pos, drop.transform.position) < 0.5f);
            Assert.NotNull(pin);
            Object.Destroy(drop);
            World.Type("/wait 1.5");
            // The same pin must leave the minimap once the drop is gone.
            Assert.DoesNotContain(pin, Minimap.instance.m_pins);
        }
        finally
        {
            RagnarokJobs.Items.LootFilter.Set("Crystal", RagnarokJobs.Items.LootFilter.Group.Normal);
        }
    }

    [Fact]
    public void AutoPickupLeavesWhatTheLootFilterIgnores()
    {
        Fresh("novice");
        // A single spawn lands 2 m ahead of the chest, right at the 2 m reach: face straight ahead from the origin.
        Me.transform.rotation = Quaternion.identity;
        World.Dev("spawn Stone 1 1 p", "/key LeftAlt+L", "/click Add");
        // The picker's cells are icons: the Stone cell is the one showing Stone's icon.
        Sprite icon = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.GetIcon();
        // Single throws unless exactly one cell shows Stone's icon; clicking that cell changes
        // Stone's entry in the filter.
        Engine.Click(Object.FindObjectsOfType<Button>().Single(b => b.name == "Item" && b.transform.Find("Icon").GetComponent<Image>().sprite == icon));
        try
        {
            World.Type("/key LeftAlt+L", "spawn Stone", "spawn Wood", "/wait 1");
            // The first Stone was picked up before the filter changed; the second stays on the
            // ground, while Wood is still picked up.
            Assert.Equal(1, Me.GetInventory().CountItems("$item_stone"));
            Assert.Equal(1, Me.GetInventory().CountItems("$item_wood"));
            Assert.Contains(ItemDrop.s_instances, d => d && d.name == "Stone(Clone)");
        }
        finally
        {
            RagnarokJobs.Items.LootFilter.Set("Stone", RagnarokJobs.Items.LootFilter.Group.Normal);
            // Leftover Stone drops are destroyed so they do not reach later tests.
            foreach (ItemDrop d in ItemDrop.s_instances.Where(d => d && d.name == "Stone(Clone)").ToList())
                Object.Destroy(d.gameObject);
        }
    }

    [Fact]
    public void ApplyRecommendedSwitchScalesStacksAndTurnsItselfOff()
    {
        _ = World.StartLog;
        var files = new[] { RagnarokJobs.ModConfig.File, BepInEx.Bootstrap.Chainloader.PluginInfos["seneaL.valheim.ui"].Instance.Config };
        // Every entry in both config files is saved as text and written back in finally, so
        // whatever the switch changed is undone.
        var saved = files.SelectMany(f => f.Select(kv => (kv.Value, kv.Value.GetSerializedValue()))).ToList();
        try
        {
            RagnarokJobs.ModConfig.ApplyRecommended.Value = true;
            // The switch turns itself back off as soon as it has applied.
            Assert.False(RagnarokJobs.ModConfig.ApplyRecommended.Value);
            Assert.Equal(5, RagnarokJobs.ModConfig.StackSizeMultiplier.Value);
            // A stack multiplier of 5 takes Wood from 50 to 250.
            Assert.Equal(250, ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        }
        finally
        {
            foreach (var (entry, value) in saved)
                entry.SetSerializedValue(value);
        }
        // With the saved values written back, Wood's stack size is 50 again.
        Assert.Equal(50, ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
    }

    [Fact]
    public void ShiftUseOnACookingStationOpensAutoCookOnlyWhenOn()
    {
        Fresh("novice");
        GameObject station = Place("piece_cookingstation");
        try
        {
            RagnarokJobs.ModConfig.AutoStoreProduce.Value = true;
            RagnarokJobs.ModConfig.AutoCookFromChests.Value = true;
            // Shift held while using the station opens auto-cook only when both switches are on.
            World.Type("/walk piece_cookingstation", "/key LeftShift", "/use piece_cookingstation");
            Assert.True(AutoCookWindow.IsOpen);
            // With no raw food in any chest, the window says so.
            Assert.Contains("No raw food it can cook in chests", World.Type("/screen"));
            World.Type("/click Cancel");
            Assert.False(AutoCookWindow.IsOpen);
            RagnarokJobs.ModConfig.AutoCookFromChests.Value = false;
            World.Type("/key LeftShift", "/use piece_cookingstation");
            // With auto-cook from chests off, the same shift-use opens nothing.
            Assert.False(AutoCookWindow.IsOpen);
        }
        finally
        {
            RagnarokJobs.ModConfig.AutoStoreProduce.Value = false;
            RagnarokJobs.ModConfig.AutoCookFromChests.Value = false;
            Object.Destroy(station);
        }
    }

    [Fact]
    public void RaincoatDriesTheWearerInTheRainAndKeepsHimDry()
    {
        Fresh("novice");
        // env Rain forces rain, and env with no name in finally ends it.
        string screen = World.Dev("env Rain");
        try
        {
            // Polls up to 10 times at 0.5 s, 5 s in all, for the Wet status to show.
            for (int i = 0; i < 10 && !screen.Contains("Wet"); i++) screen = World.Type("/wait 0.5", "/screen");
            Assert.Contains("Wet", screen);
            // AddItem returns the new raincoat, which is equipped right away.
            Me.EquipItem(Me.GetInventory().AddItem(RagnarokJobs.Items.Raincoat.Prefab, 1, 1, 0, 0L, ""));
            for (int i = 0; i < 10 && screen.Contains("Wet"); i++) screen = World.Type("/wait 0.5", "/screen");
            // Once dry, 3 more seconds in the rain must not make the wearer wet again.
            Assert.DoesNotContain("Wet", World.Type("/wait 3", "/screen"));
            Assert.False(Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
        }
        finally
        {
            World.Dev("env", "ro_empty all");
            // Wet is removed directly as well, so it does not carry into the next test.
            Me.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet);
        }
    }

    [Fact]
    public void MusicPlaysTheBiomeTrackWithoutRestartingEveryFrame()
    {
        Fresh("novice");
        string log = World.Type("/wait 8");
        // Counts log lines announcing the meadow track over 8 s; anything from 1 to 5 passes,
        // while a restart on every frame would log far more.
        int starts = log.Split('\n').Count(l => l.Contains("Music: meadow_silent.mp3 (Meadows)"));
        Assert.InRange(starts, 1, 5);
    }

    [Fact]
    public void DumpCommandsWriteTheirFiles()
    {
        // Every dump writes its file into BepInEx's root folder, and each check looks for a known
        // entry in it.
        string dir = BepInEx.Paths.BepInExRootPath;
        Assert.Contains("Wrote prefabs matching 'Troll'", World.Type("ro_dumpprefabs Troll"));
        Assert.Contains("Troll", File.ReadAllText(Path.Combine(dir, "RagnarokJobs_prefabs.txt")));
        World.Type("ro_dumpattacks");
        Assert.Contains("SwordIron\tprimary", File.ReadAllText(Path.Combine(dir, "RagnarokJobs_attacks.tsv")));
        World.Type("ro_dumpcreatures");
        // The leading newline makes Troll match only at the start of a row.
        Assert.Contains("\nTroll\t", File.ReadAllText(Path.Combine(dir, "RagnarokJobs_creatures.tsv")));
        Assert.Contains("Wrote the body of Troll", World.Type("ro_dumpbody Troll"));
        Assert.True(File.Exists(Path.Combine(dir, "RagnarokJobs_body.txt")));
    }
}
