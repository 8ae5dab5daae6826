/*
 * Runs a timed series of lightning strikes at a point on the ground. Spawn creates the area object
 * and stores the caster id, damage and strike count in its synced ZDO. Only the owning instance
 * then measures time since Awake and calls StrikeOnce for each strike that is due, which plays the
 * strike effect and hits nearby enemies of the caster.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    public class ThunderstormArea : MonoBehaviour
    {
        private const string ByKey = "RO_TS_By";
        private const string DamageKey = "RO_TS_Dmg";
        private const string StrikesKey = "RO_TS_Strikes";

        /// <summary>
        /// Delay in seconds before the first strike; strike n, counted from zero, is due at
        /// FirstStrike + n * Thunderstorm.Interval.
        /// </summary>
        public const float FirstStrike = 0.15f;

        private ZNetView _nview;
        private float _start;
        /// <summary>
        /// Strikes fired so far on this instance; Update compares it with the count stored in the
        /// ZDO.
        /// </summary>
        private int _strikes;

        public static void Spawn(Player caster, Vector3 spot, float damage, int strikes)
        {
            var prefab = ThunderstormVisuals.Area;
            if (!prefab) return;

            var zdo = Object.Instantiate(prefab, spot, Quaternion.identity)
                .GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;

            // Update and StrikeOnce read these values from the ZDO when they need them, not from
            // fields cached in Awake.
            zdo.Set(ByKey, caster.GetZDOID());
            zdo.Set(DamageKey, damage);
            zdo.Set(StrikesKey, strikes);
        }

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _start = Time.time;
        }

        void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            var target = _nview.GetZDO().GetInt(StrikesKey);
            var t = Time.time - _start;
            // Sequential timers catch up if a slow frame batches two due strikes.
            while (_strikes < target && t >= FirstStrike + _strikes * Thunderstorm.Interval)
            {
                _strikes++;
                StrikeOnce();
            }
        }

        private void StrikeOnce()
        {
            var center = transform.position;
            // _strikes is already incremented here, so the first strike lands on the centre and
            // each later one lands at a random point within 2.4 units of it.
            var offset = _strikes == 1 ? Vector2.zero : Random.insideUnitCircle * 2.4f;
            var spot = center + new Vector3(offset.x, 0f, offset.y);
            if (SkillAttacks.Floor(spot, out var floorY)) spot.y = floorY;

            FxBuilder.Spawn(ThunderstormVisuals.Strike, spot, default(Quaternion));

            var zdo = _nview.GetZDO();
            var casterGo = ZNetScene.instance.FindInstance(zdo.GetZDOID(ByKey));
            var caster = casterGo ? casterGo.GetComponent<Player>() : null;
            var damage = zdo.GetFloat(DamageKey);
            // The effect has already played at this point, so a caster missing from the local
            // scene or zero damage skips only the hits.
            if (caster == null || damage <= 0f) return;

            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(caster, c)) continue;
                // Distance is measured from the area centre, not from this strike's spot, so every
                // strike checks the same circle.
                var d = c.transform.position - center;
                if (Mathf.Abs(d.y) > 4f) continue;
                d.y = 0f;
                // A target counts when its own radius reaches into the circle, e.g. Radius plus a
                // 0.5 target radius.
                if (d.magnitude > Thunderstorm.Radius + c.GetRadius()) continue;

                SkillAttacks.SendHit(caster, c,
                    new HitData.DamageTypes { m_lightning = damage }, Skills.SkillType.ElementalMagic, SkillDamage.Marker);
            }
        }
    }
}
