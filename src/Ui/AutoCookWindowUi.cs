using System;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RagnarokJobs.Ui
{
    /// <summary>
    /// The window's two small data types: a food on the list, and the row that shows it.
    /// </summary>
    public partial class AutoCookWindow
    {
        /// <summary>
        /// One food on the list: its key, its item, and the stock text shown beside it.
        /// </summary>
        private sealed class Food
        {
            /// <summary>
            /// The prefab or recipe key the rules are stored under.
            /// </summary>
            public string Key;
            /// <summary>
            /// Text already formatted: "slots + chests" for a station, "×batches" for a cauldron.
            /// </summary>
            public string Stock;
            public ItemDrop.ItemData Item;
        }

        /// <summary>
        /// One food: its gear opens the food's rules, and its switch turns the cooking on or off.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Root, Knob;
            public Image Gear, Icon, Track;
            public TextMeshProUGUI Name, Stock;
            /// <summary>
            /// The key of the food shown, or null while the row is hidden; the buttons check it.
            /// </summary>
            public string Prefab;
        }
    }
}
