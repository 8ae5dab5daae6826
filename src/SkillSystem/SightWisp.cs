/*
 * Keeps a networked wisp orbiting its caster until the Sight buff runs out. Bind records the
 * caster's ID and an expiry time on the shared object so that any peer can recover them. The
 * owning peer's LateUpdate then finds the caster, moves the wisp and destroys it once the caster
 * is gone or dead or the time has passed. Follows and Dismiss let the casting code reuse or remove
 * an existing wisp.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// The living sign of Sight: one ball circling the caster for the length of the buff,
/// holding its place beside them wherever they move, and gone with the buff.
/// </summary>
public class SightWisp : MonoBehaviour
{
    private const string ByKey = "RO_Sight_By";
    private const string UntilKey = "RO_Sight_Until";
    private const float Radius = 0.9f;
    private const float Height = 2.1f;
    private const float DegreesPerSecond = 110f;

    private ZNetView _nview;
    private Player _caster;
    private Vector3 _velocity;
    private float _angle;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // A random starting angle gives each wisp its own place on the circle.
        _angle = Random.Range(0f, 360f);
    }

    public bool Follows(Player p) =>
        _nview && _nview.IsValid() && _nview.GetZDO().GetZDOID(ByKey) == p.GetZDOID();

    public void Bind(Player p, float seconds)
    {
        if (!_nview || !_nview.IsValid()) return;
        ZDO zdo = _nview.GetZDO();
        zdo.Set(ByKey, p.GetZDOID());
        // The expiry is stored in network-time ticks, so 180 seconds adds 1,800,000,000 ticks to
        // the current time.
        zdo.Set(UntilKey, ZNet.instance.GetTime().Ticks + System.TimeSpan.FromSeconds(seconds).Ticks);
        _caster = p;
    }

    public void Dismiss()
    {
        // Only the owner may destroy the networked object, so on other peers this does nothing.
        if (_nview && _nview.IsValid() && _nview.IsOwner()) _nview.Destroy();
    }

    private void LateUpdate()
    {
        if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
        ZDO zdo = _nview.GetZDO();
        // _caster is set only by Bind, so a peer that gains ownership later looks the caster up
        // from the stored ID instead.
        if (!_caster)
        {
            GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo.GetZDOID(ByKey)) : null;
            _caster = instance ? instance.GetComponent<Player>() : null;
        }
        // If no expiry was ever stored, the default of 0 counts as already passed and the wisp is
        // removed.
        if (!_caster || _caster.IsDead() || ZNet.instance.GetTime().Ticks >= zdo.GetLong(UntilKey, 0))
        {
            _nview.Destroy();
            return;
        }
        // At 110 degrees a second, one full circle takes about 3.3 seconds, and the height bobs by
        // up to 0.12 up or down.
        _angle = Mathf.Repeat(_angle + DegreesPerSecond * Time.deltaTime, 360f);
        float r = _angle * Mathf.Deg2Rad;
        float bob = Mathf.Sin(Time.time * 2.3f) * 0.12f;
        Vector3 target = _caster.transform.position + new Vector3(Mathf.Cos(r) * Radius, Height + bob, Mathf.Sin(r) * Radius);
        if (Vector3.Distance(transform.position, target) > 15f) // warped along: catch up at once
        {
            transform.position = target;
            _velocity = Vector3.zero;
            return;
        }
        transform.position = Vector3.SmoothDamp(transform.position, target, ref _velocity, 0.12f);
    }
}
