/*
 * Each test drives the running game as a player would. Fresh puts the local player on the ground
 * at the origin and resets them through dev commands. Helpers then give items, place station
 * prefabs ahead of or behind the player and deal blunt damage, while World.Type feeds scripted
 * input whose returned text the asserts search. Stations, fires, chests and graves a test creates
 * are destroyed in finally blocks, and mod settings switched on are switched back, because all
 * tests share one world and one local player. The static _raisedAt carries a raise time from one
 * test into any later fall test.
 */
using System.Linq;
using RagnarokJobs.Items;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Ui;
using StandIn;
using UnityEngine;
using Xunit;

// Crafting the mod's items at stations, the fermenter, the second trinket slot, falling and dying, memo marks,
// the auto-cook window's foods and the smelter's bars.
public class CraftTests
{
    /// <summary>
    /// Read anew on every use. After a death and respawn the local player is a different object, as
    /// the fallen test asserts, so a cached reference would still point at the dead one.
    /// </summary>
    private static Player Me => Player.m_localPlayer;

    // Game time of the last raise: a fall within Fallen.Grace after it is a plain death.
    private static float _raisedAt = -999f;

    /// <summary>
    /// Adds up the stacks whose drop prefab has exactly this name and skips items with no drop
    /// prefab, so stacks of 3 and 2 Wood give 5. RemoveItem and CountItems elsewhere take token
    /// names such as $item_wood instead.
    /// </summary>
    private static int Count(string prefab) =>
        Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// Adds the item at quality 1 and returns the ItemData from AddItem, so a test can later equip
    /// or inspect that exact stack.
    /// </summary>
    private static ItemDrop.ItemData Give(string prefab, int amount = 1) => Me.GetInventory().AddItem(prefab, amount, 1, 0, 0L, "");

    private static void Fresh(string job)
    {
        // Only the evaluation of World.StartLog matters here; its value is discarded.
        _ = World.StartLog;
        // Putting the player back on the ground at the origin makes the distances given to Place
        // and /walk start from the same spot in every test.
        Me.transform.position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
        // The second empty runs after the job change, so the test starts with an empty inventory
        // whatever the change put into it.
        World.Dev("ro_empty all", "ro_setjob " + job, "ro_empty all", "ro_heal", "/wait 0.5");
    }

