using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    // The hit an ability left behind, expressed as the world shaking once.
    public class ShakeOnSpawn : MonoBehaviour
    {
        public float Strength = 1f;

        void Start()
        {
            // Nothing shakes when there is no game camera.
            if (GameCamera.instance)
                GameCamera.instance.AddShake(transform.position, 20f, Strength, false);
        }
    }
}
