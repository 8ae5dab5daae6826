// Stand-in for the SeneaL UI mod's plug-in: its config, its damage text restyle and the inventory view it puts in the game's inventory panel (shown only while that is open).
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaL.API;
using SeneaLUI.Inv;
using TMPro;
using UnityEngine;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "1.0.0")]
    [BepInDependency("seneaL.valheim.api")]
    public class UiPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> Wallet, Keys;
        internal static ConfigEntry<int> AreaRadius;

        public enum CoinWeight
        {
            Normal,
            Light,
            Feather,
        }

        private void Awake()
        {
            Config.Bind("Automation", "AreaPickup", false, "Pick up every item within AreaRadius");
            AreaRadius = Config.Bind("Automation", "AreaRadius", 5, "Area pickup radius in metres");
            Config.Bind("Automation", "Smelters", false, "Smelters, kilns and fires take fuel and ore from nearby chests");
            Config.Bind("Automation", "SmelterShowAll", false, "Show every input a smelter takes");
            Config.Bind("Automation", "SmelterAuto", false, "Smelters fill themselves");
            Config.Bind("Chests", "FromChests", false, "Craft from nearby chests");
            Config.Bind("Chests", "ChestRange", 20, "Range of the nearby chests in metres");
            Config.Bind("Chests", "BuildFromChests", false, "Build from nearby chests");
            Wallet = Config.Bind("Inventory", "Wallet", false, "A coin wallet slot");
            Keys = Config.Bind("Inventory", "Keys", false, "A key ring slot");
            Config.Bind("Inventory", "CoinWeight", CoinWeight.Normal, "Weight of coins in the wallet");
            Config.Bind("Inventory", "Trash", false, "A trash slot");
            Config.Bind("Inventory", "ConfirmTrash", false, "Ask before trashing");
            Config.Bind("Map", "OreDetect", false, "Ore found nearby is marked on the map");
            Config.Bind("Map", "PingTime", 8, "Seconds a map ping lasts");
            Wallet.SettingChanged += (_, _) => Slots.Park(Player.m_localPlayer);
            Keys.SettingChanged += (_, _) => Slots.Park(Player.m_localPlayer);
            new Harmony("seneaL.valheim.ui").Patch(AccessTools.Method(typeof(DamageText), "AddInworldText"),
                postfix: new HarmonyMethod(typeof(Patches.DamageTextPatch), nameof(Patches.DamageTextPatch.Postfix)));
        }

        private void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui && !InventoryView.Instance)
            {
                var go = new GameObject("SeneaL_Inventory", typeof(RectTransform));
                go.transform.SetParent(gui.m_inventoryRoot ? gui.m_inventoryRoot : gui.transform, false);
                InventoryView.Instance = go.AddComponent<InventoryView>();
            }
            PadNav.Tick();
        }
    }
}

namespace SeneaLUI.Patches
{
    public static class DamageTextPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(DamageText __instance)
        {
            TMP_FontAsset font = Themes.Font(ThemeFont.Strong);
            foreach (TMP_Text text in __instance.GetComponentsInChildren<TMP_Text>(true))
            {
                text.font = font;
            }
        }
    }
}

namespace SeneaLUI.Components
{
    public class FocusRing
    {
        public RectTransform Root;
    }

    public class PadScope
    {
        internal RectTransform _root;
    }
}
