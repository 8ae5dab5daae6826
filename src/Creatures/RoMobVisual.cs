/*
 * Base for mob visuals. Awake finds the Character, looks up its def and calls the subclass's
 * Build. Each Update smooths horizontal speed, watches health to start the hurt timer, calls Pose,
 * and then advances the attack and hurt timers. Subclasses read Speed, AttackT and HurtT in Pose,
 * where -1 means a timer is not running.
 */
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    // Base for the procedural mob models: tracks movement speed, attack and hurt timers, and plays the mob's sounds.
    public abstract class RoMobVisual : MonoBehaviour
    {
        protected Character Character;
        protected RoMobDef Def;
        protected float Speed;
        protected float Seed;
        /// <summary>
        /// Attack sets this to 0. It then counts up each frame until AttackTime and drops back to
        /// -1.
        /// </summary>
        protected float AttackT = -1f;
        protected float HurtT = -1f;
        protected string AttackName = "";

        private Vector3 _lastPos;
        private float _lastHealth = -1f;

        protected abstract float AttackTime { get; }

        protected abstract float HurtTime { get; }

        protected abstract void Build();

        protected abstract void Pose(float dt);

        protected virtual void Awake()
        {
            Character = GetComponentInParent<Character>();
            Def = RoMobs.Of(Character);
            Seed = Random.value * 10f;
            Build();
        }

        protected virtual void Start()
        {
            _lastPos = transform.position;
            int level = Character ? Character.GetLevel() : 1;
            // Each level above 1 adds 12% size. For example, level 3 gives a scale of 1.24.
            transform.localScale = Vector3.one * (1f + 0.12f * (level - 1));
        }

        public void Attack(string trigger = "")
        {
            AttackName = trigger ?? "";
            AttackT = 0f;
            OnAttack(AttackName);
        }

        protected virtual void OnAttack(string trigger)
        {
        }

        public virtual void Signal(string name)
        {
        }

        protected virtual void OnHurt()
        {
            Play("damage", 0.8f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f)
            {
                return;
            }

            var moved = transform.position - _lastPos;
            _lastPos = transform.position;
            moved.y = 0f;
            // Frame-rate independent smoothing at rate 8 per second. At 60 fps each frame moves
            // Speed about 12.5% of the way toward the measured speed.
            Speed = Mathf.Lerp(Speed, moved.magnitude / dt, 1f - Mathf.Exp(-dt * 8f));

            if (Character)
            {
                float health = Character.GetHealth();
                // The first frame only records health, since _lastHealth starts at -1. Drops under
                // 0.01 are ignored, and a hit that takes health to 0 plays no hurt.
                if (_lastHealth >= 0f && health < _lastHealth - 0.01f && health > 0f)
                {
                    HurtT = 0f;
                    OnHurt();
                }

                _lastHealth = health;
            }

            Pose(dt);

            // Timers advance after Pose, so Pose sees a timer at 0 on the frame it starts. A timer
            // resets on the frame it reaches its duration.
            if (AttackT >= 0f && (AttackT += dt) >= AttackTime)
            {
                AttackT = -1f;
            }

            if (HurtT >= 0f && (HurtT += dt) >= HurtTime)
            {
                HurtT = -1f;
            }
        }

        /// <summary>
        /// True only on the frame t passes mark. For example, t = 0.28, dt = 0.05 and mark 0.3
        /// gives true, and the next frame (t = 0.33) gives false.
        /// </summary>
        protected static bool Crossed(float t, float dt, float mark)
        {
            return t >= 0f && t < mark && t + dt >= mark;
        }

        protected Transform Part(Transform parent, string model, string name = null)
        {
            var part = new GameObject(name ?? model) { layer = gameObject.layer };
            part.transform.SetParent(parent, false);
            var (mesh, materials) = RoMobs.Model(model);
            // Without a mesh an empty transform is still returned and can serve as a pivot.
            if (mesh)
            {
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = materials;
            }

            return part.transform;
        }

        protected void Play(string what, float volume)
        {
            PlaySound(Def, what, transform.position, volume);
        }

        public static void PlaySound(RoMobDef def, string what, Vector3 at, float volume = 1f)
        {
            if (def == null)
            {
                return;
            }

            // Builds the path from the def's Sound and the event name, raised 0.3 m. For example,
            // "damage" loads data\wav\<Sound>_damage.wav.
            RoClientAudio.Play(RoClientAudio.Get("data\\wav\\" + def.Sound + "_" + what + ".wav"), at + Vector3.up * 0.3f, volume);
        }
    }
}
