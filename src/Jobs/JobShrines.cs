using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Items;
using UnityEngine;

namespace RagnarokJobs.Jobs
{
    /// <summary>
    /// The two shrines, both cloned from StatueFreya: the Job Altar, raised when Eikthyr falls,
    /// and the Valkyrie Statue with its own model, raised when Moder falls.
    /// </summary>
    public static class JobShrines
    {
        public const string FreyaName = "RO_JobShrine";

        public const string ValkyrieName = "RO_ValkyrieShrine";

        public static GameObject Freya { get; private set; }
        public static GameObject Valkyrie { get; private set; }

        /// <summary>Scale of the Valkyrie model.</summary>
        private const float ValkyrieScale = 1.8f;

        /// <summary>
        /// Builds the shrines once the vanilla prefabs are ready.
        /// </summary>
        public static void Register()
        {
            VanillaPrefabs.WhenReady(Create);
        }

        /// <summary>Runs once the vanilla prefab exists; safe to call every subsequent world load.</summary>
        private static void Create()
        {
            // Prefabs from an earlier load are reused, so the clones are made only once.
            Freya = VanillaPrefabs.Existing(FreyaName) ?? Build(FreyaName, "Job Altar", null);
            // Only the Valkyrie gets a model, so only it can fail in Remodel and stay null.
            Valkyrie = VanillaPrefabs.Existing(ValkyrieName) ?? Build(ValkyrieName, "Valkyrie Statue", ValkyrieName);

            var valkyrie = Valkyrie ? Valkyrie.GetComponentInChildren<MeshRenderer>() : null;
            if (Freya && valkyrie)
                Plugin.Log.LogInfo(string.Format("Job shrines ready (Valkyrie {0:0.0} m tall)", valkyrie.bounds.size.y));
        }

        private static GameObject Build(string name, string title, string model)
        {
            GameObject source = PrefabManager.Instance.GetPrefab("StatueFreya");
            if (!source)
            {
                Plugin.Log.LogWarning("StatueFreya not found: no " + title + " shrine");
                return null;
            }

            GameObject shrine = PrefabManager.Instance.CreateClonedPrefab(name, source);
            // Persistent so the placed shrines are saved with the world.
            shrine.GetComponent<ZNetView>().m_persistent = true;
            // A failed remodel returns null before AddPrefab, so no half-built shrine is
            // registered.
            if (model != null && !Remodel(shrine, model)) return null;

            JobAltarInteract altar = shrine.AddComponent<JobAltarInteract>();
            altar.Title = title;
            // Marks the Valkyrie shrine apart from the Job Altar on the interact component.
            altar.Valkyrie = model != null;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(shrine, false));
            return shrine;
        }

        /// <summary>
        /// Swaps the cloned statue's mesh for the model's, keeping the statue's material and layer.
        /// The statue's LOD group and child objects are removed.
        /// </summary>
        private static bool Remodel(GameObject prefab, string model)
        {
            var geometry = Items.WeaponModels.Load(model);
            var vanilla = prefab.GetComponentInChildren<MeshRenderer>(true);
            if (geometry == null || !vanilla)
            {
                Plugin.Log.LogWarning(model + ": model not found, no shrine");
                return false;
            }

            // The material and layer are read before the children holding them are destroyed.
            Material original = vanilla.sharedMaterial;
            int layer = vanilla.gameObject.layer;
            // The LOD group would still point at the destroyed renderers.
            Object.DestroyImmediate(prefab.GetComponent<LODGroup>(), true);

            // Counts down so removing children does not shift the ones still to visit.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject, true);

            // The holder takes the statue's layer so it still collides and raycasts like the
            // statue.
            var holder = new GameObject("RO_Model") { layer = layer };
            holder.transform.SetParent(prefab.transform, false);
            holder.transform.localScale = Vector3.one * ValkyrieScale;

            var mesh = Items.WeaponModels.MakeMesh(geometry, "RO_" + model);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterials = Items.WeaponModels.Materials(geometry, original, model);
            holder.AddComponent<MeshCollider>().sharedMesh = mesh;
            return true;
        }

        /// <summary>
        /// Puts a shrine at `distance` from the centre, toward `toward`, turning in 30° steps until the ground is flat.
        /// Nothing is placed if such a shrine is already within 60 m.
        /// </summary>
        public static void Spawn(GameObject prefab, Vector3 centre, Vector3 toward, float distance)
        {
            // The 60 m check keeps repeated kills from stacking shrines near the same spot.
            if (!prefab || Exists(prefab, centre, 60f)) return;

            Vector3 forward = toward - centre;
            forward.y = 0f;
            // When the killer stands at the centre there is no direction, so world forward is
            // used.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();

            // If no turn is flat, the shrine goes straight ahead on uneven ground.
            Vector3 spot = Ground(centre + forward * distance);
            Vector3 facing = forward;
            for (int step = 0; step < 12; step++)
            {
                // Tries 30, -30, 60, -60 and so on, up to ±180°, so the nearest flat turn to the
                // killer wins.
                float angle = ((step + 1) / 2) * 30f * (step % 2 == 0 ? 1f : -1f);
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * forward;
                Vector3 candidate = Ground(centre + dir * distance);
                if (Flat(candidate, 2.5f))
                {
                    spot = candidate;
                    facing = dir;
                    break;
                }
            }

            Object.Instantiate(prefab, spot, Quaternion.LookRotation(facing));
        }

