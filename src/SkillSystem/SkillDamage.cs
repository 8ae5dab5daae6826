/*
 * Marks skill hits by writing an integer hash into HitData.m_statusEffectHash, and on the target's
 * owner turns a marked hit into damage and status effects. The marker builders round each
 * parameter to whole tenths, percents or seconds and hash a string such as "RO_SkillHit_Freeze_25"
 * with GetStableHashCode. The static dictionaries list every allowed value ahead of time, so
 * Receive can map a hash back to its parameters by lookup. Receive reads the marker, zeroes it,
 * and then applies creature resist, the element table, player armour and the stagger bonus before
 * dealing damage and adding effects. The once-per-target ring and the two prefab-name caches are
 * static state shared by all callers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

public static class SkillDamage
{
    /// <summary>
    /// Plain marker with no extra effect. IsSkillHit and IsMagicHit still recognise it as a skill
    /// hit.
    /// </summary>
    public static readonly int Marker = "RO_SkillHit".GetStableHashCode();
    public static readonly int PoisonMarker = "RO_SkillHit_Poison".GetStableHashCode();
    public static readonly int PoisonDoseMarker = "RO_SkillHit_PoisonDose".GetStableHashCode();
    public static readonly int StunMarker = "RO_SkillHit_Stun".GetStableHashCode();
    public static readonly int EarthMarker = "RO_SkillHit_Earth".GetStableHashCode();
    public static readonly int HolyMarker = "RO_SkillHit_Holy".GetStableHashCode();
    /// <summary>
    /// Share of a poison hit's effective damage that is added as poison over time, so 40 effective
    /// adds 20.
    /// </summary>
    public const float PoisonShare = 0.5f;

    /// <summary>
    /// Cap of 300 tenths, so trap-status markers run from 0.1 s to 30 s.
    /// </summary>
    private const int MaxTrapTenths = 300;
    private const int MaxFreezeTenths = 100;
    /// <summary>
    /// Size of the ring of once-per-target slots. A slot's hit record lasts until 64 further casts
    /// wrap round and reuse it.
    /// </summary>
    private const int OnceSlots = 64;

    /// <summary>
    /// Decodes stone markers back to 0.0–10.0 seconds. StoneMarker clamps to the same 0–100 tenths,
    /// so every marker it makes has an entry here.
    /// </summary>
    private static readonly Dictionary<int, float> StoneSecondsByMarker =
        BuildTenthMarkers("RO_SkillHit_Stone_");
    /// <summary>
    /// Holds all 9 × 30 = 270 slow markers, matching the clamp ranges in SlowMarker.
    /// </summary>
    private static readonly Dictionary<int, (float fraction, float seconds)> SlowByMarker = BuildSlowMarkers();
    private static readonly Dictionary<int, (TrapStatus status, float seconds)> TrapStatusByMarker =
        BuildTrapStatusMarkers();
    private static readonly Dictionary<int, float> DrainByMarker = BuildDrainMarkers();

    /// <summary>
    /// Rounds to tenths and clamps to 0–100, so 2.34 s gives "…Stone_23" and decodes to 2.3 s, and
    /// 15 s is capped at 10 s.
    /// </summary>
    public static int StoneMarker(float seconds) =>
        ("RO_SkillHit_Stone_" + Mathf.Clamp(Mathf.RoundToInt(seconds * 10f), 0, MaxFreezeTenths))
        .GetStableHashCode();

    /// <summary>
    /// The fraction is rounded to tenths in 1–9 and the duration to whole seconds in 1–30. For
    /// example, 0.33 and 45 s give tenths 3 and 30 s, which decode as (0.3, 30).
    /// </summary>
    public static int SlowMarker(float fraction, float seconds) =>
        SlowHash(Mathf.Clamp(Mathf.RoundToInt(fraction * 10f), 1, 9),
            Mathf.Clamp(Mathf.RoundToInt(seconds), 1, 30));

    private static int SlowHash(int tenths, int seconds) =>
        $"RO_SkillHit_Slow_{tenths}_{seconds}".GetStableHashCode();

    /// <summary>
    /// The loop bounds must match the clamps in SlowMarker, or a marker made there would not decode
    /// in Receive.
    /// </summary>
    private static Dictionary<int, (float, float)> BuildSlowMarkers()
    {
        var dict = new Dictionary<int, (float, float)>();
        for (int t = 1; t <= 9; t++)
        {
            for (int s = 1; s <= 30; s++)
            {
                dict[SlowHash(t, s)] = (t / 10f, s);
            }
        }

        return dict;
    }

    /// <summary>
    /// Share of elemental damage removed for creatures in LateCreatures. Apply keeps 1 − 0.3 = 0.7
    /// of each affected type.
    /// </summary>
    public const float LateElementResist = 0.3f;

    /// <summary>
    /// Builds keys from 0 to 100 tenths for the given prefix. Each value is the tenths divided by
    /// 10, in seconds.
    /// </summary>
    private static Dictionary<int, float> BuildTenthMarkers(string prefix)
    {
        var dict = new Dictionary<int, float>();
        for (int tenths = 0; tenths <= MaxFreezeTenths; tenths++)
        {
            dict[(prefix + tenths).GetStableHashCode()] = tenths / 10f;
        }

        return dict;
    }

    /// <summary>
    /// Rounds seconds to tenths within 1–300, so 0 s still becomes a 0.1 s marker. The key embeds
    /// the enum value's name.
    /// </summary>
    public static int TrapStatusMarker(TrapStatus status, float seconds) =>
        TrapStatusHash(status, Mathf.Clamp(Mathf.RoundToInt(seconds * 10f), 1, MaxTrapTenths));

    private static int TrapStatusHash(TrapStatus status, int tenths) =>
        $"RO_SkillHit_{status}_{tenths}".GetStableHashCode();

    /// <summary>
    /// Lists every TrapStatus value with every duration, so adding an enum member adds 300 keys
    /// automatically.
    /// </summary>
    private static Dictionary<int, (TrapStatus, float)> BuildTrapStatusMarkers()
    {
        var dict = new Dictionary<int, (TrapStatus, float)>();
        foreach (TrapStatus status in System.Enum.GetValues(typeof(TrapStatus)))
        {
            for (int tenths = 1; tenths <= MaxTrapTenths; tenths++)
            {
                dict[TrapStatusHash(status, tenths)] = (status, tenths / 10f);
            }
        }

        return dict;
    }

    /// <summary>
    /// Rounds the fraction to a whole percent and clamps it to 1–100 using the shared 100 cap. For
    /// example, 0.25 becomes "…Drain_25" and decodes to 0.25.
    /// </summary>
    public static int DrainMarker(float fraction) =>
        DrainHash(Mathf.Clamp(Mathf.RoundToInt(fraction * 100f), 1, MaxFreezeTenths));

    private static int DrainHash(int percent) => ("RO_SkillHit_Drain_" + percent).GetStableHashCode();

    private static Dictionary<int, float> BuildDrainMarkers()
    {
        var dict = new Dictionary<int, float>();
        for (int pct = 1; pct <= MaxFreezeTenths; pct++)
        {
            dict[DrainHash(pct)] = pct / 100f;
        }

        return dict;
    }

    /// <summary>
    /// Freeze markers cover 0–10 s in tenths. Receive treats a decoded 0 as a marker that applies
    /// no freeze.
    /// </summary>
    private static readonly Dictionary<int, float> FreezeSecondsByMarker = BuildFreezeMarkers();

    /// <summary>
    /// Same rounding as StoneMarker. For example, 1.26 s gives 13 tenths, which decodes to 1.3 s.
    /// </summary>
    public static int FreezeMarker(float seconds) =>
        FreezeHash(Mathf.Clamp(Mathf.RoundToInt(seconds * 10f), 0, MaxFreezeTenths));

    private static int FreezeHash(int tenths) => ("RO_SkillHit_Freeze_" + tenths).GetStableHashCode();

    private static Dictionary<int, float> BuildFreezeMarkers()
    {
        var dict = new Dictionary<int, float>();
        for (int tenths = 0; tenths <= MaxFreezeTenths; tenths++)
        {
            dict[FreezeHash(tenths)] = tenths / 10f;
        }

        return dict;
    }

    /// <summary>
    /// Maps each of the 64 once-slot hashes to its ring index. FirstHitOnTarget uses it to find the
    /// slot's hit set.
    /// </summary>
    private static readonly Dictionary<int, int> OnceSlotByMarker = BuildOnceMarkers();
    /// <summary>
    /// Holds one set of already-hit target ids per slot. Each set is created lazily the first time
    /// its slot is used.
    /// </summary>
    private static readonly HashSet<ZDOID>[] OnceHit = new HashSet<ZDOID>[OnceSlots];
    private static int _nextOnceSlot;

    private static int OnceHash(int slot) => ("RO_SkillHit_Once_" + slot).GetStableHashCode();

    private static Dictionary<int, int> BuildOnceMarkers()
    {
        var dict = new Dictionary<int, int>();
        for (int slot = 0; slot < OnceSlots; slot++)
        {
            dict[OnceHash(slot)] = slot;
        }

        return dict;
    }

    // Fresh marker per cast, one hit per target for projectiles that impact repeatedly.
    public static int NewOncePerTargetMarker()
    {
        // Takes the next slot and advances the index modulo 64, so slot 63 is followed by slot 0.
        int slot = _nextOnceSlot;
        _nextOnceSlot = (_nextOnceSlot + 1) % OnceSlots;
        OnceHit[slot] ??= new HashSet<ZDOID>();
        // Clearing the reused slot forgets the targets of the cast that held it 64 casts ago. The
        // new cast starts with no targets hit.
        OnceHit[slot].Clear();
        return OnceHash(slot);
    }

    /// <summary>
    /// Returns true for a null hit or any hit without a once marker. Otherwise HashSet.Add returns
    /// false when the target's ZDOID is already in the slot, so only the first impact per target
    /// passes. This must run before Receive, which zeroes the marker.
    /// </summary>
    public static bool FirstHitOnTarget(HitData hit, Character target) =>
        hit is null || !OnceSlotByMarker.TryGetValue(hit.m_statusEffectHash, out int slot)
            ? true
            : (OnceHit[slot] ??= new HashSet<ZDOID>()).Add(target.GetZDOID());

    public static bool IsMagicSkill(Skills.SkillType skill) =>
        skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;

    /// <summary>
    /// Also counts a marked hit whose skill is All as magic, so a hit carrying one of these markers
    /// counts as magic without a magic skill type.
    /// </summary>
    public static bool IsMagicHit(HitData hit) =>
        hit is not null && (IsMagicSkill(hit.m_skill) || (hit.m_skill == Skills.SkillType.All && IsSkillHit(hit)));

    /// <summary>
    /// Sorts projectiles into physical and non-physical. A magic skill is never physical, and any
    /// other player shot always is.
    /// </summary>
    public static bool IsPhysicalShot(Projectile shot, bool playerShot)
    {
        if (IsMagicSkill(shot.m_skill))
        {
            return false;
        }

        if (playerShot)
        {
            return true;
        }

        // For non-player shots, the summed blunt, slash and pierce damage must be above zero and
        // at least the elemental sum. For example, blunt 10 against fire 10 counts as physical.
        var d = shot.m_damage;
        float physical = d.m_blunt + d.m_slash + d.m_pierce;
        return physical > 0f && physical >= d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
    }

    /// <summary>
    /// Checks every marker family, including each once, freeze, stone, slow, trap and drain hash,
    /// so the result becomes false as soon as Receive zeroes the hash.
    /// </summary>
    public static bool IsSkillHit(HitData hit) =>
        hit is not null && (hit.m_statusEffectHash == Marker || hit.m_statusEffectHash == PoisonMarker
                                                             || hit.m_statusEffectHash == StunMarker
                                                             || hit.m_statusEffectHash == PoisonDoseMarker
                                                             || OnceSlotByMarker.ContainsKey(hit.m_statusEffectHash)
                                                             || FreezeSecondsByMarker.ContainsKey(
                                                                 hit.m_statusEffectHash)
                                                             || hit.m_statusEffectHash == EarthMarker
                                                             || hit.m_statusEffectHash == HolyMarker
                                                             || StoneSecondsByMarker.ContainsKey(hit.m_statusEffectHash)
                                                             || SlowByMarker.ContainsKey(hit.m_statusEffectHash)
                                                             || TrapStatusByMarker.ContainsKey(hit.m_statusEffectHash)
                                                             || DrainByMarker.ContainsKey(hit.m_statusEffectHash));

    // Late creatures shrug off a flat share of elemental damage.
    public static float ElementResist(Character c)
    {
        if (c == null || c is Player)
        {
            return 0f;
        }

        // Results are cached by prefab name, so the prefix scan runs once per prefab.
        string prefab = Utils.GetPrefabName(c.gameObject);
        if (ResistCache.TryGetValue(prefab, out float resist))
        {
            return resist;
        }

        float value = 0f;
        // Uses prefix matching, so "Goblin" also covers longer prefab names that begin with it.
        foreach (string p in LateCreatures)
        {
            if (prefab.StartsWith(p))
            {
                value = LateElementResist;
                break;
            }
        }

        ResistCache[prefab] = value;
        return value;
    }

    /// <summary>
    /// Scales fire, frost, lightning, poison and spirit by 1 − resist. Blunt is scaled only when it
    /// stands for earth. For example, fire 100 against a late creature becomes 70.
    /// </summary>
    public static void ApplyElementResist(Character c, ref HitData.DamageTypes d, bool bluntIsEarth)
    {
        float resist = ElementResist(c);
        if (resist <= 0f)
        {
            return;
        }

        float keep = 1f - resist;
        d.m_fire *= keep;
        d.m_frost *= keep;
        d.m_lightning *= keep;
        d.m_poison *= keep;
        d.m_spirit *= keep;
        if (bluntIsEarth)
        {
            d.m_blunt *= keep;
        }
    }

    /// <summary>
    /// A frozen target counts as Water and a petrified one as Earth. These checks replace the
    /// creature's base element while the state lasts.
    /// </summary>
    public static Element ElementOf(Character c) =>
        Freeze.IsFrozen(c) ? Element.Water : Stone.IsPetrified(c) ? Element.Earth : BaseElementOf(c);

    /// <summary>
    /// Players are always Neutral. Other characters take the first Creatures entry whose prefix
    /// matches their prefab name, and the result is cached.
    /// </summary>
    public static Element BaseElementOf(Character c)
    {
        if (c is Player)
        {
            return Element.Neutral;
        }

        string prefab = Utils.GetPrefabName(c.gameObject);
        if (Cache.TryGetValue(prefab, out Element cached))
        {
            return cached;
        }

        Element result = Element.Neutral;
        // The first match wins, so entry order matters. "BlobTar" sits before "Blob", which makes
        // tar blobs Shadow rather than Poison.
        foreach ((string p, Element elem) in Creatures)
        {
            if (prefab.StartsWith(p))
            {
                result = elem;
                break;
            }
        }

        Cache[prefab] = result;
        return result;
    }

    /// <summary>
    /// Reads the table by attack row and defence column as a percent, so 150 gives 1.5× and 0 gives
    /// no damage.
    /// </summary>
    public static float Multiplier(Element attack, Element defence) => Table[(int)attack, (int)defence] / 100f;

    /// <summary>
    /// Returns a new DamageTypes in which each damage type is scaled by the multiplier for its
    /// element against the defender's element.
    /// </summary>
    public static HitData.DamageTypes Apply(HitData.DamageTypes raw, Element defence, bool bluntIsEarth = false,
        bool spiritIsHoly = false)
    {
        // Physical and generic damage all use the Neutral row. Blunt uses the Earth row instead
        // when bluntIsEarth is set, and spirit uses Holy rather than Ghost when spiritIsHoly is
        // set.
        float neutral = Multiplier(Element.Neutral, defence);
        return new HitData.DamageTypes
        {
            m_damage = raw.m_damage * neutral,
            m_blunt = raw.m_blunt * (bluntIsEarth ? Multiplier(Element.Earth, defence) : neutral),
            m_slash = raw.m_slash * neutral,
            m_pierce = raw.m_pierce * neutral,
            m_chop = raw.m_chop * neutral,
            m_pickaxe = raw.m_pickaxe * neutral,
            m_fire = raw.m_fire * Multiplier(Element.Fire, defence),
            m_frost = raw.m_frost * Multiplier(Element.Water, defence),
            m_lightning = raw.m_lightning * Multiplier(Element.Wind, defence),
            m_poison = raw.m_poison * Multiplier(Element.Poison, defence),
            m_spirit = raw.m_spirit * Multiplier(spiritIsHoly ? Element.Holy : Element.Ghost, defence),
        };
    }

    /// <summary>
    /// A 10 × 10 table of percents indexed by the Element values cast to int, with the attack
    /// element first.
    /// </summary>
    private static readonly int[,] Table =
    {
        { 100, 100, 100, 100, 100, 100, 100, 100, 25, 100 },
        { 100, 25, 100, 150, 50, 100, 75, 100, 100, 100 },
        { 100, 100, 25, 50, 150, 100, 75, 100, 100, 100 },
        { 100, 50, 150, 25, 100, 100, 75, 100, 100, 125 },
        { 100, 150, 50, 100, 25, 100, 75, 100, 100, 100 },
        { 100, 100, 100, 100, 100, 0, 75, 50, 25, 50 },
        { 100, 100, 100, 100, 100, 100, 0, 125, 100, 150 },
        { 100, 100, 100, 100, 100, 50, 125, 0, 75, 0 },
        { 25, 100, 100, 100, 100, 100, 75, 75, 125, 100 },
        { 100, 100, 100, 100, 100, 50, 100, 0, 100, 0 },
    };

    private static readonly (string prefab, Element element)[] Creatures =
    {
        ("Eikthyr", Element.Wind),
        ("gd_king", Element.Earth),
        ("Bonemass", Element.Poison),
        ("Dragon", Element.Water),
        ("GoblinKing", Element.Fire),
        ("SeekerQueen", Element.Shadow),
        ("Fader", Element.Fire),
        ("Skeleton", Element.Undead),
        ("Draugr", Element.Undead),
        ("Charred", Element.Undead),
        ("BlobTar", Element.Shadow),
        ("Ghost", Element.Ghost),
        ("Wraith", Element.Ghost),
        ("Surtling", Element.Fire),
        ("Fenring_Cultist", Element.Fire),
        ("Volture", Element.Fire),
        ("Morgen", Element.Fire),
        ("Greydwarf", Element.Earth),
        ("Troll", Element.Earth),
        ("Abomination", Element.Earth),
        ("StoneGolem", Element.Earth),
        ("Seeker", Element.Shadow),
        ("Gjall", Element.Fire),
        ("Tick", Element.Poison),

        ("RO_Poring", Element.Water),
        ("RO_PoisonSpore", Element.Poison),
        ("RO_Eddga", Element.Fire),
        ("RO_Drake", Element.Undead),
        ("RO_DarkLord", Element.Undead),
        ("RO_DarkIllusion", Element.Undead),
        ("RO_Garm", Element.Water),
        ("RO_OrcLord", Element.Earth),
        ("RO_GoldenThiefBug", Element.Fire),
        ("Blob", Element.Poison),
        ("Leech", Element.Water),
        ("Serpent", Element.Water),
        ("Hatchling", Element.Water),
        ("Bat", Element.Wind),
        ("Deathsquito", Element.Wind),
        ("RO_Jakk", Element.Fire),
        ("RO_Dracula", Element.Shadow),
        ("RO_Mummy", Element.Undead),
        ("RO_Osiris", Element.Undead),
        ("RO_Beelzebub", Element.Ghost),
        ("RO_BeelzebubKing", Element.Ghost),
        ("RO_HellFly", Element.Wind),
        ("RO_Skeggiold", Element.Holy),
        ("RO_StormyKnight", Element.Wind),
    };

    /// <summary>
    /// Caches BaseElementOf results by prefab name. The cache is never cleared.
    /// </summary>
    private static readonly Dictionary<string, Element> Cache = new();

    private static readonly string[] LateCreatures =
    {
        "Deathsquito", "Goblin", "Lox", "BlobTar", "Unbjorn", "Seeker",
        "Gjall", "Tick", "Dverger", "Hare", "Charred", "Morgen", "FallenValkyrie",
        "Volture", "Asksvin", "BonemawSerpent", "BlobLava", "Fader", "Jotun",
    };

    /// <summary>
    /// Caches ElementResist results by prefab name, holding either 0 or LateElementResist.
    /// </summary>
    private static readonly Dictionary<string, float> ResistCache = new();

    /// <summary>
    /// Marked skill hit on its target.
    /// </summary>
    internal static void Receive(Character c, HitData hit)
    {
        if (c.IsDebugFlying())
        {
            return;
        }

        // Hit statistics for the local player are counted before the owner check, so they are
        // recorded on the attacking client even when another peer owns the target.
        Character attacker = hit.GetAttacker();
        if (attacker == Player.m_localPlayer)
        {
            Game.instance.IncrementPlayerStat(
                c.IsPlayer() ? PlayerStatType.PlayerHits : PlayerStatType.EnemyHits);
            c.m_localPlayerHasHit = true;
        }

        // Only the target's owner goes on to apply damage and effects.
        if (!c.m_nview.IsOwner())
        {
            return;
        }

        // Every marker family is decoded here because the next step zeroes the hash, after which
        // no lookup can succeed.
        bool freeze = FreezeSecondsByMarker.TryGetValue(hit.m_statusEffectHash, out float freezeSeconds);
        bool poison = hit.m_statusEffectHash == PoisonMarker;
        bool poisonDose = hit.m_statusEffectHash == PoisonDoseMarker;
        bool stun = hit.m_statusEffectHash == StunMarker;
        bool earth = hit.m_statusEffectHash == EarthMarker;
        bool holy = hit.m_statusEffectHash == HolyMarker;
        bool stone = StoneSecondsByMarker.TryGetValue(hit.m_statusEffectHash, out float stoneSeconds);
        bool slow = SlowByMarker.TryGetValue(hit.m_statusEffectHash, out var slowEffect);
        bool trapStatus = TrapStatusByMarker.TryGetValue(hit.m_statusEffectHash,
            out var trapStatusEffect);
        bool drain = DrainByMarker.TryGetValue(hit.m_statusEffectHash, out float drainFraction);
        // Zeroing the hash keeps later damage handling from treating the marker as a real
        // status-effect id.
        hit.m_statusEffectHash = 0;
        // Stagger multipliers of 100 or more force an immediate stagger, even for hits that are
        // rejected below.
        if (!c.IsDead() && !c.InCutscene() && !c.IsTeleporting() &&
            hit.m_staggerMultiplier >= 100f)
        {
            c.Stagger(hit.m_dir);
        }

        // Dead, dying, teleporting and cutscene targets take no damage or effects.
        if (c.GetHealth() <= 0f || c.IsDead() || c.IsTeleporting() || c.InCutscene())
        {
            return;
        }

        if (hit.HaveAttacker() && attacker == null)
        {
            return;
        }

        // Player-versus-player hits are dropped when the target has PvP off, unless the hit sets
        // m_ignorePVP.
        if (c.IsPlayer() && !c.IsPVPEnabled() && attacker != null && attacker.IsPlayer() && !hit.m_ignorePVP)
        {
            return;
        }

        // Records each player attacker once per target in the ZDO by name and counts the distinct
        // attackers.
        if (attacker is Player sp)
        {
            var zdo = c.m_nview.GetZDO();
            string playerKey = ZDOVars.s_attackers + sp.GetPlayerName();
            // The base ApplyDamage tail assumes RPC_Damage already registered the unique attacker.
            if (!zdo.GetBool(playerKey, false))
            {
                zdo.Set(playerKey, true);
                zdo.Set(ZDOVars.s_attackers, zdo.GetInt(ZDOVars.s_attackers, 0) + 1);
            }
        }

        c.m_seman.OnDamaged(hit, attacker);
        // Damage from a player with any amount above zero angers aggravatable creatures within 20
        // m.
        if (c.m_baseAI != null && c.m_baseAI.IsAggravatable() &&
            !c.m_baseAI.IsAggravated() && attacker && attacker.IsPlayer() &&
            hit.GetTotalDamage() > 0f)
        {
            BaseAI.AggravateAllInArea(c.transform.position, 20f, BaseAI.AggravatedReason.Damage);
        }

        c.ApplyPushback(hit);

        // The total before any resist. It is used as the base for the damage-text colour and to
        // skip zero-damage hits.
        float raw = hit.m_damage.GetTotalDamage();
        // Earth hits also lose blunt damage to late-creature resist.
        ApplyElementResist(c, ref hit.m_damage, earth);

        // Monster spirit damage on players counts as Shadow.
        bool monsterHit = c is Player && attacker && !attacker.IsPlayer();
        // The spirit value is saved after resist but before the element table, so it can be
        // recalculated on the Shadow row.
        float spiritBeforeElement = hit.m_damage.m_spirit;
        hit.m_damage = Apply(hit.m_damage, ElementOf(c), earth, holy);
        if (monsterHit && !holy)
        {
            // The Shadow row replaces the Ghost row for non-holy monster hits on players.
            hit.m_damage.m_spirit = spiritBeforeElement * Multiplier(Element.Shadow, ElementOf(c));
        }

        if (monsterHit)
        {
            // Player armour applies to everything but the spirit share.
            float spiritBeforeArmour = hit.m_damage.m_spirit;
            // ApplyResistance would also scale spirit, so the saved value is restored afterwards.
            hit.ApplyResistance(c.GetDamageModifiers(), out _);
            hit.m_damage.m_spirit = spiritBeforeArmour;
        }

        float effective = hit.m_damage.GetTotalDamage();
        // Computed before the stagger bonus, so the crit bonus does not change the text colour.
        var modifier = TextModifier(raw, effective);
        // Poison doses never get the bonus. For example, 50 effective damage on a staggered
        // creature becomes 70.
        if (!poisonDose && effective > 0.1f && !c.IsPlayer() && c.IsStaggering())
        {
            hit.m_damage.Modify(StaggerBonus); // Crit-colour hits on staggered targets.
            effective *= StaggerBonus;
            c.m_critHitEffects.Create(hit.m_point, Quaternion.identity, c.transform, 1f, -1,
                attacker != null ? attacker.GetZDOID() : ZDOID.None);
        }

        if (holy && effective > 0.1f)
        {
            AcolyteVisuals.HolyHitOn(c);
        }

        // Hits with no raw damage, and poison doses, skip direct damage entirely. A dose only
        // feeds the poison effect below.
        if (!(raw <= 0f || poisonDose))
        {
            if (effective <= 0.1f)
            {
                DamageText.instance.ShowText(HitData.DamageModifier.Immune, hit.m_point, 0f,
                    c.IsPlayer() || c.IsTamed());
            }
            else
            {
                // The flag is raised only around ApplyDamage, and the finally block resets it even
                // if ApplyDamage throws.
                Freeze.KeepOnHit = freeze;
                try
                {
                    c.ApplyDamage(hit, showDamageText: true, triggerEffects: true, modifier);
                }
                finally
                {
                    Freeze.KeepOnHit = false;
                }

                // Frost from monster hits on players is also passed to AddFrostDamage, which
                // ApplyDamage does not do here.
                if (monsterHit && hit.m_damage.m_frost > 0f && !c.IsDead())
                {
                    c.AddFrostDamage(hit.m_damage.m_frost, hit.m_variant);
                }

                // Poison staggers as well, so a hit that Enchant Poison turned to poison keeps its stagger.
                float staggerDamage = (hit.m_damage.GetTotalStaggerDamage() + hit.m_damage.m_poison) * hit.m_staggerMultiplier;
                // Stagger damage is the total stagger damage plus poison, scaled by
                // m_staggerMultiplier, and is added only while the target lives.
                if (staggerDamage > 0f && !c.IsDead())
                {
                    c.AddStaggerDamage(staggerDamage, hit.m_dir, hit);
                }
            }
        }

        // Adds the poison share on top of the direct damage already dealt.
        if (poison && effective > 0.1f && !c.IsDead())
        {
            if (c.m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true) is SE_Poison dot)
            {
                dot.AddDamage(effective * PoisonShare);
            }
        }

        if (poisonDose && effective > 0.1f && !c.IsDead())
        {
            if (c.m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true) is SE_Poison dot)
            {
                // Passes the poison already left plus this dose. For example, 30 left and 20
                // effective gives 50.
                dot.AddDamage(dot.m_damageLeft + effective);
            }
        }

        if (stun && !c.IsDead())
        {
            Stun.TryApply(c, Stun.Seconds, attacker as Player);
        }

        // A decoded 0 s stone marker applies nothing.
        if (stone && stoneSeconds > 0f && !c.IsDead())
        {
            Stone.TryApply(c, stoneSeconds, attacker as Player);
        }

        if (slow && !c.IsDead())
        {
            Slow.Apply(c, slowEffect.fraction, slowEffect.seconds);
        }

        if (trapStatus && !c.IsDead())
        {
            HunterStatus.TryApply(c, trapStatusEffect.status, trapStatusEffect.seconds,
                attacker as Player);
        }

        // Only players are drained. Each drain takes the fraction of their maximum, so 0.25 of 200
        // stamina uses 50.
        if (drain)
        {
            if (c is Player drained && !c.IsDead())
            {
                drained.UseStamina(drainFraction * drained.GetMaxStamina());
                drained.UseEitr(drainFraction * drained.GetMaxEitr());
            }
        }

        if (freeze && freezeSeconds > 0f && !c.IsDead())
        {
            if (c is Player pc)
            {
                // A player is frozen only by a non-player attacker, so freeze markers from other
                // players do not freeze them.
                if (attacker && attacker is not Player)
                {
                    Freeze.TryApplyPlayer(pc, freezeSeconds);
                }
            }
            else
            {
                Freeze.TryApply(c, freezeSeconds, attacker as Player);
            }
        }
    }

    /// <summary>
    /// Multiplier for hits on staggered creatures. It scales both the damage and the effective
    /// value used for poison.
    /// </summary>
    public const float StaggerBonus = 1.4f;

    /// <summary>
    /// Picks the damage-text colour from final ÷ raw. Zero raw gives Normal, and zero final gives
    /// Immune.
    /// </summary>
    public static HitData.DamageModifier TextModifier(float raw, float final)
    {
        if (raw <= 0f)
        {
            return HitData.DamageModifier.Normal;
        }

        if (final <= 0f)
        {
            return HitData.DamageModifier.Immune;
        }

        // There is a ±5% band. For example, raw 100 gives Resistant at a final of 70 and Weak at
        // 150, with anything from 95 to 105 shown as Normal.
        float ratio = final / raw;
        return ratio > 1.05f ? HitData.DamageModifier.Weak
            : ratio < 0.95f ? HitData.DamageModifier.Resistant
            : HitData.DamageModifier.Normal;
    }
}
