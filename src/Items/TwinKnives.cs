/*
 * Registers a plain pair of twin knives and three gem-infused variants as Jotunn custom items
 * cloned from the KnifeSkollAndHati prefab, and gives both blades a loaded model. Register hands
 * AddItems to VanillaPrefabs.WhenReady. AddItems builds each item and passes it to Setup, which
 * overwrites the cloned stats and calls ApplyModel. For the infused items, CopyInfusion then adds
 * what the matching infused Nidhögg sword has over the plain Nidhögg sword. ApplyModel uses the
 * shared Knives table twice: once to swap the two ground meshes, and once through HeldMesh to
 * rebuild the held skinned mesh with one copy of the model per blade.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Items
{
    /// <summary>
    /// Twin knives built on a copy of Skoll and Hati with their own stats and model. Three
    /// infused variants are made at the Black Forge from the plain pair and a gem. Each copies
    /// the matching infused Nidhögg sword's extra damage, effects and hit effects.
    /// </summary>
    public static class TwinKnives
    {
        /// <summary>
        /// Prefab that every item here is cloned from, so each starts with its animations, attach
        /// points and renderers.
        /// </summary>
        private const string Template = "KnifeSkollAndHati";
        private const string Station = "blackforge";

        /// <summary>
        /// Per-level values add on top of the base for each quality above 1, so at the maximum
        /// quality of 4 slash and pierce are each 70 + 3 × 3 = 79.
        /// </summary>
        private const float Damage = 70f;
        private const float DamagePerLevel = 3f;

        /// <summary>
        /// Public name of the plain knives. The infused names append a suffix to it, and the
        /// infused recipes consume the plain knives under this name.
        /// </summary>
        public const string Prefab = "RO_TwinknivesNaught";

        /// <summary>
        /// Links an infused variant to its prefab suffix, display name prefix, recipe gem and the
        /// Nidhögg sword whose effects it copies.
        /// </summary>
        private sealed class Infusion
        {
            public string Suffix, Name, Gem, Vanilla;
        }

        private static readonly Infusion[] Infusions =
        {
            new Infusion { Suffix = "Blood", Name = "Bleeding", Gem = "GemstoneRed", Vanilla = "SwordNiedhoggBlood" },
            new Infusion { Suffix = "Lightning", Name = "Thundering", Gem = "GemstoneBlue", Vanilla = "SwordNiedhoggLightning" },
            new Infusion { Suffix = "Nature", Name = "Primal", Gem = "GemstoneGreen", Vanilla = "SwordNiedhoggNature" },
        };

        /// <summary>
        /// Placement data for one blade, read by ApplyModel for the ground model and by HeldMesh
        /// for the held model.
        /// </summary>
        private sealed class Knife
        {
            /// <summary>
            /// Child name under "attach" whose renderer is hidden and replaced on the ground.
            /// </summary>
            public string Dropped;
            /// <summary>
            /// Index into the held SkinnedMeshRenderer's bones that this blade's vertices are fully
            /// weighted to. It also selects which bind pose slot Bind fills.
            /// </summary>
            public int Bone;
            /// <summary>
            /// F's translation column and rotation place the ground model. H * F transforms the
            /// model's vertices into the held mesh. Bind becomes the bind pose of Bone.
            /// </summary>
            public Matrix4x4 F, H, Bind;
        }

        private static readonly Knife[] Knives =
        {
            new Knife
            {
                Dropped = "skoll", Bone = 29,
                F = Mat(
                    -0.594397f, 0.126490f, 0.794161f, 0.604310f,
                    0.791768f, -0.080724f, 0.605464f, 0.989352f,
                    0.140693f, 0.988678f, -0.052168f, 0.064690f),
                H = Mat(
                    -0.006358f, -0.009189f, -0.000248f, 0.019563f,
                    -0.008796f, 0.005993f, 0.003411f, 0.009108f,
                    -0.002671f, 0.002135f, -0.010641f, -0.000119f),
                Bind = Mat(
                    -0.034704f, -0.050361f, 0.998128f, -0.000255f,
                    -0.273219f, 0.961161f, 0.038996f, -0.006544f,
                    -0.961326f, -0.271354f, -0.047116f, 0.009407f),
            },
            new Knife
            {
                Dropped = "hatti", Bone = 10,
                F = Mat(
                    0.560649f, -0.074609f, -0.824685f, -0.592931f,
                    0.815442f, -0.123407f, 0.565530f, 0.986650f,
                    -0.143966f, -0.989547f, -0.008349f, -0.176355f),
                H = Mat(
                    0.006326f, 0.009267f, -0.000207f, -0.005589f,
                    -0.009269f, 0.006324f, -0.000154f, -0.011788f,
                    -0.000010f, 0.000257f, 0.011219f, 0.001525f),
                Bind = Mat(
                    -0.034248f, -0.050672f, -0.998128f, 0.000973f,
                    -0.994628f, -0.095888f, 0.038996f, 0.000966f,
                    -0.097684f, 0.994101f, -0.047115f, 0.000416f),
            },
        };

        /// <summary>
        /// Reads 12 values row by row into the top three rows of a matrix. The bottom row keeps
        /// identity's 0, 0, 0, 1, so the result is always affine.
        /// </summary>
        private static Matrix4x4 Mat(params float[] r)
        {
            Matrix4x4 m = Matrix4x4.identity;
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    // Row-major indexing: for example, r[6] lands in row 1, column 2.
                    m[row, col] = r[row * 4 + col];
                }
            }
            return m;
        }

        /// <summary>
        /// Yields four names in order: the plain prefab, then one per Infusion with its suffix,
        /// such as RO_TwinknivesNaughtBlood.
        /// </summary>
        public static IEnumerable<string> All()
        {
            yield return Prefab;
            foreach (Infusion i in Infusions)
            {
                yield return Prefab + i.Suffix;
            }
        }

        public static void Register()
        {
            // AddItems reads ObjectDB.instance for the Nidhögg swords, and Register defers it
            // through VanillaPrefabs.WhenReady.
            VanillaPrefabs.WhenReady(AddItems);
        }

        private static void AddItems()
        {
            // When VanillaPrefabs.Existing reports the plain prefab, none of the four items is
            // built on this call.
            if (VanillaPrefabs.Existing(Prefab))
            {
                return;
            }

            CustomItem item = new CustomItem(Prefab, Template, new ItemConfig
            {
                Name = "Twinknives of Naught",
                Description = "Two blades forged from flametal and the ash of nothing. Wielded together like Skoll and Hati, but sharper. Infuse them with a gem at the Black Forge.",
                CraftingStation = Station,
                MinStationLevel = 3,
                Requirements = new[]
                {
                    new RequirementConfig("FlametalNew", 12, 10),
                    new RequirementConfig("CharredBone", 3, 0),
                    new RequirementConfig("AskHide", 2, 2),
                },
            });
            // Setup runs before AddItem and before CopyInfusion. CopyInfusion adds onto the 70
            // slash and 70 pierce written here, and would be overwritten if Setup came after it.
            Setup(item);
            ItemManager.Instance.AddItem(item);

            // May be null if the sword is absent, in which case every infused variant takes the
            // warning branch below.
            ItemDrop plainSword = ObjectDB.instance.GetItemPrefab("SwordNiedhogg")?.GetComponent<ItemDrop>();

            foreach (Infusion infusion in Infusions)
            {
                // Clones the same template as the plain knives rather than the plain custom item.
                // Setup therefore writes all stats again for each variant.
                CustomItem infusedItem = new CustomItem(Prefab + infusion.Suffix, Template, new ItemConfig
                {
                    Name = infusion.Name + " Twinknives of Naught",
                    Description = "The Twinknives of Naught, infused with a gem like " + infusion.Name.ToLowerInvariant() + " Nidhögg.",
                    CraftingStation = Station,
                    MinStationLevel = 4,
                    // The plain blade must already be forged
                    Requirements = new[]
                    {
                        new RequirementConfig(Prefab, 1, 0, recover: false),
                        new RequirementConfig("FlametalNew", 6, 6),
                        new RequirementConfig(infusion.Gem, 1, 1, recover: false),
                    },
                });
                Setup(infusedItem);

                ItemDrop infusedSword = ObjectDB.instance.GetItemPrefab(infusion.Vanilla)?.GetComponent<ItemDrop>();
                // Unity's object-to-bool conversion is false for null, so both swords must be
                // found before any infusion data is copied.
                if (infusedSword && plainSword)
                {
                    // Only the shared data of the new clone is written. The Nidhögg prefabs are
                    // read, never changed.
                    CopyInfusion(infusedItem.ItemDrop.m_itemData.m_shared, plainSword.m_itemData.m_shared, infusedSword.m_itemData.m_shared);
                }
                else
                {
                    Plugin.Log.LogWarning(infusedItem.ItemPrefab.name + ": " + infusion.Vanilla + " not found, no infusion effect");
                }

                ItemManager.Instance.AddItem(infusedItem);
            }
        }

        /// <summary>
        /// Overwrites the template's combat and durability stats, then replaces the visuals. Both
        /// the plain and the infused items go through it.
        /// </summary>
        private static void Setup(CustomItem item)
        {
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_damages = new HitData.DamageTypes { m_slash = Damage, m_pierce = Damage };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = DamagePerLevel, m_pierce = DamagePerLevel };
            // Durability at quality 4 is 300 + 50 × 3 = 450.
            shared.m_maxQuality = 4;
            shared.m_maxDurability = 300f;
            shared.m_durabilityPerLevel = 50f;
            shared.m_blockPower = 36f;
            shared.m_deflectionForce = 15f;
            shared.m_toolTier = 6;
            // Starts a fresh item at full durability instead of the template's own value.
            item.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;

            JobWeapons.SetIcon(item);
            ApplyModel(item.ItemPrefab);
        }

        /// <summary>
        /// Adds what the infused sword has over the plain one: the damage difference, its
        /// status and equip effects, and the extra hit effects of the item and its attacks.
        /// </summary>
        private static void CopyInfusion(
            ItemDrop.ItemData.SharedData ours, ItemDrop.ItemData.SharedData plain, ItemDrop.ItemData.SharedData infused)
        {
            // Example: if the infused sword deals the plain sword's damage plus 20 fire, the
            // knives gain 20 fire on top of their own slash and pierce. A type the infused sword
            // has less of is reduced by that amount.
            ours.m_damages.Add(Difference(infused.m_damages, plain.m_damages));
            ours.m_damagesPerLevel.Add(Difference(infused.m_damagesPerLevel, plain.m_damagesPerLevel));
            // These are replaced, not merged, since the knives' own values come from the template.
            ours.m_attackStatusEffect = infused.m_attackStatusEffect;
            ours.m_attackStatusEffectChance = infused.m_attackStatusEffectChance;
            ours.m_equipEffect = infused.m_equipEffect;

            // Only the hit effects the infusion adds
            ours.m_hitEffect = Extra(ours.m_hitEffect, plain.m_hitEffect, infused.m_hitEffect);

            // The secondary attack is handled the same way. CopyAttack skips either attack when
            // our side or the infused side is null.
            CopyAttack(ours.m_attack, plain.m_attack, infused.m_attack);
            CopyAttack(ours.m_secondaryAttack, plain.m_secondaryAttack, infused.m_secondaryAttack);
        }

        private static void CopyAttack(Attack ours, Attack plain, Attack infused)
        {
            // Without an infused attack there is nothing to copy, so our attack keeps the
            // template's settings.
            if (ours == null || infused == null)
            {
                return;
            }

            ours.m_damageMultiplierPerMissingHP = infused.m_damageMultiplierPerMissingHP;
            ours.m_spawnOnHit = infused.m_spawnOnHit;
            ours.m_spawnOnHitChance = infused.m_spawnOnHitChance;
            ours.m_specialHitType = infused.m_specialHitType;

            // Without a plain attack to compare against, the infused hit effects are not added,
            // although the fields above are still copied.
            if (plain != null)
            {
                ours.m_hitEffect = Extra(ours.m_hitEffect, plain.m_hitEffect, infused.m_hitEffect);
            }
        }

        private static HitData.DamageTypes Difference(HitData.DamageTypes a, HitData.DamageTypes b)
        {
            return new HitData.DamageTypes
            {
                m_damage = a.m_damage - b.m_damage,
                m_blunt = a.m_blunt - b.m_blunt,
                m_slash = a.m_slash - b.m_slash,
                m_pierce = a.m_pierce - b.m_pierce,
                m_chop = a.m_chop - b.m_chop,
                m_pickaxe = a.m_pickaxe - b.m_pickaxe,
                m_fire = a.m_fire - b.m_fire,
                m_frost = a.m_frost - b.m_frost,
                m_lightning = a.m_lightning - b.m_lightning,
                m_poison = a.m_poison - b.m_poison,
                m_spirit = a.m_spirit - b.m_spirit,
            };
        }

        private static EffectList Extra(EffectList ours, EffectList plain, EffectList infused)
        {
            // Keeps every effect we already have, treating a null list or array as empty.
            List<EffectList.EffectData> effects = new List<EffectList.EffectData>(ours?.m_effectPrefabs ?? new EffectList.EffectData[0]);
            EffectList.EffectData[] baseEffects = plain?.m_effectPrefabs ?? new EffectList.EffectData[0];
            EffectList.EffectData[] extras = infused?.m_effectPrefabs ?? new EffectList.EffectData[0];

            // Matching is by position only: entries of the infused list past the plain list's
            // length count as extra. With 2 plain and 3 infused entries, only infused[2] is
            // appended. An infused list no longer than the plain one adds nothing.
            for (int i = baseEffects.Length; i < extras.Length; i++)
            {
                effects.Add(extras[i]);
            }

            // A new EffectList is returned, so the list object is not shared with any Nidhögg
            // prefab.
            return new EffectList { m_effectPrefabs = effects.ToArray() };
        }

        private static void ApplyModel(GameObject prefab)
        {
            // With no model data the template's visuals stay as they are, on the ground and in
            // hand.
            WeaponModels.Model data = WeaponModels.Load(prefab.name);
            if (data == null)
            {
                return;
            }

            // On the ground: each blade is its own drop, swapped in place with its own xform
            for (int i = 0; i < Knives.Length; i++)
            {
                // A blade whose child or renderer is missing is skipped, and the other blade is
                // still replaced.
                Transform spot = prefab.transform.Find("attach/" + Knives[i].Dropped);
                MeshRenderer existing = spot?.GetComponent<MeshRenderer>();
                if (!existing)
                {
                    continue;
                }

                existing.enabled = false;
                // Takes the original's layer so the new model renders and is culled like the mesh
                // it hides.
                GameObject go = new GameObject("RO_Model") { layer = existing.gameObject.layer };
                go.transform.SetParent(existing.transform, false);
                // SetParent kept the local values, so this position and rotation are relative to
                // the hidden blade.
                go.transform.localPosition = Knives[i].F.GetColumn(3);
                go.transform.localRotation = Knives[i].F.rotation;
                go.AddComponent<MeshFilter>().sharedMesh = WeaponModels.MakeMesh(data, "RO_" + prefab.name + "_" + Knives[i].Dropped);
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = WeaponModels.Materials(data, existing.sharedMaterial, prefab.name);
                mr.shadowCastingMode = existing.shadowCastingMode;
            }

            // Held: both blades in one skinned mesh, each weighted to its own bone
            SkinnedMeshRenderer held = prefab.transform.Find("attach_skin/skollandhati")?.GetComponent<SkinnedMeshRenderer>();
            if (!held)
            {
                return;
            }

            // The template's bounds are saved before the mesh swap and restored after it.
            Bounds bounds = held.localBounds;
            held.sharedMesh = HeldMesh(data, prefab.name, held.bones.Length);
            held.sharedMaterials = WeaponModels.Materials(data, held.sharedMaterial, prefab.name + "_held");
            held.localBounds = bounds;
        }

        private static Mesh HeldMesh(WeaponModels.Model data, string name, int boneCount)
        {
            // Each blade gets its own copy of the vertices. With 100 vertices, blade 0 uses
            // indices 0 to 99 and blade 1 uses 100 to 199.
            int verts = data.Positions.Length;
            Vector3[] positions = new Vector3[verts * Knives.Length];
            Vector3[] normals = new Vector3[verts * Knives.Length];
            Vector2[] uvs = new Vector2[verts * Knives.Length];
            BoneWeight[] weights = new BoneWeight[verts * Knives.Length];
            // One bind pose per existing bone. All of them stay identity except the slots of the
            // two blade bones.
            Matrix4x4[] bind = new Matrix4x4[boneCount];
            for (int b = 0; b < boneCount; b++)
            {
                bind[b] = Matrix4x4.identity;
            }

            for (int k = 0; k < Knives.Length; k++)
            {
                // MultiplyPoint3x4 with this product applies F first, then H.
                Matrix4x4 place = Knives[k].H * Knives[k].F;
                for (int v = 0; v < verts; v++)
                {
                    positions[k * verts + v] = place.MultiplyPoint3x4(data.Positions[v]);
                    // Normalized because the combined matrix need not keep vector length.
                    normals[k * verts + v] = place.MultiplyVector(data.Normals[v]).normalized;
                    uvs[k * verts + v] = data.Uvs[v];
                    // A single full weight ties each vertex to its blade's bone, so each blade
                    // follows only that bone.
                    weights[k * verts + v] = new BoneWeight { boneIndex0 = Knives[k].Bone, weight0 = 1f };
                }

                // The bind pose is written only when the bone index fits the renderer's bone
                // count.
                if (Knives[k].Bone < boneCount)
                {
                    bind[Knives[k].Bone] = Knives[k].Bind;
                }
            }

            // Each submesh holds its triangles for both blades
            Mesh mesh = new Mesh
            {
                name = "RO_" + name + "_held",
                vertices = positions,
                normals = normals,
                uv = uvs,
                boneWeights = weights,
                bindposes = bind,
                subMeshCount = data.Submeshes.Count,
            };
            for (int s = 0; s < data.Submeshes.Count; s++)
            {
                int[] indices = data.Submeshes[s].Indices;
                // Example: indices {0, 1, 2} with 100 vertices per blade become {0, 1, 2, 100,
                // 101, 102}.
                int[] triangles = new int[indices.Length * 2];
                for (int t = 0; t < indices.Length; t++)
                {
                    triangles[t] = indices[t];
                    triangles[indices.Length + t] = indices[t] + verts;
                }

                mesh.SetTriangles(triangles, s);
            }

            // Recomputed from the duplicated, transformed positions.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
