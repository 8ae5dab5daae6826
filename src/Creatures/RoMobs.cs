/*
 * Builds custom creatures by cloning a vanilla template prefab and overwriting its stats, items,
 * drops, body and collider. Register waits until vanilla prefabs are ready, then runs Create for
 * each entry of All. Create loads the models into the shared Models cache, with textures decoded
 * once into Atlases. It then gets or builds the death effect and the attack items and clones the
 * mob via Build. Create also writes TemplateMaterial, AttackTriggers and Built back onto the
 * definition. Brains are added last with Replace, and Of maps a live component back to its
 * definition by object name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Items;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    /// <summary>
    /// The custom bosses and mobs: each is a cloned template creature with its own model,
    /// attack items, drops and brain.
    /// </summary>
    public static class RoMobs
    {
        /// <summary>
        /// Base hit range of an unarmed boss's punch in BuildAttack, which adds the scaled body
        /// radius: with Radius 1.5 and Scale 2 the punch reaches 6 + 3 = 9.
        /// </summary>
        public const float PunchReach = 6f;
        /// <summary>
        /// Sweep angle given to that punch as its attack angle.
        /// </summary>
        public const float PunchArc = 90f;
        /// <summary>
        /// Register builds mobs in this order, and Of returns the first entry whose prefab name
        /// matches.
        /// </summary>
        public static readonly RoMobDef[] All =
        {
            Nidhoggr.Def, RedAsksvin.Def, Beelzebub.Fly, Beelzebub.King, Beelzebub.HellFly, Mummy.Def, Osiris.Def, Poring.Def, PoisonSpore.Def, Eddga.Def, Drake.Def,
            Garm.Def, OrcLord.Def, GoldenThiefBug.Def, Ifrit.Def,
            Randgris.Def, Randgris.Valkyrie, NineTail.Def, Jakk.Def, MoonlightFlower.Def, DarkLord.Def, Dracula.Def, DarkLord.Illusion,
            SatanMorroc.Def, SatanMorroc.DarkValkyrie, Skeggiold.Def, StormyKnight.Def
        };

        /// <summary>
        /// Keyed by model name and shared by every definition, so a model listed by several mobs is
        /// loaded and textured once; LoadModels fills it and Model reads it.
        /// </summary>
        private static readonly Dictionary<string, (Mesh mesh, Material[] materials)> Models =
            new Dictionary<string, (Mesh mesh, Material[] materials)>();

        /// <summary>Models whose first material gets the named embedded texture.</summary>
        private static readonly Dictionary<string, string> Textured = new Dictionary<string, string>
        {
            { "RO_RandgrisWingL", "RO_RandgrisWings.png" }, { "RO_RandgrisWingR", "RO_RandgrisWings.png" },
            { "RO_NineTail_Tail", "RO_NineTail_Tails.png" }, { "RO_NineTail_Tail1", "RO_NineTail_Tails.png" },
            { "RO_NineTail_Tail2", "RO_NineTail_Tails.png" }, { "RO_NineTail_Tail3", "RO_NineTail_Tails.png" },
            { "RO_MoonlightTails", "RO_MoonlightTails.png" },
        };

        /// <summary>Models whose every material gets the named embedded texture.</summary>
        private static readonly Dictionary<string, string> TexturedAll = new Dictionary<string, string>
        {
            { "RO_SatanMorroc_Head", "RO_SatanMorroc_Parts.png" }, { "RO_SatanMorroc_Jaw", "RO_SatanMorroc_Parts.png" },
            { "RO_SatanMorroc_Spine0", "RO_SatanMorroc_Parts.png" }, { "RO_SatanMorroc_Spine1", "RO_SatanMorroc_Parts.png" }, { "RO_SatanMorroc_Spine2", "RO_SatanMorroc_Parts.png" },
            { "RO_SatanMorroc_LeftArm", "RO_SatanMorroc_Parts.png" }, { "RO_SatanMorroc_LeftForeArm", "RO_SatanMorroc_Parts.png" }, { "RO_SatanMorroc_LeftHand", "RO_SatanMorroc_Parts.png" }, { "RO_SatanMorroc_LeftUpLeg", "RO_SatanMorroc_Parts.png" },
            { "RO_SatanMorroc_RightArm", "RO_SatanMorroc_Parts.png" }, { "RO_SatanMorroc_RightForeArm", "RO_SatanMorroc_Parts.png" }, { "RO_SatanMorroc_RightHand", "RO_SatanMorroc_Parts.png" }, { "RO_SatanMorroc_RightUpLeg", "RO_SatanMorroc_Parts.png" },
        };

        /// <summary>
        /// Decoded textures keyed by png file name, so models sharing one file reuse one texture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Atlases = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Matches by object name: for prefab "Abc", the names "Abc" and "Abc(Clone)" match but
        /// "AbcX" does not, because the character after the prefab name must be '(' or the end.
        /// </summary>
        public static RoMobDef Of(Component c)
        {
            // Unity's bool test is false for both null and destroyed objects, and both give null.
            if (!c)
            {
                return null;
            }

            var n = c.name;
            foreach (var mob in All)
            {
                if (n.StartsWith(mob.Prefab, StringComparison.Ordinal) && (n.Length == mob.Prefab.Length || n[mob.Prefab.Length] == '('))
                {
                    return mob;
                }
            }

            return null;
        }

        /// <summary>Replaces the first material with a white, non-metallic copy carrying the embedded texture.</summary>
        private static void Texture(Material[] materials, string png)
        {
            if (materials == null || materials.Length == 0 || !materials[0])
            {
                return;
            }

            // A cached texture that has been destroyed tests false and is rebuilt from the
            // resource.
            if (!Atlases.TryGetValue(png, out var atlas) || !atlas)
            {
                // The resource name is "Models/" plus the png name, and the stream is disposed
                // when this block ends.
                using var stream = typeof(RoMobs).Assembly.GetManifestResourceStream("Models/" + png);
                if (stream == null)
                {
                    Plugin.Log.LogWarning("Models/" + png + " not embedded: the model stays untextured");
                    // The materials array is left as it was, so the model keeps its untextured
                    // materials.
                    return;
                }

                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                // The 2x2 size is only a starting value: LoadImage replaces it with the image's
                // own size.
                atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true) {name = png};
                ImageConversion.LoadImage(atlas, data);
                Atlases[png] = atlas;
            }

            // A copy is made so the shared source material is not altered; white keeps the texture
            // from being tinted by the source colour.
            var material = new Material(materials[0]) {name = png, color = Color.white};
            material.SetTexture("_MainTex", atlas);
            // These properties are set only when the material's shader has them.
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }

            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.22f);
            }

            // The caller's array now holds the new material in slot 0.
            materials[0] = material;
        }

        /// <summary>The named model's mesh and materials, when <c>Register</c> has built it.</summary>
        public static (Mesh mesh, Material[] materials) Model(string name) =>
            Models.TryGetValue(name, out var model) ? model : (null, null);

        /// <summary>
        /// Deferred because Create looks up template prefabs, and a mob whose Create failed has no
        /// Built prefab and so gets no brain. A definition with both Skills and RoAi gets both
        /// brain components. The trophy models are built only after every mob has been tried.
        /// </summary>
        public static void Register()
        {
            VanillaPrefabs.WhenReady(() =>
            {
                foreach (var mob in All)
                {
                    Create(mob);
                    if (mob.Built && mob.Skills != null)
                    {
                        Replace<RoMobSkillBrain>(mob.Built);
                    }
                    if (mob.Built && mob.RoAi)
                    {
                        Replace<RoAiBrain>(mob.Built);
                    }
                }

                MvpTrophies.BuildModels();
            });
        }

        /// <summary>Removes any component named like <c>T</c> from the prefab and adds a fresh one.</summary>
        internal static void Replace<T>(GameObject prefab) where T : MonoBehaviour
        {
            // Components are compared by simple type name, so a component of a different type with
            // the same name is removed too. One fresh T is always added, so repeated calls leave a
            // single instance.
            foreach (var stale in prefab.GetComponents<MonoBehaviour>())
            {
                if (stale && stale.GetType().Name == typeof(T).Name)
                {
                    UnityEngine.Object.DestroyImmediate(stale, true);
                }
            }

            prefab.AddComponent<T>();
        }

        /// <summary>
        /// Each early return leaves Built unset, so the mob is skipped by Register's brain step.
        /// The order is models, then the death effect, then the attacks and their triggers, then
        /// the body.
        /// </summary>
        private static void Create(RoMobDef def)
        {
            var template = PrefabManager.Instance.GetPrefab(def.Template);
            // Includes inactive children. The first skinned renderer's shared material becomes the
            // base for every model of this mob.
            var renderer = template ? template.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (renderer)
            {
                def.TemplateMaterial = renderer.sharedMaterial;
            }

            // LoadModels runs only when a renderer was found.
            if (!renderer || !LoadModels(def, renderer.sharedMaterial))
            {
                Plugin.Log.LogWarning(def.Template + " or the " + def.Name + " model not found: no " + def.Name);
                return;
            }

            // Humanoid mobs always use their own ragdoll. A reskinned mob falls back to an
            // existing death prefab and then to a built one. Every other mob takes an existing
            // prefab of that name before building one, so a second run reuses what the first made.
            GameObject death = RoHumanoid.Has(def) ? RoHumanoid.BuildRagdoll(def)
                : RoReskin.Has(def) ? RoReskin.BuildRagdoll(def, template) ?? VanillaPrefabs.Existing(def.DeathName) ?? BuildDeath(def)
                : VanillaPrefabs.Existing(def.DeathName) ?? BuildDeath(def);
            // With an Attacks list each entry brings its own effect name, damage and optional
            // source item. Without one, a single attack is made from AttackName and Damage.
            var attacks = def.Attacks != null
                ? def.Attacks.Select(a => VanillaPrefabs.Existing(a.effect) ?? BuildAttack(a.effect, def, a.damage, template, a.item)).ToArray()
                : new[] { VanillaPrefabs.Existing(def.AttackName) ?? BuildAttack(def.AttackName, def, def.Damage, template, null) };
            // One missing attack drops the whole mob.
            if (attacks.Any(a => !a))
            {
                Plugin.Log.LogWarning("The " + def.Template + "'s attack not found: no " + def.Name);
                return;
            }

            // The attack animation names of the built items. The ZSyncAnimation trigger patch uses
            // this set to send matching triggers to the mob's visual; empty names are skipped.
            def.AttackTriggers = new HashSet<string>(attacks.Select(a => a.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation).Where(t => !string.IsNullOrEmpty(t)));
            // Build can also return null, for example when a humanoid body cannot be rebuilt.
            def.Built = VanillaPrefabs.Existing(def.Prefab) ?? Build(def, template, attacks, death);
            if (def.Built)
            {
                Plugin.Log.LogInfo(def.Name + " ready");
            }
        }

        /// <summary>Loads each of the mob's models once, textured where <c>Textured</c> or
        /// <c>TexturedAll</c> names a file.</summary>
        private static bool LoadModels(RoMobDef def, Material template)
        {
            // Returns false at the first model that fails to load; models loaded before it stay
            // cached.
            foreach (var name in def.Models)
            {
                // Texturing happens only on the first load of a model name.
                if (!Models.ContainsKey(name))
                {
                    var model = WeaponModels.Load(name);
                    if (model == null)
                    {
                        return false;
                    }

                    var materials = WeaponModels.Materials(model, template, name);
                    if (Textured.TryGetValue(name, out var png))
                    {
                        Texture(materials, png);
                    }

                    if (TexturedAll.TryGetValue(name, out var atlas))
                    {
                        // Texture only replaces slot 0, so each material is passed in a
                        // one-element array and written back.
                        for (var i = 0; i < materials.Length; i++)
                        {
                            var own = new[] { materials[i] };
                            Texture(own, atlas);
                            materials[i] = own[0];
                        }
                    }

                    // The mesh is stored together with the materials prepared above.
                    Models[name] = (WeaponModels.MakeMesh(model, name), materials);
                }
            }

            return true;
        }

        /// <summary>The mob's attack as an item: a named <c>item</c> is cloned outright, otherwise
        /// the template's first carried item (a non-projectile one when the mob has its own reach).</summary>
        private static GameObject BuildAttack(string name, RoMobDef def, HitData.DamageTypes damage, GameObject template, string item)
        {
            // The clone source is either the named item or the template's first carried item that
            // has an ItemDrop. Carried items are searched in default items, then random weapons,
            // then random sets. With AttackReach set, the first non-projectile item wins if there
            // is one; otherwise the first item is kept.
            GameObject source;
            if (item != null)
            {
                source = PrefabManager.Instance.GetPrefab(item);
            }
            else
            {
                var body = template.GetComponent<Humanoid>();
                var held = (body.m_defaultItems ?? new GameObject[0]).Concat(body.m_randomWeapon ?? new GameObject[0])
                    .Concat((body.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0]))
                    .Where(i => i && i.GetComponent<ItemDrop>()).ToArray();
                source = held.FirstOrDefault();
                if (def.AttackReach > 0f)
                {
                    source = held.FirstOrDefault(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackType != Attack.AttackType.Projectile) ?? source;
                }
            }

            // A null here makes Create abandon the mob.
            if (!source || !source.GetComponent<ItemDrop>())
            {
                return null;
            }

            var attack = PrefabManager.Instance.CreateClonedPrefab(name, source);
            var shared = attack.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = def.Name + " attack";
            shared.m_damages = damage;
            // Clearing the per-level damages leaves the item with no per-level damage bonus.
            shared.m_damagesPerLevel = new HitData.DamageTypes();
            shared.m_attackForce = def.AttackForce;
            if (RoHumanoid.Has(def))
            {
                WeaponModels.Apply(attack);
                if (!attack.GetComponent<ItemDrop>().m_itemData.IsWeapon())
                {
                    shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                }

                var reach = shared.m_attack.m_attackRange;
                // AI range comes from the unscaled reach: reach 2 gives 1.7 and reach 3 is capped
                // at 2.4, each times Scale. The hit range, height and ray width are then scaled to
                // match the enlarged body.
                shared.m_aiAttackRange = (reach < 2.4f ? reach * 0.85f : 2.4f) * def.Scale;
                shared.m_attack.m_attackRange *= def.Scale;
                shared.m_attack.m_attackHeight *= def.Scale;
                shared.m_attack.m_attackRayWidth *= def.Scale;
                shared.m_aiAttackRangeMin = 0f;
                // An unarmed boss punches in a wide arc.
                if (def.Boss && source.name == "PlayerUnarmed")
                {
                    var punch = shared.m_attack;
                    punch.m_attackType = Attack.AttackType.Horizontal;
                    punch.m_attackAngle = PunchArc;
                    punch.m_attackRange = PunchReach + def.Radius * def.Scale;
                    punch.m_attackOriginJoint = "";
                    punch.m_attackHeight = (def.Height > 0f ? def.Height * 0.55f : 1f) * def.Scale;
                    punch.m_attackOffset = 0f;
                    punch.m_attackRayWidth = 0.7f * def.Scale;
                    punch.m_attackRayWidthCharExtra = 0f;
                    punch.m_attackHeightChar1 = punch.m_attackHeightChar2 = 0f;
                }
                shared.m_aiAttackInterval = def.AttackInterval;
                shared.m_aiAttackMaxAngle = 25f;
                shared.m_useDurability = false;
                shared.m_teleportable = true;
            }
            else
            {
                // Scales the template's own reach and hit box to the mob's size.
                if (def.TemplateBody)
                {
                    shared.m_aiAttackRange *= def.Scale;
                    shared.m_attack.m_attackRange *= def.Scale;
                    shared.m_attack.m_attackHeight *= def.Scale;
                    shared.m_attack.m_attackRayWidth *= def.Scale;
                    shared.m_aiAttackInterval = def.AttackInterval;
                }

                if (def.OwnAttackInterval)
                {
                    shared.m_aiAttackInterval = def.AttackInterval;
                }

                // An explicit reach replaces both AI and hit range. The radius is added unscaled
                // here: reach 3 with radius 1 hits out to 4.
                if (def.AttackReach > 0f)
                {
                    shared.m_aiAttackRange = def.AttackReach;
                    shared.m_aiAttackRangeMin = 0f;
                    shared.m_attack.m_attackRange = def.AttackReach + def.Radius;
                    shared.m_aiAttackInterval = def.AttackInterval;
                    // With an arc, the attack becomes a horizontal sweep of that angle at a fixed
                    // height of 1.
                    if (def.AttackArc > 0f)
                    {
                        var sweep = shared.m_attack;
                        sweep.m_attackType = Attack.AttackType.Horizontal;
                        sweep.m_attackAngle = def.AttackArc;
                        sweep.m_attackOriginJoint = "";
                        sweep.m_attackHeight = 1f;
                        sweep.m_attackOffset = 0f;
                        sweep.m_attackRayWidth = 0.7f;
                        sweep.m_attackRayWidthCharExtra = 0f;
                        sweep.m_attackHeightChar1 = sweep.m_attackHeightChar2 = 0f;
                    }
                }

                // The attack item itself is never seen.
                foreach (var visual in attack.GetComponentsInChildren<Renderer>(true))
                {
                    if (visual is MeshRenderer || visual is SkinnedMeshRenderer)
                    {
                        visual.enabled = false;
                    }
                }
            }

            ItemManager.Instance.AddItem(new CustomItem(attack, false));
            return attack;
        }

        private static GameObject Build(RoMobDef def, GameObject template, GameObject[] attacks, GameObject death)
        {
            // The clone is named after the prefab name that Of matches.
            var mob = PrefabManager.Instance.CreateClonedPrefab(def.Prefab, template);
            var humanoid = mob.GetComponent<Humanoid>();
            humanoid.m_name = def.Name;
            humanoid.m_health = def.Health;
            humanoid.m_walkSpeed = def.WalkSpeed;
            humanoid.m_speed = def.Speed;
            humanoid.m_runSpeed = def.RunSpeed;
            // The attack items come first, followed by any Equip prefabs found by name; unknown
            // names are dropped. The random weapons and sets are cleared so the template cannot
            // hand out its own gear.
            humanoid.m_defaultItems = attacks.Concat((def.Equip ?? new string[0]).Select(n => PrefabManager.Instance.GetPrefab(n)).Where(g => g)).ToArray();
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_boss = def.Boss;
            humanoid.m_defeatSetGlobalKey = "";
            humanoid.m_bossEvent = "";
            if (def.Faction.HasValue)
            {
                humanoid.m_faction = def.Faction.Value;
            }

            // The only death effect is the prefab from Create, and hit effects are emptied.
            humanoid.m_hitEffects = new EffectList();
            humanoid.m_deathEffects = new EffectList {m_effectPrefabs = new[] {new EffectList.EffectData {m_prefab = death, m_enabled = true}}};

            var ai = mob.GetComponent<MonsterAI>();
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            // Zero turns off fleeing at low health.
            ai.m_fleeIfLowHealth = 0f;
            if (def.AttackGap > 0f)
            {
                // Can only lengthen the template's gap: a template gap of 1 with AttackGap 3 gives
                // 3, and with AttackGap 0.5 it stays 1.
                ai.m_minAttackInterval = Mathf.Max(ai.m_minAttackInterval, def.AttackGap);
            }
            ai.m_consumeItems = new List<ItemDrop>();
            ai.m_idleSound = new EffectList();
            ai.m_alertedEffects = new EffectList();
            ai.m_spawnMessage = "";
            ai.m_deathMessage = "";
            // A non-positive FlyAltitude keeps the template's minimum altitude.
            if (def.FlyAltitude > 0f)
            {
                ai.m_flyAltitudeMin = def.FlyAltitude;
            }

            if (def.Grounded)
            {
                ai.m_randomFly = false;
                ai.m_chanceToTakeoff = 0f;
                humanoid.m_flying = false;
            }

            // The sight and hearing ranges are raised to RoAiSight, never lowered. A boss gets a
            // stagger damage factor of 0, so damage builds no stagger.
            if (def.RoAi)
            {
                ai.m_sleeping = false;
                ai.m_viewRange = Mathf.Max(ai.m_viewRange, def.RoAiSight);
                ai.m_hearRange = Mathf.Max(ai.m_hearRange, def.RoAiSight);
                if (def.Boss)
                {
                    humanoid.m_staggerDamageFactor = 0f;
                }
            }

            // The template's circling settings are logged before they are cleared.
            if (def.HoldGround || def.RoAi)
            {
                Plugin.Log.LogInfo(string.Format("{0}: holds ground (template circulate {1}/{2}, circle every {3} s at {4} m)",
                    def.Name, ai.m_circulateWhileCharging, ai.m_circulateWhileChargingFlying, ai.m_circleTargetInterval, ai.m_circleTargetDistance));
                ai.m_circulateWhileCharging = false;
                ai.m_circulateWhileChargingFlying = false;
                ai.m_circleTargetInterval = 0f;
            }

            var drops = mob.GetComponent<CharacterDrop>();
            // With DropsFrom set, drops come from that prefab, or from an empty list when the
            // prefab or its CharacterDrop is missing; otherwise the clone's own template drops are
            // used. They are kept only with KeepTemplateDrops, so DropsFrom alone adds nothing.
            var source = def.DropsFrom != null
                ? PrefabManager.Instance.GetPrefab(def.DropsFrom)?.GetComponent<CharacterDrop>()?.m_drops ?? new List<CharacterDrop.Drop>()
                : drops.m_drops;
            // Template drops are kept without their trophies.
            var kept = def.KeepTemplateDrops ? source.Where(d => d.m_prefab && !d.m_prefab.name.StartsWith("Trophy")).ToList() : new List<CharacterDrop.Drop>();
            if (kept.Count > 0)
            {
                Plugin.Log.LogInfo(def.Name + " keeps the " + (def.DropsFrom ?? def.Template) + "'s drops: " + string.Join(", ", kept.Select(d => d.m_prefab.name)));
            }

            // Listed drops whose prefab name is unknown are dropped; every listed drop scales with
            // level.
            drops.m_drops = kept.Concat((def.Drops ?? new (string, float, int, int)[0]).Select(d => new CharacterDrop.Drop
                {
                    m_prefab = PrefabManager.Instance.GetPrefab(d.name), m_amountMin = d.min, m_amountMax = d.max,
                    m_chance = d.chance, m_levelMultiplier = true
                }).Where(d => d.m_prefab)).ToList();

            // Taming, breeding and footstep components are removed when the template has them.
            foreach (var strip in new Component[] {mob.GetComponent<Tameable>(), mob.GetComponent<Procreation>(), mob.GetComponent<FootStep>()})
            {
                if (strip)
                {
                    UnityEngine.Object.DestroyImmediate(strip, true);
                }
            }

            // A failed rebody destroys the clone, so Create gets null. A plain mob has every
            // template renderer and LOD group turned off. This happens before the model child is
            // added below, so the new visual is not hidden.
            if (RoHumanoid.Has(def))
            {
                if (!RoHumanoid.Rebody(mob, def))
                {
                    Plugin.Log.LogWarning("The player's body not found: no " + def.Name);
                    UnityEngine.Object.DestroyImmediate(mob);
                    return null;
                }
            }
            else if (RoReskin.Has(def))
            {
                RoReskin.Apply(mob, def);
            }
            else
            {
                foreach (var part in mob.GetComponentsInChildren<Renderer>(true))
                {
                    part.enabled = false;
                }

                foreach (var lod in mob.GetComponentsInChildren<LODGroup>(true))
                {
                    lod.enabled = false;
                }
            }

            // Removes the template's level-based visuals, which belong to the old body.
            var runes = mob.GetComponentInChildren<LevelEffects>(true);
            if (runes)
            {
                UnityEngine.Object.DestroyImmediate(runes, true);
            }

            // Uniform scale; the collider values below are local, so they grow with it.
            mob.transform.localScale = Vector3.one * def.Scale;

            var collider = mob.GetComponent<CapsuleCollider>();
            if (collider)
            {
                collider.radius = def.Radius;
                // The height is at least the diameter: radius 1 with height 1 gives height 2 and
                // centre 1. The centre sits at half height, so the capsule's bottom is at the
                // mob's origin.
                collider.height = Mathf.Max(def.Height, def.Radius * 2f);
                collider.center = new Vector3(0f, collider.height / 2f, 0f);
            }

            // The Visual type is added as a component on its own child object.
            var visual = new GameObject(def.Prefab + "Model");
            visual.transform.SetParent(mob.transform, false);
            visual.AddComponent(def.Visual);

            PrefabManager.Instance.AddPrefab(new CustomPrefab(mob, false));
            return mob;
        }

        /// <summary>A death effect built from the mob's own death component.</summary>
        private static GameObject BuildDeath(RoMobDef def)
        {
            // Uses DeathName and DeathLifetime, adds the Death component type and registers the
            // effect so it can be used as a prefab.
            var fx = RagnarokJobs.SkillSystem.FxBuilder.Create(def.DeathName, def.DeathLifetime);
            fx.AddComponent(def.Death);
            RagnarokJobs.SkillSystem.FxBuilder.Register(fx);
            return fx;
        }
    }
}
