/*
 * Defines a family of buff status effects, keyed by short string ids, plus curse marks and cures
 * cast by Acolyte-line skills. Register creates or reuses one status-effect template per id, each
 * under a stable hash of a prefixed id; Give, Get and Level then find buffs on a character's SEMan
 * by that same hash. Curse marks are not status effects: RPC_Curse stores a level and an expiry
 * world time on the character's ZDO on the owning client, and CurseLevel reads them back. Cure and
 * Recover either run on the spot when the caller owns the character or forward an RPC to the
 * owner. AcolyteBuff is a single StatusEffect class whose overrides each branch on its Id, so one
 * type serves every buff.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

public static class AcolyteBuffs
{
    /// <summary>
    /// Each id is the key into Defs, the input to Hash, the icon lookup key and the case selector
    /// in Seconds.
    /// </summary>
    public const string Blessing    = "blessing";
    public const string IncreaseAgi = "increase_agi";
    public const string Angelus     = "angelus";
    public const string Impositio   = "impositio_manus";
    public const string Suffragium  = "suffragium";
    public const string Aspersio    = "aspersio";
    public const string Sacramenti  = "bs_sacramenti";
    public const string Kyrie       = "kyrie_eleison";
    public const string Magnificat  = "magnificat";
    public const string Uproar      = "crazy_uproar";
    public const string AdrenalineRush = "adrenaline_rush";
    public const string OverThrust     = "over_thrust";

    /// <summary>
    /// Sent to RPC_Curse as an int; Signum has no branch there and is reached by falling through,
    /// as is any value that matches none of the other four.
    /// </summary>
    public enum CurseKind
    {
        Blessing,
        Signum,
        LexDivina,
        LexAeterna,
        ValkyrieMark,
    }

    /// <summary>
    /// Display name and tooltip for each buff; Register creates effects only for ids listed here.
    /// </summary>
    private static readonly Dictionary<string, (string name, string tip)> Defs = new()
    {
        { Blessing,    ("Blessing",
            "More ATK and MATK, faster stamina and eitr regeneration.") },
        { IncreaseAgi, ("Increase AGI",
            "Faster movement and attacks; running and jumping cost less stamina.") },
        { Angelus,     ("Angelus",      $"More armor.") },
        { Impositio,   ("Impositio Manus", "More damage.") },
        { Suffragium,  ("Suffragium",
            "Shorter cooldowns and after-cast delays.") },
        { Aspersio,    ("Aspersio",
            "Your weapon strikes as Holy.") },
        { Sacramenti,  ("B.S. Sacramenti",
            "Less damage from Undead, Shadow and Ghost creatures.") },
        { Kyrie,       ("Kyrie Eleison",
            "A barrier soaks up damage.") },
        { Magnificat,  ("Magnificat",
            "Eitr and health regenerate twice as fast.") },
        { Uproar,      ("Crazy Uproar",
            $"More damage with every weapon hit.") },
        { AdrenalineRush, ("Adrenaline Rush",
            "Faster axe, mace and sword attacks.") },
        { OverThrust, ("Over Thrust",
            "More physical damage.") },
    };

    private static readonly Dictionary<string, int> Hashes = new();
    /// <summary>
    /// Holds the live template per id, either reused from ObjectDB or freshly created, so the
    /// deferred icon pass can reach it.
    /// </summary>
    private static readonly Dictionary<string, StatusEffect> Templates = new();

    /// <summary>
    /// For "blessing" this hashes "RO_Acolyte_blessing", the same string Register gives the
    /// template as its name, so lookups by hash and the registered name agree.
    /// </summary>
    private static int Hash(string id) => ("RO_Acolyte_" + id).GetStableHashCode();

    public static void Register()
    {
        foreach (var kv in Defs)
        {
            Hashes[kv.Key] = Hash(kv.Key);
            // An effect already in ObjectDB under this hash is reused rather than added a second
            // time.
            var existing = ObjectDB.instance
                ? ObjectDB.instance.GetStatusEffect(Hash(kv.Key))
                : null;
            if (existing)
            {
                Templates[kv.Key] = existing;
                continue;
            }

            var se = ScriptableObject.CreateInstance<AcolyteBuff>();
            se.name = "RO_Acolyte_" + kv.Key;
            se.m_name = kv.Value.name;
            se.m_tooltip = kv.Value.tip;
            se.Id = kv.Key;
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
            Templates[kv.Key] = se;
        }

        // Icons load asynchronously; fill them in once the assets are ready.
        VanillaPrefabs.WhenReady(() =>
        {
            foreach (var kv in Templates)
            {
                var icon = RagnarokJobs.Ui.ModIcons.Skill(kv.Key);
                // Templates whose icon lookup returns nothing keep whatever icon they already had.
                if (kv.Value && icon) kv.Value.m_icon = icon;
            }
        });
    }

    /// <summary>
    /// Base duration before SetLevel scales it; ids without a case, such as Blessing and Increase
    /// AGI, use Acolyte.BuffSeconds.
    /// </summary>
    public static float Seconds(string id, int level) => id switch
    {
        Angelus    => Acolyte.AngelusSeconds(level),
        Impositio  => 60f,
        Suffragium => 10f,
        Aspersio   => Priest.AspersioSeconds(level),
        Sacramenti => Priest.SacramentiSeconds(level),
        Magnificat => Priest.MagnificatSeconds(level),
        Kyrie      => 120f,
        Uproar     => 300f,
        AdrenalineRush => Blacksmith.AdrenalineSeconds(level),
        OverThrust => Blacksmith.OverThrustSeconds(level),
        _          => Acolyte.BuffSeconds(level),
    };

    /// <summary> Give an Acolyte buff to a player. </summary>
    public static void Give(Character target, string id, int level, float extend = 0f)
    {
        // Only players receive these buffs; null characters and creatures are ignored.
        if (!target || target is not Player) return;
        // The level travels as itemLevel and extend as skillLevel, and AcolyteBuff.SetLevel reads
        // both back; with resetTime true, a recast restarts the timer.
        target.GetSEMan().AddStatusEffect(Hash(id), true, level, extend);
    }

    public static int Level(Character c, string id)
    {
        var buff = Get(c, id);
        // A missing buff reads as level 0.
        return buff != null ? buff.Level : 0;
    }

    public static AcolyteBuff Get(Character c, string id)
    {
        if (!c) return null;
        // Yields null when an effect with this hash exists but is not an AcolyteBuff.
        return c.GetSEMan().GetStatusEffect(Hash(id)) as AcolyteBuff;
    }

    // ---- Acolyte curse marks ---------------------------------------------

    public const string CurseRpc = "RO_AcolyteCurse";
    public const string CureRpc = "RO_AcolyteCure";
    // ZDO keys: the level of each mark and the world time it expires.
    private const string KeyBlessLv = "RO_BlessCurseLv", KeyBlessUntil = "RO_BlessCurseUntil";
    private const string KeySignumLv = "RO_SignumLv", KeySignumUntil = "RO_SignumUntil";
    private const string KeyLexDivinaLv = "RO_LexDivinaLv", KeyLexDivinaUntil = "RO_LexDivinaUntil";
                                                /// <summary>
                                                /// World time before which Lex Divina cannot land on
                                                /// this target again.
                                                /// </summary>
                                                private const string KeyLexDivinaLock = "RO_LexDivinaLock";
    private const string KeyLexAeternaLv = "RO_LexAeternaLv", KeyLexAeternaUntil = "RO_LexAeternaUntil";
    private const string KeyValkMarkLv = "RO_ValkMarkLv", KeyValkMarkUntil = "RO_ValkMarkUntil";

    /// <summary>Apply a curse mark on the target's owner.</summary>
    public static void RPC_Curse(Character c, long sender, int kind, int level, float seconds, float chance)
    {
        // Only the owner writes the ZDO; a dead target takes no mark.
        if (c == null || c.m_nview == null || !c.m_nview.IsOwner() || c.IsDead()) return;
        // A chance of 1 or more always applies the mark.
        if (Random.value > chance) return;
        var zdo = c.m_nview.GetZDO();
        float until = (float)(ZNet.instance.GetTimeSeconds() + seconds);
        if (kind == (int)CurseKind.Blessing)
        {
            zdo.Set(KeyBlessLv, level);
            zdo.Set(KeyBlessUntil, until);
            return;
        }
        if (kind == (int)CurseKind.LexDivina)
        {
            double time = ZNet.instance.GetTimeSeconds();
            // Bosses are immune, and a target still inside its lock window is skipped entirely.
            if (c.IsBoss() || time < zdo.GetFloat(KeyLexDivinaLock, 0f)) return;
            if (Priest.IsBig(c)) seconds *= 0.5f;
            until = (float)(time + seconds);
            zdo.Set(KeyLexDivinaLv, level);
            zdo.Set(KeyLexDivinaUntil, until);
            // The lock runs three silence lengths from the cast: silencing a big target for 10s
            // halves it to 5s and locks until 15s from now, 10s after the silence ends.
            zdo.Set(KeyLexDivinaLock, (float)(time + seconds * 3f));
            // Stopping the current attack makes the silence interrupt a swing already under way.
            if (c is Humanoid hm && hm.m_currentAttack != null) hm.m_currentAttack.Stop();
            return;
        }
        if (kind == (int)CurseKind.ValkyrieMark)
        {
            // Valkyrie Mark always stores level 1, whatever level was passed.
            zdo.Set(KeyValkMarkLv, 1);
            zdo.Set(KeyValkMarkUntil, until);
            return;
        }
        if (kind == (int)CurseKind.LexAeterna)
        {
            zdo.Set(KeyLexAeternaLv, level);
            zdo.Set(KeyLexAeternaUntil, until);
            return;
        }
        // A recast keeps the higher of the new and the active level but always takes the new
        // expiry: an active level 5 hit by a level 3 recast of 10s stays level 5 for 10s from now.
        zdo.Set(KeySignumLv, Mathf.Max(level, SignumLevel(c)));
        zdo.Set(KeySignumUntil, until);
        // The curse visual spawns only on the client running this owner-side handler.
        if (AcolyteVisuals.Curse)
            Object.Instantiate(AcolyteVisuals.Curse, c.transform.position, Quaternion.identity);
    }

    private static int CurseLevel(Character c, string keyLv, string keyUntil)
    {
        // Any client can read these values; the level stays on the ZDO after expiry but is
        // reported as 0 once world time passes the stored until time.
        var zdo = c && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        if (zdo == null || ZNet.instance == null
            || ZNet.instance.GetTimeSeconds() > zdo.GetFloat(keyUntil, 0f)) return 0;
        return zdo.GetInt(keyLv, 0);
    }

    /// <summary>Blessing level the target is currently marked with (0 = none).</summary>
    public static int BlessCurseLevel(Character c) => CurseLevel(c, KeyBlessLv, KeyBlessUntil);
    /// <summary>Signum level the target is currently marked with (0 = none).</summary>
    public static int SignumLevel(Character c) => CurseLevel(c, KeySignumLv, KeySignumUntil);
    /// <summary>True while the target is marked by Valkyrie Mark.</summary>
    public static bool IsValkyrieMarked(Character c)
        => CurseLevel(c, KeyValkMarkLv, KeyValkMarkUntil) > 0;
    /// <summary>True while the target is silenced by Lex Divina.</summary>
    public static bool IsSilenced(Character c) => CurseLevel(c, KeyLexDivinaLv, KeyLexDivinaUntil) > 0;

    /// <summary>
    /// Lex Aeterna is one-shot: the first use on the owner after the mark consumes it.
    /// </summary>
    public static bool UseLexAeterna(Character c)
    {
        // A null or unmarked character fails the first test before m_nview is touched; a marked
        // character still returns false on a non-owner, which cannot write the ZDO.
        if (CurseLevel(c, KeyLexAeternaLv, KeyLexAeternaUntil) <= 0 || !c.m_nview.IsOwner())
            return false;
        // Zeroing the expiry makes every later CurseLevel read 0, so the mark is consumed once.
        c.m_nview.GetZDO().Set(KeyLexAeternaUntil, 0f);
        return true;
    }

    /// <summary> Remove the ailments from whoever owns this character. </summary>
    public static void Cure(Character target)
    {
        // Runs locally on the owner; otherwise the owner is asked to do the same through CureRpc.
        if (target == null || target.m_nview == null || !target.m_nview.IsValid()) return;
        if (target.m_nview.IsOwner()) CureHere(target);
        else target.m_nview.InvokeRPC(CureRpc);
    }

    public static void RPC_Cure(Character c, long sender)
    {
        // The handler applies the cure only where this client owns the character.
        if (c != null && c.m_nview != null && c.m_nview.IsOwner()) CureHere(c);
    }

    // Vanilla status ailments: wet, tared, smoked, frost.
    private static readonly int[] Ailments =
    {
        SEMan.s_statusEffectWet, SEMan.s_statusEffectTared,
        SEMan.s_statusEffectSmoked, SEMan.s_statusEffectFrost,
    };

    // ---- Priest: Recover ---------------------------------------------------

    public const string RecoverRpc = "RO_PriestRecover";

    /// <summary>
    /// Burning and lightning are removed only by Recover, never by Cure.
    /// </summary>
    private static readonly int[] HardAilments =
    {
        SEMan.s_statusEffectBurning, SEMan.s_statusEffectLightning,
    };

    /// <summary> Cure, and also remove burning and lightning. </summary>
    public static void Recover(Character target)
    {
        if (target == null || target.m_nview == null || !target.m_nview.IsValid()) return;
        if (target.m_nview.IsOwner()) RecoverHere(target);
        else target.m_nview.InvokeRPC(RecoverRpc);
    }

    public static void RPC_Recover(Character c, long sender)
    {
        if (c != null && c.m_nview != null && c.m_nview.IsOwner()) RecoverHere(c);
    }

    private static void RecoverHere(Character c)
    {
        // Recover does everything Cure does, then also removes the two hard ailments.
        CureHere(c);
        foreach (int id in HardAilments)
            c.GetSEMan().RemoveStatusEffect(id, false);
    }

    private static void CureHere(Character c)
    {
        foreach (int id in Ailments)
            c.GetSEMan().RemoveStatusEffect(id, false);
        Slow.Apply(c, 0f, 0f);
    }
}

/// <summary>
/// The Acolyte's party buff. Registered as its own status effect so the icon,
/// duration bar, HUD timer and stat hooks all come from the game's own UI.
/// </summary>
public class AcolyteBuff : StatusEffect
{
    /// <summary>
    /// Set once on the template at registration; every override below compares it to pick its
    /// behaviour.
    /// </summary>
    public string Id;
    public int Level;

    /// <summary>Kyrie Eleison's remaining absorbent capacity.</summary>
    public float AbsorbLeft = -1f;
    /// <summary>Kyrie Eleison's remaining hit count.</summary>
    public int HitsLeft;

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        // itemLevel carries the level passed to AcolyteBuffs.Give.
        Level = Mathf.Max(1, itemLevel);
        // skillLevel is clamped to 0..1, so duration at most doubles: Kyrie given extend 0.5 lasts
        // 120 × 1.5 = 180s.
        m_ttl = AcolyteBuffs.Seconds(Id, Level) * (1f + Mathf.Clamp01(skillLevel));

        // Effects created in code have no icon yet; set it once per instance.
        if (!m_icon) m_icon = RagnarokJobs.Ui.ModIcons.Skill(Id);

        if (Id == AcolyteBuffs.Kyrie)
        {
            // Max health needs the character, which SetLevel does not receive, so Soak computes
            // the capacity on first hit.
            AbsorbLeft = -1f;                       // resolved lazily in Soak
            HitsLeft = Priest.KyrieHits(Level);
        }
    }

    /// <summary> Soak incoming damage; returns what gets through. </summary>
    public float Soak(Character c, float damage)
    {
        // If KyrieShare gave 0.2 for a 100-health character, capacity is 20; a 30-damage hit soaks
        // 20, lets 10 through and breaks the barrier.
        if (AbsorbLeft < 0f)
            AbsorbLeft = Priest.KyrieShare(Level) * c.GetMaxHealth();
        float soaked = Mathf.Min(damage, AbsorbLeft);
        AbsorbLeft -= soaked;
        // Every call spends one hit, however small the damage.
        HitsLeft--;
        // A remainder of 0.01 or less counts as spent, so the barrier never lingers on a fraction.
        if (AbsorbLeft <= 0.01f || HitsLeft <= 0)
        {
            c.GetSEMan().RemoveStatusEffect(this, false);
            FxBuilder.Spawn(PriestVisuals.KyrieBreak, c.transform.position, default);
        }
        return damage - soaked;
    }

    // ---- Increase AGI ------------------------------------------------------

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        if (Id != AcolyteBuffs.IncreaseAgi) return;
        // Adds a share of base speed, so the bonus scales with the base rather than with other
        // speed modifiers.
        speed += baseSpeed * Acolyte.AgiMoveSpeed(Level);
    }

    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        if (Id != AcolyteBuffs.IncreaseAgi) return;
        // Removes a share of the base drain, not of the already-modified drain.
        drain -= baseDrain * Acolyte.AgiStaminaCut(Level);
    }

    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        if (Id != AcolyteBuffs.IncreaseAgi) return;
        staminaUse -= baseStaminaUse * Acolyte.AgiStaminaCut(Level);
    }

    // ---- Blessing / Uproar / Impositio --------------------------------------

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        // Skill hits carry their own damage; only weapon hits take these buffs.
        if (SkillAttacks.SendingHit) return;
        if (Id == AcolyteBuffs.Blessing)   AddFlat(ref hitData.m_damage, Acolyte.BlessAtk(Level));
        // Crazy Uproar adds a flat 4 to the dominant channel at any level.
        if (Id == AcolyteBuffs.Uproar)     AddFlat(ref hitData.m_damage, 4f);
        if (Id == AcolyteBuffs.Impositio)
            hitData.m_damage.Modify(1f + Priest.ImpositioDamage(Level));
    }

    /// <summary>Add a flat amount to the hit's primary element (the one carrying its damage).</summary>
    internal static void AddFlat(ref HitData.DamageTypes d, float amount)
    {
        // A hit carrying no damage gets nothing added, so utility hits stay harmless.
        if (amount <= 0f || d.GetTotalDamage() <= 0f) return;
        float best = d.m_blunt;
        // The ref local lets the final addition write straight into whichever channel wins.
        ref float highest = ref d.m_blunt;  // ref to the largest channel
        // The comparisons are strict, so on a tie the earlier channel wins: slash 10 and pierce 10
        // sends the bonus to slash, and blunt beats any channel equal to it.
        if (d.m_slash > best) { best = d.m_slash; highest = ref d.m_slash; }
        if (d.m_pierce > best) { best = d.m_pierce; highest = ref d.m_pierce; }
        if (d.m_fire > best) { best = d.m_fire; highest = ref d.m_fire; }
        if (d.m_frost > best) { best = d.m_frost; highest = ref d.m_frost; }
        if (d.m_lightning > best) { best = d.m_lightning; highest = ref d.m_lightning; }
        if (d.m_poison > best) { best = d.m_poison; highest = ref d.m_poison; }
        if (d.m_spirit > best) { best = d.m_spirit; highest = ref d.m_spirit; }
        highest += amount;
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        if (Id == AcolyteBuffs.Blessing)   eitrRegen *= 1f + Acolyte.BlessEitrRegen(Level);
        // Magnificat doubles eitr regeneration, and Blessing multiplies it by its own bonus.
        if (Id == AcolyteBuffs.Magnificat) eitrRegen *= 2f;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        if (Id == AcolyteBuffs.Blessing) staminaRegen *= 1f + Acolyte.BlessStaminaRegen(Level);
    }

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        if (Id == AcolyteBuffs.Magnificat) regenMultiplier *= 2f;
    }

    // ---- Angelus ------------------------------------------------------------

    public override void ModifyArmorMods(ref float armor)
    {
        // Angelus adds a flat armor bonus rather than a multiplier.
        if (Id == AcolyteBuffs.Angelus) armor += Acolyte.AngelusArmor(Level);
    }

    public override string GetTooltipString()
    {
        // The remaining barrier appears only after the first Soak has computed it; before that the
        // plain level line is shown.
        if (Id == AcolyteBuffs.Kyrie && AbsorbLeft >= 0f)
            return $"{m_tooltip}\nLv {Level}: {AbsorbLeft:0} damage, {HitsLeft} hits left";
        return $"{m_tooltip}\nLv {Level}";
    }
}
