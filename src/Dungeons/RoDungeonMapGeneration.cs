/*
 * Adjusts how dungeon interiors look. A postfix on Location.Awake moves the dungeon's environment
 * zones onto the location. Two patches on EnvMan.SetEnv act while the local player is inside a
 * dungeon found by RoDungeonState.Of: one pins the sky to noon or midnight, the other thins the
 * fog and stops weather particles. The night patch's prefix passes the real day fraction to its
 * postfix through __state so it can be put back. RoDungeonGrass scatters instanced grass onto the
 * floors once at Start, and RoDungeonSky switches floor renderers on and off by the player's
 * height.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RagnarokJobs.Dungeons;

/// <summary>Centres and sizes a dungeon's interior environment zones on the location,
/// and for open-sky dungeons hides their exterior box.</summary>
[HarmonyPatch(typeof(Location), nameof(Location.Awake))]
internal static class RoDungeonInteriorBox
{
    private static void Postfix(Location __instance)
    {
        // Only locations whose prefab name has a DungeonDefs entry are changed; any other location
        // returns at once.
        if (__instance == null || DungeonDefs.Find(Utils.GetPrefabName(__instance.gameObject)) == null)
        {
            return;
        }

        foreach (EnvZone zone in __instance.GetComponentsInChildren<EnvZone>(true))
        {
            // Only zones at a height of 3000 or more are moved; lower zones keep their place and
            // size.
            if (zone.transform.position.y < 3000f)
            {
                continue;
            }

            Vector3 lair = __instance.transform.position;
            // The zone keeps its own height and takes the location's x and z, so a lair at (120,
            // 40, -300) and a zone at y 5000 give a zone at (120, 5000, -300).
            zone.transform.position = new Vector3(lair.x, zone.transform.position.y, lair.z);
            zone.transform.localScale = new Vector3(260f, 500f, 260f);
            if (!DungeonDefs.Find(Utils.GetPrefabName(__instance.gameObject)).OpenSky)
            {
                continue;
            }
            // Passing true also reaches inactive children, so every renderer under the zone is
            // switched off.
            zone.m_exteriorMesh = null;
            foreach (Renderer r in zone.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
        }
    }
}

/// <summary>
/// Plants the game's own clutter grass on a dungeon's floors. Each patch holds the
/// local x, y, z of its centre and in w the kind of grass from <see cref="Kinds"/>;
/// the tufts are dropped onto solid ground below them.
/// </summary>
internal sealed class RoDungeonGrass : MonoBehaviour
{
    /// <summary>
    /// Instance cap per renderer; once the current one holds this many, a new child renderer is
    /// made.
    /// </summary>
    private const int Batch = 1000;

    private static readonly string[] Kinds = { "instanced_meadows_grass", "instanced_vass" };

    public Vector4[] m_patches;

    private void Start()
    {
        if (m_patches == null || ClutterSystem.instance == null)
        {
            return;
        }
        // Brings colliders up to date with moved transforms so the raycasts below hit them.
        Physics.SyncTransforms();
        int mask = LayerMask.GetMask("static_solid");
        for (int kind = 0; kind < Kinds.Length; kind++)
        {
            InstanceRenderer source = Source(Kinds[kind]);
            if (source == null)
            {
                continue;
            }
            InstanceRenderer target = null;
            foreach (Vector4 patch in m_patches)
            {
                // w is rounded, so 0.4 counts as kind 0 and 0.6 as kind 1; a value that rounds
                // outside 0 to 1 matches no kind and is never planted.
                if (Mathf.RoundToInt(patch.w) != kind)
                {
                    continue;
                }
                // The seed comes from the patch's x and z: x 10, z 2 gives |1310 + 34| = 1344. It
                // fixes the angles, sizes and turns, so a patch looks the same on every load.
                int seed = Mathf.Abs(Mathf.RoundToInt(patch.x * 131f + patch.z * 17f));
                int count = kind == 0 ? 16 : 9;
                float spread = kind == 0 ? 2.2f : 1f;
                for (int k = 0; k < count; k++)
                {
                    float angle = (seed + k * 137.5f) * Mathf.Deg2Rad;
                    // Each tuft turns 137.5° further and moves out by the square root of its
                    // share, so tuft 0 of 16 lies 2.2·√(0.5/16) ≈ 0.39 m from the centre and tuft
                    // 15 about 2.13 m.
                    float distance = spread * Mathf.Sqrt((k + 0.5f) / count);
                    Vector3 from = transform.TransformPoint(new Vector3(
                        patch.x + Mathf.Cos(angle) * distance,
                        patch.y + 2f,
                        patch.z + Mathf.Sin(angle) * distance));
                    // The ray starts 2 m above the patch and runs 4 m, so a tuft lands only on
                    // static_solid ground within 2 m above or below the patch height.
                    if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 4f, mask))
                    {
                        continue;
                    }
                    // Renderers are only made after a hit, so a kind with no ground under it
                    // creates no child.
                    if (target == null || target.m_instanceCount >= Batch)
                    {
                        target = Renderer(source, kind);
                    }
                    // Size is the base (1 or 1.3) times 0.8 to 1.12 in steps of 0.08; seed 1344
                    // and k 0 give 1344 % 5 = 4, so 1.12.
                    float scale = (kind == 0 ? 1f : 1.3f) * (0.8f + (seed + k) % 5 * 0.08f);
                    target.AddInstance(hit.point - Vector3.up * 0.05f, Quaternion.Euler(0f, (seed + k * 71) % 360, 0f), scale);
                }
            }
        }
    }

    /// <summary>
    /// The new child copies mesh, material, scale and shadow mode from the clutter source, with
    /// frustum culling on and LOD off.
    /// </summary>
    private InstanceRenderer Renderer(InstanceRenderer source, int kind)
    {
        var holder = new GameObject("Grass" + kind);
        holder.transform.SetParent(transform, false);
        InstanceRenderer renderer = holder.AddComponent<InstanceRenderer>();
        renderer.m_mesh = source.m_mesh;
        renderer.m_material = source.m_material;
        renderer.m_scale = source.m_scale;
        renderer.m_shadowCasting = source.m_shadowCasting;
        renderer.m_frustumCull = true;
        renderer.m_useLod = false;
        return renderer;
    }

    /// <summary>
    /// Returns the InstanceRenderer of the first clutter prefab with this name, or logs a warning
    /// and returns null so that kind is skipped.
    /// </summary>
    private static InstanceRenderer Source(string name)
    {
        foreach (ClutterSystem.Clutter clutter in ClutterSystem.instance.m_clutter)
        {
            if (clutter.m_prefab != null && clutter.m_prefab.name == name)
            {
                return clutter.m_prefab.GetComponent<InstanceRenderer>();
            }
        }
        Plugin.Log.LogWarning($"Dungeons: no clutter {name} for the grass");
        return null;
    }
}

/// <summary>
/// Shows only the floor the local player is on: every child named "Level…" is a floor,
/// and one whose height lies within <see cref="Half"/> metres of the player is shown
/// while the renderers of all the others are switched off.
/// </summary>
public class RoDungeonSky : MonoBehaviour
{
    private const float Half = 50f;
    private float _next;
    /// <summary>
    /// Heights and renderers are read once at Start; floors added later are not tracked.
    /// </summary>
    private readonly List<(float level, Renderer[] renderers)> _levels = new();
    /// <summary>
    /// -1 matches no index, so the first floor found is always applied.
    /// </summary>
    private int _shown = -1;

    private void Start()
    {
        foreach (Transform level in transform)
        {
            if (!level.name.StartsWith("Level"))
            {
                continue;
            }
            _levels.Add((level.position.y, level.GetComponentsInChildren<Renderer>(true)));
        }
    }

    private void Update()
    {
        if (Time.time < _next)
        {
            return;
        }
        _next = Time.time + 0.5f;
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        int level = -1;
        for (int i = 0; i < _levels.Count; i++)
        {
            // When several floors lie within 50 m, the last in child order wins: floors at 0 and
            // 80 with the player at 45 both match, and the one at 80 is shown.
            if (Mathf.Abs(player.transform.position.y - _levels[i].level) < Half)
            {
                level = i;
            }
        }

        // With no floor near, the renderers are left as they were.
        if (level < 0 || level == _shown)
        {
            return;
        }
        _shown = level;
        for (int i = 0; i < _levels.Count; i++)
        {
            foreach (Renderer r in _levels[i].renderers)
            {
                // Skips renderers destroyed since Start.
                if (r != null)
                {
                    r.enabled = i == level;
                }
            }
        }
    }
}

/// <summary>Inside an open-sky dungeon the sky is held at noon or at midnight, as the
/// dungeon asks; the real day fraction is put back once the environment is set.</summary>
[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
internal static class RoDungeonNightPatch
{
    /// <summary>
    /// Returns a definition only for an interior spot that has dungeon state and an open sky;
    /// otherwise null.
    /// </summary>
    private static DungeonDef Inside()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !player.InInterior())
        {
            return null;
        }
        RoDungeonState state = RoDungeonState.Of(player.transform.position);
        DungeonDef def = state?.Def;
        return def == null || !def.OpenSky ? null : def;
    }

    private static void Prefix(EnvMan __instance,
        ref float dayInt,
        ref float nightInt,
        ref float morningInt,
        ref float eveningInt,
        out float __state)
    {
        // The real fraction is saved even outside a dungeon, so the postfix restore changes
        // nothing there.
        __state = __instance.m_smoothDayFraction;
        DungeonDef def = Inside();
        if (def == null)
        {
            return;
        }
        bool noon = def.NoonSky;
        // 0.5 is noon and 0 midnight; the blend weights are set to match so only day or only night
        // counts.
        __instance.m_smoothDayFraction = noon ? 0.5f : 0f;
        morningInt = eveningInt = 0f;
        dayInt = noon ? 1f : 0f;
        nightInt = noon ? 0f : 1f;
    }

    private static void Postfix(EnvMan __instance, float __state)
    {
        __instance.m_smoothDayFraction = __state;
    }
}

/// <summary>Inside a dungeon the fog is thinned and the particle systems of the
/// current environment are stopped and cleared.</summary>
[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
internal static class RoDungeonHazePatch
{
    private const float Fog = 0.2f;

    /// <summary>
    /// Reads EnvMan's private m_currentPSystems.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnvMan, GameObject[]> Particles =
        AccessTools.FieldRefAccess<EnvMan, GameObject[]>("m_currentPSystems");

    private static void Postfix(EnvMan __instance)
    {
        Player player = Player.m_localPlayer;
        if (player == null || !player.InInterior() || RoDungeonState.Of(player.transform.position) == null)
        {
            return;
        }
        // Cuts the fog to a fifth of the density it holds at this point.
        RenderSettings.fogDensity *= Fog;
        GameObject[] systems = Particles(__instance);
        if (systems == null)
        {
            return;
        }
        foreach (GameObject system in systems)
        {
            if (system == null)
            {
                continue;
            }
            foreach (ParticleSystem particle in system.GetComponentsInChildren<ParticleSystem>())
            {
                ParticleSystem.EmissionModule emission = particle.emission;
                // Systems already off are skipped, so only emitting ones are stopped and cleared.
                if (!emission.enabled)
                {
                    continue;
                }
                emission.enabled = false;
                particle.Clear();
            }
        }
    }
}
