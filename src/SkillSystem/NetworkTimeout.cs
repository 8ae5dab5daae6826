/*
 * Removes networked objects once a deadline passes. Set stores the deadline on the object's ZDO as
 * an absolute server time, or falls back to a local timed Destroy when the object has no valid
 * ZNetView. Update then polls the ZDO on the owning client and destroys the object through
 * ZNetScene. Set only writes the deadline, so the object also needs a NetworkTimeout component for
 * it to be acted on.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
[SuppressMessage("ReSharper", "UseArrayCreationExpression")]
[SuppressMessage("ReSharper", "BuiltInTypeReferenceStyle")]
[SuppressMessage("ReSharper", "ConstantConditionalAccessQualifier")]
[SuppressMessage("ReSharper", "ConditionalAccessQualifierIsNonNullableAccordingToAPIContract")]
public class NetworkTimeout : MonoBehaviour
{
    private const string ZdoKey = "RO_DestroyAt";
    private ZNetView? _nview;
    private float _nextCheck;

    public static void
        Set(GameObject? go, float seconds)
    {
        if (!go)
        {
            return;
        }

        var nview = go.GetComponent<ZNetView>();
        if (!(nview == null! || !nview.IsValid()))
        {
            // TimeSpan ticks are 100 ns each. For example, seconds = 3 stores the current server
            // time plus 30,000,000 ticks.
            var value = ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(seconds).Ticks;
            nview.GetZDO().Set(ZdoKey, value);
        }
        else
        {
            // Without a valid view, Unity's delayed Destroy removes the object on this client
            // only.
            Destroy(go, seconds);
        }
    }

    private void
        Awake() =>
        _nview = GetComponent<ZNetView>();

    private void
        Update()
    {
        if (Time.time < _nextCheck)
        {
            return;
        }

        // The next check time is set before the ownership test, so every instance polls at most
        // twice a second.
        _nextCheck = Time.time + 0.5f;
        if (_nview == null! || !_nview.IsValid() || !_nview.IsOwner())
        {
            return;
        }

        long at = _nview.GetZDO().GetLong(ZdoKey);
        // A stored value of 0 means no deadline has been set.
        if (at == 0L)
        {
            return;
        }

        // GetTime() is server-synchronized, unlike DateTime.UtcNow which is the local machine clock.
        if (ZNet.instance.GetTime().Ticks >= at)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
