/*
 * Draws a round seal on the ground around this object and animates it. Start tiles the disc of
 * radius LandProtectorField.Radius as a checkerboard, with one mesh, material and child renderer
 * per tile colour. It clips each tile against a 96-sided polygon and sets each vertex on the floor
 * found by a downward ray. Update fades both materials in and out over LandProtectorField.Seconds
 * and pulses the texture size of the two meshes in opposite phase. OnDestroy frees the meshes and
 * materials that Start created.
 */
using System.Collections.Generic;
using RagnarokJobs.SkillSystem;
using UnityEngine;
using UnityEngine.Rendering;

namespace RagnarokJobs.Creatures;

public sealed class LandProtectorVisual : MonoBehaviour
{
    private const float Cell = 1.5f;
    /// <summary>
    /// Each tile is 2.55 units wide while tile centres sit 1.5 apart, so tiles overlap their
    /// neighbours.
    /// </summary>
    private const float HalfTile = Cell * 0.85f;
    /// <summary>
    /// Height added to every sampled floor point so the seal is drawn above the surface rather than
    /// inside it.
    /// </summary>
    private const float Lift = 0.045f;
    /// <summary>
    /// Each tile is cut into 6 by 6 squares of 0.425 units, so clipping can trim the rim finely.
    /// </summary>
    private const int Divisions = 6;
    private const int RimSegments = 96;

    private static readonly int FloorMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");

    private readonly Mesh[] _meshes = new Mesh[2];
    private readonly Material[] _materials = new Material[2];
    /// <summary>
    /// Indexed by parity; the base UVs are kept untouched so each frame's scaling starts from them.
    /// </summary>
    private readonly List<Vector2>[] _baseUv = new List<Vector2>[2];
    private readonly List<Vector2>[] _animatedUv = new List<Vector2>[2];
    /// <summary>
    /// Reused hit buffer, so at most 16 hits per ray are examined.
    /// </summary>
    private readonly RaycastHit[] _floorHits = new RaycastHit[16];

    private float _born;

    private void Start()
    {
        _born = Time.time;
        Shader shader = Shader.Find("Sprites/Default");
        Texture2D texture = RoClientTexture.GetAdditive("data\\texture\\effect\\land_protector_seal.png");
        // With no shader or texture nothing is built and the materials stay null, which makes
        // Update skip both parities.
        if (!shader || !texture) return;

        // The floor becomes a checkerboard of tiles, one mesh per colour. Floor
        // height is sampled once and shared by neighbouring tiles.
        var floorCache = new Dictionary<Vector2, float>();
        for (int parity = 0; parity < 2; ++parity)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            const float radius = LandProtectorField.Radius;
            // For a radius of 6 this gives 4, so rows and columns run from -4 to 4.
            int tiles = Mathf.CeilToInt(radius / Cell);
            for (int row = -tiles; row <= tiles; ++row)
            for (int column = -tiles; column <= tiles; ++column)
            {
                // A bitwise AND yields 0 or 1 even for negative sums (-1 & 1 is 1), where % would
                // give -1.
                if (((column + row) & 1) != parity) continue;
                Vector2 centre = new(column * Cell, row * Cell);
                if (centre.magnitude > radius + 1.8041251f) continue;
                // Split each tile into a grid so the clipped rim follows the circle.
                for (int tileRow = 0; tileRow < Divisions; ++tileRow)
                for (int tileColumn = 0; tileColumn < Divisions; ++tileColumn)
                {
                    // Lower-left corner of one square: tileColumn 0 starts at centre.x - 1.275,
                    // and each step adds 0.425.
                    Vector2 min = centre + new Vector2(-HalfTile + 2f * HalfTile * tileColumn / Divisions, -HalfTile + 2f * HalfTile * tileRow / Divisions);
                    float size = 2f * HalfTile / Divisions;
                    List<Vector2> polygon = Clip(new List<Vector2> { min, min + Vector2.up * size, min + Vector2.one * size, min + Vector2.right * size }, radius);
                    int first = vertices.Count;
                    foreach (Vector2 position in polygon)
                    {
                        // Rounding to 1/10000 unit makes a corner reached from different tiles map
                        // to one key, so a shared corner gets one height even when the float sums
                        // differ slightly.
                        Vector2 key = new(Mathf.Round(position.x * 10000f), Mathf.Round(position.y * 10000f));
                        float height;
                        if (!floorCache.TryGetValue(key, out height)) floorCache[key] = height = Floor(position);
                        // Positions are local to the child, whose origin matches this object, and
                        // Floor returns heights relative to this object's y.
                        vertices.Add(new Vector3(position.x, height + Lift, position.y));
                        // UVs span the whole tile, so all 36 squares of a tile show one image: the
                        // corner at centre + (1.275, 1.275) maps to (1, 1).
                        uvs.Add((position - centre) / (2f * HalfTile) + Vector2.one * 0.5f);
                    }

                    // Fan triangulation is sufficient for convex clipped tiles.
                    for (int i = 1; i + 1 < polygon.Count; ++i)
                    {
                        // A polygon with n corners gives n - 2 triangles, so a square clipped away
                        // to nothing adds none.
                        triangles.Add(first);
                        triangles.Add(first + i);
                        triangles.Add(first + i + 1);
                    }
                }
            }

            var mesh = _meshes[parity] = new Mesh { name = "LandProtectorGround" + parity };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // The UVs are rewritten every frame in Update.
            mesh.MarkDynamic();
            _baseUv[parity] = uvs;
            // The copy has the same length as the base, so Update can write each UV by index.
            _animatedUv[parity] = new List<Vector2>(uvs);
            var visual = new GameObject("GroundSeals" + parity);
            visual.transform.SetParent(transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = visual.AddComponent<MeshRenderer>();
            // A clear colour keeps the seal invisible until Update sets the alpha.
            var material = _materials[parity] = new Material(shader)
            {
                name = "LandProtectorSeal" + parity,
                mainTexture = texture,
                color = Color.clear
            };
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }
    }

