/*
 * Keeps hunter statuses (root, sleep, blind) on a character's ZDO as end times in network-time
 * ticks, one key per status, and shows them as particle effects. Remaining turns an end time back
 * into seconds left, and 0 means none. TryApply runs only on the owning client. It turns players
 * and bosses away, halves root and sleep on listed big creatures, never shortens a longer hold,
 * and interrupts the target's attack or AI. HunterStatusView reads the same values on every client
 * every 0.15 s and keeps one child effect object per active status.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>Hunter crowd control, carried on the ZDO so every client agrees, as absolute end times in ticks.</summary>
    public static class HunterStatus
    {
        /// <summary>
        /// For example, Sleep gives "RO_SleepUntil". Each status has its own key, so they run
        /// independently.
        /// </summary>
        static string Key(TrapStatus s) => "RO_" + s + "Until";

        public static float Remaining(Character c, TrapStatus s)
        {
            var zdo = c && c.m_nview ? c.m_nview.GetZDO() : null;
            if (zdo == null || ZNet.instance == null) return 0;
            long end = zdo.GetLong(Key(s));
            // An end of 0 means never set or cleared by Wake. An end 5 s past the current network
            // time gives 5, and expired ends give 0, never a negative.
            return end == 0 ? 0 : Mathf.Max(0f, (float)new TimeSpan(end - ZNet.instance.GetTime().Ticks).TotalSeconds);
        }

        public static bool IsRooted(Character c) => Remaining(c, TrapStatus.Root) > 0;
        public static bool IsAsleep(Character c) => Remaining(c, TrapStatus.Sleep) > 0;
        public static bool IsBlind(Character c) => Remaining(c, TrapStatus.Blind) > 0;

        /// <summary>"Asleep"/"snared"/"blinded" - the word used in the messages to the attacker.</summary>
        static string Verb(TrapStatus s) => s == TrapStatus.Sleep ? "asleep" : s == TrapStatus.Root ? "snared" : "blinded";

        /// <summary>Players and bosses shrug traps off; the attacker is told either way.</summary>
        public static void TryApply(Character c, TrapStatus status, float seconds, Player attacker)
        {
            // Only the owning client writes the status. Zero or negative durations do nothing.
            if (!c.m_nview.IsOwner() || c.IsDead() || seconds <= 0) return;
            string name = Localization.instance.Localize(c.m_name);
            // For players and bosses the attacker just gets "<name> can't be snared" (or
            // asleep/blinded) and no status is set.
            if (c is Player || c.IsBoss())
            {
                if (attacker != null) attacker.Message(MessageHud.MessageType.TopLeft, name + " can't be " + Verb(status));
                return;
            }
            // Big creatures are held half as long.
            if (status != TrapStatus.Blind)
            {
                var prefab = Utils.GetPrefabName(c.gameObject);
                foreach (var big in BigCreatures)
                    if (prefab.StartsWith(big)) { seconds /= 2f; break; }
            }

            // A TimeSpan tick is 100 ns, so 4 s ends 40,000,000 ticks after the current network
            // time.
            long until = ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(seconds).Ticks;
            var zdo = c.m_nview.GetZDO();
            if (zdo.GetLong(Key(status)) > until) return;  // already held longer - don't cut it short
            zdo.Set(Key(status), until);

            // Sleep and blind cut off a humanoid's current attack, but root doesn't. Blind also
            // drops a monster's targets, while sleep and root stop its movement.
            if (status != TrapStatus.Root && c is Humanoid h && h.m_currentAttack != null)
            { h.m_currentAttack.Stop(); h.m_currentAttack = null; }
            if (status == TrapStatus.Blind && c.GetBaseAI() is MonsterAI m) { m.m_targetCreature = null; m.m_targetStatic = null; }
            if (status != TrapStatus.Blind) c.GetBaseAI()?.StopMoving();

            // The message shows the time after any halving, with at most one decimal, e.g. "Troll
            // asleep for 4 s".
            if (attacker != null)
                attacker.Message(MessageHud.MessageType.TopLeft,
                    $"{name} {Verb(status)} for {seconds:0.#} s");
        }

        /// <summary>Ends sleep early.</summary>
        public static void Wake(Character c)
        {
            // Owner only, and only while asleep. Writing 0 makes Remaining return 0 straight away.
            if (c.m_nview == null || !c.m_nview.IsOwner() || !IsAsleep(c)) return;
            c.m_nview.GetZDO().Set(Key(TrapStatus.Sleep), 0L);
        }

        /// <summary>
        /// Prefix list used by TryApply for halving. Blind is never halved.
        /// </summary>
        static readonly string[] BigCreatures = { "Troll", "Abomination", "Lox", "Gjall", "StoneGolem", "Serpent", "Morgen" };
    }

    /// <summary>The condition, as something you can see - a particle effect on the character for as long as
    /// it's on, one per condition.</summary>
    public class HunterStatusView : MonoBehaviour
    {
        Character _character;
        float _nextCheck;
        /// <summary>
        /// One slot per TrapStatus, indexed by its int value, so the enum's values have to fit 0 to
        /// 2.
        /// </summary>
        readonly GameObject[] _shown = new GameObject[3];

        void Awake() => _character = GetComponent<Character>();

        void OnDestroy()
        {
            foreach (var go in _shown) if (go) Destroy(go);
        }

        void Update()
        {
            if (!_character || Time.time < _nextCheck) return;
            // Every client runs this against the synced ZDO, so every client sees the same
            // effects.
            _nextCheck = Time.time + 0.15f;
            foreach (TrapStatus status in Enum.GetValues(typeof(TrapStatus)))
            {
                bool want = !_character.IsDead() && HunterStatus.Remaining(_character, status) > 0;
                int i = (int)status;
                // Acts only when the wanted state differs from what's shown, and a dead character
                // gets no effects.
                if (want == (_shown[i] != null)) continue;
                // A destroyed Unity object compares equal to null afterwards, so that slot reads
                // as empty on a later poll.
                if (want) _shown[i] = Create(status);
                else Destroy(_shown[i]);
            }
        }

        GameObject Create(TrapStatus s)
        {
            var c = _character;
            var go = new GameObject("RO_" + s); go.transform.SetParent(c.transform, false);
            // Cancel the character's scale so the effect keeps its own size.
            var cs = c.transform.lossyScale;
            // A character scaled by 2 gets a child scale of 0.5, so the effect ends up at its own
            // size.
            go.transform.localScale = new Vector3(1 / cs.x, 1 / cs.y, 1 / cs.z);
            // Height is in world units. Radius is clamped to 0.3–2, so a radius of 0.1 gives a
            // ring of size 0.72.
            float height = c.GetHeight() * cs.y, radius = Mathf.Clamp(c.GetRadius(), 0.3f, 2f);

            switch (s)
            {
                case TrapStatus.Root:  // a flat ring at the feet
                    // Local offsets are divided by the character's y scale to get world distances,
                    // e.g. 0.1 m at scale 2 is 0.05 local. The Max guards against a zero scale.
                    go.transform.localPosition = Vector3.up * (0.1f / Mathf.Max(0.01f, cs.y));
                    FxBuilder.Particles(go, "Ring", ps => {
                        var ps_main = ps.main; ps_main.duration = .5f; ps_main.startLifetime = .5f;
                        ps_main.startSpeed = 0; ps_main.startSize = radius * 2.4f;
                        ps_main.startColor = new Color(.62f, .45f, .25f, .9f);
                        ps_main.maxParticles = 2;
                        var em = ps.emission; em.rateOverTime = 4;
                        FxBuilder.Flat(ps);
                        }, default);
                    break;
                case TrapStatus.Blind: // pale stars in front of the eyes
                    // Puts the stars at 85% of the character's world height.
                    go.transform.localPosition = Vector3.up * (height * 0.85f / Mathf.Max(0.01f, cs.y));
                    FxBuilder.Particles(go, "Star", ps => {
                        var ps_main = ps.main; ps_main.duration = 1; ps_main.startLifetime = .5f;
                        ps_main.startSpeed = 0; ps_main.startSize = new ParticleSystem.MinMaxCurve(radius * .6f, radius * 1.1f);
                        ps_main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
                        ps_main.startColor = new Color(1f, 1f, .92f, .7f);
                        var em = ps.emission; em.rateOverTime = 5;
                        FxBuilder.Fade(ps, Color.white, Color.white, Color.white, .7f);  // overlapping stars - translucent
                        }, default);
                    break;
                default:               // asleep: particles rising above the head
                    go.transform.localPosition = Vector3.up * ((height + 0.1f) / Mathf.Max(0.01f, cs.y));
                    FxBuilder.Particles(go, "Glow", ps => {
                        var ps_main = ps.main; ps_main.duration = 1; ps_main.startLifetime = 1.6f;
                        ps_main.startSpeed = .5f; ps_main.startSize = new ParticleSystem.MinMaxCurve(.18f, .32f);
                        // World simulation space leaves the rising particles where they were
                        // emitted when the character moves.
                        ps_main.startColor = new Color(.75f, .6f, 1f, .9f); ps_main.simulationSpace = ParticleSystemSimulationSpace.World;
                        var em = ps.emission; em.rateOverTime = 2.5f;
                        var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Cone;
                        sh.angle = 15; sh.radius = .05f; sh.rotation = new Vector3(-90, 0, 0);
                        FxBuilder.Grow(ps, .6f, 1.4f);
                        FxBuilder.Fade(ps, Color.white, Color.white, Color.white, .9f);
                        }, default);
                    break;
            }

            FxBuilder.ApplyMaterials(go);
            // Looping and playing here keeps the effect running until Update destroys it.
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>()) { var m = p.main; m.loop = true; p.Play(); }
            return go;
        }
    }

}
