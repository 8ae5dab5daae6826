using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using RagnarokJobs.Creatures;
using UnityEngine;

namespace RagnarokJobs.Dungeons;

/// <summary>
/// Dungeon monsters. CreatureSpawner only, so the spawn is naturally gated: it counts creatures
/// near its spot itself and only spawns while a player is in range. Each kind names its spawner
/// prefab, its creature, its level shares, its pack size, its coin and its gauge points.
/// </summary>
public static class RoDungeonMobs
{
    // Payon. Its coin is the Kind default, the other dungeons set their own.
    internal static readonly Kind Skeleton1 = new()
    {
        Points = 1, Prefab = "RO_PayonSkeletonSpawner", Creature = "Skeleton",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 3, PackMax = 5
    };

    internal static readonly Kind Skeleton2 = new()
    {
        Points = 2, Prefab = "RO_PayonSkeletonSpawner2", Creature = "Skeleton",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 3, PackMax = 5
    };

    internal static readonly Kind Bear = new()
    {
        Points = 8, Prefab = "RO_PayonBearSpawner", Creature = "Bjorn",
        LiveChance = 1f, Levels = new[] { 0f, FoxShare, 0.3f }
    };

    internal static readonly Kind NineTail = new()
    {
        Points = 3, Prefab = "RO_PayonNineTailSpawner", Creature = "RO_NineTail",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 2, PackMax = 3
    };

    internal const float FoxShare = 0.7f;

    // GlastHeim drops its own dungeon coin.
    private const string GlastHeimCoin = "RO_GlastHeimDungeonCoin";

    internal static readonly Kind GhBlob = new()
    {
        Points = 1, Prefab = "RO_GlastHeimBlobSpawner", Creature = "Blob",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 3, PackMax = 5,
        Coin = GlastHeimCoin
    };

    internal static readonly Kind GhSkeleton = new()
    {
        Points = 1, Prefab = "RO_GlastHeimSkeletonSpawner", Creature = "Skeleton_Poison",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 3, PackMax = 5,
        Coin = GlastHeimCoin
    };

    internal static readonly Kind GhOozer = new()
    {
        Points = 2, Prefab = "RO_GlastHeimOozerSpawner", Creature = "BlobElite",
        LiveChance = 1f, Levels = new[] { 0.2f, 0.8f, 0f },
        Coin = GlastHeimCoin
    };

    internal static readonly Kind GhDraugr = new()
    {
        Points = 3, Prefab = "RO_GlastHeimDraugrSpawner", Creature = "Draugr",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 3, PackMax = 5,
        Coin = GlastHeimCoin
    };

    internal static readonly Kind GhElite = new()
    {
        Points = 6, Prefab = "RO_GlastHeimEliteSpawner", Creature = "Draugr_Elite",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 2, PackMax = 3,
        Coin = GlastHeimCoin
    };

    internal static readonly Kind GhAbomination = new()
    {
        Points = 15, Prefab = "RO_GlastHeimAbominationSpawner", Creature = "Abomination",
        LiveChance = 1f, Levels = new[] { 0f, FoxShare, 0.3f },
        Coin = GlastHeimCoin
    };

    // Geffen drops its own dungeon coin. All six Geffen spawners use it.
    private const string GeffenCoin = "RO_GeffenDungeonCoin";

    internal static readonly Kind GefBat = new()
    {
        Points = 1, Prefab = "RO_GeffenBatSpawner", Creature = "Bat",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 3, PackMax = 5,
        Coin = GeffenCoin
    };

    internal static readonly Kind GefUlv = new()
    {
        Points = 2, Prefab = "RO_GeffenUlvSpawner", Creature = "Ulv",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 2, PackMax = 3,
        Coin = GeffenCoin
    };

    internal static readonly Kind GefFenring = new()
    {
        Points = 3, Prefab = "RO_GeffenFenringSpawner", Creature = "Fenring",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 2, PackMax = 3,
        Coin = GeffenCoin
    };

