// Stand-in for Valheim's Attack, Projectile and Aoe: an attack triggers after a fixed wind-up (scaled by the
// animator speed), melee hits the characters in its arc, projectiles fly straight and hit characters near their
// path or the first solid collider on it, areas hit what is inside their radius. No physics or animation is
// simulated.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = 7
}

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    private const float TriggerTime = 0.4f;
    private const float Duration = 0.8f;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_speedFactor = 0.2f;
    public float m_attackHitNoise;
    public float m_damageMultiplier = 1f;
    public float m_damageMultiplierPerMissingHP;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public string m_attackOriginJoint = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public GameObject m_spawnOnTrigger;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public bool m_lowerDamagePerHit = true;
    public bool m_multiHit = true;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public DestructibleType m_specialHitType;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public bool m_destroyPreviousProjectile;
    public bool m_perBurstResourceUsage;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_reloadEitrDrain;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();

    [NonSerialized]
    public Humanoid m_character;
    [NonSerialized]
    public ItemDrop.ItemData m_weapon;
    [NonSerialized]
    public ItemDrop.ItemData m_ammoItem;
    [NonSerialized]
    public ZSyncAnimation m_zanim;
    [NonSerialized]
    public float m_time;
    [NonSerialized]
    public bool m_projectileAttackStarted;
    [NonSerialized]
    public int m_projectileBurstsFired;
    private Rigidbody m_body;
    private CharacterAnimEvent m_animEvent;
    private VisEquipment m_visEquipment;
    private float m_attackDrawPercentage;
    private float m_projectileFireTimer;
    private bool m_triggered;
    private bool m_attackDone;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// previousAttack and timeSinceLastAttack are ignored in this stub, and m_attackChainLevels and
    /// m_attackRandomAnimations are never read, so every attack plays m_attackAnimation as given
    /// and no combo chain ever advances; Valheim's Attack.Start uses the previous attack and the
    /// time since it to pick the next chain step, and adds a random animation variant.
    /// </summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        var player = character as Player;
        float stamina = GetAttackStamina();
        float eitr = m_attackEitr;
        if (player)
        {
            if (stamina > 0f && !player.HaveStamina(stamina + 0.1f))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_stamina");
                return false;
            }
            if (eitr > 0f && !player.HaveEitr(eitr + 0.1f))
            {
                player.Message(MessageHud.MessageType.Center, "$hud_eitrrequired");
                return false;
            }
        }
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && FindAmmo(character, weapon) == null)
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
            return false;
        }
        if (player)
        {
            player.UseStamina(stamina);
            player.UseEitr(eitr);
        }
        float health = m_attackHealth + character.GetHealth() * m_attackHealthPercentage / 100f;
        if (health > 0f)
        {
            character.SetHealth(Mathf.Max(1f, character.GetHealth() - health));
        }
        if (m_zanim && !string.IsNullOrEmpty(m_attackAnimation))
        {
            m_zanim.SetTrigger(m_attackAnimation);
        }
        m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        m_weapon.m_shared.m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        m_time = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        float skill = m_character ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
        return m_attackStamina - m_attackStamina * 0.33f * skill;
    }

    public float GetLevelDamageFactor() => 1f + Mathf.Max(0, m_character ? m_character.GetLevel() - 1 : 0) * 0.5f;

    public bool IsDone() => m_attackDone;

    public void Stop() => m_attackDone = true;

    public void Abort()
    {
        if (m_zanim)
        {
            m_zanim.SetTrigger("attack_abort");
        }
        m_attackDone = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        if (m_attackDone || !m_character)
        {
            return;
        }
        float speed = m_character.m_animator ? m_character.m_animator.speed : 1f;
        m_time += dt * speed;
        if (!m_triggered && m_time >= TriggerTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        if (m_projectileAttackStarted && m_projectileBurstsFired < m_projectileBursts)
        {
            m_projectileFireTimer -= dt;
            if (m_projectileFireTimer <= 0f)
            {
                m_projectileFireTimer = m_burstInterval;
                FireProjectileBurst();
                m_projectileBurstsFired++;
            }
        }
        if (m_time >= Duration && (!m_projectileAttackStarted || m_projectileBurstsFired >= m_projectileBursts))
        {
            m_attackDone = true;
        }
    }

    private void OnAttackTrigger()
    {
        m_triggerEffect?.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        m_weapon.m_shared.m_triggerEffect?.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                ProjectileAttackTriggered();
                break;
            default:
                DoNonAttack();
                break;
        }
        if (m_consumeItem && m_character.GetInventory().ContainsItem(m_weapon))
        {
            if (m_weapon.m_stack <= 1)
            {
                m_character.UnequipItem(m_weapon, false);
            }
            m_character.GetInventory().RemoveItem(m_weapon, 1);
        }
    }

    private HitData CreateHit(Vector3 point, Vector3 dir)
    {
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        var hit = new HitData
        {
            m_toolTier = (short)shared.m_toolTier,
            m_statusEffectHash = shared.m_attackStatusEffect && UnityEngine.Random.value < shared.m_attackStatusEffectChance ? shared.m_attackStatusEffect.NameHash() : 0,
            m_skillLevel = m_character.GetSkillLevel(shared.m_skillType),
            m_itemLevel = (short)m_weapon.m_quality,
            m_itemWorldLevel = (byte)m_weapon.m_worldLevel,
            m_pushForce = shared.m_attackForce * m_forceMultiplier,
            m_backstabBonus = shared.m_backstabBonus,
            m_staggerMultiplier = m_staggerMultiplier,
            m_dodgeable = shared.m_dodgeable,
            m_blockable = shared.m_blockable,
            m_skill = shared.m_skillType,
            m_damage = m_weapon.GetDamage(),
            m_point = point,
            m_dir = dir,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        if (m_ammoItem != null)
        {
            hit.m_damage.Add(m_ammoItem.GetDamage());
            hit.m_pushForce += m_ammoItem.m_shared.m_attackForce;
        }
        hit.SetAttacker(m_character);
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        if (m_damageMultiplier != 1f)
        {
            hitData.m_damage.Modify(m_damageMultiplier);
        }
        if (damageFactor != 1f)
        {
            hitData.m_damage.Modify(damageFactor);
        }
        hitData.m_damage.Modify(GetLevelDamageFactor());
        if (m_damageMultiplierPerMissingHP > 0f)
        {
            hitData.m_damage.Modify(1f + (1f - m_character.GetHealthPercentage()) * m_damageMultiplierPerMissingHP);
        }
        m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hitData);
    }

    private List<Character> FindTargets(Vector3 origin, float range, float angle)
    {
        var targets = new List<Character>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == m_character || c.IsDead() || (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, c)))
            {
                continue;
            }
            Vector3 delta = c.transform.position - origin;
            if (Mathf.Abs(delta.y) > range + c.GetHeight())
            {
                continue;
            }
            delta.y = 0f;
            if (delta.magnitude - c.GetRadius() > range || (delta.sqrMagnitude > 0.0001f && Vector3.Angle(m_character.transform.forward, delta) > angle / 2f))
            {
                continue;
            }
            targets.Add(c);
        }
        targets.Sort((a, b) => Vector3.Distance(a.transform.position, origin).CompareTo(Vector3.Distance(b.transform.position, origin)));
        if (!m_multiHit && targets.Count > 1)
        {
            targets.RemoveRange(1, targets.Count - 1);
        }
        return targets;
    }

    private void HitTargets(List<Character> targets)
    {
        float random = m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType);
        foreach (Character target in targets)
        {
            Vector3 dir = target.transform.position - m_character.transform.position;
            HitData hit = CreateHit(target.GetCenterPoint(), dir.sqrMagnitude > 0f ? dir.normalized : m_character.transform.forward);
            hit.m_hitCollider = target.GetCollider();
            hit.m_damage.Modify(random);
            if (m_lowerDamagePerHit && targets.Count > 1)
            {
                hit.m_damage.Modify(1f / targets.Count);
            }
            ModifyDamage(hit);
            target.Damage(hit);
            m_hitEffect?.Create(hit.m_point, Quaternion.identity);
            m_weapon.m_shared.m_hitEffect?.Create(hit.m_point, Quaternion.identity);
            if (m_spawnOnHit && UnityEngine.Random.value < m_spawnOnHitChance)
            {
                UnityEngine.Object.Instantiate(m_spawnOnHit, hit.m_point, Quaternion.identity);
            }
        }
        if (targets.Count > 0)
        {
            m_character.AddNoise(m_attackHitNoise);
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        // Only Character objects are found and hit in this stub, so trees, rocks and building
        // pieces inside the arc take no damage, and m_hitTerrain and m_specialHitType have no
        // effect; Valheim's melee attack also damages such destructible objects and can hit
        // terrain.
        HitTargets(FindTargets(m_character.transform.position, m_attackRange, m_attackAngle));
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer())
        {
            m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack()
    {
        // As the game does: a sphere of m_attackRayWidth, m_attackRange ahead and m_attackOffset to the right.
        Transform t = m_character.transform;
        HitTargets(FindTargets(t.position + t.forward * m_attackRange + t.right * m_attackOffset, m_attackRayWidth, 360f));
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer())
        {
            m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoNonAttack()
    {
        if (m_spawnOnTrigger)
        {
            GameObject go = UnityEngine.Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation);
            HitData hit = CreateHit(m_character.transform.position, m_character.transform.forward);
            ModifyDamage(hit);
            go.GetComponent<Projectile>()?.Setup(m_character, Vector3.zero, m_attackHitNoise, hit, m_weapon, null);
            go.GetComponent<Aoe>()?.Setup(m_character, Vector3.zero, m_attackHitNoise, hit, m_weapon, null);
        }
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer())
        {
            m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileAttackTriggered()
    {
        if (!UseAmmo(out m_ammoItem))
        {
            return;
        }
        m_projectileAttackStarted = true;
        m_projectileFireTimer = 0f;
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer())
        {
            m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        }
    }

    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            return null;
        }
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && character.GetInventory().ContainsItem(ammo) && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType)
        {
            return ammo;
        }
        return character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType))
        {
            return true;
        }
        ammoItem = FindAmmo(m_character, m_weapon);
        if (ammoItem == null)
        {
            (m_character as Player)?.Message(MessageHud.MessageType.Center, "$msg_outof " + m_weapon.m_shared.m_ammoType);
            return false;
        }
        ItemDrop.ItemData used = ammoItem.Clone();
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        ammoItem = used;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        GameObject prefab = m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (!prefab)
        {
            return;
        }
        Transform joint = !string.IsNullOrEmpty(m_attackOriginJoint) && m_character.GetVisual()
            ? Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint)
            : null;
        Vector3 origin = joint ? joint.position : m_character.transform.position + Vector3.up * m_attackHeight + m_character.transform.forward * m_attackOffset;
        Vector3 aim = AimDir(origin);
        float draw = m_bowDraw ? m_attackDrawPercentage : 1f;
        float velocity = Mathf.Lerp(m_projectileVelMin, m_projectileVel, draw);
        float accuracy = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, draw);
        float random = m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType);
        for (int i = 0; i < m_projectiles; i++)
        {
            Vector3 dir = Quaternion.Euler(UnityEngine.Random.Range(-accuracy, accuracy), UnityEngine.Random.Range(-accuracy, accuracy), 0f) * aim;
            GameObject go = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
            HitData hit = CreateHit(origin, dir);
            hit.m_ranged = true;
            hit.m_damage.Modify(random);
            ModifyDamage(hit);
            go.GetComponent<Projectile>()?.Setup(m_character, dir * velocity, m_attackHitNoise, hit, m_weapon, m_ammoItem);
            go.GetComponent<Aoe>()?.Setup(m_character, dir * velocity, m_attackHitNoise, hit, m_weapon, m_ammoItem);
        }
        m_burstEffect?.Create(origin, Quaternion.LookRotation(aim));
    }

    private Vector3 AimDir(Vector3 origin)
    {
        if (m_character is Player player)
        {
            // As the game does: the shot flies from its origin to what the crosshair is on (its attack mask: no drops).
            Transform cam = player == Player.m_localPlayer && GameCamera.instance ? GameCamera.instance.transform : null;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character",
                "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            foreach (RaycastHit hit in cam ? Physics.RaycastAll(cam.position, cam.forward, 100f, mask) : new RaycastHit[0])
            {
                if (!hit.collider.isTrigger && hit.collider.GetComponentInParent<Player>() != player && (hit.point - origin).sqrMagnitude > 0.01f)
                {
                    return (hit.point - origin).normalized;
                }
            }
            return player.GetLookDir();
        }
        Character target = m_character.GetBaseAI() is MonsterAI ai ? ai.m_targetCreature : null;
        Vector3 dir = target ? target.GetCenterPoint() - origin : m_character.transform.forward;
        return dir.sqrMagnitude > 0f ? dir.normalized : Vector3.forward;
    }
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_aoeSkipWearNTear;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public int m_statusEffectHash;
    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public EffectList m_spawnOnHitEffects = new EffectList();
    public bool m_spawnOnTtl;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public bool m_respawnItemOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public Skills.SkillType m_skill;
    public Character m_owner;
    public Vector3 m_vel = Vector3.zero;
    public ZNetView m_nview;
    public bool m_didHit;
    public HitData m_originalHitData;
    private static readonly int s_rayMaskSolids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
        "vehicle");

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_statusEffectHash == 0 && !string.IsNullOrEmpty(m_statusEffect))
        {
            m_statusEffectHash = m_statusEffect.GetStableHashCode();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null)
        {
            m_originalHitData = hitData;
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            if (hitData.m_statusEffectHash != 0)
            {
                m_statusEffectHash = hitData.m_statusEffectHash;
            }
            m_skill = hitData.m_skill;
        }
        if (m_respawnItemOnHit)
        {
            m_spawnItem = item;
        }
        if (velocity.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        // Water is never checked in this stub, so OnHit is only ever called here with water false
        // and m_hitWaterEffects never play during flight; Valheim's projectile stops at the water
        // surface and plays its water-hit effects there.
        if (!m_didHit)
        {
            Vector3 from = transform.position;
            m_vel += Vector3.down * (m_gravity * dt);
            Vector3 to = from + m_vel * dt;
            transform.position = to;
            if (m_vel.sqrMagnitude > 0f)
            {
                transform.rotation = Quaternion.LookRotation(m_vel);
            }
            // As the game does: the first solid (terrain, piece, rock) on the step stops it, unless a character is nearer.
            bool solid = Physics.SphereCast(from, m_rayRadius, to - from, out RaycastHit hit, (to - from).magnitude, s_rayMaskSolids,
                QueryTriggerInteraction.Ignore);
            Character target = FindTarget(from, solid ? hit.point : to);
            if (target)
            {
                OnHit(target.GetCollider(), target.GetCenterPoint(), false, -m_vel.normalized);
            }
            else if (solid)
            {
                transform.position = hit.point;
                OnHit(hit.collider, hit.point, false, hit.normal);
            }
        }
        bool flying = m_ttl > 0f;
        m_ttl -= dt;
        if (flying && m_ttl <= 0f)
        {
            if (m_spawnOnTtl && !m_didHit)
            {
                SpawnOnHit(null, null);
            }
            DestroyNow();
        }
    }

    private Character FindTarget(Vector3 from, Vector3 to)
    {
        Vector3 seg = to - from;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == m_owner || c.IsDead())
            {
                continue;
            }
            Vector3 p = c.GetCenterPoint();
            float t = seg.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - from, seg) / seg.sqrMagnitude) : 0f;
            if (Vector3.Distance(from + seg * t, p) <= m_rayRadius + Mathf.Max(c.GetRadius(), c.GetHeight() * 0.5f))
            {
                return c;
            }
        }
        return null;
    }

    private HitData MakeHit(Vector3 point, Collider collider)
    {
        HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
        hit.m_damage = m_damage;
        hit.m_pushForce = m_attackForce;
        hit.m_backstabBonus = m_backstabBonus;
        hit.m_ranged = true;
        hit.m_statusEffectHash = m_statusEffectHash;
        hit.m_skill = m_skill;
        hit.m_dodgeable = m_dodgeable;
        hit.m_blockable = m_blockable;
        hit.m_point = point;
        hit.m_dir = m_vel.sqrMagnitude > 0f ? m_vel.normalized : transform.forward;
        hit.m_hitCollider = collider;
        hit.m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_owner);
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        GameObject go = collider ? FindHitObject(collider) : null;
        m_didHit = true;
        // Only a Character on the hit object takes damage in this stub, so a projectile striking a
        // tree, rock or building piece just stops there, and m_aoeSkipWearNTear has no effect;
        // Valheim's projectile damages any destructible object it hits, including with its area
        // damage.
        Character target = go ? go.GetComponent<Character>() : null;
        if (target && target != m_owner)
        {
            target.Damage(MakeHit(hitPoint, collider));
        }
        if (m_aoe > 0f)
        {
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c && c != target && c != m_owner && !c.IsDead() && Vector3.Distance(c.GetCenterPoint(), hitPoint) <= m_aoe)
                {
                    c.Damage(MakeHit(c.GetCenterPoint(), c.GetCollider()));
                }
            }
        }
        (water ? m_hitWaterEffects : m_hitEffects)?.Create(hitPoint, Quaternion.identity);
        SpawnOnHit(go, collider);
        DestroyNow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject go, Collider collider)
    {
        Vector3 pos = transform.position;
        GameObject spawn = m_spawnOnHit && UnityEngine.Random.value <= m_spawnOnHitChance ? m_spawnOnHit
            : m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0 ? m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)] : null;
        if (spawn)
        {
            GameObject made = Instantiate(spawn, pos, transform.rotation);
            made.GetComponent<Projectile>()?.Setup(m_owner, Vector3.zero, 0f, m_originalHitData, null, null);
            made.GetComponent<Aoe>()?.Setup(m_owner, Vector3.zero, 0f, m_originalHitData, null, null);
        }
        if (m_spawnItem != null)
        {
            ItemDrop.DropItem(m_spawnItem, 1, pos, transform.rotation);
        }
        m_spawnOnHitEffects?.Create(pos, Quaternion.identity);
    }

    public static GameObject FindHitObject(Collider collider)
    {
        Character c = collider.GetComponentInParent<Character>();
        return c ? c.gameObject : collider.gameObject;
    }

    private void DestroyNow()
    {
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

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public int m_level;
    public int m_statusEffectHash;
    public int m_statusEffectIfBossHash;
    public int m_statusEffectIfPlayerHash;
    public bool m_useAttackSettings = true;
    public bool m_hitOwner;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval = 1f;
    public float m_attackForce;
    public Skills.SkillType m_skill;
    public EffectList m_hitEffects = new EffectList();
    private Character m_owner;
    private ZNetView m_nview;
    private float m_hitTimer;
    private readonly HashSet<Character> m_hitList = new HashSet<Character>();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (item != null)
        {
            m_level = item.m_quality;
        }
        if (m_useAttackSettings && hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_statusEffectHash = hitData.m_statusEffectHash;
            m_skill = hitData.m_skill;
        }
    }

    private void FixedUpdate()
    {
        if (m_nview && (!m_nview.IsValid() || !m_nview.IsOwner()))
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_hitTimer -= dt;
        if (m_hitTimer <= 0f)
        {
            m_hitTimer = m_hitInterval;
            CheckHits();
        }
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            if (ZNetScene.instance && m_nview)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    private void CheckHits()
    {
        // Only characters are hit in this stub; Valheim's Aoe can also damage props, trees and
        // building pieces inside its radius.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (!c || c.IsDead() || Vector3.Distance(c.GetCenterPoint(), transform.position) > m_radius
                || (c == m_owner ? !m_hitOwner : m_owner && !BaseAI.IsEnemy(m_owner, c))
                || (m_hitInterval <= 0f && !m_hitList.Add(c)))
            {
                continue;
            }
            var hit = new HitData
            {
                m_damage = m_damage,
                m_pushForce = m_attackForce,
                m_point = c.GetCenterPoint(),
                m_dir = (c.transform.position - transform.position).normalized,
                m_skill = m_skill,
                m_statusEffectHash = c.IsBoss() && m_statusEffectIfBossHash != 0 ? m_statusEffectIfBossHash
                    : c.IsPlayer() && m_statusEffectIfPlayerHash != 0 ? m_statusEffectIfPlayerHash : m_statusEffectHash,
                m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
            };
            if (m_level > 1)
            {
                hit.m_damage.Add(m_damagePerLevel, m_level - 1);
            }
            hit.SetAttacker(m_owner);
            c.Damage(hit);
            m_hitEffects?.Create(hit.m_point, Quaternion.identity);
        }
    }
}
