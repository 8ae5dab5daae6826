using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>Death effect: the spore topples onto its side, the cap lifts off, a spore cloud bursts,
/// and then the remains shrink and sink away within the DeathLifetime.</summary>
public class PoisonSporeDeath : MonoBehaviour
{
    public const float Lifetime = 3.6f;
    private Transform _pivot, _cap;
    private float _t;
    private bool _puffed;

    private void Start()
    {
        RoMobVisual.PlaySound(PoisonSpore.Def, "die", transform.position);
        var (body, bm) = RoMobs.Model("RO_PoisonSpore");
        var (cap, cm) = RoMobs.Model("RO_PoisonSporeCap");
        // Without the body mesh nothing is built, and Update stays idle because _pivot is null.
        if (!body) return;
        _pivot = new GameObject("Pivot").transform;
        _pivot.SetParent(transform, false);
        Part(_pivot, "Body", body, bm);
        _cap = Part(_pivot, "Cap", cap, cm);
        // The cap sits on the pivot, so it topples with the body before lifting off.
        _cap.localPosition = new Vector3(0, PoisonSpore.CapY, 0);
    }

    private static Transform Part(Transform parent, string name, Mesh mesh, Material[] materials)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return go.transform;
    }

    private void Update()
    {
        if (!_pivot) return;
        _t += Time.deltaTime;

        // Tips over onto its side within 0.55s, then rebounds slightly and settles.
        float tumble = Mathf.Clamp01(_t / 0.55f);
        // Quadratic, so the fall speeds up like a topple.
        float a = 88f * tumble * tumble;
        if (_t > 0.55f)
        {
            float settle = Mathf.Clamp01((_t - 0.55f) / 0.25f);
            // Fades from 88 degrees at 0.55 s, dips by up to 6 and returns to 88 by 0.8 s.
            a = 88f - 6f * Mathf.Sin(settle * Mathf.PI) * Mathf.Exp(-(_t - 0.55f) * 4f);
        }
        _pivot.localRotation = Quaternion.Euler(0, 0, a);
        _pivot.localPosition = new Vector3(-0.15f * tumble, 0, 0);  // resting footprint pulled toward the fall

        // The cap lifts and tilts off the body.
        float p = Mathf.Clamp01((_t - 0.45f) / 0.5f);
        _cap.localPosition = new Vector3(0, PoisonSpore.CapY + 0.18f * Mathf.SmoothStep(0, 1, p), 0);
        _cap.localRotation = Quaternion.Euler(0, 0, 25f * Mathf.SmoothStep(0, 1, p));

        // One spore cloud as the cap comes loose.
        if (!_puffed && _t >= 0.5f)
        {
            _puffed = true;
            SporeCloud.Spawn(transform.position + Vector3.up * 0.3f, 12, 0.9f);
        }

        // Shrinks from 2.3 s to 3.4 s, just before the 3.6 s lifetime ends.
        float f = Mathf.Clamp01((_t - 2.3f) / 1.1f);
        transform.localScale = Vector3.one * (1f - f);
        // Added after the fall offset was set this frame, so the sinking does not pile up between
        // frames.
        _pivot.localPosition += Vector3.down * 0.3f * f;
    }
}
