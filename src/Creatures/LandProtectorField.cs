using System.Linq;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures {
  /// Land Protector: clears the skill areas and the friendly Pneuma fields inside its radius.
  public class LandProtectorField : MonoBehaviour {
    public const float Radius = 6f;
    public const float Seconds = 45f;

    float _next;

    void Update() {
      if (Time.time < _next) return;
      // Scanned every 0.3 seconds, since a scene-wide FindObjectsOfType is costly every frame.
      _next = Time.time + 0.3f;
      Clear<WizardArea>(); Clear<StormGustArea>(); Clear<PriestArea>();
      Clear<VenomDustArea>(); Clear<ThunderstormArea>();
      // Copied to an array because removing a field can change the Active list while it is looped
      // over.
      foreach (var pn in PneumaField.Active.ToArray())
        if (pn && !pn.Hostile && Inside(pn.transform.position)) Remove(pn.gameObject);
    }

    void Clear<T>() where T : MonoBehaviour {
      foreach (var v in FindObjectsOfType<T>())
        if (v && Inside(v.transform.position)) Remove(v.gameObject);
    }

    bool Inside(Vector3 p) {
      var d = p - transform.position;
      d.y = 0f;
      // A vertical cylinder, not a sphere: within 6 m horizontally and within 6 m above or below.
      return d.sqrMagnitude < Radius * Radius && Mathf.Abs(p.y - transform.position.y) < Radius;
    }

    /// Removes a field: a networked one by its owner, a local one directly.
    static void Remove(GameObject go) {
      var net = go.GetComponent<ZNetView>();
      // A valid networked field is destroyed only by its owner; an invalid one is left alone, and
      // only a plain object is destroyed locally.
      if (net && net.IsValid()) { if (net.IsOwner()) net.Destroy(); }
      else if (!net) Destroy(go);
    }
  }
}
