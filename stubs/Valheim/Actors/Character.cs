// Stand-in for Valheim's Character: health kept on the ZDO, damage runs Damage -> RPC_Damage -> ApplyDamage ->
// OnDeath as in the game; movement and animation are not simulated (values only).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps every live instance in a static list, adding it in Awake and removing it in OnDestroy, and
/// keeps health, max health, level and the tamed and PVP flags on the network view's ZDO whenever
/// that view is valid. A hit goes through Damage, which sends an RPC; the handler runs only on the
/// owner, screens and scales the hit, and then ApplyDamage lowers the health. OnDeath is not called
/// on the hit itself: CheckDeath starts it on the owner at the next fixed update that finds health
/// at zero or below.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();
    public static int s_characterLayerMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
    public static readonly int s_dead = "dead".GetStableHashCode();
    private static readonly int s_levelKey = "level".GetStableHashCode();
    private static readonly int s_maxHealthKey = "max_health".GetStableHashCode();
    private static readonly int s_tamedKey = "tamed".GetStableHashCode();
    private static readonly int s_pvpKey = "pvp".GetStableHashCode();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public string m_bossEvent = "";
    public bool m_flying;
    public float m_speed = 10f;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_health = 10f;
    public float m_staggerDamageFactor;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Transform m_eye;

    public ZNetView m_nview;
    public SEMan m_seman;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public CharacterAnimEvent m_animEvent;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public BaseAI m_baseAI;
    public GameObject m_visual;
    public HitData m_lastHit;
    public bool m_localPlayerHasHit;
    public float m_backstabTime = -99999f;
    public System.Action m_onDeath;
    public int m_level = 1;
    protected Vector3 m_pushForce;
    protected Vector3 m_currentVel;
    private float m_staggerDamage;
    private float m_staggerTimer;
    private bool m_died;
    private float m_noiseRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        Transform visual = transform.Find("Visual");
        m_visual = visual ? visual.gameObject : gameObject;
        m_animator = m_visual.GetComponentInChildren<Animator>();
        m_animEvent = m_visual.GetComponentInChildren<CharacterAnimEvent>();
        m_zanim = GetComponent<ZSyncAnimation>();
        if (!m_eye)
        {
            m_eye = Utils.FindChild(transform, "EyePos");
        }
        m_seman = new SEMan(this, m_nview);
        if (m_nview && m_nview.GetZDO() != null)
        {
            m_level = m_nview.GetZDO().GetInt(s_levelKey, m_level);
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
            if (m_nview.GetZDO().GetFloat(s_maxHealthKey, -1f) < 0f)
            {
                SetupMaxHealth();
            }
        }
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void FixedUpdate()
    {
        m_noiseRange = Mathf.Max(0f, m_noiseRange - Time.fixedDeltaTime * 4f);
        if (m_nview && m_nview.IsValid())
        {
            CustomFixedUpdate(Time.fixedDeltaTime);
        }
    }

    public virtual void CustomFixedUpdate(float dt)
    {
        m_staggerTimer -= dt;
        m_seman.Update(dt);
        if (m_pushForce != Vector3.zero)
        {
            transform.position += m_pushForce * dt;
            m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(dt * 5f));
            if (m_pushForce.magnitude < 0.05f)
            {
                m_pushForce = Vector3.zero;
            }
        }
        CheckDeath();
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
        {
            if (c && Vector3.Distance(c.transform.position, point) < radius)
            {
                characters.Add(c);
            }
        }
    }

    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool InInterior() => InInterior(transform.position);

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public GameObject GetVisual() => m_visual;
    public CapsuleCollider GetCollider() => m_collider;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;
    public virtual bool IsDead() => m_died;

    // How far the character is heard: the game's footsteps and blows raise it (only blows here) and it fades.
    public void AddNoise(float range) => m_noiseRange = Mathf.Max(m_noiseRange, range);
    public float GetNoiseRange() => m_noiseRange;
    public virtual bool IsTeleporting() => false;
    public virtual bool InCutscene() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsKnockedBack() => m_pushForce != Vector3.zero;
    public bool IsOnGround() => !m_flying;
    public bool IsSwimming() => false;
    public bool InWater() => false;
    public Vector3 GetVelocity() => m_body ? m_body.velocity : m_currentVel;
    public float GetHeight() => m_collider ? m_collider.height * transform.localScale.y : 2f;
    public float GetRadius() => m_collider ? m_collider.radius * transform.localScale.x : 0.5f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);
    public void TakeOff() => m_flying = true;
    public void Land() => m_flying = false;

    public void FreezeFrame(float duration)
    {
        if (m_animEvent)
        {
            m_animEvent.FreezeFrame(duration);
        }
    }

    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_tamedKey);

    public void SetTamed(bool tamed)
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(s_tamedKey, tamed);
        }
    }

    public bool IsPVPEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_pvpKey);

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(s_levelKey, m_level);
        }
        SetupMaxHealth();
    }

    public virtual void SetupMaxHealth() => SetMaxHealth(GetMaxHealthBase());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealthBase() => IsPlayer() ? m_health : m_health * m_level;

    public void SetMaxHealth(float health)
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        bool full = GetHealth() >= GetMaxHealth();
        m_nview.GetZDO().Set(s_maxHealthKey, health);
        if (full || GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    public float GetMaxHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_maxHealthKey, GetMaxHealthBase()) : GetMaxHealthBase();
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public float GetHealthPercentage() => GetHealth() / Mathf.Max(0.0001f, GetMaxHealth());

    public void SetHealth(float health)
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, Mathf.Min(health, GetMaxHealth())));
        }
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && m_nview && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Heal", hp, showText);
        }
    }

    private void RPC_Heal(long sender, float hp, bool showText)
    {
        if (IsDead())
        {
            return;
        }
        float before = GetHealth();
        SetHealth(before + hp);
        if (showText && GetHealth() > before && DamageText.instance)
        {
            DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), GetHealth() - before, IsPlayer());
        }
    }

    public virtual float GetMaxStamina() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual float GetStamina() => 0f;
    public virtual float GetEitr() => 0f;
    public virtual float GetBodyArmor() => 0f;
    public virtual float GetEquipmentMovementModifier() => 0f;
    public virtual Skills GetSkills() => null;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => Mathf.Pow(Random.Range(0.75f, 1f), 0.5f);

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        ApplyArmorDamageMods(ref mods);
        return mods;
    }

    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyLiquidResistance(ref float speed)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDebugFlying())
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (attacker && attacker == Player.m_localPlayer)
        {
            Game.instance?.IncrementPlayerStat(IsPlayer() ? PlayerStatType.PlayerHits : PlayerStatType.EnemyHits);
            m_localPlayerHasHit = true;
        }
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting() || InCutscene())
        {
            return;
        }
        if (hit.HaveAttacker() && attacker == null)
        {
            return;
        }
        if (hit.m_dodgeable && IsDodgeInvincible())
        {
            return;
        }
        if (IsPlayer() && !IsPVPEnabled() && attacker != null && attacker.IsPlayer() && !hit.m_ignorePVP)
        {
            return;
        }
        if (attacker is Player player)
        {
            ZDO zdo = m_nview.GetZDO();
            string key = ZDOVars.s_attackers + player.GetPlayerName();
            if (!zdo.GetBool(key))
            {
                zdo.Set(key, true);
                zdo.Set(ZDOVars.s_attackers, zdo.GetInt(ZDOVars.s_attackers) + 1);
            }
        }
        m_seman.OnDamaged(hit, attacker);
        if (m_baseAI != null && m_baseAI.IsAggravatable() && !m_baseAI.IsAggravated() && attacker && attacker.IsPlayer() && hit.GetTotalDamage() > 0f)
        {
            BaseAI.AggravateAllInArea(transform.position, 20f, BaseAI.AggravatedReason.Damage);
        }
        if (m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            m_backstabTime = Time.time;
            hit.ApplyModifier(hit.m_backstabBonus);
            m_backstabHitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        if (IsStaggering() && !IsPlayer())
        {
            hit.ApplyModifier(2f);
            m_critHitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        if (hit.m_blockable && BlockAttack(hit, attacker))
        {
            return;
        }
        ApplyPushback(hit);
        if (hit.m_statusEffectHash != 0)
        {
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        }
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        if (IsPlayer())
        {
            hit.ApplyArmor(GetBodyArmor());
            DamageArmorDurability(hit);
        }
        float poison = hit.m_damage.m_poison;
        hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true, mod);
        if (hit.m_damage.m_frost > 0f)
        {
            AddFrostDamage(hit.m_damage.m_frost, hit.m_variant);
        }
        if (poison > 0f)
        {
            AddPoisonDamage(poison);
        }
    }

    public virtual bool BlockAttack(HitData hit, Character attacker) => false;

    public virtual void DamageArmorDurability(HitData hit)
    {
    }

    public void AddFrostDamage(float damage, int variant = 0)
    {
        if (damage > 0f && !IsDead())
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectFrost, true, variant);
        }
    }

    public void AddPoisonDamage(float damage)
    {
        if (!IsDead() && m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true) is SE_Poison poison)
        {
            poison.AddDamage(damage);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDebugFlying() || IsDead() || IsTeleporting() || InCutscene())
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (showDamageText && (total > 0f || !IsPlayer()) && DamageText.instance)
        {
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer() || IsTamed());
        }
        if (total <= 0f)
        {
            return;
        }
        SetHealth(GetHealth() - total);
        float stagger = hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier;
        if (stagger > 0f)
        {
            AddStaggerDamage(stagger, hit.m_dir, hit);
        }
        if (triggerEffects && total > 2f)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        m_lastHit = hit;
    }

    private void CheckDeath()
    {
        if (!IsDead() && m_nview && m_nview.IsValid() && m_nview.IsOwner() && GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit = null)
    {
        if (m_staggerDamageFactor <= 0f && !IsPlayer())
        {
            return false;
        }
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * Mathf.Max(0.4f, m_staggerDamageFactor))
        {
            return false;
        }
        m_staggerDamage = 0f;
        Stagger(forceDirection);
        return true;
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        if (m_zanim)
        {
            m_zanim.SetTrigger("stagger");
        }
        if (this is Humanoid humanoid && humanoid.m_currentAttack != null)
        {
            humanoid.m_currentAttack.Stop();
        }
    }

    public void ApplyPushback(HitData hit) => ApplyPushback(hit.m_dir, hit.m_pushForce);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f || dir == Vector3.zero)
        {
            return;
        }
        float mass = m_body ? Mathf.Max(1f, m_body.mass) : 1f;
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        m_pushForce = flat.normalized * (pushForce / mass);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_died = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
        if (m_lastHit != null && m_lastHit.GetAttacker() is Player && ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_RegisterKill", m_name, m_boss ? 1 : 0);
        }
        if (ZNetScene.instance)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
