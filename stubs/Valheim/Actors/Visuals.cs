// Stand-in for Valheim's character visuals (VisEquipment, ZSyncAnimation, CharacterAnimEvent, Ragdoll) and small
// effect components: equipment is attached as child objects and animator values are kept; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps character animation and equipment state without drawing anything. ZSyncAnimation sends
/// triggers as a broadcast RPC to the animator. CharacterAnimEvent slows the animator almost to a
/// stop for a freeze frame and restores its speed when the timer runs out. VisEquipment stores item
/// names per slot, as stable hashes in the ZDO when owned and locally otherwise. Each LateUpdate it
/// swaps the attached child objects whose hash changed, then refreshes the first LOD's renderers.
/// Ragdoll and TimedDestruction count down and destroy their object, and the other components only
/// hold fields.
/// </summary>
public class ZSyncAnimation : MonoBehaviour
{
    private ZNetView m_nview;
    private Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_nview && m_nview.GetZDO() != null)
        {
            m_nview.Register<string>("SetTrigger", RPC_SetTrigger);
        }
    }

    public void SetTrigger(string name)
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "SetTrigger", name);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator)
        {
            m_animator.SetTrigger(name);
        }
    }

    /// <summary>
    /// Only the local animator is changed here; the game also writes the value to the ZDO so other
    /// peers see it.
    /// </summary>
    public void SetBool(int hash, bool value)
    {
        if (m_animator)
        {
            m_animator.SetBool(hash, value);
        }
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public float m_pauseTimer;
    private float m_pauseSpeed = 1f;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_pauseTimer <= 0f)
        {
            return;
        }
        m_pauseTimer -= fixedDeltaTime;
        if (m_pauseTimer <= 0f && m_animator)
        {
            m_animator.speed = m_pauseSpeed;
        }
    }

    public void FreezeFrame(float delay)
    {
        if (delay <= 0f || !m_animator)
        {
            return;
        }
        if (m_pauseTimer <= 0f)
        {
            m_pauseSpeed = m_animator.speed;
        }
        m_animator.speed = 0.0001f;
        m_pauseTimer = delay;
    }
}

