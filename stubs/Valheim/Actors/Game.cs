// Stand-in for Valheim's Game: world settings (world level, durability and stamina rates), the player
// profile and its stats, the kill RPC and the respawn after a death; nothing is drawn.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public static float m_resourceRate = 1f;

    private PlayerProfile m_playerProfile = new PlayerProfile("Stranger", 1L);

    private void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<string, int>("RPC_RegisterKill", RPC_RegisterKill);
        }
    }

    // The world is loaded and the plug-ins with it: the player spawns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => _RequestRespawn();

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void RequestRespawn(float delay, bool afterDeath = false) => Invoke(nameof(_RequestRespawn), delay);

    // A dead player's data goes to the profile, and a new player rises at the bed (or the home point) with it.
    private void _RequestRespawn()
    {
        Player dead = Player.m_localPlayer;
        if (dead && !dead.IsDead())
        {
            return;
        }
        if (dead)
        {
            m_playerProfile.SavePlayerData(dead);
            ZNetScene.instance.Destroy(dead.gameObject);
        }
        Vector3 point = m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : m_playerProfile.GetHomePoint();
        point.y = ZoneSystem.instance.GetGroundHeight(point);
        SpawnPlayer(point);
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity);
        go.name = "Player";
        Player.m_localPlayer = go.GetComponent<Player>();
        m_playerProfile.LoadPlayerData(Player.m_localPlayer);
        return Player.m_localPlayer;
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerProfile.m_playerStats.TryGetValue(stat, out float value);
        m_playerProfile.m_playerStats[stat] = value + amount;
    }

    public int ScaleDrops(ItemDrop.ItemData item, int amount) =>
        item.m_shared.m_maxStackSize > 1 ? Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate)) : amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RegisterKill(long sender, string enemyName, int bossNumber)
    {
        IncrementPlayerStat(PlayerStatType.EnemyKills);
    }
}
