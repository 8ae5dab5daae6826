/*
 * Places a networked Storm Gust area that strikes the caster's enemies in a series of frost
 * pulses. Spawn instantiates the visual prefab and writes the caster ID, damage and freeze seconds
 * onto its shared object. The owner's Update fires each pulse on schedule, and Pulse reads those
 * values back to hit every enemy in range. A per-target hit count decides which single hit also
 * carries the freeze.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// The ground of Storm Gust: ten frost pulses over its lifetime, each striking the caster's
/// enemies within reach; the third hit on a foe also freezes it.
/// </summary>
public class StormGustArea : MonoBehaviour
{
    private const string ByKey = "RO_SG_By";
    private const string DamageKey = "RO_SG_Dmg";
    private const string FreezeKey = "RO_SG_Freeze";
    private ZNetView _nview;
    private float _start;
    private int _pulses;
    public const float FirstPulse = 0.3f;

    public const float Lifetime = 4.8f;
    /// <summary>
    /// Does nothing if the prefab or its network object is missing, so a failed spawn leaves no
    /// area behind.
    /// </summary>
    public static void Spawn(Player caster, Vector3 spot, float damage, float freezeSeconds)
    {
        GameObject effect = SecondJobVisuals.StormGust;
        if (!effect) return;
        ZNetView v = Object.Instantiate(effect, spot, Quaternion.identity).GetComponent<ZNetView>();
        ZDO zdo = v?.GetZDO();
        if (zdo == null) return;
        zdo.Set(ByKey, caster.GetZDOID());
        zdo.Set(DamageKey, damage);
        zdo.Set(FreezeKey, freezeSeconds);
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // The start time and pulse count live on this instance, so a peer that takes ownership
        // starts its own schedule from its Awake.
        _start = Time.time;
    }

    private void Update()
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        float age = Time.time - _start;
        // Pulse n is due at FirstPulse plus n intervals, and this loop fires every pulse that is
        // due, so a long frame can fire several at once.
        while (_pulses < SecondJobs.StormGustPulses && age >= FirstPulse + _pulses * SecondJobs.StormGustInterval)
        {
            _pulses++;
            Pulse();
        }
    }

    /// <summary>
    /// Counts how many pulses have struck each target, keyed by its network ID.
    /// </summary>
    private readonly Dictionary<ZDOID, int> _hits = new();

    private void Pulse()
    {
        ZDO zdo = _nview.GetZDO();
        GameObject instance = ZNetScene.instance.FindInstance(zdo.GetZDOID(ByKey));
        Player caster = instance ? instance.GetComponent<Player>() : null;
        float damage = zdo.GetFloat(DamageKey, 0f);
        // A pulse whose caster is not loaded still counts as spent and hits nothing.
        if (caster == null || damage <= 0f) return;
        Vector3 center = transform.position;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(caster, c)) continue;
            Vector3 d = c.transform.position - center;
            // Targets more than 4 metres above or below the center are skipped before the flat
            // distance, which allows for the target's radius, is checked.
            if (Mathf.Abs(d.y) > 4f) continue;
            d.y = 0f;
            if (d.magnitude > SecondJobs.StormGustRadius + c.GetRadius()) continue;
            ZDOID id = c.GetZDOID();
            _hits.TryGetValue(id, out int seen);
            _hits[id] = ++seen;
            // Only the hit whose count equals the freeze number carries the freeze, and every
            // other hit passes a freeze of 0.
            float freeze = seen == SecondJobs.StormGustFreezeOnHit ? zdo.GetFloat(FreezeKey, 0f) : 0f;
            SkillAttacks.SendHit(caster, c, new HitData.DamageTypes { m_frost = damage }, Skills.SkillType.ElementalMagic, SkillDamage.FreezeMarker(freeze));
        }
    }
}
