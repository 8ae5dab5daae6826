using System;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs
{
    // The mod's windows, as one group: whether any is open, closing them
    // all, Esc handling, and whether a hud area is covered by one.
    public static class Windows
    {
        /// <summary>
        /// A window must be listed here to be closed by Esc or CloseAll and to count in Cover.
        /// </summary>
        static readonly (Func<bool> Open, Action Close, Func<RectTransform> Panel)[] All =
        {
            (() => SkillWindow.IsOpen, SkillWindow.Close, () => SkillWindow.Panel),
            (() => StatusWindow.IsOpen, StatusWindow.Close, () => StatusWindow.Panel),
            (() => JobAltarWindow.IsOpen, JobAltarWindow.Close, () => JobAltarWindow.Panel),
            (() => WarpPortalWindow.IsOpen, WarpPortalWindow.Close, () => WarpPortalWindow.Panel),
            (() => AutoCookWindow.IsOpen, AutoCookWindow.Close, () => AutoCookWindow.Panel),
            (() => ForgingWindow.IsOpen, ForgingWindow.Close, () => ForgingWindow.Panel),
            (() => AppraisalWindow.IsOpen, AppraisalWindow.Close, () => AppraisalWindow.Panel),
            (() => LootFilterWindow.IsOpen, LootFilterWindow.Close, () => LootFilterWindow.Panel),
            (() => BuildMaterialsWindow.IsOpen, BuildMaterialsWindow.Close, () => BuildMaterialsWindow.Panel),
        };

        // The windows that Esc closes; the fallen window is not among them.
        static bool AnyClosable
        {
            get
            {
                foreach (var w in All) if (w.Open()) return true;
                return false;
            }
        }

        /// <summary>
        /// The fallen window counts as open here, even though Esc never closes it.
        /// </summary>
        public static bool AnyOpen => AnyClosable || FallenWindow.IsOpen;

        public static void CloseAll()
        {
            foreach (var w in All) w.Close();
        }

        /// <summary>
        /// The value -1 matches no frame, so the first Esc is never treated as already taken.
        /// </summary>
        static int _escFrame = -1;

        // Consumes this frame's Esc once: several callers polling in the
        // same frame all see it as taken. The loot filter window goes one
        // step back; otherwise every window closes at once.
        public static bool TookEscape()
        {
            // A second caller in the same frame is told Esc was taken without closing anything
            // again.
            if (_escFrame == Time.frameCount) return true;
            // Esc is left alone while the console or chat has focus, or when no closable window is
            // open.
            if (!AnyClosable || Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus())) return false;
            // While the game menu is showing, Esc belongs to the menu.
            if (Menu.instance && Menu.instance.m_root && Menu.instance.m_root.gameObject.activeSelf) return false;
            // Both ZInput and Unity's Input are checked, so Esc is caught through either one.
            if (!ZInput.GetKeyDown(KeyCode.Escape, false) && !Input.GetKeyDown(KeyCode.Escape)) return false;
            _escFrame = Time.frameCount;
            // The loot filter steps back one level per Esc and does not close the other windows.
            if (LootFilterWindow.IsOpen) LootFilterWindow.Back(); else CloseAll();
            return true;
        }

        // True when the given hud area overlaps the panel of an open window,
        // compared in screen space.
        public static bool Cover(RectTransform hud)
        {
            // A destroyed or missing hud counts as not covered.
            if (!AnyOpen || !hud) return false;
            var area = ScreenRect(hud);
            foreach (var w in All)
                if (w.Open() && Overlaps(w.Panel(), area)) return true;
            // The fallen window is checked separately because it is not in All.
            return FallenWindow.IsOpen && Overlaps(FallenWindow.Panel, area);
        }

        static bool Overlaps(RectTransform panel, Rect area)
            => panel ? ScreenRect(panel).Overlaps(area) : false;

        /// <summary>
        /// One shared corner buffer is reused by every call.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];

        // Screen space overlay takes a null camera, world space and camera
        // space their canvas camera.
        static Rect ScreenRect(RectTransform rt)
        {
            var canvas = rt.GetComponentInParent<Canvas>();
            var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            rt.GetWorldCorners(Corners);
            // Corner 0 is bottom-left and corner 2 is top-right, so min and max are true
            // screen-space bounds.
            var min = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            var max = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }

}
