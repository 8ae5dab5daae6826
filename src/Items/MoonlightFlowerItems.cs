using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>The Moonlight Flower's sock, and the slippers a forge makes of it with Nine Tail souls, bronze and troll hide.
/// The slippers are worn in place of trousers and carry a movement speed effect while worn.</summary>
public static class MoonlightFlowerItems
{
    /// <summary>
    /// Prefab names; they double as the status effect name and the icon key.
    /// </summary>
    public const string Sock = "RO_MoonlightFlowerSock";
    public const string Slippers = "RO_MoonlightSlippers";

    /// <summary>The status effect the worn slippers carry.</summary>
    public const string EffectName = "RO_MoonlightSlippers";

    private const string SlipperModel = "RO_MoonlightSlipper";
    private const string LegsTemplate = "ArmorTrollLeatherLegs"; // the troll leather trousers the slippers are built on

    /// <summary>The movement speed modifier the worn slippers give.</summary>
    public const float Speed = 1f;

    /// <summary>The slippers' armor.</summary>
    public const float Armor = 12f;

    /// <summary>
    /// Items are added once the vanilla prefabs they copy are loaded.
    /// </summary>
    public static void Register() => VanillaPrefabs.WhenReady(AddItems);

    private static void AddItems()
    {
        // An existing prefab with the same name is kept, so registering twice doesn't add
        // duplicates.
        if (!VanillaPrefabs.Existing(Sock))
        {
            // Cloned from Resin and then renamed.
            var sock = new Jotunn.Entities.CustomItem(Sock, "Resin", new Jotunn.Configs.ItemConfig
            {
                Name = "Moonlight's Flower Sock",
                Description = "A little white silk sock, embroidered with a crimson flower and still warm. Whoever wore it never stood still for long. A smith could make something of it.",
            });
            var s0 = sock.ItemDrop.m_itemData.m_shared;
            s0.m_maxStackSize = 10;
            s0.m_weight = 0.1f;
            s0.m_teleportable = true;
            JobWeapons.SetIcon(sock);
            EddgaItems.ShowModel(sock.ItemPrefab, Sock);
            Jotunn.Managers.ItemManager.Instance.AddItem(sock);
        }

        if (VanillaPrefabs.Existing(Slippers))
        {
            return;
        }

        // The speed modifier rides the slippers' equip effect, so it is on only while they are worn.
        var speed = ScriptableObject.CreateInstance<SE_Stats>();
        speed.name = Slippers;
        speed.m_name = "Moonlight Slippers";
        // P0 multiplies by 100, so a Speed of 1 reads "+100%".
        speed.m_tooltip = string.Format("Movement speed +{0:P0}.", Speed);
        speed.m_icon = ModIcons.Item(Slippers);
        speed.m_speedModifier = Speed;
        // Registered before the slippers, whose equip effect points at it.
        Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(speed, fixReference: false));

        // Without the template the speed effect is still registered but no item uses it.
        if (!Jotunn.Managers.PrefabManager.Instance.GetPrefab(LegsTemplate))
        {
            return; // no troll leather trousers to build on: the sock is still there
        }

        var cfg = new Jotunn.Configs.ItemConfig
        {
            Name = "Moonlight Slippers",
            Description = "White silk slippers on gilded soles, a crimson flower at each toe, sewn from a fox maiden's " +
                string.Format("sock. Your feet hardly touch the ground: movement speed +{0:P0}. Worn instead of trousers.", Speed),
            CraftingStation = "forge",
            MinStationLevel = 1,
            // Forged from the sock and the souls, with bronze and trollhide.
            Requirements = new[]
            {
                new Jotunn.Configs.RequirementConfig(Sock, 1, 0, false),
                new Jotunn.Configs.RequirementConfig("RO_NineTails", 20, 5, false),
                new Jotunn.Configs.RequirementConfig("Bronze", 5, 2, false),
                new Jotunn.Configs.RequirementConfig("TrollHide", 3, 1, false),
            },
        };
        var item = new Jotunn.Entities.CustomItem(Slippers, LegsTemplate, cfg);
        var shared = item.ItemDrop.m_itemData.m_shared;
        // Clears whatever the template item carried before the slipper values are set.
        IfritItems.Neutralise(shared);
        shared.m_itemType = ItemDrop.ItemData.ItemType.Legs;
        shared.m_armor = Armor;
        shared.m_armorPerLevel = 2f;
        shared.m_maxQuality = 4;
        // This equip effect is the only thing that gives the speed.
        shared.m_equipStatusEffect = speed;
        shared.m_useDurability = true;
        shared.m_maxDurability = 500f;
        shared.m_weight = 2f;
        // Starts a new item at full durability, matching m_maxDurability.
        item.ItemDrop.m_itemData.m_durability = 500f;
        JobWeapons.SetIcon(item);
        // Without an armor material the trousers don't re-texture the player's body.
        shared.m_armorMaterial = null;
        // The template's skinned attach goes: the slippers get their own model.
        var attach = item.ItemPrefab.transform.Find("attach_skin");
        if (attach)
        {
            // DestroyImmediate, because this runs on a prefab, where a deferred Destroy wouldn't
            // take effect before it is copied.
            Object.DestroyImmediate(attach.gameObject);
        }
        EddgaItems.ShowModel(item.ItemPrefab, SlipperModel);
        Jotunn.Managers.ItemManager.Instance.AddItem(item);
    }

    /// <summary>The slippers' stable hash.</summary>
    public static int SlippersHash => Slippers.GetStableHashCode();
}
