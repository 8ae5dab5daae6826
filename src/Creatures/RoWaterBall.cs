/*
 * A networked projectile that reads its target from the ZDO key "ro_to" and moves its child "Ball"
 * from its spawn point to that target. The arc peaks 0.8 m up at mid-flight. On landing it stops
 * the ball's particles and plays the "Splash" child at the target. On the owning peer only, it
 * damages characters within 1.1 m, using the blunt and frost values and the attacker stored in the
 * ZDO.
 */
using System.Collections.Generic;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    // A water ball that arcs from its spawn point to a target point, splashes, and damages foes there.
    public class RoWaterBall : MonoBehaviour
    {
        private const float Flight = 0.45f;

        private Vector3 _from;
        private Vector3 _to;
        private float _t;
        private bool _done;
        private ZNetView _view;
        private Transform _ball;

        private void Start()
        {
            _view = GetComponent<ZNetView>();
            _from = transform.position;
            // Without a ZDO the target is the start point, so the ball only rises and falls in
            // place.
            _to = _view && _view.GetZDO() != null ? _view.GetZDO().GetVec3("ro_to", _from) : _from;
            _ball = transform.Find("Ball");
            AcolyteVisuals.PlaySound(_from, "data\\wav\\effect\\ef_frostdiver2.wav", 0.35f);
        }

        private void Update()
        {
            if (_done || !_ball)
            {
                return;
            }

            // _t counts whole flights. At 60 fps each frame adds about 0.037.
            _t += Time.deltaTime / Flight;
            float progress = Mathf.Clamp01(_t);
            _ball.position = Vector3.Lerp(_from, _to, progress) + Vector3.up * (Mathf.Sin(progress * Mathf.PI) * 0.8f);
            if (progress < 1f)
            {
                return;
            }

            // Set first, so the splash and the damage happen once.
            _done = true;
            foreach (var particles in _ball.GetComponentsInChildren<ParticleSystem>())
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            var splash = transform.Find("Splash");
            if (splash)
            {
                splash.position = _to;
                foreach (var particles in splash.GetComponentsInChildren<ParticleSystem>())
                {
                    particles.Play();
                }
            }

            // Only the owner applies damage, so each peer does not hit the targets again.
            if (_view && _view.IsValid() && _view.IsOwner())
            {
                Hit();
            }
        }

        private void Hit()
        {
            var zdo = _view.GetZDO();
            // If the caster is not found, owner is null. Then no enemy check is made and no
            // attacker is set, so every live character in range is hit.
            var ownerObject = ZNetScene.instance.FindInstance(zdo.GetZDOID("ro_from"));
            var owner = ownerObject ? ownerObject.GetComponent<Character>() : null;
            var targets = new List<Character>();
            Character.GetCharactersInRange(_to, 1.1f, targets);
            foreach (var target in targets)
            {
                if (!target || target.IsDead() || target == owner)
                {
                    continue;
                }

                if (owner && !BaseAI.IsEnemy(owner, target))
                {
                    continue;
                }

                var hit = new HitData
                {
                    m_point = _to,
                    m_dir = (_to - _from).normalized,
                    m_pushForce = 8f,
                    m_statusEffectHash = SkillDamage.Marker,
                };
                hit.m_damage.m_blunt = zdo.GetFloat("ro_blunt", 0f);
                hit.m_damage.m_frost = zdo.GetFloat("ro_frost", 0f);
                if (owner)
                {
                    hit.SetAttacker(owner);
                }

                target.Damage(hit);
            }
        }
    }
}
