using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.Jobs;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// A hotbar slot can be a macro filled with the buffs to cast in order. It is one
/// button to press before a fight.
/// </summary>
/// <remarks>
/// The player's own sequences live in the character (<c>m_customData</c>), one set per job.
/// <para/>
/// - Only buffs the player has learned and can pay for are cast; the rest are skipped.<br/>
/// - A buff that still has more than <see cref="RefreshAt"/> seconds left is skipped.<br/>
/// - A buff only for others is skipped when no ally is aimed at.
/// </remarks>
public static class BuffMacro
{
    /// <summary>
    /// Number of macro slots; ids and the names shown in the slot run from 1 to Count.
    /// </summary>
    public const int Count = 2;
    /// <summary>
    /// Highest number of buffs one macro may hold; Toggle refuses to go beyond it.
    /// </summary>
    public const int MaxSkills = 4;

    /// <summary>A buff with more than this many seconds left is not cast again.</summary>
    public const float RefreshAt = 15f;

    private enum Kind { Ally, OthersOnly, Area, Self }

    /// <summary>buff skill → who it reaches and which buff stands for it.</summary>
    private static readonly Dictionary<string, (Kind kind, string buff)> Kinds = new()
    {
        ["blessing"] = (Kind.Ally, "blessing"),
        ["increase_agi"] = (Kind.Ally, "increase_agi"),
        ["kyrie_eleison"] = (Kind.Ally, "kyrie_eleison"),
        ["aspersio"] = (Kind.Ally, "aspersio"),
        ["impositio_manus"] = (Kind.OthersOnly, "impositio_manus"),
        ["suffragium"] = (Kind.OthersOnly, "suffragium"),
        ["angelus"] = (Kind.Area, "angelus"),
        ["bs_sacramenti"] = (Kind.Area, "bs_sacramenti"),
        ["magnificat"] = (Kind.Area, "magnificat"),
        ["endure"] = (Kind.Self, "endure"),
        ["improve_concentration"] = (Kind.Self, "concentration"),
        ["two_hand_quicken"] = (Kind.Self, "quicken"),
        ["sight"] = (Kind.Self, "sight"),
        ["enchant_poison"] = (Kind.Self, "enchant_poison"),
        ["poison_react"] = (Kind.Self, "poison_react"),
        ["fear_breeze"] = (Kind.Self, "fear_breeze"),
    };

    /// <summary>
    /// Placeholder skills for the hotbar; Execute does nothing, and Press and Update do the actual
    /// stepping.
    /// </summary>
    public static readonly SkillDef[] Defs = Enumerable.Range(1, Count).Select(n => new SkillDef
    {
        Id = MacroId(n),
        Name = "Buff Macro " + SkillBar.Roman(n),
        Abbrev = "M" + n,
        Active = true,
        MaxLevel = 1,
        Describe = _ => "",
        Execute = _ => false,
    }).ToArray();

    public static string MacroId(int n) => "buff_macro_" + n;

    public static bool IsMacro(SkillDef def) => def != null && def.Id.StartsWith("buff_macro_");

    public static int NumberOf(SkillDef def) =>
        IsMacro(def) && int.TryParse(def.Id.Substring("buff_macro_".Length), out int n) ? n : 0;

    public static bool IsBuff(SkillDef def) => def != null && Kinds.ContainsKey(def.Id);

    /// <summary>
    /// The job is part of the key, so each job keeps its own macros on the same character.
    /// </summary>
    private static string Key(Job job, int n) => "RO_" + job + "_Macro_" + n;

    /// <summary>The macro's skills, forgetting any that are no longer buffs.</summary>
    public static List<SkillDef> Get(Player p, int n)
    {
        List<SkillDef> skills = new();
        if (p == null || !p.m_customData.TryGetValue(Key(JobData.GetJob(p), n), out string stored)) return skills;
        // Ids that are unknown or no longer buffs are dropped when read; this is not written back
        // until the next Set.
        foreach (string id in stored.Split(','))
            if (SkillDb.TryGet(id, out var def) && IsBuff(def)) skills.Add(def);
        return skills;
    }

    private static void Set(Player p, int n, List<SkillDef> skills)
    {
        string key = Key(JobData.GetJob(p), n);
        // An empty macro removes the key rather than storing an empty string.
        if (skills.Count == 0) p.m_customData.Remove(key);
        else p.m_customData[key] = string.Join(",", skills.Select(d => d.Id));
    }

