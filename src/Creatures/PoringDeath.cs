using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>The body bulges, then flattens into a puddle, while a ring of drops bursts out and falls
/// (they use the drop mesh and flatten into splats on landing). Everything fades out at the end.</summary>
public class PoringDeath : MonoBehaviour
{
    public const float Lifetime = 3.5f;

    private const int Drops = 9;

    private Transform _body;
    private Transform[] _drops;
    private Vector3[] _velocity;
    private float[] _size;
    private float[] _flat;   // height squash per drop, flattened after landing
    private bool[] _landed;
    private float _t;

    private void Start()
    {
        RoMobVisual.PlaySound(Poring.Def, "die", transform.position);
        var (body, bm) = RoMobs.Model("RO_Poring");
        var (drop, dm) = RoMobs.Model("RO_PoringDrop");
        // Without the body mesh nothing is built and Update stays idle.
        if (!body) return;
        _body = Part("Body", body, bm);

        _drops = new Transform[Drops];
        _velocity = new Vector3[Drops];
        _size = new float[Drops];
        _flat = new float[Drops];
        _landed = new bool[Drops];
        for (int i = 0; i < Drops; i++)
        {
            _drops[i] = Part("Drop", drop, dm);
            _drops[i].localPosition = new Vector3(0, 0.3f, 0);
            _size[i] = Random.Range(0.6f, 1.3f);
            _flat[i] = 1f;

            // Fanned outward and up, with a jitter so the circle isn't a picket fence
            Vector3 dir = Quaternion.Euler(0, i * 360f / Drops + Random.Range(-15f, 15f), 0) * Vector3.forward;
            _velocity[i] = dir * Random.Range(1.2f, 2.6f) + Vector3.up * Random.Range(2.2f, 3.6f);
        }
    }

    private Transform Part(string name, Mesh mesh, Material[] materials)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return go.transform;
    }

    private void Update()
    {
        if (!_body) return;
        float dt = Time.deltaTime;
        _t += dt;
        // Everything shrinks away between 2.1s and 3.3s
        float fade = 1f - Mathf.Clamp01((_t - 2.1f) / 1.2f);

        // Body: bulges out first, then flattens into a wide puddle
        float pop = Mathf.Clamp01(_t / 0.08f);
        float flat = Mathf.Clamp01((_t - 0.08f) / 0.18f);
        // Width goes up to 1.25 by 0.08 s, then out to 1.7 by 0.26 s.
        float width = Mathf.Lerp(1f + 0.25f * pop, 1.7f, flat) * fade;
        float height = Mathf.Lerp(1f + 0.15f * pop, 0.06f, flat) * fade;
        _body.localScale = new Vector3(width, height, width);

        for (int i = 0; i < _drops.Length; i++)
        {
            var d = _drops[i];
            if (!_landed[i])
            {
                // Velocity is kept in world space and changed into local space only when moving,
                // so gravity stays pointing down even if the root is rotated.
                _velocity[i] += Physics.gravity * dt;
                Vector3 next = d.localPosition + transform.InverseTransformDirection(_velocity[i]) * dt;
                // Only a falling drop can land, so drops launched from 0.3 m don't stick while
                // still rising.
                if (next.y <= 0f && _velocity[i].y < 0f)       // ground plane: the ring is local
                {
                    next.y = 0f;
                    _landed[i] = true;
                    d.localRotation = Quaternion.identity;
                }
                else d.rotation = Quaternion.FromToRotation(Vector3.up, _velocity[i].normalized);
                d.localPosition = next;
            }
            else _flat[i] = Mathf.MoveTowards(_flat[i], 0.15f, dt * 6f);   // the splat flattens out
            // Fade scales both the size and the splat, so drops vanish along with the body.
            d.localScale = new Vector3(1f, _flat[i], 1f) * (_size[i] * fade);
        }
    }
}
