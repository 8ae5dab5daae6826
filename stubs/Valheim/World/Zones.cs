// Stand-in for Valheim's world (ZoneSystem, GlobalKeys, WorldGenerator, Heightmap, Location, TerrainModifier, ClutterSystem, InstanceRenderer) and SoftReferenceableAssets: a flat world, kept keys and locations, nothing generated or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;

/// <summary>
/// Locations are only bookkept until the player comes near. On Start, each enabled ZoneLocation is
/// dropped up to m_quantity times, with at most 10000 tries, at random points within ±10000 m drawn
/// from the world seed; a point counts only if its zone holds no location yet and its biome
/// matches. Each Update marks the player's zone and its neighbours within m_activeArea as
/// generated, and the first marking spawns the zone's registered location. Its active ZNetView
/// children are cloned on their own (not in Client mode) and hidden while the rest of the prefab is
/// cloned under a LocationProxy stamped with the location's hash, then shown again. Zones are 64 m
/// cells centred on multiples of 64, so (40, 0, -20) lies in zone (1, 0). Global keys are stored
/// lower-cased, and any text after the first space becomes the key's value.
/// </summary>
public enum GlobalKeys
{
    PlayerDamage,
    EnemyDamage,
    WorldLevel,
    EventRate,
    ResourceRate,
    DungeonBuild = 28,
    NoTeleport,
    NoCorpseRun,
    KeepInventory,
    KeepItems,
    defeated_bonemass = 38,
    defeated_gdking,
    defeated_goblinking,
    defeated_dragon,
    defeated_eikthyr,
    defeated_queen,
    defeated_fader
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius = 10f;

        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    public float m_waterLevel = 30f;
    public int m_solidRayMask;
    public int m_activeArea = 1;
    public Action GenerateLocationsCompleted;

    private void Awake() => instance = this;

    // Every world here is new: its locations are generated once it has loaded.
    private void Start() => GenerateLocations();

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    public bool IsZoneLoaded(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!Player.m_localPlayer)
            return;
        Vector2s center = GetZone(Player.m_localPlayer.transform.position);
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
            {
                var zone = new Vector2s(x, y);
                if (m_generatedZones.Add(zone))
                    PlaceLocations(zone, GetZonePos(zone), null, null, SpawnMode.Full, new List<GameObject>());
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out LocationInstance li) || li.m_placed)
            return;
        SpawnLocation(li.m_location, 0, li.m_position, Quaternion.identity, mode, spawnedObjects, false);
        li.m_placed = true;
        m_locationInstances[zoneID] = li;
    }

    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);

    public ZoneLocation GetLocation(int hash) => m_locations.Find(l => l.Hash == hash);

    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated) =>
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };

    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool isPlacedBefore)
    {
        location.m_prefab.Load();
        GameObject asset = location.m_prefab.Asset;
        List<GameObject> views = asset.GetComponentsInChildren<ZNetView>(true).Select(v => v.gameObject)
            .Where(v => v != asset && v.activeSelf).ToList();
        asset.transform.SetPositionAndRotation(pos, rot);
        foreach (GameObject view in views)
        {
            if (mode != SpawnMode.Client)
                Instantiate(view, view.transform.position, view.transform.rotation);
            view.SetActive(false);
        }
        GameObject proxy = Instantiate(ZNetScene.instance.GetPrefab("LocationProxy"), pos, rot);
        proxy.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_location, location.Hash);
        GameObject go = Instantiate(asset, pos, rot, proxy.transform);
        go.name = location.m_prefabName;
        views.ForEach(v => v.SetActive(true));
        return go;
    }

    // Each enabled location goes m_quantity times into free zones of its biome, drawn from the world's seed.
    public void GenerateLocations()
    {
        var rng = new System.Random(WorldGenerator.instance.GetSeed());
        foreach (ZoneLocation location in m_locations.Where(l => l.m_enable))
            for (int placed = 0, tries = 0; placed < location.m_quantity && tries < 10000; tries++)
            {
                var pos = new Vector3((float)rng.NextDouble() * 20000f - 10000f, 0f, (float)rng.NextDouble() * 20000f - 10000f);
                if (m_locationInstances.ContainsKey(GetZone(pos)) || location.m_biome != 0 && (WorldGenerator.instance.GetBiome(pos) & location.m_biome) == 0)
                    continue;
                pos.y = GetGroundHeight(pos);
                RegisterLocation(location, pos, false);
                placed++;
            }
        GenerateLocationsCompleted?.Invoke();
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return IsZoneLoaded(p);
    }

    public float GetSolidHeight(Vector3 p) => GetGroundHeight(p);

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) => GetGroundHeight(p, out height);

    public bool FindFloor(Vector3 p, out float height) => GetGroundHeight(p, out height);

    private static string Key(string name) => name.ToLower();

    public bool GetGlobalKey(string name) => m_globalKeysValues.ContainsKey(Key(name));

    public bool GetGlobalKey(string name, out string value) => m_globalKeysValues.TryGetValue(Key(name), out value);

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public void SetGlobalKey(string name)
    {
        string line = Key(name).Trim();
        int space = line.IndexOf(' ');
        m_globalKeysValues[space < 0 ? line : line.Substring(0, space)] = space < 0 ? "" : line.Substring(space + 1);
    }

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    public void RemoveGlobalKey(string name) => m_globalKeysValues.Remove(Key(name).Split(' ')[0]);

    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());

    public List<string> GetGlobalKeys() => m_globalKeysValues.Keys.ToList();
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly int m_seed;

    public WorldGenerator(int seed)
    {
        m_seed = seed;
        instance = this;
    }

    public int GetSeed() => m_seed;

    public float GetHeight(float wx, float wy) => GetBiome(wx, wy) == Heightmap.Biome.Ocean ? 20f : 32f;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        if (d > 10000f)
            return Heightmap.Biome.Ocean;
        if (d > 6000f)
            return wy > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        Heightmap.Biome[] rings =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands
        };
        return rings[Mathf.Min((int)(d / 1000f), rings.Length - 1)];
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    public static float GetHeight(Vector3 worldPos) => WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z);
}