    /// <summary>Adds the buff if it is not there, removes it if it is; false when the macro is full (or the skill is not a buff).</summary>
    public static bool Toggle(Player p, int n, SkillDef def)
    {
        if (!IsBuff(def)) return false;
        var skills = Get(p, n);
        // Removal is attempted first: a buff already in the list is toggled off even when the list
        // is full.
        if (!skills.Remove(def))
        {
            if (skills.Count >= MaxSkills) return false;
            skills.Add(def);
        }
        Set(p, n, skills);
        return true;
    }

    public static void RemoveLast(Player p, int n)
    {
        var skills = Get(p, n);
        if (skills.Count == 0) return;
        skills.RemoveAt(skills.Count - 1);
        Set(p, n, skills);
    }

    public static void Clear(Player p, int n) => Set(p, n, new List<SkillDef>());

    /// <summary>What a hotbar slot shows for the macro.</summary>
    public static string Summary(Player p, int n)
    {
        var skills = Get(p, n);
        return skills.Count == 0 ? "empty" : string.Join(" → ", skills.Select(d => d.Name));
    }

    private static readonly Queue<SkillDef> Pending = new();

    /// <summary>When a buff the macro gave to an ally runs out, by the ally's ZDO and the buff.</summary>
    private static readonly Dictionary<(ZDOID, string), float> Given = new();

    public static bool IsRunning => _running > 0;

    private static int _running;

    /// <summary>The ally the current run casts ally buffs on.</summary>
    public static Character Locked { get; private set; }

    /// <summary>Starts the macro, or stops it if it is the one running. Anything already running stops first: one sequence at a time.</summary>
    public static void Press(Player p, int n)
    {
        if (!p) return;
        // Pressing the running macro again stops it rather than restarting it.
        if (_running == n) { Stop(p, "stopped"); return; }
        var skills = Get(p, n);
        if (skills.Count == 0)
        {
            p.Message(MessageHud.MessageType.Center, "Buff Macro " + SkillBar.Roman(n) + " is empty: add buffs in the skill window");
            return;
        }
        // Stopping first clears the queue of any other macro, so only one sequence runs at a time.
        Stop(p);
        // The ally is chosen once per run; every ally buff in the run goes to it.
        Locked = Acolyte.AimedAlly(p, RefreshAt, 10f);
        foreach (var def in skills) Pending.Enqueue(def);
        _running = n;
        // The step timeout counts from the press.
        _stepSince = Time.time;
        p.Message(MessageHud.MessageType.TopLeft,
            Locked != p ? "Buff Macro " + SkillBar.Roman(n) + " → " + NameOf(Locked) : "Buff Macro " + SkillBar.Roman(n));
    }

    /// <summary>How long a step may wait for the player to be free to cast before the run gives up.</summary>
    private const float StepTimeout = 3f;

    private static float _stepSince;

    private static void Stop(Player p, string why = null)
    {
        if (_running > 0 && why != null && p) p.Message(MessageHud.MessageType.TopLeft, "Buff Macro " + SkillBar.Roman(_running) + " " + why);
        Pending.Clear();
        _running = 0;
        Locked = null;
    }

    /// <summary>
    /// Steps through the macro: buffs that cannot or need not be cast are skipped at
    /// once, the next castable one waits until the player is free to act
    /// (<see cref="SkillCaster.DevNoCooldown"/> turns that wait off). Staggering,
    /// dodging or an attack, jump or block input stops it.
    /// </summary>
    public static void Update(Player p)
    {
        if (_running == 0) return;
        if (p == null || p.IsDead() || Fallen.IsFallen(p) || JobData.GetJob(p) == Job.Novice)
        {
            Stop(p);
            return;
        }
        if (Interrupted(p)) { Stop(p, "stopped"); return; }
        // The aimed ally died, left or walked out of range.
        if (Locked != null && Locked != p && (!Locked || Locked.IsDead() ||
            Vector3.Distance(Locked.transform.position, p.transform.position) > 17f))
        {
            Stop(p, "stopped: target out of reach");
            return;
        }

        // Buffs to be skipped are dequeued in the same frame; only one cast happens per frame.
        while (Pending.Count > 0)
        {
            SkillDef def = Pending.Peek();
            int level = SkillData.EffectiveLevel(p, def);
            string skip = Skip(p, def, level);
            if (skip == null)
            {
                if (!SkillCaster.DevNoCooldown)
                {
                    // The step waits while the action cooldown is running or the player is busy,
                    // for up to StepTimeout seconds.
                    if (SkillCaster.AcdFraction > 0f || !SkillAttacks.CanStartAction(p))
                    {
                        if (Time.time - _stepSince > StepTimeout) Stop(p, "stopped");
                        return;
                    }
                }
                // The step is dequeued before the cast, so a failed cast still moves on and is not
                // retried.
                Pending.Dequeue();
                _stepSince = Time.time;
                if (SkillCaster.TryCast(p, def))
                    Remember(p, def, level);
                return;
            }

            Pending.Dequeue();
            // An empty reason means a silent skip, such as an ally-only buff with no ally, or a
            // buff still running.
            if (skip.Length > 0)
                p.Message(MessageHud.MessageType.TopLeft, def.Name + ": " + skip);
        }
        // Reached when the queue is empty; it stops without a message.
        Stop(p);
    }

