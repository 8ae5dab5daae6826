using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui;

/// <summary>
/// Gamepad navigation for a window built from plain uGUI buttons and mouse-wheel scroll lists.
/// Nothing runs unless the pad is the last input that arrived AND the player has opted in with
/// GamepadControls, so mouse/keyboard play is untouched.
///
/// Spatial: the stick moves to the nearest control in that direction, the face buttons are
/// A = the control, X = its alternate. Vertical overflow is caught by the enclosing ScrollRect
/// and scrolled into view.
/// </summary>
public sealed class PadNav
{
    public struct Target
    {
        public RectTransform Rect;
        public Action Press;        // A
        public Action? Alt;         // X
    }

    /// <param name="root">The panel the windows are parented to directly: search scope AND coordinate space.</param>
    /// <param name="extra">List tiles that are not buttons; rebuilt each pass.</param>
    public PadNav(RectTransform root, Action back, Func<IEnumerable<Target>>? extra = null) {
        _root = root;
        _back = back;
        _extra = extra;
    }

    private readonly RectTransform _root;
    private readonly Action _back;
    private readonly Func<IEnumerable<Target>>? _extra;
    private readonly List<Target> _targets = [];
    private readonly List<Button> _buttons = [];
    private readonly Vector3[] _corners = new Vector3[4];
    private RectTransform? _frame;
    private string? _focus;
    private int _lastFrame = -10;
    private Vector2 _lastCentre;

    /// <summary>
    /// Path (child names joined from root) of the control focus starts on. Consulted whenever
    /// there is no current focus.
    /// </summary>
    public string? Preferred;

    /// <summary>Face buttons the game maps to actions: eaten on open so A doesn't pick up what's beneath.</summary>
    private static readonly string[] FaceButtons = ["JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyUse", "JoyJump", "JoyDodge"];

    /// <summary>Call once per frame from the window's Update.</summary>
    public void Update()
    {
        // First pass after a hide/show: the tiles changed, so any remembered control is gone.
        bool opening = Time.frameCount > _lastFrame + 1;
        _lastFrame = Time.frameCount;

        // Leaving the pad or opting out hides the frame but keeps focus, so it resumes where it
        // was.
        if (!ZInput.IsGamepadActive() || !ModConfig.GamepadControls.Value) {
            ShowFrame(null);
            return; // no per-frame gathering
        }
        if (opening) {
            // Clears the press that opened the window so it isn't read again here or by the game.
            Consume();
            // Paths are only meaningful within one showing, so a stale one is dropped.
            _focus = null; // forget a control from the window before last
        } else if (ZInput.GetButtonDown("JoyButtonB")) {
            Consume();
            _back?.Invoke();
            return;
        }

        Gather();
        // Focus is stored as a path, not an index, because targets are rebuilt every frame and
        // their order can change.
        int sel = Find(_focus);
        // No current focus: take the preferred control, else the top-left on opening, else the
        // control nearest where focus last was.
        if (sel < 0 && _targets.Count > 0) {
            sel = Find(Preferred);
            if (sel < 0) {
                // A zero last centre means focus has never been placed, so Nearest would have
                // nothing to aim at.
                sel = opening || _lastCentre == Vector2.zero ? TopLeft() : Nearest(_lastCentre);
            }
            _focus = Path(_targets[sel].Rect);
        }
        // Only reached with no targets at all.
        if (sel < 0) {
            ShowFrame(null);
            return;
        }

        Vector2 dir = Direction();
        if (dir != Vector2.zero) {
            int next = Step(sel, dir);
            // -1 means nothing lies that way, so focus stays put at the edge.
            if (next >= 0) {
                sel = next;
                _focus = Path(_targets[sel].Rect);
            }
        }

        Target cur = _targets[sel];
        ScrollIntoView(cur.Rect);
        _lastCentre = Centre(cur.Rect);
        ShowFrame(cur.Rect);

        if (opening) {
            // Opening returns before A/X, so the button that opened the window can't also press
            // the first control.
            return; // drew the frame; honour A/X from the next frame only
        }
        if (ZInput.GetButtonDown("JoyButtonA")) {
            Consume();
            cur.Press?.Invoke();
        } else if (ZInput.GetButtonDown("JoyButtonX")) {
            Consume();
            cur.Alt?.Invoke();
        }
    }