    internal static readonly Kind GefCultist = new()
    {
        Points = 6, Prefab = "RO_GeffenCultistSpawner", Creature = "Fenring_Cultist",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 1, PackMax = 2,
        Coin = GeffenCoin
    };

    internal static readonly Kind GefJakk = new()
    {
        Points = 3, Prefab = "RO_GeffenJakkSpawner", Creature = "RO_Jakk",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 2, PackMax = 3,
        Coin = GeffenCoin
    };

    internal static readonly Kind GefGolem = new()
    {
        Points = 12, Prefab = "RO_GeffenGolemSpawner", Creature = "StoneGolem",
        LiveChance = 1f, Levels = new[] { 0f, FoxShare, 0.3f },
        Coin = GeffenCoin
    };

    // Pyramid drops its own dungeon coin, same role as RO_PayonDungeonCoin and RO_GeffenDungeonCoin above.
    private const string PyramidCoin = "RO_PyramidDungeonCoin";

    internal static readonly Kind PyrMummy = new()
    {
        Points = 2, Prefab = "RO_PyramidMummySpawner", Creature = "RO_Mummy",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 2, PackMax = 3,
        Coin = PyramidCoin
    };

    internal static readonly Kind PyrSquito = new()
    {
        Points = 3, Prefab = "RO_PyramidSquitoSpawner", Creature = "Deathsquito",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 2, PackMax = 3,
        Coin = PyramidCoin
    };

    internal static readonly Kind PyrMummy2 = new()
    {
        Points = 3, Prefab = "RO_PyramidMummySpawner2", Creature = "RO_Mummy",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 2, PackMax = 3,
        Coin = PyramidCoin
    };

    internal static readonly Kind PyrFuling = new()
    {
        Points = 3, Prefab = "RO_PyramidFulingSpawner", Creature = "Goblin",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 2, PackMax = 3,
        Coin = PyramidCoin
    };

    internal static readonly Kind PyrShaman = new()
    {
        Points = 6, Prefab = "RO_PyramidShamanSpawner", Creature = "GoblinShaman",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 1, PackMax = 2,
        Coin = PyramidCoin
    };

    internal static readonly Kind PyrBrute = new()
    {
        Points = 12, Prefab = "RO_PyramidBruteSpawner", Creature = "GoblinBrute",
        LiveChance = 1f, Levels = new[] { 0f, FoxShare, 0.3f },
        Coin = PyramidCoin
    };

    // Abbey drops its own dungeon coin, same role as RO_PayonDungeonCoin/RO_GeffenDungeonCoin/RO_PyramidDungeonCoin above.
    private const string AbbeyCoin = "RO_AbbeyDungeonCoin";

    internal static readonly Kind AbSeeker = new()
    {
        Points = 3, Prefab = "RO_AbbeySeekerSpawner", Creature = "Seeker",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 2, PackMax = 3,
        Coin = AbbeyCoin
    };

    internal static readonly Kind AbTick = new()
    {
        Points = 2, Prefab = "RO_AbbeyTickSpawner", Creature = "Tick",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 3, PackMax = 4,
        Coin = AbbeyCoin
    };

    internal static readonly Kind AbSeeker2 = new()
    {
        Points = 4, Prefab = "RO_AbbeySeekerSpawner2", Creature = "Seeker",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 2, PackMax = 3,
        Coin = AbbeyCoin
    };

    internal static readonly Kind AbHellFly = new()
    {
        Points = 5, Prefab = "RO_AbbeyHellFlySpawner", Creature = "RO_HellFly",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 2, PackMax = 3,
        Coin = AbbeyCoin
    };

    internal static readonly Kind AbMage = new()
    {
        Points = 6, Prefab = "RO_AbbeyMageSpawner", Creature = "DvergerMageFire",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 1, PackMax = 2,
        Coin = AbbeyCoin
    };

    internal static readonly Kind AbSoldier = new()
    {
        Points = 14, Prefab = "RO_AbbeySoldierSpawner", Creature = "SeekerBrute",
        LiveChance = 1f, Levels = new[] { 0f, FoxShare, 0.3f },
        Coin = AbbeyCoin
    };

