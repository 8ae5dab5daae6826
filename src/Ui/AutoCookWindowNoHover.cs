using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Ui
{
    /// <summary>
    /// While the window is open, the player hovers nothing, so no interact prompt shows through it.
    /// </summary>
    public partial class AutoCookWindow
    {
        /// <summary>
        /// Clears what the local player hovers after the game has worked it out.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateHover))]
        public static class NoHoverPatch
        {
            /// <summary>
            /// Runs after the game picks the hovered object, so this clearing is what lasts for the
            /// frame.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                // Only the local player, and only while the window shows.
                if (IsOpen && __instance == Player.m_localPlayer)
                {
                    __instance.m_hovering = null;
                    __instance.m_hoveringCreature = null;
                }
            }
        }
    }
}
