// Stand-in for the SeneaL UI mod's inventory view (SeneaLUI.Inv): linked slot cells, character tab buttons, the repair and radius widgets, pad focus.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SeneaL.API;
using SeneaLUI.Components;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI.Inv
{
    public static class Slots
    {
        public static bool WalletOn => UiPlugin.Wallet != null && UiPlugin.Wallet.Value;
        public static bool KeysOn => UiPlugin.Keys != null && UiPlugin.Keys.Value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Park(Player player)
        {
            if (player == null)
            {
                return;
            }
            foreach (SlotDef def in CustomSlots.All.ToArray())
            {
                ItemDrop.ItemData item = def.Source?.Invoke(player);
                if (item != null)
                {
                    def.Take?.Invoke(player, item);
                }
            }
        }
    }

    public static class PadNav
    {
        private static FocusRing _ring;
        private static FocusRing _craftRing;
        private static PadScope _tabsScope;
        private static readonly List<RectTransform> Targets = new List<RectTransform>();

        internal static void Bind(FocusRing ring, FocusRing craftRing, PadScope tabsScope)
        {
            _ring = ring;
            _craftRing = craftRing;
            _tabsScope = tabsScope;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            Targets.Clear();
            if (_tabsScope != null && _tabsScope._root.gameObject.activeInHierarchy && InventoryView.Instance)
            {
                InventoryView.Instance.PadButtons(Targets);
            }
            Place(_ring, Targets.Count > 0 ? Targets[0] : null);
            Place(_craftRing, _craftRing == null ? null : _craftRing.Root.parent.Find("repair") as RectTransform);
        }

        private static void Place(FocusRing ring, RectTransform on)
        {
            if (ring == null)
            {
                return;
            }
            ring.Root.gameObject.SetActive(on);
            if (on)
            {
                ring.Root.position = on.position;
            }
        }
    }

    public class SlotView
    {
        public RectTransform Root;
    }

    public class LinkCell
    {
        public SlotView Slot;
        public SlotDef Def;
        public ItemDrop.ItemData Item;
        internal TextMeshProUGUI Label;
    }

    public class InventoryView : MonoBehaviour
    {
        internal static InventoryView Instance;
        private readonly List<LinkCell> _links = new List<LinkCell>();
        private readonly List<Button> _tabButtons = new List<Button>();
        private RectTransform _cells, _tabs;
        private TextMeshProUGUI _radius;

        private void Awake()
        {
            _cells = Rect("links", transform);
            _tabs = Rect("tabs", transform);
            InventoryGui gui = InventoryGui.instance;
            Transform craft = gui && gui.m_repairButton && gui.m_repairButton.transform.parent ? gui.m_repairButton.transform.parent : transform;
            Widget("repair", craft, "Repair", -80f).m_onLeftClick = _ =>
            {
                if (gui && gui.m_repairButton && gui.m_repairButton.interactable)
                {
                    gui.m_repairButton.onClick.Invoke();
                }
            };
            UIInputHandler radius = Widget("radius", craft, "", -150f);
            radius.m_onLeftClick = _ => UiPlugin.AreaRadius.Value = UiPlugin.AreaRadius.Value % 30 + 5;
            _radius = radius.GetComponentInChildren<TextMeshProUGUI>(true);
            PadNav.Bind(new FocusRing { Root = Rect("ring", transform) }, new FocusRing { Root = Rect("craftRing", craft) }, new PadScope { _root = _tabs });
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            int n = 0;
            if (player != null)
            {
                foreach (SlotDef def in CustomSlots.All.Where(d => d.Mode == SlotMode.Linked && d.Place == SlotPlace.Linked).OrderBy(d => d.Order))
                {
                    LinkCell cell = LinkCellAt(n++);
                    cell.Def = def;
                    cell.Item = def.Source?.Invoke(player);
                    cell.Label.text = cell.Item != null ? cell.Item.m_shared.m_name : def.Title;
                }
            }
            for (int i = _links.Count - 1; i >= n; i--)
            {
                Destroy(_links[i].Slot.Root.gameObject);
                _links.RemoveAt(i);
            }
            List<CharacterTab> tabs = CharacterTabs.All;
            for (int i = 0; i < tabs.Count; i++)
            {
                if (i == _tabButtons.Count)
                {
                    int at = i;
                    Button button = Rect("tab", _tabs).gameObject.AddComponent<Button>();
                    button.onClick.AddListener(() =>
                    {
                        if (at < CharacterTabs.All.Count)
                        {
                            CharacterTabs.All[at].OnClick?.Invoke();
                        }
                    });
                    Label(button.transform, "");
                    _tabButtons.Add(button);
                }
                _tabButtons[i].name = tabs[i].Id;
                _tabButtons[i].GetComponentInChildren<TextMeshProUGUI>(true).text = tabs[i].Title?.Invoke();
            }
            for (int i = _tabButtons.Count - 1; i >= tabs.Count; i--)
            {
                Destroy(_tabButtons[i].gameObject);
                _tabButtons.RemoveAt(i);
            }
            _radius.text = UiPlugin.AreaRadius.Value + " m";
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LinkCell LinkCellAt(int index)
        {
            while (_links.Count <= index)
            {
                var cell = new LinkCell();
                RectTransform root = Rect("slot" + _links.Count, _cells);
                Rect("hit", root).gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => LinkClick(cell);
                cell.Slot = new SlotView { Root = root };
                cell.Label = Label(root.Find("hit"), "");
                _links.Add(cell);
            }
            return _links[index];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PadButtons(List<RectTransform> into)
        {
            foreach (Button button in _tabButtons)
            {
                if (button.gameObject.activeInHierarchy)
                {
                    into.Add((RectTransform)button.transform);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LinkClick(LinkCell cell)
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            if (player == null || cell.Def == null)
            {
                return;
            }
            ItemDrop.ItemData drag = gui ? gui.m_dragItem : null;
            if (drag != null)
            {
                if ((cell.Def.Accepts == null || cell.Def.Accepts(drag)) && cell.Def.Put != null && cell.Def.Put(player, drag))
                {
                    gui.SetupDragItem(null, null, 1);
                }
            }
            else if (cell.Item != null)
            {
                cell.Def.Take?.Invoke(player, cell.Item);
            }
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static TextMeshProUGUI Label(Transform parent, string text)
        {
            TextMeshProUGUI label = Rect("text", parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = Themes.Font(ThemeFont.Body);
            label.text = text;
            return label;
        }

        private static UIInputHandler Widget(string name, Transform parent, string text, float x)
        {
            RectTransform root = Rect(name, parent);
            root.sizeDelta = new Vector2(64f, 32f);
            root.anchoredPosition = new Vector2(x, 0f);
            root.gameObject.AddComponent<CanvasGroup>();
            Label(root, text);
            return root.gameObject.AddComponent<UIInputHandler>();
        }
    }
}
