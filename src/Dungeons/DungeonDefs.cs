namespace RagnarokJobs.Dungeons;

/// <summary>
/// One immutable definition per dungeon. Per-floor lists (Textures, Mobs) are indexed in parallel,
/// so each dungeon keeps exactly two entries in both.
/// </summary>
internal static class DungeonDefs
{
    /// <summary>
    /// Payon sets no MinAltitude, MaxDistance or RandomRotation and so relies on the DungeonDef
    /// defaults for placement.
    /// </summary>
    internal static readonly DungeonDef Payon = new()
    {
        Location = "RO_Dungeon_PayonCave", Name = "Payon Cave", Music = "payon_dun",
        Biome = Heightmap.Biome.BlackForest, Warp = new UnityEngine.Color(0.30980393f, 0.8784314f, 0.47843137f),
        Levels = PayonCaveData.Levels, // three spawning tours + Pasana's den
        Textures = [("RO_PayonCave_Floor.png", "RO_PayonCave_Rock.png"),
                    ("RO_PayonCave_Floor.png", "RO_PayonCave_Rock.png")],
        Mobs = [new LevelMobs { Main = RoDungeonMobs.Skeleton1 }, // Skeleton (lvl 1)
                // Skeleton (lvl 8) roams with Nine Tail (lvl 16) under Bear (lvl 26)
                new LevelMobs { Main = RoDungeonMobs.Skeleton2, Alt = RoDungeonMobs.NineTail,
                                AltShare = 0.70f, Den = RoDungeonMobs.Bear }],
        // Andvari's Payon stock — fresh from the caves, untouched by the deeps.
        Wares = Dungeons.Andvari.PayonWares,
        Coin = "RO_PayonDungeonCoin",
        Mvp = () => Creatures.MoonlightFlower.Mvp,
    };

    /// <summary>
    /// Only dungeon with a MinAltitude. Together with MaxDistance it narrows where in the swamp the
    /// entrance may be placed.
    /// </summary>
    internal static readonly DungeonDef GlastHeim = new()
    {
        Location = "RO_Dungeon_GlastHeim", Name = "Glast Heim", Music = "gl_dun",
        Biome = Heightmap.Biome.Swamp, Warp = new UnityEngine.Color(0.78431374f, 0.83137256f, 0.22745098f),
        MinAltitude = 0.5f, MaxDistance = 6000f, RandomRotation = false, // south half of the island
        Levels = GlastHeimData.Levels,
        Textures = [("RO_GlastHeim_CaveFloor.png", "RO_GlastHeim_CaveRock.png"),
                    ("RO_GlastHeim_SewerFloor.png", "RO_GlastHeim_SewerWall.png")],
        Mobs = [new LevelMobs { Main = RoDungeonMobs.GhBlob, Alt = RoDungeonMobs.GhSkeleton,        // Blob (89) + Skeleton (87)
                                AltShare = 0.4f, Den = RoDungeonMobs.GhOozer }, // → Punk (130)
                new LevelMobs { Main = RoDungeonMobs.GhDraugr, Alt = RoDungeonMobs.GhElite,          // Draugr (84) + Draugr Elite (92)
                                AltShare = 0.3f, Den = RoDungeonMobs.GhAbomination }], // → Detale (175)
        Wares = [("Entrails", 5, 30, 50), ("Bloodbag", 5, 30, 30), ("Guck", 5, 40, 25), ("ElderBark", 5, 30, 25),
                 ("TrophyDraugr", 1, 90, 1), ("TrophyWraith", 1, 240, 1), ("Iron", 5, 150, 30),
                 ("MeadFrostResist", 1, 60, 25), ("Sausages", 1, 30, 10), ("FeastSwamps", 1, 200, 1),
                 ("RO_LureMountain", 1, 40, 10)],                     // the Drake's Favorite's treasure-box bait
        Coin = "RO_GlastHeimDungeonCoin",
        Mvp = () => Creatures.DarkLord.Mvp,
    };

