// Stand-in for Valheim's small shared types (Vector2i, Vector2s, Utils, PlayerProfile, PlayerController):
// plain values and look-ups.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 65537 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public static implicit operator Vector2s(Vector2i v) => new Vector2s(v.x, v.y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => x * 65537 ^ y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public static implicit operator Vector2i(Vector2s v) => new Vector2i(v.x, v.y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class Utils
{
    public enum IterativeSearchType
    {
        Invalid,
        BreadthFirst,
        DepthFirst
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cut >= 0)
        {
            name = name.Substring(0, cut);
        }
        cut = name.IndexOf(' ');
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.Invalid)
    {
        var queue = new List<Transform> { aParent };
        while (queue.Count > 0)
        {
            Transform t;
            if (searchType == IterativeSearchType.DepthFirst)
            {
                t = queue[queue.Count - 1];
                queue.RemoveAt(queue.Count - 1);
            }
            else
            {
                t = queue[0];
                queue.RemoveAt(0);
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.name == aName)
                {
                    return child;
                }
                queue.Add(child);
            }
        }
        return null;
    }

    public static Camera GetMainCamera() => Camera.main;

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 position) => camera.WorldToScreenPoint(position);

    public static void RemoveFromLodgroup(LODGroup lodGroup, GameObject gameObject)
    {
        LOD[] lods = lodGroup.GetLODs();
        Renderer[] mine = gameObject.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < lods.Length; i++)
        {
            lods[i].renderers = Array.FindAll(lods[i].renderers, r => Array.IndexOf(mine, r) < 0);
        }
        lodGroup.SetLODs(lods);
    }
}

public enum PlayerStatType
{
    Deaths,
    EnemyHits,
    PlayerHits,
    EnemyKills,
    PlayerKills
}

public class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;
    /// <summary>
    /// This stub has no setters for the home point or the custom spawn point, so GetHomePoint
    /// always returns the origin and HaveCustomSpawnPoint is always false; Valheim's PlayerProfile
    /// lets both be set.
    /// </summary>
    private Vector3 m_homePoint;
    private Vector3? m_customSpawnPoint;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(string name, long id)
    {
        m_playerName = name;
        m_playerID = id;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Vector3 GetHomePoint() => m_homePoint;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;

    private byte[] m_playerData;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null)
            player.Load(new ZPackage(m_playerData));
    }
}

public class PlayerController : MonoBehaviour
{
    public static bool m_invertCameraX;
    public static float m_takeInputDelay;

    public static void SetTakeInputDelay(float delayInSeconds) => m_takeInputDelay = Mathf.Max(m_takeInputDelay, delayInSeconds);
}