    // Thor drops its own dungeon coin, same role as the Payon/Geffen/Pyramid/Abbey coins above.
    private const string ThorCoin = "RO_ThorDungeonCoin";

    internal static readonly Kind ThWarrior = new()
    {
        Points = 3, Prefab = "RO_ThorWarriorSpawner", Creature = "Charred_Melee",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 2, PackMax = 3,
        Coin = ThorCoin
    };

    internal static readonly Kind ThArcher = new()
    {
        Points = 3, Prefab = "RO_ThorArcherSpawner", Creature = "Charred_Archer",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 2, PackMax = 3,
        Coin = ThorCoin
    };

    internal static readonly Kind ThBlob = new()
    {
        Points = 2, Prefab = "RO_ThorBlobSpawner", Creature = "BlobLava",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 2, PackMax = 3,
        Coin = ThorCoin
    };

    internal static readonly Kind ThWarrior2 = new()
    {
        Points = 4, Prefab = "RO_ThorWarriorSpawner2", Creature = "Charred_Melee",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 2, PackMax = 3,
        Coin = ThorCoin
    };

    internal static readonly Kind ThAsksvin = new()
    {
        Points = 6, Prefab = "RO_ThorAsksvinSpawner", Creature = "RO_RedAsksvin",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 1, PackMax = 2,
        Coin = ThorCoin
    };

    internal static readonly Kind ThMage = new()
    {
        Points = 6, Prefab = "RO_ThorMageSpawner", Creature = "Charred_Mage",
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 1, PackMax = 2,
        Coin = ThorCoin
    };

    internal static readonly Kind ThMorgen = new()
    {
        Points = 15, Prefab = "RO_ThorMorgenSpawner", Creature = "Morgen_NonSleeping",
        LiveChance = 1f, Levels = new[] { 0f, FoxShare, 0.3f },
        Coin = ThorCoin
    };

    // Odin drops its own dungeon coin, same role as the Payon/Geffen/Pyramid/Abbey/Thor coins above.
    private const string OdinCoin = "RO_OdinDungeonCoin";

    // Creature of both Skeggiold spawners.
    internal const string SkeggioldPrefab = "RO_Skeggiold";

