/*
 * Adds one coin item per dungeon once the vanilla prefabs are ready, and adds those coins to the
 * drops of dungeon mobs. AddCoin skips coins whose prefab already exists, sets value, stack size
 * and teleportability, and, when a graphics device is present, redraws the coin icon over a
 * rounded badge in the dungeon's colour. The Harmony postfix on GenerateDropList adds the coin
 * named on the mob's ZDO, only for mobs flagged as dungeon mobs, in an amount of Drop times the
 * mob's counted level.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace RagnarokJobs.Dungeons
{
    /**
     * A coin for each dungeon, dropped by the dungeon's mobs: bosses drop the most, elites a few,
     * the rest one or two, times the mob's counted level. Andvari, the Lost Dvergr, trades for them.
     */
    public static class DungeonCoins
    {
        public const string PayonCoin = "RO_PayonDungeonCoin";
        public const string GlastHeimCoin = "RO_GlastHeimDungeonCoin";
        public const string GeffenCoin = "RO_GeffenDungeonCoin";
        public const string PyramidCoin = "RO_PyramidDungeonCoin";
        public const string AbbeyCoin = "RO_AbbeyDungeonCoin";
        public const string ThorCoin = "RO_ThorDungeonCoin";
        public const string OdinCoin = "RO_OdinDungeonCoin";

        /// <summary>
        /// Each entry: prefab, display name, place used in the description, item value and badge
        /// colour.
        /// </summary>
        private static readonly (string, string, string, int, Color)[] Coins =
        {
            (PayonCoin, "Payon Dungeon Coin", "the Payon Cave", 2, new(0.31f, 0.88f, 0.48f)),
            (GlastHeimCoin, "Glast Heim Dungeon Coin", "Glast Heim", 4, new(200 / 255f, 212 / 255f, 58 / 255f)),
            (GeffenCoin, "Geffen Dungeon Coin", "the Geffen Dungeon", 6, new(226 / 255f, 244 / 255f, 1f)),
            (PyramidCoin, "Pyramid Dungeon Coin", "the Pyramid", 10, new(1f, 190 / 255f, 58 / 255f)),
            (AbbeyCoin, "Abbey Dungeon Coin", "the Cursed Abbey", 15, new(176 / 255f, 108 / 255f, 1f)),
            (ThorCoin, "Thor Dungeon Coin", "Thor's Volcano", 22, new(1f, 74 / 255f, 42 / 255f)),
            (OdinCoin, "Odin Temple Coin", "Odin's Temple", 30, new(63 / 255f, 240 / 255f, 224 / 255f))
        };

        /// <summary>
        /// Deferred through WhenReady so the items are made only after the vanilla prefabs can be
        /// looked up.
        /// </summary>
        public static void Register() => VanillaPrefabs.WhenReady(AddItems);

        private static void AddItems()
        {
            foreach ((string prefab, string name, string place, int value, Color colour) in Coins)
                AddCoin(prefab, name, place, value, colour);
        }

        private static void AddCoin(string prefab, string name, string place, int value, Color colour)
        {
            // Skips a coin whose prefab already exists, so it is not registered twice.
            if (VanillaPrefabs.Existing(prefab))
                return;

            var item = new CustomItem(prefab, "Coins", new ItemConfig
            {
                Name = name,
                Description = "An old coin from " + place + ", stamped with a forgotten mark. "
                    + "Andvari, the Lost Dvergr, trades it for real coins."
            });
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_value = value;
            shared.m_maxStackSize = 999;
            shared.m_teleportable = true;

            // the coin's icon drawn over a rounded badge in the dungeon's colour
            Sprite icon = null;
            // Drawing needs a GPU, so a headless game with the Null device keeps the original
            // icon; so does any exception, which is logged with the coin's name.
            if (shared.m_icons != null && shared.m_icons.Length > 0
                && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                try { icon = OnBackground(shared.m_icons[0], colour, prefab); }
                catch (Exception ex) { Plugin.Log.LogWarning(name + " icon: " + ex.Message); }
            }
            if (icon)
                shared.m_icons = new[] { icon };

            ItemManager.Instance.AddItem(item);
        }

        private static Sprite OnBackground(Sprite src, Color colour, string prefab)
        {
            // Blitting the whole texture into a temporary render texture lets the pixels be read
            // back even when the source texture is not readable.
            RenderTexture full = RenderTexture.GetTemporary(src.texture.width,
                src.texture.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src.texture, full);
            RenderTexture old = RenderTexture.active;
            RenderTexture.active = full;
            // Only the sprite's own rectangle of its texture is copied into the coin texture.
            Rect tile = src.textureRect;
            var coin = new Texture2D((int)tile.width, (int)tile.height, TextureFormat.RGBA32, false);
            coin.ReadPixels(new Rect(tile.x, tile.y, tile.width, tile.height), 0, 0);
            coin.Apply();
            // The previously active render texture is restored before the temporary one is
            // released.
            RenderTexture.active = old;
            RenderTexture.ReleaseTemporary(full);

            const int res = 128;
            var icon = new Texture2D(res, res, TextureFormat.RGBA32, false) { name = prefab + "_icon" };
            var pixels = new Color[res * res];
            for (int y = 0; y < res; y++)
                for (int x = 0; x < res; x++)
                {
                    // Rounded-square distance: res / 2 is integer division (64), the flat inner
                    // square has a half-side of 38 and corners of radius 20, so the badge reaches
                    // 58 px from the centre. Pixel (120, 64) gives dx 18.5, dy 0, field -1.5 and
                    // is opaque; pixel (0, 64) gives dx 25.5, field 5.5 and is transparent.
                    float dx = Mathf.Max(0f, Mathf.Abs(x + 0.5f - res / 2) - 38f);
                    float dy = Mathf.Max(0f, Mathf.Abs(y + 0.5f - res / 2) - 38f);
                    float field = Mathf.Sqrt(dx * dx + dy * dy) - 20f;
                    // Goes from 0 to 1 across about one pixel at the badge edge, which smooths the
                    // outline.
                    float band = Mathf.Clamp01(0.5f - field);
                    // darker at the badge's edge, full colour further inside
                    Color back = Color.Lerp(colour * 0.55f, colour, Mathf.Clamp01(-field / 10f));
                    back.a = band * 0.95f;
                    // The coin is stretched over the whole 128 by 128 tile with bilinear sampling,
                    // whatever the size of its source rectangle.
                    Color part = coin.GetPixelBilinear((x + 0.5f) / res, (y + 0.5f) / res);
                    Color blended = Color.Lerp(back, new Color(part.r, part.g, part.b, 1f), part.a);
                    // Keeps the badge opaque where the coin is transparent, and the coin visible
                    // outside the badge.
                    blended.a = Mathf.Max(back.a, part.a);
                    pixels[y * res + x] = blended;
                }
            icon.SetPixels(pixels);
            icon.Apply();
            // Only the temporary coin texture is destroyed; the icon texture lives on in the
            // returned sprite.
            UnityEngine.Object.Destroy(coin);
            return Sprite.Create(icon, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f));
        }

        // coins per kill, before the mob's counted level
        internal static int Drop(Character c)
        {
            // Random.Range with integers excludes its upper bound: these kinds drop 4 to 6, the
            // next group 2 to 4, the rest 1 or 2.
            string who = Utils.GetPrefabName(c.gameObject);
            if (who == "Bjorn" || who == "Abomination" || who == "StoneGolem")
                return UnityEngine.Random.Range(4, 7);
            if (who == "RO_NineTail" || who == "Draugr_Elite" || who == "Fenring_Cultist")
                return UnityEngine.Random.Range(2, 5);
            return UnityEngine.Random.Range(1, 3);
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class DungeonCoinDrop
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            Character c = __instance.GetComponent<Character>();
            ZNetView nview = c ? c.m_nview : null;
            // Only mobs whose ZDO carries the RO_DungeonMob flag drop coins.
            if (!nview || !nview.IsValid() || !nview.GetZDO().GetBool("RO_DungeonMob", false))
                return;
            // A mob without a coin key drops the Payon coin.
            string coinPrefab = nview.GetZDO().GetString("ro_dungeon_coin", DungeonCoins.PayonCoin);
            // With no ZNetScene or no such prefab, no coin is added.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(coinPrefab) : null;
            if (!prefab)
                return;
            // For example a draw of 2 with a counted level of 3 adds 6 coins.
            __result.Add(new KeyValuePair<GameObject, int>(prefab,
                DungeonCoins.Drop(c) * RoDungeonMobs.CountedLevel(c)));
        }
    }
}
