/*
 * Keeps a networked ice block in the world until a set network time. Spawn creates the block and
 * writes its health and an absolute expiry, in ticks, into the shared object data. Each frame,
 * only the owning peer's copy compares network time with that expiry and destroys the block once
 * it is reached. Every client whose local player is close enough plays a melt effect when its copy
 * is destroyed.
 */
using System;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    // A single Ice Wall block that is removed once its time runs out.
    public class IceWallBlock : MonoBehaviour
    {
        public const float Width = 1.2f;
        public const float Height = 2.2f;
        public const float Depth = 0.9f;
        private const string UntilKey = "RO_IceWallUntil";

        private ZNetView _nview;

        public static void Spawn(Vector3 at, Quaternion rot, float health, float seconds)
        {
            ZDO zdo = GameObject.Instantiate(WizardVisuals.IceWallBlock, at, rot)
                .GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            zdo.Set(ZDOVars.s_health, health);
            // Storing an absolute network time lets any owner check the same deadline; for
            // example, 10 seconds adds 100,000,000 ticks to the current time.
            zdo.Set(UntilKey, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(seconds).Ticks);
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            WizardVisuals.BuildIce(gameObject);
        }

        private void Update()
        {
            // Only the owner may destroy the networked object, so other peers wait for the removal
            // to reach them.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            long until = _nview.GetZDO().GetLong(UntilKey, 0L);
            // A value of 0 means no expiry was written, and such a block is never removed here.
            if (until != 0L && ZNet.instance.GetTime().Ticks >= until)
            {
                _nview.Destroy();
            }
        }

        // Shows the melt effect when the local player is close enough to see it.
        private void OnDestroy()
        {
            Player local = Player.m_localPlayer;
            // No effect is shown without a scene or a local player, or beyond 60 units.
            if (ZNetScene.instance == null || local == null
                || Vector3.Distance(local.transform.position, transform.position) > 60f)
            {
                return;
            }
            WizardVisuals.Melt(transform.position);
        }
    }
}
