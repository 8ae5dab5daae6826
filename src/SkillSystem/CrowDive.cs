/*
 * Moves one crow, spawned as a child of this object, along a timed three-phase path in this
 * object's local space: an eased dive from high behind down to a hover point, a bobbing strike,
 * then a climb up and away. Start creates the crow and records the start time. Each Update picks
 * the phase from elapsed time, places the crow, keeps any trail on it and passes its world
 * velocity to CrowWings for turning and posing.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    // One crow sweeps down to the target, hovers and strikes, then flies away.
    // This component only moves the crow along that path.
    public class CrowDive : MonoBehaviour
    {
        public const float ArriveSeconds = 0.45f;
        public const float StrikeSeconds = 0.70f;
        /// <summary>
        /// End of the whole path; the leaving phase gets what remains: 2.20 - 0.45 - 0.70 = 1.05
        /// seconds.
        /// </summary>
        public const float Lifetime = 2.20f;
        public const float ReturnSeconds = 0.60f;

        // path points, relative to the target
        static Vector3 From => new Vector3(0f, 5.5f, -8f);
        static Vector3 Hover => new Vector3(0f, 1.6f + HunterVisuals.CrowSize * 0.4f, -0.8f - HunterVisuals.CrowSize * 0.3f);
        static Vector3 Away => new Vector3(-1.5f, 9f, -10f);

        Transform _body;
        Transform _trail;
        CrowWings _wings;
        float _start;
        Vector3 _last;

        /// <summary>
        /// Quadratic Bezier: returns a at k=0 and c at k=1, bent toward b; at k=0.5 it gives 0.25a
        /// + 0.5b + 0.25c.
        /// </summary>
        static Vector3 Curve(Vector3 a, Vector3 b, Vector3 c, float k)
            => (1f - k) * (1f - k) * a + 2f * (1f - k) * k * b + k * k * c;

        void Start()
        {
            _start = Time.time;
            GameObject crow = HunterVisuals.NewCrow(transform, true);
            if (!crow) return;

            _body = crow.transform;
            _wings = crow.GetComponent<CrowWings>();
            _trail = transform.Find("StreakTrail");
            _body.localPosition = From;
            _body.rotation = transform.rotation;
            _last = _body.position;
        }

        void Update()
        {
            if (!_body) return;

            float t = Time.time - _start;
            Vector3 target = Hover;
            Vector3 position;
            if (t < ArriveSeconds)
            {
                if (_wings) _wings.Dive = t < ArriveSeconds * 0.75f ? 1f : 0f;
                float k = t / ArriveSeconds;
                // Ease-out, so the crow brakes into the hover: k=0.5 becomes 0.75.
                k = 1f - (1f - k) * (1f - k);
                position = Curve(From, new Vector3(0f, target.y + 1f, -4f), target, k);
            }
            else if (t < ArriveSeconds + StrikeSeconds)
            {
                if (_wings) { _wings.Reach = 1f; _wings.Dive = 0f; _wings.Hover = true; }
                // Two full sine cycles per strike; the forward lunge uses only the positive half
                // of each.
                float phase = (t - ArriveSeconds) / StrikeSeconds * Mathf.PI * 4f;
                position = target + new Vector3(0f, -0.15f * Mathf.Sin(phase), 0.45f * Mathf.Max(0f, Mathf.Sin(phase)));
            }
            else
            {
                if (_wings) { _wings.Reach = 0f; _wings.Hover = false; }
                float k = Mathf.Clamp01((t - ArriveSeconds - StrikeSeconds) / (Lifetime - ArriveSeconds - StrikeSeconds));
                position = Curve(target, new Vector3(0f, target.y + 2f, 1.5f), Away, k * k);
            }
            _body.localPosition = position;
            if (_trail) _trail.position = _body.position;

            float dt = Time.deltaTime;
            // The dt guard avoids dividing by zero on paused frames.
            if (dt > 0f && _wings) _wings.Steer((_body.position - _last) / dt, dt);
            _last = _body.position;
        }
    }
}