public class Location : MonoBehaviour
{
    public static List<Location> m_allLocations = new List<Location>();
    public bool m_hasInterior;
    public float m_interiorRadius = 20f;
    public float m_exteriorRadius = 20f;
    public string m_interiorEnvironment = "";
    public GameObject m_interiorPrefab;
    public bool m_noBuild = true;
    public bool m_clearArea = true;
    public string m_discoverLabel = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_allLocations.Add(this);

    private void OnDestroy() => m_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        m_allLocations.Any(l => l && l.m_noBuild && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius);
}

public class TerrainModifier : MonoBehaviour
{
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public bool m_paintCleared = true;
}

public class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public GameObject m_prefab;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();

    private void Awake() => instance = this;
}

public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public Vector3 m_scale = Vector3.one;
    public bool m_frustumCull = true;
    public bool m_useLod;
    public UnityEngine.Rendering.ShadowCastingMode m_shadowCasting;
    public int m_instanceCount;
    private readonly List<Matrix4x4> m_instances = new List<Matrix4x4>();

    public void AddInstance(Vector3 pos, Quaternion rot, float scale)
    {
        m_instances.Add(Matrix4x4.TRS(pos, rot, m_scale * scale));
        m_instanceCount = m_instances.Count;
    }
}

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public int m_value;

        public AssetID(int value) => m_value = value;

        public bool IsValid => m_value != 0;

        public bool Equals(AssetID other) => m_value == other.m_value;

        public override bool Equals(object obj) => obj is AssetID other && Equals(other);

        public override int GetHashCode() => m_value;
    }

    public static class Runtime
    {
        private static readonly Dictionary<string, AssetID> m_paths = new Dictionary<string, AssetID>();
        private static readonly Dictionary<AssetID, UnityEngine.Object> m_assets = new Dictionary<AssetID, UnityEngine.Object>();

        public static Dictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID() => new Dictionary<string, AssetID>(m_paths);

        public static AssetID AddAsset(string path, UnityEngine.Object asset)
        {
            var id = new AssetID(m_assets.Count + 1);
            m_paths[path] = id;
            m_assets[id] = asset;
            return id;
        }

        public static UnityEngine.Object GetAsset(AssetID id) => m_assets.TryGetValue(id, out UnityEngine.Object asset) ? asset : null;
    }

    [Serializable]
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        private T m_asset;

        public SoftReference(AssetID assetID)
        {
            m_assetID = assetID;
            m_asset = null;
        }

        public bool IsValid => m_assetID.IsValid && Runtime.GetAsset(m_assetID) != null;

        public bool IsLoaded => m_asset != null;

        public T Asset => m_asset;

        public void Load() => m_asset = Runtime.GetAsset(m_assetID) as T;

        public void Release() => m_asset = null;
    }
}
