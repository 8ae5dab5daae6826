/*
 * Each test drives the game through World.Dev and World.Type, which run console commands and
 * /wait, /walk, /use and /screen steps and return the text they printed, then checks that text,
 * the player's height and objects in the scene. Enter is the usual first step. It leaves any
 * dungeon, clears every gate, spawns a fresh gate, walks through it and then calls Calm. A height
 * above 5000 m is how these tests tell inside a dungeon from the surface, both for the player and
 * for the creatures Calm kills. Dispose runs after each test and puts the player back at the
 * origin, so no test inherits another's place, gates or eitr cap.
 */
using System.Linq;
using RagnarokJobs.Dungeons;
using UnityEngine;
using Xunit;

// The pocket dungeons: gates, levels, warps, Andvari, coins, the MVP, refills and the dev commands.
public class DungeonTests : System.IDisposable
{
    // Every test ends outside at the world's spawn, healed, with no gate left in the world.
    public void Dispose()
    {
        // Leaving comes first, and the one-second wait lets the exit warp finish before all gates
        // are cleared; ro_max_eitr off undoes the 500 cap set by
        // WarpPortalRemembersOnlyOutsideAndLeadsThere.
        World.Dev("ro_dungeon_out", "/wait 1", "ro_dungeon_clear all", "ro_max_eitr off", "ro_heal");
        // Sets the player straight onto the ground height at the world origin, wherever the test
        // left them.
        Me.transform.position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
    }

    private static Player Me => Player.m_localPlayer;