    internal static readonly Kind OdSkeggiold = new()
    {
        Points = 5, Prefab = "RO_OdinSkeggioldSpawner", Creature = SkeggioldPrefab,
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.8f, 0f }, PackMin = 1, PackMax = 2,
        Coin = OdinCoin
    };

    internal static readonly Kind OdSkeggiold2 = new()
    {
        Points = 6, Prefab = "RO_OdinSkeggioldSpawner2", Creature = SkeggioldPrefab,
        LiveChance = 0.68f, Levels = new[] { 0.2f, 0.65f, 0.15f }, PackMin = 1, PackMax = 2,
        Coin = OdinCoin
    };

    internal static readonly Kind OdValkyrie = new()
    {
        // FallenValkyrie, always at level 1 and alone.
        Points = 8, Prefab = "RO_OdinValkyrieSpawner", Creature = "FallenValkyrie",
        LiveChance = 0.68f, Levels = new[] { 1f, 0f, 0f }, PackMin = 1, PackMax = 1,
        Coin = OdinCoin
    };

    internal static readonly Kind OdChosen = new()
    {
        // RO_Valkyrie, always at level 1 and alone, live on about a third of its spots.
        Points = 15, Prefab = "RO_OdinChosenSpawner", Creature = "RO_Valkyrie",
        LiveChance = 0.35f, Levels = new[] { 1f, 0f, 0f },
        Coin = OdinCoin
    };

    internal sealed class Kind
    {
        public string Prefab;
        public string Creature;
        public float LiveChance;
        public float[] Levels;
        public int PackMin = 1;
        public int PackMax = 1;
        public string Coin = "RO_PayonDungeonCoin";
        // Gauge points per kill, multiplied by the creature's counted level.
        public int Points = 1;
    }

    private static readonly Kind[] Kinds;

    static RoDungeonMobs()
    {
        Kinds = new[]
        {
            Skeleton1, Skeleton2, Bear, NineTail,
            GhBlob, GhSkeleton, GhOozer, GhDraugr, GhElite, GhAbomination,
            GefBat, GefUlv, GefFenring, GefCultist, GefJakk, GefGolem,
            PyrMummy, PyrSquito, PyrMummy2, PyrFuling, PyrShaman, PyrBrute,
            AbSeeker, AbTick, AbSeeker2, AbHellFly, AbMage, AbSoldier,
            ThWarrior, ThArcher, ThBlob, ThWarrior2, ThAsksvin, ThMage, ThMorgen,
            OdSkeggiold, OdSkeggiold2, OdValkyrie, OdChosen,
        };
    }

    internal const string DungeonKey = "RO_DungeonMob";

    /// <summary>Alt spot hash. The given share of spots get the alternative instead of the main
    /// spawner. Deterministic per position so host and every client roll the same thing.</summary>
    internal static bool AltSpot(Vector3 pos, float share) => Hash(pos, 739982445u) < share;

    /// <summary>Second alt spot hash, with its own salt.</summary>
    internal static bool Alt2Spot(Vector3 pos, float share) => Hash(pos, 2135587861u) < share;

    private static float Hash(Vector3 pos, uint salt)
    {
        // Coordinates are rounded to a tenth of a unit, so two spawners less than 0.05 apart on x
        // and z hash alike; y is ignored, so stacked spots on different floors roll the same.
        int h = Mathf.RoundToInt(pos.x * 10f) * 73856093
                ^ Mathf.RoundToInt(pos.z * 10f) * 19349663
                ^ (int)salt;
        // Murmur-style finalizer: xor-shift and multiply so that neighbouring spot coordinates
        // land far apart in the 0 to 1 result.
        h = (h ^ (h >>> 15)) * unchecked((int)0x85ebca77);
        h = (h ^ (h >>> 13)) * unchecked((int)0xc2b2ae3d);
        h = h ^ (h >>> 16);
        // The unsigned remainder keeps the result in 0 to 0.9999 in steps of 0.0001, so a share of
        // 0 never passes and a share of 1 always does.
        return (uint)h % 10000u / 10000f;
    }
    internal const string SpawnerFillKey = "ro_dungeon_fill";
    internal const string PackKey = "ro_dungeon_pack";
    internal const string CoinKey = "ro_dungeon_coin";
    internal const string PointsKey = "ro_dungeon_points";
    internal const string BasePointsKey = "ro_dungeon_points_base";

    // Star Level System scales creatures itself. When it is loaded the level roll stays its
    // business, otherwise levels would be rolled twice.
    internal const string SlsGuid = "MidnightsFX.StarLevelSystem";

    /// <summary>
    /// Checked on every call, so the answer follows the loaded plugin set at call time.
    /// </summary>
    internal static bool Sls => Chainloader.PluginInfos.ContainsKey(SlsGuid);
    /// <summary>Creature level for the gauge formula, clamped to 1-3.</summary>
    internal const int MaxCountedLevel = 3;
    /// <summary>
    /// A missing character counts as level 1; levels above 3, as from another scaling plugin, count
    /// as 3.
    /// </summary>
    internal static int CountedLevel(Character c) => Mathf.Clamp(c ? c.GetLevel() : 1, 1, MaxCountedLevel);
    internal static GameObject SpawnerPrefab(Kind kind)
    {
        // A spawner prefab that is already registered is used as it is; otherwise an empty
        // persistent spawner for the kind's creature is built and registered.
        GameObject prefab = PrefabManager.Instance.GetPrefab(kind.Prefab);
        if (prefab != null) return prefab;
        GameObject creature = PrefabManager.Instance.GetPrefab(kind.Creature);
        if (creature == null)
        {
            Plugin.Log.LogWarning($"Dungeons: no vanilla {kind.Creature}, its spawners are left out");
            // Null tells the caller this kind has no spawner; no prefab is registered.
            return null;
        }
        GameObject go = PrefabManager.Instance.CreateEmptyPrefab(kind.Prefab, true);
        // The empty prefab carries a collider and mesh; they are removed so the spawner is
        // invisible and blocks nothing.
        UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>(), true);
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>(), true);
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>(), true);
        // Persistent so the spawner's ZDO survives zone unloads, keeping its pack and fill keys.
        go.GetComponent<ZNetView>().m_persistent = true;
        CreatureSpawner spawner = go.AddComponent<CreatureSpawner>();
        spawner.m_creaturePrefab = creature;
        spawner.m_minLevel = 1;
        spawner.m_maxLevel = 1;
        // Zero respawn time lets the spawner refill as soon as its creature is gone and a player
        // is near.
        spawner.m_respawnTimeMinuts = 0f;
        spawner.m_triggerDistance = 45f;                     // empty while nobody is near
        spawner.m_setPatrolSpawnPoint = true;                // patrol anchor for the fall back check
        PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, false));
        return go;
    }

    internal static Kind KindOf(CreatureSpawner sp)
    {
        if (!sp) return null;
        string prefab = Utils.GetPrefabName(sp.gameObject);
        // Linear scan over the kind list; a spawner prefab that is no kind returns null and is
        // left to vanilla.
        foreach (Kind k in Kinds) if (k.Prefab == prefab) return k;
        return null;
    }

    /// <summary>Roll vs liveChance on spawner position.</summary>
    internal static bool Live(Kind kind, Vector3 pos)
    {
        // Kinds at 1 skip the hash, so bosses and oozers are live on every spot.
        if (kind.LiveChance >= 1f) return true;
        // Same coordinate mix as Hash but with its own fixed salt, so the live roll is independent
        // of the alt spot rolls and every peer gets the same answer for a position.
        int h = Mathf.RoundToInt(pos.x * 10f) * 73856093 ^ Mathf.RoundToInt(pos.z * 10f) * 19349663 ^ unchecked((int)0x5bd1e995);
        h = (h ^ (h >>> 15)) * unchecked((int)0x85ebca77);
        // Only two mixing rounds here, unlike Hash; changing the mix changes which existing spots
        // are live.
        h = h ^ (h >>> 13);
        return (uint)h % 10000u / 10000f < kind.LiveChance;
    }

    /// <summary>Roll a level (1 to 3) from the kind's level shares.</summary>
    internal static int Level(Kind kind)
    {
        // Levels are cumulative shares: with { 0.2, 0.65, 0.15 } a roll of 0.5 passes 0.2, leaves
        // 0.3 under 0.65, and gives level 2.
        float roll = UnityEngine.Random.value;
        for (int i = 0; i < kind.Levels.Length; i++)
        {
            if (roll < kind.Levels[i]) return i + 1;
            roll -= kind.Levels[i];
        }
        // Reached only when the shares sum below 1 and the roll lands past them, or when Levels is
        // empty.
        return 1;
    }
}

