// Stand-in for Valheim's pieces and stations (Piece, PieceTable, CraftingStation, CookingStation, Smelter, Fermenter, Beehive, SapCollector, Container, Trader, Pickable, Teleport, OfferingBowl, TombStone, Hoverable/Interactable): keep their values and state, draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Pieces, stations and interactables keep their settings in fields and their shared state in each
/// object's ZDO. Their Interact, UseItem and hover methods answer by plain checks against that
/// state. Only the stations that start Update or InvokeRepeating change anything over time.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        Feasts,
        Food,
        Meads,
        Other,
        Max,
        All = 100
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_enabled = true;
    public bool m_groundOnly;
    public int m_comfort;
    public long m_creator;
    public ZNetView m_nview;
    public EffectList m_placeEffect = new EffectList();

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public int m_selectedPiece;

    // As the game does: the enabled pieces whose recipe the player knows (all of them with the no-cost cheat).
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        Piece selected = GetSelectedPiece();
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
            if (go && go.GetComponent<Piece>() is Piece piece && piece.m_enabled && (noPlacementCost || knownRecipies.Contains(piece.m_name)))
                m_availablePieces.Add(piece);
        SetSelected(selected);
    }

    public Piece GetSelectedPiece() => m_selectedPiece < m_availablePieces.Count ? m_availablePieces[m_selectedPiece] : null;

    public void SetSelected(Piece piece) => m_selectedPiece = Mathf.Max(0, m_availablePieces.IndexOf(piece));
}

// As the game does: an extension (chopping block, tanning rack) attaches to the nearest station of its kind within its
// reach, one of each extension a station, and raises that station's level while it stands.
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    private CraftingStation m_attachedStation;

    private void Start()
    {
        if (!m_craftingStation || !GetComponent<ZNetView>() || !GetComponent<ZNetView>().IsValid())
            return;
        string kind = Utils.GetPrefabName(gameObject);
        m_attachedStation = CraftingStation.m_allStations
            .Where(s => s && s.m_name == m_craftingStation.m_name && Vector3.Distance(s.transform.position, transform.position) < m_maxStationDistance)
            .Where(s => !s.m_attachedExtensions.Exists(e => e && Utils.GetPrefabName(e) == kind))
            .OrderBy(s => Vector3.Distance(s.transform.position, transform.position)).FirstOrDefault();
        if (m_attachedStation)
            m_attachedStation.m_attachedExtensions.Add(gameObject);
    }

    private void OnDestroy()
    {
        if (m_attachedStation)
            m_attachedStation.m_attachedExtensions.Remove(gameObject);
    }
}