    /// <summary>
    /// Cuts a convex polygon against each edge of a regular 96-sided polygon whose corners lie on
    /// the circle; it may return the same list, or an empty one.
    /// </summary>
    private static List<Vector2> Clip(List<Vector2> polygon, float radius)
    {
        // Tiles wholly inside the circle skip the polygon clipping below.
        float edgeRadius = radius * Mathf.Cos(Mathf.PI / RimSegments);
        bool inside = true;
        foreach (Vector2 position in polygon)
            if (position.sqrMagnitude > edgeRadius * edgeRadius) { inside = false; break; }
        // Both shapes are convex, so when every corner lies within the apothem the whole polygon
        // does and needs no cuts.
        if (inside) return polygon;

        // The circle is approximated by many small planar cuts.
        for (int side = 0; side < RimSegments && polygon.Count > 0; ++side)
        {
            float angle = (side + 0.5f) * 2f * Mathf.PI / RimSegments;
            Vector2 normal = new(Mathf.Cos(angle), Mathf.Sin(angle));
            bool within = true;
            foreach (Vector2 position in polygon)
                if (Vector2.Dot(position, normal) > edgeRadius) { within = false; break; }
            // Edges that every corner already lies inside are skipped.
            if (within) continue;

            var clipped = new List<Vector2>();
            // Starting from the last corner makes the closing edge the first one tested.
            Vector2 previous = polygon[polygon.Count - 1];
            float previousDistance = Vector2.Dot(previous, normal) - edgeRadius;
            foreach (Vector2 position in polygon)
            {
                float distance = Vector2.Dot(position, normal) - edgeRadius;
                if ((distance <= 0f) != (previousDistance <= 0f))
                    clipped.Add(Vector2.Lerp(previous, position, previousDistance / (previousDistance - distance)));
                if (distance <= 0f) clipped.Add(position);
                previous = position;
                previousDistance = distance;
            }
            // The loop ends early once a cut leaves no corners.
            polygon = clipped;
        }

        return polygon;
    }

    private float Floor(Vector2 position)
    {
        // The ray starts 2 units above the point and runs 6 units down, so it reaches 4 units
        // below this object's height.
        int count = Physics.RaycastNonAlloc(transform.position + new Vector3(position.x, 0f, position.y) + Vector3.up * 2f, Vector3.down, _floorHits, 6f, FloorMask, QueryTriggerInteraction.Ignore);
        float relative = 0f;
        float distance = float.MaxValue;
        for (int i = 0; i < count; ++i)
        {
            RaycastHit hit = _floorHits[i];
            float candidate = hit.point.y - transform.position.y;
            // Hits on surfaces steeper than a normal y of 0.35 are ignored, and of the rest the
            // hit nearest this object's height wins: hits at +1.2 and -0.3 give -0.3. With no hit
            // the height stays 0.
            if (hit.normal.y < 0.35f || Mathf.Abs(candidate) >= distance) continue;
            distance = Mathf.Abs(candidate);
            relative = candidate;
        }

        return relative;
    }

    private void Update()
    {
        float age = Time.time - _born;
        // Eases in over 0.35 s, falls linearly over the last 0.65 s before
        // LandProtectorField.Seconds, and peaks at 0.7. At age 0.175 s the fade-in is 0.5, giving
        // an alpha of 0.35.
        float opacity = Mathf.SmoothStep(0f, 1f, age / 0.35f) * Mathf.Clamp01((LandProtectorField.Seconds - age) / 0.65f) * 0.7f;
        for (int parity = 0; parity < 2; ++parity)
        {
            Material material = _materials[parity];
            if (!material) continue;
            // Scale swings between 0.75/0.85 (about 0.88) and 1, and adding π for parity 1 puts
            // the two meshes in opposite phase.
            float scale = (0.8f + 0.05f * Mathf.Sin(age / 1.6964601f + parity * Mathf.PI)) / 0.85f;
            List<Vector2> baseUvs = _baseUv[parity];
            List<Vector2> animated = _animatedUv[parity];
            // At scale 0.88 the offsets from a tile's centre grow by about 13%, so the texture
            // appears smaller about that centre.
            for (int i = 0; i < baseUvs.Count; ++i) animated[i] = (baseUvs[i] - Vector2.one * 0.5f) / scale + Vector2.one * 0.5f;
            _meshes[parity].SetUVs(0, animated);
            material.color = new Color(1f, 1f, 1f, opacity);
        }
    }

    private void OnDestroy()
    {
        // Meshes and materials made with new are not freed with the GameObject, so they are
        // destroyed here.
        foreach (Mesh mesh in _meshes)
            if (mesh) Destroy(mesh);
        foreach (Material material in _materials)
            if (material) Destroy(material);
    }
}