    /// <summary>
    /// Clears the face buttons so a press handled here isn't also read by the game, and holds
    /// off player input briefly.
    /// </summary>
    private static void Consume()
    {
        foreach (var button in FaceButtons)
            ZInput.ResetButtonStatus(button);
        // The 0.25 s delay stops the player from reacting to the same press after the window acts
        // on it.
        PlayerController.SetTakeInputDelay(0.25f);
    }

    /// <summary>For the windows whose host owns its life cycle.</summary>
    public void Hide() => ShowFrame(null);

    /// <summary>Every interactable, enabled button under the root, then the active extra tiles.</summary>
    private void Gather()
    {
        _targets.Clear();
        // Passing false skips inactive objects; the list is reused to avoid allocating each frame.
        _root.GetComponentsInChildren(false, _buttons);
        foreach (var button in _buttons) {
            if (!button.IsInteractable() || !button.isActiveAndEnabled) {
                continue;
            }
            // Copied to a local so each Press lambda captures its own button.
            var b = button;
            _targets.Add(new Target {
                Rect = (RectTransform)b.transform,
                Press = () => b.onClick.Invoke(),
            });
        }
        if (_extra != null) {
            foreach (var t in _extra()) {
                // Extra tiles may be destroyed or hidden between passes; a destroyed Rect fails
                // the Unity bool check.
                if (t.Rect && t.Rect.gameObject.activeInHierarchy) {
                    _targets.Add(t);
                }
            }
        }
    }