/// <summary>Liveness gate: a spawner whose position fails its kind's live chance never updates,
/// so it never spawns.</summary>
[HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.UpdateSpawner))]
internal static class RoDungeonMobLive
{
    private static bool Prefix(CreatureSpawner __instance)
    {
        RoDungeonMobs.Kind kind = RoDungeonMobs.KindOf(__instance);
        // Returning false skips the original UpdateSpawner entirely, so a dead spot never counts,
        // never spawns.
        return kind == null || RoDungeonMobs.Live(kind, __instance.transform.position);
    }
}

/// <summary>Spawn hook: marks the dungeon creature, rolls its level and plants the rest of the
/// pack around the spawner.</summary>
[HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
internal static class RoDungeonMobStars
{
    private static void Postfix(CreatureSpawner __instance, ZNetView __result)
    {
        RoDungeonMobs.Kind kind = RoDungeonMobs.KindOf(__instance);
        if (!__result || kind == null) return;
        Setup(kind, __result);
        // Range with ints excludes the upper bound, hence PackMax + 1; PackMin 3 and PackMax 5
        // give 3, 4 or 5.
        int total = UnityEngine.Random.Range(kind.PackMin, kind.PackMax + 1);
        int extra = total - 1;
        // The pack size counts the first creature plus the extras and is stored on the spawner,
        // not on the creatures.
        __instance.GetComponent<ZNetView>()?.GetZDO()?.Set(RoDungeonMobs.PackKey, extra + 1);
        GameObject prefab = __instance.m_creaturePrefab;
        // The loop stops if the spawner's prefab is gone, and with a pack of one nothing more is
        // planted.
        for (int i = 0; i < extra && prefab; i++)
        {
            // Extras are spread evenly round a circle with up to 0.6 of a slot of jitter; with 3
            // extras each sits about 120 to 190 degrees from the next.
            float ang = (i + UnityEngine.Random.value * 0.6f) / Mathf.Max(1, extra)
                        * Mathf.PI * 2f;
            // Offsets are 1.2 to 2.2 units out on the flat; height comes from PackSpot.
            Vector3 off = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang))
                          * UnityEngine.Random.Range(1.2f, 2.2f);
            GameObject go = UnityEngine.Object.Instantiate(
                prefab,
                // Same as the first one, horizontal offsets drop neighbours behind walls and gorges.
                PackSpot(__instance.transform.position, off),
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView zn = go.GetComponent<ZNetView>();
            // Extras go through the same Setup, so they carry the dungeon flag, coin, points and
            // their own level roll.
            if (zn) Setup(kind, zn);
        }
    }

    /// <summary>Pack member spot. The offset is shortened before a wall, then dropped onto the
    /// floor below; with no floor within reach the spawner spot is used.</summary>
    private static Vector3 PackSpot(Vector3 spot, Vector3 offset)
    {
        int solid = ZoneSystem.instance.m_solidRayMask;      // terrain and solid, no water
        // Rays start half a unit up so the floor under the spawner does not block the sideways
        // cast.
        Vector3 head = spot + Vector3.up * 0.5f;
        float distance = offset.magnitude;
        // The wall ray runs 0.6 beyond the offset and stops 0.6 short of a hit, so a member never
        // sits in or against the wall; distance never goes negative.
        if (Physics.Raycast(head, offset.normalized, out var wall, distance + 0.6f, solid))
            distance = Mathf.Max(0f, wall.distance - 0.6f);
        // The floor search reaches only 3 units down; deeper gaps fall back to the spawner spot.
        if (!Physics.Raycast(head + offset.normalized * distance, Vector3.down,
                out var hit, 3f, solid))
            return spot;                                     // no floor under the offset, first spot
        // Lifted 0.2 so the creature does not start inside the floor.
        return hit.point + Vector3.up * 0.2f;
    }

    private static void Setup(RoDungeonMobs.Kind kind, ZNetView view)
    {
        view.GetZDO()?.Set(RoDungeonMobs.DungeonKey, true);
        // Literal keys equal CoinKey and BasePointsKey; renaming either constant without these
        // lines breaks the gauge and coin reads.
        view.GetZDO()?.Set("ro_dungeon_coin", kind.Coin);
        view.GetZDO()?.Set("ro_dungeon_points_base", kind.Points);
        BaseAI ai;
        if (!RoDungeonMobs.Sls)
        {
            int level = RoDungeonMobs.Level(kind);
            // Level 1 is the spawn default set on the spawner, so only higher rolls are written.
            if (level > 1) view.GetComponent<Character>()?.SetLevel(level);
        }
        // Home spot is the anchor of the fall back rule (RoDungeonMobFall).
        ai = view.GetComponent<BaseAI>();
        // Patrol point is set at the spawn position, and is the home used by the fall back rule.
        if (ai) ai.SetPatrolPoint();
    }
}