// Rays from just above the point, along the ground and up the sky (30 m): the share that meets a piece, rock or
// the ground is the cover; something straight overhead is a roof.
public static class Cover
{
    private static readonly int s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private static readonly Vector3[] s_rays = (from pitch in new[] { 0f, 30f, 60f } from yaw in Enumerable.Range(0, 8)
        select Quaternion.Euler(-pitch, yaw * 45f, 0f) * Vector3.forward).ToArray();

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        startPos += Vector3.up * offset;
        coverPercentage = s_rays.Count(ray => Physics.Raycast(startPos, ray, 30f, s_mask)) / (float)s_rays.Length;
        underRoof = Physics.SphereCast(startPos, 0.1f, Vector3.up, out _, 100f, s_mask);
    }
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public float m_useDistance = 2f;
    public bool m_showBasicRecipies;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
    public bool m_haveFire;
    public ZNetView m_nview;
    public List<GameObject> m_attachedExtensions = new List<GameObject>();

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (!m_roofCheckPoint)
            m_roofCheckPoint = transform;
        m_allStations.Add(this);
    }

    private void OnDestroy() => m_allStations.Remove(this);

    // The game checks the fire once a second, not every frame.
    private void Start() => InvokeRepeating(nameof(CheckFire), 1f, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckFire() => m_haveFire = !m_craftRequireFire || Fireplace.IsBurning(transform.position, 2f);

    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? m_attachedExtensions.Count : 0);

    /// <summary>
    /// Only the fire rule is checked here. The game also refuses a station that needs a roof when
    /// it stands without one, so m_craftRequireRoof and m_roofCheckPoint are never read in this
    /// stub.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireFire && !m_haveFire)
        {
            if (showMessage)
                player.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || !CheckUsable(player, true))
            return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance)
            InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public string GetHoverName() => m_name;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Find(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

public class Fireplace : MonoBehaviour
{
    public static List<Fireplace> m_fires = new List<Fireplace>();
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel = true;

    private void Awake() => m_fires.Add(this);

    private void OnDestroy() => m_fires.Remove(this);

    /// <summary>
    /// Any registered fireplace within the radius counts as burning here, whatever its fuel. The
    /// game counts only fires that are actually lit.
    /// </summary>
    public static bool IsBurning(Vector3 point, float radius) =>
        m_fires.Exists(f => f && Vector3.Distance(f.transform.position, point) < radius);
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_requireFire = true;
    public bool m_useFuel;
    public float m_maxFuel = 10f;
    public Switch m_addFoodSwitch;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null)
        {
            m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
            m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        }
    }

    private void Update() => UpdateCooking();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !IsFireLit() && !(m_useFuel && GetFuel() > 0f))
            return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float cookedTime, out Status status, out bool cheated);
            if (item == "" || status == Status.Burnt)
                continue;
            ItemConversion conversion = GetItemConversion(item);
            cookedTime += Time.deltaTime;
            if (conversion != null && cookedTime > conversion.m_cookTime && status == Status.NotDone)
                SetSlot(i, conversion.m_to.gameObject.name, cookedTime, Status.Done, cheated, 0L);
            else
                SetSlot(i, item, cookedTime, status, cheated, 0L);
        }
    }

    public bool IsFireLit() => !m_requireFire || Fireplace.IsBurning(transform.position, 2f);

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel") : 0f;

    public ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == itemName);

    public bool IsItemDone(string itemName) =>
        itemName != "" && m_conversion.Exists(c => c.m_to && c.m_to.gameObject.name == itemName);

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            if (item == "")
                return i;
        }
        return -1;
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot);
        cookedTime = zdo.GetFloat("slot" + slot);
        status = (Status)zdo.GetInt("slotstatus" + slot);
        cheated = zdo.GetBool("slotcheated" + slot);
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated, long owner)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
        zdo.Set("slotcheated" + slot, cheated);
    }

    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        int slot = GetFreeSlot();
        if (slot >= 0 && GetItemConversion(itemName) != null)
            SetSlot(slot, itemName, 0f, Status.NotDone, cheated, sender);
    }

    /// <summary>
    /// The body is empty, whereas the game shows the cooking item's model on the slot.
    /// </summary>
    public void RPC_SetSlotVisual(long sender, int slot, string item)
    {
    }

    /// <summary>
    /// This always refuses, whereas in the game this switch places a raw item on a free slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && GetFreeSlot() < m_slots.Length;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string HoverText() => m_name;

    public string GetHoverText() => Localization.instance.Localize(HoverText());

    public string GetHoverName() => m_name;
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);

    public string GetHoverName() => m_name;
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "";
    public string m_addOreTooltip = "$piece_smelter_additem";
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public EffectList m_produceEffects = new EffectList();
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_outputPoint)
            m_outputPoint = transform;
        if (m_nview && m_nview.GetZDO() != null)
        {
            m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        }
        if (m_addOreSwitch)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
        InvokeRepeating(nameof(UpdateSmelter), 1f, 1f);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat("fuel");

    // As the game does: with no item in hand, the first ore the player carries goes in, one at a time.
    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? m_conversion.Select(c => user.GetInventory().GetItem(c.m_from.m_itemData.m_shared.m_name)).FirstOrDefault(i => i != null);
        string refusal = item == null ? "$msg_noprocessableitems" : GetItemConversion(item.m_dropPrefab.name) == null ? "$msg_wontwork"
            : GetQueueSize() >= m_maxOre ? "$msg_itsfull" : null;
        (user as Player)?.Message(MessageHud.MessageType.Center, refusal ?? "$msg_added " + item.m_shared.m_name);
        if (refusal != null)
            return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        string refusal = item != null && item.m_shared.m_name != fuel ? "$msg_wrongitem" : GetFuel() > m_maxFuel - 1 ? "$msg_itsfull"
            : !user.GetInventory().HaveItem(fuel) ? "$msg_donthaveany " + fuel : null;
        (user as Player)?.Message(MessageHud.MessageType.Center, refusal ?? "$msg_added " + fuel);
        if (refusal != null)
            return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private string OnHoverAddOre() =>
        Localization.instance.Localize($"{m_name} ({GetQueueSize()}/{m_maxOre})\n[<color=yellow><b>$KEY_Use</b></color>] {m_addOreTooltip}");

    private string OnHoverAddFuel() => Localization.instance.Localize($"{m_name} ({m_fuelItem.m_itemData.m_shared.m_name} {Mathf.CeilToInt(GetFuel())}/{m_maxFuel})" +
        $"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add {m_fuelItem.m_itemData.m_shared.m_name}");

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner())
            m_nview.GetZDO().Set("fuel", Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
    }

    public ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == itemName);

    public int GetQueueSize() => m_nview.GetZDO().GetInt("queued");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddOre(long sender, string name)
    {
        if (GetItemConversion(name) == null || GetQueueSize() >= m_maxOre)
            return;
        ZDO zdo = m_nview.GetZDO();
        int n = zdo.GetInt("queued");
        zdo.Set("item" + n, name);
        zdo.Set("queued", n + 1);
    }

    // Once a second, as the game does: with fuel in and ore queued, a second of work burns fuel (m_fuelPerProduct
    // over m_secPerProduct), and each m_secPerProduct seconds the first ore is processed.
    private void UpdateSmelter()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || GetQueueSize() == 0 || m_maxFuel > 0 && GetFuel() <= 0f)
            return;
        ZDO zdo = m_nview.GetZDO();
        float fuel = GetFuel() - m_fuelPerProduct / m_secPerProduct;
        zdo.Set("fuel", fuel < 0.0001f ? 0f : fuel);
        float bake = zdo.GetFloat("bakeTimer") + 1f;
        zdo.Set("bakeTimer", bake >= m_secPerProduct ? 0f : bake);
        if (bake < m_secPerProduct)
            return;
        string ore = zdo.GetString("item0");
        int n = zdo.GetInt("queued");
        for (int i = 1; i < n; i++)
            zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        zdo.Set("queued", n - 1);
        QueueProcessed(ore);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueProcessed(string ore) => Spawn(ore, 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || stack <= 0)
            return;
        ItemDrop drop = Instantiate(conversion.m_to.gameObject, m_outputPoint.position, m_outputPoint.rotation).GetComponent<ItemDrop>();
        drop.SetStack(stack);
    }
}

