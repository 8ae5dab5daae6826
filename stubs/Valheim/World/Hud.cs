// Stand-in for Valheim's HUD and menus (MessageHud, Hud, Menu, TextInput, FejdStartup, HotkeyBar, DamageText, Minimap, Localization, UI input): keeps values, prints messages, draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Each class keeps its HUD state in public fields and lists, and sets its static instance in
/// Awake, so callers read results from those fields rather than from anything on screen.
/// </summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center
    }

    public static MessageHud instance;
    public List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    /// <summary>
    /// The icon and notifyInCenter arguments are ignored. The game draws messages on screen, but
    /// here the localized text is only kept in m_messages, where the oldest is dropped once there
    /// are more than 20, and passed to GameHost.Output.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyInCenter = false)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1)
            text += " x" + amount;
        m_messages.Add(text);
        if (m_messages.Count > 20)
            m_messages.RemoveAt(0);
        StandIn.GameHost.Output?.Invoke(text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public RectTransform m_statusEffectListRoot;
    public List<TextMeshProUGUI> m_statusEffects = new List<TextMeshProUGUI>();
    public bool m_userHidden;
    public bool m_radialOpen;
    public float m_staminaFlashTimer;
    public GameObject m_buildHud;
    public TextMeshProUGUI m_buildSelection;
    public TextMeshProUGUI m_pieceDescription;
    public GameObject m_pieceSelectionWindow;
    public RectTransform m_pieceListRoot;
    public TextMeshProUGUI m_pieceHoverName;

    private void Awake() => instance = this;

    public static bool InRadial() => instance && instance.m_radialOpen;

    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionWindow && instance.m_pieceSelectionWindow.activeSelf;

    public static bool IsUserHidden() => instance && instance.m_userHidden;

    public void StaminaBarEmptyFlash() => m_staminaFlashTimer = 0.5f;

    private void Update()
    {
        m_staminaFlashTimer = Mathf.Max(0f, m_staminaFlashTimer - Time.deltaTime);
        if (Player.m_localPlayer)
            UpdateCrosshair(Player.m_localPlayer, 0f);
        if (Player.m_localPlayer && m_statusEffectListRoot)
            UpdateStatusEffects(Player.m_localPlayer.GetSEMan().GetStatusEffects().FindAll(se => se.m_icon));
    }

    // As the game does: an element a status effect that has an icon, showing its name.
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count < statusEffects.Count)
        {
            var element = new GameObject("StatusEffect", typeof(RectTransform));
            element.transform.SetParent(m_statusEffectListRoot, false);
            m_statusEffects.Add(element.AddComponent<TextMeshProUGUI>());
        }
        for (int i = 0; i < m_statusEffects.Count; i++)
            m_statusEffects[i].text = i < statusEffects.Count ? Localization.instance.Localize(statusEffects[i].m_name) : "";
    }

    // After the player's frame, so the build HUD shows what he has just placed or spent.
    private void LateUpdate()
    {
        if (Player.m_localPlayer)
            UpdateBuild(Player.m_localPlayer, false);
    }

    // As the game does: in place mode the build HUD shows the selected piece and what it needs (have/need), and the
    // build-menu button opens the piece selection, an icon cell a piece the player knows, its name shown on hover.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        if (!m_buildHud)
            return;
        m_buildHud.SetActive(player.InPlaceMode());
        if (!player.InPlaceMode())
        {
            m_pieceSelectionWindow.SetActive(false);
            return;
        }
        if (ZInput.GetButtonDown("BuildMenu"))
            TogglePieceSelection();
        Piece piece = player.GetSelectedPiece();
        m_buildSelection.text = piece ? Localization.instance.Localize(piece.m_name) : "";
        var needs = new List<string>();
        foreach (Piece.Requirement req in piece ? piece.m_resources : new Piece.Requirement[0])
            if (req.m_resItem)
                needs.Add(Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name) + " "
                    + player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) + "/" + req.m_amount);
        if (piece && piece.m_craftingStation)
            needs.Add(Localization.instance.Localize(piece.m_craftingStation.m_name));
        m_pieceDescription.text = string.Join(", ", needs);
    }

    public void TogglePieceSelection()
    {
        m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);
        if (!m_pieceSelectionWindow.activeSelf)
            return;
        foreach (Transform cell in m_pieceListRoot.Cast<Transform>().ToList())
            Destroy(cell.gameObject);
        m_pieceHoverName.text = "";
        Player player = Player.m_localPlayer;
        player.UpdateAvailablePiecesList();
        foreach (Piece piece in player.GetBuildPieces().m_availablePieces)
        {
            var cell = new GameObject("PieceIcon", typeof(RectTransform));
            cell.transform.SetParent(m_pieceListRoot, false);
            cell.AddComponent<UnityEngine.UI.Image>().sprite = piece.m_icon;
            UIInputHandler handler = cell.AddComponent<UIInputHandler>();
            handler.m_onLeftClick = _ => OnLeftClickPiece(piece);
            handler.m_onPointerEnter = _ => m_pieceHoverName.text = Localization.instance.Localize(piece.m_name);
            handler.m_onPointerExit = _ => m_pieceHoverName.text = "";
        }
    }

    private void OnLeftClickPiece(Piece piece)
    {
        Player.m_localPlayer.SetSelectedPiece(piece);
        m_pieceSelectionWindow.SetActive(false);
    }

    /// <summary>
    /// The bowDrawPercentage argument is ignored, and only the hover name text is set; no crosshair
    /// or bow-draw indicator is drawn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        if (!m_hoverName)
            return;
        GameObject hover = player.GetHoverObject();
        Hoverable h = hover ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = h != null ? h.GetHoverText() : "";
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_root;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_root && instance.m_root.gameObject.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_root && ZInput.GetKeyDown(KeyCode.Escape, false) && (m_root.gameObject.activeSelf || !InventoryGui.IsVisible()))
            m_root.gameObject.SetActive(!m_root.gameObject.activeSelf);
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_menuList;
    public Button[] m_menuButtons;

    private void Awake() => instance = this;

    /// <summary>
    /// Start has an empty body here, so none of the game's main-menu setup runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
        public bool m_used;
    }

    public float m_elementSpace = 70f;
    public List<ElementData> m_elements = new List<ElementData>();
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class UIInputHandler : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onPointerEnter;
    public Action<UIInputHandler> m_onPointerExit;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
            m_onLeftClick?.Invoke(this);
        else
            m_onRightClick?.Invoke(this);
    }

    public void OnPointerEnter(PointerEventData eventData) => m_onPointerEnter?.Invoke(this);

    public void OnPointerExit(PointerEventData eventData) => m_onPointerExit?.Invoke(this);
}

