/*
 * Connects the mod to the SeneaL UI API, checking each feature with Api.Has before touching it.
 * Register adds key settings and character tabs, and adds main-hand, off-hand and second-trinket
 * equipment slots when linked slots with handlers are supported. Tick rechecks once a second
 * whether the second trinket slot belongs with the linked slots or on the HUD, using reflection
 * handles cached on the first lookup. UpdateExpGauge and UpdateDungeonGauge create their HUD
 * gauges when first needed and refresh them on each call; Unregister removes what was added under
 * Owner and drops the gauge references so they are rebuilt. The remaining helpers return theme
 * fonts, colours, sprites and icons, or fallbacks when the theme feature is missing.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Ui;
using RagnarokJobs;
using SeneaL.API;
using System.Reflection;
using TMPro;
using UnityEngine;
using Api = SeneaL.API.Api;

namespace RagnarokJobs.Integration;

/// <summary>
/// Everything this mod adds to the SeneaL API UI. Every call is guarded with
/// Api.Has, so the mod keeps working when SeneaL is absent or too old.
/// </summary>
public static class SeneaLBridge
{
    /// <summary>
    /// Every Add and RemoveAll call uses this id, so Unregister can clear each API's contributions
    /// with a single call.
    /// </summary>
    private const string Owner = "ragnarokjobs.valheim";

    /// <summary>
    /// Null until the first update call creates the gauge; Unregister sets it back to null so the
    /// next update builds a fresh one.
    /// </summary>
    private static HudGauge _expGauge;
    private static HudGauge _dungeonGauge;

    /// <summary>The second trinket slot, once it has been added.</summary>
    private static SlotDef _trinket2;
    /// <summary>
    /// Reflection handles for the inventory module's toggles; either stays null when the type or
    /// property is not found.
    /// </summary>
    private static PropertyInfo _walletOn, _keysOn;
    /// <summary>
    /// Guards the reflection lookup so it runs only once, even when the type is missing.
    /// </summary>
    private static bool _looked;
    /// <summary>
    /// Unscaled time before which Tick skips its placement check.
    /// </summary>
    private static float _nextPlace;

    /// <summary>
    /// Set when the hand slots are added and cleared by Unregister.
    /// </summary>
    public static bool HandSlots;
    /// <summary>
    /// While true, both hand slot sources return null, so the slots show empty.
    /// </summary>
    public static bool Parking;
    public static void Register()
    {
        if (Api.Has("settings"))
        {
            ModSettings.Add(Owner, "Ragnarok RPG", ModConfig.SkillWindowKey, () => "Job / skill window");
            ModSettings.Add(Owner, "Ragnarok RPG", ModConfig.StatusWindowKey, () => "Status window");
            ModSettings.Add(Owner, "Ragnarok RPG", ModConfig.LootFilterKey, () => "Loot filter");
            ModSettings.Add(Owner, "Ragnarok RPG", ModConfig.BuildMaterialsKey, () => "Build materials");
            ModSettings.Add(Owner, "Ragnarok RPG", ModConfig.SkillStackKey, () => "Skill stack (1-8 cast skills)");
            ModSettings.Add(Owner, "Ragnarok RPG", ModConfig.ItemBarKey, () => "Item bar (1-8 use items)");
            ModSettings.Add(Owner, "Ragnarok RPG", ModConfig.SkillStacks, () => "Skill stacks");
        }

        if (Api.Has("tabs"))
        {
            var job = CharacterTabs.Add(Owner, "job", () => "Job", SkillWindow.Toggle);
            job.IconName = "sword";
            job.Tip = () => "Job and skills (" + ModConfig.SkillWindowKey.Value + ")";
            job.Active = () => SkillWindow.IsOpen;
            // Shows unspent skill points, or 0 when there is no local player.
            job.Badge = () => Player.m_localPlayer ? SkillData.AvailablePoints(Player.m_localPlayer) : 0;

            var status = CharacterTabs.Add(Owner, "status", () => "Status", StatusWindow.Toggle);
            status.IconName = "chart-bar";
            status.Tip = () => "Detailed stats (" + ModConfig.StatusWindowKey.Value + ")";
            status.Active = () => StatusWindow.IsOpen;

            var loot = CharacterTabs.Add(Owner, "lootfilter", () => "Loot Filter", LootFilterWindow.Toggle);
            loot.IconName = "funnel";
            loot.Tip = () => "Which items to ignore or mark (" + ModConfig.LootFilterKey.Value + ")";
            loot.Active = () => LootFilterWindow.IsOpen;

            var build = CharacterTabs.Add(Owner, "buildmaterials", () => "Build Materials", BuildMaterialsWindow.Toggle);
            build.IconName = "hammer";
            build.Tip = () => "Take what a piece needs from nearby chests (" + ModConfig.BuildMaterialsKey.Value + ")";
            build.Active = () => BuildMaterialsWindow.IsOpen;
        }

        // Both features are required because the slots rely on the Put and Take handlers.
        if (Api.Has("slots.linked") && Api.Has("slots.handlers"))
            AddHandSlots();

        // The second trinket slot also needs the trinket slot option to be on.
        if (Api.Has("slots.linked") && Api.Has("slots.handlers") && Items.TrinketSlots.On)
            AddTrinketSlot();
    }

    /// <summary>A second trinket slot. Put() forces the equip into it, taking the
    /// trinket out of the first slot when it sits there.</summary>
    private static void AddTrinketSlot()
    {
        var slot = new SlotDef("trinket2")
        {
            Title = "Trinket 2",
            Hint = "A second trinket. It must differ from the one in the first trinket slot.",
            IconName = "trinket",
            Mode = SlotMode.Linked,
            Place = TrinketPlace(),
            Order = 101,
            EquipOnUse = false,
            EquipTime = 0,
        };
        slot.Source = p => Items.TrinketSlots.Second(p);
        slot.Accepts = item => Items.TrinketSlots.FitsSecond(Player.m_localPlayer, item);
        slot.Put = (p, item) =>
        {
            // If the item already sits in the first trinket slot it is unequipped first, and only
            // then is ForceSecond raised and EquipItem called, so the item can move between the
            // slots.
            if (item == p.m_trinketItem) p.UnequipItem(item, false);
            Items.TrinketSlots.ForceSecond = true;
            return p.EquipItem(item, true);
        };
        slot.Take = (p, item) => { p.UnequipItem(item, true); return true; };

        // Kept so Tick can move the slot between the HUD and the linked slots.
        _trinket2 = slot;
        CustomSlots.Add(Owner, slot);
    }

    /// <summary>The trinket slot belongs to the wallet when Sneal Inv runs it.</summary>
    private static SlotPlace TrinketPlace()
    {
        // With the type missing, both handles stay null and the slot is placed on the HUD.
        if (!_looked)
        {
            _looked = true;
            var slots = AccessTools.TypeByName("SeneaLUI.Inv.Slots");
            _walletOn = slots?.GetProperty("WalletOn", BindingFlags.Public | BindingFlags.Static);
            _keysOn = slots?.GetProperty("KeysOn", BindingFlags.Public | BindingFlags.Static);
        }
        try
        {
            // Example: WalletOn true gives Linked; both false or both handles null gives Hud; if a
            // getter throws or returns a non-bool, the catch gives Linked.
            bool inv = (_walletOn != null && (bool)_walletOn.GetValue(null)) ||
                       (_keysOn != null && (bool)_keysOn.GetValue(null));
            return inv ? SlotPlace.Linked : SlotPlace.Hud;
        }
        catch { return SlotPlace.Linked; }
    }

    /// <summary>Per-frame upkeep the SeneaL bridge wants: the trinket slot's plate.</summary>
    public static void Tick()
    {
        // Unscaled time keeps the check running while game time is paused; e.g. a check at 10.2
        // seconds defers the next one until 11.2.
        if (_trinket2 == null || Time.unscaledTime < _nextPlace) return;
        _nextPlace = Time.unscaledTime + 1f;
        var place = TrinketPlace();
        // Assigns only when the placement changed.
        if (_trinket2.Place != place) _trinket2.Place = place;
    }

    /// <summary>
    /// Turns the main and off hand into real, clickable equipment slots.
    /// SeneaL owns the drawing, so the clicks and the right-click menu come with it.
    /// </summary>
    private static void AddHandSlots()
    {
        HandSlots = true;

        CustomSlots.Add(Owner, new SlotDef("mainhand")
        {
            Title = "Main Hand",
            Hint = "Your weapon or tool.",
            IconName = "sword",
            Mode = SlotMode.Linked,
            Place = SlotPlace.Linked,
            Order = 0,
            EquipOnUse = false,
            Source = p => Parking ? null : (p.m_rightItem ??
                (p.m_leftItem?.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow ? p.m_leftItem : null)),
            Accepts = MainHandItem,
            Put = (p, item) => p.EquipItem(item, true),
            Take = (p, item) => { p.UnequipItem(item, true); return true; },
        });

        CustomSlots.Add(Owner, new SlotDef("offhand")
        {
            Title = "Off Hand",
            Hint = "A shield or torch. Assassins: a one-handed knife while Dual Wield is on.",
            IconName = "shield",
            Mode = SlotMode.Linked,
            Place = SlotPlace.Linked,
            Order = 1,
            EquipOnUse = false,
            Source = p => Parking ? null : (p.m_leftItem ?? Assassin.OffhandKnife(p)),
            Accepts = OffHandItem,
            Put = (p, item) =>
            {
                // Read before equipping, because equipping can change what the off hand holds.
                var knife = Assassin.OffhandKnife(p);
                // A one-handed knife goes through Assassin.PutOffhand; any other item first clears
                // a held off-hand knife, then equips normally.
                if (Assassin.OneHandedKnife(item))
                    return Assassin.PutOffhand(p, item);
                if (knife != null) Assassin.TakeOffhand(p);
                return p.EquipItem(item, true);
            },
            Take = (p, item) =>
            {
                // The assassin knife leaves through Assassin.TakeOffhand; anything else is plainly
                // unequipped.
                if (item == Assassin.OffhandKnife(p))
                    return Assassin.TakeOffhand(p);
                p.UnequipItem(item, true);
                return true;
            },
        });
    }

    private static bool MainHandItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Tool:
            // Two-handed left-held weapons also count as main-hand items. The slot's source reads
            // them and bows from m_leftItem, where the game keeps them.
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return true;
        }
        return false;
    }

    private static bool OffHandItem(ItemDrop.ItemData item)
    {
        // Shields and torches always fit; a one-handed knife fits only when CanOffhandKnife allows
        // it for the local player.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
            return true;
        // assassins can wield a one-handed knife off the hand while Dual Wield is on
        return Assassin.OneHandedKnife(item) && Assassin.CanOffhandKnife(Player.m_localPlayer);
    }

    /// <summary>Removes every SeneaL contribution.</summary>
    public static void Unregister()
    {
        // Each removal is guarded on its own, so a missing feature does not stop the others from
        // being removed.
        if (Api.Has("settings")) ModSettings.RemoveAll(Owner);
        if (Api.Has("tabs")) CharacterTabs.RemoveAll(Owner);
        if (Api.Has("hud.gauges")) HudGauges.RemoveAll(Owner);
        if (Api.Has("hud")) { HudElements.RemoveAll(Owner); }
        if (Api.Has("slots")) CustomSlots.RemoveAll(Owner);
        HandSlots = false;
        _expGauge = null;
        _dungeonGauge = null;
    }

    public static void UpdateExpGauge(Player player)
    {
        // Without gauge support nothing is created or updated.
        if (!Api.Has("hud.gauges")) return;
        if (_expGauge == null)
        {
            _expGauge = HudGauges.Add(Owner, "jobexp", "Job EXP");
            _expGauge.Shape = GaugeShape.Line;
            _expGauge.Readout = GaugeReadout.Percent;
            _expGauge.SetFill(new Color(0.45f, 0.75f, 1f));
            _expGauge.Anchor = new Vector2(0.5f, 0.03f);
        }

        Job job = JobData.GetJob(player);
        int level = JobData.GetJobLevel(player, job);
        // At or above the cap, exp and next are both 1, so the gauge reads full; e.g. level 50
        // with a cap of 50 gives Set(1, 1) and the text "(cap)".
        bool capped = level >= JobInfo.CurrentCap(job);
        long next = capped ? 1 : JobExp.ExpToNext(job, level);
        long exp = capped ? 1 : JobData.GetJobExp(player, job);
        _expGauge.Set(exp, next);
        // Null text leaves the gauge on its percent readout below the cap.
        _expGauge.Text = capped ? $"{job} Job Lv {level} (cap)" : null;
    }

    /// <summary>One line for whichever dungeon the player is in.</summary>
    public static void UpdateDungeonGauge(Player player)
    {
        if (!Api.Has("hud.gauges")) return;
        // The dungeon state is looked up only above a height of 4000; below it, state stays null.
        var state = player.transform.position.y > 4000f
            ? Dungeons.RoDungeonState.Of(player.transform.position) : null;

        if (_dungeonGauge == null)
        {
            // The gauge is not created until the player is first found in a dungeon.
            if (state == null) return;
            _dungeonGauge = HudGauges.Add(Owner, "dungeon", "Dungeon Gauge");
            _dungeonGauge.Shape = GaugeShape.Line;
            _dungeonGauge.Readout = GaugeReadout.Percent;
            _dungeonGauge.SetFill(new Color(0.8f, 0.2f, 0.25f));
            _dungeonGauge.Anchor = new Vector2(0.929f, 0.695f);
            _dungeonGauge.Length = 186;
            _dungeonGauge.Thickness = 12;
        }

        // Hidden rather than removed on leaving, so it can come back without being rebuilt.
        _dungeonGauge.Visible = state != null;
        if (state == null) return;

        float gauge = state.Gauge();
        _dungeonGauge.Set(gauge, 1f);
        // Text falls through in order: the MVP track line, then the MVP status, then the gauge
        // text; e.g. a gauge of 0.456 reads "Name: 45.6%", and at 1 or above it reads "Something
        // stirs below".
        _dungeonGauge.Text = Dungeons.RoDungeonMvpTrack.Where(player)
            ?? state.MvpStatus()
            ?? (gauge >= 1f ? "Something stirs below" : $"{state.Def.Name}: {gauge * 100f:0.0}%");
    }

    /// <summary>The theme's font, or the game's own when no theme is loaded.</summary>
    public static TMP_FontAsset Font(bool strong = false)
    {
        var font = Api.Has("theme") ? Themes.Font(strong ? ThemeFont.Strong : ThemeFont.Body) : null;
        // Unity's object truth test also sends a destroyed font asset to the fallback.
        return font ? font : UiFactory.FallbackFont();
    }

    public static Color Color(ThemeColor color, Color fallback)
    {
        // The fallback is used both when the theme is absent and when it has no value for that
        // colour.
        return Api.Has("theme") && Themes.TryColor(color, out var got) ? got : fallback;
    }

    public static Sprite Sprite(ThemePart part)
    {
        return Api.Has("theme") ? Themes.Sprite(part) : null;
    }

    /// <summary>
    /// 100 is Unity's default pixels per unit for sprites.
    /// </summary>
    public static float PixelsPerUnit => Api.Has("theme") ? Themes.PixelsPerUnit : 100f;

    public static Sprite Icon(string name)
    {
        // A null or empty name returns null without asking the theme.
        return string.IsNullOrEmpty(name) || !Api.Has("theme.icons") ? null : Themes.Icon(name);
    }
}