public class Fermenter : MonoBehaviour, Interactable
{
    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public EffectList m_tapEffects = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_outputPoint)
            m_outputPoint = transform;
    }

    private void Update() => SlowUpdate();

    /// <summary>
    /// The body is empty, so the barrel's visuals and exposure are never refreshed, unlike the
    /// game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate()
    {
    }

    public string GetContent() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_content) : "";

    /// <summary>
    /// This never returns Exposed, whereas the game reports that status for a barrel without enough
    /// cover.
    /// </summary>
    public Status GetStatus()
    {
        if (GetContent() == "")
            return Status.Empty;
        double start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime);
        return ZNet.instance.GetTimeSeconds() - start > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == itemName);

    // Use: an empty barrel takes the first item it can ferment, a ready one is tapped.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
            return false;
        if (GetStatus() == Status.Ready)
        {
            Tap();
            return true;
        }
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && GetItemConversion(i.m_dropPrefab.name) != null);
        if (GetStatus() == Status.Empty && item == null)
            (user as Player)?.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
        return item != null && UseItem(user, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || !item.m_dropPrefab || GetItemConversion(item.m_dropPrefab.name) == null)
            return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.GetZDO().Set(ZDOVars.s_content, item.m_dropPrefab.name);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, (long)ZNet.instance.GetTimeSeconds());
        return true;
    }

    private void Tap()
    {
        ItemConversion conversion = GetItemConversion(GetContent());
        m_nview.GetZDO().Set(ZDOVars.s_content, "");
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        m_tapEffects.Create(transform.position, transform.rotation);
        for (int i = 0; conversion != null && i < conversion.m_producedItems; i++)
            Instantiate(conversion.m_to.gameObject, m_outputPoint.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public int m_maxHoney = 4;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_spawnPoint)
            m_spawnPoint = transform;
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt("level");

    public void ResetLevel() => m_nview.GetZDO().Set("level", 0);

    /// <summary>
    /// No timer here calls this, unlike the game, where the hive fills with honey over time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreseLevel(int i) => m_nview.GetZDO().Set("level", Mathf.Clamp(GetHoneyLevel() + i, 0, m_maxHoney));
}

