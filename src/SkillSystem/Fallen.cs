// Holds off the local player's death while another player who knows
// Resurrection is close: the player lies down at 1 health instead, and dies
// for real when nobody raises them before the time runs out.
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    public static class Fallen
    {
        public const string RaiseRpc = "RO_Resurrect";

        private const string KeyFallen = "RO_Fallen";
        private const string KeyResurrection = "RO_ResurrectionLv";
        public const float Seconds = 30f;       // before the death goes through anyway
        public const float Reach = 50f;         // within casting reach of a Priest
        public const float Grace = 60f;         // right after a raise, no second fall

        public static float SecondsLeft { get { return Mathf.Max(0f, _until - Time.time); } }

        public static bool IsFallen(Character c)
        {
            ZDO z = c is Player && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            return z != null && z.GetBool(KeyFallen, false);
        }

        // Lets the one call to Die() below through, so the real death still
        // happens when there is nobody to raise this player.
        public static bool AllowDeath;

        private static float _until;
        private static GameObject _point;

        // Held on the player's own ZDO, synced like every other per-player stat this
        // mod has, so another client can answer "is there a Resurrection caster near
        // this fallen player" without asking the fallen player's own process.
        public static void SyncLevel(Player p)
        {
            ZDO zdo = (p
                && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner())
                ? p.m_nview.GetZDO() : null;
            if (zdo == null) return;
            int lv = SkillData.EffectiveLevel(p, "resurrection");
            if (zdo.GetInt(KeyResurrection, 0) != lv) zdo.Set(KeyResurrection, lv);
        }

        private static bool PriestNear(Player p)
        {
            foreach (Player other in Player.GetAllPlayers())
            {
                // Casters who are dead or fallen themselves cannot count. Otherwise two fallen
                // Priests would keep each other alive.
                if (other == p || other.IsDead() || IsFallen(other)) continue;
                if (other.m_nview == null || !other.m_nview.IsValid()) continue;
                // This reads the level each client published through SyncLevel, so remote casters
                // are found without an RPC.
                if (other.m_nview.GetZDO().GetInt(KeyResurrection, 0) <= 0) continue;
                if (Vector3.Distance(other.transform.position, p.transform.position) <= Reach) return true;
            }
            return false;
        }

        // Returns true when a Priest is close enough that this death should not
        // happen yet.
        public static bool TryFall(Player p)
        {
            // AllowDeath is set by Die and nothing shown sets it back. After it is set, every
            // later call returns false.
            if (AllowDeath || p != Player.m_localPlayer || IsFallen(p)) return false;
            // No second fall right after a raise.
            if (Time.time - _raisedAt < Grace || !PriestNear(p)) return false;

            // Un-die: m_isDead, the animation bool and health are what the death
            // path did to the player and what the game will check next.
            p.m_isDead = false;
            p.m_zanim.SetBool(Character.s_dead, false);
            p.SetHealth(1f);
            // The flag lives on the ZDO so that other clients' PriestNear and IsFallen see the
            // fall.
            p.m_nview.GetZDO().Set(KeyFallen, true);
            if (p.m_currentAttack != null) p.m_currentAttack.Stop();
            LieDown(p);
            // Only one countdown is kept, which fits because only the local player can fall.
            _until = Time.time + Seconds;
            RagnarokJobs.Ui.FallenWindow.Open();
            p.Message(MessageHud.MessageType.Center, "You have fallen. A Priest can raise you.");
            Plugin.Log.LogInfo("Fallen: a Priest is near, waiting for Resurrection instead of dying");
            return true;
        }

        // Lays the player down with Valheim's own attach_bed animation.
        private static void LieDown(Player p)
        {
            if (!_point) _point = new GameObject("RO_FallenPoint");
            _point.transform.SetPositionAndRotation(p.transform.position, p.transform.rotation);
            if (!p.IsAttached()) p.AttachStart(_point.transform, null, true, false, false, "attach_bed",
                Vector3.up * 0.2f);
        }

        // Keeps a fallen player at 1 health and lying down, and lets the death
        // through once the time runs out.
        public static void Tick(Player p)
        {
            if (!IsFallen(p)) return;
            // Healing is capped while fallen, so the player stays at 1 health until raised or
            // dead.
            if (p.GetHealth() > 1f) p.SetHealth(1f);
            if (!p.IsAttached()) LieDown(p);
            // When the timer runs out, the real death goes through.
            if (Time.time >= _until) Die(p);
        }

        public static void Die(Player p)
        {
            if (p == null || !IsFallen(p)) return;
            // Stand runs first so the fallen flag is cleared before health hits 0 and the death
            // path runs again.
            Stand(p);
            AllowDeath = true;
            // With AllowDeath set, TryFall lets this death go through.
            p.SetHealth(0f);
        }

        // The raise has to run on the fallen player's own process, so a cast on
        // anyone else is forwarded to them.
        public static void Raise(Player target, float healthShare)
        {
            if (target.m_nview.IsOwner()) RaiseHere(target, healthShare);
            else target.m_nview.InvokeRPC(RaiseRpc, healthShare);
        }

        public static void RPC_Raise(Player p, long sender, float healthShare)
        {
            // This runs on the owner only. A raise that arrives after ownership moves is dropped.
            if (p != null && p.m_nview != null && p.m_nview.IsOwner()) RaiseHere(p, healthShare);
        }

        private static void RaiseHere(Player p, float healthShare)
        {
            if (!IsFallen(p)) return;
            Stand(p);
            // A healthShare of 0 or less still raises the player, at 1 health.
            p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * healthShare));
            _raisedAt = Time.time;
            p.Message(MessageHud.MessageType.Center, "You have been resurrected!");
        }

        private static void Stand(Player p)
        {
            p.m_nview.GetZDO().Set(KeyFallen, false);
            if (p.IsAttached()) p.AttachStop();
            RagnarokJobs.Ui.FallenWindow.Close();
        }

        public static void Clear(Player p)
        {
            if (p != null && IsFallen(p)) Stand(p);
        }

        private static float _raisedAt = -999f;
    }
}
