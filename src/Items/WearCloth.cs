using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using MagicaCloth2;

namespace RagnarokJobs.Items
{
    // Cloth on a body-shaped wear.  MagicaCloth simulates a double-sided copy (same shape, a
    // second face with flipped normals and reversed winding) while the skinned shells are hidden.
    // The top band is fixed, so the upper edge stays attached while the rest moves.
    public sealed class WearCloth : MonoBehaviour
    {
        private SkinnedMeshRenderer outer;
        private SkinnedMeshRenderer inner;
        private SkinnedMeshRenderer simulated;
        private GameObject simulation;
        private Mesh mesh;
        private MagicaCloth cloth;
        private float started;
        private bool finished;
        /// <summary>
        /// Set from the build callback and read in Update, so it is volatile; it only ever goes
        /// from 0 to 1.
        /// </summary>
        private volatile int buildResult;   // 0 waiting, 1 built; written from the build callback
        private const float PinTopFraction = 0.1f;
        private const float BuildTimeout = 30.0f;

        // The skinned copy stays up until the simulation is live.
        public void Begin(VisEquipment vis, WearModels.Wear wear)
        {
            outer = GetComponent<SkinnedMeshRenderer>();
            inner = transform.Find("inside").GetComponent<SkinnedMeshRenderer>();
            try
            {
                // No colliders to push off means no cloth.
                if (vis.m_clothColliders == null || !vis.m_clothColliders.Any(c => c))
                {
                    throw new InvalidOperationException("this body has no cloth colliders");
                }
                // The mask is computed before anything is created, so a wear without Spine2 or
                // with zero height throws and falls back with nothing to release.
                var pins = PinMask(wear);
                // The copy has twice the source's vertices, the second half being the back face,
                // so every per-vertex array below is the source array doubled.
                mesh = DoubleSided(wear.Outer);
                // Simulate on a copy, under its own object, so nothing of the real skin is touched.
                simulation = new GameObject("cloth") { layer = gameObject.layer };
                // Kept inactive while the renderer and cloth are added so that MagicaCloth does
                // not start building before its settings and pin attributes are filled in.
                simulation.SetActive(false);                            // no cloth until it is set
                simulation.transform.SetParent(transform, false);
                simulated = simulation.AddComponent<SkinnedMeshRenderer>();
                simulated.sharedMesh = mesh;
                // The copy reuses the outer shell's bones and bind poses, so it deforms exactly
                // like the skinned wear until the cloth takes over.
                simulated.bones = outer.bones;
                simulated.rootBone = outer.rootBone;
                simulated.sharedMaterials = outer.sharedMaterials;
                simulated.updateWhenOffscreen = true;
                var b = mesh.bounds;                                    // the cloth moves off the skin;
                // Growing the bounds by their own diagonal, a 1 m diagonal becoming 3 m, leaves
                // room for the cloth to swing without being culled.
                b.Expand(b.size.magnitude);                             // keep it in the frustum
                simulated.localBounds = b;
                simulated.enabled = false;                              // hidden until it simulates

                cloth = simulation.AddComponent<MagicaCloth>();
                var s = cloth.SerializeData;
                s.clothType = ClothProcess.ClothType.MeshCloth;
                s.sourceRenderers = new List<Renderer> { simulated };
                // Writing normals as well as positions keeps lighting right on the flipped back
                // face as it moves.
                s.meshWriteMode = ClothMeshWriteMode.PositionAndNormal;
                s.updateMode = ClothUpdateMode.Normal;
                s.cullingSettings.cameraCullingMode = CullingSettings.CameraCullingMode.Off;
                s.reductionSetting.simpleDistance = 0.0f;               // a reduced mesh cannot be pinned
                s.reductionSetting.shapeDistance = 0.0f;
                s.gravity = 5.0f;
                s.damping.SetValue(0.12f);
                s.radius.SetValue(0.025f);
                s.distanceConstraint.stiffness.SetValue(1.0f);
                s.triangleBendingConstraint.stiffness = 0.35f;
                s.angleRestorationConstraint.stiffness.SetValue(0.15f, 1.0f, 0.2f, true);
                s.angleRestorationConstraint.velocityAttenuation = 0.5f;
                s.inertiaConstraint.worldInertia = 0.8f;
                s.inertiaConstraint.localInertia = 0.9f;
                // A jump of more than 2 units or a turn past 150 degrees resets the cloth instead
                // of letting it fly after a teleport.
                s.inertiaConstraint.teleportMode = InertiaConstraint.TeleportMode.Reset;
                s.inertiaConstraint.teleportDistance = 2.0f;
                s.inertiaConstraint.teleportRotation = 150.0f;
                s.wind.influence = 0.35f;
                s.colliderCollisionConstraint.mode = ColliderCollisionConstraint.Mode.Edge;
                s.colliderCollisionConstraint.friction = 0.1f;
                s.colliderCollisionConstraint.colliderList =
                    new List<ColliderComponent>(vis.m_clothColliders.Where(c => c));
                // Both faces share the same pin mask, one entry per vertex of each face.
                cloth.GetSerializeData2().vertexAttributeList.Add((pins.Concat(pins)).ToArray());
                // Subscribed before building so that a fast completion is not missed.
                cloth.OnBuildComplete += Built;
                // Auto build is turned off before activation so that only the explicit BuildAndRun
                // below starts a build, after Initialize.
                cloth.DisableAutoBuild();
                simulation.SetActive(true);
                cloth.Initialize();
                var shelter = simulation.AddComponent<PlayerClothWindShelter>();
                if (vis.m_playerComponent)
                {
                    shelter.SetPlayer(vis.m_playerComponent);
                }
                // Update measures the build timeout from here.
                started = Time.realtimeSinceStartup;
                if (!cloth.BuildAndRun())
                {
                    FallBack("build rejected");
                }
            }
            catch (Exception e)
            {
                // Any failure while setting up, including a missing "inside" child or missing
                // colliders, ends in the skinned wear staying visible.
                FallBack(e.Message);
            }
        }