    internal static readonly DungeonDef Geffen = new()
    {
        Location = "RO_Dungeon_Geffen", Name = "Geffen Dungeon", Music = "geffen_dun",
        NightSky = true,
        Biome = Heightmap.Biome.Mountain, Warp = new UnityEngine.Color(0.8862745f, 0.95686275f, 1f),
        MaxDistance = 6000f, MaxTerrainDelta = 6f, LightReach = 0.65f, LightGlow = 0.6f, // the Behemoth raid stage
        RandomRotation = false, // only part of the island fits in the Geffen basin
        Levels = GeffenData.Levels, // three tours + Dracula's den
        Textures = [("RO_Geffen_CaveFloor.png", "RO_Geffen_CaveRock.png"),
                    ("RO_Geffen_CryptFloor.png", "RO_Geffen_CryptRock.png")],
        Mobs = [new LevelMobs { Main = RoDungeonMobs.GefBat, Alt = RoDungeonMobs.GefUlv, AltShare = 0.4f }, // Vadon + Aligator
                new LevelMobs { Main = RoDungeonMobs.GefFenring, Alt = RoDungeonMobs.GefCultist, // Wolf + Cultist
                                AltShare = 0.25f, Alt2 = RoDungeonMobs.GefJakk, Alt2Share = 0.35f, // + Andre (ranged corps)
                                Den = RoDungeonMobs.GefGolem }], // ted → the Behemoth rests in the opened clearing
        Wares = [("WolfMeat", 5, 50, 40), ("WolfPelt", 5, 60, 30), ("WolfFang", 5, 50, 25), ("FreezeGland", 5, 60, 25),
                 ("TrophyWolf", 1, 150, 1), ("TrophyCultist", 1, 360, 1), ("Silver", 5, 250, 30),
                 ("MeadStaminaMedium", 1, 80, 25), ("WolfJerky", 1, 40, 10), ("FeastMountains", 1, 260, 1),
                 ("RO_LurePlains", 1, 60, 10)],                       // plains water — Ygg lake + the drakes' blood
        Coin = "RO_GeffenDungeonCoin",
        Mvp = () => Creatures.Dracula.Mvp,
    };

    internal static readonly DungeonDef Pyramid = new()
    {
        Location = "RO_Dungeon_Pyramid", Name = "Pyramid", Music = "pyramid_dun",
        Biome = Heightmap.Biome.Plains, Warp = new UnityEngine.Color(1f, 0.74509805f, 0.22745098f),
        MaxDistance = 7000f, LightReach = 0.75f, LightGlow = 0.7f, RandomRotation = false,
        Levels = PyramidData.Levels, // the Geffen recipe on Pyramid's Beetle pool
        Textures = [("RO_Pyramid_Floor.png", "RO_Pyramid_Wall.png"),
                    ("RO_Pyramid_Floor.png", "RO_Pyramid_Wall.png")],
        Mobs = [new LevelMobs { Main = RoDungeonMobs.PyrMummy, Alt = RoDungeonMobs.PyrSquito, AltShare = 0.3f }, // Goblin
                new LevelMobs { Main = RoDungeonMobs.PyrMummy2, Alt = RoDungeonMobs.PyrFuling, // Goblin2
                                AltShare = 0.3f, Alt2 = RoDungeonMobs.PyrShaman, Alt2Share = 0.25f, // + Soldier Goblin
                                Den = RoDungeonMobs.PyrBrute }], // kafra → the raid-boss unveil, north of the gate
        Wares = [("LoxMeat", 5, 80, 40), ("LoxPelt", 5, 90, 30), ("Needle", 5, 70, 25),
                 ("TrophyGoblin", 1, 240, 1), ("TrophyGoblinShaman", 1, 560, 1), ("BlackMetal", 5, 400, 30),
                 ("MeadEitrMinor", 1, 120, 25), ("LoxPie", 1, 60, 10), ("FeastPlains", 1, 360, 1),
                 ("RO_LureAshlands", 1, 90, 10)],
        Coin = "RO_PyramidDungeonCoin",
        Mvp = () => Creatures.Osiris.Mvp,
    };

    internal static readonly DungeonDef Abbey = new()
    {
        Location = "RO_Dungeon_Abbey", Name = "Cursed Abbey", Music = "abbey_dun",
        Biome = Heightmap.Biome.Mistlands, Warp = new UnityEngine.Color(0.6901961f, 0.42352942f, 1f),
        MaxDistance = 9000f, MaxTerrainDelta = 6f, LightReach = 0.75f, LightGlow = 0.7f,
        RandomRotation = false, // the pierced diamond seats the whole island body-N
        Levels = AbbeyData.Levels, // the Geffen recipe on Abbey's mixed Deathworm pools
        Textures = [("RO_Abbey_Floor.png", "RO_Abbey_Wall.png"),
                    ("RO_Abbey_Floor.png", "RO_Abbey_Wall.png")],
        Mobs = [new LevelMobs { Main = RoDungeonMobs.AbSeeker, Alt = RoDungeonMobs.AbTick, AltShare = 0.3f }, // Deathworm
                new LevelMobs   // Deathworm2 — the mixed roster: Hell Fly (bow) + Magician (staff), both armed
                    { Main = RoDungeonMobs.AbSeeker2, Alt = RoDungeonMobs.AbHellFly, AltShare = 0.3f,
                      Alt2 = RoDungeonMobs.AbMage, Alt2Share = 0.35f, Den = RoDungeonMobs.AbSoldier }],
        Wares = [("Carapace", 5, 120, 30), ("Mandible", 5, 140, 25), ("Softtissue", 5, 100, 30),
                 ("BlackMarble", 5, 80, 40), ("TrophySeeker", 1, 380, 1), ("TrophySeekerBrute", 1, 840, 1),
                 ("YggdrasilWood", 5, 120, 30), ("MeadEitrLingering", 1, 180, 25),
                 ("MeatPlatter", 1, 90, 10), ("FeastMistlands", 1, 540, 1)],
        Coin = "RO_AbbeyDungeonCoin",
        Mvp = () => Creatures.Beelzebub.Mvp,
    };