    /// <summary>Why the step cannot be cast right now ("" to skip it silently), or null when it can.</summary>
    private static string Skip(Player p, SkillDef def, int level)
    {
        if (level <= 0) return "not learned";
        if (!def.Implemented) return "coming soon";
        if (!SkillCaster.DevNoCooldown && SkillCaster.CooldownRemaining(def.Id) > 0f) return "on cooldown";
        if (!SkillAttacks.WeaponOk(def.Weapon, p.GetCurrentWeapon())) return "needs " + SkillAttacks.WeaponName(def.Weapon);
        var (kind, buff) = Kinds[def.Id];
        // Buffs for others only are skipped when no ally is aimed at, or the aim is the player.
        if (kind == Kind.OthersOnly && (Locked == null || Locked == p)) return "";
        // Remaining above RefreshAt (15 s) means the cast would waste resources, so it is skipped.
        if (Remaining(p, def.Id, kind, buff) > RefreshAt) return "";

        if (!SkillCaster.DevNoCooldown)
        {
            float stamina = def.StaminaFor(p, level);
            if (stamina > 0f && !p.HaveStamina(stamina)) return "not enough stamina";
            // The cost check uses the effective level, the same level used to cast.
            if (def.EitrCost(level) > 0f && !p.HaveEitr(def.EitrCost(level))) return "not enough eitr";
        }
        return null;
    }

    /// <summary>How long the buff still has: the player's own from their effects, an ally's from when the macro last gave it. Kyrie Eleison always counts as run out.</summary>
    private static float Remaining(Player p, string skill, Kind kind, string buff)
    {
        // Kyrie Eleison counts as run out every time, so the macro always casts it.
        if (skill == "kyrie_eleison") return 0f;
        if (kind == Kind.Self) return Buffs.Remaining(buff);
        // Area buffs and runs with no ally read the player's own timer.
        var target = kind == Kind.Area || Locked == null ? p : Locked;
        if (target == p)
        {
            var so = AcolyteBuffs.Get(p, buff);
            return so != null ? so.GetRemaningTime() : 0f;
        }
        // An ally's time left is known only from this macro's own record; a buff given some other
        // way reads as 0.
        if (!target || !Given.TryGetValue((target.GetZDOID(), buff), out float end)) return 0f;
        return Mathf.Max(0f, end - Time.time);
    }

    /// <summary>Notes when a buff given to the aimed ally runs out, so the next press does not cast it again too early.</summary>
    private static void Remember(Player p, SkillDef def, int level)
    {
        var (kind, buff) = Kinds[def.Id];
        if (kind == Kind.Self || Locked == null || Locked == p || kind == Kind.Area) return;
        // End time = now plus the buff's duration at this level; e.g. 60 s from t = 100 is stored
        // as 160.
        Given[(Locked.GetZDOID(), buff)] = Time.time + AcolyteBuffs.Seconds(buff, level);
    }

    /// <summary>Whether the player was staggered, knocked back or dodged, or pressed an attack, jump or block button.</summary>
    private static bool Interrupted(Player p)
    {
        if (p.IsStaggering() || p.IsKnockedBack() || p.InDodge()) return true;
        // Button presses count only while the player takes input, so typing in chat or a menu does
        // not stop the run.
        if (!p.TakeInput()) return false;
        return ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("SecondaryAttack") ||
            ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("Block") ||
            ZInput.GetButtonDown("JoyAttack") || ZInput.GetButtonDown("JoySecondaryAttack") ||
            ZInput.GetButtonDown("JoyDodge") || ZInput.GetButtonDown("JoyJump");
    }

    private static string NameOf(Character c) => c is Player pl ? pl.GetPlayerName() : Localization.instance.Localize(c.m_name);
}
