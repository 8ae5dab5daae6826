using System;
using RagnarokJobs.Integration;
using RagnarokJobs.Items;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs
{
    // Per-frame input for the mod: window keys, lock-on, the skill bar's
    // hotbar digits, and the gamepad's cast and page layers.
    public class SkillInput : MonoBehaviour
    {
        /// <summary>
        /// The Update calls for systems and lock-on run every frame, even with no local player or
        /// while typing; only the key handling below is gated.
        /// </summary>
        void Update()
        {
            var player = Player.m_localPlayer;
            SkillBarHud.EnsureCreated();
            Thief.Update(player);
            Assassin.Update(player);
            TrinketSlots.Update(player);
            SeneaLBridge.Tick();
            Hunter.Update(player);
            BuffMacro.Update(player);
            LockOn.Update(player);
            // Every key below is ignored with no player or while any text box is focused.
            if (player == null || IsTyping()) return;
            if (ModConfig.SkillWindowKey.Value.IsDown()) SkillWindow.Toggle();
            if (ModConfig.StatusWindowKey.Value.IsDown()) StatusWindow.Toggle();
            if (ModConfig.LootFilterKey.Value.IsDown()) LootFilterWindow.Toggle();
            if (ModConfig.BuildMaterialsKey.Value.IsDown()) BuildMaterialsWindow.Toggle();
            // While either of these windows is open, lock-on, the pad and the skill bar keys are
            // all skipped.
            if (SkillWindow.IsOpen || StatusWindow.IsOpen) return;
            PadLockOn(player);
            // A pad layer that is active consumes the frame, so the keyboard keys below are not
            // read.
            if (Pad(player)) return;
            if (ModConfig.LockOnKey.Value.IsDown()) LockOn.Toggle(player);
            if (ModConfig.SkillStackKey.Value.IsDown()) SkillBar.NextStack();
            if (ModConfig.ItemBarKey.Value.IsDown()) SkillBar.ShowItems();

            if (!player.TakeInput()) return;
            // Digits cast only when exactly one of skill mode and Alt is active. With skill mode
            // off and Alt held they cast from the shown stack; with skill mode on and Alt not held
            // they cast from Mode; with both or neither, they return and leave the digits to the
            // game's hotbar.
            if (SkillBar.InSkillMode == SkillBar.AltHeld) return;
            var stack = SkillBar.InSkillMode ? SkillBar.Mode : SkillBar.ShownStack;
            // This covers eight slots, from Hotbar1 through Hotbar8.
            for (var slot = 0; slot < 8; slot++)
                if (ZInput.GetButtonDown("Hotbar" + (slot + 1)))
                    SkillBar.CastSlot(player, stack, slot);
        }

        // Two layers:
        //   page layer - Y opens the skill window, X the status window;
        //   cast layer - a face button casts its pad slot, the d-pad steps
        //                the pad page, and R3 sheathes or draws.
        static bool Pad(Player player)
        {
            if (PadInput.PageLayer)
            {
                // The else-if means Y wins when both Y and X go down in the same frame.
                if (PadInput.Down("JoyButtonY")) SkillWindow.Open();
                else if (PadInput.Down("JoyButtonX")) StatusWindow.Open();
                // The page layer swallows all other pad and keyboard input while it is held.
                return true;
            }
            if (!PadInput.CastLayer) return false;

            var face = PadInput.FacePressed();
            // A negative value means no face button went down.
            if (face >= 0) SkillBar.CastPadSlot(player, face);
            else if (PadInput.Down("JoyDPadDown")) SkillBar.StepPadPage(1);
            else if (PadInput.Down("JoyDPadUp")) SkillBar.StepPadPage(-1);
            else if (PadInput.Down("JoyRStick"))
            {
                // This flag is set before toggling so that R3's later release is recognised as
                // part of the chord.
                _r3UnderLt = true;
                ToggleSheathe(player);
            }
            return true;
        }

        // Puts the weapons away when any hand holds one (not mid-attack or
        // dodge), otherwise draws them again, but not while swimming off
        // the ground.
        static void ToggleSheathe(Player p)
        {
            if (p.GetRightItem() != null || p.GetLeftItem() != null)
            {
                // A sheathe requested mid-attack or mid-dodge is dropped, not queued.
                if (!p.InAttack() && !p.InDodge()) p.HideHandItems(false, true);
            }
            else if (!p.IsSwimming() || p.IsOnGround())
            {
                if (!p.InDodge()) p.ShowHandItems(false, true);
            }
        }

        // Set when R3 was spent on the sheathe chord, so its release does
        // not also toggle lock-on.
        static bool _r3UnderLt;

        static void PadLockOn(Player player)
        {
            // Lock-on reacts to R3's release, not its press.
            if (!PadInput.Active || !PadInput.Up("JoyRStick")) return;
            var sheathedChord = _r3UnderLt;
            _r3UnderLt = false;

            // The flag is always cleared on release, even when a later check returns early.
            if (sheathedChord || PadInput.CastLayer
                || !player.TakeInput()
                || Hud.InRadial()) return;

            // Only a tap shorter than 0.33 s toggles lock-on; a longer hold does nothing.
            if (ZInput.GetButtonLastPressedTimer("JoyRStick") < 0.33f)
                LockOn.Toggle(player);
        }

        // Typing covers every window with text in it: chat, the Valheim console,
        // menus, and the mod's own text boxes in the loot filter and build
        // materials windows.
        static bool IsTyping()
        {
            return Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || LootFilterWindow.Typing || BuildMaterialsWindow.Typing;
        }
    }
}