    internal static readonly DungeonDef Thor = new()
    {
        Location = "RO_Dungeon_Thor", Name = "Thor's Volcano", Music = "thor_dun",
        NightSky = true, // deep-night regional tier; Odin takes the noon body
        Biome = Heightmap.Biome.AshLands, Warp = new UnityEngine.Color(1f, 0.2901961f, 0.16470589f),
        MaxDistance = 11500f, MaxTerrainDelta = 6f, LightReach = 0.75f, LightGlow = 0.7f,
        RandomRotation = false, // no body reads ugly from every angle — seat it deliberately
        Levels = ThorData.Levels, // freeze-protected toolset + floor-config carves
        Textures = [("RO_Thor_Floor.png", "RO_Thor_Rock.png"),
                    ("RO_Thor_Floor.png", "RO_Thor_Magma.png")],
        Mobs = [new LevelMobs { Main = RoDungeonMobs.ThWarrior, Alt = RoDungeonMobs.ThArcher, AltShare = 0.3f, Alt2 = RoDungeonMobs.ThBlob, Alt2Share = 0.25f }, // Warrior+Archer+Blob
                new LevelMobs { Main = RoDungeonMobs.ThWarrior2, Alt = RoDungeonMobs.ThAsksvin, // Warrior2+Warg
                                AltShare = 0.3f, Alt2 = RoDungeonMobs.ThMage, Alt2Share = 0.35f, // + Charred Mage
                                Den = RoDungeonMobs.ThMorgen }], // morgen → the Ifrit stage at the lava pool
        Wares = [("AsksvinMeat", 5, 170, 30), ("CharredBone", 5, 150, 30), ("CharcoalResin", 5, 130, 30),
                 ("Grausten", 5, 110, 40), ("ProustitePowder", 5, 200, 20), ("TrophyAsksvin", 1, 520, 1),
                 ("TrophyCharredMage", 1, 1100, 1), ("FlametalNew", 5, 260, 20), ("BarleyWine", 1, 240, 25),
                 ("RoastedCrustPie", 1, 130, 10), ("FeastAshlands", 1, 780, 1)],
        Coin = "RO_ThorDungeonCoin",
        Mvp = () => Creatures.Ifrit.Mvp,
    };

    internal static readonly DungeonDef Odin = new()
    {
        Location = "RO_Dungeon_Odin", Name = "Odin's Temple", Music = "odin_dun",
        NoonSky = true, // the bright-zone Yggdrasil tier — beats the Night Blessing core
        Biome = Heightmap.Biome.DeepNorth, Warp = new UnityEngine.Color(0.24705882f, 0.9411765f, 0.8784314f),
        MaxDistance = 11500f, MaxTerrainDelta = 6f, LightReach = 0.75f, LightGlow = 0.7f,
        RandomRotation = false, // no body reads ugly from every angle — seat it deliberately
        Levels = OdinData.Levels, // Randgris den + floor-config carves
        Textures = [("RO_Odin_Floor.png", "RO_Odin_Rock.png"),
                    ("RO_Odin_Floor.png", "RO_Odin_Rock.png")],
        Mobs = [new LevelMobs { Main = RoDungeonMobs.OdSkeggiold, Alt = RoDungeonMobs.OdValkyrie, AltShare = 0.3f }, // Skeggiold2 + White Lady
                new LevelMobs { Main = RoDungeonMobs.OdSkeggiold2, Alt = RoDungeonMobs.OdValkyrie, // Skeggiold3 (60% Elder pool)
                                AltShare = 0.3f, Den = RoDungeonMobs.OdChosen }], // parseqval → the Randgris stage
        Wares = [("FreezeGland", 5, 160, 30), ("Eitr", 5, 190, 30), ("Crystal", 5, 120, 30),
                 ("FlametalNew", 5, 300, 20), ("TrophyFallenValkyrie", 1, 1500, 1), ("MeadFrostResist", 1, 260, 25),
                 ("FierySvinstew", 1, 150, 10), ("FeastDeepNorth", 1, 900, 1)],
        Coin = "RO_OdinDungeonCoin",
        Mvp = () => Creatures.Randgris.Mvp,
    };

    /// <summary>
    /// Lookup order and any iteration over dungeons follow this array. Every def must be listed
    /// here to be reachable through Find, and each Location string must be unique. Static fields
    /// initialise in text order, so this array must stay below the seven fields it lists, or it
    /// would capture nulls.
    /// </summary>
    internal static readonly DungeonDef[] All = [Payon, GlastHeim, Geffen, Pyramid, Abbey, Thor, Odin];

    /// <summary>
    /// Returns the first entry in All whose Location equals the given name exactly (ordinal,
    /// case-sensitive), or null when none matches, including for a null argument. Callers must
    /// handle null. If two defs ever shared a Location, only the one earlier in All could be found.
    /// </summary>
    internal static DungeonDef Find(string location) =>
        System.Array.Find(All, d => d.Location == location);
}