        // Everything within the top 10% of the mesh height is fixed, the rest moves.  Height is
        // taken through the Spine2 bind pose.
        private static MagicaCloth2.VertexAttribute[] PinMask(WearModels.Wear wear)
        {
            // The bind-pose index follows wear.Bones, which is the same order as the mesh's
            // bindposes.
            var spine = Array.IndexOf(wear.Bones, "Spine2");
            if (spine < 0)
            {
                throw new InvalidOperationException("no Spine2 bind pose for cloth pins");
            }
            var bind = wear.Outer.bindposes[spine];
            // Moving every vertex into the Spine2 bind frame measures height along the spine
            // instead of in the mesh's own axes.
            var heights = wear.Outer.vertices.Select(v => bind.MultiplyPoint3x4(v).y).ToArray();
            var top = heights.Max();
            var range = top - heights.Min();
            // A flat or empty mesh has no height to split, and Max on no vertices would already
            // have thrown.
            if (range <= 0.0f)
            {
                throw new InvalidOperationException("empty cloth height");
            }
            // Example: heights from 0.0 to 0.5 give a cutoff of 0.45, so vertices at 0.45 and
            // above stay fixed.
            var cutoff = top - range * PinTopFraction;
            return heights.Select(h => h >= cutoff ? VertexAttribute.Fixed : VertexAttribute.Move)
                .ToArray();
        }

        // The shell duplicated with the normals flipped and the winding reversed on the copy, so
        // the same vertex order serves the pin mask, weights and bind poses.
        private static Mesh DoubleSided(Mesh source)
        {
            var full = new Mesh { name = source.name + "_cloth" };
            var offset = source.vertexCount;
            // Past 65000 vertices 16-bit indices cannot address the back face, so the format is
            // widened before any triangles are set.
            if (offset * 2 > 65000)
            {
                full.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            var v = source.vertices;
            var n = source.normals;
            full.vertices = v.Concat(v).ToArray();
            full.normals = n.Concat(n.Select(x => -x)).ToArray();
            full.uv = source.uv.Concat(source.uv).ToArray();
            full.boneWeights = source.boneWeights.Concat(source.boneWeights).ToArray();
            // Both faces use the source's bone weights and bind poses unchanged, which is what
            // lets them skin to the same bones.
            full.bindposes = source.bindposes;
            full.subMeshCount = source.subMeshCount;
            for (var m = 0; m < source.subMeshCount; m++)
            {
                var front = source.GetTriangles(m);
                var back = new int[front.Length];
                for (var i = 0; i < front.Length; i += 3)
                {
                    // Back-face indices are offset by the source vertex count so they reach the
                    // duplicated vertices.
                    back[i] = front[i] + offset;
                    back[i + 1] = front[i + 2] + offset;        // swapping two fixes the facing
                    back[i + 2] = front[i + 1] + offset;
                }
                full.SetTriangles(front.Concat(back).ToArray(), m);
            }
            full.RecalculateBounds();
            full.RecalculateTangents();
            return full;
        }

        // May run off the main thread; only this flag crosses back to it.
        private void Built(MagicaCloth2.MagicaCloth sender, bool success)
        {
            // A failed build is left to Update, which sees the error in the process result.
            if (success)
            {
                buildResult = 1;
            }
        }

        private void Update()
        {
            if (finished)
            {
                return;
            }
            // An error in the process result is checked first, so it wins over a completed build
            // in the same frame.
            if (cloth && cloth.Process.Result.IsError())
            {
                FallBack("build failed: " + cloth.Process.Result.Result);
            }
            else if (buildResult > 0)
            {
                // The cloth can be destroyed or invalid by the time the flag is seen on the main
                // thread.
                if (!cloth || !cloth.IsValid())
                {
                    FallBack("built cloth is invalid");
                    return;
                }
                // The simulated copy is shown before the shells are hidden, so the wear never
                // disappears for a frame.
                simulated.enabled = true;
                outer.enabled = false;
                inner.enabled = false;
                finished = true;
            }
            else if (Time.realtimeSinceStartup - started > BuildTimeout)
            {
                FallBack("build timed out");
            }
        }

        // A body that will not take cloth backs out and keeps the skinned copy.
        private void FallBack(string reason)
        {
            // Runs at most once, whichever of Begin, Update or a failed build reaches it first.
            if (finished)
            {
                return;
            }
            finished = true;
            Plugin.Log.LogWarning("Wear " + name + ": cloth unavailable (" + reason + "); using skinned wear");
            // The simulation is torn down before the shells are shown again, so the wear is never
            // drawn twice.
            Release();
            if (outer)
            {
                outer.enabled = true;
            }
            if (inner)
            {
                inner.enabled = true;
            }
        }

        private void Release()
        {
            if (cloth)
            {
                // Unsubscribing first keeps a late build callback from setting the flag after
                // teardown.
                cloth.OnBuildComplete -= Built;
                cloth.enabled = false;
                cloth.Process.Dispose();
                cloth = null;
            }
            if (simulation)
            {
                // Deactivating at once stops rendering and simulation in this frame, because
                // Destroy takes effect later.
                simulation.SetActive(false);
                Destroy(simulation);
                simulation = null;
            }
            if (mesh)
            {
                // Only the double-sided copy belongs to this component; the outer and inner meshes
                // are shared through the cache.
                Destroy(mesh);
                mesh = null;
            }
        }

        private void OnDestroy()
        {
            Release();
        }
    }
}