/// <summary>Fall back rule: a dungeon creature that has dropped below the dungeon floors is put
/// back at the spot of its dungeon nearest to its home spot.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
internal static class RoDungeonMobFall
{
    // Between these heights a dungeon creature has fallen out of its dungeon.
    private const float Floor = 5080f;
    private const float Ground = 1000f;

    private static void Postfix(BaseAI __instance)
    {
        Vector3 pos = __instance.transform.position;
        // Only creatures between heights 1000 and 5080 are touched; those above are in their
        // dungeon, those below are in the world and left alone.
        if (pos.y > Floor || pos.y < Ground) return;
        ZNetView view = __instance.m_nview;
        // Only the owner moves the creature, so peers do not fight over its position.
        if (!view || !view.IsValid() || !view.IsOwner() ||
            !view.GetZDO().GetBool(RoDungeonMobs.DungeonKey, false)) return;
        // Without a patrol point the current spot stands in as home.
        if (!__instance.GetPatrolPoint(out Vector3 home)) home = pos;
        RoDungeonState state = RoDungeonState.Of(pos);
        // Outside any dungeon the creature stays where it is.
        if (!state) return;
        __instance.transform.position = state.NearestSpot(home) + Vector3.up * 0.5f;
        Rigidbody body = __instance.GetComponent<Rigidbody>();
        // Velocity is cleared, else the fall speed carries on after the move.
        if (body) body.velocity = Vector3.zero;
    }
}

