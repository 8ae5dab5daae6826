/*
 * Tests run against a live game world: each fact drives console commands through World.Dev and
 * World.Type, reads the text they return, and checks game state such as health, levels, global
 * keys, inventories and scene objects. Hit sends a slash hit through Character.Damage with the
 * local player as attacker. It returns the console output captured during the hit plus the text of
 * a short wait, so messages raised by the hit can be asserted. All facts share one world, so most
 * begin and end with Reset, naming the prefabs they spawned; some also undo boss or MVP global
 * keys they touched.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The RO monsters and MVPs, the dummies, spawns, lures, world scaling and the RO damage numbers.
public class CreatureTests
{
    /// <summary>
    /// Reset puts the player here, and the empty-ground lure test measures the landing height
    /// against its y.
    /// </summary>
    private static readonly Vector3 Home = new Vector3(0f, 32f, 0f);

    /// <summary>
    /// The helpers and tests assume a local player exists.
    /// </summary>
    private static Player Me => Player.m_localPlayer;

    /// <summary>
    /// Takes the last match in the list GetAllCharacters returns, which the tests treat as the one
    /// they just spawned; returns null when none matches. The c check skips destroyed Unity
    /// objects.
    /// </summary>
    private static Character Newest(string prefab) =>
        Character.GetAllCharacters().LastOrDefault(c => c && Utils.GetPrefabName(c.gameObject) == prefab);

    // A player's hit through the game's damage path.
    private static string Hit(Character c, float slash) => Run(() =>
    {
        // The hit lands at the target's centre point, travelling along world forward.
        var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.forward };
        // Only slash is set, so every other damage type keeps its default.
        hit.m_damage.m_slash = slash;
        // Attributes the hit to the local player; the Eddga test then expects the tomb to name
        // that player.
        hit.SetAttacker(Me);
        c.Damage(hit);
    }) + World.Type("/wait 0.1");

    /// <summary>
    /// C# evaluates left to right, so World.Type() with no arguments runs before act, and act's
    /// console output is appended after that text.
    /// </summary>
    private static string Run(System.Action act) => World.Type() + Capture(act);

    /// <summary>
    /// Redirects Console.Out into a StringWriter for the duration of act and returns everything
    /// written.
    /// </summary>
    private static string Capture(System.Action act)
    {
        var old = System.Console.Out;
        var sw = new System.IO.StringWriter();
        System.Console.SetOut(sw);
        // The finally restores the real console even when act throws; the exception then
        // propagates and nothing is returned.
        try { act(); }
        finally { System.Console.SetOut(old); }
        return sw.ToString();
    }

    // Every test starts at home, alive, with no dummies, MVPs or leftover creatures of its own kinds around.
    private static void Reset(params string[] gone)
    {
        // Runs before any cleanup, so the rest of the reset happens with the world already calmed.
        World.Calm();
        World.Dev("ro_dummy clear");
        // ToList snapshots the characters first, because destroying them while enumerating the
        // live list is avoided this way.
        foreach (Character c in Character.GetAllCharacters().ToList())
            if (c && gone.Contains(Utils.GetPrefabName(c.gameObject)))
                ZNetScene.instance.Destroy(c.gameObject);
        // Lures are unequipped before removal so none is left in hand, and ToList again keeps the
        // inventory from changing under the loop.
        foreach (ItemDrop.ItemData lure in Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name.StartsWith("RO_Lure")).ToList())
        {
            Me.UnequipItem(lure, false);
            Me.GetInventory().RemoveItem(lure);
        }
        // Lures lying on the ground are destroyed too, so lure counts in later tests start from
        // the inventory alone.
        foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>().Where(d => Utils.GetPrefabName(d.gameObject).StartsWith("RO_Lure")))
            ZNetScene.instance.Destroy(drop.gameObject);
        // Position, facing and full health together give every test the same starting point: 3 m
        // from where the DPS dummy stands.
        Me.transform.position = Home;
        Me.SetLookDir(Vector3.forward);
        Me.SetHealth(Me.GetMaxHealth());
    }

    /// <summary>
    /// Sums stack sizes across all slots of the prefab, skips items with no drop prefab, and gives
    /// 0 when none is held.
    /// </summary>
    private static int Count(string itemName) => Me.GetInventory().GetAllItems()
        .Where(i => i.m_dropPrefab && i.m_dropPrefab.name == itemName).Sum(i => i.m_stack);

    [Fact]
    public void EveryRoMonsterAndMvpIsBuilt()
    {
        // Reads only the startup log and built definitions, so it needs no Reset.
        string log = World.StartLog;
        Assert.DoesNotContain("model not found", log);
        Assert.DoesNotContain("attack not found", log);
        Assert.All(RagnarokJobs.Creatures.RoMobs.All, d => Assert.True(d.Built, d.Name));
        Assert.NotNull(RagnarokJobs.Creatures.RoMvps.Tomb);
        Assert.Contains("Eddga ready", log);
    }

    [Fact]
    public void ImmortalDummyTakesHitsAndIsCleared()
    {
        Reset();
        // One star is level 2: the star count is the level minus one.
        Assert.Contains("Spawned immortal dummy 'Troll' (1★", World.Dev("ro_dummy Troll 1"));
        Character dummy = Newest("Troll");
        Assert.Equal(2, dummy.GetLevel());
        // The hit of 500 is reported, yet the next lines show the immortal dummy still alive at
        // full health.
        Assert.Contains("Dummy hit 500", Hit(dummy, 500f));
        Assert.True(dummy && !dummy.IsDead());
        Assert.Equal(dummy.GetMaxHealth(), dummy.GetHealth());
        Assert.Contains("Refreshed 1 dummies", World.Dev("ro_dummy_refresh"));
        Assert.Contains("Removed 1 dummies", World.Dev("ro_dummy clear"));
        // Assert.False on the Character uses Unity's destroyed-object check, proving clear removed
        // it.
        Assert.False(dummy);
    }

    [Fact]
    public void DummyCommandsRejectBadInput()
    {
        Reset();
        Assert.Contains("'nosuchthing' is not a creature", World.Dev("ro_dummy nosuchthing"));
        // A partial name that fits more than one creature is refused rather than picking one.
        Assert.Contains("matches several creatures", World.Dev("ro_dummy Charred"));
        Assert.Contains("No creature 'nosuchthing'", World.Dev("ro_dummy_spawn nosuchthing"));
        Assert.Contains("ro_dummy_live troll|abomination|golem|lox", World.Dev("ro_dummy_live"));
        // Stars are clamped to 0-2, counts to 1-50.
        Assert.Contains("(2★", World.Dev("ro_dummy Troll 9"));
        // A count of 0 is clamped up to 1, which is why the Boar must be cleaned up afterwards.
        Assert.Contains("Spawned 1 × Boar", World.Dev("ro_dummy_spawn Boar 0"));
        Reset("Boar");
    }

    [Fact]
    public void DpsDummyShowsItsBoardAndStaysQuiet()
    {
        Reset();
        Assert.Contains("Spawned immortal DPS dummy 'TrainingDummy'", World.Dev("ro_dps_dummy"));
        string said = Hit(Newest("TrainingDummy"), 5f);
        // The DPS dummy does not print the per-hit line the immortal dummy does.
        Assert.DoesNotContain("Dummy hit", said);
        string screen = World.Type("/screen");
        // A 5 slash hit shows as 5.00 on both the running total and the last hit.
        Assert.Contains("Total Dmg: 5.00", screen);
        Assert.Contains("Last Hit: 5.00", screen);
        Reset();
    }

    // The DPS dummy stands 3 m ahead: a sword swing and Bash reach it once the player has walked up to it.
    [Fact]
    public void SwingAndBashHitTheDummyAfterWalkingUpToIt()
    {
        Reset();
        World.Dev("ro_empty all", "ro_setjob swordman", "ro_learn bash 1", "ro_weapon_swamp", "ro_dps_dummy", "ro_heal");
        // The newest board is the last one on screen.
        float Total(string screen) => float.Parse(Regex.Matches(screen, "Total Dmg: ([0-9.]+)").Last().Groups[1].Value, CultureInfo.InvariantCulture);
        // From the starting 3 m the swing does not reach, so the total stays at 0.
        Assert.Equal(0f, Total(World.Type("/key Mouse0", "/wait 1", "/screen")));
        // After walking 1.5 m forward the same swing must add damage.
        string swung = World.Type("/walk 1.5", "/key Mouse0", "/wait 1", "/screen");
        Assert.True(Total(swung) > 0f, swung);
        // Healing first keeps the cast from being blocked; Bash must raise the total above the
        // swing's.
        string bashed = World.Dev("ro_heal", "ro_cast bash", "/wait 1", "/screen");
        Assert.Contains("Player: Bash!", bashed);
        Assert.True(Total(bashed) > Total(swung), bashed);
        World.Dev("ro_empty all");
        Reset();
    }

    [Fact]
    public void LiveDummyDiesAndReportsItsKillTime()
    {
        Reset();
        // Undoing Eikthyr makes the 13 health below come from the dummy itself, not from world
        // scaling.
        World.Dev("ro_defeat eikthyr undo");
        Assert.Contains("Spawned mortal dummy 'Troll'", World.Dev("ro_dummy_live troll"));
        Character troll = Newest("Troll");
        // A mortal dummy has the world's scaled health even before Eikthyr falls.
        Assert.Equal(13f, troll.GetMaxHealth(), 3);
        // 100 is far above the 13 health, so one hit kills.
        Assert.Contains("Dummy KILLED", Hit(troll, 100f));
        // The wait lets the dead troll be removed before it is checked.
        World.Type("/wait 0.2");
        Assert.False(troll);
    }

    [Fact]
    public void PoringsSpawnFightAndDrop()
    {
        Reset("RO_Poring");
        // Three porings at one star, which the next lines check as level 2 each.
        Assert.Contains("Spawned 3 × RO_Poring (1★)", World.Dev("ro_dummy_spawn RO_Poring 3 1"));
        var porings = Character.GetAllCharacters().Where(c => Utils.GetPrefabName(c.gameObject) == "RO_Poring").ToList();
        Assert.Equal(3, porings.Count);
        Assert.All(porings, p => Assert.Equal(2, p.GetLevel()));
        // Passive: it leaves the player alone.
        World.Type("/wait 2");
        Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
        Character poring = porings[0];
        // 10000 guarantees a kill in one hit, so the kill message and drops follow.
        string said = Hit(poring, 10000f);
        Assert.Contains("Job EXP (Poring)", said);
        World.Type("/wait 0.2");
        Assert.False(poring);
        // Drops are searched across the whole scene, not near the corpse.
        var drops = Object.FindObjectsOfType<ItemDrop>().Select(i => Utils.GetPrefabName(i.gameObject)).ToList();
        Assert.Contains("Wood", drops);
        Assert.Contains("Resin", drops);
        Reset("RO_Poring");
    }

    [Fact]
    public void MonsterSpawnListsJoinTheGames()
    {
        // Reads the first SpawnSystem instance; Single throws if a named list is missing or
        // appears twice.
        var lists = SpawnSystem.m_instances[0].m_spawnLists;
        var ro = lists.Single(l => l.name == "RO_MobSpawns").m_spawners;
        Assert.Equal(5, ro.Single(s => s.m_name == "RO_Poring").m_maxSpawned);
        Assert.Equal(Heightmap.Biome.BlackForest, ro.Single(s => s.m_name == "RO_PoisonSpore").m_biome);
        var skeletons = lists.Single(l => l.name == "RO_SkeletonSpawns").m_spawners;
        // Skeletons come as two entries: up to 2 at night only, and up to 1 by day only.
        Assert.Contains(skeletons, s => s.m_spawnAtNight && !s.m_spawnAtDay && s.m_maxSpawned == 2);
        Assert.Contains(skeletons, s => s.m_spawnAtDay && !s.m_spawnAtNight && s.m_maxSpawned == 1);
        Assert.Contains(lists.Single(l => l.name == "RO_WraithSpawns").m_spawners, s => s.m_prefab.name == "Wraith" && s.m_maxSpawned == 2);
    }

    [Fact]
    public void DeadBranchCallsEddgaWhoLeavesATombAndLoot()
    {
        // Clearing the MVP key lets the branch summon Eddga even if an earlier run left it set.
        Reset("RO_Eddga", "Bjorn");
        ZoneSystem.instance.RemoveGlobalKey("ro_mvp_eddga");
        // Two branches: one to summon, one to show the cooldown afterwards.
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("RO_DeadBranchBlackForest"), 2);
        // Looked up fresh for each use, so it finds whatever stack is held at that moment.
        ItemDrop.ItemData Branch() => Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "RO_DeadBranchBlackForest");

        // In the Meadows the branch stays whole.
        Assert.Contains("only stirs in the Black Forest", Run(() => Me.UseItem(null, Branch(), true)));
        // The refused use in the Meadows costs no branch.
        Assert.Equal(2, Count("RO_DeadBranchBlackForest"));

        // The test relies on x 1500 standing in the Black Forest.
        Me.transform.position = new Vector3(1500f, 32f, 0f);
        string called = Run(() => Me.UseItem(null, Branch(), true));
        Assert.Contains("Eddga, the Tiger Lord has appeared in the Black Forest", called);
        Assert.Equal(1, Count("RO_DeadBranchBlackForest"));
        Character eddga = Newest("RO_Eddga");
        // 2300 is Eddga's unscaled health; the scaling test shows it stays so after Eikthyr falls.
        Assert.Equal(2300f, eddga.GetMaxHealth());
        Assert.True(eddga.IsBoss());

        // 5000 exceeds 2300, so the single hit kills and the defeat is announced.
        Assert.Contains("has defeated Eddga, the Tiger Lord", Hit(eddga, 5000f));
        World.Type("/wait 0.5");
        Assert.False(eddga);
        var tomb = Object.FindObjectsOfType<RagnarokJobs.Creatures.RoMvpTomb>().Single();
        Assert.Contains("Eddga's Tomb", tomb.GetHoverText());
        Assert.Contains("fell here to " + Me.GetPlayerName(), tomb.GetHoverText());
        Assert.Contains("It can return in", tomb.GetHoverText());
        var drops = Object.FindObjectsOfType<ItemDrop>().Select(i => Utils.GetPrefabName(i.gameObject)).ToList();
        Assert.Contains("Bronze", drops);
        // The Bronze drop arrives without any TrophyBjorn.
        Assert.DoesNotContain("TrophyBjorn", drops);

        // The shared timer keeps the next branch cold.
        Assert.Contains("The branch stays cold", Run(() => Me.UseItem(null, Branch(), true)));
        // The cold branch is not spent either.
        Assert.Equal(1, Count("RO_DeadBranchBlackForest"));
        // Tomb, MVP key and last branch are removed so later summons start clean.
        ZNetScene.instance.Destroy(tomb.gameObject);
        ZoneSystem.instance.RemoveGlobalKey("ro_mvp_eddga");
        Me.GetInventory().RemoveItem(Branch());
        Reset("RO_Eddga", "Bjorn");
    }

    [Fact]
    public void DefeatSetsAndUndoesTheBossKeys()
    {
        // No argument and an unknown name both print the usage.
        Assert.Contains("Usage: ro_defeat <eikthyr|elder", World.Dev("ro_defeat"));
        Assert.Contains("Usage:", World.Dev("ro_defeat nobody"));
        Assert.Contains("Beaten: moder", World.Dev("ro_defeat moder"));
        // Beating moder sets the defeated_dragon key, and undo clears it again.
        Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.defeated_dragon));
        Assert.Contains("No longer beaten: moder", World.Dev("ro_defeat moder undo"));
        Assert.False(ZoneSystem.instance.GetGlobalKey(GlobalKeys.defeated_dragon));
        // all sets every key through defeated_fader, and all undo clears them back to
        // defeated_eikthyr.
        World.Dev("ro_defeat all");
        Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.defeated_fader));
        World.Dev("ro_defeat all undo");
        Assert.False(ZoneSystem.instance.GetGlobalKey(GlobalKeys.defeated_eikthyr));
    }

    [Fact]
    public void EikthyrsFallScalesWildMonstersButNotRoBosses()
    {
        Reset("Troll", "RO_Eddga");
        World.Dev("ro_defeat eikthyr undo");
        World.Dev("ro_dummy_spawn Troll");
        // Without Eikthyr's key a fresh troll has 10 health; with it, 13, so wild monsters gain
        // 30%.
        Assert.Equal(10f, Newest("Troll").GetMaxHealth(), 3);
        World.Dev("ro_defeat eikthyr");
        World.Dev("ro_dummy_spawn Troll");
        Assert.Equal(13f, Newest("Troll").GetMaxHealth(), 3);
        World.Dev("ro_dummy RO_Eddga");
        // Eddga keeps 2300 with the key set, showing RO bosses are left unscaled.
        Assert.Equal(2300f, Newest("RO_Eddga").GetMaxHealth(), 3);
        World.Dev("ro_defeat eikthyr undo");
        Reset("Troll", "RO_Eddga");
    }

    [Fact]
    public void LuresAreGivenAndThrownLuresTame()
    {
        Reset("Boar", "Wolf");
        // Swamp is not an accepted region, so only the usage text comes back.
        Assert.Contains("ro_lures [meadows|mountain", World.Dev("ro_lures swamp"));
        // Measured before giving, so the check is on the six added.
        int before = Count("RO_LureAshlands");
        Assert.Contains("Gave Ashlands Lure x6", World.Dev("ro_lures ashlands 6"));
        Assert.Equal(before + 6, Count("RO_LureAshlands"));
        World.Dev("ro_lures meadows 5");

        // A Meadow lure is too weak for a wolf: it comes back. A throw can go wide, so a few are thrown.
        World.Dev("ro_dummy Wolf");
        Character wolf = Newest("Wolf");
        string said = "";
        // Throws until the first refusal message or five throws, whichever comes first.
        for (int i = 0; i < 5 && !said.Contains("too wild"); i++)
        {
            ItemDrop.ItemData meadow = Me.GetInventory().GetAllItems().First(x => x.m_dropPrefab.name == "RO_LureMeadows");
            // Equips only when the lure is not already in hand.
            if (!Me.IsItemEquiped(meadow)) Me.UseItem(null, meadow, false);
            // Stamina is refilled so every throw starts full.
            Me.AddStamina(Me.GetMaxStamina());
            said += World.Type("/key Mouse0", "/wait 1.5");
        }
        Assert.Contains("Wolf is too wild for this lure", said);
        Assert.False(wolf.IsTamed());
        // A wide throw may still be in the air: it is counted once it has come down.
        for (int i = 0; i < 50 && Object.FindObjectsOfType<Projectile>().Any(p => Utils.GetPrefabName(p.gameObject) == "RO_LureMeadows_projectile"); i++)
            World.Type("/wait 0.1");
        // The lure comes back: it lies where it hit, or the player has picked it up again.
        Assert.Equal(5, Count("RO_LureMeadows") + Object.FindObjectsOfType<ItemDrop>().Count(i => Utils.GetPrefabName(i.gameObject) == "RO_LureMeadows"));
        World.Dev("ro_dummy clear");

        // An Ashlands lure takes on a boar four times in five.
        World.Dev("ro_dummy_spawn Boar");
        Character boar = Newest("Boar");
        // Up to six throws, stopping as soon as the boar is tamed.
        for (int i = 0; i < 6 && !boar.IsTamed(); i++)
        {
            ItemDrop.ItemData lure = Me.GetInventory().GetAllItems().First(x => x.m_dropPrefab.name == "RO_LureAshlands");
            if (!Me.IsItemEquiped(lure)) Me.UseItem(null, lure, false);
            Me.AddStamina(Me.GetMaxStamina());
            // Faces the boar while keeping the player's own height, so the aim stays level.
            Me.transform.LookAt(new Vector3(boar.transform.position.x, Me.transform.position.y, boar.transform.position.z));
            World.Type("/key Mouse0", "/wait 1.5");
        }
        Assert.True(boar.IsTamed());
        // Taming used at least one lure from the six given.
        Assert.True(Count("RO_LureAshlands") < before + 6);
        Reset("Boar", "Wolf");
    }

    [Fact]
    public void ALureThrownAtEmptyGroundComesBackOnTheGroundAhead()
    {
        Reset("Boar", "Wolf");
        World.Dev("ro_lures meadows 1");
        Me.UseItem(null, Me.GetInventory().GetAllItems().First(x => x.m_dropPrefab.name == "RO_LureMeadows"), false);
        Me.AddStamina(Me.GetMaxStamina());
        World.Type("/key Mouse0");
        ItemDrop landed = null;
        // Polls up to 1.5 s for the thrown lure to appear as a ground item.
        for (int i = 0; i < 15 && !landed; i++)
        {
            World.Type("/wait 0.1");
            landed = Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => Utils.GetPrefabName(d.gameObject) == "RO_LureMeadows");
        }
        Assert.NotNull(landed);
        // It lies on the ground, at most 0.3 above the starting height.
        Assert.InRange(landed.transform.position.y, Home.y, Home.y + 0.3f);
        // Between 1 and 8 ahead along z, the direction Reset faces the player.
        Assert.InRange(landed.transform.position.z, 1f, 8f);
        // Walking to the lure picks it up, which shows as the item-added message.
        Assert.Contains("msg_added", World.Type("/walk RO_LureMeadows", "/wait 0.5"));
    }

    [Fact]
    public void RoDamageNumbersDrawForAHit()
    {
        Reset();
        World.Dev("ro_dummy");
        Hit(Newest("TrainingDummy"), 42f);
        // The popup container is found by its object name.
        var numbers = GameObject.Find("RO_DamageNumbers");
        Assert.NotNull(numbers);
        // The newest popup is taken as the container's last child.
        Transform popup = numbers.transform.Cast<Transform>().Last();
        Assert.Equal("RO_Damage", popup.name);
        // Two digits, each an outline under a fill.
        Assert.Equal(4, popup.GetComponentsInChildren<UnityEngine.UI.Image>(true).Length);
        Reset();
    }

    [Fact]
    public void GarmWearsItsIceCoatOnTheBonesItsTableNames()
    {
        Reset("RO_Garm");
        World.Dev("ro_dummy_spawn RO_Garm", "/wait 0.5");
        // The first garm found is used, since Reset removed any earlier ones.
        Character garm = Character.GetAllCharacters().First(c => Utils.GetPrefabName(c.gameObject) == "RO_Garm");
        // One combined coat under each bone of the shard table: Head, Tail and Tail1.
        Assert.Equal(new[] { "Head", "Tail", "Tail1" },
            garm.GetComponentsInChildren<Transform>(true).Where(t => t.name == "RO_GarmCoat").Select(t => t.parent.name).OrderBy(n => n, System.StringComparer.Ordinal));
        Reset("RO_Garm");
    }
}
