using HarmonyLib;
using RagnarokJobs.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui
{
    /// <summary>
    /// The window's statics and lifecycle: where it opens and closes.
    /// </summary>
    public partial class AutoCookWindow
    {
        // One window, any station.
        private static AutoCookWindow _instance;
        /// <summary>
        /// One gear sprite drawn once and shared by every row.
        /// </summary>
        private static Sprite _gear;
        private TextMeshProUGUI _empty, _hint, _keepLabel, _keepValue, _stopLabel, _stopValue, _title;
        private GameObject _canvasRoot;
        private PadNav _pad;
        private RectTransform _panel, _rules;

        /// <summary>
        /// The two rules and the two diamonds either side of the title.
        /// </summary>
        private RectTransform[] _ornament;

        /// <summary>The food whose two rules are open — none, until a row's gear opens it.</summary>
        private string _expanded;
        /// <summary>
        /// Unscaled time, so the timed refresh keeps going while game time is paused or slowed.
        /// </summary>
        private float _refreshAt;

        /// <summary>The cauldron this window opens against, when it is not open on a cooking station.</summary>
        private CraftingStation _cauldron;

        /// <summary>
        /// The station is checked first; when neither is set, the null view makes the rule methods
        /// return early.
        /// </summary>
        private ZNetView View => _station ? _station.m_nview : _cauldron ? _cauldron.m_nview : null;

        private Transform Where => _station ? _station.transform : _cauldron ? _cauldron.transform : null;

        /// <summary>
        /// Hidden windows stay alive between uses, so "open" means the canvas is active, not that
        /// an instance exists.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;

        /// <summary>
        /// Found by name, so it depends on Build naming the panel "Panel".
        /// </summary>
        public static RectTransform Panel => _instance != null ? (RectTransform)_instance._canvasRoot.transform.Find("Panel") : null;

        public static void Open(CookingStation station)
        {
            if (Player.m_localPlayer == null || !station) return;
            Show(station, null);
        }

        public static void Open(CraftingStation cauldron)
        {
            if (Player.m_localPlayer == null || !cauldron) return;
            Show(null, cauldron);
        }

        private static void Show(CookingStation station, CraftingStation cauldron)
        {
            // Other windows close first so only one takes input.
            Windows.CloseAll();
            if (_instance == null)
            {
                var go = new GameObject("RagnarokJobs_AutoCookWindow");
                // Kept across scene loads; Destroy is the only place it goes.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<AutoCookWindow>();
                _instance.Build();
            }
            _instance._station = station;
            _instance._cauldron = cauldron;
            // Each opening starts with every food's rules closed, even on the same station.
            _instance._expanded = null;
            _instance._canvasRoot.SetActive(true);

            // Jotunn's blocker is what takes the keyboard off the character between the game's own windows.
            Jotunn.Managers.GUIManager.BlockInput(true);
            _instance.Refresh();
        }

        public static void Close()
        {
            // Guarded so that calling this twice does not release Jotunn's input block twice.
            if (!IsOpen)
            {
                return;
            }
            _instance._canvasRoot.SetActive(false);
            _instance._station = null;
            _instance._cauldron = null;
            Jotunn.Managers.GUIManager.BlockInput(false);
        }

        /// <summary>Destroyed with the mod when the plugin goes, so a reload builds a fresh window instead of finding a dead one behind the singleton's back.</summary>
        public static void Destroy()
        {
            if (_instance == null) return;
            Close();
            Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        private void Update()
        {
            if (!IsOpen) return;
            _pad.Update();
            var me = Player.m_localPlayer;
            // Closes when the player walks more than 6 m from the station, the station is gone, or
            // auto cooking is switched off.
            if (me == null || !Where || Vector3.Distance(me.transform.position, Where.position) > 6f
                || !AutoCook.Enabled)
            {
                Close();
                return;
            }

            if (Time.unscaledTime >= _refreshAt)
                Refresh();
        }
    }
}
