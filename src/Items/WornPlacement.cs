using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Items
{
    // Placement for a prop worn on a bone: the parent's scale is compensated on the local axes.
    public static class WornPlacement
    {
        public static readonly Quaternion BodyAxes = Quaternion.identity;

        /// <summary>
        /// A fixed orientation to be passed in as tilt or bodyToBone; its meaning depends on the
        /// bone it is used with.
        /// </summary>
        public static readonly Quaternion Head = new Quaternion(-0.1351f, -0.6941f, -0.1352f, 0.6941f);

        // The first material of a mesh or skinned mesh renderer in the prefab, or null.
        public static Material MeshMaterial(GameObject prefab)
        {
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Other renderer types such as particles or lines are skipped.
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    if (renderer.sharedMaterial)
                    {
                        return renderer.sharedMaterial;
                    }
                }
            }
            return null;
        }

        // bodyToBone carries a direction into the bone's frame.
        public static void Place(Transform worn, Vector3 offset, Quaternion tilt, Quaternion bodyToBone)
        {
            var parent = worn.parent;
            if (!parent)
            {
                return;
            }
            var s = parent.lossyScale;
            // A floor of 0.001 keeps a zero or near-zero parent scale from giving an infinite
            // compensation.
            var compensate = new Vector3(1.0f / Mathf.Max(0.001f, s.x),
                1.0f / Mathf.Max(0.001f, s.y),
                1.0f / Mathf.Max(0.001f, s.z));
            // The offset is turned into the bone's frame first and then divided by the parent's
            // scale, so it stays at world size.
            worn.localPosition = Vector3.Scale(bodyToBone * offset, compensate);
            worn.localRotation = bodyToBone * tilt;
            // The local scale cancels the parent's lossy scale on each axis.
            worn.localScale = compensate;
        }
    }
}
