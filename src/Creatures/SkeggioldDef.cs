/*
 * Defines the Skeggiold mob and its two visual components. The static definition gathers stats,
 * drops, seven skills and the visual and death component types. SkeggioldVisual builds a floating
 * shell with two wings under one pivot and, each Pose, combines hover bob, a three-phase attack
 * lunge, a flinch and wing flapping. SkeggioldDeath plays the die sound and swells the shell for
 * 0.12 s, then swaps it for ten shards thrown outward. The shards fall, land and shrink away while
 * the wings flutter to the ground, all within the Lifetime also given to the definition.
 */
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    public static class Skeggiold
    {
        public const string PrefabName = "RO_Skeggiold";
        public const int MostKin = 2;
        public const float StormReach = 14f;

        /// <summary>
        /// Shared state sets for the skills. Any covers idle, chase and attack.
        /// </summary>
        static readonly MobState[] Any = { MobState.Idle, MobState.Chase, MobState.Attack };
        static readonly MobState[] Attack = { MobState.Attack };
        static readonly MobState[] ChaseAttack = { MobState.Chase, MobState.Attack };

        public static readonly RoMobDef Def = new RoMobDef
        {
            Prefab = PrefabName,
            Name = "Skeggiold",
            Template = "Boar",
            Sound = "skeggiold",
            Models = new[] { PrefabName, "RO_SkeggioldWingL", "RO_SkeggioldWingR", "RO_SkeggioldShard" },
            Health = 900f,
            WalkSpeed = 2f,
            Speed = 3.5f,
            RunSpeed = 5.5f,
            OwnAttackInterval = true,
            AttackInterval = 1.4f,
            MatkPercent = 0.38f,
            Radius = 0.5f,
            Height = 1.3f,
            Passive = false,
            RoAi = true,
            RoAiMode = RoAiMode.Boss,
            RoDefence = true,
            AttackName = "RO_Skeggiold_attack",
            Damage = new HitData.DamageTypes { m_blunt = 100f },
            AttackForce = 30f,
            KeepTemplateDrops = false,
            Drops = new (string, float, int, int)[]
            {
                ("Feathers", 1f, 1, 2),
                ("Crystal", 0.25f, 1, 1),
            },
            Visual = typeof(SkeggioldVisual),
            Death = typeof(SkeggioldDeath),
            DeathLifetime = SkeggioldDeath.Lifetime,
            Biome = Heightmap.Biome.DeepNorth,
            Skills = new[]
            {
                new RoMobSkill
                {
                    // Two entries share the name, rate, cast and delay. This one is gated by the
                    // HpBelow condition at 0.3; the next by a FriendHurt check limited to this
                    // prefab.
                    Name = "Heal", States = Any, Rate = 0.5f, Cast = 0.5f, Delay = 5f,
                    Condition = MobCondition.HpBelow, Value = 0.3f,
                    Use = RoNpcSkills.Heal(0.15f),
                },
                new RoMobSkill
                {
                    Name = "Heal", States = Any, Rate = 0.5f, Cast = 0.5f, Delay = 5f,
                    Use = RoNpcSkills.HealFriend(0.15f, 0.3f, new[] { PrefabName }),
                    When = RoNpcSkills.FriendHurt(0.3f, new[] { PrefabName }),
                },
                new RoMobSkill
                {
                    Name = "Summon Skeggiold", States = ChaseAttack, Rate = 0.15f, Cast = 0.7f, Delay = 60f,
                    Use = RoNpcSkills.CallKin(PrefabName, MostKin),
                },
                new RoMobSkill
                {
                    Name = "Thunderstorm", States = ChaseAttack, Rate = 0.1f, Cast = 1.5f, Delay = 10f,
                    Use = RoNpcSkills.Thunderstorm(5, 0.3f),
                    When = b => RoNpcSkills.FoeInSight(b, StormReach),
                },
                new RoMobSkill
                {
                    Name = "Petrify Attack", States = Attack, Rate = 0.05f, Delay = 30f,
                    Use = RoNpcSkills.StoneCurse,
                },
                new RoMobSkill
                {
                    Name = "Decrease AGI", States = ChaseAttack, Rate = 0.05f, Delay = 30f,
                    Use = RoNpcSkills.DecreaseAgi,
                },
                new RoMobSkill
                {
                    Name = "Holy Attack", States = Attack, Rate = 0.05f, Delay = 5f,
                    Use = RoNpcSkills.HolyAttack,
                },
            },
        };

        /// <summary>
        /// True when RoMobs.Of reports Def for the component.
        /// </summary>
        public static bool Is(Component c) => RoMobs.Of(c) == Def;
    }

    public class SkeggioldVisual : RoMobVisual
    {
        /// <summary>
        /// Base pivot height, also reused as HurtTime, so a flinch lasts 0.45 s.
        /// </summary>
        const float Hover = 0.45f;

        /// <summary>
        /// Amplitude in units and rate in cycles per second of the idle bob. Bob is also reused as
        /// the windup squash amount.
        /// </summary>
        const float Bob = 0.1f;
        const float BobRate = 1.4f;

        private Transform _pivot, _wingL, _wingR;
        private float _beat;
        private float _nextFlutter;

        protected override float AttackTime => 0.8f;
        protected override float HurtTime => Hover;

        protected override void Build()
        {
            // Shell and wings hang under one pivot, so lunge, lean and squash move them together.
            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(transform, false);
            Part(_pivot, "RO_Skeggiold", "Shell");

            _wingL = Part(_pivot, "RO_SkeggioldWingL", "WingL");
            _wingL.localPosition = WingAt;
            _wingR = Part(_pivot, "RO_SkeggioldWingR", "WingR");
            // The right wing mirrors the left across x.
            _wingR.localPosition = new Vector3(-WingAt.x, WingAt.y, WingAt.z);
        }

        static readonly Vector3 WingAt = new Vector3(0.5f, 0.56f, -0.06f);

        protected override void Pose(float dt)
        {
            // Adding Seed shifts the bob phase.
            var now = Time.time + Seed;
            float bob = Hover + Bob * Mathf.Sin(now * Mathf.PI * 2f * BobRate);
            float forward = 0, lean = 0, roll = 0;
            float scaleX = 1, scaleY = 1;

            // The attack runs in three phases: windup until 0.25 s, thrust until 0.4 s, and
            // recovery to rest by 0.8 s, matching AttackTime.
            if (AttackT >= 0)
            {
                // Poses for the time at the end of this frame.
                float hold = AttackT + dt;
                const float Thrust = 0.55f, Windup = -0.12f, ArchUp = -12f, ArchDip = 18f;
                if (Crossed(AttackT, dt, 0.33f))
                    Play("attack", 0.8f);
                if (hold < 0.25f)
                {
                    var k = Mathf.SmoothStep(0, 1, hold / 0.25f);
                    forward = Windup * k;
                    lean = ArchUp * k;
                    scaleY = 1 - Bob * k;
                    scaleX = 1 + 0.06f * k;
                }
                else if (hold < 0.4f)
                {
                    // Ease-out thrust. At k=0.5 the eased value is 0.75, so forward = −0.12 +
                    // 0.67·0.75 ≈ 0.38.
                    var k = (hold - 0.25f) / 0.15f;
                    forward = Mathf.Lerp(Windup, Thrust, 1 - (1 - k) * (1 - k));
                    bob += 0.18f * Mathf.Sin(k * Mathf.PI / 2);
                    lean = Mathf.Lerp(ArchUp, ArchDip, k);
                    scaleY = Mathf.Lerp(1 - Bob, 1 + 0.06f, k);
                    scaleX = Mathf.Lerp(1 + 0.06f, 1 - 0.04f, k);
                }
                else
                {
                    // Eases from the full thrust back to rest over the last 0.4 s, clamped so
                    // later frames hold rest.
                    var k = Mathf.SmoothStep(0, 1, Mathf.Clamp01((hold - 0.4f) / 0.4f));
                    forward = Thrust * (1 - k);
                    bob += 0.18f * (1 - k);
                    lean = ArchDip * (1 - k);
                }
            }
            else if (Speed > 0.2f)
            {
                // Leans 3 degrees per unit of speed, capped at 14. At 3.5 that gives 10.5 degrees.
                lean = Mathf.Clamp(Speed * 3f, 0, 14);
                // The flutter sound plays at most once per 0.7 s while moving.
                if (Time.time >= _nextFlutter)
                {
                    _nextFlutter = Time.time + 0.7f;
                    Play("move", 0.3f);
                }
            }

            if (HurtT >= 0)
            {
                // The flinch peaks halfway through HurtTime. The roll wobbles one and a half
                // cycles and dies out by the end.
                var k = Mathf.Clamp01((HurtT + dt) / HurtTime);
                var flinch = Mathf.Sin(k * Mathf.PI);
                forward -= 0.2f * flinch;
                lean -= 20 * flinch;
                roll += 14 * Mathf.Sin(k * Mathf.PI * 3) * (1 - k);
                scaleY *= 1 - 0.08f * flinch;
            }

            _pivot.localPosition = new Vector3(0, bob, forward);
            _pivot.localRotation = Quaternion.Euler(lean, 0, roll);
            _pivot.localScale = new Vector3(scaleX, scaleY, scaleX);

            // Beats 7 times a second when attacking, 5 when moving, 3.2 at rest. The phase
            // accumulates, so a rate change doesn't make the wings jump.
            float beat = AttackT >= 0 ? 7 : Speed > 0.2f ? 5 : 3.2f;
            _beat += dt * beat * Mathf.PI * 2;
            var flap = 30 * Mathf.Sin(_beat);
            // Flaps ±30 degrees around an 8-degree rest, mirrored between the wings.
            _wingL.localRotation = Quaternion.Euler(0, 0, 8 + flap);
            _wingR.localRotation = Quaternion.Euler(0, 0, -8 - flap);
        }
    }

    public class SkeggioldDeath : MonoBehaviour
    {
        /// <summary>
        /// Also used as the definition's DeathLifetime, so removal matches the animation length.
        /// </summary>
        public const float Lifetime = 3.2f;
        const int Shards = 10;
        /// <summary>
        /// Height where the shards spawn.
        /// </summary>
        const float ShellY = 0.88f;

        /// <summary>
        /// Returns null when the model has no mesh, and every caller checks for that.
        /// </summary>
        Transform Piece(string name, string model, Vector3 at)
        {
            var (m, r) = RoMobs.Model(model);
            if (!m)
                return null;
            var piece = new GameObject(name);
            piece.transform.SetParent(transform, false);
            piece.transform.localPosition = at;
            piece.AddComponent<MeshFilter>().sharedMesh = m;
            piece.AddComponent<MeshRenderer>().sharedMaterials = r;
            return piece.transform;
        }

        Transform _shell, _wingL, _wingR;
        Transform[] _shards;
        Vector3[] _velocity, _spin;
        bool[] _landed;
        Vector3 _wingVelL, _wingVelR;

        void Start()
        {
            RoMobVisual.PlaySound(Skeggiold.Def, "die", transform.position, 1);
            _shell = Piece("Shell", "RO_Skeggiold", new Vector3(0, 0.45f, 0));
            _wingL = Piece("WingL", "RO_SkeggioldWingL", new Vector3(0.5f, 1.01f, 0));
            _wingR = Piece("WingR", "RO_SkeggioldWingR", new Vector3(-0.5f, 1.01f, 0));
            _wingVelL = new Vector3(0.8f, 1.2f, 0);
            _wingVelR = new Vector3(-0.8f, 1.2f, 0);
            _shards = new Transform[Shards];
            _velocity = new Vector3[Shards];
            _spin = new Vector3[Shards];
            _landed = new bool[Shards];
            for (var i = 0; i < Shards; i++)
            {
                // Shards stay hidden until the shell bursts.
                _shards[i] = Piece("Shard", "RO_SkeggioldShard", new Vector3(0, ShellY, 0));
                if (_shards[i])
                    _shards[i].gameObject.SetActive(false);
                // Headings are spread evenly, 36 degrees apart, with ±15 degrees of jitter and a
                // random pitch. An upward kick is added on top.
                var dir = Quaternion.Euler(Random.Range(-25f, 35f), i * 360f / Shards + Random.Range(-15f, 15f), 0) * Vector3.forward;
                _velocity[i] = dir * Random.Range(2f, 3.5f) + Vector3.up * Random.Range(1.5f, 3f);
                // Random spin of up to 720 degrees per second.
                _spin[i] = Random.insideUnitSphere * 720;
            }
        }

        float _t;
        void Update()
        {
            // Guards frames before Start has set up the arrays.
            if (_shards == null) return;

            var dt = Time.deltaTime;
            _t += dt;

            // Holds at 1 until 2 s, then fades to 0 by 3.1 s, just before Lifetime ends.
            var dim = 1 - Mathf.Clamp01((_t - 2f) / 1.1f);

            if (_shell)
            {
                // The shell swells from 1 to 1.25 over 0.1 s, then bursts at 0.12 s.
                var swell = 1 + 0.25f * Mathf.Clamp01(_t / 0.1f);
                _shell.localScale = Vector3.one * swell;
                if (_t >= 0.12f)
                {
                    _shell.gameObject.SetActive(false);
                    foreach (var s in _shards)
                        if (s)
                            s.gameObject.SetActive(true);
                }
            }

            if (_t >= 0.12f)
            {
                for (var i = 0; i < Shards; i++)
                {
                    var s = _shards[i];
                    if (!s)
                        continue;
                    if (!_landed[i])
                    {
                        _velocity[i] += Physics.gravity * dt;
                        // Velocity is kept in world space and turned into a local direction, so
                        // gravity pulls down however the object is rotated.
                        var at = s.localPosition + transform.InverseTransformDirection(_velocity[i]) * dt;
                        // A shard lands only while falling, so shards rising from 0.88 don't
                        // stick.
                        if (at.y <= 0.02f && _velocity[i].y < 0)
                        {
                            at.y = 0.02f;
                            _landed[i] = true;
                        }
                        s.localPosition = at;
                        s.localRotation *= Quaternion.Euler(_spin[i] * dt);
                    }
                    s.localScale = Vector3.one * dim;
                }
            }

            Flutter(_wingL, ref _wingVelL, dt, 1, dim);
            Flutter(_wingR, ref _wingVelR, dt, -1, dim);
        }

        void Flutter(Transform wing, ref Vector3 v, float dt, float side, float scale)
        {
            if (!wing)
                return;
            // Wings feel 15% of gravity and lose 1.5 of their speed per second, so they drift down
            // and stop at 0.03.
            v += Physics.gravity * 0.15f * dt;
            v *= 1 - dt * 1.5f;
            var at = wing.localPosition + v * dt;
            if (at.y < 0.03f)
            {
                at.y = 0.03f;
                v = Vector3.zero;
            }
            wing.localPosition = at;
            // The wing wobbles by 20 degrees while folding 70 degrees over 1.5 s, mirrored by
            // side.
            wing.localRotation = Quaternion.Euler(0, 0,
                side * (20 * Mathf.Sin(_t * 9) - 70 * Mathf.Clamp01(_t / 1.5f)));
            wing.localScale = Vector3.one * scale;
        }
    }
}
