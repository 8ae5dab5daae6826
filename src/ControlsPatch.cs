using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs;

/// <summary>The controller layout (Valheim's default layout): LT opens a skill-cast layer on the face buttons
/// (Y/X/B/A = hotbar slots 0-3), LB (without LT) opens the page layer, where the D-pad zooms the camera. LT + RB dodges.
/// While a layer is held, the buttons it uses are muted for the game (PadMutePatch). Off, or with another input layout:
/// the controller works as in vanilla.</summary>
public static class PadInput
{
    /// <summary>
    /// -1 never equals Time.frameCount, so the first read always polls.
    /// </summary>
    private static int _frame = -1;
    private static bool _lt;
    private static bool _lb;
    /// <summary>
    /// Set only while Raw is reading, so Muted lets the mod's own reads through.
    /// </summary>
    private static bool _raw;

    public static bool Active => ModConfig.GamepadControls.Value && ZInput.IsGamepadActive() && ZInput.InputLayout == InputLayout.Default;

    /// <summary>Cast layer (LT held): face buttons cast the hotbar slots (Y/X/B/A = 0-3), LT + RB dodges.</summary>
    public static bool CastLayer { get { Poll(); return _lt; } }
    /// <summary>Page layer (LB held, LT not): D-pad up/down zoom the camera.</summary>
    public static bool PageLayer { get { Poll(); return _lb && !_lt; } }

    private static void Poll()
    {
        // Polls at most once per frame; every later CastLayer or PageLayer read in that frame
        // reuses the result.
        if (_frame == Time.frameCount) return;
        // With the controls off, another layout or no play input, both layers read as released.
        bool on = Active && InPlay();
        // ZInput.GetButton here passes through the mute patch, but Muted never mutes the trigger
        // or bumper, so no loop forms.
        _lt = on && ZInput.GetButton("JoyLTrigger");
        _lb = on && ZInput.GetButton("JoyLBumper");
        _frame = Time.frameCount;
    }

    /// <summary>The local player takes input, isn't placing, and no radial menu or mod window is open.</summary>
    private static bool InPlay()
    {
        var player = Player.m_localPlayer;
        return player != null && player.TakeInput() && !player.InPlaceMode() && !Hud.InRadial() && !Windows.AnyOpen;
    }

    /// <summary>The face button pressed this frame as a hotbar slot (Y 0, X 1, B 2, A 3), -1 if none. Y, X, B, A
    /// order when several are pressed.</summary>
    public static int FacePressed()
    {
        // Fixed priority: with several pressed in one frame, only the first in Y, X, B, A order
        // counts.
        if (Down("JoyButtonY")) return 0;
        if (Down("JoyButtonX")) return 1;
        if (Down("JoyButtonB")) return 2;
        if (Down("JoyButtonA")) return 3;
        return -1;
    }

    public static bool Down(string name) => Raw(name, down: true);
    public static bool Held(string name) => Raw(name, down: false);
    /// <summary>
    /// A null down selects the button-up read.
    /// </summary>
    public static bool Up(string name) => Raw(name, null);

    private static bool Raw(string name, bool? down)
    {
        _raw = true;
        // The finally clears the flag even if the read throws, so muting does not stay off.
        try { return down == null ? ZInput.GetButtonUp(name) : down.Value ? ZInput.GetButtonDown(name) : ZInput.GetButton(name); }
        finally { _raw = false; }
    }

    /// <summary>Whether the lock-on shortcut's main key and all its modifiers are held.</summary>
    private static bool LockOnKeyHeld()
    {
        BepInEx.Configuration.KeyboardShortcut shortcut = ModConfig.LockOnKey.Value;
        if (!ZInput.GetKey(shortcut.MainKey, true)) return false;
        foreach (KeyCode key in shortcut.Modifiers) if (!ZInput.GetKey(key, true)) return false;
        return true;
    }

    /// <summary>True for a game input that must read as not pressed while a layer (or the lock-on key) is held.
    /// Off while Raw (the code's own polls read through it).</summary>
    public static bool Muted(string name)
    {
        // While the mod itself is reading, nothing is muted; otherwise its own polls would see
        // buttons as released.
        if (_raw) return false;
        switch (name)
        {
            // B and A, jump, dodge, use, block and radial are muted only under the cast layer,
            // since LT uses them for casting and RB dodging.
            case "JoyButtonB" or "JoyButtonA": case "JoyJump" or "JoyDodge" or "JoyUse" or "JoySecondaryAttack" or "JoyRadial": return CastLayer;
            // Hide is muted whenever the controller layer is active, held or not.
            case "JoyHide": return Active;
            case "GP": return LockOnKeyHeld();
            // Y and X also open windows with LB, so both layers mute them.
            case "JoyButtonY" or "JoyButtonX" or "JoySit" or "JoyInventory": return CastLayer || PageLayer;
            case "JoyDPadUp" or "JoyDPadDown": return CastLayer || PageLayer;
            // Only the cast layer mutes the game's own zoom; the page layer zooms through
            // PadZoomPatch.
            case "JoyCamZoomIn" or "JoyCamZoomOut": return CastLayer;
            case "JoyHotbarUse" or "JoyGP": return CastLayer || PageLayer;
            default: return false;
        }
    }
}

/// <summary>Muted buttons read as not pressed in ZInput (PadInput.Muted).</summary>
[HarmonyPatch(typeof(ZInput), nameof(ZInput.TryGetButtonState))]
public static class PadMutePatch
{
    /// <summary>
    /// Returning false skips ZInput's own lookup, so the muted button reads as not pressed.
    /// </summary>
    private static bool Prefix(string name, ref bool __result)
    {
        if (!PadInput.Muted(name)) return true;
        __result = false;
        return false;
    }
}

/// <summary>LB + D-pad up / down = camera closer / farther, zoomSens x dt per held frame (GameCamera.UpdateCamera's
/// own clamps run after this Prefix).</summary>
[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
public static class PadZoomPatch
{
    /// <summary>
    /// Changes only the distance; UpdateCamera's own range clamps run afterwards and keep it in
    /// bounds.
    /// </summary>
    private static void Prefix(GameCamera __instance, float dt)
    {
        if (!PadInput.PageLayer) return;
        // Up takes priority when both are held; the step scales with dt, so the zoom speed does
        // not depend on frame rate.
        if (PadInput.Held("JoyDPadUp")) __instance.m_distance -= __instance.m_zoomSens * dt;
        else if (PadInput.Held("JoyDPadDown")) __instance.m_distance += __instance.m_zoomSens * dt;
    }
}

/// <summary>LT + RB dodges with the cast layer: jump reads as pressed for the local player (Player.SetControls).</summary>
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
public static class PadDodgePatch
{
    private static void Prefix(Player __instance, ref bool jump)
    {
        // Only the local player, and only on the frame RB goes down; jump itself is muted under
        // the cast layer, so this is how the dodge gets in.
        if (__instance == Player.m_localPlayer && PadInput.CastLayer && PadInput.Down("JoyRBumper")) jump = true;
    }
}
