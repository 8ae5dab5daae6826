/*
 * Implements the Thief-family skills. Hide and Cloak keep their timer state in static fields
 * shared by every caller and mirror a hidden flag into the player's networked ZDO, where IsHidden
 * reads it for any client. Update must be called repeatedly while hidden: it reveals the player
 * when the timer runs out or they die, and it drains stamina for Hide only. Double Attack queues
 * one extra visible swing per stab through a coroutine. Steal picks a target in front of the
 * player and sends an RPC, and the creature's owner rolls the chance, marks the creature as stolen
 * from and spawns one weighted-random drop at the thief.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using RagnarokJobs.Jobs;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>Thief skills: Hide / Cloak / Steal / Detoxify.</summary>
    public static class Thief
    {
        /// <summary>
        /// ZDO key for the networked bool that IsHidden reads.
        /// </summary>
        private const string HiddenKey = "RO_Hidden";
        /// <summary>
        /// ZDO key set on a creature after a successful steal, so each creature gives at most one
        /// item.
        /// </summary>
        private const string StolenKey = "RO_Stolen";
        public const string StealRpc = "RO_Steal";
        /// <summary>
        /// Game time at which Update ends Hide or Cloak; Reveal resets it to zero.
        /// </summary>
        private static float _hiddenUntil;
        /// <summary>
        /// Next game time at which Update charges Hide's stamina cost; each charge moves it one
        /// second later.
        /// </summary>
        private static float _nextDrain;
        /// <summary>
        /// Zero means Hide, a positive value is the Cloak level; it decides stamina drain and icon
        /// removal.
        /// </summary>
        private static int _cloakLevel;
        public const float HidingDrain = 2f;   // stamina/s while hidden
        public const float HidingCooldown = 3f;

        /// <summary>Thief Double Attack: per basic attack, 2.5% per level.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Attack, object> Doubled = new();
        public const float DoubleAttackSpeed = 2.2f;

        /// <summary>
        /// Example: effective level 4 gives 0.1, a 10% chance; no cap is applied here.
        /// </summary>
        public static float DoubleAttackChance(Player p) => 0.025f * SkillData.EffectiveLevel(p, "double_attack");

        /// <summary>Starts the repeat swing as its OWN visible attack (not a hidden damage multiplier), once per stab.</summary>
        public static void TriggerDoubleAttack(Player p, Attack stab)
        {
            // Repeated calls for the same Attack return here; the table holds keys weakly, so
            // entries disappear along with their attacks.
            if (Doubled.TryGetValue(stab, out _)) return;
            Doubled.Add(stab, null);
            p.StartCoroutine(DoubleStab(p, stab.m_weapon));
        }

        private static System.Collections.IEnumerator DoubleStab(Player p, ItemDrop.ItemData weapon)
        {
            // Waiting one frame lets the first swing start before the repeat is queued.
            yield return null;  // after the first swing has started
            // Stops if the player died, is gone, or switched weapons during that frame.
            if (p == null || p.IsDead() || weapon == null || p.GetCurrentWeapon() != weapon) yield break;
            ItemDrop.ItemData left = Assassin.LeftKnife(p);   // dual wield: BOTH knives strike a second time
            // With a left knife both blades strike through the dual attack; otherwise the weapon's
            // primary attack runs again as a plain hit at DoubleAttackSpeed. The text appears only
            // if an attack actually started.
            bool started = left != null
                ? Assassin.StartDualAttack(p, false, true)
                : SkillAttacks.StartAttack(p, weapon.m_shared.m_attack, weapon,
                    new SkillHit { SkillId = "double_attack", PlainHit = true, AnimSpeed = DoubleAttackSpeed }, null);
            if (started)
                DamageText.instance.ShowText(DamageText.TextType.Bonus, p.GetTopPoint() + Vector3.up * 0.3f,
                    "Double Attack");
        }

        /// <summary>Improve Dodge evade chance, from level, Thief class level, and the First Job passive.</summary>
        public static float EvadeChance(Player p) =>
            0.015f * SkillData.EffectiveLevel(p, "improve_dodge") +
            0.05f * JobData.JobBonus(p, Job.Thief) + 0.05f * JobData.FirstJobBonus(p, Job.Thief);

        /// <summary>True only while this player is Cloaked (not Hide). Drives the icon.</summary>
        public static bool IsCloaked(Player p) => _cloakLevel > 0 && p == Player.m_localPlayer && IsHidden(p);
        public static int CloakLevel => _cloakLevel;

        /// <summary>
        /// Non-players never count as hidden; because the flag lives in the ZDO, this also works
        /// for remote players.
        /// </summary>
        public static bool IsHidden(Character c) =>
            c is Player && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetBool(HiddenKey);

        public static void Hide(Player p, float seconds)
        {
            // Resetting the level marks this as Hide, so Update drains stamina and Reveal skips
            // the cloak icon.
            _cloakLevel = 0;
            _hiddenUntil = Time.time + seconds;
            // The first stamina charge comes one second after hiding starts.
            _nextDrain = Time.time + 1f;
            p.m_nview.GetZDO().Set(HiddenKey, true);
            p.SetCrouch(true);
            ThiefVisuals.Spawn(ThiefVisuals.HideDust, p.transform.position);
            BuffIcons.Show(p, "hiding", seconds);
            p.Message(MessageHud.MessageType.TopLeft,
                "Hidden: creatures can't sense you. Attacking or a skill reveals you.");
        }

        /// <summary>Assassin Cloak: invisible for Assassin.CloakSeconds(lv), no stamina drain, no crouch.</summary>
        public static void Cloak(Player p, int lv)
        {
            _cloakLevel = lv;
            // Unlike Hide, Cloak does not crouch and is never charged stamina.
            _hiddenUntil = Time.time + Assassin.CloakSeconds(lv);
            _nextDrain = Time.time + 1f;
            p.m_nview.GetZDO().Set(HiddenKey, true);
            ThiefVisuals.Spawn(ThiefVisuals.HideDust, p.transform.position);
            FxBuilder.Spawn(AssassinVisuals.Cloak, p.transform.position, default(Quaternion));
            BuffIcons.Show(p, "cloaking", Assassin.CloakSeconds(lv));
            p.Message(MessageHud.MessageType.TopLeft,
                "Cloaked: creatures can't sense you. Attacking or a skill (not Grimtooth) reveals you.");
        }

        /// <summary>Ends Hide or Cloak and removes their icons.</summary>
        public static void Reveal(Player p)
        {
            // The early return means repeated calls show the effects and message only once.
            if (p == null || !IsHidden(p)) return;
            // Only the cloak icon depends on the level; removal of the hiding icon is tried in
            // both cases.
            if (_cloakLevel > 0) BuffIcons.Remove(p, "cloaking");
            _cloakLevel = 0;
            _hiddenUntil = 0f;
            p.m_nview.GetZDO().Set(HiddenKey, false);
            ThiefVisuals.Spawn(ThiefVisuals.HideDust, p.transform.position);
            BuffIcons.Remove(p, "hiding");
            p.Message(MessageHud.MessageType.TopLeft, "Revealed");
        }

        public static void Update(Player p)
        {
            if (p == null || !IsHidden(p)) return;
            // Expiry or death ends either mode before any stamina check.
            if (Time.time >= _hiddenUntil || p.IsDead()) { Reveal(p); return; }
            if (_cloakLevel > 0 || Time.time < _nextDrain) return;   // cloak has no stamina drain
            _nextDrain = Time.time + 1f;
            // Example: ten seconds of Hide costs about 20 stamina; when less than 2 is left, the
            // player is revealed instead.
            if (!p.HaveStamina(HidingDrain)) Reveal(p);
            else p.UseStamina(HidingDrain);
        }

        /// <summary>Steal success chance: 10% plus 6% per level.</summary>
        public static float StealChance(int lv) => 0.1f + 0.06f * lv;

        /// <summary>The monster directly in front of the player (forward 60° cone), for Steal.</summary>
        public static Character TargetInFront(Player p, float range)
        {
            Character best = null;
            float bestScore = float.MaxValue;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == p || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                Vector3 to = c.transform.position - p.transform.position;
                // Distance is measured to the creature's edge and can go negative when the two
                // overlap.
                float d = to.magnitude - c.GetRadius();
                if (d > range) continue;
                // The height difference is dropped from the direction to the target.
                float ang = Vector3.Angle(p.transform.forward, new Vector3(to.x, 0f, to.z));
                if (ang > 60f) continue;
                // One degree weighs 0.02 m. For example, 2 m at 50° scores 3.0 and beats 3.5 m
                // straight ahead.
                float score = d + ang * 0.02f;
                if (score < bestScore) { best = c; bestScore = score; }
            }
            return best;
        }

        /// <summary>
        /// Level 5 sends a 0.4 chance; the roll happens on the creature owner's side.
        /// </summary>
        public static void RequestSteal(Player p, Character target, int lv) =>
            target.m_nview.InvokeRPC(StealRpc, p.GetZDOID(), StealChance(lv));

        // Runs on the monster owner: pick one of its possible drops at random.
        public static void RPC_Steal(Character c, long sender, ZDOID thiefId, float chance)
        {
            // Only the owner of the creature handles the request, so the roll and the stolen flag
            // are decided in one place.
            if (!c.m_nview.IsOwner() || c.IsDead()) return;
            GameObject thiefGo = ZNetScene.instance.FindInstance(thiefId);
            var thief = thiefGo ? thiefGo.GetComponent<Player>() : null;
            if (thief == null) return;
            ZDO zdo = c.m_nview.GetZDO();
            string who = Localization.instance.Localize(c.m_name);
            // This check comes before the roll, so an emptied creature reports at once without a
            // roll.
            if (zdo.GetBool(StolenKey))
            { thief.Message(MessageHud.MessageType.TopLeft, "Nothing left to steal from " + who); return; }
            // Keeps only drops whose prefab carries an ItemDrop; the result is null when the
            // creature has no CharacterDrop.
            var drops = c.GetComponent<CharacterDrop>()?.m_drops
                .Where(d => d.m_prefab && d.m_prefab.GetComponent<ItemDrop>()).ToList();
            if (drops == null || drops.Count == 0)
            { thief.Message(MessageHud.MessageType.TopLeft, who + " has nothing to steal"); return; }
            if (Random.value >= chance)
            { thief.Message(MessageHud.MessageType.TopLeft, $"Steal failed ({chance:P0} chance)"); return; }
            // The creature is marked only on success, so failed attempts can be repeated.
            zdo.Set(StolenKey, true);
            // weighted pick by drop chance
            float total = drops.Sum(d => Mathf.Max(0.01f, d.m_chance));
            float pick = Random.value * total;
            // Falls back to the last drop when rounding leaves pick just above zero.
            var chosen = drops[^1];
            foreach (var d in drops)
            {
                pick -= Mathf.Max(0.01f, d.m_chance);
                if (pick <= 0f) { chosen = d; break; }
            }
            ThiefVisuals.Spawn(ThiefVisuals.Steal, thief.transform.position);
            Vector3 spawnPos = thief.transform.position + Vector3.up;
            // The item is created one metre above the thief, and its stack is forced to 1.
            var go = Object.Instantiate(chosen.m_prefab, spawnPos, Quaternion.identity);
            var drop = go.GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = 1;
            thief.Message(MessageHud.MessageType.TopLeft,
                "Stole " + Localization.instance.Localize(drop.m_itemData.m_shared.m_name) + " from " + who + "!");
        }

        /// <summary>Detoxify: removes the Poison status.</summary>
        public static bool Detoxify(Player p)
        {
            // Returns false without changes when not poisoned, so the caller can tell nothing was
            // used.
            if (p.m_seman.GetStatusEffect(SEMan.s_statusEffectPoison) == null)
            { p.Message(MessageHud.MessageType.TopLeft, "You aren't poisoned"); return false; }
            p.m_seman.RemoveStatusEffect(SEMan.s_statusEffectPoison, false);
            ThiefVisuals.Spawn(ThiefVisuals.Detoxify, p.transform.position);
            return true;
        }

        /// <summary>
        /// A null player counts as not a Thief.
        /// </summary>
        public static bool IsThief(Player p) => p != null && JobInfo.IsFamily(JobData.GetJob(p), Job.Thief);
    }
}
