using System.Collections.Generic;
using RagnarokJobs.Jobs;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Acolyte skills: heals, ally buffs, curses on unholy foes, a recall home and warp gates.
    /// </summary>
    public static class Acolyte
    {
        // ================================================================= //
        // Scaling                                                            //
        // ================================================================= //

        /// <summary>+1% of all heal/magic damage per Acolyte job level.</summary>
        public const float MatkPerJobLevel = 0.01f;

        public const float HealRange = 15f;
        public const float HealCooldown = 4f;
        public const float HealCooldownMax = 2f;
        public const float AgiHealthCost = 15f;
        public const float BlessCurseSeconds = 10f;

        public const float AngelusRadius = 15f;

        public const float SignumRadius = 15f;
        public const float SignumSeconds = 30f;

        public const float RuwachSeconds = 10f;
        public const float RuwachRadius = 5f;
        public const float RuwachMatk = 1f;

        public const float PneumaSeconds = 10f;
        public const float PneumaRadius = 3f;

        /// <summary>ZDO int holding the caster's Demon Bane level (0 while not learned), read on the attacker's side.</summary>
        private const string KeyDemonBane = "RO_DemonBane";

        public const float TeleportCooldown = 120f;

        /// <summary>Destination picked in the Warp Portal window; the next cast opens a gate to it.</summary>
        public static Vector3? PendingWarp;

        public static bool IsAcolyte(Player p) =>
            p != null && JobInfo.IsFamily(JobData.GetJob(p), Job.Acolyte);

        // Maces, tiered by prefab name; anything else is tiered by its total damage.
        private static readonly Dictionary<string, int> MaceTiers = new()
        {
            ["Club"] = 0, ["RO_AcolyteMace"] = 0,
            ["MaceBronze"] = 1, ["MaceIron"] = 2, ["MaceSilver"] = 3, ["MaceNeedle"] = 4,
        };
        private static readonly float[] MaceEitrByTier = { 40f, 50f, 60f, 75f, 90f, 105f, 120f };

        /// <summary>0 Club, 1 Bronze, 2 Iron, 3 Silver, 4 Porcupine; other maces by total damage (up to 6).</summary>
        public static int MaceTier(ItemDrop.ItemData w)
        {
            // A weapon without a drop prefab gets an empty name, so it is tiered by damage.
            string prefab = w.m_dropPrefab ? w.m_dropPrefab.name : "";
            if (MaceTiers.TryGetValue(prefab, out int known)) return known;

            float dmg = w.m_shared.m_damages.GetTotalDamage();
            float[] cut = { 20f, 45f, 60f, 80f, 100f, 130f };
            int tier = 0;
            while (tier < cut.Length && dmg > cut[tier]) tier++;
            return tier;
        }

        /// <summary>
        /// The clamp keeps the index inside the seven-entry table. The highest tier MaceTier
        /// returns is 6, the last index.
        /// </summary>
        public static float MaceEitr(ItemDrop.ItemData w) => MaceEitrByTier[Mathf.Clamp(MaceTier(w), 0, MaceEitrByTier.Length - 1)];

        public static bool IsMace(ItemDrop.ItemData w) =>
            w != null && w.m_shared.m_skillType == Skills.SkillType.Clubs && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;

        /// <summary>Eitr a weapon adds to Base Eitr: a staff's own Eitr (so <see cref="Items.Staffs"/>
        /// stats count), or a mace's <see cref="MaceEitr"/>. Anything else contributes nothing.</summary>
        public static float WeaponEitr(ItemDrop.ItemData w)
        {
            if (w == null) return 0f;
            if (Items.Staffs.TryGetStats(w, out var staff)) return staff.Eitr;
            return IsMace(w) ? MaceEitr(w) : 0f;
        }

        /// <summary>Base Eitr = the wielded staff's or mace's bonus + the job-level terms; multiplied by Meditatio.
        /// Zero unarmed - and, with Job Bonuses off, the job-level terms drop out.</summary>
        public static float BaseEitr(Player p)
        {
            float weapon = WeaponEitr(p.GetCurrentWeapon());
            // A weapon that adds nothing returns 0 before the job terms. Job level alone never
            // gives Base Eitr.
            if (weapon <= 0f) return 0f;
            if (!JobData.BonusesOff)
                weapon += Passives.MagicJobLevel(p) + 50f * JobData.JobBonus(p, Job.Acolyte);
            // Meditatio scales the whole sum. For example, a weapon total of 100 with a 0.1
            // Meditatio bonus gives 110.
            return weapon * (1f + Priest.MeditatioEitr(SkillData.EffectiveLevel(p, "meditatio")));
        }

        // ===== pure calcs ===== //

        public static float HealCooldownAt(int lv) => Mathf.Lerp(HealCooldown, HealCooldownMax, (Mathf.Clamp(lv, 1, 10) - 1) / 9f);

        /// <summary>Heal: (4 + 8 x Lv) x (0.2 + Matk/125), applied to the target (undead takes it as damage).</summary>
        public static float HealAmount(int lv, float matk) => (4f + 8f * lv) * (0.2f + matk / 125f);

        public static float HealEitr(int lv) => 5f + 1.5f * lv;

        /// <summary>Holy Light: 70% + 16% per level of Matk.</summary>
        public static float HolyLightMatk(int lv) => 0.7f + 0.16f * lv;

        public static float HolyLightEitr(int lv) => 25f + 2f * lv;

        public static float DivineProtection(int lv) => 0.02f * lv;

        public static float DemonBane(int lv) => 0.02f * lv;

        /// <summary>
        /// For example, Lv 1 gives 60 s and Lv 10 gives 240 s.
        /// </summary>
        public static float BuffSeconds(int lv) => 40f + 20f * lv;

        public static float AgiMoveSpeed(int lv) => 0.015f * lv;
        public static float AgiAttackSpeed(int lv) => 0.02f * lv;
        public static float AgiStaminaCut(int lv) => 0.02f * lv;
        public static float DecAgiSlow(int lv) => 0.025f * lv;
        public static float DecAgiSeconds(int lv) => 5f + 2f * lv;

        public static float BlessAtk(int lv) => 1f * lv;
        public static float BlessMatk(int lv) => 1f * lv;
        public static float BlessEitrRegen(int lv) => 0.02f * lv;
        public static float BlessStaminaRegen(int lv) => 0.02f * lv;
        public static float BlessCurse(int lv) => 0.03f * lv;

        public static float AngelusArmor(int lv) => 1.5f * lv;
        /// <summary>
        /// The duration is 30 s per level, so Lv 5 lasts 150 s.
        /// </summary>
        public static float AngelusSeconds(int lv) => SignumSeconds * lv;

        /// <summary>Signum Crucis: 27/31/.../63% chance.</summary>
        public static float SignumChance(int lv) => 0.23f + 0.04f * lv;

        /// <summary>Signum Crucis damage bonus: 2% + 2% per level.</summary>
        public static float SignumDamage(int lv) => 0.02f + 0.02f * lv;

        /// <summary>
        /// For example, Lv 1 gives 10 s and Lv 4 gives 25 s.
        /// </summary>
        public static float WarpSeconds(int lv) => 5f + 5f * lv;

        /// <summary>Remembered Warp Portal spots: one per level past the first.</summary>
        public static int WarpMemos(int lv) => Mathf.Max(0, lv - 1);

        /// <summary>Undead or Shadow, never a player.</summary>
        public static bool IsUnholy(Character c) =>
            c != null && c is not Player &&
            (SkillDamage.BaseElementOf(c) == Element.Undead || SkillDamage.BaseElementOf(c) == Element.Shadow);

        /// <summary>Unholy or a Ghost.</summary>
        public static bool IsWarded(Character c) =>
            IsUnholy(c) || (c != null && c is not Player && SkillDamage.BaseElementOf(c) == Element.Ghost);

        /// <summary>Mirror the Demon Bane level into the caster's ZDO so other peers' hits know it (0 while not learned).</summary>
        public static void SyncDemonBane(Player p)
        {
            var nv = p ? p.m_nview : null;
            // Only the owner of the ZDO writes it. Other peers read the value through
            // DemonBaneLevel.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            int lv = IsAcolyte(p) ? SkillData.EffectiveLevel(p, "demon_bane") : 0;
            // The value is only written when it differs from the stored level.
            if (nv.GetZDO().GetInt(KeyDemonBane, 0) != lv)
                nv.GetZDO().Set(KeyDemonBane, lv);
        }

        public static int DemonBaneLevel(Character attacker)
        {
            // Non-players, and characters without a valid network view, always count as level 0.
            if (attacker is not Player || attacker.m_nview == null || !attacker.m_nview.IsValid()) return 0;
            return attacker.m_nview.GetZDO().GetInt(KeyDemonBane, 0);
        }

        // ================================================================= //
        // Targeting helpers                                                  //
        // ================================================================= //

        /// <summary>An ally (player or tamed creature) nearest the caster's aim within cone/range, else the caster.</summary>
        public static Character AimedAlly(Player p, float range, float coneDegrees = 10f)
        {
            // A locked macro target is returned before any range, cone or death check. Casts then
            // always go to it, wherever it is.
            if (BuffMacro.Locked) return BuffMacro.Locked;

            Vector3 eye = GameCamera.instance ? GameCamera.instance.transform.position : p.GetEyePoint();
            Vector3 dir = GameCamera.instance ? GameCamera.instance.transform.forward : p.GetLookDir();
            Character best = null;
            float bestScore = float.MaxValue;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == p || c.IsDead()) continue;
                if (!c.IsPlayer() && !c.IsTamed()) continue;
                // Range is measured to the ally's edge by adding its radius.
                if (Vector3.Distance(c.transform.position, p.transform.position) > range + c.GetRadius()) continue;

                Vector3 to = c.GetCenterPoint() - eye;
                float dist = to.magnitude;
                // The cone test measures to the target's edge, not its centre: the angle its
                // radius covers at that distance is subtracted. For example, radius 1 at 5 m
                // covers about 11.3°, so a centre 20° off the aim scores 8.7° and passes the
                // default 10° cone. The 0.5 m floor keeps the angle finite for a target on top of
                // the eye.
                float aim = Vector3.Angle(dir, to) - Mathf.Rad2Deg * Mathf.Atan2(c.GetRadius(), Mathf.Max(0.5f, dist));
                if (aim > coneDegrees) continue;

                // Angle weighs far more than distance: 2 points per degree against 0.05 per metre.
                // An ally 2° off at 2 m scores 4.1, which loses to one dead on at 10 m (0.5). A
                // negative aim means the line of sight falls inside the target, and it is clamped
                // to 0, so among such targets the nearer one wins.
                float score = Mathf.Max(0f, aim) * 2f + dist * 0.05f;
                if (score < bestScore) { bestScore = score; best = c; }
            }
            return best ? best : p;
        }

        private static Character AimedUndead(Player p, float range)
        {
            var c = SkillAttacks.AimedEnemy(p, range, 8f);
            // Only the Undead element counts here. Shadow foes are not hurt by Heal, even though
            // IsUnholy accepts them.
            return c != null && SkillDamage.BaseElementOf(c) == Element.Undead ? c : null;
        }

        private static string NameOf(Character c) =>
            c is Player pl ? pl.GetPlayerName() : Localization.instance.Localize(c.m_name);

        // ================================================================= //
        // Skills                                                             //
        // ================================================================= //

        /// <summary>Raises Blood Magic per cast (+1 by default).</summary>
        private static void Train(Player p, float amount = 1f) => p.RaiseSkill(Skills.SkillType.BloodMagic, amount);

        /// <summary>Heal: restores the target (undead take it as damage).</summary>
        public static bool Heal(SkillContext c)
        {
            var p = c.Player;
            float heal = HealAmount(c.Level, SkillAttacks.Matk(p)) * Priest.HealPower(p);
            // The level is mirrored before the hit is sent, so the receiving side reads the
            // current Demon Bane level.
            SyncDemonBane(p);
            var undead = AimedUndead(p, HealRange);
            var ally = AimedAlly(p, HealRange);
            // Costs, pose and training come before the branch. Every cast is paid for, even when
            // it ends up healing the caster.
            SkillAttacks.PayCosts(c);
            SkillAttacks.CastPose(c, "StaffShield", 1.3f);
            Train(p);
            // Undead are hit only when no ally was found, because AimedAlly returns the caster as
            // its fallback. An ally in the cone always takes priority over an undead foe behind
            // it.
            if (undead != null && ally == p)
            {
                SkillAttacks.SendHit(p, undead, new HitData.DamageTypes { m_spirit = heal }, Skills.SkillType.BloodMagic, SkillDamage.HolyMarker);
                FxBuilder.Spawn(AcolyteVisuals.Heal, undead.transform.position);
                return true;
            }
            ally.Heal(heal, false); // no built-in text: we pop it above the TARGET instead
            DamageText.instance.ShowText(DamageText.TextType.Heal, ally.GetTopPoint() + Vector3.up * 0.3f,
                $"+{heal:0}", ally.IsPlayer());
            FxBuilder.Spawn(AcolyteVisuals.Heal, ally.transform.position);
            if (ally != p)
                p.Message(MessageHud.MessageType.TopLeft, $"Heal → {NameOf(ally)} (+{heal:0})");
            return true;
        }

        /// <summary>Holy Light: Matk-scaled holy spell at the aim.</summary>
        public static bool HolyLight(SkillContext c)
        {
            float matk = SkillAttacks.Matk(c.Player) * HolyLightMatk(c.Level);
            // Matk is 0 without a staff, so the level multiplier cannot rescue it and the cast
            // fails before any cost.
            if (matk <= 0f) return SkillAttacks.Fail(c.Player, "Holy Light needs a staff");
            // The shared Holy Light staff when it is available, else the Ice Shards staff.
            var item = SpellVisuals.HolyLightStaff;
            return item != null
                ? SkillAttacks.Spell(c, item, new HitData.DamageTypes { m_spirit = matk }, 1, 0f, h => h.HitMarker = SkillDamage.HolyMarker,
                    a => { a.m_attackAnimation = "staff_fireball"; a.m_attackChainLevels = 2; a.m_attackRandomAnimations = 0; a.m_loopingAttack = false; })
                : SkillAttacks.Spell(c, "StaffIceShards", new HitData.DamageTypes { m_spirit = matk }, 1, 0f, h => h.HitMarker = SkillDamage.HolyMarker,
                    a => { a.m_attackAnimation = "staff_fireball"; a.m_attackChainLevels = 2; a.m_attackRandomAnimations = 0; a.m_loopingAttack = false; });
        }

        /// <summary>Increase AGI: buffs the aimed ally; costs the caster 15 health.</summary>
        public static bool IncreaseAgi(SkillContext c)
        {
            var p = c.Player;
            // The extra 1 HP keeps the 15 health cost from taking the caster to zero. The check
            // comes before any cost is paid.
            if (p.GetHealth() <= AgiHealthCost + 1f) return SkillAttacks.Fail(p, "Not enough health");
            var ally = AimedAlly(p, HealRange);
            SkillAttacks.PayCosts(c);
            p.UseHealth(AgiHealthCost);
            SkillAttacks.CastPose(c, "StaffShield", 1.3f);
            Train(p);
            AcolyteBuffs.Give(ally, "increase_agi", c.Level);
            FxBuilder.Spawn(AcolyteVisuals.IncreaseAgi, ally.transform.position);
            if (ally != p) p.Message(MessageHud.MessageType.TopLeft, $"Increase AGI → {NameOf(ally)}");
            return true;
        }

        /// <summary>Decrease AGI: movement slow on the aimed enemy.</summary>
        public static bool DecreaseAgi(SkillContext c)
        {
            var p = c.Player;
            var target = SkillAttacks.AimedEnemy(p, HealRange, 12f);
            if (target == null) return SkillAttacks.Fail(p, "No enemy in sight");
            SkillAttacks.PayCosts(c);
            SkillAttacks.CastPose(c, "StaffShield", 1.3f);
            Train(p);
            // The slow has a floor of 0.1. With 0.025 per level, Lv 1–4 all slow by 0.1 and only
            // Lv 5+ go higher. The duration is 5 + 2 × Lv, so Lv 10 lasts 25 s.
            int marker = SkillDamage.SlowMarker(Mathf.Max(0.1f, DecAgiSlow(c.Level)), DecAgiSeconds(c.Level));
            SkillAttacks.SendHit(p, target, default, Skills.SkillType.BloodMagic, marker); // no damage, just the flag
            FxBuilder.Spawn(AcolyteVisuals.DecreaseAgi, target.transform.position);
            return true;
        }

        /// <summary>Cure: cleanses the aimed ally.</summary>
        public static bool Cure(SkillContext c)
        {
            var p = c.Player;
            var ally = AimedAlly(p, HealRange);
            SkillAttacks.PayCosts(c);
            SkillAttacks.CastPose(c, "StaffShield", 1.3f);
            Train(p);
            AcolyteBuffs.Cure(ally);
            FxBuilder.Spawn(AcolyteVisuals.Cure, ally.transform.position);
            return true;
        }

        /// <summary>Angelus: buffs every living player within 15 m.</summary>
        public static bool Angelus(SkillContext c)
        {
            var p = c.Player;
            SkillAttacks.PayCosts(c);
            SkillAttacks.CastPose(c, "StaffShield", 1.3f);
            Train(p);
            foreach (var ally in Player.GetAllPlayers())
                if (!ally.IsDead() && Vector3.Distance(ally.transform.position, p.transform.position) <= AngelusRadius)
                    AcolyteBuffs.Give(ally, "angelus", c.Level);
            FxBuilder.Spawn(AcolyteVisuals.Angelus, p.transform.position);
            return true;
        }

        /// <summary>
        /// Blessing: on an ally's aim it buffs them; on an Unholy creature's aim it curses it for 10 s
        /// (bosses are not cursed).
        /// </summary>
        public static bool Blessing(SkillContext c)
        {
            var p = c.Player;
            var ally = AimedAlly(p, 15f, 10f);
            // An enemy is sought only when the ally search fell back to the caster and no macro
            // target is locked. A locked target is always blessed, never cursed.
            var enemy = ally == p && !BuffMacro.Locked ? SkillAttacks.AimedEnemy(p, 15f, 8f) : null;
            SkillAttacks.PayCosts(c);
            SkillAttacks.CastPose(c, "StaffShield", 1.3f);
            Train(p);
            if (enemy != null && IsUnholy(enemy))
            {
                // Bosses are skipped only for the curse RPC. The cast is still paid for and the
                // effect still spawns.
                if (!enemy.IsBoss()) enemy.m_nview.InvokeRPC("RO_AcolyteCurse", 0, c.Level, BlessCurseSeconds, 1f);
                FxBuilder.Spawn(AcolyteVisuals.Curse, enemy.transform.position);
                return true;
            }
            AcolyteBuffs.Give(ally, "blessing", c.Level);
            FxBuilder.Spawn(AcolyteVisuals.Blessing, ally.transform.position);
            if (ally != p) p.Message(MessageHud.MessageType.TopLeft, $"Blessing → {NameOf(ally)}");
            return true;
        }

        /// <summary>Signum Crucis: curses hostile unholy foes within 15 m for 30 s, with a level-scaled chance.</summary>
        public static bool SignumCrucis(SkillContext c)
        {
            var p = c.Player;
            SkillAttacks.PayCosts(c);
            SkillAttacks.CastPose(c, "StaffShield", 1.3f);
            Train(p);
            foreach (var ch in Character.GetAllCharacters())
            {
                // Only hostile unholy foes are considered. Tamed or neutral ones are left alone.
                if (ch.IsDead() || !IsUnholy(ch) || !BaseAI.IsEnemy(p, ch)) continue;
                // Range counts to the foe's edge, so large foes are caught a little farther out.
                if (Vector3.Distance(ch.transform.position, p.transform.position) > SignumRadius + ch.GetRadius()) continue;
                // Characters without a valid network view are skipped, since the curse is
                // delivered as an RPC on that view.
                if (ch.m_nview == null || !ch.m_nview.IsValid()) continue;
                ch.m_nview.InvokeRPC("RO_AcolyteCurse", 1, c.Level, SignumSeconds, SignumChance(c.Level));
            }
            FxBuilder.Spawn(AcolyteVisuals.Signum, p.transform.position);
            return true;
        }

        /// <summary>Ruwach: a Matk-scaled light around the caster.</summary>
        public static bool Ruwach(SkillContext c)
        {
            var p = c.Player;
            SkillAttacks.PayCosts(c);
            Train(p);
            SyncDemonBane(p);
            RuwachLight.Start(p, SkillAttacks.Matk(p) * RuwachMatk);
            return true;
        }

        /// <summary>The Acolyte's Teleport: jumps the caster to the Warp Portal window's bed spot.</summary>
        public static bool Teleport(SkillContext c)
        {
            var p = c.Player;
            // Returns before any cost is paid, so an encumbered caster loses nothing.
            if (p.IsEncumbered()) { p.Message(MessageHud.MessageType.Center, "You're carrying too much to teleport"); return false; }
            SkillAttacks.PayCosts(c);
            Train(p);
            FxBuilder.Spawn(AcolyteVisuals.Teleport, p.transform.position);
            // The raised position keeps the caster from landing inside the ground at the bed spot.
            p.TeleportTo(Ui.WarpPortalWindow.Bed() + Vector3.up, p.transform.rotation, true);
            return true;
        }

        /// <summary>Warp Portal: without a picked destination it opens the destination window; otherwise a gate to the
        /// picked destination opens at the aim for a level-scaled time.</summary>
        public static bool WarpPortal(SkillContext c)
        {
            // Opening the window returns false before PayCosts. Picking a destination costs
            // nothing; only the following cast that opens the gate does.
            if (!PendingWarp.HasValue) { Ui.WarpPortalWindow.Open(c.Level); return false; }
            var p = c.Player;
            // Checked before costs, so a missing gate prefab costs nothing.
            if (!AcolyteVisuals.WarpGateFx) return SkillAttacks.Fail(p, "Warp Portal's gate is missing");
            SkillAttacks.PayCosts(c);
            SkillAttacks.CastPose(c, "StaffShield", 1.3f);
            Train(p);
            Vector3 spot = SkillAttacks.AimedGround(p, 6f);
            // The flattened vector makes the gate face the caster without tilting.
            var flat = p.transform.position - spot; flat.y = 0f;
            // When the aim lands on the caster's spot there is no direction to face, so the gate
            // faces the caster's front instead.
            var rot = flat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flat) : Quaternion.LookRotation(-p.transform.forward);
            Object.Instantiate(AcolyteVisuals.WarpGateFx, spot, rot)
                .GetComponent<WarpGate>()?.Open(PendingWarp.Value, WarpSeconds(c.Level));
            return true;
        }

        /// <summary>Returns why the spot can't be remembered (null when it can). Blocked inside dungeons,
        /// where nothing can be built, and inside other players' wards.</summary>
        public static string MemoBlocked(Vector3 pos)
        {
            // A dungeon spot counts as blocked only when neither the dungeon-build global key nor
            // the environment's interior override allows building.
            if (Character.InInterior(pos) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild)
                && (!EnvMan.instance || !EnvMan.instance.CheckInteriorBuildingOverride()))
                return "Can't remember a spot inside a dungeon";
            if (Location.IsInsideNoBuildLocation(pos))
                return "Can't remember a spot here: nothing can be built here";
            if (!PrivateArea.CheckAccess(pos, 0f, true, false)) return "Can't remember a spot inside someone else's ward";
            return null;
        }

        /// <summary>Warp Portal Lv 2+ "Memo": remember the caster's spot as destination 1, keeping up to
        /// <see cref="WarpMemos"/> spots.</summary>
        public static bool Memo(SkillContext c)
        {
            var p = c.Player;
            int max = WarpMemos(SkillData.EffectiveLevel(p, "warp_portal"));
            // Below Warp Portal Lv 2, WarpMemos is 0 and nothing can be remembered.
            if (max <= 0) return SkillAttacks.Fail(p, "Warp Portal Lv 2 remembers a spot");
            string why = MemoBlocked(p.transform.position);
            if (why != null) return SkillAttacks.Fail(p, why);
            Ui.WarpPortalWindow.Remember(p, max);
            FxBuilder.Spawn(AcolyteVisuals.Teleport, p.transform.position);
            p.Message(MessageHud.MessageType.Center, $"Spot remembered as Memo 1 (Warp Portal keeps {max})");
            return true;
        }

        /// <summary>Pneuma: places the Pneuma cloud at the aim.</summary>
        public static bool Pneuma(SkillContext c)
        {
            var p = c.Player;
            // Checked before costs, so a missing cloud prefab costs nothing.
            if (!AcolyteVisuals.PneumaZone) return SkillAttacks.Fail(p, "Pneuma's cloud is missing");
            SkillAttacks.PayCosts(c);
            SkillAttacks.CastPose(c, "StaffShield", 1.3f);
            Train(p);
            Vector3 spot = SkillAttacks.AimedGround(p, 10f);
            Object.Instantiate(AcolyteVisuals.PneumaZone, spot, Quaternion.identity);
            return true;
        }
    }
}
