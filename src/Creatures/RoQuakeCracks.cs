/*
 * Lays a crack decal mesh over the ground below this object and animates it. Start samples ground
 * heights on a 25 × 25 vertex grid turned by a random yaw, builds the mesh, and gives the decal
 * its own copy of the shared crack material. Update then zooms the decal in over 0.12 s, holds it,
 * and fades its alpha over 0.8 s. OnDestroy releases the mesh and material copy that Start
 * created.
 */
using System;
using System.Linq;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>A crack decal that opens, holds and fades out. Its grid of
/// vertices follows the ground height found by SkillAttacks.Floor.</summary>
public class RoQuakeCracks : MonoBehaviour
{
    /// <summary>
    /// 24 cells per side, which gives 625 vertices and 3456 triangle indices.
    /// </summary>
    private const int Cells = 24;
    public float Radius = 6f;
    /// <summary>
    /// Timeline in seconds: fully open at 0.12, opaque until 1.6, and transparent from 2.4 on.
    /// </summary>
    private const float Open = 0.12f, Hold = 1.6f, FadeTime = 0.8f;

    private Material _material;
    private Mesh _mesh;
    private Transform _decal;
    private float _start;

    private void Start()
    {
        _start = Time.time;
        Vector3 center = transform.position;
        var verts = new Vector3[(Cells + 1) * (Cells + 1)];
        var uvs = new Vector2[verts.Length];
        // The same yaw turns both the sample points and the decal, so each vertex's height matches
        // the ground it is drawn over.
        Quaternion spin = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        for (int j = 0; j <= Cells; j++) for (int i = 0; i <= Cells; i++)
        {
            float u = i / (float)Cells, v = j / (float)Cells;
            Vector3 w = new Vector3((u * 2f - 1f) * Radius, 0f, (v * 2f - 1f) * Radius);
            // Where no floor is found, the vertex stays level with the effect's origin.
            float ground = SkillAttacks.Floor(center + spin * w, out float height) ? height : center.y;
            // Height is stored relative to the centre and lifted 0.05 so the decal sits just above
            // the ground.
            w.y = ground - center.y + 0.05f;
            verts[j * (Cells + 1) + i] = w;
            uvs[j * (Cells + 1) + i] = new Vector2(u, v);
        }
        var tris = new int[Cells * Cells * 6];
        int t = 0;
        for (int j = 0; j < Cells; j++) for (int i = 0; i < Cells; i++)
        {
            int a = j * (Cells + 1) + i;
            tris[t++] = a; tris[t++] = a + Cells + 1; tris[t++] = a + 1;
            tris[t++] = a + 1; tris[t++] = a + Cells + 1; tris[t++] = a + Cells + 2;
        }

        _mesh = new Mesh { name = "RO_QuakeCracks", vertices = verts, uv = uvs, triangles = tris };
        _mesh.RecalculateBounds();

        var go = new GameObject("Cracks");
        _decal = go.transform;
        _decal.SetParent(transform, false);
        // The crack web has fixed branching; spinning each use keeps
        // repeated quakes from looking identical.
        _decal.rotation = spin;
        _decal.position = center;
        go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        _material = new Material(RoOrcFx.CrackMaterial()) { color = RoOrcFx.CrackColor };
        mr.sharedMaterial = _material;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        // Runs Update once, so the first rendered frame already has the 0.35 starting scale and
        // the material colour.
        Update();
    }

    private void Update()
    {
        if (!_decal) return;
        float age = Time.time - _start;
        float zoom = Mathf.SmoothStep(0.35f, 1f, Mathf.Clamp01(age / Open));
        _decal.localScale = new Vector3(zoom, 1f, zoom);
        Color color = RoOrcFx.CrackColor;
        // For example, age 2.0 gives 1 − 0.4 / 0.8 = 0.5 of CrackColor's 0.9 alpha. This component
        // never removes itself once the decal is transparent.
        color.a *= 1f - Mathf.Clamp01((age - Hold) / FadeTime);
        _material.color = color;
    }

    private void OnDestroy()
    {
        // Destroys only the copies made in Start and leaves the shared crack material in place.
        if (_material) Destroy(_material);
        if (_mesh) Destroy(_mesh);
    }
}
