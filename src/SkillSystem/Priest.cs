/*
 * Priest skills: tuning numbers, per-level formulas, and one cast handler per skill that takes a
 * SkillContext and returns true once the skill goes off. Handlers that need a target or a staff
 * check for it first and return SkillAttacks.Fail before SkillAttacks.PayCosts, so a rejected cast
 * spends nothing. After paying, every handler plays the StaffShield pose, raises BloodMagic
 * through Train, applies its effect and spawns a visual. Buffs go through AcolyteBuffs by string
 * key, ground areas through PriestArea.Spawn, enemy curses through the RO_AcolyteCurse RPC, and
 * revives through Fallen.Raise.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

public static class Priest
{
    /// <summary>
    /// Added to the heal factor in HealPower for each unit of the Acolyte JobBonus. For example,
    /// with Meditatio at level 10, a JobBonus of 1 and a FirstJobBonus of 0, the factor is 1.2 *
    /// 1.15 = 1.38.
    /// </summary>
    public const float BonusHeal = 0.15f;
    public const float BonusEitr = 50f;

    public const int MatkLevelCap = 50;
    /// reach for ally aim.
    public const float Range = 15f;
    public const float ImpositioSeconds = 60f;
    public const float SuffragiumSeconds = 10f;
    public const float SacramentiRadius = 5f;
    public const float KyrieSeconds = 120f;
    public const float MagnificatRadius = 15f;
    public const float MagnificatRegen = 2f;
    public const float SanctuaryRadius = 3f;
    public const float SanctuaryRange = 20f;
    public const float SanctuaryCooldown = 15f;
    public const float SanctuaryHeal = 0.3f;
    public const float SanctuaryUndead = 0.5f;
    public const float LexAeternaSeconds = 30f;
    /// <summary>
    /// Characters whose max health reaches this count as big in IsBig, which halves the Turn Undead
    /// chance.
    /// </summary>
    public const float BigHealth = 1000f;
    public const float TurnUndeadMatk = 1f;
    public const float MagnusRadius = 3.5f;
    public const float MagnusRange = 15f;
    public const float MagnusCooldown = 12f;
    public const float MagnusMatk = 0.8f;
    public const float MagnusOther = 0.4f;
    public const float ResurrectionCooldown = 30f;
    /// Meditatio and the job bonus: every healed number the priest's is bigger by this factor.
    public static float HealPower(Player p)
        => (1f + MeditatioHeal(SkillData.EffectiveLevel(p, "meditatio")))
           * (1f + BonusHeal * Jobs.JobData.JobBonus(p, Jobs.Job.Acolyte)
                 + 0.1f * Jobs.JobData.FirstJobBonus(p, Jobs.Job.Acolyte));
    public static float MeditatioEitr(int lv) => 0.02f * lv;
    public static float MeditatioRegen(int lv) => 0.03f * lv;
    public static float MeditatioHeal(int lv) => 0.02f * lv;
    public static float MaceMasteryDamage(int lv) => 0.02f * lv;
    public static float MaceMasteryStaminaCut(int lv) => 0.02f * lv;
    public static float ImpositioDamage(int lv) => 0.03f * lv;
    public static float SuffragiumCut(int lv) => 0.1f * lv;
    public static float AspersioSeconds(int lv) => ImpositioSeconds + 30f * lv;
    public static float SacramentiCut(int lv) => 0.04f * lv;
    public static float SacramentiSeconds(int lv) => 40f * lv;
    public static float KyrieShare(int lv) => 0.1f + 0.02f * lv;
    /// <summary>
    /// Integer division rounds down, so level 1 gives 1 hit, level 4 gives 2 and level 5 gives 3.
    /// </summary>
    public static int KyrieHits(int lv) => (lv + 1) / 2;
    public static float MagnificatSeconds(int lv) => 15f + 15f * lv;
    /// <summary>
    /// One extra second per level on top of 4: level 5 lasts 9 seconds.
    /// </summary>
    public static float SanctuarySeconds(int lv) => 4f + lv;
    /// <summary>
    /// The level is ignored, so the silence always lasts 3 seconds.
    /// </summary>
    public static float LexDivinaSeconds(int lv) => 3f;
    /// <summary>
    /// Level 4 gives 15 - 5 = 10 seconds.
    /// </summary>
    public static float LexDivinaCooldown(int lv) => 15f - 1.25f * lv;

    /// <summary>
    /// Clamping the health share keeps the low-health part between 0 and 0.2. For example, level 5
    /// against a target at a quarter health gives 0.1 + 0.2 * 0.75 = 0.25.
    /// </summary>
    public static float TurnUndeadChance(int lv, float healthShare)
        => 0.02f * lv + 0.2f * (1f - Mathf.Clamp01(healthShare));

    /// <summary>
    /// Level 1 and below give 0.1 of health, level 2 gives 0.3, level 3 gives 0.5, and level 4 or
    /// above gives 0.8, the value of MagnusMatk.
    /// </summary>
    public static float ResurrectionHealth(int lv)
        => lv >= 4 ? MagnusMatk
            : lv == 3 ? 0.5f
            : lv == 2 ? SanctuaryHeal
            : 0.1f;

    /// <summary>
    /// Every successful cast trains BloodMagic. Magnus Exorcismus passes 2 and Resurrection passes
    /// 3; all other casts use the default of 1.
    /// </summary>
    static void Train(Player p, float amount = 1f) => p.RaiseSkill(Skills.SkillType.BloodMagic, amount);

    /// <summary>
    /// Players are named by their player name; other characters by their localized m_name.
    /// </summary>
    static string? NameOf(Character c) => c is Player pl ? pl.GetPlayerName() : Localization.instance.Localize(c.m_name);

    /// <summary>
    /// Returns null when nothing is aimed at, when the aimed ally is not a Player, or when it is
    /// the caster or a fallen player.
    /// </summary>
    static Player? AimedOther(Player p)
    {
        var t = Acolyte.AimedAlly(p, Range, SuffragiumSeconds) as Player;
        return t != null && t != p && !Fallen.IsFallen(t) ? t : null;
    }

    public static bool IsBig(Character c) => c.GetMaxHealth() >= BigHealth;

    /// <summary>
    /// Used by skills that can't target the caster. When no other player is aimed at, the cast
    /// fails before costs are paid.
    /// </summary>
    static bool BuffOther(SkillContext c, string buff, GameObject fx)
    {
        var p = c.Player;
        var t = AimedOther(p);
        if (t == null)
            return SkillAttacks.Fail(p, "Aim at another player: " + c.Def.Name + " can't be cast on yourself");
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);
        Train(p);
        AcolyteBuffs.Give(t, buff, c.Level);
        FxBuilder.Spawn(fx, t.transform.position);
        p.Message(MessageHud.MessageType.TopLeft, c.Def.Name + " → " + NameOf(t));
        return true;
    }

    /// <summary>
    /// This path never fails. An aimed non-player, or no aim at all, falls back to the caster, and
    /// the message is shown only when the target is someone else.
    /// </summary>
    static bool BuffAlly(SkillContext c, string buff, GameObject fx)
    {
        var p = c.Player;
        var t = Acolyte.AimedAlly(p, Range, SuffragiumSeconds) as Player ?? p;
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);
        Train(p);
        AcolyteBuffs.Give(t, buff, c.Level);
        FxBuilder.Spawn(fx, t.transform.position);
        if (t != p) p.Message(MessageHud.MessageType.TopLeft, c.Def.Name + " → " + NameOf(t));
        return true;
    }

    /// <summary>
    /// Buffs each living, non-fallen player within the radius of the caster; a player exactly at
    /// the radius still counts.
    /// </summary>
    static void BuffAround(SkillContext c, string buff, float radius)
    {
        var p = c.Player;
        foreach (var o in Player.GetAllPlayers())
        {
            if (o.IsDead() || Fallen.IsFallen(o)) continue;
            if (Vector3.Distance(o.transform.position, p.transform.position) > radius) continue;
            AcolyteBuffs.Give(o, buff, c.Level);
        }
    }

    public static bool ImpositioManus(SkillContext c) => BuffOther(c, "impositio_manus", PriestVisuals.Impositio);
    public static bool Suffragium(SkillContext c) => BuffOther(c, "suffragium", PriestVisuals.Suffragium);
    public static bool Aspersio(SkillContext c) => BuffAlly(c, "aspersio", PriestVisuals.Aspersio);
    public static bool KyrieEleison(SkillContext c) => BuffAlly(c, "kyrie_eleison", PriestVisuals.Kyrie);

    public static bool Sacramenti(SkillContext c)
    {
        var p = c.Player;
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);
        Train(p);
        BuffAround(c, "bs_sacramenti", SacramentiRadius);
        FxBuilder.Spawn(PriestVisuals.Sacramenti, p.transform.position);
        return true;
    }

    public static bool Magnificat(SkillContext c)
    {
        var p = c.Player;
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);
        Train(p);
        BuffAround(c, "magnificat", MagnificatRadius);
        FxBuilder.Spawn(PriestVisuals.Magnificat, p.transform.position);
        return true;
    }

    public static bool StatusRecovery(SkillContext c)
    {
        var p = c.Player;
        // Unlike BuffAlly, the aimed ally is not narrowed to a Player, so whatever AimedAlly
        // returns is used before falling back to the caster.
        var t = Acolyte.AimedAlly(p, Range, SuffragiumSeconds) ?? p;
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);
        Train(p);
        AcolyteBuffs.Recover(t);
        FxBuilder.Spawn(PriestVisuals.StatusRecovery, t.transform.position);
        if (t != p) p.Message(MessageHud.MessageType.TopLeft, "Status Recovery → " + NameOf(t));
        return true;
    }

    public static bool Sanctuary(SkillContext c)
    {
        var p = c.Player;
        // The heal is the Acolyte heal for this level and MATK, scaled by HealPower and then by
        // SanctuaryHeal (0.3). It is computed before costs are paid.
        var heal = Acolyte.HealAmount(c.Level, SkillAttacks.Matk(p)) * HealPower(p) * SanctuaryHeal;
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);
        Train(p);
        Acolyte.SyncDemonBane(p);
        PriestArea.Spawn(PriestArea.Kind.Sanctuary, p, SkillAttacks.AimedGround(p, SanctuaryRange), heal, c.Level);
        return true;
    }

    public static bool MagnusExorcismus(SkillContext c)
    {
        var p = c.Player;
        var matk = SkillAttacks.Matk(p);
        // A MATK of zero or less is treated as having no staff, and the cast is refused before
        // anything is spent.
        if (matk <= 0f) return SkillAttacks.Fail(p, "Magnus Exorcismus needs a staff");
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1f);
        Train(p, 2f);
        Acolyte.SyncDemonBane(p);
        // The area is given 0.8 of the caster's MATK as its damage value.
        PriestArea.Spawn(PriestArea.Kind.Magnus, p, SkillAttacks.AimedGround(p, MagnusRange), matk * MagnusMatk, c.Level);
        return true;
    }

    public static bool LexDivina(SkillContext c)
    {
        var p = c.Player;
        var t = SkillAttacks.AimedEnemy(p, Range, MagnusCooldown);
        if (t == null) return SkillAttacks.Fail(p, "No enemy in sight");
        // Bosses are rejected after aiming but before costs are paid.
        if (t.IsBoss()) return SkillAttacks.Fail(p, NameOf(t) + " can't be silenced");
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);
        Train(p);
        // The first argument selects the curse kind: 2 here and 3 in LexAeterna. The third
        // argument is the duration from LexDivinaSeconds.
        t.m_nview.InvokeRPC("RO_AcolyteCurse", new object[] { 2, c.Level, LexDivinaSeconds(c.Level), 1f });
        FxBuilder.Spawn(PriestVisuals.LexDivina, t.transform.position);
        return true;
    }

    public static bool LexAeterna(SkillContext c)
    {
        var p = c.Player;
        var t = SkillAttacks.AimedEnemy(p, Range, MagnusCooldown);
        if (t == null) return SkillAttacks.Fail(p, "No enemy in sight");
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);
        Train(p);
        t.m_nview.InvokeRPC("RO_AcolyteCurse", new object[] { 3, c.Level, LexAeternaSeconds, 1f });
        FxBuilder.Spawn(PriestVisuals.LexAeterna, t.transform.position);
        return true;
    }

    public static bool TurnUndead(SkillContext c)
    {
        var p = c.Player;
        var t = SkillAttacks.AimedEnemy(p, Range, MagnusCooldown);
        if (t == null) return SkillAttacks.Fail(p, "No enemy in sight");
        if (!Acolyte.IsUnholy(t)) return SkillAttacks.Fail(p, "Turn Undead works on Undead and Shadow creatures");
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);
        Train(p);
        Acolyte.SyncDemonBane(p);
        // Bosses get a chance of 0. Mathf.Max guards the division when max health is zero.
        var chance = t.IsBoss() ? 0f : TurnUndeadChance(c.Level, t.GetHealth() / Mathf.Max(1f, t.GetMaxHealth()));
        if (IsBig(t)) chance *= 0.5f;
        FxBuilder.Spawn(PriestVisuals.TurnUndead, t.transform.position);
        if (UnityEngine.Random.value < chance)
        {
            // The spirit damage is max health times 10 plus 10000, far above the target's health.
            // A target with 500 max health takes 15000.
            SkillAttacks.SendHit(p, t, new HitData.DamageTypes { m_spirit = t.GetMaxHealth() * SuffragiumSeconds + 10000f },
                Skills.SkillType.BloodMagic, SkillDamage.HolyMarker);
            p.Message(MessageHud.MessageType.Center, NameOf(t) + " is turned to dust!");
            return true;
        }
        // A failed roll still deals one MATK of holy spirit damage, but only when the caster has
        // MATK above zero.
        var hit = SkillAttacks.Matk(p) * TurnUndeadMatk;
        if (hit > 0f) SkillAttacks.SendHit(p, t, new HitData.DamageTypes { m_spirit = hit }, Skills.SkillType.BloodMagic, SkillDamage.HolyMarker);
        // The chance is shown as a whole percent, so 0.25 reads as 25%.
        p.Message(MessageHud.MessageType.TopLeft, $"Turn Undead failed ({chance * 100f:0}%)");
        return true;
    }

    public static bool Resurrection(SkillContext c)
    {
        var p = c.Player;
        Player? t = null;
        var best = float.MaxValue;
        // Aiming uses the game camera's position and direction when a camera exists, and the
        // player's eye point and look direction otherwise.
        Vector3 eye = GameCamera.instance ? GameCamera.instance.transform.position : p.GetEyePoint();
        Vector3 look = GameCamera.instance ? GameCamera.instance.transform.forward : p.GetLookDir();
        foreach (var o in Player.GetAllPlayers())
        {
            // Candidates are other players who are fallen and within Range (15) of the caster.
            if (o == p || !Fallen.IsFallen(o) || Vector3.Distance(o.transform.position, p.transform.position) > Range) continue;
            // The angle is measured to a point 0.3 above the body's position.
            var a = Vector3.Angle(look, o.transform.position + Vector3.up * 0.3f - eye);
            // The player closest to the line of sight wins, provided the angle is below 20
            // degrees, the value of SanctuaryRange.
            if (a < SanctuaryRange && a < best) { best = a; t = o; }
        }
        if (t == null) return SkillAttacks.Fail(p, "Aim at a fallen player");
        SkillAttacks.PayCosts(c);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);
        Train(p, 3f);
        // The revived player gets the health share from ResurrectionHealth for this level.
        Fallen.Raise(t, ResurrectionHealth(c.Level));
        FxBuilder.Spawn(PriestVisuals.Resurrection, t.transform.position);
        p.Message(MessageHud.MessageType.TopLeft, "Resurrection → " + t.GetPlayerName());
        return true;
    }
}
