/*
 * Shows a glowing particle aura on a player's weapon according to the weapon's forged element. The
 * owning client calls WeaponAuras.Publish to write an element code into the player's ZDO, so other
 * clients can read it. Each WeaponAura component polls that code five times a second, finds the
 * matching held weapon instance, and rebuilds the aura when either changes. The aura is parented
 * to the weapon's largest mesh and sized to its bounds, with colours, drift and sparks chosen by
 * Look.
 */
using UnityEngine;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.SkillSystem
{
    public static class WeaponAuras
    {
        public const string KeyElement = "RO_WeaponElem";

        public static void Publish(Player p)
        {
            var zdo = p.m_nview ? p.m_nview.GetZDO() : null;
            // Only the owner writes, so remote copies of the player only read the code.
            if (zdo == null || !p.m_nview.IsOwner()) return;
            var item = p.GetCurrentWeapon();
            // Staffs and empty hands publish None, which becomes code 0 and shows no aura.
            var e = item != null && !Forging.IsStaff(item) ? Forging.GetElement(item) : Forging.Element.None;
            // +10 = the weapon is a bow, held in the left hand.
            var code = e == Forging.Element.None ? 0
                : (int)e + (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? 10 : 0);
            // Skips the write when the stored code already matches.
            if (zdo.GetInt(KeyElement) != code) zdo.Set(KeyElement, code);
        }

        /// <summary>
        /// rise feeds the motes' gravity: fire's 0.6 makes them drift upward and frost's -0.1 lets
        /// them sink slightly. Any element without its own case takes the green default.
        /// </summary>
        internal static (Color core, Color edge, float rise, bool sparks) Look(Forging.Element e)
        {
            switch (e)
            {
                case Forging.Element.Fire:      return (new Color(1f, 0.62f, 0.20f), new Color(1f, 0.18f, 0.05f), 0.60f, false);
                case Forging.Element.Frost:     return (new Color(0.80f, 0.93f, 1f), new Color(0.30f, 0.60f, 1f),-0.10f, true);
                case Forging.Element.Lightning: return (new Color(1f, 0.98f, 0.70f), new Color(1f, 0.85f, 0.20f), 0f, true);
                default:                        return (new Color(0.70f, 1f, 0.45f), new Color(0.25f, 0.70f, 0.15f), 0.25f, false);
            }
        }
    }

    public class WeaponAura : MonoBehaviour
    {
        private Player _player;
        private GameObject _attachedTo;
        private int _shown;
        private GameObject _fx;
        private float _next;

        void Awake()
        {
            _player = GetComponent<Player>();
        }

        void Update()
        {
            if (Time.time < _next || _player == null) return;
            // Polls at most once every 0.2 s.
            _next = Time.time + 0.2f;

            var zdo = _player.m_nview ? _player.m_nview.GetZDO() : null;
            var shown = zdo != null ? zdo.GetInt(WeaponAuras.KeyElement) : 0;
            var visEquip = _player.GetVisEquipment();
            var weapon = shown == 0 || visEquip == null ? null
                : shown >= 10 ? visEquip.m_leftItemInstance : visEquip.m_rightItemInstance;

            // Returns early while the same instance and code are still shown. If a weapon is
            // attached but no aura exists, for instance because Build found no mesh, it tries
            // again on the next poll.
            if (weapon == _attachedTo && shown == _shown && (weapon == null || _fx)) return;

            if (_fx) Destroy(_fx);
            _fx = null;
            _attachedTo = weapon;
            _shown = shown;
            if (weapon != null)
            {
                _fx = Build(weapon, (Forging.Element)(shown % 10));
            }
        }

        void OnDestroy()
        {
            // The aura hangs under the weapon renderer, so it is destroyed here together with this
            // component.
            if (_fx) Destroy(_fx);
        }

        private static GameObject Build(GameObject weapon, Forging.Element element)
        {
            var renderer = Biggest(weapon);
            if (renderer == null) return null;

            var (core, edge, rise, sparks) = WeaponAuras.Look(element);
            // Skinned meshes supply local bounds directly; otherwise the mesh bounds are used, and
            // a 0.3 cube when there is no mesh.
            var bounds = renderer is SkinnedMeshRenderer s ? s.localBounds
                : renderer.GetComponent<MeshFilter>()?.sharedMesh?.bounds
                ?? new Bounds(Vector3.zero, Vector3.one * 0.3f);

            // Child of the weapon: inheriting its pose sidesteps per-bone attachment offsets.
            var aura = new GameObject("RO_WeaponAura");
            aura.transform.SetParent(renderer.transform, false);
            aura.transform.localPosition = bounds.center;

            FxBuilder.Particles(aura, "Glow", ps =>
            {
                Motes(ps, bounds.size, core, edge, rise, 28f, 0.55f, 0.16f, 0.06f);
            }, default(Vector3));
            if (sparks)
            {
                FxBuilder.Particles(aura, "Star", ps =>
                {
                    Motes(ps, bounds.size, Color.white, core, 0f, 10f, 0.3f, 0.1f, 0.4f);
                }, default(Vector3));
            }

            FxBuilder.ApplyMaterials(aura);
            // Looping is switched on and each system is started after the materials are applied.
            foreach (var ps in aura.GetComponentsInChildren<ParticleSystem>())
            {
                var main = ps.main;
                main.loop = true;
                ps.Play();
            }

            var light = new GameObject("Light").AddComponent<Light>();
            light.transform.SetParent(aura.transform, false);
            light.type = LightType.Point;
            light.color = edge;
            light.range = 1.6f;
            light.intensity = 0.5f;
            return aura;
        }

        private static void Motes(ParticleSystem ps, Vector3 size, Color a, Color b, float rise,
            float rate, float life, float startSize, float speed)
        {
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSize = new ParticleSystem.MinMaxCurve(startSize * 0.5f, startSize);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, speed);
            // Negative gravity rises.
            main.gravityModifier = -rise;
            // World space leaves motes behind as the weapon moves instead of carrying them along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = 80;
            var emission = ps.emission;
            emission.rateOverTime = rate;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Keeps every axis at least 0.04, so a flat blade still has a box to emit from.
            shape.scale = Vector3.Max(size, Vector3.one * 0.04f);
            FxBuilder.Fade(ps, a, b, b, 0.9f);
            FxBuilder.Grow(ps, 1f, 0.3f);
        }

        private static Renderer Biggest(GameObject weapon)
        {
            Renderer best = null;
            float bestArea = 0f;
            foreach (var r in weapon.GetComponentsInChildren<Renderer>())
            {
                // Only enabled mesh renderers count. The largest bounds diagonal wins and a tie
                // keeps the first, so null is returned when none has any size.
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer) || !r.enabled) continue;
                var area = r.bounds.size.sqrMagnitude;
                if (area > bestArea) { bestArea = area; best = r; }
            }
            return best;
        }
    }
}
