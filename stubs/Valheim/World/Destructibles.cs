// Stand-in for Valheim's breakable world objects and spawners (TreeBase, TreeLog, MineRock, MineRock5, Destructible, CreatureSpawner, SpawnSystem, SpawnSystemList): health is kept and spent, spawns are made, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Lets world objects take hits and break. Each Damage call runs its RPC handler locally. Spend
/// applies resistances, plays the hit effect and writes the lowered health to the ZDO, or to the
/// field when there is no valid view. At zero or below, Break plays the destroyed effect, drops
/// items, spawns the follow-up object and removes the object. CreatureSpawner checks every two
/// seconds whether its linked creature is gone, the respawn time has passed and the local player is
/// in range.
/// </summary>
public abstract class WorldDamageable : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_spawnWhenDestroyed;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    protected float Health() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    protected bool Spend(HitData hit)
    {
        hit.ApplyResistance(m_damages, out _);
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        float health = Health() - hit.GetTotalDamage();
        if (m_nview && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else
            m_health = health;
        return health <= 0f;
    }

    protected void Break(DropTable drops = null)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (drops != null)
            foreach (GameObject item in drops.GetDropList())
                Instantiate(item, transform.position + Vector3.up, Quaternion.identity);
        if (m_spawnWhenDestroyed)
            Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        if (m_nview && m_nview.IsValid())
            m_nview.Destroy();
        else
            Destroy(gameObject);
    }
}

public class TreeBase : WorldDamageable
{
    public GameObject m_logPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();

    /// <summary>
    /// The handler is called directly with this peer's id, unlike the game, which sends Damage as
    /// an RPC to the object's owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!Spend(hit))
            return;
        if (m_logPrefab)
            Instantiate(m_logPrefab, transform.position, transform.rotation);
        Break(m_dropWhenDestroyed);
    }
}

public class TreeLog : WorldDamageable
{
    public GameObject m_subLogPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (Spend(hit))
            Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null)
    {
        if (m_subLogPrefab)
            Instantiate(m_subLogPrefab, transform.position, transform.rotation);
        Break(m_dropWhenDestroyed);
    }
}

public class MineRock : WorldDamageable
{
    public DropTable m_dropItems = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Hit(ZNet.GetUID(), hit, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (Spend(hit))
            Break(m_dropItems);
    }
}

public class MineRock5 : WorldDamageable
{
    public DropTable m_dropItems = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (DamageArea(hitAreaIndex, hit))
            Break(m_dropItems);
    }

    /// <summary>
    /// The hit area index is ignored, so all areas share one health pool, unlike the game, which
    /// keeps separate health for each area.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit) => Spend(hit);
}

public class Destructible : WorldDamageable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (Spend(hit))
            Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit = null) => Break(GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed);
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public bool m_setPatrolSpawnPoint;
    public bool m_spawnAtDay = true;
    public bool m_spawnAtNight = true;
    public ZNetView m_nview;
    private float m_timer;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        m_timer -= Time.deltaTime;
        if (m_timer > 0f)
            return;
        m_timer = 2f;
        UpdateSpawner();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawner()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_creaturePrefab)
            return;
        ZDO zdo = m_nview.GetZDO();
        ZDOID spawned = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        // With no respawn time the spawner is one-shot: once it has spawned, it never spawns again.
        if (!spawned.IsNone() && (m_respawnTimeMinuts <= 0f || ZNetScene.instance.FindInstance(spawned)))
            return;
        double now = ZNet.instance.GetTimeSeconds();
        if (!spawned.IsNone() && now - zdo.GetLong("alive_time") < m_respawnTimeMinuts * 60f)
            return;
        if (!Player.m_localPlayer || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > m_triggerDistance)
            return;
        Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        ZNetView view = go.GetComponent<ZNetView>();
        Character character = go.GetComponent<Character>();
        // The level is drawn uniformly between min and max here, unlike the game, which raises it
        // step by step using a level-up chance.
        if (character && m_maxLevel > 1)
            character.SetLevel(UnityEngine.Random.Range(m_minLevel, m_maxLevel + 1));
        if (view && view.IsValid())
        {
            m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, view.GetZDO().m_uid);
            m_nview.GetZDO().Set("alive_time", (long)ZNet.instance.GetTimeSeconds());
        }
        return view;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public bool m_huntPlayer;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_instances.Add(this);

    private void OnDestroy() => m_instances.Remove(this);
}
