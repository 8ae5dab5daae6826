using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>The Eddga dies on its own rig: it plays its death animation and sinks back into the
/// ground.</summary>
public class EddgaDeath : MonoBehaviour
{
    public const float Lifetime = 5f;
    private RigPlayer _rig;
    private float _t;

    private void Start()
    {
        transform.localScale = Vector3.one * Eddga.Def.Scale;
        _rig = RigPlayer.Create(transform, "RO_Eddga", Eddga.Def.TemplateMaterial);
        if (!(bool)_rig)
            return;
        _rig.Marker += m =>
        {
            // Substring(6) drops the six-character "sound:" prefix, leaving only the sound name.
            if (m.StartsWith("sound:"))
                RoMobVisual.PlaySound(Eddga.Def, m.Substring(6), transform.position, 1f);
        };
        _rig.Play("die", true);
    }

    private void Update()
    {
        if (!(bool)_rig)
            return;
        _t += Time.deltaTime;
        // Sinking starts 3.4 s in and ends at 4.8 s, before the 5 s Lifetime; at 4.1 s the rig
        // sits 0.4 below.
        float sink = Mathf.Clamp01((_t - 3.4f) / 1.4f);
        _rig.transform.localPosition = Vector3.down * (0.8f * sink);
    }
}
