/*
 * Holds one dungeon's settings as plain fields filled in elsewhere. Wares joins the dungeon's own
 * wares with Andvari's always-stocked wares and the dead branch of its biome. GaugeFull works out,
 * once, 35% of the points expected from killing every spawn, using Points for each mob kind.
 */
using System;
using System.Linq;
using UnityEngine;
using RagnarokJobs.Creatures;

namespace RagnarokJobs.Dungeons
{
    /**
     * One world dungeon's definition: its levels and their mobs, its sky, music, biome and
     * textures, its coin and boss, Andvari's wares, and the points that fill its gauge.
     */
    internal sealed class DungeonDef
    {
        public string Location;
        public string Name;
        public bool NightSky;
        public bool NoonSky;
        public string Music;
        public Heightmap.Biome Biome;
        public Color Warp;

        public bool OpenSky => NightSky || NoonSky;

        /// <summary>
        /// Either open sky gives the "Clear" environment; otherwise "Crypt".
        /// </summary>
        public string Environment => OpenSky ? "Clear" : "Crypt";

        public LevelDef[] Levels;
        public (string Floor, string Wall)[] Textures;
        public LevelMobs[] Mobs;
        public string Coin;
        public Func<RoMvpDef> Mvp;

        /// <summary>
        /// Starts empty so Wares still returns the always wares and the branch when none were set.
        /// </summary>
        private (string, int, int, int)[] _wares = new (string, int, int, int)[0];

        // share of the dungeon's expected points that fills the gauge
        private const float GaugeShare = 0.35f;
        private int _gaugeFull;

        public (string, int, int, int)[] Wares
        {
            // Builds a new array on every read, in the order own wares, always wares, branch;
            // Andvari.Remaining reads it on each call.
            get => _wares.Concat(Andvari.AlwaysWares).Concat(Andvari.BranchWare(Biome)).ToArray();
            set => _wares = value;
        }
        public int LastLevel => Levels.Length;
        public int GaugeFull
            => _gaugeFull > 0 ? _gaugeFull : (_gaugeFull = Mathf.Max(1, Mathf.RoundToInt(FillPoints() * GaugeShare)));

        /// <summary>
        /// Mobs is indexed alongside Levels, so it needs at least as many entries as Levels.
        /// </summary>
        private float FillPoints()
        {
            float points = 0f;
            for (int i = 0; i < Levels.Length; i++)
            {
                int spots = Levels[i].MobSpots.Length;
                LevelMobs lv = Mobs[i];
                float share = 1f - lv.AltShare;
                // The shares add up to one: main gets (1 - AltShare)(1 - Alt2Share), Alt gets
                // AltShare, Alt2 gets (1 - AltShare)Alt2Share. The den kind is counted once per
                // bear spot.
                points += Points(lv.Main) * spots * share * (1f - lv.Alt2Share);
                if (lv.Alt != null)
                    points += Points(lv.Alt) * spots * lv.AltShare;
                if (lv.Alt2 != null)
                    points += Points(lv.Alt2) * spots * share * lv.Alt2Share;
                if (lv.Den != null)
                    points += Points(lv.Den) * Levels[i].Bears.Length;
            }
            return points;
        }

        private static float Points(RoDungeonMobs.Kind k)
        {
            float tiers = 0f;
            for (int i = 0; i < k.Levels.Length; i++)
                tiers += k.Levels[i] * (i + 1);
            // Tier weights count level i + 1 by its share: Levels {0.5, 0.5} give 1.5. That is
            // multiplied by the live chance, the mean pack size and the kind's points.
            return k.LiveChance * (k.PackMin + k.PackMax) / 2f * k.Points * tiers;
        }

        public float MinAltitude = 2f;
        public float MaxDistance = 4500f;
        public float MaxTerrainDelta = 3f;
        public float LightReach = 1f;
        public float LightGlow = 1f;
        public bool RandomRotation = true;
        public int AndvariLevel = 1;        // the level whose Andvari point places him
    }
}
