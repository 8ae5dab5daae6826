// Stand-in for Valheim's creature AI (BaseAI, MonsterAI, Tameable) and drops (CharacterDrop, DropTable):
// targets are picked by distance and faction, creatures walk straight at them and attack in range; no navmesh.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason
    {
        Damage,
        Building,
        Theif
    }

    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public bool m_randomFly;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public float m_chanceToTakeoff = 1f;
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();
    public bool m_aggravatable;
    public bool m_passiveAggresive;
    public Character m_character;
    public ZNetView m_nview;
    public Vector3 m_spawnPoint;
    protected bool m_alerted;
    protected Vector3 m_moveDir;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetVec3("spawnpoint", transform.position) : transform.position;
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    private void FixedUpdate()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_character && !m_character.IsDead())
        {
            UpdateAI(Time.fixedDeltaTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (m_moveDir != Vector3.zero)
        {
            // The transform itself moves by m_moveDir each fixed step, with no physics, ground
            // check or collision, while in the game the AI hands its move direction to the
            // character, which moves under physics.
            transform.position += m_moveDir * dt;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b)
        {
            return false;
        }
        string group = a.GetGroup();
        if (group.Length > 0 && group == b.GetGroup())
        {
            return false;
        }
        Character.Faction fa = a.GetFaction();
        Character.Faction fb = b.GetFaction();
        bool ta = a.IsTamed();
        bool tb = b.IsTamed();
        if (ta || tb)
        {
            if (ta && tb || ta && fb == Character.Faction.Players || tb && fa == Character.Faction.Players)
            {
                return false;
            }
            return true;
        }
        if (fa == fb)
        {
            return false;
        }
        if (fa == Character.Faction.Players || fb == Character.Faction.Players)
        {
            Character other = fa == Character.Faction.Players ? b : a;
            BaseAI ai = other.GetBaseAI();
            return other.GetFaction() != Character.Faction.Dverger || ai && ai.IsAggravated();
        }
        return fa == Character.Faction.Boss || fb == Character.Faction.Boss || fa == Character.Faction.PlayerSpawned || fb == Character.Faction.PlayerSpawned;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target) => CanSenseTarget(target, m_passiveAggresive);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target, bool passiveAggresive) => CanHearTarget(target) || CanSeeTarget(target);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHearTarget(Character target)
    {
        // The game hears a target within its hearing range only as far as the target's noise carries.
        if (!target || target is Player p && (p.InGhostMode() || p.InDebugFlyMode()))
        {
            return false;
        }
        float distance = Vector3.Distance(target.transform.position, transform.position);
        return distance <= m_hearRange && distance < target.GetNoiseRange();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target) => target && Vector3.Distance(target.GetCenterPoint(), transform.position) <= m_viewRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c.IsDead() || !IsEnemy(m_character, c) || !CanSenseTarget(c))
            {
                continue;
            }
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = c;
            }
        }
        return best;
    }

    public void StopMoving() => m_moveDir = Vector3.zero;

    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        if (delta.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        m_moveDir = delta.normalized * (run ? m_character.m_runSpeed : m_character.m_walkSpeed);
        LookAt(point);
        return false;
    }

    public void LookAt(Vector3 point)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir != Vector3.zero)
        {
            transform.rotation = Quaternion.LookRotation(dir);
        }
    }

    /// <summary>
    /// This is always true here, so every point counts as reachable, while the game asks its
    /// pathfinder for a route.
    /// </summary>
    public bool HavePath(Vector3 target) => true;

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    private void SetPatrolPoint(Vector3 point)
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("patrol", true);
            m_nview.GetZDO().Set("patrolPoint", point);
        }
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = Vector3.zero;
        if (!m_nview || !m_nview.IsValid() || !m_nview.GetZDO().GetBool("patrol"))
        {
            return false;
        }
        point = m_nview.GetZDO().GetVec3("patrolPoint", transform.position);
        return true;
    }

    public virtual bool HuntPlayer() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("huntplayer");
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public void Alert() => SetAlerted(true);
    public bool IsAggravatable() => m_aggravatable;
    public bool IsAggravated() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("aggravated");

    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        if (m_aggravatable && m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("aggravated", aggro);
        }
    }

    public static void AggravateAllInArea(Vector3 point, float radius, AggravatedReason reason)
    {
        foreach (BaseAI ai in s_instances.ToArray())
        {
            if (ai && ai.IsAggravatable() && Vector3.Distance(point, ai.transform.position) <= radius)
            {
                ai.SetAggravated(true, reason);
                ai.Alert();
            }
        }
    }
}