    private static GameObject Place(string prefab, float ahead = 1.5f)
    {
        Transform t = Me.transform;
        // A positive ahead places the prefab in front of the player along their facing, and a
        // negative one places it behind, which is how forges and chests are kept apart from a
        // station at 1.5 m.
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), t.position + t.forward * ahead, Quaternion.identity);
        // Pieces get the local player's id as creator, as hammer-placed ones do in the hammer
        // test; prefabs without a Piece are left as they are.
        go.GetComponent<Piece>()?.SetCreator(Me.GetPlayerID());
        return go;
    }

    private static void Hit(float damage)
    {
        // Blunt damage only, with no attacker set; the tests use 9999 as a lethal hit.
        var hit = new HitData();
        hit.m_damage.m_blunt = damage;
        Me.Damage(hit);
    }

    /// <summary>
    /// The Bjorn and Greydwarf shaman trophies, with logs and fine wood, must list only the Black
    /// Forest branch. Crafting it then takes the trophy, all three RoundLog and three of the four
    /// FineWood, leaving 1.
    /// </summary>
    [Fact]
    public void WorkbenchListsWhatTheMaterialsTaughtAndCraftsADeadBranch()
    {
        Fresh("novice");
        GameObject bench = Place("piece_workbench");
        try
        {
            Give("TrophyBjorn");
            Give("TrophyGreydwarfShaman");
            Give("RoundLog", 3);
            Give("FineWood", 4);
            string screen = World.Type("/use piece_workbench", "/screen");
            Assert.Contains("Dead Branch: Black Forest", screen);
            Assert.DoesNotContain("Dead Branch: Swamp", screen);
            World.Type("/click Dead Branch: Black Forest", "/click Craft");
            Assert.Equal(1, Count(DeadBranches.BlackForest));
            Assert.Equal(0, Count("TrophyBjorn") + Count("RoundLog"));
            Assert.Equal(1, Count("FineWood"));
        }
        finally
        {
            // Escape closes the station window before its bench is destroyed, so the window is not
            // left open for the next test.
            World.Type("/key Escape");
            Object.Destroy(bench);
        }
    }

    [Fact]
    public void CraftingNeedsTheStationItsLevelAndEveryMaterial()
    {
        Fresh("novice");
        GameObject bench = Place("piece_workbench");
        GameObject forge = Place("forge", -1.5f);
        try
        {
            Give("RawMeat", 2);
            Give("FreezeGland");
            Give("Raspberry", 2);
            Give("LeatherScraps");
            Give("TrophyWraith");
            Give("RO_MagicianRingPiece");
            Give("Iron", 10);
            Give("Guck", 3);
            // The ring's parts are in the pack, but the workbench must not list the ring; the
            // forge crafts it at the end.
            string listed = World.Type("/use piece_workbench", "/screen");
            Assert.Contains("Mountain Lure", listed);
            Assert.DoesNotContain("Magician Ring", listed);
            // Being listed is not enough: the Mountain Lure is shown, yet crafts nothing with
            // these materials.
            World.Type("/click Mountain Lure x2", "/click Craft");
            Assert.Equal(0, Count("RO_LureMountain"));
            // With one of the two raspberries removed by its token, the Meadow Lure is short a
            // material and crafts nothing. Once the berry is back, Craft on the still-selected
            // recipe yields the two that the x2 label shows.
            Me.GetInventory().RemoveItem("$item_raspberry", 1);
            World.Type("/click Meadow Lure x2", "/click Craft");
            Assert.Equal(0, Count("RO_LureMeadows"));
            Give("Raspberry");
            World.Type("/wait 0.1", "/click Craft");
            Assert.Equal(2, Count("RO_LureMeadows"));
            // Escape closes the workbench window before the forge is used.
            World.Type("/key Escape", "/use forge", "/click Magician Ring", "/click Craft");
            Assert.Equal(1, Count(DarkLordItems.Ring));
        }
        finally
        {
            World.Type("/key Escape");
            Object.Destroy(bench);
            Object.Destroy(forge);
        }
    }

    // Builds with the hammer as the player does: equipped, the build menu opened with the right button, the piece clicked
    // in it, then placed with the left button; runs the body and takes the hammer and what was placed away again.
    private static void Building(System.Action<System.Func<string, string>> body)
    {
        Fresh("novice");
        ItemDrop.ItemData hammer = Give("Hammer");
        // Snapshot of the pieces that already exist, so the finally block destroys only what this
        // body placed.
        var before = Piece.s_allPieces.ToList();
        try
        {
            Me.UseItem(null, hammer, false);
            Assert.True(Me.InPlaceMode());
            // Each build call returns the text World.Type gives back, which the tests search for
            // placement messages such as msg_missingstation.
            body(piece => World.Type("/key Mouse1", "/click " + piece, "/key Mouse0"));
        }
        finally
        {
            Me.UnequipItem(hammer);
            foreach (Piece placed in Piece.s_allPieces.Except(before).ToList()) Object.Destroy(placed.gameObject);
        }
    }

    /// <summary>
    /// Starts with 25 Wood. The chest fails with no station near. The workbench costs 10 (25 to
    /// 15), and the chest beside it another 10 (15 to 5). A second chest then lacks wood, leaving
    /// exactly one chest.
    /// </summary>
    [Fact]
    public void HammerPlacesAPieceForThePlayerWithItsCostOnlyNearAWorkbench() => Building(build =>
    {
        Give("Wood", 25);
        Assert.Contains("msg_missingstation", build("Chest"));
        Assert.DoesNotContain(Piece.s_allPieces, p => p.name == "piece_chest_wood(Clone)");
        build("Workbench");
        Piece bench = Piece.s_allPieces.Single(p => p.name == "piece_workbench(Clone)");
        Assert.Equal(Me.GetPlayerID(), bench.GetCreator());
        Assert.True(bench.IsPlacedByPlayer());
        Assert.Equal(15, Count("Wood"));
        World.Type("/walk 2");
        build("Chest");
        Assert.Equal(5, Count("Wood"));
        Assert.Contains("msg_missingrequirement", build("Chest"));
        Assert.Single(Piece.s_allPieces, p => p.name == "piece_chest_wood(Clone)");
    });

    /// <summary>
    /// The bench starts at level 1, and each of the two extensions built near it adds one, giving
    /// 3, the level the Raincoat needs. The materials cover the bench, both extensions and the
    /// coat.
    /// </summary>
    [Fact]
    public void TwoExtensionsBesideTheWorkbenchRaiseItToLevelThreeForTheRaincoat() => Building(build =>
    {
        Give("Wood", 30);
        Give("Flint", 30);
        Give("LeatherScraps", 18);
        Give("DeerHide", 4);
        Give("Resin", 12);
        Give("Dandelion", 6);
        build("Workbench");
        CraftingStation bench = Piece.s_allPieces.Single(p => p.name == "piece_workbench(Clone)").GetComponent<CraftingStation>();
        Assert.Equal(1, bench.GetLevel());
        World.Type("/walk 1");
        build("Chopping block");
        World.Type("/walk 1");
        build("Tanning rack");
        World.Type("/wait 0.1");
        // 1 for the bench plus one for each of the two extensions.
        Assert.Equal(3, bench.GetLevel());
        World.Type("/walk piece_workbench", "/use piece_workbench", "/click Raincoat", "/click Craft", "/key Escape");
        Assert.Equal(1, Count(Raincoat.Prefab));
    });

    /// <summary>
    /// The first use without a fire only reports msg_needfire and must not open the inventory
    /// window. A bare object carrying a Fireplace, moved to the cauldron's own position, then
    /// serves as the fire.
    /// </summary>
    [Fact]
    public void CauldronBrewsAMeadBaseOnlyOverAFire()
    {
        Fresh("novice");
        GameObject cauldron = Place("piece_cauldron");
        var fire = new GameObject("fire");
        try
        {
            Give("Honey", 10);
            Give("Thistle", 5);
            Give("BoneFragments", 5);
            Give("GreydwarfEye", 5);
            Assert.Contains("msg_needfire", World.Type("/use piece_cauldron"));
            Assert.False(InventoryGui.IsVisible());
            fire.transform.position = cauldron.transform.position;
            fire.AddComponent<Fireplace>();
            World.Type("/wait 1", "/use piece_cauldron", "/click Mead Base: Warding", "/click Craft");
            Assert.Equal(1, Count(RoMeads.WardingBase));
            // The single base takes all 10 Honey.
            Assert.Equal(0, Count("Honey"));
        }
        finally
        {
            World.Type("/key Escape");
            Object.Destroy(cauldron);
            Object.Destroy(fire);
        }
    }

    /// <summary>
    /// The barrel takes one of the two bases, and a second use while it ferments takes nothing.
    /// With the duration cut to 1 s, a use after 1.5 s empties it. RoMeads.PerBatch meads then lie
    /// in the world rather than in the pack, counted by name prefix.
    /// </summary>
    [Fact]
    public void FermenterTurnsAMeadBaseIntoSixMeads()
    {
        Fresh("novice");
        Fermenter barrel = Place("fermenter").GetComponent<Fermenter>();
        try
        {
            Assert.Contains("msg_noprocessableitems", World.Type("/use fermenter"));
            Give(RoMeads.ProtectionBase, 2);
            World.Type("/use fermenter");
            Assert.Equal(1, Count(RoMeads.ProtectionBase));
            Assert.Equal(Fermenter.Status.Fermenting, barrel.GetStatus());
            World.Type("/use fermenter");
            Assert.Equal(1, Count(RoMeads.ProtectionBase));
            barrel.m_fermentationDuration = 1f;
            World.Type("/wait 1.5", "/use fermenter");
            Assert.Equal(Fermenter.Status.Empty, barrel.GetStatus());
            Assert.Equal(RoMeads.PerBatch, Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith(RoMeads.Protection)));
        }
        finally
        {
            // Removes the dropped meads, so later drop counts start from none.
            World.Dev("ro_clear_drops 0");
            Object.Destroy(barrel.gameObject);
        }
    }

    /// <summary>
    /// The forge refuses to craft the job sword and leaves the single one in place. At forge level
    /// 1 the upgrade does nothing and quality stays 1. With one extension it raises quality to 2
    /// for 4 of the 8 Bronze.
    /// </summary>
    [Fact]
    public void JobWeaponIsUpgradedAtTheForgeButNeverForgedNew()
    {
        Fresh("swordman");
        GameObject forge = Place("forge");
        try
        {
            // Empties the pack again, so the later Single lookup sees exactly one sword.
            Me.GetInventory().RemoveAll();
            ItemDrop.ItemData sword = Give(JobWeapons.Sword);
            Give("Bronze", 8);
            Give("Wood", 8);
            string said = World.Type("/use forge", "/click Swordman's Sword", "/click Craft");
            Assert.Contains("Only Freya hands these out", said);
            Assert.Equal(1, Count(JobWeapons.Sword));
            World.Type("/click Upgrading", "/click Swordman's Sword", "/click Upgrade");
            Assert.Equal(1, sword.m_quality);
            // Quality 2 needs a level 2 forge: one extension built beside it.
            forge.GetComponent<CraftingStation>().m_attachedExtensions.Add(new GameObject("forge_ext1"));
            World.Type("/click Swordman's Sword", "/click Upgrade");
            // The sword is looked up again instead of read through sword, and JobWeapons.Find must
            // return that same upgraded object.
            ItemDrop.ItemData upgraded = Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == JobWeapons.Sword);
            Assert.Equal(2, upgraded.m_quality);
            Assert.Equal(4, Count("Bronze"));
            Assert.Same(upgraded, JobWeapons.Find(Me, RagnarokJobs.Jobs.Job.Swordman));
        }
        finally
        {
            // Puts the station window back on its Crafting tab, which the test left on Upgrading,
            // and then closes it.
            World.Type("/click Crafting", "/key Escape");
            Object.Destroy(forge);
        }
    }

    [Fact]
    public void MainHandSlotShowsTheBowDroppedOnIt()
    {
        Fresh("archer");
        Give("Bow");
        try
        {
            // Tab opens the inventory for the drag and closes it again; the screen is read after a
            // short wait and shows the bow by its item token.
            Assert.Contains("Slot Main Hand: $item_bow", World.Type("/key Tab", "/drag Bow to Main Hand", "/key Tab", "/wait 0.2", "/screen"));
        }
        finally
        {
            World.Dev("ro_empty all", "/wait 0.1");
        }
    }

    /// <summary>
    /// The necklace is worn in the first trinket slot. Trinket 2 refuses a second necklace but
    /// takes the ring, a different kind, adding its armour and status effect, and both go when the
    /// ring is dragged out. Using the ring from the inventory then fills the second slot and leaves
    /// the necklace in place.
    /// </summary>
    [Fact]
    public void SecondTrinketSlotWearsAnotherKindWithItsEffect()
    {
        Fresh("novice");
        try
        {
            ItemDrop.ItemData necklace = Give(GarmItems.Necklace);
            ItemDrop.ItemData ring = Give(DarkLordItems.Ring);
            ItemDrop.ItemData twin = Give(GarmItems.Necklace);
            Me.UseItem(Me.GetInventory(), necklace, true);
            // Armour with only the necklace worn, the base for both armour checks.
            float armour = Me.GetBodyArmor();
            Assert.False(SeneaLHost.Put("Trinket 2", twin));
            Assert.Contains("Slot Trinket 2: Magician Ring", World.Type("/key Tab", "/drag Magician Ring to Trinket 2", "/wait 0.2", "/screen"));
            Assert.Same(necklace, Me.m_trinketItem);
            Assert.Equal(armour + DarkLordItems.Armour, Me.GetBodyArmor());
            Assert.True(Me.GetSEMan().HaveStatusEffect(DarkLordItems.EffectName.GetStableHashCode()));
            Assert.Contains("Slot Trinket 2: empty", World.Type("/drag Magician Ring to inventory", "/key Tab", "/wait 0.2", "/screen"));
            Assert.False(ring.m_equipped);
            Assert.Equal(armour, Me.GetBodyArmor());
            Me.UseItem(Me.GetInventory(), ring, true);
            Assert.Same(ring, TrinketSlots.Second(Me));
            Assert.Same(necklace, Me.m_trinketItem);
        }
        finally
        {
            World.Dev("ro_empty all", "/wait 0.1");
        }
    }

    // A player who knows Resurrection stands by: a lethal hit leaves the local player fallen instead.
    private static GameObject Priest()
    {
        // A clone of the Player prefab, 5 m to the player's right, whose network record sets
        // RO_ResurrectionLv to 1.
        GameObject priest = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Me.transform.position + Vector3.right * 5f, Quaternion.identity);
        priest.GetComponent<Player>().m_nview.GetZDO().Set("RO_ResurrectionLv", 1);
        return priest;
    }

    [Fact]
    public void FallenPlayerGoesBackToBedLeavesAGraveAndRespawnsWithTheJob()
    {
        Fresh("mage");
        // Waits out the part of Fallen.Grace still left since the last raise. A raise t seconds
        // ago gives a wait of Grace minus t, and 0 once t passes Grace.
        World.Type("/wait " + Mathf.Max(0f, Fallen.Grace - (Time.time - _raisedAt)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        GameObject priest = Priest();
        try
        {
            Player before = Me;
            Give("Wood", 5);
            // The five Wood are there to be found in the grave later.
            Hit(9999f);
            string screen = World.Type("/wait 0.5", "/screen");
            // Fallen means alive at exactly 1 health, with the fall mark attached; the screen text
            // is passed as the failure message.
            Assert.True(Fallen.IsFallen(Me) && !Me.IsDead() && Me.GetHealth() == 1f, screen);
            Assert.Contains("A Priest nearby can raise you within 30 s", screen);
            Assert.NotNull(Me.transform.Find("RO_FallenMark(Clone)"));
            // Back to bed ends the fall in a real death. The old Player is dead, the window is
            // shut, and a grave holds the five Wood. Ten seconds later a new Player has respawned,
            // still a Mage and with no Wood.
            World.Type("/click Back to bed", "/wait 0.5");
            Assert.True(before.IsDead());
            Assert.False(FallenWindow.IsOpen);
            Assert.Contains(Object.FindObjectsOfType<TombStone>(), t => t.GetComponent<Container>().GetInventory().CountItems("$item_wood") == 5);
            World.Type("/wait 10");
            Assert.NotSame(before, Me);
            Assert.False(Me.IsDead() || Fallen.IsFallen(Me));
            Assert.Contains("Mage  Job Lv", World.Dev("ro_job"));
            Assert.Equal(0, Count("Wood"));
        }
        finally
        {
            Object.Destroy(priest);
            foreach (TombStone t in Object.FindObjectsOfType<TombStone>()) Object.Destroy(t.gameObject);
        }
    }

    /// <summary>
    /// The RO_Resurrect call with 0.5 raises the waiting player at half their maximum health, and
    /// the raise time goes into _raisedAt at once. A second lethal hit inside the grace is then a
    /// real death, followed by a respawn.
    /// </summary>
    [Fact]
    public void ResurrectionRaisesTheFallenAndTheNextDeathWithinTheGraceIsReal()
    {
        Fresh("mage");
        GameObject priest = Priest();
        try
        {
            Player before = Me;
            Hit(9999f);
            World.Type("/wait 0.5", "/click Wait for resurrection");
            Assert.Contains("Waiting for a Priest's Resurrection", World.Type("/screen"));
            Me.m_nview.InvokeRPC("RO_Resurrect", 0.5f);
            _raisedAt = Time.time;
            World.Type("/wait 0.5");
            Assert.False(Fallen.IsFallen(Me) || FallenWindow.IsOpen);
            Assert.Equal(Me.GetMaxHealth() * 0.5f, Me.GetHealth());
            Hit(9999f);
            World.Type("/wait 0.5");
            Assert.True(before.IsDead());
            World.Type("/wait 10");
            Assert.False(Me.IsDead());
        }
        finally
        {
            Object.Destroy(priest);
            foreach (TombStone t in Object.FindObjectsOfType<TombStone>()) Object.Destroy(t.gameObject);
        }
    }

    /// <summary>
    /// With no priest, the lethal hit is a plain death. The warding mead means no new grave
    /// appears, and the five Wood are still in the pack after the respawn.
    /// </summary>
    [Fact]
    public void MeadOfWardingKeepsEverythingThroughADeathWithoutAPriest()
    {
        Fresh("novice");
        Give("Wood", 5);
        Me.UseItem(Me.GetInventory(), Give(RoMeads.Warding), true);
        Assert.True(RoMeads.Wards(Me));
        int graves = Object.FindObjectsOfType<TombStone>().Length;
        Hit(9999f);
        World.Type("/wait 0.5");
        Assert.True(Me.IsDead());
        Assert.Equal(graves, Object.FindObjectsOfType<TombStone>().Length);
        World.Type("/wait 10");
        Assert.False(Me.IsDead());
        Assert.Equal(5, Count("Wood"));
    }

    /// <summary>
    /// The merchant learns and casts adventurers_pack, drags the Wood into it and closes it. With
    /// the KeepInventory global key set, the pack's five Wood survive the death and respawn.
    /// </summary>
    [Fact]
    public void KeepInventoryKeepsTheAdventurersPackThroughADeath()
    {
        Fresh("merchant");
        Give("Wood", 5);
        World.Dev("ro_learn adventurers_pack 1", "/wait 1", "ro_cast adventurers_pack");
        World.Type("/drag Wood to chest", "/key Escape");
        // Global keys live on the shared ZoneSystem, so the finally block removes the key and
        // empties the pack, and later deaths keep nothing by mistake.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.KeepInventory);
        try
        {
            Hit(9999f);
            World.Type("/wait 0.5");
            Assert.True(Me.IsDead());
            World.Type("/wait 10");
            Assert.False(Me.IsDead());
            Assert.Equal(5, AdventurersPack.Get(Me).CountItems("$item_wood"));
        }
        finally
        {
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.KeepInventory);
            AdventurersPack.Get(Me).RemoveAll();
        }
    }

    /// <summary>
    /// Memo is cast at x 60, 80 and 100 on the z = 60 line, each time reported as Memo 1. With
    /// warp_portal at 3, the marks of both earlier spots stand. Relearned at 2 before the last
    /// cast, only the newest mark remains.
    /// </summary>
    [Fact]
    public void MemoMarksStandAtEveryRememberedSpotAndGoWithIt()
    {
        Fresh("acolyte");
        World.Dev("ro_learn warp_portal 3", "ro_learn memo 1", "ro_max_eitr 500");
        try
        {
            foreach (float x in new[] { 60f, 80f, 100f })
            {
                if (x == 100f) World.Dev("ro_learn warp_portal 2");
                // Height is taken at the new x and z, so the player stands on the ground at each
                // spot.
                Me.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, 60f)), 60f);
                Assert.Contains("Spot remembered as Memo 1", World.Dev("ro_cast memo", "/wait 1.5"));
                if (x == 80f)
                    Assert.Equal(new[] { 60f, 80f }, Marks());
            }
            Assert.Equal(new[] { 100f }, Marks());
        }
        finally
        {
            World.Dev("ro_max_eitr off");
        }
    }

    /// <summary>
    /// X positions of all memo marks, rounded to whole metres and sorted, so the asserts compare
    /// plain numbers whatever the search order or any small offset.
    /// </summary>
    private static float[] Marks() =>
        Object.FindObjectsOfType<Transform>().Where(t => t.name == "RO_MemoMark(Clone)").Select(t => Mathf.Round(t.position.x)).OrderBy(x => x).ToArray();

    [Fact]
    public void AutoCookWindowListsTheRawFoodInNearbyChests()
    {
        Fresh("novice");
        GameObject station = Place("piece_cookingstation");
        GameObject chest = Place("piece_chest_wood", -2f);
        try
        {
            RagnarokJobs.ModConfig.AutoStoreProduce.Value = true;
            RagnarokJobs.ModConfig.AutoCookFromChests.Value = true;
            chest.GetComponent<Container>().GetInventory().AddItem("RawMeat", 5, 1, 0, 0L, "");
            // Shift with use opens the auto-cook window. Fresh left no raw meat in the pack and
            // the chest holds 5, so the window must list RawMeat, show 0 + 5 and not say it has
            // nothing to cook.
            string screen = World.Type("/key LeftShift", "/use piece_cookingstation", "/screen");
            Assert.True(AutoCookWindow.IsOpen);
            Assert.Contains("RawMeat", screen);
            Assert.Contains("0 + 5", screen);
            Assert.DoesNotContain("No raw food it can cook", screen);
        }
        finally
        {
            // Cancel closes the window, and both settings are switched back because the ModConfig
            // values are static and shared with later tests.
            World.Type("/click Cancel");
            RagnarokJobs.ModConfig.AutoStoreProduce.Value = false;
            RagnarokJobs.ModConfig.AutoCookFromChests.Value = false;
            Object.Destroy(station);
            Object.Destroy(chest);
        }
    }

    // A station with a fire under it and a chest behind the player: the chest filled, the rules clicked and auto-cook
    // turned on for one food in the station's window (its switch), then the check; the pieces go again.
    private static void AutoCook(string piece, string food, System.Action<Inventory> fill, System.Action<GameObject, Inventory> check, params string[] rules)
    {
        Fresh("novice");
        // Place gives the fire pit the same 1.5 m ahead as the station, so it stands at the
        // station; the chest stands 2 m behind the player.
        GameObject station = Place(piece), fire = Place("fire_pit"), chest = Place("piece_chest_wood", -2f);
        Inventory stock = chest.GetComponent<Container>().GetInventory();
        try
        {
            RagnarokJobs.ModConfig.AutoStoreProduce.Value = true;
            RagnarokJobs.ModConfig.AutoCookFromChests.Value = true;
            fill(stock);
            World.Dev("/wait 1", "/key LeftShift", "/use " + piece);
            World.Type(rules);
            // The switch is found from the food's label: the first TMP_Text whose text equals
            // food, two parents up to its row, then the row's child named Switch. Any rules were
            // clicked before this.
            Engine.Click(Object.FindObjectsOfType<TMPro.TMP_Text>().First(t => t.text == food)
                .transform.parent.parent.Find("Switch").GetComponent<UnityEngine.UI.Button>());
            World.Type("/click Cancel");
            check(station, stock);
        }
        finally
        {
            RagnarokJobs.ModConfig.AutoStoreProduce.Value = false;
            RagnarokJobs.ModConfig.AutoCookFromChests.Value = false;
            foreach (GameObject go in new[] { station, fire, chest }) Object.Destroy(go);
        }
    }

    /// <summary>
    /// Two raw meat leave the chest within a second, and slot 0 starts cooking. Eleven seconds
    /// later both are back in the chest as cooked meat, and slot 0 is free again.
    /// </summary>
    [Fact]
    public void AutoCookFillsTheStationFromAChestAndStoresTheCookedMeat() =>
        AutoCook("piece_cookingstation", "RawMeat", stock => stock.AddItem("RawMeat", 2, 1, 0, 0L, ""), (station, stock) =>
        {
            World.Type("/wait 1");
            Assert.Equal(0, stock.CountItems("$item_rawmeat"));
            station.GetComponent<CookingStation>().GetSlot(0, out string cooking, out _, out _, out _);
            Assert.Equal("RawMeat", cooking);
            Assert.Contains("Auto-cook: <color=#8f8>RawMeat", station.GetComponent<CookingStation>().GetHoverText());
            World.Type("/wait 11");
            Assert.Equal(2, stock.CountItems("$item_cookedmeat"));
            Assert.Equal(0, station.GetComponent<CookingStation>().GetFreeSlot());
        });

    /// <summary>
    /// While the chest holds 5 cooked meat, nothing raw is taken. Once one cooked meat is removed,
    /// the station takes 3 of the 10 raw meat.
    /// </summary>
    [Fact]
    public void AutoCookTakesNoRawFoodWhileTheChestsHoldTheStopCount() =>
        AutoCook("piece_cookingstation", "RawMeat", stock =>
        {
            stock.AddItem("RawMeat", 10, 1, 0, 0L, "");
            stock.AddItem("CookedMeat", 5, 1, 0, 0L, "");
        }, (station, stock) =>
        {
            World.Type("/wait 1");
            Assert.Equal(10, stock.CountItems("$item_rawmeat"));
            stock.RemoveItem("$item_cookedmeat", 1);
            // Polls at most 10 times, 5 s in all, and stops as soon as the raw count moves from
            // 10.
            for (int i = 0; i < 10 && stock.CountItems("$item_rawmeat") == 10; i++) World.Type("/wait 0.5");
            Assert.Equal(7, stock.CountItems("$item_rawmeat"));
        }, "/click Gear in RawMeat", "/click + in Stop");

    // The player feeds the smelter through its switches, an ore and a coal at a time; each ore takes 30 s.
    private static void Feed(int ores)
    {
        // Equal ore and coal; each pass presses the ore switch and then the coal switch named
        // add_wood once.
        Give("CopperOre", ores);
        Give("Coal", ores);
        for (int i = 0; i < ores; i++) World.Type("/use add_ore", "/use add_wood");
    }

    [Fact]
    public void SmelterPutsItsBarsIntoTheChestOfThePlayerInRange()
    {
        Fresh("novice");
        GameObject smelter = Place("smelter"), chest = Place("piece_chest_wood", -2f);
        Inventory stock = chest.GetComponent<Container>().GetInventory();
        try
        {
            RagnarokJobs.ModConfig.AutoStoreProduce.Value = true;
            Feed(2);
            // Two ores at 30 s each need 60 s; the loop polls every 5 s for up to 150 s and stops
            // once both bars are in the chest.
            for (int i = 0; i < 30 && stock.CountItems("$item_copper") < 2; i++) World.Type("/wait 5");
            Assert.Equal(2, stock.CountItems("$item_copper"));
            // Nothing stays with the player or lies on the ground: the bars went only to the
            // chest.
            Assert.Equal(0, Count("Copper") + Count("CopperOre") + Count("Coal"));
            Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.name == "Copper(Clone)");
        }
        finally
        {
            RagnarokJobs.ModConfig.AutoStoreProduce.Value = false;
            Object.Destroy(smelter);
            Object.Destroy(chest);
        }
    }

    [Fact]
    public void TemperingSmithFeedingTheSmelterMayGetAnExtraBar()
    {
        Fresh("blacksmith");
        World.Dev("ro_learn iron_tempering 5", "/wait 1.1");
        GameObject smelter = Place("smelter");
        ZDO zdo = smelter.GetComponent<ZNetView>().GetZDO();
        try
        {
            Feed(1);
            // Feeding stamps the smelter with the smith's tempering level, 5 here.
            Assert.Equal(5, zdo.GetInt(Blacksmith.KeySmelterTempering));
            // The roll forced: a level of 20 is a sure chance.
            zdo.Set(Blacksmith.KeySmelterTempering, 20);
            // Only one ore was fed, yet two Copper must reach the player's pack within 30 polls of
            // 2 s, 60 s in all.
            for (int i = 0; i < 30 && Count("Copper") < 2; i++) World.Type("/wait 2");
            Assert.Equal(2, Count("Copper"));
        }
        finally
        {
            Object.Destroy(smelter);
        }
    }

    [Fact]
    public void AutoCauldronBrewsFromAChestOnlyUnderARoof() =>
        AutoCook("piece_cauldron", "Mead Base: Warding", stock =>
        {
            // Each material is given to the player and also put in the chest; ro_empty all then
            // runs, leaving the chest's stock for the brew.
            foreach (var (item, n) in new[] { ("Honey", 10), ("Thistle", 5), ("BoneFragments", 5), ("GreydwarfEye", 5) })
            {
                Give(item, n);
                stock.AddItem(item, n, 1, 0, 0L, "");
            }
            World.Dev("ro_empty all");
        }, (cauldron, stock) =>
        {
            World.Type("/wait 11");
            // Eleven seconds without cover brew nothing.
            Assert.Equal(0, stock.CountItems("Mead Base: Warding"));
            // A roof and four walls 0.5 m off the cauldron: plain colliders where the player would build.
            GameObject[] hut = new[] { Vector3.up * 1.2f, -Vector3.right, Vector3.right, Vector3.forward, -Vector3.forward }.Select(side =>
            {
                var part = new GameObject("hut");
                part.transform.position = cauldron.transform.position + side * 2.5f;
                part.AddComponent<BoxCollider>().size = Vector3.one * 4f;
                return part;
            }).ToArray();
            try
            {
                World.Type("/wait 11");
                // Under cover, one base is brewed from the chest, using all 10 Honey.
                Assert.Equal(1, stock.CountItems("Mead Base: Warding"));
                Assert.Equal(0, stock.CountItems("$item_honey"));
            }
            finally
            {
                foreach (GameObject part in hut) Object.Destroy(part);
            }
        });
}