public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public ZNetView m_nview;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public MagicaCloth2.ColliderComponent[] m_clothColliders = new MagicaCloth2.ColliderComponent[0];
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public string m_hairPrefabPrefix = "";
    public Texture m_emptyBodyTexture;
    public Texture m_emptyBodyBumpTexture;
    public LODGroup m_lodGroup;
    public Player m_playerComponent;
    public int m_modelIndex;
    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
    public GameObject m_helmetItemInstance;
    public GameObject m_hairItemInstance;
    public List<GameObject> m_chestItemInstances;
    public List<GameObject> m_legItemInstances;
    public List<GameObject> m_shoulderItemInstances;
    public List<GameObject> m_utilityItemInstances;
    public List<GameObject> m_trinketItemInstances;
    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentUtilityItemHash;
    public int m_currentTrinketItemHash;
    private int m_currentModelIndex;
    private readonly Dictionary<string, string> m_items = new Dictionary<string, string>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_playerComponent = GetComponent<Player>();
        if (!m_lodGroup)
        {
            m_lodGroup = GetComponentInChildren<LODGroup>();
        }
    }

    private void LateUpdate() => UpdateEquipmentVisuals();

    private void SetItem(string slot, string name)
    {
        m_items[slot] = name ?? "";
        if (m_nview && m_nview.GetZDO() != null && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(slot, string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode());
        }
    }

    private int Hash(string slot)
    {
        if (m_nview && m_nview.GetZDO() != null)
        {
            return m_nview.GetZDO().GetInt(slot);
        }
        return m_items.TryGetValue(slot, out string name) && !string.IsNullOrEmpty(name) ? name.GetStableHashCode() : 0;
    }

    /// <summary>
    /// The variant argument is ignored here and never stored, unlike the game, which keeps the
    /// variant next to the item hash in the ZDO.
    /// </summary>
    public void SetLeftItem(string name, int variant = 0) => SetItem("LeftItem", name);
    public void SetRightItem(string name) => SetItem("RightItem", name);
    public void SetChestItem(string name) => SetItem("ChestItem", name);
    public void SetLegItem(string name) => SetItem("LegItem", name);
    public void SetHelmetItem(string name) => SetItem("HelmetItem", name);
    public void SetShoulderItem(string name, int variant = 0) => SetItem("ShoulderItem", name);
    public void SetUtilityItem(string name) => SetItem("UtilityItem", name);
    public void SetTrinketItem(string name) => SetItem("TrinketItem", name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        bool changed = false;
        int hash = Hash("RightItem");
        if (hash != m_currentRightItemHash)
        {
            Drop(m_rightItemInstance);
            m_currentRightItemHash = hash;
            m_rightItemInstance = hash != 0 ? AttachItem(hash, 0, m_rightHand) : null;
            changed = true;
        }
        hash = Hash("LeftItem");
        if (hash != m_currentLeftItemHash)
        {
            Drop(m_leftItemInstance);
            m_currentLeftItemHash = hash;
            m_leftItemInstance = hash != 0 ? AttachItem(hash, 0, m_leftHand) : null;
            changed = true;
        }
        hash = Hash("HelmetItem");
        if (hash != m_currentHelmetItemHash)
        {
            Drop(m_helmetItemInstance);
            m_currentHelmetItemHash = hash;
            m_helmetItemInstance = hash != 0 ? AttachItem(hash, 0, m_helmet) : null;
            changed = true;
        }
        changed |= UpdateArmor("ChestItem", ref m_currentChestItemHash, ref m_chestItemInstances);
        changed |= UpdateArmor("LegItem", ref m_currentLegItemHash, ref m_legItemInstances);
        changed |= UpdateArmor("ShoulderItem", ref m_currentShoulderItemHash, ref m_shoulderItemInstances);
        changed |= UpdateArmor("UtilityItem", ref m_currentUtilityItemHash, ref m_utilityItemInstances);
        changed |= UpdateArmor("TrinketItem", ref m_currentTrinketItemHash, ref m_trinketItemInstances);
        m_currentModelIndex = m_modelIndex;
        if (changed)
        {
            UpdateLodgroup();
        }
    }

    private bool UpdateArmor(string slot, ref int current, ref List<GameObject> instances)
    {
        int hash = Hash(slot);
        if (hash == current)
        {
            return false;
        }
        foreach (GameObject go in instances ?? new List<GameObject>())
        {
            Drop(go);
        }
        current = hash;
        instances = hash != 0 ? AttachArmor(hash) : null;
        return true;
    }

    private static void Drop(GameObject go)
    {
        if (go)
        {
            Destroy(go);
        }
    }

    /// <summary>
    /// Variant, enableEquipEffects, backAttach and layer are all ignored here, unlike the game,
    /// which uses them when attaching the item.
    /// </summary>
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false, int layer = 0)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        Transform attach = prefab ? prefab.transform.Find("attach") : null;
        if (!attach || !joint)
        {
            return null;
        }
        GameObject go = Instantiate(attach.gameObject, joint, false);
        go.SetActive(true);
        return go;
    }

    public List<GameObject> AttachArmor(int itemHash, int variant = -1, int layer = 0)
    {
        var made = new List<GameObject>();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (!prefab)
        {
            return made;
        }
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            Transform child = prefab.transform.GetChild(i);
            if (child.name.StartsWith("attach_skin", StringComparison.Ordinal))
            {
                GameObject go = Instantiate(child.gameObject, transform, false);
                go.SetActive(true);
                made.Add(go);
            }
        }
        return made;
    }

    public void UpdateLodgroup()
    {
        if (!m_lodGroup)
        {
            return;
        }
        LOD[] lods = m_lodGroup.GetLODs();
        if (lods.Length > 0)
        {
            lods[0].renderers = GetComponentsInChildren<Renderer>();
            m_lodGroup.SetLODs(lods);
        }
    }
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public bool m_dropItems = true;

    private void Update()
    {
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f)
        {
            Destroy(gameObject);
        }
    }
}

public class FootStep : MonoBehaviour
{
    public Transform[] m_feet = new Transform[0];
}

public class LevelEffects : MonoBehaviour
{
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
}

public class EffectArea : MonoBehaviour
{
}

public class Fish : MonoBehaviour
{
    public bool IsOutOfWater() => transform.position.y > (WaterLevel ?? 30f);

    public static float? WaterLevel;
}

public class PlayerClothWindShelter : MonoBehaviour
{
    private Player m_player;

    public void SetPlayer(Player player) => m_player = player;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    private float m_left = -1f;

    private void Awake()
    {
        if (m_triggerOnAwake)
        {
            Trigger();
        }
    }

    private void Start()
    {
        if (m_triggerOnAwake && m_left < 0f)
        {
            Trigger();
        }
    }

    public void Trigger() => m_left = m_timeout;

    private void Update()
    {
        if (m_left < 0f)
        {
            return;
        }
        m_left -= Time.deltaTime;
        if (m_left <= 0f)
        {
            ZNetView view = GetComponent<ZNetView>();
            if (view && ZNetScene.instance)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}

public class CharacterTimedDestruction : MonoBehaviour
{
}

public class LightFlicker : MonoBehaviour
{
}