        /// <summary>How far from the centre a shrine is placed.</summary>
        public static float DistanceOf(GameObject shrine)
        {
            // The Valkyrie stands 12 m out, any other shrine 7 m.
            return shrine == Valkyrie ? 12f : 7f;
        }

        /// <summary>
        /// The shrine a boss raises: Eikthyr the Job Altar, Moder the Valkyrie Statue.
        /// </summary>
        public static GameObject For(string boss)
        {
            // Moder's prefab name is "Dragon".
            return boss == "Eikthyr" ? Freya : boss == "Dragon" ? Valkyrie : null;
        }

        /// <summary>Is a shrine of this kind already near here.</summary>
        public static bool Exists(GameObject prefab, Vector3 centre, float range)
        {
            foreach (JobAltarInteract altar in Object.FindObjectsOfType<JobAltarInteract>())
            {
                // Clones are named after their prefab plus a suffix, so a prefix match finds that
                // kind of shrine.
                if (!altar.name.StartsWith(prefab.name)) continue;
                if (Vector3.Distance(altar.transform.position, centre) < range) return true;
            }

            return false;
        }

        private static Vector3 Ground(Vector3 p)
        {
            // Assumes ZoneSystem is loaded.
            p.y = ZoneSystem.instance.GetSolidHeight(p);
            return p;
        }

        private static bool Flat(Vector3 p, float radius)
        {
            // The centre and six points 60° apart count as flat when all heights differ by under
            // 1.2 m.
            float min = p.y, max = p.y;
            for (int i = 0; i < 6; i++)
            {
                Vector3 g = Ground(p + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * radius);
                min = Mathf.Min(min, g.y);
                max = Mathf.Max(max, g.y);
            }

            return max - min < 1.2f;
        }
    }

    /// <summary>
    /// When a boss dies on its owner, raises that boss's shrine near its spawn point, toward its killer.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BossShrinePatch
    {
        private static void Prefix(Character __instance)
        {
            // Only the owner runs this, so just one client places the shrine.
            if (!__instance.m_nview || !__instance.m_nview.IsOwner() || !__instance.IsBoss()) return;

            GameObject shrine = JobShrines.For(Utils.GetPrefabName(__instance.gameObject));
            if (!shrine) return;

            BaseAI ai = __instance.GetBaseAI();
            // A zero spawn point means none was set, so the death position is used.
            Vector3 centre = ai && ai.m_spawnPoint != Vector3.zero ? ai.m_spawnPoint : __instance.transform.position;

            Character killer = __instance.m_lastHit?.GetAttacker();
            // Without a known killer, the shrine faces out from the death spot.
            Vector3 toward = killer ? killer.transform.position : __instance.transform.position;

            JobShrines.Spawn(shrine, centre, toward, JobShrines.DistanceOf(shrine));
        }
    }

    /// <summary>
    /// Puts a defeated boss's shrine back near its offering bowl if it is missing.
    /// Only bowls near the local player are checked, and only where the bowl's owner is this client.
    /// </summary>
    public class JobShrineRepair : MonoBehaviour
    {
        private const float Interval = 3f;

        /// <summary>Only bowls this close to the local player are checked.</summary>
        private const float Near = 20f;

        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            // Checked every 3 seconds, since finding all bowls each frame is costly.
            _next = Time.time + Interval;

            Player self = Player.m_localPlayer;
            if (!self || !ZoneSystem.instance) return;

            foreach (OfferingBowl bowl in Object.FindObjectsOfType<OfferingBowl>())
            {
                if (!bowl.m_bossPrefab) continue;
                if (Vector3.Distance(bowl.transform.position, self.transform.position) > Near) continue;

                GameObject shrine = JobShrines.For(bowl.m_bossPrefab.name);
                Character boss = bowl.m_bossPrefab.GetComponent<Character>();
                // Only bosses already defeated in this world get their shrine back.
                if (!shrine || !boss || string.IsNullOrEmpty(boss.m_defeatSetGlobalKey)) continue;
                if (!ZoneSystem.instance.GetGlobalKey(boss.m_defeatSetGlobalKey)) continue;

                ZNetView nview = bowl.GetComponentInParent<ZNetView>();
                // A bowl without a valid net view is still checked; one owned by another client is
                // left to it.
                if (nview && nview.IsValid() && !nview.IsOwner()) continue;

                // 40 m from the bowl here, while Spawn also checks 60 m from its centre, which is
                // the bowl too.
                if (JobShrines.Exists(shrine, bowl.transform.position, 40f)) continue;

                JobShrines.Spawn(shrine, bowl.transform.position, self.transform.position, JobShrines.DistanceOf(shrine));
                Plugin.Log.LogInfo(shrine.name + " was missing at " + bowl.m_bossPrefab.name + "'s altar: put back");
            }
        }
    }
}
