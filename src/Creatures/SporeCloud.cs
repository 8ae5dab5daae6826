/*
 * Spawn builds a standalone object with one child mesh per puff and schedules its destruction
 * after Life seconds. Update moves and scales every puff from one shared timer, so all puffs fade
 * together.
 */
using System.Collections.Generic;
using UnityEngine;
namespace RagnarokJobs.Creatures;

/// <summary>A short-lived, purely visual burst of spore puffs used by the Poison Spore's attack and
/// death. The puffs drift outward, grow and fade, and the cloud destroys itself after its life.</summary>
public class SporeCloud : MonoBehaviour
{
    private const float Life = 1.4f;
    private readonly List<(Transform t, Vector3 vel, float size)> _balls = new();
    private float _t;

    public static void Spawn(Vector3 at, int count, float spread, float scale = 1f)
    {
        var (mesh, materials) = RoMobs.Model("RO_PoisonSporePuff");
        // Without the puff model nothing is created, so callers can spawn unconditionally.
        if (!mesh) return;
        var go = new GameObject("RO_SporeCloud");
        go.transform.position = at;
        var c = go.AddComponent<SporeCloud>();
        for (int i = 0; i < count; i++)
        {
            var b = new GameObject("Spore");
            b.transform.SetParent(go.transform, false);
            b.AddComponent<MeshFilter>().sharedMesh = mesh;
            b.AddComponent<MeshRenderer>().sharedMaterials = materials;
            // A random direction within a sphere of radius spread, pushed up by a further 0.25 to
            // 0.6.
            Vector3 vel = Random.insideUnitSphere * spread + Vector3.up * Random.Range(0.25f, 0.6f);
            // Base size is random between 0.7 and Life (1.4), times scale.
            c._balls.Add((b.transform, vel, Random.Range(0.7f, Life) * scale));
        }
        Object.Destroy(go, Life);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        _t += dt;
        float f = Mathf.Clamp01(_t / Life);
        // Fades in along a sine, peaking at f = 0.625, and fades out by smoothstep from f = 0.55
        // to f = 1. At f = 0.3 opacity is about 0.69.
        float opacity = Mathf.Sin(Mathf.Min(1f, f * 1.6f) * Mathf.PI * 0.5f) * (1f - Mathf.SmoothStep(0.55f, 1f, f));
        for (int i = 0; i < _balls.Count; i++)
        {
            var (t, vel, size) = _balls[i];
            // Drift slows to 40% of the puff's speed by the end of life.
            t.localPosition += vel * dt * (1f - 0.6f * f);
            t.localScale = Vector3.one * (size * (1f + 1.6f * f) * opacity);
        }
    }
}