    private static Vector2 Direction()
    {
        // Checked in order, so with several pressed in one frame up wins over down, down over
        // left, left over right.
        if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp")) return Vector2.up;
        if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")) return Vector2.down;
        if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) return Vector2.left;
        if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) return Vector2.right;
        return Vector2.zero;
    }

    /// <summary>
    /// Nearest target more than a unit along the direction, scored by that progress plus
    /// off-axis error weighted double. -1 if nothing lies that way.
    /// </summary>
    private int Step(int from, Vector2 dir)
    {
        Vector2 here = Centre(_targets[from].Rect);
        int best = -1;
        float bestScore = float.MaxValue;
        for (int i = 0; i < _targets.Count; i++) {
            if (i == from) {
                continue;
            }
            Vector2 delta = Centre(_targets[i].Rect) - here;
            float along = Vector2.Dot(delta, dir);
            // The one-unit margin skips controls level with the current one, such as neighbours in
            // the same row when moving up.
            if (along <= 1f) {
                continue;
            }
            // Cross product magnitude: distance off the movement axis. Moving right with delta
            // (40, 10) gives along 40, error 10, score 60.
            float error = Mathf.Abs(delta.x * dir.y - delta.y * dir.x);
            float score = along + error * 2f;
            if (score < bestScore) {
                bestScore = score;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Left end of the top row. Close is kept back - it's the one control pressing A mis-hits
    /// into leaving.
    /// </summary>
    private int TopLeft()
    {
        int best = -1;
        for (int i = 0; i < _targets.Count; i++) {
            if (_targets[i].Rect.name == "Close") {
                continue;
            }
            if (best < 0) {
                best = i;
                continue;
            }
            Vector2 c = Centre(_targets[i].Rect);
            Vector2 b = Centre(_targets[best].Rect);
            // Controls within one unit vertically count as one row; higher wins first, then
            // further left.
            if (c.y > b.y + 1f || (Mathf.Abs(c.y - b.y) <= 1f && c.x < b.x)) {
                best = i;
            }
        }
        // If Close is the only target, it is chosen anyway.
        return best >= 0 ? best : 0;
    }

    /// <summary>Closest control to a point, for handing focus back to where the player was looking.</summary>
    private int Nearest(Vector2 point)
    {
        // Starting at 0 keeps the result a valid index when targets exist, which the caller
        // ensures.
        int best = 0;
        float bestSq = float.MaxValue;
        for (int i = 0; i < _targets.Count; i++) {
            float sq = (Centre(_targets[i].Rect) - point).sqrMagnitude;
            if (sq < bestSq) {
                bestSq = sq;
                best = i;
            }
        }
        return best;
    }

    private int Find(string? path)
    {
        if (string.IsNullOrEmpty(path)) {
            return -1;
        }
        for (int i = 0; i < _targets.Count; i++) {
            if (Path(_targets[i].Rect) == path) {
                return i;
            }
        }
        return -1;
    }

    private string Path(Transform t)
    {
        string path = Name(t);
        // Stops at the root, so paths are relative to it and match across rebuilds.
        for (var p = t.parent; p != null && p != _root; p = p.parent) {
            path = Name(p) + "/" + path;
        }
        return path;
    }

    /// <summary>
    /// The name, with its place among earlier siblings of that name (Switch, Switch#1, ...), so twin
    /// controls don't share a path and focus doesn't snap back to the first of them.
    /// </summary>
    private static string Name(Transform t)
    {
        int twins = 0;
        for (int i = 0; i < t.GetSiblingIndex(); i++) {
            if (t.parent.GetChild(i).name == t.name) {
                twins++;
            }
        }
        return twins == 0 ? t.name : t.name + "#" + twins;
    }

    private Vector2 Centre(RectTransform rt)
    {
        rt.GetWorldCorners(_corners);
        // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the centre in world
        // space.
        return (_corners[0] + _corners[2]) * 0.5f;
    }

    /// <summary>
    /// Scrolls the nearest enclosing ScrollRect just enough to bring the control into its viewport.
    /// Vertical only. Velocity is cleared so a scroll still in flight can't drag it straight back.
    /// </summary>
    private void ScrollIntoView(RectTransform rt)
    {
        var scroll = rt.GetComponentInParent<ScrollRect>();
        // A control outside the scroll content, such as a header, is left alone.
        if (scroll == null || scroll.content == null || !rt.IsChildOf(scroll.content)) {
            return;
        }
        var view = scroll.viewport ? scroll.viewport : (RectTransform)scroll.transform;
        rt.GetWorldCorners(_corners);
        float top = _corners[1].y, bottom = _corners[0].y;
        view.GetWorldCorners(_corners);
        float viewTop = _corners[1].y, viewBottom = _corners[0].y;

        // Positive shift: the control sticks out above, so content moves down; negative moves it
        // up.
        float shift = top > viewTop ? top - viewTop : bottom < viewBottom ? bottom - viewBottom : 0f;
        if (shift == 0f) {
            return;
        }
        // Content moving DOWN by `shift` on screen == anchoredPosition falling by that, divided by
        // the world scale it's rendered at.
        float scale = scroll.content.lossyScale.y;
        scroll.velocity = Vector2.zero;
        // A zero or negative scale is treated as 1 so the division can't blow up or flip
        // direction.
        scroll.content.anchoredPosition -= new Vector2(0f, shift / (scale > 0f ? scale : 1f));
    }

    /// <summary>Four thin bars tracing the focused control, built once.</summary>
    private void ShowFrame(RectTransform? target)
    {
        if (target == null) {
            if (_frame) {
                // The frame outlives hide/show and is reactivated instead of rebuilt.
                _frame!.gameObject.SetActive(false);
            }
            return;
        }
        if (!_frame) {
            _frame = UiFactory.Rect("PadFocus", _root);
            for (int i = 0; i < 4; i++) {
                var edge = UiFactory.Rect("Edge" + i, _frame);
                var img = edge.gameObject.AddComponent<Image>();
                img.sprite = UiFactory.White;
                img.color = UiFactory.AccentColor;
                img.raycastTarget = false;
                // Edge 0 is bottom, 1 right, 2 top, 3 left; each stretches along one side and is 3
                // units thick.
                edge.anchorMin = new Vector2(i == 1 ? 1f : 0f, i == 2 ? 1f : 0f);
                edge.anchorMax = new Vector2(i == 3 ? 0f : 1f, i == 0 ? 0f : 1f);
                edge.pivot = new Vector2(i == 1 ? 1f : 0f, i == 2 ? 1f : 0f);
                edge.sizeDelta = i is 1 or 3 ? new Vector2(3f, 0f) : new Vector2(0f, 3f);
                edge.anchoredPosition = Vector2.zero;
            }
        }
        _frame!.gameObject.SetActive(true);
        // Drawn last so it sits over the window it outlines.
        _frame.SetAsLastSibling();
        target.GetWorldCorners(_corners);
        Vector2 a = _root.InverseTransformPoint(_corners[0]);
        Vector2 b = _root.InverseTransformPoint(_corners[2]);
        _frame.anchorMin = _frame.anchorMax = _frame.pivot = new Vector2(0.5f, 0.5f);
        // With the frame centred, its position is measured from the root's centre, while the
        // corners are relative to the root's pivot: shift by the difference.
        Vector2 shift = (new Vector2(0.5f, 0.5f) - _root.pivot) * _root.rect.size;
        _frame.anchoredPosition = (a + b) * 0.5f - shift;
        // Six units larger each way leaves a 3-unit margin, so the 3-unit bars sit just outside
        // the control.
        _frame.sizeDelta = b - a + new Vector2(6f, 6f);
    }
}