public class MonsterAI : BaseAI
{
    public float m_minAttackInterval;
    public bool m_circulateWhileCharging;
    public bool m_circulateWhileChargingFlying;
    public float m_circleTargetDistance = 10f;
    public float m_circleTargetInterval;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_fleeIfLowHealth;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    /// <summary>
    /// This list is kept but never read by this class, while in the game a monster walks to nearby
    /// items of these kinds and eats them.
    /// </summary>
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public float m_timeSinceAttacking;
    public float m_timeSinceSensedTargetCreature;
    public float m_updateTargetTimer;
    public Vector3 m_lastKnownTargetPos = Vector3.zero;
    public bool m_beenAtLastPos;
    private GameObject m_follow;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview && m_nview.GetZDO() != null)
        {
            m_nview.Register<Vector3, float, ZDOID>("RPC_OnNearProjectileHit", RPC_OnNearProjectileHit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_sleeping)
        {
            Character near = FindEnemy();
            if (!m_alerted && (!near || Vector3.Distance(near.transform.position, transform.position) > m_wakeupRange))
            {
                return true;
            }
            m_sleeping = false;
        }
        var humanoid = m_character as Humanoid;
        m_timeSinceAttacking += dt;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature)
        {
            ItemDrop.ItemData weapon = humanoid ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            if (!MoveTo(dt, m_targetCreature.transform.position, range, true))
            {
                return true;
            }
            LookAt(m_targetCreature.transform.position);
            float interval = Mathf.Max(m_minAttackInterval, weapon != null ? weapon.m_shared.m_aiAttackInterval : 2f);
            if (m_timeSinceAttacking >= interval && (canHearTarget || canSeeTarget))
            {
                DoAttack(m_targetCreature, false);
            }
        }
        else if (m_follow)
        {
            MoveTo(dt, m_follow.transform.position, 3f, true);
        }
        else
        {
            StopMoving();
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature)))
        {
            m_targetCreature = null;
        }
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = m_alerted ? 1f : 2f;
            Character enemy = FindEnemy();
            if (enemy)
            {
                m_targetCreature = enemy;
                m_targetStatic = null;
            }
        }
        canHearTarget = false;
        canSeeTarget = false;
        if (!m_targetCreature)
        {
            return false;
        }
        canHearTarget = CanHearTarget(m_targetCreature);
        canSeeTarget = CanSeeTarget(m_targetCreature);
        if (canHearTarget || canSeeTarget)
        {
            m_timeSinceSensedTargetCreature = 0f;
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_beenAtLastPos = false;
            SetAlerted(true);
            SetTargetInfo(m_targetCreature.GetZDOID());
        }
        else
        {
            m_timeSinceSensedTargetCreature += dt;
        }
        // The game gives up a target it has not sensed for 30 s, or (unless hunting a player) not hit for 60 s.
        if (m_timeSinceSensedTargetCreature > 30f || !(HuntPlayer() && m_targetCreature.IsPlayer()) && m_timeSinceAttacking > 60f)
        {
            SetAlerted(false);
            m_targetCreature = null;
            m_targetStatic = null;
            m_timeSinceAttacking = 0f;
            m_updateTargetTimer = 5f;
            SetTargetInfo(ZDOID.None);
        }
        return true;
    }

    public bool DoAttack(Character target, bool isFriend)
    {
        var humanoid = m_character as Humanoid;
        if (!humanoid || !humanoid.StartAttack(target, false))
        {
            return false;
        }
        m_timeSinceAttacking = 0f;
        return true;
    }

    public void SetTargetInfo(ZDOID targetID)
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("haveTargetHash", !targetID.IsNone());
        }
    }

    public override bool HuntPlayer() => m_enableHuntPlayer && base.HuntPlayer();

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attackerID)
    {
        SetAlerted(true);
        GameObject attacker = ZNetScene.instance ? ZNetScene.instance.FindInstance(attackerID) : null;
        Character c = attacker ? attacker.GetComponent<Character>() : null;
        if (c && IsEnemy(c))
        {
            m_targetCreature = c;
        }
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable;
    public MonsterAI m_monsterAI;
    private Character m_character;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    public void Tame()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_character && !m_character.IsTamed())
        {
            if (m_monsterAI)
            {
                m_monsterAI.MakeTame();
            }
            else
            {
                m_character.SetTamed(true);
            }
        }
    }

    public void Command(Humanoid user, bool message = true)
    {
        if (!m_commandable || !m_monsterAI || !m_character.IsTamed())
        {
            return;
        }
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        if (message && user is Player player)
        {
            player.Message(MessageHud.MessageType.Center, m_character.m_name + (follow ? " $hud_tamefollow" : " $hud_tamestay"));
        }
    }
}

