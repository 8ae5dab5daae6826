using System.Collections.Generic;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    // Wings for the crow model, beaten by hand.
    //
    // The animator is posed once on the glide frame of its fly-away clip and then
    // switched off, so everything after is ours: the wing stroke, the body's bob
    // and lean, the head looking around, and the tail, legs, claws and jaw
    // answering the stroke and the flight.
    public class CrowWings : MonoBehaviour
    {
        const float GlideTime = 0.46f; // clip time where the wings read as level glide
        const float FlapHz = 2.2f;

        // stroke amplitude while beating and while gliding
        const float FlapDegrees = 38f;
        const float GlideDegrees = 6f;

        /// <summary>
        /// Side is ±1 for left and right; Share scales the angle applied; Lag delays the stroke
        /// phase in radians.
        /// </summary>
        class Bone { public Transform T; public Quaternion Rest; public float Side, Share, Lag; }
        readonly List<Bone> _bones = new List<Bone>();
        readonly List<Bone> _neck = new List<Bone>(), _tail = new List<Bone>();
        readonly List<Bone> _legs = new List<Bone>(), _toes = new List<Bone>(), _jaw = new List<Bone>();

        Transform _model;
        Transform _hip;
        Vector3 _modelRest;
        bool _flying, _ready;
        float _phase, _amp = FlapDegrees, _bank, _lastYaw, _climb, _reach;
        // perlin seed, so two crows do not move in step
        float _seed;
        static bool _logged;

        public float Reach { get; set; }
        public float Dive { get; set; }

        // hovering: beats faster and harder and tilts up
        public bool Hover { get; set; }

        public void Fly()
        {
            _flying = true;
            Animator animator = GetComponentInChildren<Animator>();
            _hip = Find(transform, "Hip");
            // Without an animator or a Hip bone, _ready stays false and LateUpdate does nothing
            // more.
            if (!animator || !_hip)
            {
                // no hierarchy found: let the model's own clip fly it
                if (animator) animator.SetBool("flying", true);
                return;
            }
            _model = animator.transform;

            // snap onto the glide pose of the fly-away clip
            int glide = Animator.StringToHash("Fly away");
            if (animator.HasState(0, glide))
            {
                animator.Play(glide, 0, GlideTime);
                // Forces the pose onto the bones now, before the animator is switched off.
                animator.Update(0f);
            }
            // after the snap: otherwise it rewrites the bones on its next tick
            animator.enabled = false;

            // Turn the body to face forward: the hip-to-neck direction is brought
            // onto the crow's forward axis, then the hip is moved onto the origin
            // and the body is pitched level.
            Transform neck = Find(transform, "Neck");
            if (neck)
            {
                Vector3 toward = transform.InverseTransformDirection(neck.position - _hip.position);
                // Skips the yaw turn when the hip-to-neck line is nearly vertical, where Atan2 has
                // no stable heading.
                if (toward.x * toward.x + toward.z * toward.z > 1e-8f)
                    _model.RotateAround(_hip.position, transform.up, -Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg);
            }

            // Puts the hip on the crow's origin so the body rotates and bobs about the hip.
            _model.position += transform.position - _hip.position;

            if (neck)
            {
                Vector3 dir = transform.InverseTransformDirection(neck.position - _hip.position);
                // Max keeps the divisor positive; the body ends pitched 12 degrees off level.
                float pitch = Mathf.Atan2(dir.y, Mathf.Max(0.001f, dir.z)) * Mathf.Rad2Deg;
                _model.RotateAround(_hip.position, transform.right, pitch - LevelRise);
            }

            foreach ((string shape, float share, float lag) in new[] { ("Wing1", 1f, 0f), ("wing2", .5f, .5f), ("wing3", .3f, .9f) })
                foreach (string side in new[] { "l", "r" })
                {
                    Transform bone = Find(transform, shape + "." + side);
                    if (!bone) continue;
                    float x = transform.InverseTransformPoint(bone.position).x;
                    // A bone lying on the midline falls back to its name's side.
                    float dir = Mathf.Abs(x) > 0.0001f ? Mathf.Sign(x) : (side == "r" ? 1f : -1f);
                    _bones.Add(new Bone { T = bone, Rest = bone.localRotation, Side = dir, Share = share, Lag = lag });
                }

            _modelRest = _model.localPosition;
            // Model rest pose; Body restores it every frame before adding the tilt.
            _modelRot = _model.localRotation;
            _seed = Random.value * 100f;
            FindBody();
            _ready = true;
        }

        // the bones the body moves besides the wings
        void FindBody()
        {
            AddBone(_neck, "Spine1", .3f); AddBone(_neck, "Neck", .7f);
            AddBone(_tail, "Tail", 1f);
            AddBone(_jaw, "Jaw", 1f);
            // BackTalon is the rear claw, so it curls against the front ones.
            foreach ((string s, float side) in new[] { ("l", -1f), ("r", 1f) })
            {
                AddBone(_legs, "Leg1." + s, 1f, side);
                AddBone(_legs, "Leg2." + s, .4f, side, .4f);
                AddBone(_legs, "Leg3." + s, .25f, side, .7f);
                foreach (string part in new[] { "Index1.", "Mid1.", "Ring1.", "BackTalon1." })
                    AddBone(_toes, part + s, part == "BackTalon1." ? -1f : 1f, side);
            }

            // Bone counts are logged only once across all crows.
            if (_logged) return;
            _logged = true;
            Plugin.Log.LogInfo($"Crow body bones: neck {_neck.Count}, tail {_tail.Count}, jaw {_jaw.Count}, legs {_legs.Count}, toes {_toes.Count}");
        }

        public void Steer(Vector3 velocity, float dt)
        {
            _climb = velocity.y;
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            // Horizontal speed under 0.2 counts as not flying, and the heading is kept from the
            // transform.
            bool flying = flat.sqrMagnitude > 0.04f;
            float yaw = flying ? Quaternion.LookRotation(flat).eulerAngles.y : transform.eulerAngles.y;
            // Turn rate in degrees per second; dt must be above zero.
            float turn = Mathf.DeltaAngle(_lastYaw, yaw) / dt;
            _lastYaw = yaw;

            // Banks against the turn at 0.3 degrees per degree per second, capped at 40.
            float bank = Mathf.Clamp(-turn * 0.3f, -40f, 40f);
            _bank = Mathf.Lerp(_bank, bank, 1f - Mathf.Exp(-5f * dt));
            float pitch = flying ? Mathf.Clamp(-Mathf.Atan2(velocity.y, flat.magnitude) * Mathf.Rad2Deg, -35f, 35f) : 0f;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(pitch, yaw, _bank), 1f - Mathf.Exp(-10f * dt));
        }

        void LateUpdate()
        {
            // a crow that was never sent flying sits on its perch
            if (!_flying)
            {
                Perch();
                return;
            }
            if (!_ready) return;
            float dt = Time.deltaTime;

            float now = Time.time;
            // A climb above 1.2 units per second starts a burst at once.
            if (now >= _nextBurst || _climb > 1.2f)
            {
                // every few seconds, and whenever it climbs, a burst of beats
                _burstUntil = Mathf.Max(_burstUntil, now + Random.Range(3, 5) / FlapHz);
                _nextBurst = now + Random.Range(3f, 7f);
            }

            bool beating = Hover || now < _burstUntil;
            // Dive also rises on its own when sinking faster than 2.5, fully at 5.5.
            float dive = Mathf.Max(Dive, Mathf.Clamp01((-_climb - 2.5f) / 3f));
            _dive = Mathf.Lerp(_dive, dive, 1f - Mathf.Exp(-6f * dt));

            float soar = beating ? FlapDegrees * (Hover ? 1.15f : 1f) : GlideDegrees;
            soar *= 1f - _dive; // fixed wings on the way down
            _amp = Mathf.Lerp(_amp, soar, 1f - Mathf.Exp(-6f * dt));
            _beats = Mathf.Lerp(_beats, beating ? 1f : 0f, 1f - Mathf.Exp(-6f * dt));

            _phase += dt * Mathf.Lerp(SoarHz, FlapHz * (Hover ? 1.4f : 1f), _beats) * Mathf.PI * 2f;

            // measured from the folded rest every frame, so the stroke never compounds
            foreach (Bone bone in _bones) bone.T.localRotation = bone.Rest;

            Vector3 fore = transform.forward, up = transform.up;
            foreach (Bone bone in _bones)
            {
                // Outer wing bones sweep back by only SoarHz (0.35) of the sweep, the inner bone
                // by all of it.
                var spin = Quaternion.AngleAxis(_dive * SweepDegrees * bone.Side * (bone.Share >= 1f ? 1f : SoarHz), up);
                bone.T.rotation = Quaternion.AngleAxis(Mathf.Sin(_phase - bone.Lag) * _amp * bone.Share * bone.Side, fore) * spin * bone.T.rotation;
            }

            Body(dt);
        }

        Quaternion _modelRot;

        void Body(float dt)
        {
            Vector3 up = transform.up, side = transform.right;
            // Stroke is 1 at full flap amplitude, about 0.16 when gliding.
            float stroke = _amp / FlapDegrees;
            float age = Time.time;

            // the body bobs with the stroke, scaled with the crow
            _reach = Mathf.Lerp(_reach, Reach, 1f - Mathf.Exp(-8f * dt));
            // Floor of 0.3 keeps the bob visible on small crows.
            float sink = Mathf.Max(0.3f, HunterVisuals.CrowSize);
            _model.localPosition = _modelRest + Vector3.up * (Mathf.Sin(_phase - 0.6f) * 0.06f * sink * stroke);

            // The body starts from its rest pose every frame, so the tilt never
            // compounds.
            _model.localRotation = _modelRot;
            // The lean is a slow perlin roll, the beats and hovering tip it up and
            // the dive tips it into the stoop. Around the crow's own axes, so it
            // leans over rather than tumbling.
            float bank = (Mathf.PerlinNoise(_seed + 21f, age * 0.4f) * 2f - 1f) * 7f
                       + _beats * (6f + Mathf.Sin(_phase + 0.8f) * 5f)
                       + (Hover ? 30f : 0f)
                       - _dive * 20f;
            float roll = (Mathf.PerlinNoise(_seed + 31f, age * 0.3f) * 2f - 1f) * 9f * (1f - _beats * 0.5f);
            _hoverTilt = Mathf.Lerp(_hoverTilt, bank, 1f - Mathf.Exp(-5f * dt));
            _model.RotateAround(_hip.position, side, -_hoverTilt);
            _model.RotateAround(_hip.position, transform.forward, roll);

            // Where the head points: a new glance every second or so, eased into.
            if (age >= _nextGlance)
            {
                _nextGlance = age + Random.Range(0.5f, 1.8f);
                // 30% of glances return to straight ahead.
                _lookTarget = Random.value < 0.3f ? Vector2.zero
                    : new Vector2(Random.Range(-50f, 50f), Random.Range(-15f, 25f));
            }
            _look = Vector2.Lerp(_look, _lookTarget, 1f - Mathf.Exp(-14f * dt));
            // the head looks into the bank and nods with the stroke
            float look = _look.x - _bank * 0.8f;
            float nod = _look.y + Mathf.Sin(_phase - 0.6f) * 10f * stroke;

            // spine and neck carry the look
            foreach (Bone bone in _neck)
            {
                bone.T.localRotation = bone.Rest;
                bone.T.rotation = Quaternion.AngleAxis(look * bone.Share, up)
                                * Quaternion.AngleAxis(nod * bone.Share, side) * bone.T.rotation;
            }

            // the tail answers the stroke and lifts on the way down
            float swing = Mathf.Clamp(-_climb, 0f, 4f) * 2f;
            foreach (Bone bone in _tail)
            {
                bone.T.localRotation = bone.Rest;
                float drag = Mathf.Sin(_phase - 1.2f) * 20f * stroke - swing * 2f;
                float sway = _bank * 0.8f + (Mathf.PerlinNoise(_seed + 3f, age * 1.2f) * 2f - 1f) * 15f;
                bone.T.rotation = Quaternion.AngleAxis(sway, up) * Quaternion.AngleAxis(drag, side) * bone.T.rotation;
            }
            // The beak opens fully while reaching, and otherwise only when the noise exceeds 0.72,
            // fully at 0.845.
            float beak = Mathf.Max(_reach, Mathf.Clamp01((Mathf.PerlinNoise(_seed + 11f, age * 0.5f) - 0.72f) * 8f));
            foreach (Bone bone in _jaw)
            {
                bone.T.localRotation = bone.Rest;
                bone.T.rotation = Quaternion.AngleAxis(beak * 30f, side) * bone.T.rotation;
            }

            // the legs trail the stroke and reach forward with the strike
            foreach (Bone bone in _legs)
            {
                bone.T.localRotation = bone.Rest;
                // Left and right legs are offset by one radian of phase so they don't swing in
                // unison.
                float tuck = Mathf.Sin(_phase - 1.6f - bone.Lag + bone.Side * 0.5f) * 18f * stroke - _reach * 60f;
                bone.T.rotation = Quaternion.AngleAxis(tuck * bone.Share, side) * bone.T.rotation;
            }
            // The claws curl with the stroke and open with the reach.
            foreach (Bone bone in _toes)
            {
                bone.T.localRotation = bone.Rest;
                // The back talon has Share -1, so it curls against the front claws.
                float curl = 15f + Mathf.Sin(_phase - 2f) * 10f * stroke - _reach * 45f;
                bone.T.rotation = Quaternion.AngleAxis(curl * bone.Share, side) * bone.T.rotation;
            }
        }

        Vector2 _look, _lookTarget;
        float _nextGlance;
        float _beats, _nextBurst, _burstUntil;

        const float SoarHz = .35f;          // stroke rate while gliding
        const float SweepDegrees = 55f;     // how far a dive sweeps the wings back

        float _dive;
        float _hoverTilt;
        const float LevelRise = 12f;

        void Perch()
        {
            if (!_hip)
            {
                _hip = Find(transform, "Hip");
                Animator animator = GetComponentInChildren<Animator>();
                _model = animator ? animator.transform : null;
                if (!_hip || !_model) return;
            }
            // keep the hip at a set height above the perch point
            _model.position += transform.TransformPoint(Vector3.up * SoarHz * HunterVisuals.CrowSize) - _hip.position;
        }

        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            // Depth-first search; the first match in child order wins.
            foreach (Transform child in t)
            {
                var found = Find(child, name);
                if (found) return found;
            }
            return null;
        }

        void AddBone(List<Bone> list, string name, float share, float side = 0f, float lag = 0f)
        {
            Transform t = Find(transform, name);
            if (t) list.Add(new Bone { T = t, Rest = t.localRotation, Share = share, Side = side, Lag = lag });
        }
    }
}
