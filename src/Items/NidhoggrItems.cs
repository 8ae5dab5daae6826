/*
 * Registers Nidhoggr's dark red scale and a forge-made shoulder garb cloned from the CapeAsh cape,
 * and gives the garb its effect through two Harmony patches. Register waits for vanilla prefabs.
 * AddItems then copies the cape's skin material into WearMaterial, builds the scale, and builds
 * the garb with its status effect, replaced model and collider. While the garb sits in the
 * shoulder slot, the damage prefix scales boss hits by MvpDamage. The visuals postfix uses
 * GarbHash and WearMaterial to add or remove a worn model.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Creatures;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items
{
    /// <summary>Nidhoggr's loot: the dark red scale she drops and the shadow garb forged from it.</summary>
    public static class NidhoggrItems
    {
        public const string Scale = "RO_DarkRedScale";
        public const string Garb = "RO_NidhoggrShadowGarb";
        public const string EffectName = "RO_NidhoggrShadowGarbEffect";

        /// <summary>
        /// This is the base armour. With m_armorPerLevel 2 and four quality levels, quality 4 gives
        /// 12 + 3 × 2 = 18.
        /// </summary>
        public const float Armour = 12f;
        /// <summary>Multiplier on damage taken from MVPs while the garb is worn.</summary>
        public const float MvpDamage = 0.8f;

        private const string Template = "CapeAsh";

        /// <summary>
        /// This is computed once with the stable name hash, so the visuals postfix can compare it
        /// directly against VisEquipment's shoulder item hash.
        /// </summary>
        internal static readonly int GarbHash = StringExtensionMethods.GetStableHashCode(Garb);

        /// <summary>The template cape's material, used for the garb's worn model.</summary>
        internal static Material WearMaterial;

        public static void Register() => VanillaPrefabs.WhenReady(AddItems);

        private static void AddItems()
        {
            var cape = PrefabManager.Instance.GetPrefab(Template);
            // The cape's worn look sits on a SkinnedMeshRenderer under its attach_skin child. The
            // true argument also finds it when inactive, and a missing cape or child leaves skin
            // null.
            var skin = cape ? cape.transform.Find("attach_skin")?.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (skin && skin.sharedMaterial)
            {
                WearMaterial = skin.sharedMaterial;
            }
            else
            {
                Plugin.Log.LogWarning($"{Garb}: no {Template} material, worn model off");
            }

            // Each item is built only when no prefab of that name exists yet, so a repeat call
            // adds no duplicate.
            if (VanillaPrefabs.Existing(Scale) == null)
            {
                var scale = new CustomItem(Scale, "Resin", new ItemConfig
                {
                    Name = "Dark Red Scale",
                    Description = "A scale from Nidhoggr's flank, as wide as a hand and red as old blood." +
                        " Its shadow falls the wrong way. A smith at the forge could work it into a garment.",
                });
                var shared = scale.ItemDrop.m_itemData.m_shared;
                shared.m_maxStackSize = 10;
                shared.m_weight = 1f;
                shared.m_teleportable = true;
                JobWeapons.SetIcon(scale);
                EddgaItems.ShowModel(scale.ItemPrefab, Scale);
                Solid(scale.ItemPrefab, Scale);
                ItemManager.Instance.AddItem(scale);
            }

            // The garb is a clone of the cape, so it cannot be built without the template. The
            // scale above still registers either way.
            if (VanillaPrefabs.Existing(Garb) != null || cape == null)
            {
                return;
            }

            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = EffectName;
            effect.m_name = "Nidhoggr's Shadow Garb";
            // The 20% shown here and in the description is a literal equal to 1 − MvpDamage (1 −
            // 0.8). Changing MvpDamage leaves both texts unchanged.
            effect.m_tooltip = $"{0.2f:P0} less damage from MVPs.";
            effect.m_icon = ModIcons.Item(Garb);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

            var item = new CustomItem(Garb, Template, new ItemConfig
            {
                Name = "Nidhoggr's Shadow Garb",
                Description = "A heavy cape of dark red scales over black cloth, its hem cut like a dragon's wing." +
                    $" {0.2f:P0} less damage from MVPs.",
                CraftingStation = "forge",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig(Scale, 1),
                    new RequirementConfig("FlametalNew", 20, 5),
                    new RequirementConfig("AskHide", 5, 2),
                    new RequirementConfig("TrophyCharredMelee", 1),
                },
            });
            var shared2 = item.ItemDrop.m_itemData.m_shared;
            IfritItems.Neutralise(shared2);
            shared2.m_armor = Armour;
            shared2.m_armorPerLevel = 2f;
            shared2.m_maxQuality = 4;
            shared2.m_useDurability = true;
            shared2.m_maxDurability = 1200f;
            item.ItemDrop.m_itemData.m_durability = 1200f;
            shared2.m_weight = 2f;
            // Equipping the garb applies this effect. The effect carries only a name, tooltip and
            // icon; the damage cut itself comes from ShadowGarbPatch.
            shared2.m_equipStatusEffect = effect;
            shared2.m_armorMaterial = null;
            JobWeapons.SetIcon(item);

            // The template cape's own models go; the garb's model takes their place.
            foreach (var attach in new[] { "attach_skin", "attach" })
            {
                var part = item.ItemPrefab.transform.Find(attach);
                if (part)
                {
                    // The parts are removed at once, with asset destruction allowed, so the cape's
                    // parts are gone before ShowModel and Solid run. A leftover collider among
                    // them would stop Solid from adding its box.
                    Object.DestroyImmediate(part.gameObject, true);
                }
            }
            EddgaItems.ShowModel(item.ItemPrefab, Garb);
            Solid(item.ItemPrefab, Garb);
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>Puts a box collider round the shown model when the prefab has no collider of its own.</summary>
        private static void Solid(GameObject prefab, string model)
        {
            var root = prefab.transform.Find(model + "Model");
            // Any collider anywhere in the prefab, active or not, counts, so an existing collider
            // is kept and no box is added.
            if (!root || prefab.GetComponentInChildren<Collider>(true))
            {
                return;
            }

            var mesh = root.GetComponent<MeshFilter>()?.sharedMesh;
            var box = root.gameObject.AddComponent<BoxCollider>();
            if (mesh)
            {
                // The mesh bounds are in the root's local space, because the collider sits on the
                // same object. Without a mesh, the box keeps Unity's default unit size.
                box.center = mesh.bounds.center;
                box.size = mesh.bounds.size;
            }
        }

        /// <summary>
        /// This matches on the shoulder item's drop prefab name, so the template cape does not
        /// count. A null player or an empty slot gives false.
        /// </summary>
        public static bool Worn(Player p) => p && p.m_shoulderItem?.m_dropPrefab &&
            p.m_shoulderItem.m_dropPrefab.name == Garb;
    }

    /// <summary>Cuts the damage an MVP deals to a player wearing the Nidhoggr Garb.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class ShadowGarbPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance is not Player p || !NidhoggrItems.Worn(p))
            {
                return;
            }

            var attacker = hit.GetAttacker();
            var mob = attacker ? RoMobs.Of(attacker) : null;
            // Only attackers that RoMobs marks as Boss count. A hit of 100 becomes 100 × 0.8 = 80
            // before the rest of the damage handling sees it.
            if (mob != null && mob.Boss)
            {
                hit.m_damage.Modify(NidhoggrItems.MvpDamage);
            }
        }
    }

    /// <summary>Attaches the garb's worn model while it is on the shoulder slot and removes it when it is not.</summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    public static class ShadowGarbWear
    {
        /// <summary>
        /// This equals "RO_Wear" followed by Garb. The lookup below and the name passed to Attach
        /// must stay the same.
        /// </summary>
        private const string WearName = "RO_WearRO_NidhoggrShadowGarb";

        private static void Postfix(VisEquipment __instance)
        {
            var body = __instance.m_bodyModel;
            if (!body)
            {
                return;
            }

            var wearing = __instance.m_currentShoulderItemHash == NidhoggrItems.GarbHash;
            var attach = body.transform.parent.Find(WearName);

            // When the garb has been taken off, the worn object is destroyed and the LOD group is
            // refreshed to match.
            if (attach && !wearing)
            {
                Object.Destroy(attach.gameObject);
                __instance.UpdateLodgroup();
                return;
            }

            // The model is attached only when the garb is worn, no copy is present yet, and both
            // the material and the garb's worn model exist. This stops repeated visual updates
            // from stacking copies.
            if (!wearing || attach || !NidhoggrItems.WearMaterial || !WearModels.Has(NidhoggrItems.Garb))
            {
                return;
            }

            if (WearModels.Attach(__instance, NidhoggrItems.Garb, NidhoggrItems.WearMaterial, WearName, false))
            {
                __instance.UpdateLodgroup();
            }
        }
    }
}
