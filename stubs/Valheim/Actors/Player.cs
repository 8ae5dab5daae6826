// Stand-in for Valheim's Player: foods set max health/stamina/eitr, stamina and eitr regenerate, input read
// through ZInput drives SetControls and attacks (the forward key walks him where he looks), teleports finish
// after a short wait; nothing is drawn.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public static readonly FieldInfo[] s_equipmentModifierSourceFields =
    {
        typeof(ItemDrop.ItemData.SharedData).GetField("m_movementModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_homeItemsStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_heatResistanceModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_jumpStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_attackStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_blockStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_dodgeStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_swimStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_sneakStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_runStaminaModifier"),
        typeof(ItemDrop.ItemData.SharedData).GetField("m_eitrRegenModifier")
    };

    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_staminaRegenDelay = 1f;
    public float m_dodgeStaminaUsage = 15f;
    public float m_eiterRegen = 5f;
    public float m_eitrRegenDelay = 1f;
    public float m_maxInteractDistance = 3f;
    public float m_maxPlaceDistance = 5f;
    public GameObject m_tombstone;
    public int m_autoPickupMask;
    public float m_autoPickupRange = 2f;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    public float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
    public float m_foodRegenTimer;
    public float m_staminaRegenTimer;
    public bool m_isDead;
    public bool m_teleporting;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public bool m_distantTeleport;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public float m_maxAirAltitude = -10000f;
    public Vector3 m_lookDir = Vector3.forward;
    public Quaternion m_lookYaw = Quaternion.identity;
    public float m_lookPitch;
    public string m_emoteState = "";
    public Skills m_skills;
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public EffectList m_pickupEffects = new EffectList();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_eitr;
    private float m_maxEitr;
    private float m_eitrRegenTimer;
    private float m_foodUpdateTimer;
    private bool m_attackHold;
    private bool m_blocking;
    private float m_dodgeTimer;
    private bool m_crouchToggled;
    private Transform m_attachPoint;
    private bool m_noPlacementCost;
    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private static readonly int s_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private CraftingStation m_currentStation;
    private bool m_ghostMode;
    private bool m_debugFly;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (!m_skills)
        {
            m_skills = gameObject.AddComponent<Skills>();
        }
        if (!m_unarmedWeapon && ObjectDB.instance)
        {
            GameObject unarmed = ObjectDB.instance.GetItemPrefab("PlayerUnarmed");
            m_unarmedWeapon = unarmed ? unarmed.GetComponent<ItemDrop>() : null;
        }
        m_inventory.m_onChanged += OnInventoryChanged;
        if (m_nview && m_nview.GetZDO() != null)
        {
            UpdateFood(0f, true);
            SetHealth(GetMaxHealth());
        }
    }

    // As the game does: what enters the inventory becomes a known material, and a recipe or piece is known once
    // every material it needs is.
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            m_knownMaterial.Add(item.m_shared.m_name);
        if (!ObjectDB.instance)
            return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe && recipe.m_item && Known(recipe.m_resources))
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            PieceTable table = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table)
                foreach (GameObject go in table.m_pieces)
                    if (go && go.GetComponent<Piece>() is Piece piece && Known(piece.m_resources))
                        m_knownRecipes.Add(piece.m_name);
        }
        UpdateAvailablePiecesList();
    }

    private bool Known(Piece.Requirement[] resources)
    {
        foreach (Piece.Requirement req in resources ?? new Piece.Requirement[0])
            if (req != null && req.m_resItem && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name))
                return false;
        return true;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", ZDOMan.GetSessionID()) : 0L;
    public string GetPlayerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "Stranger") : "";

    public override bool IsPlayer() => true;
    public override bool IsDead() => m_isDead;
    public override bool IsTeleporting() => m_teleporting;
    public override bool IsDebugFlying() => m_debugFly;
    public bool InDebugFlyMode() => m_debugFly;
    public bool InGhostMode() => m_ghostMode;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsSitting() => IsAttached() && m_emoteState == "sit";
    public bool IsAttached() => m_attachPoint;
    public override bool IsBlocking() => m_blocking;
    public override bool InDodge() => m_dodgeTimer > 0f;
    public override bool IsDodgeInvincible() => m_dodgeTimer > 0.2f;
    public override Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public override float GetRandomSkillFactor(Skills.SkillType skill) => m_skills.GetRandomSkillFactor(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool InPlaceMode() => m_buildPieces != null;
    public PieceTable GetBuildPieces() => m_buildPieces;
    public Piece GetSelectedPiece() => m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;

    public override void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
        if (!m_buildPieces && m_placementGhost)
        {
            Destroy(m_placementGhost.transform.parent.gameObject);
            m_placementGhost = null;
        }
    }

    public void SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces)
        {
            m_buildPieces.SetSelected(piece);
        }
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces)
        {
            m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
        }
    }

    // As the game does: a piece that needs a station needs one in build range of the player, and its resources in his
    // inventory unless the no-cost cheat is on.
    public bool HaveRequirements(Piece piece, out string missing)
    {
        missing = null;
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position))
        {
            missing = "$msg_missingstation";
        }
        else if (!m_noPlacementCost && !HaveResources(piece.m_resources, 1, 1))
        {
            missing = "$msg_missingrequirement";
        }
        return missing == null;
    }
    public GameObject GetHoverObject() => m_hovering;
    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows;

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        CraftingStation station = recipe.m_craftingStation;
        if (!discover && station && (!m_currentStation || m_currentStation.m_name != station.m_name || m_currentStation.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel)))
        {
            return false;
        }
        return m_noPlacementCost || HaveResources(recipe.m_resources, qualityLevel, amount);
    }

    // Whether he carries each requirement, amount times over, at that quality level.
    private bool HaveResources(Piece.Requirement[] requirements, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem)
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
            }
        }
    }
    public List<Food> GetFoods() => m_foods;
    public Vector3 GetLookDir() => m_lookDir;
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    public override float GetMaxStamina() => m_maxStamina;
    public override float GetMaxEitr() => m_maxEitr;
    public override float GetStamina() => m_stamina;
    public override float GetEitr() => m_eitr;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public override float GetEquipmentMovementModifier() => m_equipmentModifierValues[0];
    public float GetEquipmentEitrRegenModifier() => m_equipmentModifierValues[10];

    public void UseStamina(float v)
    {
        if (v > 0f)
        {
            m_stamina = Mathf.Max(0f, m_stamina - v);
            m_staminaRegenTimer = m_staminaRegenDelay;
        }
    }

    public void UseEitr(float v)
    {
        if (v > 0f)
        {
            m_eitr = Mathf.Max(0f, m_eitr - v);
            m_eitrRegenTimer = m_eitrRegenDelay;
        }
    }

    public void UseHealth(float hp)
    {
        if (hp > 0f)
        {
            SetHealth(Mathf.Max(1f, GetHealth() - hp));
        }
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        float dt = Time.deltaTime;
        if (this == m_localPlayer)
        {
            if (PlayerController.m_takeInputDelay > 0f)
            {
                PlayerController.m_takeInputDelay -= dt;
            }
            bool takeInput = TakeInput();
            UpdateHover();
            if (takeInput)
            {
                SetControls(ZInput.GetButton("Forward") ? Vector3.forward : Vector3.zero, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"),
                    ZInput.GetButton("SecondaryAttack"), ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"),
                    false, false, false, false);
                if (ZInput.GetButtonDown("Use") && m_hovering)
                {
                    Interact(m_hovering, false, false);
                }
                for (int i = 1; i <= 8; i++)
                {
                    if (ZInput.GetButtonDown("Hotbar" + i))
                    {
                        UseHotbarItem(i);
                    }
                }
            }
            else
            {
                SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            }
            // As the game's PlayerController does, every frame: the mouse turns the look (nothing while input is off).
            SetMouseLook(takeInput ? ZInput.GetMouseDelta() : Vector2.zero);
            PlayerAttackInput(dt);
            UpdatePlacement(takeInput, dt);
            AutoPickup(dt);
        }
        UpdateTeleport(dt);
    }

    /// <summary>
    /// Position moves straight by the velocity SetControls set, with no gravity or collision; in
    /// the game a rigidbody carries him.
    /// </summary>
    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_isDead)
        {
            return;
        }
        UpdateFood(dt, false);
        UpdateStats(dt);
        m_dodgeTimer -= dt;
        UpdateEnvStatusEffects(dt);
        transform.position += m_currentVel * dt;
        if (transform.position.y > m_maxAirAltitude || IsOnGround())
        {
            m_maxAirAltitude = transform.position.y;
        }
    }

    /// <summary>
    /// Here stamina regenerates at one rate whatever he is doing, while the game slows it while he
    /// blocks and stops it while he attacks or dodges.
    /// </summary>
    private void UpdateStats(float dt)
    {
        if (m_staminaRegenTimer > 0f)
        {
            m_staminaRegenTimer -= dt;
        }
        else if (m_stamina < m_maxStamina)
        {
            float mult = 1f;
            m_seman.ModifyStaminaRegen(ref mult);
            AddStamina(m_staminaRegen * mult * Game.m_staminaRegenRate * dt);
        }
        if (m_eitrRegenTimer > 0f)
        {
            m_eitrRegenTimer -= dt;
        }
        else if (m_eitr < m_maxEitr)
        {
            float mult = 1f + GetEquipmentEitrRegenModifier();
            m_seman.ModifyEitrRegen(ref mult);
            AddEitr(m_eiterRegen * mult * dt);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !m_isDead && !InCutscene() && !m_teleporting && PlayerController.m_takeInputDelay <= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // As the game does: the move keys take him where he looks, his body turned that way, at his jog speed as status
        // effects change it.
        float speed = m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, movedir);
        m_currentVel = m_lookYaw * movedir * speed;
        if (movedir != Vector3.zero)
        {
            transform.rotation = m_lookYaw;
        }
        m_blocking = blockHold;
        m_attackHold = attackHold;
        if (crouch)
        {
            SetCrouch(!m_crouchToggled);
        }
        // As the game does: jump while blocking dodges, else he jumps.
        if (jump && m_blocking || dodge)
        {
            Dodge();
        }
        else if (jump)
        {
            Jump();
        }
        // In place mode the attack input places (UpdatePlacement) instead of swinging.
        if (InPlaceMode())
        {
            attack = secondaryAttack = false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        bool bow = weapon != null && weapon.m_shared.m_attack.m_bowDraw;
        if (attack && !bow)
        {
            StartAttack(null, false);
        }
        if (secondaryAttack)
        {
            StartAttack(null, true);
        }
    }

    // A jump from the ground spends the jump's stamina, as equipment and status effects change it, if he has that much.
    // Nothing rises: physics is not simulated.
    public void Jump()
    {
        float usage = m_jumpStaminaUsage + m_jumpStaminaUsage * m_equipmentModifierValues[3];
        m_seman.ModifyJumpStaminaUsage(usage, ref usage);
        if (!IsOnGround() || !CanMove() || IsEncumbered() || InDodge() || !HaveStamina(usage))
        {
            return;
        }
        UseStamina(usage);
    }

    // A dodge roll spends the dodge's stamina and keeps him out of reach of dodgeable hits for the roll's first half
    // second (the game's animation ends that; a timer here, the roll itself is not moved).
    public void Dodge()
    {
        float usage = m_dodgeStaminaUsage + m_dodgeStaminaUsage * m_equipmentModifierValues[6];
        if (!IsOnGround() || InAttack() || InDodge() || IsEncumbered() || IsStaggering() || !HaveStamina(usage))
        {
            return;
        }
        UseStamina(usage);
        m_dodgeTimer = 0.7f;
    }

    private void PlayerAttackInput(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw)
        {
            m_attackDrawTime = 0f;
            return;
        }
        if (m_attackHold)
        {
            UpdateAttackBowDraw(weapon, dt);
        }
        else if (m_attackDrawTime > 0f)
        {
            StartAttack(null, false);
            m_attackDrawTime = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        float drain = weapon.GetDrawStaminaDrain() * dt;
        if (drain > 0f && !HaveStamina(drain))
        {
            return;
        }
        UseStamina(drain);
        m_attackDrawTime += dt;
    }

    public void SetCrouch(bool crouch) => m_crouchToggled = crouch;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir == Vector3.zero)
        {
            return;
        }
        m_lookDir = dir.normalized;
        m_lookPitch = -Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
        m_lookYaw = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
        transform.rotation = m_lookYaw;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        UpdateEyeRotation();
    }

    public void UpdateEyeRotation()
    {
        Quaternion rot = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
        if (m_eye)
        {
            m_eye.rotation = rot;
        }
        m_lookDir = rot * Vector3.forward;
    }

    /// <summary>
    /// The hovered object here is the nearest interactable or hoverable within
    /// m_maxInteractDistance on any side of him, while the game casts a ray from the camera, so
    /// only what he looks at is hovered. The hovered creature is the first other character in
    /// range, not the nearest.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHover()
    {
        m_hovering = null;
        m_hoveringCreature = null;
        float best = m_maxInteractDistance;
        foreach (MonoBehaviour mb in FindObjectsOfType<MonoBehaviour>())
        {
            if (!(mb is Interactable) && !(mb is Hoverable))
            {
                continue;
            }
            float d = Vector3.Distance(mb.transform.position, transform.position);
            if (d < best)
            {
                best = d;
                m_hovering = mb.gameObject;
            }
        }
        foreach (Character c in GetAllCharacters())
        {
            if (c != this && Vector3.Distance(c.transform.position, transform.position) < m_maxInteractDistance)
            {
                m_hoveringCreature = c;
                break;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (InAttack() || InDodge() || !go)
        {
            return false;
        }
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null)
        {
            UseItem(null, item, false);
        }
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (!inventory.ContainsItem(item))
        {
            return;
        }
        if (item.IsEquipable())
        {
            ToggleEquipped(item);
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            ConsumeItem(inventory, item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable())
        {
            return false;
        }
        if (InAttack())
        {
            return true;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item);
        }
        else
        {
            EquipItem(item);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        bool food = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
        if (food && !CanEat(item))
        {
            return false;
        }
        if (shared.m_consumeStatusEffect)
        {
            StatusEffect se = m_seman.GetStatusEffect(shared.m_consumeStatusEffect.NameHash());
            if (se || !string.IsNullOrEmpty(shared.m_consumeStatusEffect.m_category)
                && m_seman.GetStatusEffects().Exists(s => s.m_category == shared.m_consumeStatusEffect.m_category))
            {
                return false;
            }
            m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        }
        if (food)
        {
            EatFood(item);
        }
        inventory.RemoveItem(item, 1);
        return true;
    }

    private bool CanEat(ItemDrop.ItemData item)
    {
        Food same = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        return same != null ? same.m_time < item.m_shared.m_foodBurnTime / 2f : m_foods.Count < 3;
    }

    private void EatFood(ItemDrop.ItemData item)
    {
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (food == null)
        {
            food = new Food();
            m_foods.Add(food);
        }
        food.m_name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        UpdateFood(0f, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer >= 1f || forceUpdate)
        {
            m_foodUpdateTimer = Mathf.Max(0f, m_foodUpdateTimer - 1f);
            foreach (Food food in m_foods.ToArray())
            {
                if (!forceUpdate)
                {
                    food.m_time -= 1f;
                }
                float left = Mathf.Clamp01(food.m_time / Mathf.Max(1f, food.m_item.m_shared.m_foodBurnTime));
                float scale = Mathf.Pow(left, 0.3f);
                food.m_health = food.m_item.m_shared.m_food * scale;
                food.m_stamina = food.m_item.m_shared.m_foodStamina * scale;
                food.m_eitr = food.m_item.m_shared.m_foodEitr * scale;
                if (food.m_time <= 0f)
                {
                    m_foods.Remove(food);
                }
            }
            GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            SetMaxHealth(hp);
            m_maxStamina = stamina;
            m_maxEitr = eitr;
            m_stamina = Mathf.Min(m_stamina, m_maxStamina);
            m_eitr = Mathf.Min(m_eitr, m_maxEitr);
        }
        if (forceUpdate)
        {
            return;
        }
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer >= 10f)
        {
            m_foodRegenTimer = 0f;
            float regen = 0f;
            foreach (Food food in m_foods)
            {
                regen += food.m_item.m_shared.m_foodRegen;
            }
            float mult = 1f;
            m_seman.ModifyHealthRegen(ref mult);
            if (regen > 0f)
            {
                Heal(regen * mult);
            }
        }
    }

    public override void SetupMaxHealth()
    {
        GetTotalFoodValue(out float hp, out _, out _);
        SetMaxHealth(hp);
    }

    public override void SetupEquipment()
    {
        base.SetupEquipment();
        UpdateModifiers();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateModifiers()
    {
        for (int i = 0; i < m_equipmentModifierValues.Length; i++)
        {
            float sum = 0f;
            foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            {
                if (item != null)
                {
                    sum += (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared);
                }
            }
            m_equipmentModifierValues[i] = sum;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        m_seman.ModifyArmorMods(ref armor);
        return armor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DamageArmorDurability(HitData hit)
    {
        float damage = hit.m_damage.GetTotalPhysicalDamage() + hit.m_damage.GetTotalElementalDamage();
        var worn = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null && item.m_shared.m_useDurability)
            {
                worn.Add(item);
            }
        }
        if (damage > 0f && worn.Count > 0)
        {
            ItemDrop.ItemData item = worn[Random.Range(0, worn.Count)];
            item.m_durability = Mathf.Max(0f, item.m_durability - damage);
        }
    }

    /// <summary>
    /// Only the wet effect is added here, whenever the environment is wet. The game also handles
    /// cold, freezing, shelter and resting from his surroundings, and does not wet him under a
    /// roof.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt)
    {
        if (EnvMan.instance && EnvMan.IsWet() && !m_seman.HaveStatusEffect(SEMan.s_statusEffectWet))
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        }
    }

    /// <summary>
    /// A piece is placed wherever the ghost stands here. The game also refuses a spot it judges
    /// invalid, such as one blocked by other objects or inside an area where building is not
    /// allowed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (takeInput && GetRightItem() != null && GetRightItem().m_shared.m_useDurability && GetRightItem().m_durability <= 0f)
        {
            UnequipItem(GetRightItem());
        }
        if (!InPlaceMode())
        {
            return;
        }
        UpdatePlacementGhost();
        Piece piece = GetSelectedPiece();
        if (!takeInput || !piece || !m_placementGhost || Hud.IsPieceSelectionVisible() || !ZInput.GetButtonDown("Attack"))
        {
            return;
        }
        if (!HaveRequirements(piece, out string missing))
        {
            Message(MessageHud.MessageType.Center, missing);
        }
        else if (PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation))
        {
            if (!m_noPlacementCost)
            {
                ConsumeResources(piece.m_resources, 0);
            }
            ItemDrop.ItemData tool = GetRightItem();
            if (tool != null && tool.m_shared.m_useDurability)
            {
                tool.m_durability -= tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
            }
        }
    }

    // The ghost is a copy of the selected piece under an inactive root, so none of its parts wake. As the game does it
    // stands where the look ray meets a piece or the ground within the place distance; looking over them, on the ground
    // under the ray's end. It faces the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost()
    {
        Piece piece = GetSelectedPiece();
        if (m_placementGhost && (!piece || Utils.GetPrefabName(m_placementGhost) != piece.gameObject.name))
        {
            Destroy(m_placementGhost.transform.parent.gameObject);
            m_placementGhost = null;
        }
        if (!piece)
        {
            return;
        }
        if (!m_placementGhost)
        {
            var root = new GameObject("_PlacementGhost");
            root.SetActive(false);
            m_placementGhost = Instantiate(piece.gameObject, root.transform);
        }
        Vector3 eye = GetEyePoint();
        Vector3 end = eye + m_lookDir * m_maxPlaceDistance;
        Vector3 point = Physics.Raycast(eye, m_lookDir, out RaycastHit hit, m_maxPlaceDistance, s_placeRayMask) ? hit.point
            : Physics.Raycast(end, Vector3.down, out hit, 1000f, s_placeRayMask) ? hit.point : new Vector3(end.x, ZoneSystem.instance.GetGroundHeight(end), end.z);
        Vector3 toPlayer = Vector3.ProjectOnPlane(transform.position - point, Vector3.up);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = toPlayer != Vector3.zero ? Quaternion.LookRotation(toPlayer) : Quaternion.identity;
    }

    // As the game does: the piece is made as a networked object, the player its creator, and its place effect runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece made = placed.GetComponent<Piece>();
        if (made)
        {
            made.SetCreator(GetPlayerID());
        }
        piece.m_placeEffect.Create(pos, rot, placed.transform);
        return true;
    }

    /// <summary>
    /// Only the tool loses durability here; the game also restores the piece's health and refuses a
    /// piece that is already whole.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (toolItem.m_shared.m_useDurability)
        {
            toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        }
    }

    // As the game does: a drop on the pickup mask within range, with auto-pickup on and room for it, flies to the
    // player's chest at 15 m/s and is picked up once within 0.3 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        if (IsTeleporting())
        {
            return;
        }
        Vector3 center = transform.position + Vector3.up;
        foreach (Collider collider in Physics.OverlapSphere(center, m_autoPickupRange, m_autoPickupMask))
        {
            ItemDrop drop = collider.attachedRigidbody ? collider.attachedRigidbody.GetComponent<ItemDrop>() : null;
            if (!drop || !drop.m_autoPickup || !drop.m_nview || !drop.m_nview.IsValid() || drop.InTar())
            {
                continue;
            }
            if (!drop.CanPickup())
            {
                drop.RequestOwn();
                continue;
            }
            drop.Load();
            float distance = Vector3.Distance(drop.transform.position, center);
            if (!m_inventory.CanAddItem(drop.m_itemData) || drop.m_itemData.GetWeight() + m_inventory.GetTotalWeight() > GetMaxCarryWeight()
                || distance > m_autoPickupRange)
            {
                continue;
            }
            if (distance < 0.3f)
            {
                Pickup(drop.gameObject);
                continue;
            }
            drop.transform.position += (center - drop.transform.position).normalized * 15f * dt;
        }
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || !drop.CanPickup(autoPickupDelay) || !m_inventory.CanAddItem(drop.m_itemData))
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_pickedUp = true;
        if (!item.m_dropPrefab)
        {
            item.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go)) : null;
        }
        if (!m_inventory.AddItem(item))
        {
            return false;
        }
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        if (ZNetScene.instance)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Destroy(go);
        }
        if (autoequip && item.IsWeapon() && GetCurrentWeapon() == m_unarmedWeapon?.m_itemData)
        {
            EquipItem(item);
        }
        return true;
    }

    /// <summary>
    /// Empty here; the game clears the player's queued timed actions.
    /// </summary>
    public void ClearActionQueue()
    {
    }

    /// <summary>
    /// Empty here; the game resets the cloth simulation of his gear so it does not stretch after a
    /// sudden move.
    /// </summary>
    public void ResetCloth()
    {
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation,
        Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attachPoint = attachPoint;
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
        m_emoteState = isBed ? "bed" : attachAnimation;
        if (hideWeapons)
        {
            HideHandItems();
        }
    }

    public void AttachStop()
    {
        if (m_attachPoint)
        {
            m_attachPoint = null;
            m_emoteState = "";
            ShowHandItems();
        }
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>
    /// A distant teleport finishes once two seconds have passed, and a near one on the next update;
    /// the game also waits until the target area has loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer < (m_distantTeleport ? 2f : 0f))
        {
            return;
        }
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        m_maxAirAltitude = m_teleportTargetPos.y;
        m_teleporting = false;
        ResetCloth();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || !m_tombstone)
        {
            return;
        }
        UnequipAllItems();
        GameObject grave = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        Container container = grave.GetComponent<Container>();
        if (container)
        {
            container.GetInventory().MoveInventoryToGrave(m_inventory);
        }
        TombStone tomb = grave.GetComponent<TombStone>();
        if (tomb)
        {
            tomb.Setup(GetPlayerName(), GetPlayerID());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        if (m_isDead)
        {
            return;
        }
        m_isDead = true;
        m_nview.GetZDO().Set(s_dead, true);
        if (m_zanim)
        {
            m_zanim.SetBool(s_dead, true);
        }
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        Game.instance?.IncrementPlayerStat(PlayerStatType.Deaths);
        CreateTombStone();
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects(true);
        Game.instance?.RequestRespawn(10f, true);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    /// <summary>
    /// This layout is its own, not the game's player save, which begins with a version number and
    /// holds much more. Load must read back exactly this order: custom data, inventory, known
    /// recipes, known materials, then skills.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        m_inventory.Save(pkg);
        foreach (HashSet<string> known in new[] { m_knownRecipes, m_knownMaterial })
        {
            pkg.Write(known.Count);
            foreach (string name in known)
                pkg.Write(name);
        }
        m_skills.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        m_inventory.Load(pkg);
        foreach (HashSet<string> known in new[] { m_knownRecipes, m_knownMaterial })
            for (int n = pkg.ReadInt(); n > 0; n--)
                known.Add(pkg.ReadString());
        m_skills.Load(pkg);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (item.m_equipped)
            {
                item.m_equipped = false;
                EquipItem(item, false);
            }
        }
    }
}
