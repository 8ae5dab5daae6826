// Stand-in for Valheim's Humanoid: inventory, equipment slots, equipment status effects and attacks started
// from the current weapon; animation is not simulated (values only).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [System.Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;

    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public bool m_currentAttackIsSecondary;
    public float m_timeSinceLastAttack;
    public float m_attackDrawTime;
    public float m_lastCombatTimer = 99999f;
    public VisEquipment m_visEquipment;
    protected ItemDrop.ItemData.AnimationState m_animationState;
    private bool m_defaultItemsGiven;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected virtual void Start()
    {
        if (!IsPlayer() && !m_defaultItemsGiven)
        {
            GiveDefaultItems();
        }
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        m_timeSinceLastAttack += dt;
        m_lastCombatTimer += dt;
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone())
            {
                m_previousAttack = m_currentAttack;
                m_currentAttack = null;
            }
        }
        UpdateEquipment(dt);
    }

    public void GiveDefaultItems()
    {
        m_defaultItemsGiven = true;
        foreach (GameObject prefab in m_defaultItems ?? new GameObject[0])
        {
            GiveDefaultItem(prefab);
        }
        GiveRandom(m_randomWeapon);
        GiveRandom(m_randomArmor);
        GiveRandom(m_randomShield);
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            foreach (GameObject prefab in m_randomSets[Random.Range(0, m_randomSets.Length)].m_items)
            {
                GiveDefaultItem(prefab);
            }
        }
    }

    private void GiveRandom(GameObject[] prefabs)
    {
        if (prefabs != null && prefabs.Length > 0)
        {
            GiveDefaultItem(prefabs[Random.Range(0, prefabs.Length)]);
        }
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop.ItemData item = PickupPrefab(prefab, 0, false);
        if (item != null && (!item.IsWeapon() || GetCurrentWeapon() == null || GetCurrentWeapon() == m_unarmedWeapon?.m_itemData))
        {
            EquipItem(item, false);
        }
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0)
        {
            item.m_stack = stackSize;
        }
        if (!m_inventory.AddItem(item))
        {
            return null;
        }
        if (autoequip && item.IsEquipable())
        {
            EquipItem(item);
        }
        return item;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public VisEquipment GetVisEquipment() => m_visEquipment;
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    /// <summary>
    /// Always returns false in this stub, so a dodge never blocks StartAttack or EquipItem. In the
    /// game, this reports whether the character is in the middle of a dodge.
    /// </summary>
    public virtual bool InDodge() => false;
    /// <summary>
    /// Always returns false here, so StartAttack never refuses because of a minor action. The game
    /// reports whether such an action is in progress.
    /// </summary>
    public bool InMinorAction() => false;
    /// <summary>
    /// Always returns false here, so StartAttack turns down any new attack while one is still
    /// running. The game lets a new attack start when the current one has a chained follow-up
    /// queued.
    /// </summary>
    public bool HaveQueuedChain() => false;
    public bool CanMove() => !IsDead() && !IsStaggering();

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f)
        {
            return 0f;
        }
        float time = Mathf.Lerp(weapon.m_shared.m_attack.m_drawDurationMin, weapon.m_shared.m_attack.m_drawDurationMin * 0.2f,
            GetSkillFactor(weapon.m_shared.m_skillType));
        return time > 0f ? Mathf.Clamp01(m_attackDrawTime / time) : 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() && !HaveQueuedChain() || InDodge() || !CanMove() || IsKnockedBack() || IsStaggering() || InMinorAction())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || (secondaryAttack && string.IsNullOrEmpty(template.m_attackAnimation)))
        {
            return false;
        }
        if (m_currentAttack != null)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
        Attack attack = template.Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, GetAttackDrawPercentage()))
        {
            return false;
        }
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastCombatTimer = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemEquiped(ItemDrop.ItemData item) => IsEquipedSlot(item);

    private bool IsEquipedSlot(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem
        || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item))
        {
            return true;
        }
        if (item == null || !m_inventory.ContainsItem(item) || InAttack() || InDodge())
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                if (m_rightItem != null && m_rightItem.IsTwoHanded() || m_leftItem != null && m_leftItem.IsTwoHanded())
                {
                    UnequipItem(m_leftItem, false);
                }
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.IsTwoHanded())
                {
                    UnequipItem(m_rightItem, false);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, false);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = IsItemEquiped(item);
        SetupEquipment();
        if (triggerEquipEffects)
        {
            TriggerEquipEffect(item);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_hiddenRightItem == item)
        {
            m_hiddenRightItem = null;
        }
        if (m_hiddenLeftItem == item)
        {
            m_hiddenLeftItem = null;
        }
        if (!IsEquipedSlot(item))
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem })
        {
            UnequipItem(item, false);
        }
    }

    public void TriggerEquipEffect(ItemDrop.ItemData item)
    {
        if (m_nview && m_nview.IsValid())
        {
            item.m_shared.m_equipEffect?.Create(transform.position, Quaternion.identity);
        }
    }

    /// <summary>
    /// The animation argument is ignored, so the hand items are simply unequipped and remembered in
    /// the hidden slots. The game also triggers a holster animation when this flag is set.
    /// </summary>
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null))
        {
            return false;
        }
        ItemDrop.ItemData right = m_rightItem;
        ItemDrop.ItemData left = onlyRightHand ? null : m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        return true;
    }

    /// <summary>
    /// The animation argument is ignored here as well, so the hidden items are re-equipped with no
    /// draw animation, unlike the game.
    /// </summary>
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem;
        ItemDrop.ItemData left = onlyRightHand ? null : m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (!onlyRightHand)
        {
            m_hiddenLeftItem = null;
        }
        if (right != null)
        {
            EquipItem(right, false);
        }
        if (left != null)
        {
            EquipItem(left, false);
        }
    }

    public virtual void SetupEquipment()
    {
        if (m_visEquipment && (m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner()))
        {
            SetupVisEquipment(m_visEquipment, false);
        }
        if (m_nview && m_nview.GetZDO() != null)
        {
            UpdateEquipmentStatusEffects();
        }
        // As the game does: a tool with build pieces in the right hand puts its holder in place mode.
        SetPlaceMode(m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null);
        SetupAnimationState();
    }

    public virtual void SetPlaceMode(PieceTable buildPieces)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetRightItem(m_rightItem != null ? Name(m_rightItem) : "");
        visEq.SetLeftItem(m_leftItem != null ? Name(m_leftItem) : "", m_leftItem?.m_variant ?? 0);
        visEq.SetChestItem(m_chestItem != null ? Name(m_chestItem) : "");
        visEq.SetLegItem(m_legItem != null ? Name(m_legItem) : "");
        visEq.SetHelmetItem(m_helmetItem != null ? Name(m_helmetItem) : "");
        visEq.SetShoulderItem(m_shoulderItem != null ? Name(m_shoulderItem) : "", m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityItem(m_utilityItem != null ? Name(m_utilityItem) : "");
        visEq.SetTrinketItem(m_trinketItem != null ? Name(m_trinketItem) : "");
        if (!isRagdoll)
        {
            visEq.UpdateEquipmentVisuals();
        }
    }

    private static string Name(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupAnimationState()
    {
        ItemDrop.ItemData hand = m_leftItem ?? m_rightItem;
        SetAnimationState(hand != null ? hand.m_shared.m_animationState : ItemDrop.ItemData.AnimationState.Unarmed);
    }

    /// <summary>
    /// This stub only stores the state in a field. The game also passes the state on to the
    /// character's animator.
    /// </summary>
    public void SetAnimationState(ItemDrop.ItemData.AnimationState state) => m_animationState = state;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentStatusEffects()
    {
        var effects = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item == null)
            {
                continue;
            }
            if (item.m_shared.m_equipStatusEffect)
            {
                effects.Add(item.m_shared.m_equipStatusEffect);
            }
            if (item.m_shared.m_setStatusEffect && item.m_shared.m_setSize > 0 && GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize)
            {
                effects.Add(item.m_shared.m_setStatusEffect);
            }
        }
        foreach (StatusEffect se in m_equipmentStatusEffects)
        {
            if (!effects.Contains(se))
            {
                m_seman.RemoveStatusEffect(se.NameHash());
            }
        }
        foreach (StatusEffect se in effects)
        {
            if (!m_equipmentStatusEffects.Contains(se))
            {
                m_seman.AddStatusEffect(se);
            }
        }
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.UnionWith(effects);
    }

    private int GetSetCount(string setName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in new[] { m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null && item.m_shared.m_setName == setName)
            {
                count++;
            }
        }
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipment(float dt)
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem })
        {
            if (item != null && item.m_shared.m_useDurability && item.m_shared.m_durabilityDrain > 0f)
            {
                DrainEquipedItemDurability(item, dt);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability -= item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate;
        if (item.m_durability > 0f)
        {
            return;
        }
        item.m_durability = 0f;
        UnequipItem(item, false);
        if (item.m_shared.m_destroyBroken)
        {
            m_inventory.RemoveItem(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                weight += item.m_shared.m_weight;
            }
        }
        return weight;
    }

    public override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                mods.Apply(item.m_shared.m_damageModifiers);
            }
        }
    }

    /// <summary>
    /// This always returns false, so the caller never counts the hit as blocked, even after the
    /// damage has been scaled down. In the game, a successful block returns true and also brings
    /// parry and stagger handling. Because IsBlocking is always false in this stub, nothing past
    /// the first check runs unless a subclass overrides IsBlocking.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (!IsBlocking() || blocker == null || Vector3.Dot(hit.m_dir, transform.forward) > 0f)
        {
            return false;
        }
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        float total = hit.GetTotalDamage();
        hit.ApplyModifier(total > 0f ? Mathf.Clamp01((total - power) / total) : 0f);
        if (blocker.m_shared.m_useDurability)
        {
            blocker.m_durability -= Game.m_durabilityRate;
        }
        RaiseSkill(Skills.SkillType.Blocking);
        return false;
    }

    /// <summary>
    /// Always returns false in this stub. The game reports whether the character is currently
    /// holding a block.
    /// </summary>
    public virtual bool IsBlocking() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems = false)
    {
        if (allowAllItems)
        {
            return true;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.m_shared.m_teleportable)
            {
                return false;
            }
        }
        return true;
    }
}