    /// <summary>
    /// Searches every Transform in the scene and returns the first with that exact name, or null
    /// when none exists, which MapTopUpAndClear asserts after clearing.
    /// </summary>
    private static Transform Named(string name) =>
        Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);

    /// <summary>
    /// Callers pass both display names and $item_ tokens.
    /// </summary>
    private static int Count(string name) => Me.GetInventory().CountItems(name);

    // Out of any dungeon, no gate left in the world, then a new gate of that dungeon and in through it.
    private static string Enter(string which)
    {
        World.Dev("ro_dungeon_out", "/wait 1", "ro_dungeon_clear all", "ro_heal");
        // Fails here if the player is still dead after the clean-up heal, so an earlier death is
        // not blamed on the steps that follow.
        Assert.False(Me.IsDead(), "the player died before");
        // The returned log holds the spawn message, which GateLeadsInAndOutWithItsMusic checks for
        // the gate's prefab name.
        string log = World.Dev("ro_dungeon_spawn " + which, "/wait 1", "/walk Gateway", "/wait 2");
        Calm();
        return log;
    }

    // The cave's monsters all slain, so the player stays alive while waiting in there.
    private static void Calm()
    {
        // ToList takes a copy first, so killing does not change the sequence being walked; the y
        // filter spares every creature on the surface.
        foreach (Character c in Character.GetAllCharacters().Where(c => c != Me && c.transform.position.y > 5000f).ToList())
            Kill(c);
        // The short wait lets the kills land before damage taken while entering is healed.
        World.Dev("/wait 0.1", "ro_heal");
    }

    // Walks onto a spot and stays there a moment.
    private static string Step(Vector3 at, float seconds = 1f)
    {
        // Teleports by setting the transform rather than walking, so any warp at that spot fires
        // during the wait that follows.
        Me.transform.position = at;
        return World.Type("/wait " + seconds);
    }

    private static void Kill(Character c)
    {
        // A single hit with very large slash damage, credited to the player as attacker, so the
        // kill counts as theirs in the MVP announcement.
        var hit = new HitData { m_point = c.transform.position, m_dir = Vector3.forward };
        hit.m_damage.m_slash = 1e7f;
        hit.SetAttacker(Me);
        c.Damage(hit);
    }

    /// <summary>
    /// Calm with an empty string as its result, so it can be appended to the log in the refill
    /// loop.
    /// </summary>
    private static string Calmed()
    {
        Calm();
        return "";
    }

    [Fact]
    public void EveryDungeonIsBuiltAtStart()
    {
        // StartLog is the log from loading the world, and every dungeon must report two levels in
        // it.
        Assert.DoesNotContain("no vanilla material", World.StartLog);
        foreach (string name in new[] { "Payon Cave", "Glast Heim", "Geffen Dungeon", "Pyramid", "Cursed Abbey", "Thor's Volcano", "Odin's Temple" })
            Assert.Contains("Dungeons: " + name + " registered (2 levels)", World.StartLog);
    }

    [Fact]
    public void GateLeadsInAndOutWithItsMusic()
    {
        // An unknown dungeon name spawns nothing and prints the list of valid keys.
        Assert.Contains("Dungeons: payon, glastheim", World.Dev("ro_dungeon_spawn atlantis"));
        Assert.Contains("Spawned RO_Dungeon_GlastHeim", Enter("glastheim"));
        Assert.True(Me.transform.position.y > 5000f);
        // Six seconds gives the dungeon track time to start and log its file name.
        Assert.Contains("Music: gl_dun_", World.Type("/wait 6"));
        Assert.Matches("Dungeon Gauge: Glast Heim: [0-9.]+%", World.Type("/screen"));
        Assert.Contains("Left the Glast Heim", World.Dev("ro_dungeon_out", "/wait 1"));
        Assert.True(Me.transform.position.y < 100f);
        // Once outside, both the exit command and the MVP command refuse with the same message.
        Assert.Contains("Not inside a dungeon", World.Dev("ro_dungeon_out"));
        Assert.Contains("Not inside a dungeon", World.Dev("ro_dungeon_mvp"));
    }

    [Fact]
    public void WarpsLeadDownAndOutAndOdinHasTrees()
    {
        Enter("odin");
        Transform level1 = Named("Level1"), level2 = Named("Level2");
        // Odin's first level must hold more than 20 Beech1 or Birch1 objects among its children.
        Assert.True(level1.GetComponentsInChildren<Transform>().Count(t => t.name == "Beech1" || t.name == "Birch1") > 20);
        Assert.Contains("Odin's Temple, level 2", Step(level1.Find("WarpDown").position));
        // After the warp the player must stand between 0 and 40 m above the origin of Level2.
        Assert.InRange(Me.transform.position.y - level2.position.y, 0f, 40f);
        Step(level2.Find("WarpExit").position);
        Assert.True(Me.transform.position.y < 100f);
        Assert.Contains("Warp: out of the dungeon", level1.Find("WarpOut").GetComponentInChildren<RoWarpLabel>().GetHoverText());
    }

    [Fact]
    public void WalkingOntoTheWarpTakesThePlayerDown()
    {
        Enter("payon");
        // /walk moves the player on foot, so the warp fires on contact as it would in play.
        Assert.Contains("Payon Cave, level 2", World.Type("/walk WarpDown"));
        Assert.InRange(Me.transform.position.y - Named("Level2").position.y, 0f, 40f);
    }

    [Fact]
    public void MobsDropCoinsAndAndvariTrades()
    {
        // Starts with an empty inventory, so the coin and trophy counts below hold only what this
        // test gains.
        Me.GetInventory().RemoveAll();
        Enter("payon");
        World.Type("/wait 1");
        // The coin comes from the monsters Calm killed; First throws if none dropped.
        ItemDrop coin = Object.FindObjectsOfType<ItemDrop>().First(i => i.name.StartsWith("RO_PayonDungeonCoin"));
        Step(coin.transform.position, 0.1f);
        World.Type("/use RO_PayonDungeonCoin");
        Assert.True(Count("Payon Dungeon Coin") >= 1);

        Transform andvari = Named("Andvari");
        Step(andvari.position + Vector3.forward, 0.1f);
        string store = World.Type("/use Andvari", "/screen");
        Assert.Contains("Red Potion", store);
        Assert.Contains("TrophyBjorn", store);
        // Sell takes every Payon coin and pays at least 2 vanilla coins for them.
        World.Type("/click Sell");
        Assert.Equal(0, Count("Payon Dungeon Coin"));
        Assert.True(Count("$item_coins") >= 2);

        // 500 coins make both purchases affordable; the potion costs 10 and the Bjorn trophy 180,
        // so the total must fall by exactly 190.
        Me.GetInventory().AddItem("Coins", 500, 1, 0, 0L, "");
        int coins = Count("$item_coins");
        World.Type("/click Red Potion", "/click Buy", "/click TrophyBjorn", "/click Buy");
        Assert.Equal(1, Count("Red Potion"));
        Assert.Equal(1, Count("$item_trophybjorn"));
        Assert.Equal(coins - 10 - 180, Count("$item_coins"));
        ZDO record = andvari.GetComponentInParent<ZNetView>().GetZDO();
        // Andvari's stock is kept on its ZDO under ro_andvari_ plus the item's prefab name, and
        // buying one potion takes it from 50 to 49.
        Assert.Equal(49, record.GetInt("ro_andvari_RO_PotionRed"));
        // One Bjorn trophy a fill: sold out, it leaves the list.
        Assert.DoesNotContain("TrophyBjorn", World.Type("/screen"));
    }

    [Fact]
    public void MvpIsCalledTrackedKilledAndRests()
    {
        Enter("geffen");
        // With reset the MVP appears at once and announces itself.
        Assert.Contains("Dracula, the Ancient Lord has appeared", World.Dev("ro_dungeon_mvp reset", "/wait 1"));
        Character dracula = Character.GetAllCharacters().Last(c => c.name.StartsWith("RO_Dracula"));
        // While Dracula lives, the on-screen tracker shows its distance in metres.
        Assert.Matches("Dracula: \\d+ m ", World.Type("/wait 0.6", "/screen"));
        Kill(dracula);
        Assert.Contains("has defeated Dracula", World.Type("/wait 2"));
        Assert.Contains("Dracula slain · back in 4h", World.Type("/screen"));
        // Calling the MVP again during its rest must not bring back a living Dracula.
        World.Dev("ro_dungeon_mvp", "/wait 1");
        Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("RO_Dracula") && !c.IsDead());
    }

    [Fact]
    public void RefillWaitsForAnEmptyCaveThenRestocks()
    {
        Enter("payon");
        ZDO record = Named("Andvari").GetComponentInParent<ZNetView>().GetZDO();
        // Emptying the potion stock lets the restock show as a return to 50.
        record.Set("ro_andvari_RO_PotionRed", 0);
        Assert.Contains("Refill due: it happens within 10 s of everyone leaving", World.Dev("ro_dungeon_refill"));
        string inside = "";
        // 22 half-second waits make 11 s, past the 10 s window, with the player inside and the
        // monsters kept dead; no refill may happen while someone is inside.
        for (int i = 0; i < 22; i++) inside += World.Type("/wait 0.5") + Calmed();
        Assert.DoesNotContain("refilled", inside);
        World.Dev("ro_dungeon_out", "/wait 1");
        Assert.Contains("Refill due: it happens within 10 s", World.Dev("ro_dungeon_refill"));
        // After leaving, the refill fires within 11 s and reports how many old monsters were
        // removed.
        Assert.Matches("Payon Cave at .* refilled \\(day \\d+; \\d+ old monsters gone", World.Type("/wait 11"));
        Assert.Equal(50, record.GetInt("ro_andvari_RO_PotionRed"));
        Assert.DoesNotContain(Character.GetAllCharacters(), c => c.transform.position.y > 5000f);
    }

    [Fact]
    public void MapTopUpAndClear()
    {
        Enter("thor");
        // Clearing is refused while the player is inside a dungeon.
        Assert.Contains("Leave the dungeon first", World.Dev("ro_dungeon_clear"));
        World.Dev("ro_dungeon_out", "/wait 1");
        // An argument that is neither a number of metres nor all prints the usage.
        Assert.Contains("ro_dungeon_clear [metres|all]", World.Dev("ro_dungeon_clear far"));
        // The world's load placed them: "Start game" generated its locations and the mod topped them up.
        Assert.Contains("Every dungeon has its gates already", World.Dev("ro_dungeon_topup"));
        string map = World.Dev("ro_dungeon_map");
        Assert.Matches("\\d+ dungeon gates pinned", map);
        Assert.Contains("Odin's Temple: ", map);
        // A second map call takes the pins away again.
        Assert.Contains("Dungeon pins removed", World.Dev("ro_dungeon_map"));
        // With no argument, clear removes only the gate near the player; afterwards its object is
        // gone and a repeat finds nothing within 60 m.
        Assert.Contains("Cleared 1 dungeon(s)", World.Dev("ro_dungeon_clear"));
        Assert.Null(Named("RO_Dungeon_Thor"));
        Assert.Contains("No dungeon within 60 m", World.Dev("ro_dungeon_clear"));
    }

    [Fact]
    public void WarpPortalRemembersOnlyOutsideAndLeadsThere()
    {
        Me.GetInventory().RemoveAll();
        // An acolyte with Warp Portal and memo learned; the eitr cap is raised to 500 so the casts
        // have enough, and Dispose sets it back.
        World.Dev("ro_setjob acolyte", "ro_learn warp_portal 4", "ro_learn memo 1", "ro_max_eitr 500");
        Enter("abbey");
        Assert.Contains("Can't remember a spot inside a dungeon", World.Dev("ro_cast memo"));
        World.Dev("ro_dungeon_out", "/wait 1");
        // At the world spawn the memo is refused with the no-build message.
        Assert.Contains("nothing can be built here", World.Dev("ro_cast memo", "/wait 1"));
        // Moving 40 m along both x and z leaves that spot, so the memo is accepted there.
        Step(Me.transform.position + new Vector3(40f, 0f, 40f), 1.5f);
        Vector3 memo = Me.transform.position;
        Assert.Contains("Spot remembered as Memo 1", World.Dev("ro_cast memo", "/wait 1.5"));
        Step(memo + new Vector3(50f, 0f, 0f), 0.1f);
        // The portal menu labels a memo by its x and z rounded to whole metres, for example (40,
        // 40) for a memo cast at x 40.2, z 39.6.
        string label = $"Memo 1  ({memo.x:0}, {memo.z:0})";
        Assert.Contains(label, World.Dev("ro_cast warp_portal", "/screen"));
        Host.Click(label);
        World.Type("/wait 1");
        RagnarokJobs.SkillSystem.WarpGate gate = Object.FindObjectsOfType<RagnarokJobs.SkillSystem.WarpGate>().Last();
        string went = Step(gate.transform.position, 3f);
        // The player must arrive within 2 m of the memo spot; on failure the message holds the log
        // and both positions.
        Assert.True(Vector3.Distance(Me.transform.position, memo) < 2f, went + Me.transform.position + memo);
    }
    [Fact]
    public void SlainMonstersStayDeadUntilARefill()
    {
        // Counts only living creatures other than the player that are inside a dungeon.
        bool Alive() => Character.GetAllCharacters().Any(c => c != Me && !c.IsDead() && c.transform.position.y > 5000f);
        Enter("payon");
        World.Type("/wait 5");
        // Monsters Calm killed during Enter must not come back in 5 s.
        Assert.False(Alive());
        // Leave, order a refill, give it 11 s to fire, then go back in through the gate; the
        // refill must bring monsters back.
        World.Dev("ro_dungeon_out", "/wait 1", "ro_dungeon_refill", "/wait 11", "/use Gateway", "/wait 3");
        Assert.True(Alive());
    }
}
