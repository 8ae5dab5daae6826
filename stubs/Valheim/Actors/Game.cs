// Stand-in for Valheim's Game: world settings (world level, durability and stamina rates), the player
// profile and its stats, and the kill RPC; nothing is drawn.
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;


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
