/*
 * Keeps one crow circling above each player while it may be shown. AttachAll gives every player a
 * CrowView, first removing components named CrowView that belong to another type. Every 0.2
 * seconds LateUpdate checks that the player is alive, the crow is shown and not away, then creates
 * or destroys the crow to match. Every frame it advances the angle, eases the ring's centre toward
 * the player, lets the start drop fade and steers the wings from the step between positions. The
 * static All list lets Destroy remove every instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    // A hunter's crow that circles above the player in flight.
    public class CrowView : MonoBehaviour
    {
        /// <summary>
        /// Filled in Awake and emptied in OnDestroy, so it holds the live instances.
        /// </summary>
        public static readonly List<CrowView> All = new List<CrowView>();
        const float LapSeconds = 4.5f;

        Player _player;
        GameObject _crow;
        CrowWings _wings;
        float _nextCheck;
        float _angle;
        float _drop;
        Vector3 _center;
        Vector3 _pos;

        public static void AttachAll()
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!player) continue;
                // a CrowView left behind by an earlier load of the plugin
                foreach (MonoBehaviour old in player.GetComponents<MonoBehaviour>())
                    if (old && old.GetType().Name == "CrowView" && old.GetType() != typeof(CrowView))
                        Destroy(old);

                if (!player.GetComponent<CrowView>()) player.gameObject.AddComponent<CrowView>();
            }
        }

        public static void Destroy()
        {
            // Walks a copy, since each OnDestroy removes its entry from All.
            foreach (CrowView v in new List<CrowView>(All)) if (v) Destroy(v);
        }

        // the ring grows with the crow
        static float Radius => 1.6f + HunterVisuals.CrowSize;
        static float Height => 2.4f + HunterVisuals.CrowSize;

        void Awake()
        {
            _player = GetComponent<Player>();
            _angle = Random.value * Mathf.PI * 2f;
            All.Add(this);
        }

        void OnDestroy()
        {
            All.Remove(this);
            if (_crow) Destroy(_crow);
        }

        // LateUpdate so the crow is drawn with the player's final pose each frame.
        void LateUpdate()
        {
            if (!_player) return;

            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.2f;
                bool show = !_player.IsDead() && Hunter.CrowShown(_player) && !Hunter.CrowAway(_player);
                if (show && !_crow)
                {
                    _crow = HunterVisuals.NewCrow(null, true);
                    _wings = _crow ? _crow.GetComponent<CrowWings>() : null;
                    _center = _player.transform.position;
                    // A new crow starts 4 units above the ring and sinks onto it: after one second
                    // exp(-2.5) leaves about 0.33.
                    _drop = 4f;
                    _pos = Next(0f);
                    if (_crow)
                    {
                        _crow.transform.position = _pos;
                    }
                }
                else if (!show && _crow) Destroy(_crow);
            }
            if (!_crow) return;

            float dt = Time.deltaTime;
            // Without this, Steer would divide by zero on a paused frame.
            if (dt <= 0f) return;

            // The angle falls, so the crow circles in the negative direction at 2π/4.5, about 1.40
            // radians per second.
            _angle -= LapSeconds > 0f ? (2f * Mathf.PI / LapSeconds) * dt : 0f;
            // the player moves; the circle follows without snapping
            _center = Vector3.Lerp(_center, _player.transform.position, 1f - Mathf.Exp(-8f * dt));
            _drop *= Mathf.Exp(-2.5f * dt);

            Vector3 next = Next(dt);
            _wings?.Steer((next - _pos) / dt, dt);
            _pos = next;
            _crow.transform.position = _pos;
        }

        /// <summary>
        /// The result is the ring point at the current angle, lifted by Height, the fading drop and
        /// a ±0.15 bob at 1.7 radians per second.
        /// </summary>
        Vector3 Next(float dt)
        {
            float bob = Mathf.Sin(Time.time * 1.7f) * 0.15f;
            return _center + new Vector3(
                Mathf.Cos(_angle) * Radius,
                Height + bob + _drop,
                Mathf.Sin(_angle) * Radius);
        }
    }
}