/// <summary>Gauge: a dungeon creature's death adds its base points times its counted level to
/// the gauge of the dungeon it died in.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class RoDungeonGaugeKill
{
    private static void Prefix(Character __instance)
    {
        ZNetView view = __instance.m_nview;
        // Only the owner adds points, so one death is counted once across peers.
        if (!view || !view.IsValid() || !view.IsOwner() ||
            !view.GetZDO().GetBool(RoDungeonMobs.DungeonKey, false)) return;
        ZDO zdo = view.GetZDO();
        // Without base points the stored points value is used as it is.
        int basePoints = zdo.GetInt(RoDungeonMobs.BasePointsKey, 0);
        // Base points times counted level: a level 3 Bear gives 8 x 3 = 24; a creature at level 5
        // still counts as 3.
        int points = basePoints > 0
            ? basePoints * RoDungeonMobs.CountedLevel(__instance)
            : zdo.GetInt(RoDungeonMobs.PointsKey, 1);
        // The gauge goes to the dungeon at the death position, which may differ from the spawner's
        // dungeon.
        RoDungeonState.Of(__instance.transform.position)?.AddGauge(points);
    }
}

/// <summary>Peace rule: dungeon creatures don't fight each other, and dungeon dvergr are
/// hostile to players. Everything else keeps vanilla.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
internal static class RoDungeonMobPeace
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // Only turns an existing hostility off; it never makes two dungeon creatures allies of
        // anyone else.
        if (__result && Dungeon(a) && Dungeon(b)) { __result = false; return; }
        // Only turns hostility on, and only between a dungeon dvergr and a player, in either
        // order.
        if (!__result && (Hostile(a, b) || Hostile(b, a))) __result = true;
    }

    /// <summary>A dungeon dvergr against a player.</summary>
    private static bool Hostile(Character dvergr, Character other) =>
        dvergr && other && dvergr.GetFaction() == Character.Faction.Dverger &&
        other.IsPlayer() && Dungeon(dvergr);

    /// <summary>Dungeon creature by ZDO flag, plus MVP bosses and their slaves high above
    /// the world.</summary>
    private static bool Dungeon(Character c)
    {
        // Players and tamed creatures are never dungeon creatures, even if flagged.
        if (!c || c.IsPlayer() || c.IsTamed()) return false;
        ZNetView view = c.m_nview;
        if (!view || !view.IsValid()) return false;
        ZDO zdo = view.GetZDO();
        if (zdo.GetBool(RoDungeonMobs.DungeonKey, false)) return true;
        // Unflagged creatures count only above height 4000 and only when an MVP or marked as its
        // slave.
        return c.transform.position.y > 4000f &&
               (RoMvps.Of(c) != null || zdo.GetBool("ro_mvp_slave", false));
    }
}