public class Localization
{
    private static Localization m_instance;
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
            return text;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$')
            {
                sb.Append(text[i]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                end++;
            string word = text.Substring(i + 1, end - i - 1);
            sb.Append(m_translations.TryGetValue(word, out string value) ? value : word);
            i = end - 1;
        }
        return sb.ToString();
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        TooHard,
        Blocked,
        Bonus
    }

    public class WorldTextInstance
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public string m_text;
        public float m_timer;
    }

    public static DamageText instance;
    public float m_textDuration = 1.5f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake() => instance = this;

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType t = type switch
        {
            HitData.DamageModifier.Immune => TextType.Immune,
            HitData.DamageModifier.Resistant => TextType.Resistant,
            HitData.DamageModifier.VeryResistant => TextType.Resistant,
            HitData.DamageModifier.Weak => TextType.Weak,
            HitData.DamageModifier.VeryWeak => TextType.Weak,
            _ => TextType.Normal
        };
        ShowText(t, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) =>
        ShowText(type, pos, dmg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        float distance = Player.m_localPlayer ? Vector3.Distance(Player.m_localPlayer.transform.position, pos) : 0f;
        AddInworldText(type, pos, distance, text, player);
    }

    /// <summary>
    /// The distance and mySelf arguments are ignored. Every text is kept in m_worldTexts until
    /// LateUpdate ages it past m_textDuration, and nothing is rendered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        m_worldTexts.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_text = text });
    }

    private void LateUpdate()
    {
        foreach (WorldTextInstance t in m_worldTexts)
            t.m_timer += Time.deltaTime;
        m_worldTexts.RemoveAll(t => t.m_timer > m_textDuration);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public RectTransform m_uiElement;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();
    public bool[] m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
    public bool m_pinUpdateRequired;

    private void Awake()
    {
        instance = this;
        for (int i = 0; i < m_visibleIconTypes.Length; i++)
            m_visibleIconTypes[i] = true;
    }

    /// <summary>
    /// No icon is set on the new pin in this stub, unlike the game, which picks a sprite for the
    /// pin type.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_type = type, m_name = name, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement)
            Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
    }

    private void Update() => UpdatePins();

    /// <summary>
    /// This only clears the update flag. Unlike the game's minimap, no pin markers are created, so
    /// this code never sets m_uiElement.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins() => m_pinUpdateRequired = false;
}
