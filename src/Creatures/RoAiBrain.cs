using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>
///     Target selection by the mob's AI mode: Angry keeps taking the nearest foe until it is hit
///     and then turns on whoever hurts it, RandomTarget switches now and then to a random foe in
///     range, and CastSensor turns on players casting nearby.
/// </summary>
public class RoAiBrain : MonoBehaviour
{
    public const float Sight = 30f;
    /// <summary>
    /// Smallest gap between two target switches caused by being hit or by a cast.
    /// </summary>
    public const float SwitchGap = 3f; // NEXTTARGETTIME

    private const float RandomGap = 5f; // how often a random target is picked
    /// <summary>
    /// The monster AI's current target is a private field, so it is read and written by reflection;
    /// if the field is missing, SetTarget does nothing.
    /// </summary>
    private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

    // every enabled brain, for cast sensing
    private static readonly List<RoAiBrain> Live = new();

    private Character _character;
    private MonsterAI _ai;
    private ZNetView _view;
    private RoMobSkillBrain _skills;
    private float _next;
    private float _switched;
    private float _random;
    private bool _hit;

    private void Awake()
    {
        _character = GetComponent<Character>();
        _ai = GetComponent<MonsterAI>();
        _view = GetComponent<ZNetView>();
        _skills = GetComponent<RoMobSkillBrain>();
    }

    /// <summary>
    /// A mob without a skill brain or definition acts as a Boss.
    /// </summary>
    private RoAiMode Mode => _skills && _skills.Def != null ? _skills.Def.RoAiMode : RoAiMode.Boss;

    private float Range => _skills && _skills.Def != null ? _skills.Def.RoAiSight : Sight;

    private void OnEnable() => Live.Add(this);
    private void OnDisable() => Live.Remove(this);

    /// <summary>
    /// Only the owning client retargets, so peers do not fight over the target.
    /// </summary>
    private bool Owner => _view && _view.IsValid() && _view.IsOwner()
                          && _character && !_character.IsDead() && _ai;

    private Character Current => Target?.GetValue(_ai) as Character;

    private void SetTarget(Character c)
    {
        if (!c || Target == null || c == Current) return;
        Target.SetValue(_ai, c);
        _ai.Alert();
    }

    private void Update()
    {
        // A full player scan once a second, not every frame.
        if (!Owner || Time.time < _next) return;
        _next = Time.time + 1f; // checked once a second

        var cur = Current;
        var mode = Mode;
        // An Angry mob keeps taking the nearest foe each second until it has been hit once; after
        // that it stays on whoever hurt it.
        var angry = (mode & RoAiMode.Angry) != 0 && !_hit;
        var wandering = (mode & RoAiMode.RandomTarget) != 0 && Time.time >= _random;
        // Keeps a live target unless an Angry or RandomTarget mode asks for a new one.
        if (cur && !cur.IsDead() && !angry && !wandering) return;

        Player near = null;
        var closest = Range;
        var pick = 0;
        foreach (var p in Player.GetAllPlayers())
        {
            if (!p || p.IsDead() || !BaseAI.IsEnemy(_character, p)) continue;
            // Detector mobs can see players that the normal senses would miss.
            if ((mode & RoAiMode.Detector) == 0 && !_ai.CanSenseTarget(p)) continue;
            var dist = Vector3.Distance(p.transform.position, transform.position);
            if (wandering)
            {
                // any foe in range, each with the same chance
                if (dist >= Range) continue;
                // Reservoir sampling: the k-th foe in range replaces the pick with chance 1/k, so
                // each ends up equally likely in one pass.
                if (Random.Range(0, ++pick) == 0) near = p;
            }
            else if (dist < closest)
            {
                closest = dist;
                near = p;
            }
        }

        // Re-armed even when no foe was found, so the random pick is tried again only after 5
        // seconds.
        if (wandering) _random = Time.time + RandomGap;
        if (near) SetTarget(near);
    }

    /// <summary>Something hit this mob; it turns on the attacker.</summary>
    internal void Attacked(Character attacker)
    {
        if (!Owner || !attacker || attacker.IsDead() || !BaseAI.IsEnemy(_character, attacker)) return;
        // Set before the switch gap check, so even a hit that is ignored ends the Angry mode's
        // nearest-foe picking.
        _hit = true;
        if (Time.time - _switched < SwitchGap) return; // NEXTTARGETTIME
        _switched = Time.time;
        SetTarget(attacker);
    }

    /// <summary>A player cast; cast-sensing mobs in range turn on the caster.</summary>
    public static void CastSensed(Player caster)
    {
        if (!caster || caster.IsDead()) return;
        foreach (var m in Live)
        {
            if (!m || !m.Owner || (m.Mode & RoAiMode.CastSensor) == 0) continue;
            if (!BaseAI.IsEnemy(m._character, caster) || Vector3.Distance(caster.transform.position, m.transform.position) > m.Range) continue;
            // A mob that is mid-attack finishes its swing before turning.
            if (m._character.InAttack()) continue;
            if (Time.time - m._switched < SwitchGap) continue;
            m._switched = Time.time;
            m.SetTarget(caster);
        }
    }
}
