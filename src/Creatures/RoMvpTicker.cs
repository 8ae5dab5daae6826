using System.Collections.Generic;
using Splatform;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    /// <summary>
    /// Every peer's housekeeping for MVPs: keeps a map pin for each boss's tomb. The minimap pin
    /// is client state, so every peer adds its own pin while the tomb stands and drops it when
    /// the boss returns. It also drives the MVP server tick.
    /// </summary>
    public class RoMvpTicker : MonoBehaviour
    {
        private float _nextServer;

        private float _nextPins;
        private readonly Dictionary<RoMvpDef, (Minimap.PinData pin, string label)> _pins = new();

        private void Update()
        {
            if (Time.time >= _nextServer)
            {
                // ServerTick runs every 30 seconds on every peer.
                _nextServer = Time.time + 30f;
                RoMvps.ServerTick();
            }
            if (Time.time < _nextPins) return;
            _nextPins = Time.time + 2f;
            // Without a minimap or zone system the cached pins are forgotten rather than removed.
            if (!Minimap.instance || !ZoneSystem.instance) { _pins.Clear(); return; }
            foreach (var mvp in RoMvps.All)
            {
                string label = null;
                Vector3 pos = Vector3.zero;
                // With no tomb, label stays null, so any existing pin is dropped and none is
                // re-added.
                if (RoMvps.TombInfo(mvp, out _, out pos))
                {
                    var left = RoMvps.Remaining(mvp);
                    label = $"{mvp.Mob.Name}'s Tomb ({(left > 0 ? RoMvps.Duration(left) : "stirring")})";
                }
                _pins.TryGetValue(mvp, out var cur);
                // A pin is rebuilt only when missing, relabelled or moved at least 1 unit, so it
                // does not flicker every 2 seconds.
                if (cur.pin == null || cur.label != label || Utils.DistanceXZ(cur.pin.m_pos, pos) >= 1f)
                {
                    if (cur.pin != null) Minimap.instance.RemovePin(cur.pin);
                    _pins.Remove(mvp);
                    if (label != null) _pins[mvp] = (Minimap.instance.AddPin(pos, Minimap.PinType.Boss, label, false, false), label);
                }
            }
        }

        private void OnDestroy()
        {
            if (!Minimap.instance) return;
            foreach (var (pin, _) in _pins.Values) Minimap.instance.RemovePin(pin);
            _pins.Clear();
        }
    }
}
