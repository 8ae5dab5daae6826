/*
 * Works out Hunter skill numbers and carries out the trap, crow and bow-support skills. Planting
 * checks trap items, a bow-based damage figure from Shot, spacing and the per-player cap, then
 * hands TrapArea the kind, level and scaled damage. When a trap goes off, Fire picks targets
 * through Enemies and delivers each effect through TrapHit. Spring Trap and Blitz Beat both need
 * the crow toggled on by ToggleCrow, and SendCrow marks the crow away in the player's ZDO until a
 * tick deadline passes. Blitz strikes and Fear Breeze's extra arrows run as coroutines on the
 * player, while static fields hold the auto-blitz cooldown, the per-prefab creature cache and a
 * re-entry flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.Jobs;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Hunter (archer): traps planted from a Hunter's Trap item and a crow that
    /// springs them from a distance and strikes at what he aims at.
    /// </summary>
    public static class Hunter
    {
        /// <summary>a trap is a regular item — a Skill Requirement, like materia</summary>
        public const string TrapItem = "RO_HuntersTrap";
        /// <summary>how far he can plant — and how far Remove Trap reaches</summary>
        public const float TrapRange = 4f;
        public const float TriggerRadius = 1f;
        /// <summary>how close two traps may stand</summary>
        public const float TrapSpacing = 1.5f;
        /// <summary>how long a trap waits for prey</summary>
        public const float TrapSeconds = 120f;
        public const float ArmSeconds = 1.5f;
        /// <summary>planting past this many collects the oldest</summary>
        public const int TrapCap = 5;

        /// <summary>true while the crow is out, so others can draw it — synced on the player</summary>
        private const string CrowKey = "RO_Crow";
        /// <summary>
        /// While the crow is away diving, this holds WHEN it is back, as a ZDO
        /// tick count, so every client agrees.
        /// </summary>
        private const string CrowAwayKey = "RO_CrowAway";
        /// <summary>
        /// Kept in the player's m_customData rather than the ZDO; only the key's presence counts,
        /// not its value (see CrowOut and ToggleCrow).
        /// </summary>
        private const string CrowSummonedKey = "RO_CrowSummoned";
        /// <summary>
        /// Reach for aiming Blitz Beat at a creature; Fire also passes this same value as the
        /// Claymore's push force.
        /// </summary>
        public const float BlitzRange = 40f;
        /// <summary>the gap between Blitz Beat's strikes</summary>
        private const float StrikeInterval = 0.12f;
        /// <summary>
        /// Game time before which OnArrowHit will not roll again; static, so one cooldown covers
        /// every player this code runs for in the process.
        /// </summary>
        private static float _nextAutoBlitz;
        /// <summary>
        /// Used for both the buff and its icon, so the two end together.
        /// </summary>
        public const float FearBreezeSeconds = 60f;

        /// <summary>
        /// The damage figure every trap and crow strike scales from; returns 0 when no bow is held
        /// or carried, which callers read as "needs a bow".
        /// </summary>
        public static float Shot(Player p)
        {
            // Prefers the bow in hand, else the strongest bow anywhere in the inventory.
            ItemDrop.ItemData bow = SkillAttacks.IsBow(p.GetCurrentWeapon())
                ? p.GetCurrentWeapon() : Best(p, SkillAttacks.IsBow);
            if (bow == null)
                return 0f;

            float damage = bow.GetDamage().GetTotalDamage();
            ItemDrop.ItemData ammo = p.GetAmmoItem();
            // Equipped ammo that doesn't fit the bow's ammo type is swapped for the strongest
            // fitting ammo in the bag; with none, the bow's damage stands alone.
            if (ammo == null || ammo.m_shared.m_ammoType != bow.m_shared.m_ammoType)
                ammo = Best(p, i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                    && i.m_shared.m_ammoType == bow.m_shared.m_ammoType);
            if (ammo != null)
                damage += ammo.GetDamage().GetTotalDamage();

            // Spans 0.4 with no Bows skill to 1.0 at full; e.g. skill factor 0.5 gives 0.7, so a
            // 50-damage bow with 20-damage arrows yields 70 × 0.7 = 49 before passives.
            float skill = 0.4f + 0.6f * p.GetSkillFactor(Skills.SkillType.Bows);
            return damage * skill * Passives.WeaponDamageMultiplier(p, bow);
        }

        /// <summary>
        /// Highest total damage among matching items, or null when nothing matches.
        /// </summary>
        private static ItemDrop.ItemData Best(Player p, Func<ItemDrop.ItemData, bool> which)
        {
            return p.GetInventory().GetAllItems().Where(which)
                .OrderByDescending(i => i.GetDamage().GetTotalDamage()).FirstOrDefault();
        }

        // ---- level functions ------------------------------------------------

        /// <summary>Trap Research: +6% per level on every trap.</summary>
        public static float TrapResearchBonus(int lv) { return 0.06f * lv; }

        // ---- trap magnitudes -------------------------------------------------

        public static float SkidPush(int lv) { return 80f + 20f * lv; }

        /// <summary>
        /// A multiple of Shot: level 5 gives 1.2 + 1.5 = 2.7.
        /// </summary>
        public static float LandMineShot(int lv) { return 1.2f + 0.3f * lv; }
        /// <summary>how often a struck thing is stunned</summary>
        public static float LandMineStun(int lv) { return 0.35f + 0.05f * lv; }

        /// <summary>
        /// Level 5 roots for 3 + 7 = 10 seconds.
        /// </summary>
        public static float SnareSeconds(int lv) { return 3f + 1.4f * lv; }

        /// <summary>
        /// Lightning multiple of Shot; level 5 gives 1.0.
        /// </summary>
        public static float ShockwaveShot(int lv) { return 0.4f + 0.12f * lv; }
        /// <summary>SP a player caught in it loses</summary>
        public static float ShockwaveDrain(int lv) { return 0.15f + 0.15f * lv; }

        public static float FlasherSeconds(int lv) { return 4f + 2f * lv; }

        /// <summary>
        /// Reaches 1.0 at level 5, when the roll in Fire almost never misses.
        /// </summary>
        public static float SandmanChance(int lv) { return 0.5f + 0.1f * lv; }
        public static float SandmanSeconds(int lv) { return 6f + 2f * lv; }

        /// <summary>
        /// Frost multiple of Shot, dealt whether or not the freeze takes.
        /// </summary>
        public static float FreezingShot(int lv) { return 0.5f + 0.1f * lv; }
        /// <summary>chance the frost takes</summary>
        public static float FreezingChance(int lv) { return 0.5f + 0.1f * lv; }
        /// <summary>
        /// Level 5 freezes for 2 + 3 = 5 seconds.
        /// </summary>
        public static float FreezingSeconds(int lv) { return 2f + 0.6f * lv; }

        /// <summary>
        /// Lightning multiple of Shot; level 5 gives 2.4.
        /// </summary>
        public static float BlastShot(int lv) { return 0.9f + 0.3f * lv; }

        /// <summary>
        /// Fire multiple of Shot; level 5 gives 3.0.
        /// </summary>
        public static float ClaymoreShot(int lv) { return 1f + 0.4f * lv; }

        /// <summary>0 for a trap that takes a single target.</summary>
        public static float Radius(TrapKind k)
        {
            // A nonzero radius makes Fire hit everything in that circle; zero sends the trap down
            // the single-target path.
            switch (k)
            {
                case TrapKind.Shockwave:
                case TrapKind.Freezing:
                    return 2f;
                case TrapKind.Flasher:
                case TrapKind.Sandman:
                case TrapKind.BlastMine:
                    return 2.5f;
                case TrapKind.Claymore:
                    return 3f;
                default:
                    return 0f;
            }
        }

        /// <summary>how many Hunter's Traps a plant uses up</summary>
        public static int TrapsUsed(TrapKind k) { return k == TrapKind.Claymore ? 2 : 1; }

        /// <summary>whether the trap deals damage, and so needs a bow</summary>
        public static bool Damages(TrapKind k)
        {
            // Only these kinds refuse to plant without a bow; Skid, Ankle Snare, Flasher and
            // Sandman plant even when Shot is 0.
            switch (k)
            {
                case TrapKind.LandMine:
                case TrapKind.Shockwave:
                case TrapKind.Freezing:
                case TrapKind.BlastMine:
                case TrapKind.Claymore:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Any kind not listed, Claymore included, falls to the default id.
        /// </summary>
        public static string SkillId(TrapKind k)
        {
            switch (k)
            {
                case TrapKind.Skid: return "skid_trap";
                case TrapKind.LandMine: return "land_mine";
                case TrapKind.AnkleSnare: return "ankle_snare";
                case TrapKind.Shockwave: return "shockwave_trap";
                case TrapKind.Flasher: return "flasher";
                case TrapKind.Sandman: return "sandman";
                case TrapKind.Freezing: return "freezing_trap";
                case TrapKind.BlastMine: return "blast_mine";
                default: return "claymore_trap";
            }
        }

        /// <summary>
        /// Inventory counts and removals match the shared display name, not the prefab id, so the
        /// name is read off the prefab; returns an empty string when ObjectDB or the prefab is
        /// absent.
        /// </summary>
        private static string TrapItemName()
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(TrapItem) : null;
            if (!prefab)
                return "";
            return prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }

        // ---- planting a trap -------------------------------------------------

        public static Func<SkillContext, bool> Place(TrapKind kind)
        {
            // Binds the kind into a skill callback, so one method serves every trap skill.
            return c => PlaceTrap(c, kind);
        }

        /// <summary>
        /// Items, bow and spacing are all checked before anything is paid or taken, so a plant that
        /// fails costs nothing.
        /// </summary>
        private static bool PlaceTrap(SkillContext c, TrapKind kind)
        {
            Player p = c.Player;
            Inventory inventory = p.GetInventory();
            string itemName = TrapItemName();
            int used = TrapsUsed(kind);
            // A free cast skips both this item check and the removal below.
            if (!c.Free && inventory.CountItems(itemName, -1, true) < used)
                return SkillAttacks.Fail(p, used == 1
                    ? c.Def.Name + " needs a Hunter's Trap"
                    : string.Format("{0} needs {1} Hunter's Traps", c.Def.Name, used));

            // Computed for every kind; non-damaging traps carry the value but Fire never uses it
            // for them.
            float shot = Shot(p);
            if (Damages(kind) && shot <= 0f)
                return SkillAttacks.Fail(p, c.Def.Name + " needs a bow (in hand or in your bag)");

            // The plant point is the aimed ground within TrapRange, and spacing is tested there
            // against every trap.
            Vector3 at = SkillAttacks.AimedGround(p, TrapRange);
            if (TrapArea.AnyNear(at, TrapSpacing))
                return SkillAttacks.Fail(p, "Too close to another trap");

            // Items come out only after every check has passed.
            if (!c.Free)
                inventory.RemoveItem(itemName, used, -1, true);
            SkillAttacks.PayCosts(c);
            p.m_zanim.SetTrigger("interact");

            // Planting past the cap collects the oldest traps first.
            List<TrapArea> mine = TrapArea.Mine().OrderBy(t => t.Placed).ToList();
            // With five traps already out the loop runs once, for i = 0, and collects the oldest,
            // so the count stays at TrapCap after the spawn; with four or fewer it doesn't run.
            for (int i = 0; i <= mine.Count - TrapCap; i++)
                mine[i].Remove(false);

            // Trap Research is baked in at plant time, so a later change to its level leaves traps
            // already out as they are; level 10 gives × 1.6.
            shot *= 1f + TrapResearchBonus(SkillData.EffectiveLevel(p, "trap_research"));
            // Only the player's yaw is kept, so the trap sits flat.
            TrapArea.Spawn(p, at, Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f),
                kind, c.Level, shot, TrapSeconds);
            return true;
        }

        /// <summary>Everything in it that is not the caster's own side.</summary>
        public static IEnumerable<Character> Enemies(
            Player caster, Vector3 center, float radius)
        {
            // Creatures come from Wizard.EnemiesNear; other players are added only when both the
            // caster and they have PvP on.
            foreach (Character c in Wizard.EnemiesNear(caster, center, radius))
                yield return c;
            if (!caster.IsPVPEnabled())
                yield break;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == caster || other.IsDead() || !other.IsPVPEnabled())
                    continue;
                Vector3 d = other.transform.position - center;
                // A ±4 m vertical window, then a flat distance that includes the target's own
                // radius, so a large body counts once its edge is inside.
                if (d.y > 4f || d.y < -4f) continue;
                d.y = 0f;
                if (d.magnitude <= radius + other.GetRadius())
                    yield return other;
            }
        }

        /// <summary>true while a trap's hit is being delivered</summary>
        internal static bool SendingTrapHit { get; private set; }

        /// <summary>
        /// Builds one HitData per effect; the marker travels in m_statusEffectHash and tells the
        /// receiving side which status or drain to apply.
        /// </summary>
        internal static void TrapHit(Player caster, Character target, Vector3 from,
            HitData.DamageTypes damage, int marker,
            float push = 0f, bool stagger = false)
        {
            // A target whose network view is gone or invalid is skipped quietly.
            if (target == null || target.m_nview == null || !target.m_nview.IsValid()) return;
            Vector3 at = target.GetCenterPoint();
            // Direction is flattened; when the target stands within about 0.1 m of the source, the
            // caster's facing is used instead of a zero vector.
            Vector3 dir = at - from;
            dir.y = 0f;
            HitData hit = new HitData
            {
                m_damage = damage,
                m_point = at,
                m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : caster.transform.forward,
                m_skill = Skills.SkillType.Bows,
                m_statusEffectHash = marker,
                m_hitType = HitData.HitType.PlayerHit,
                m_pushForce = push,
                m_staggerMultiplier = stagger ? 100f : 1f,
            };
            // Sets the caster as attacker so the hit is credited to him.
            hit.SetAttacker(caster);
            // Raised only around Damage, and the finally lowers it even if Damage throws, so code
            // reached during that call can tell a trap hit apart.
            SendingTrapHit = true;
            try { target.Damage(hit); }
            finally { SendingTrapHit = false; }
        }

        // ---- what a trap does when it goes off -------------------------------

        /// <summary>Onto whatever stood in it.</summary>
        internal static void Fire(Player caster, TrapKind kind, int lv, float shot,
            Vector3 at, Character stepped)
        {
            float radius = Radius(kind);
            // A single-target trap takes whoever is standing on it, and if no one
            // is, whatever is in reach first.
            List<Character> inRange = radius > 0f ? Enemies(caster, at, radius).ToList()
                : stepped != null ? new List<Character> { stepped } : Enemies(caster, at, 1.5f).Take(1).ToList();
            // Plain damage marker, used where a kind has no status of its own.
            int marker = SkillDamage.Marker;

            foreach (Character c in inRange)
            {
                switch (kind)
                {
                    case TrapKind.Skid:
                        // Skid deals no damage; bosses get no push, but the stagger multiplier of
                        // 100 still applies.
                        TrapHit(caster, c, at, default, marker, c.IsBoss() ? 0f : SkidPush(lv), true);
                        break;
                    case TrapKind.LandMine:
                        // The blunt damage and the stun are separate hits, and the stun is rolled
                        // per target.
                        TrapHit(caster, c, at, new HitData.DamageTypes { m_blunt = shot * LandMineShot(lv) }, SkillDamage.EarthMarker);
                        if (UnityEngine.Random.value < LandMineStun(lv))
                            TrapHit(caster, c, at, default, SkillDamage.StunMarker);
                        break;
                    case TrapKind.AnkleSnare:
                        TrapHit(caster, c, at, default,
                            SkillDamage.TrapStatusMarker(TrapStatus.Root, SnareSeconds(lv)));
                        break;
                    case TrapKind.Shockwave:
                        // Every target is hit and staggered; only players also lose SP through the
                        // second, damage-free hit.
                        TrapHit(caster, c, at, new HitData.DamageTypes { m_lightning = shot * ShockwaveShot(lv) }, marker, 0f, true);
                        if (c is Player)
                            TrapHit(caster, c, at, default, SkillDamage.DrainMarker(ShockwaveDrain(lv)));
                        break;
                    case TrapKind.Flasher:
                        TrapHit(caster, c, at, default,
                            SkillDamage.TrapStatusMarker(TrapStatus.Blind, FlasherSeconds(lv)));
                        break;
                    case TrapKind.Sandman:
                        // Rolled per target, so some in the circle may sleep and others not.
                        if (UnityEngine.Random.value < SandmanChance(lv))
                            TrapHit(caster, c, at, default,
                                SkillDamage.TrapStatusMarker(TrapStatus.Sleep, SandmanSeconds(lv)));
                        break;
                    case TrapKind.Freezing:
                    {
                        // The frost damage always lands; the roll only decides whether the freeze
                        // lasts FreezingSeconds or 0.
                        bool frost = UnityEngine.Random.value < FreezingChance(lv);
                        TrapHit(caster, c, at, new HitData.DamageTypes { m_frost = shot * FreezingShot(lv) },
                            SkillDamage.FreezeMarker(frost ? FreezingSeconds(lv) : 0f));
                        break;
                    }
                    case TrapKind.BlastMine:
                        // Lightning plus a fixed push of 30.
                        TrapHit(caster, c, at, new HitData.DamageTypes { m_lightning = shot * BlastShot(lv) }, marker, 30f);
                        break;
                    case TrapKind.Claymore:
                        TrapHit(caster, c, at, new HitData.DamageTypes { m_fire = shot * ClaymoreShot(lv) },
                            marker, BlitzRange);
                        break;
                }
            }

            // The effect plays once at the trap, even when no one was in range.
            FxBuilder.Spawn(HunterVisuals.TrapEffect(kind), at, default(Quaternion));
        }

        // ---- Remove Trap --------------------------------------------------

        public static bool RemoveTrap(SkillContext c)
        {
            // Nearest to the line of sight among his own traps within TrapRange, else the nearest
            // one.
            TrapArea trap = AimedTrap(c.Player, TrapRange);
            if (trap == null)
                return SkillAttacks.Fail(c.Player,
                    string.Format("None of your traps within {0:0} m", TrapRange));

            // Costs are paid only once a trap is found.
            SkillAttacks.PayCosts(c);
            c.Player.m_zanim.SetTrigger("interact");
            trap.Remove(true);
            return true;
        }

        // ---- Spring Trap --------------------------------------------------

        /// <summary>how far off the crow can spring a trap</summary>
        public static float SpringRange(int lv) { return 6f + 2f * lv; }

        /// <summary>
        /// The crow dives onto one of his traps and sets it off — which needs the
        /// crow out first.
        /// </summary>
        public static bool SpringTrap(SkillContext c)
        {
            Player p = c.Player;
            // The crow must be summoned; whether it is away diving is not checked here.
            if (!CrowOut(p))
                return SkillAttacks.Fail(p, "Spring Trap needs your crow: cast Crow Mastery");

            // Reach grows with level: level 3 gives 6 + 6 = 12 m.
            TrapArea trap = AimedTrap(p, SpringRange(c.Level));
            if (trap == null)
                return SkillAttacks.Fail(p,
                    string.Format("None of your traps within {0:0} m", SpringRange(c.Level)));

            SkillAttacks.PayCosts(c);
            p.m_zanim.SetTrigger("emote_point");
            // A 0.75 s dive keeps the crow away for 1.35 s, counting SendCrow's extra 0.6 s.
            SendCrow(p, trap.transform.position, 0.75f);
            // Run on the player, so the spring is tied to his object's lifetime.
            p.StartCoroutine(SpringLater(trap));
            return true;
        }

        /// <summary>
        /// The dive takes a beat to reach the ground, and a trap still arming
        /// waits until it is armed before it goes off.
        /// </summary>
        private static System.Collections.IEnumerator SpringLater(TrapArea trap)
        {
            // The first wait matches the dive; then the trap is polled once a frame, and the Unity
            // null check stops everything if it has been destroyed.
            yield return new WaitForSeconds(0.45f);
            while (trap && !trap.Armed)
                yield return null;
            if (trap)
                trap.Spring();
        }

        private static TrapArea AimedTrap(Player p, float range)
        {
            // Angles come from the camera where one exists, but range is measured from the
            // player's body.
            Vector3 eye = GameCamera.instance ? GameCamera.instance.transform.position : p.GetEyePoint();
            Vector3 dir = GameCamera.instance ? GameCamera.instance.transform.forward : p.GetLookDir();
            TrapArea best = null, any = null;
            // Only traps within 12 degrees of the view can be "aimed"; each one closer in angle
            // replaces the last, and the nearest is tracked alongside as a fallback.
            float bestAngle = 12f, bestDist = float.MaxValue;
            // Among his own traps in range: the one closest to where he is
            // looking, or failing that the nearest.
            foreach (TrapArea t in TrapArea.Mine())
            {
                float d = Vector3.Distance(p.transform.position, t.transform.position);
                if (d > range) continue;
                float angle = Vector3.Angle(dir, t.transform.position - eye);
                if (angle < bestAngle) { best = t; bestAngle = angle; }
                if (d < bestDist) { any = t; bestDist = d; }
            }
            return best ?? any;
        }

        // ---- Crow Mastery ---------------------------------------------------

        public static bool CrowLearned(Player p)
        {
            // Uses the effective level, so anything that raises it also lets him keep a crow.
            return SkillData.EffectiveLevel(p, "crow_mastery") > 0;
        }

        public static bool CrowOut(Player p)
        {
            // The summon flag alone isn't enough: death or losing the skill also makes the crow
            // count as absent.
            return p != null && !p.IsDead() && CrowLearned(p)
                && p.m_customData.ContainsKey(CrowSummonedKey);
        }

        public static bool CrowMastery(SkillContext c)
        {
            return ToggleCrow(c.Player);
        }

        /// <summary>
        /// Toggling only flips the flag; Update then publishes it for others to see.
        /// </summary>
        public static bool ToggleCrow(Player p)
        {
            if (!CrowLearned(p))
                return SkillAttacks.Fail(p, "Only a Hunter with Crow Mastery can keep a crow");

            // Remove returns true only if the key was there, so one call both tests and dismisses.
            if (p.m_customData.Remove(CrowSummonedKey))
            {
                p.Message(MessageHud.MessageType.Center, "Your crow flies home");
                return true;
            }
            p.m_customData[CrowSummonedKey] = "1";
            p.Message(MessageHud.MessageType.Center, "Your crow comes, circling above you");
            return true;
        }

        /// <summary>Publishes whether the crow is out, every 15 frames.</summary>
        public static void Update(Player p)
        {
            // Runs on one frame in fifteen, and writes only when the value changed, keeping ZDO
            // traffic low.
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || Time.frameCount % 15 != 0)
                return;
            ZDO zdo = p.m_nview.GetZDO();
            bool shown = CrowOut(p);
            if (zdo.GetBool(CrowKey) != shown)
                zdo.Set(CrowKey, shown);
        }

        public static bool CrowShown(Player p)
        {
            // Reads the synced ZDO, so it answers for remote players as well as the local one.
            return p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetBool(CrowKey);
        }

        public static bool CrowAway(Player p)
        {
            // The away flag is a tick deadline compared with network time, so it clears by itself
            // once passed; without a ZDO or ZNet it reads as not away.
            ZDO zdo = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            if (zdo != null && ZNet.instance != null)
                return zdo.GetLong(CrowAwayKey) > ZNet.instance.GetTime().Ticks;
            return false;
        }

        private static void SendCrow(Player p, Vector3 at, float seconds)
        {
            // Adds 0.6 s to the requested time; e.g. 0.75 s gives a deadline 1.35 s ahead in
            // network ticks.
            long back = ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(seconds + 0.6f).Ticks;
            p.m_nview.GetZDO().Set(CrowAwayKey, back);
            Vector3 dir = at - p.transform.position;
            dir.y = 0f;
            // The dive effect faces from player to target along the ground, falling back to his
            // rotation when the two almost coincide.
            Quaternion rot = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir) : p.transform.rotation;
            FxBuilder.Spawn(HunterVisuals.CrowDiveFx, at, rot);
        }

        // ---- Blitz Beat -----------------------------------------------------

        public static int BlitzStrikes(int lv) { return Mathf.Clamp(lv, 1, 5); }
        /// <summary>
        /// Each strike is this multiple of Shot; level 5 gives 0.3.
        /// </summary>
        public static float BlitzStrikeFactor(int lv) { return 0.2f + 0.02f * lv; }
        public static float SteelCrowBonus(int lv) { return 0.04f * lv; }
        /// <summary>
        /// Level 5 gives a 25% chance per qualifying arrow hit.
        /// </summary>
        public static float AutoBlitzChance(int lv) { return 0.05f * lv; }

        /// <summary>one strike per ten Hunter job levels, up to what Blitz Beat's level allows</summary>
        public static int AutoBlitzStrikes(int hunterJobLv, int lv)
        {
            // Job level 23 gives (23 + 9) / 10 = 3 strikes, cut to 2 if Blitz Beat is level 2; job
            // level 0 still gives 1.
            return Mathf.Clamp((hunterJobLv + 9) / 10, 1, BlitzStrikes(lv));
        }

        public static bool BlitzBeat(SkillContext c)
        {
            Player p = c.Player;
            // Checks run in order: crow out, crow not away, a bow, then a target, and costs are
            // paid only after all pass.
            if (!CrowOut(p))
                return SkillAttacks.Fail(p, "Blitz Beat needs your crow: cast Crow Mastery");
            if (CrowAway(p))
                return SkillAttacks.Fail(p, "Your crow is still away");
            if (Shot(p) <= 0f)
                return SkillAttacks.Fail(p, "Blitz Beat needs a bow (in hand or in your bag)");

            Character prey = SkillAttacks.AimedEnemy(p, BlitzRange, 12f);
            if (prey == null)
                return SkillAttacks.Fail(p, "No target: aim at a creature");

            SkillAttacks.PayCosts(c);
            p.m_zanim.SetTrigger("emote_point");
            // The manual cast uses the full strike count for its level, unlike the auto blitz.
            Launch(p, prey, BlitzStrikes(c.Level), c.Level);
            return true;
        }

        /// <summary>A chance, at most once a second, that the crow joins in on an arrow hit.</summary>
        public static void OnArrowHit(Player p, Character target)
        {
            // Dead, non-hostile targets and an absent or away crow are all ruled out before the
            // chance is rolled.
            int lv = SkillData.EffectiveLevel(p, "blitz_beat");
            if (lv <= 0 || Time.time < _nextAutoBlitz || target.IsDead()
                || !BaseAI.IsEnemy(p, target) || !CrowOut(p) || CrowAway(p))
                return;
            if (UnityEngine.Random.value >= AutoBlitzChance(lv))
                return;

            // The one-second cooldown starts only when the roll succeeds, so misses don't delay
            // the next try.
            _nextAutoBlitz = Time.time + 1f;
            Launch(p, target, AutoBlitzStrikes(JobData.GetJobLevel(p, Job.Hunter), lv), lv);
            DamageText.instance.ShowText(DamageText.TextType.Bonus,
                p.GetTopPoint() + Vector3.up * 0.3f, "Auto Blitz");
        }

        private static void Launch(Player p, Character target, int strikes, int lv)
        {
            // The crow stays away for the opening wait, the strike gaps and half a second more; 5
            // strikes give 0.45 + 0.6 + 0.5 = 1.55 s, plus SendCrow's 0.6 s.
            SendCrow(p, target.transform.position, 0.45f + strikes * StrikeInterval + 0.5f);
            FxBuilder.Spawn(HunterVisuals.BlitzCall, p.transform.position, default(Quaternion));
            // Damage is fixed at launch, so swapping bows mid-flurry doesn't change it.
            p.StartCoroutine(Strikes(p, target, strikes, StrikeDamage(p, lv)));
        }

        /// <summary>
        /// E.g. Shot 49 at Blitz level 5 with Steel Crow 5: 49 × 0.3 × 1.2 ≈ 17.6 per strike.
        /// </summary>
        private static float StrikeDamage(Player p, int lv)
        {
            return Shot(p) * BlitzStrikeFactor(lv)
                * (1f + SteelCrowBonus(SkillData.EffectiveLevel(p, "steel_crow")));
        }

        private static System.Collections.IEnumerator Strikes(Player p, Character target, int strikes, float damage)
        {
            // The first strike waits for the dive, then strikes follow StrikeInterval apart.
            yield return new WaitForSeconds(0.45f);
            for (int i = 0; i < strikes; i++)
            {
                // The flurry ends early if the player or target is gone, the target has died, or
                // there is no damage.
                if (!p || !target || target.IsDead() || damage <= 0f)
                    yield break;
                FxBuilder.Spawn(SecondJobVisuals.BlitzHit, target.GetCenterPoint(), default(Quaternion));
                // Sent as untyped m_damage rather than an element.
                SkillAttacks.SendHit(p, target, new HitData.DamageTypes { m_damage = damage },
                    Skills.SkillType.Bows, SkillDamage.Marker);
                yield return new WaitForSeconds(StrikeInterval);
            }
        }

        // ---- Beast Bane / Sky Hunter ------------------------------------------

        public static float BeastBaneBonus(int lv) { return 0.025f * lv; }
        public static float SkyHunterBonus(int lv) { return 0.025f * lv; }

        /// <summary>whether a creature counts as a beast and whether as a flier, cached by prefab</summary>
        private static (bool beast, bool flier) KindOf(Character c)
        {
            // Classification goes by prefab-name prefix and is stored per name, so each creature
            // prefab is checked only once.
            string name = Utils.GetPrefabName(c.gameObject);
            if (Kinds.TryGetValue(name, out (bool, bool) kind))
                return kind;

            // A name counts as a flier only as exact "Seeker", while as a beast any name starting
            // with "Seeker" counts.
            bool flier = Fliers.Any(name.StartsWith) || name == "Seeker";
            kind = (BrutesAndInsects.Any(name.StartsWith), flier);
            // The cache is never cleared; it holds one entry per distinct prefab name seen.
            Kinds[name] = kind;
            return kind;
        }

        /// <summary>
        /// Bonuses add rather than multiply; a Bat with Beast Bane 10 and Sky Hunter 10 gives 1 +
        /// 0.25 + 0.25 = 1.5.
        /// </summary>
        public static float RaceMultiplier(Player p, Character target)
        {
            // Players never get a race bonus.
            if (target == null || target is Player)
                return 1f;
            int bane = SkillData.EffectiveLevel(p, "beast_bane");
            int sky = SkillData.EffectiveLevel(p, "sky_hunter");
            // Skips the name lookup when neither skill is learned.
            if (bane <= 0 && sky <= 0)
                return 1f;
            (bool beast, bool flier) kind = KindOf(target);
            return 1f + (kind.beast ? BeastBaneBonus(bane) : 0f) + (kind.flier ? SkyHunterBonus(sky) : 0f);
        }

        // ---- Fear Breeze ------------------------------------------------------

        public static float FearBreezeChance(int lv) { return 0.05f + 0.03f * lv; }
        /// <summary>
        /// Integer division: levels 1 and 2 give 1, level 4 gives 2, level 5 gives 3.
        /// </summary>
        public static int FearBreezeMaxArrows(int lv) { return (lv + 1) / 2; }

        /// <summary>
        /// No failure path: costs are paid and the buff starts whenever it is cast.
        /// </summary>
        public static bool FearBreeze(SkillContext c)
        {
            SkillAttacks.PayCosts(c);
            Buffs.Start("fear_breeze", c.Level, FearBreezeSeconds);
            BuffIcons.Show(c.Player, "fear_breeze", FearBreezeSeconds);
            FxBuilder.Spawn(HunterVisuals.FearBreezeFx, c.Player.transform.position, default(Quaternion));
            return true;
        }

        /// <summary>
        /// Matched as name prefixes, so prefab variants sharing a prefix count too.
        /// </summary>
        private static readonly string[] BrutesAndInsects =
        {
            "Boar", "Deer", "Wolf", "Fenring", "Lox", "Neck", "Hare", "Bjorn", "Unbjorn",
            "Asksvin", "Bat", "Volture", "Deathsquito", "Tick", "Seeker",
        };

        private static readonly string[] Fliers =
        {
            "Deathsquito", "Bat", "Hatchling", "Gjall", "Volture", "FallenValkyrie",
            "Ghost", "Wraith", "Dragon", "Crow", "Seagal",
        };

        /// <summary>
        /// Keyed by prefab name; the pair is (beast, flier).
        /// </summary>
        private static readonly Dictionary<string, (bool, bool)> Kinds = new Dictionary<string, (bool, bool)>();

        /// <summary>While Fear Breeze holds, a bow shot may loose a few extra arrows after it.</summary>
        public static class Fear
        {
            /// <summary>
            /// Set while an extra arrow is being loosed, so those arrows can't trigger more extras.
            /// </summary>
            private static bool _firing;

            public static void OnFired(Player p, Attack attack)
            {
                // Tagged attacks, which come from skills, get no extra arrows; only plain bow
                // shots qualify.
                if (_firing || !Buffs.IsActive("fear_breeze") || !SkillAttacks.IsBow(attack.m_weapon)
                    || SkillAttacks.GetTag(attack) != null)
                    return;

                int lv = Buffs.Level("fear_breeze");
                if (UnityEngine.Random.value >= FearBreezeChance(lv))
                    return;
                // The upper bound is exclusive, so this picks 1 to FearBreezeMaxArrows inclusive.
                int count = UnityEngine.Random.Range(1, FearBreezeMaxArrows(lv) + 1);
                p.StartCoroutine(Extra(p, attack, count));
            }

            private static System.Collections.IEnumerator Extra(Player p, Attack attack, int count)
            {
                // Arrows go out 0.1 s apart, and each one is checked again before it fires.
                for (int i = 0; i < count; i++)
                {
                    yield return new WaitForSeconds(0.1f);
                    // Reuses the attack's own ammo stack and stops once that stack is no longer in
                    // the inventory.
                    ItemDrop.ItemData ammo = attack.m_ammoItem;
                    if (!p || p.IsDead() || ammo == null || !p.GetInventory().ContainsItem(ammo))
                        yield break;
                    // One arrow is taken per extra shot, as a normal shot would use.
                    p.GetInventory().RemoveItem(ammo, 1);
                    _firing = true;
                    // The finally clears the guard even when the burst throws.
                    try { attack.FireProjectileBurst(); }
                    finally { _firing = false; }
                }
                // The message names the rolled count once the loop ends.
                if (count > 0)
                    DamageText.instance.ShowText(DamageText.TextType.Bonus,
                        p.GetTopPoint() + Vector3.up * 0.3f, string.Format("Fear Breeze +{0}", count));
            }
        }
    }
}