public class SapCollector : MonoBehaviour
{
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    public int m_maxLevel = 10;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_spawnPoint)
            m_spawnPoint = transform;
        if (m_nview && m_nview.GetZDO() != null)
            m_nview.Register("RPC_UpdateEffects", RPC_UpdateEffects);
    }

    public int GetLevel() => m_nview.GetZDO().GetInt("level");

    public void ResetLevel() => m_nview.GetZDO().Set("level", 0);

    /// <summary>
    /// No timer here calls this, unlike the game, where the collector gathers sap over time, and
    /// RPC_UpdateEffects below has an empty body.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreseLevel(int i) => m_nview.GetZDO().Set("level", Mathf.Clamp(GetLevel() + i, 0, m_maxLevel));

    public void RPC_UpdateEffects(long sender)
    {
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_inUse;
    public Inventory m_inventory;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_nview ? m_nview : GetComponent<ZNetView>();
        // The inventory always starts empty here. The game loads the saved contents from the
        // object's ZDO.
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse) => m_inUse = inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        Player player = Player.m_localPlayer;
        if (player)
            m_inventory.StackAll(player.GetInventory());
    }

    /// <summary>
    /// This always grants access. In the game, private chests and warded areas can refuse other
    /// players.
    /// </summary>
    public bool CheckAccess(long playerID) => true;

    public bool IsOwner() => m_nview && m_nview.IsOwner();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player) || !InventoryGui.instance)
            return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "";
    public float m_standRange = 15f;
    public float m_dialogHeight = 1.5f;
    public float m_randomTalkInterval = 30f;
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public List<string> m_randomGiveItemNo = new List<string>();
    public List<string> m_randomUseItemAlreadyRecieved = new List<string>();
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<string> m_randomTalk = new List<string>();
    public float m_hideDialogDelay = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player && m_standRange > 0f && Vector3.Distance(player.transform.position, transform.position) < m_standRange)
            transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(player.transform.position - transform.position, Vector3.up));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() =>
        m_items.FindAll(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBought(TradeItem item) => Say(m_randomBuy, "Bought");

    public void Say(List<string> texts, string trigger)
    {
        if (texts.Count > 0)
            Say(texts[UnityEngine.Random.Range(0, texts.Count)], trigger);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Say(string text, string trigger)
    {
        if (Chat.instance)
            Chat.instance.SetNpcText(gameObject, Vector3.up * m_dialogHeight, 20f, m_hideDialogDelay, "", text, false);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
            return false;
        StoreGui.instance.Show(this);
        Say(m_randomStartTrade, "Talk");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");

    public string GetHoverName() => m_name;
}


public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public bool m_picked;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null)
            m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (m_picked || !m_nview || !m_nview.IsValid())
            return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_picked)
            return;
        m_picked = true;
        Drop(m_itemPrefab, 0, m_amount + bonus);
        int offset = 1;
        foreach (ItemDrop.ItemData extra in m_extraDrops.GetDropListItems())
            Drop(extra.m_dropPrefab, offset++, extra.m_stack);
        m_nview.GetZDO().Set("picked", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drop(GameObject prefab, int offset, int stack)
    {
        if (!prefab)
            return;
        ItemDrop drop = Instantiate(prefab, transform.position + Vector3.up * (0.2f + offset * 0.1f), Quaternion.identity).GetComponent<ItemDrop>();
        if (drop)
            drop.SetStack(stack);
    }

    public string GetHoverText() => Localization.instance.Localize(GetHoverName());

    public string GetHoverName() => m_overrideName != "" ? m_overrideName : m_itemPrefab ? m_itemPrefab.name : name;
}

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public Teleport m_targetPoint;
    public string m_enterText = "";

    private void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player && player == Player.m_localPlayer && m_targetPoint)
            player.TeleportTo(m_targetPoint.transform.position + m_targetPoint.transform.forward, m_targetPoint.transform.rotation, false);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_targetPoint || !(user is Player player))
            return false;
        player.TeleportTo(m_targetPoint.transform.position + m_targetPoint.transform.forward, m_targetPoint.transform.rotation, false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_hoverText);

    public string GetHoverName() => "";
}

public class OfferingBowl : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
}

public class TombStone : MonoBehaviour
{
    public string m_text = "";
    public long m_owner;

    public void Setup(string ownerName, long ownerUID)
    {
        m_text = ownerName;
        m_owner = ownerUID;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview && nview.IsValid())
        {
            nview.GetZDO().Set("ownerName", ownerName);
            nview.GetZDO().Set("owner", ownerUID);
        }
    }
}