/// <summary>
/// This component is empty here, while in the game it handles the breeding of tamed creatures.
/// </summary>
public class Procreation : MonoBehaviour
{
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    private void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character)
        {
            m_character.m_onDeath += OnDeath;
        }
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        DropItems(GenerateDropList(), m_character.GetCenterPoint() + m_spawnOffset, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || UnityEngine.Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (drop.m_onePerPlayer)
            {
                // The amount is capped at one here, while in the game a one-per-player drop is
                // given once for each player.
                amount = Mathf.Min(amount, 1);
            }
            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> kv in drops)
        {
            for (int i = 0; i < kv.Value; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                Instantiate(kv.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            }
        }
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        foreach (DropData drop in Pick(amount))
        {
            int stack = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            for (int i = 0; i < stack; i++)
            {
                list.Add(drop.m_item);
            }
        }
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (DropData drop in Pick(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1)))
        {
            ItemDrop itemDrop = drop.m_item ? drop.m_item.GetComponent<ItemDrop>() : null;
            if (itemDrop)
            {
                ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
                item.m_dropPrefab = drop.m_item;
                item.m_stack = Mathf.Max(1, UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1));
                list.Add(item);
            }
        }
        return list;
    }

    private List<DropData> Pick(int amount)
    {
        var picked = new List<DropData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance)
        {
            return picked;
        }
        var left = new List<DropData>(m_drops);
        for (int i = 0; i < amount && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in left)
            {
                total += d.m_weight;
            }
            float roll = UnityEngine.Random.Range(0f, total);
            DropData chosen = left[left.Count - 1];
            foreach (DropData d in left)
            {
                roll -= d.m_weight;
                if (roll <= 0f)
                {
                    chosen = d;
                    break;
                }
            }
            picked.Add(chosen);
            if (m_oneOfEach)
            {
                left.Remove(chosen);
            }
        }
        return picked;
    }
}

public class AnimalAI : BaseAI
{
    private Character m_fleeFrom;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        Character enemy = FindEnemy();
        if (enemy && Vector3.Distance(enemy.transform.position, transform.position) < 10f)
        {
            m_fleeFrom = enemy;
        }
        if (m_fleeFrom && !m_fleeFrom.IsDead())
        {
            MoveTo(dt, transform.position * 2f - m_fleeFrom.transform.position, 0f, true);
        }
        else
        {
            m_fleeFrom = null;
            StopMoving();
        }
        return true;
    }
}
