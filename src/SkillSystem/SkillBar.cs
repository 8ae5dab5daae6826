using System.Collections.Generic;
using RagnarokJobs.Jobs;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Player-assembled skill bar: in skill mode the eight number keys trigger skills instead of
    /// items. Skills sit on pages of eight, and the page in view follows the page you switch to.
    /// </summary>
    public static class SkillBar
    {
        public const int Slots = 8;
        public const int PadSlots = 4;
        /// <summary>0: the number keys use items, otherwise the skill page on the number keys.</summary>
        public static int Mode { get; private set; }
        public static bool InSkillMode => Mode > 0;
        public static int Stacks => ModConfig.SkillStacks.Value;

        public static void NextStack()
        {
            var p = Player.m_localPlayer;
            if (p == null) { return; }
            // Starting from the item mode jumps back to the page in view; from a skill page it
            // tries the next page, wrapping from the last page to page 1.
            int next = Mode <= 0 ? ShownStack : (Mode % Stacks) + 1;
            for (int i = 0; i < Stacks; i++)
            {
                // Pages are 1-based: with 3 pages and next = 3, i = 0..2 tries pages 3, 1, 2, so
                // the current page is tried last.
                int s = ((next - 1 + i) % Stacks) + 1;
                if (HasSkills(p, s))
                {
                    // The only page with skills is the current one, so nothing changes and no
                    // message is shown.
                    if (s == Mode) { return; }
                    ShownStack = Mode = s;
                    p.Message(MessageHud.MessageType.TopLeft, "Keys 1-8: Skills " + Roman(Mode));
                    return;
                }
            }
            p.Message(MessageHud.MessageType.Center, "No skills on the skill bar: drag some from the skill window (" + ModConfig.Label(ModConfig.SkillWindowKey.Value) + ")");
        }

        public static bool HasSkills(Player p, int stack) { return HasSkills(p, stack, 0, Slots); }

        /// <summary>
        /// Sets the mode; a skill page also becomes the page in view.
        /// </summary>
        public static void SetStack(int stack)
        {
            // Mode 0 keeps the page in view, so returning to skills resumes on the same page.
            Mode = stack;
            if (stack > 0) { ShownStack = stack; }
        }

        public static void ShowItems()
        {
            if (Mode == 0) { return; }
            Mode = 0;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Keys 1-8: Items");
        }

        private static string Key(Job job, int stack, int slot)
        { return string.Format("RO_{0}_Bar_{1}_{2}", job, stack, slot); }

        public static SkillDef Get(Player p, int stack, int slot)
        {
            string id;
            // Slots are stored per job, so each job keeps its own bar; an empty slot or an id no
            // longer in SkillDb gives null.
            return p.m_customData.TryGetValue(Key(JobData.GetJob(p), stack, slot), out id) && SkillDb.TryGet(id, out var def) ? def : null;
        }

        public static void Set(Player p, int stack, int slot, SkillDef def)
        {
            string k = Key(JobData.GetJob(p), stack, slot);
            // Clearing removes the key so that HasSkills treats the slot as empty.
            if (def == null) { p.m_customData.Remove(k); }
            else { p.m_customData[k] = def.Id; }
        }

        /// <summary>0: the A-D half, 1: the E-H half of the current page.</summary>
        public static int PadHalf { get; private set; }

        /// <summary>
        /// D-pad paging: steps through the 4-slot halves of all pages.
        /// Only halves with skills on them are shown.
        /// </summary>
        public static void StepPadPage(int step)
        {
            var p = Player.m_localPlayer;
            if (p == null) { return; }
            int total = Stacks * 2;
            // Each page has two halves, so position = (page - 1) * 2 + half; page 2, half 1 gives
            // 3.
            int pos = (ShownStack - 1) * 2 + PadHalf;
            for (int i = 1; i <= total; i++)
            {
                // The double modulo keeps a negative step in range: pos 0, step -1, total 6 gives
                // 5, the second half of page 3.
                int np = (((pos + step * i) % total) + total) % total;
                int stack = np / 2 + 1;
                int half = np % 2;
                if (HasSkills(p, stack, half * PadSlots, PadSlots))
                {
                    // Reached only after a full lap, when the current half is the only one with
                    // skills.
                    if (np == pos) { return; }
                    ShownStack = stack;
                    // A page switch on the D-pad also moves the number keys while in skill mode;
                    // item mode is kept.
                    if (Mode > 0) { Mode = stack; }
                    PadHalf = half;
                    p.Message(MessageHud.MessageType.TopLeft, string.Format("Skills {0}, slots {1}-{2}", Roman(stack), half * PadSlots + 1, half * PadSlots + PadSlots));
                    return;
                }
            }
            p.Message(MessageHud.MessageType.Center, "No skills on the skill bar: put some on it in the skill window (LB + Y)");
        }

        public static void CastPadSlot(Player p, int index)
        { CastSlot(p, ShownStack, PadHalf * PadSlots + index); }

        private static bool HasSkills(Player p, int stack, int from, int count)
        {
            for (int i = from; i < from + count; i++) { if (Get(p, stack, i) != null) { return true; } }
            return false;
        }

        /// <summary>Whether either Alt key is held.</summary>
        public static bool AltHeld
        { get { return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); } }

        public static void CastSlot(Player p, int stack, int slot)
        {
            var def = Get(p, stack, slot);
            // A macro entry is checked before the null test, so its number goes to BuffMacro
            // rather than being cast.
            if (BuffMacro.IsMacro(def)) { BuffMacro.Press(p, BuffMacro.NumberOf(def)); return; }
            if (def != null) { SkillCaster.TryCast(p, def); }
        }

        public static string Roman(int n)
        {
            switch (n)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                case 5: return "V";
                case 6: return "VI";
                case 7: return "VII";
                case 8: return "VIII";
                default: return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The skill page in view: the D-pad and the next page key follow it.</summary>
        public static int ShownStack { get; private set; } = 1;
    }
}
