/*
 * Reads the /screen text for overlays other than window texts: DPS board damage numbers, the
 * stamina readout, and map pins for dungeon gates and very rare loot. Tests that add items, change
 * the loot filter or spawn a dummy undo it in finally blocks, so a failed assertion leaves nothing
 * behind for other tests.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RagnarokJobs.Items;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// What /screen shows besides the windows' texts: the RO damage numbers, the stamina bar and the map's pins.
public class ScreenTests
{
    private static Player Me => Player.m_localPlayer;

    [Fact]
    public void StaffShotShowsTheDpsBoardsLastHitAsADamageNumber()
    {
        World.Calm();
        // Every other creature is claimed and destroyed, so the dps dummy spawned next is the only
        // other character.
        foreach (Character c in Character.GetAllCharacters().Where(c => c != Me).ToList())
        {
            c.m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }
        World.Dev("ro_max_eitr 1000", "ro_dps_dummy", "/wait 1");
        Character dummy = Character.GetAllCharacters().First(c => c != Me);
        // Keeps the returned item, so finally can unequip and remove this staff.
        ItemDrop.ItemData staff = Me.GetInventory().AddItem(Staffs.PlainsStaff, 1, 1, 0, 0L, "");
        try
        {
            Me.EquipItem(staff);
            Me.SetLookDir(dummy.GetCenterPoint() - Me.GetEyePoint());
            // Mouse0 fires the staff's basic shot at the dummy in view.
            World.Type("/wait 0.5", "/key Mouse0");
            // Looked at the moment the board first shows the hit.
            string screen = "";
            float last = 0f;
            // Polls up to 60 screens until Last Hit turns nonzero. InvariantCulture reads '.' as
            // the decimal point.
            for (int i = 0; i < 60 && last == 0f; i++)
            {
                screen = World.Type("/screen");
                last = float.Parse(Regex.Match(screen, @"Last Hit: ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            }
            Assert.True(last > 0f, screen);
            // The mod rounds to whole points, and a graze under 1 shows as 1.
            Assert.Contains("  " + System.Math.Max(1, Mathf.RoundToInt(last)) + "\n", Regex.Match(screen, @"\[Damage\]\n(  .*\n)*").Value);

            // A hit on the staggered dummy is drawn in the crit style.
            var hit = new HitData { m_point = dummy.GetCenterPoint(), m_dir = Vector3.forward };
            // Staggering right before the hit makes the dummy staggered when the 10 slash lands.
            // The wait lets the earlier shot settle first.
            hit.m_damage.m_slash = 10f;
            hit.SetAttacker(Me);
            World.Type("/wait 1.5");
            dummy.Stagger(Vector3.forward);
            dummy.Damage(hit);
            Assert.Matches(@"\[Damage\]\n(  .*\n)*  \d+ crit\n", World.Type("/screen"));
        }
        finally
        {
            Me.UnequipItem(staff);
            Me.GetInventory().RemoveItem(staff);
            // ro_max_eitr off undoes the raised eitr limit set at the start.
            World.Dev("ro_dummy clear", "ro_max_eitr off");
        }
    }

    // The mod's pad dodge, LT + RB (JoystickButton10, 5), while blocking (Mouse1): the stamina bar drops by the dodge's cost.
    [Fact]
    public void PadDodgeWhileBlockingSpendsTheDodgesStamina()
    {
        World.Calm();
        // Waits up to 20 s for full stamina, so the readout starts at max/max.
        for (int i = 0; i < 40 && Me.GetStamina() < Me.GetMaxStamina(); i++) World.Type("/wait 0.5");
        float max = Me.GetMaxStamina();
        Assert.Contains(string.Format(CultureInfo.InvariantCulture, "[Stamina] {0:0}/{0:0}", max), World.Type("/screen"));
        // Holding block (Mouse1) with LT + RB starts the dodge.
        World.Type("/key Mouse1+JoystickButton10+JoystickButton5");
        Assert.True(Me.InDodge());
        // Expects max minus m_dodgeStaminaUsage, with both numbers shown as whole values.
        Assert.Contains(string.Format(CultureInfo.InvariantCulture, "[Stamina] {0:0}/{1:0}", max - Me.m_dodgeStaminaUsage, max), World.Type("/screen"));
        World.Type("/key LeftShift");
    }

    [Fact]
    public void DungeonGatesPinnedShowOnTheMap()
    {
        // ro_dungeon_map toggles: the first call pins the gates and lists them, the second removes
        // the pins.
        string said = World.Dev("ro_dungeon_map");
        string gate = Regex.Match(said, @"Payon Cave: -?\d+, -?\d+").Value;
        Assert.NotEmpty(gate);
        string screen = World.Type("/screen");
        // Only text after [Map] is searched, so the command's own reply cannot satisfy the check.
        Assert.Contains("  " + gate, screen.Substring(screen.IndexOf("[Map]")));
        Assert.Contains("Dungeon pins removed", World.Dev("ro_dungeon_map"));
        Assert.DoesNotContain(gate, World.Type("/screen"));
    }

    [Fact]
    public void VeryRareDropShowsItsPinUntilPickedUp()
    {
        World.Calm();
        // Marks Crystal as very rare, so a crystal on the ground gets a pin.
        LootFilter.Set("Crystal", LootFilter.Group.VeryRare);
        Transform t = Me.transform;
        GameObject drop = Object.Instantiate(ZNetScene.instance.GetPrefab("Crystal"), t.position + t.forward * 5f, Quaternion.identity);
        // The pin shows the drop's x and z rounded to whole numbers.
        string pin = string.Format(CultureInfo.InvariantCulture, "RO_loot_very_rare: {0:0}, {1:0}", drop.transform.position.x, drop.transform.position.z);
        try
        {
            Assert.Contains(pin, World.Type("/wait 1.5", "/screen"));
            // Walking onto the crystal picks it up, and the pin goes with it.
            World.Type("/walk Crystal");
            Assert.DoesNotContain(pin, World.Type("/wait 1.5", "/screen"));
        }
        finally
        {
            LootFilter.Set("Crystal", LootFilter.Group.Normal);
            if (drop) Object.Destroy(drop);
            // Removes the picked-up crystal by its item name token.
            Me.GetInventory().RemoveItem("$item_crystal", 1);
        }
    }
}
