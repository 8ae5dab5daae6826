/*
 * Registers a seal item, four Diabolus fragments, a three-piece set status effect and four armor
 * pieces cloned from vanilla templates, once vanilla prefabs are ready, and records a cape
 * material per piece in Templates. Harmony patches then act on those items. One scales the
 * food-based health total while the Manteau is worn, one cuts damage on hits to the local player
 * before they land, and one adds or removes worn models by comparing VisEquipment slot hashes,
 * using Templates. StackSize multiplies every stackable prefab's max stack by a config value,
 * keeping each native size from the first time it is seen.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Ui;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace RagnarokJobs.Items
{
    /// The Seal of Morroc and the Diabolus set: helm, armor, manteau and boots, each forged
    /// from its fragment. Three pieces of the set: 15% less physical and 15% less fire damage
    /// taken. The Manteau adds 5% maximum health and 5% less physical damage taken.
    public static class SatanMorrocItems
    {
        // ---- the seal (a key, not gear) ----
        public const string Seal = "RO_SealOfMorroc";

        // ---- armor pieces of the set ("Diabolus Set": three pieces give the bonus) ----
        public const string HelmFragment = "RO_DiabolusHelmFragment";
        public const string ArmorFragment = "RO_DiabolusArmorFragment";
        public const string ManteauFragment = "RO_DiabolusManteauFragment";
        public const string BootsFragment = "RO_DiabolusBootsFragment";

        /// <summary>
        /// Prefab names of the pieces. Piece compares against these to pick per-piece stats, and
        /// DiabolusWear hashes them to recognise what is equipped.
        /// </summary>
        public const string Helm = "RO_DiabolusHelm";
        public const string Armor = "RO_DiabolusArmor";
        public const string Manteau = "RO_DiabolusManteau";
        public const string Boots = "RO_DiabolusBoots";

        /// <summary>
        /// SetName is the shared set name that groups the four pieces. SetHash below hashes the
        /// same string as SetEffect, and that hash is how the resist patch finds the set effect on
        /// the player.
        /// </summary>
        public const string SetName = "RO_Diabolus";
        public const string SetEffect = "RO_DiabolusSet";

        /// <summary>
        /// Base armor for the helm, armor and boots. The Manteau takes ManteauArmor instead.
        /// </summary>
        public const float PieceArmor = 48f;

        public const float ManteauArmor = 16f;

        // Each piece upgrades to +4, like every vanilla piece.
        public const int MaxQuality = 4;
        /// <summary>
        /// Armor added per quality level above the first. With three upgrades a piece goes from 48
        /// to 48 + 3 × 2 = 54.
        /// </summary>
        public const float PieceArmorPerLevel = 2f;
        public const float ManteauArmorPerLevel = 2f;

        // "+5% HP, Physical resist +5%"
        public const float ManteauHp = 0.05f;
        /// <summary>
        /// Multiplied with the set cut in DiabolusSetResistPatch rather than added to it. With both
        /// active, physical damage is scaled by 0.85 × 0.95 = 0.8075, about 19% less.
        /// </summary>
        public const float ManteauNeutralCut = 0.05f;
        // -20% block stamina.
        public const float ManteauBlockStamina = -0.2f;

        // "+15% damage reduction vs Neutral, +15% vs Fire"
        public const float SetNeutralCut = 0.15f;
        /// <summary>
        /// Applied only to the fire part of a hit, and only while the set effect is active.
        /// </summary>
        public const float SetFireCut = 0.15f;

        // The heavily-armoured chest piece weighs on you.
        public const float ArmorSpeed = -0.05f;

        /// <summary>
        /// Looked up with HaveStatusEffect on each hit, so the set bonus follows whatever the game
        /// grants through m_setStatusEffect.
        /// </summary>
        internal static readonly int SetHash = "RO_DiabolusSet".GetStableHashCode();

        // The skinned material each piece's worn model is drawn with, by prefab name.
        internal static readonly Dictionary<string, Material> Templates = new Dictionary<string, Material>();

        /// <summary>
        /// Items are added only once the vanilla prefabs they clone from are available.
        /// </summary>
        public static void Register()
        {
            VanillaPrefabs.WhenReady(AddItems);
        }

        /// <summary>
        /// The set effect is created before the pieces because each piece stores it as its
        /// m_setStatusEffect.
        /// </summary>
        private static void AddItems()
        {
            AddSeal();
            Fragment(HelmFragment, "Diabolus Helm Fragment",
                "A shard of a black horned helm, still warm. It belonged to a demon.");
            Fragment(ArmorFragment, "Diabolus Armor Fragment",
                "A cracked piece of black plate, a skull on it, gold at the edge.");
            Fragment(ManteauFragment, "Diabolus Manteau Fragment",
                "A torn scrap of a black-red cape with its gold clasp.");
            Fragment(BootsFragment, "Diabolus Boots Fragment",
                "A cracked black greave, red cloth still bound to it.");

            // The SE_Stats carries no stat modifiers of its own. The damage cuts it advertises
            // come from DiabolusSetResistPatch checking for its presence.
            var set = ScriptableObject.CreateInstance<SE_Stats>();
            set.name = SetEffect;
            set.m_name = "Diabolus";
            // The P0 format renders 0.15 as a whole-number percentage.
            set.m_tooltip = $"Any 3 pieces of the demon king's armour: {SetNeutralCut:P0} less "
                + $"physical damage taken, {SetFireCut:P0} less fire damage taken.";
            set.m_icon = ModIcons.Item(Armor);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(set, false));

            // Each piece clones a vanilla item named by its template argument and needs its own
            // fragment in the recipe. The Manteau gets the lower ManteauArmor.
            Piece(Helm, "Diabolus Helm", "HelmetFlametal", HelmFragment, PieceArmor, set,
                "A black demon helm with two great horns. ");
            Piece(Armor, "Diabolus Armor", "ArmorFlametalChest", ArmorFragment, PieceArmor, set,
                "Black plate and blood-red cloth, spiked pauldrons, a demon's skull on the chest. ");
            Piece(Manteau, "Diabolus Manteau", "CapeAsh", ManteauFragment, ManteauArmor,
                set, $"A long black cape lined in red, its hem torn like bat wings. "
                    + $"+{ManteauHp:P0} maximum health, {ManteauNeutralCut:P0} less physical damage "
                    + "taken. ");
            Piece(Boots, "Diabolus Boots", "ArmorFlametalLegs", BootsFragment, PieceArmor, set,
                "Black greaves and armoured boots, spiked at the knee. "
                    + "Worn instead of trousers. ");
        }

        /// The seal, forged at the forge from the great beasts' trophies.
        private static void AddSeal()
        {
            // Skips registration when a prefab with this name already exists, so a second call
            // does not add the item twice.
            if (VanillaPrefabs.Existing(Seal)) { return; }
            // Cloned from Resin and then reshaped: seven trophies at a level-1 forge.
            var item = new CustomItem(Seal, "Resin", new ItemConfig
            {
                Name = "Seal of Morroc",
                Description = "A black seal of iron and bone, bound with the heads of every great "
                    + "beast you have slain. Something vast is chained inside, and it is waking. "
                    + "Break it under the open sky, if you dare.",
                CraftingStation = "forge",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("RO_TrophyEddga", 1),
                    new RequirementConfig("RO_TrophyDrake", 1),
                    new RequirementConfig("RO_TrophyGarm", 1),
                    new RequirementConfig("RO_TrophyOrcLord", 1),
                    new RequirementConfig("RO_TrophyGoldenThiefBug", 1),
                    new RequirementConfig("RO_TrophyNidhoggr", 1),
                    new RequirementConfig("RO_TrophyStormyKnight", 1),
                },
            });
            // Made a consumable that does not stack.
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = 1;
            shared.m_weight = 2f;
            shared.m_teleportable = true;
            JobWeapons.SetIcon(item);
            EddgaItems.ShowModel(item.ItemPrefab, Seal);
            ItemManager.Instance.AddItem(item);
        }

        private static void Fragment(string prefab, string name, string description)
        {
            // Fragments get no recipe here, only the item itself.
            if (VanillaPrefabs.Existing(prefab)) { return; }
            var item = new CustomItem(prefab, "Resin", new ItemConfig
            {
                Name = name,
                Description = description + " A smith could forge it whole again.",
            });
            var shared = item.ItemDrop.m_itemData.m_shared;
            // This stack of 10 is the native size that StackSize later scales.
            shared.m_maxStackSize = 10;
            shared.m_weight = 1f;
            shared.m_teleportable = true;
            JobWeapons.SetIcon(item);
            EddgaItems.ShowModel(item.ItemPrefab, prefab);
            ItemManager.Instance.AddItem(item);
        }

        private static void Piece(string prefab, string name, string template, string fragment,
            float armor, SE_Stats set, string description)
        {
            // A missing template only logs a warning. That piece is then never registered.
            if (VanillaPrefabs.Existing(prefab)) { return; }
            if (!PrefabManager.Instance.GetPrefab(template))
            {
                Plugin.Log.LogWarning($"{name}: no {template} to make it from");
                return;
            }
            // RequirementConfig's third argument is the extra amount per upgrade level: 10
            // flametal and 5 blackwood to craft, then 5 and 3 more per upgrade.
            var item = new CustomItem(prefab, template, new ItemConfig
            {
                Name = name,
                Description = description + "Part of the Diabolus set.",
                CraftingStation = "forge",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig(fragment, 1),
                    new RequirementConfig("FlametalNew", 10, 5),
                    new RequirementConfig("Blackwood", 5, 3),
                },
            });

            var shared = item.ItemDrop.m_itemData.m_shared;
            // Called before the fields below are set, so those assignments take precedence over
            // anything it writes to the same fields.
            IfritItems.Neutralise(shared);
            shared.m_armor = armor;
            shared.m_armorPerLevel = prefab == Manteau ? ManteauArmorPerLevel : PieceArmorPerLevel;
            shared.m_maxQuality = MaxQuality;
            shared.m_setName = SetName;
            // Any three of the four pieces, sharing SetName, trigger the set effect.
            shared.m_setSize = 3;
            shared.m_setStatusEffect = set;
            // Only the chest piece slows movement, by 5%. Only the Manteau changes block stamina.
            if (prefab == Armor) { shared.m_movementModifier = ArmorSpeed; }
            if (prefab == Manteau) { shared.m_blockStaminaModifier = ManteauBlockStamina; }
            // the helm is light, the Manteau lightest.
            var (durability, weight) = prefab == Helm ? (1100f, 3f)
                : prefab == Armor ? (1400f, 6f)
                : prefab == Manteau ? (1600f, 2f) : (1400f, 6f);
            // Boots fall through to the last branch of the tuple and share the armor's 1400
            // durability and 6 weight.
            shared.m_useDurability = true;
            shared.m_maxDurability = durability;
            // Durability per level above the first. A +4 helm reaches 1100 + 3 × 200 = 1700.
            shared.m_durabilityPerLevel = prefab == Manteau ? 100f : 200f;
            shared.m_weight = weight;
            // The prefab's own item instance starts at full durability instead of the template's
            // value.
            item.ItemDrop.m_itemData.m_durability = durability;
            JobWeapons.SetIcon(item);

            // The helm hides the hair but leaves the beard as usual.
            if (prefab == Helm)
            {
                shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
                shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;
                // The helm's model rides as a child of the prefab itself, not of attach_skin.
                HelmModel(item.ItemPrefab);
                // The helm also needs a Templates entry, because DiabolusWear lists it among the
                // pieces it draws.
                CapeMaterial(prefab, name);
            }
            else
            {
                // The worn model is attached separately (WearModels); attach_skin and attach
                // come off the template.
                CapeMaterial(prefab, name);
                var attachSkin = item.ItemPrefab.transform.Find("attach_skin");
                // DestroyImmediate with allowDestroyingAssets set to true is needed because this
                // edits the prefab itself, not a scene instance.
                if (attachSkin) { UnityEngine.Object.DestroyImmediate(attachSkin.gameObject, true); }
                var attach = item.ItemPrefab.transform.Find("attach");
                if (attach) { UnityEngine.Object.DestroyImmediate(attach.gameObject, true); }
                // With no armor material, no template texture is applied to the wearer's body.
                shared.m_armorMaterial = null;

                // On the ground a piece shows its fragment's model, with a collider fitted to it
                // when the prefab has none.
                EddgaItems.ShowModel(item.ItemPrefab, prefab + "Fragment");
                // If the fragment model is missing, or the prefab already has a collider
                // (including on inactive children), nothing is added.
                var pickupModel = item.ItemPrefab.transform.Find(prefab + "FragmentModel");
                if (pickupModel && !item.ItemPrefab.GetComponentInChildren<Collider>(true))
                {
                    var mesh = pickupModel.GetComponent<MeshFilter>()?.sharedMesh;
                    var box = pickupModel.gameObject.AddComponent<BoxCollider>();
                    // Without a mesh, the box keeps its default size at the model's origin.
                    if (mesh)
                    {
                        box.center = mesh.bounds.center;
                        box.size = mesh.bounds.size;
                    }
                }
            }

            // Registered last, after all prefab edits, so the registered item carries them.
            ItemManager.Instance.AddItem(item);
        }

        /// Stores the ash cape's skinned material as the material for this piece's worn model.
        private static void CapeMaterial(string prefab, string name)
        {
            // Takes the first skinned renderer under the ash cape's attach_skin, searching
            // inactive children too. The same material serves every piece, and it is keyed by
            // piece name.
            var capePrefab = PrefabManager.Instance.GetPrefab("CapeAsh");
            var skin = capePrefab
                ? capePrefab.transform.Find("attach_skin")?.GetComponentInChildren<SkinnedMeshRenderer>(true)
                : null;
            if (skin && skin.sharedMaterial)
            {
                Templates[prefab] = skin.sharedMaterial;
                return;
            }
            // With no entry in Templates, DiabolusWear skips this piece, so it is worn invisibly.
            Plugin.Log.LogWarning($"{name}: no skinned cape material, worn model off");
        }

        /// The helm's own mesh, material and collider as a child node of its prefab; the
        /// template's renderers are hidden and its attach nodes removed.
        private static void HelmModel(GameObject prefab)
        {
            // Both the template material and the loaded model are required. Without either, the
            // prefab keeps the template's look and nodes.
            var material = WornPlacement.MeshMaterial(prefab);
            var model = WeaponModels.Load(Helm);
            if (model == null || !material)
            {
                Plugin.Log.LogWarning($"{Helm}: missing model or template material");
                return;
            }
            // Every renderer is disabled before the new child exists, so the child's own renderer
            // stays on.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            var mesh = WeaponModels.MakeMesh(model, Helm);
            var materials = WeaponModels.Materials(model, material, Helm);
            // The child is named after the helm. The collider is fitted to the new mesh's bounds.
            var child = new GameObject(Helm + "Model");
            child.transform.SetParent(prefab.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterials = materials;
            var collider = child.AddComponent<BoxCollider>();
            collider.center = mesh.bounds.center;
            collider.size = mesh.bounds.size;
            // The template's attach nodes would show its own model when worn.
            foreach (var name in new[] { "attach", "attach_skin", "equipoffset" })
            {
                // Removed from the prefab asset for the same reason as in Piece.
                var copied = prefab.transform.Find(name);
                if (copied) { UnityEngine.Object.DestroyImmediate(copied.gameObject, true); }
            }
        }

        /// <summary>
        /// Matches by drop prefab name, so any instance of the seal counts, and a null item does
        /// not.
        /// </summary>
        public static bool IsSeal(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab && item.m_dropPrefab.name == Seal;

        /// Whether the player has the Manteau on in the shoulder slot.
        public static bool WearsManteau(Player p) => p &&
            p.m_shoulderItem?.m_dropPrefab &&
            p.m_shoulderItem.m_dropPrefab.name == Manteau;
    }

    /// The Manteau's 5% maximum health, through the HP sum of Player.GetTotalFoodValue.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class DiabolusManteauHpPatch
    {
        /// <summary>
        /// Runs after other postfixes, so the 5% applies to their total. For example, 200 hp
        /// becomes 210.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, ref float hp)
        {
            // hp is the by-ref result of GetTotalFoodValue, scaled in place.
            if (SatanMorrocItems.WearsManteau(__instance)) { hp *= 1f + SatanMorrocItems.ManteauHp; }
        }
    }

    /// The set (3 pieces) and the Manteau's physical 5%, applied to damage the local player takes.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class DiabolusSetResistPatch
    {
        /// <summary>
        /// Runs ahead of other prefixes on RPC_Damage, so they already see the reduced numbers.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only hits on the local player are changed. Other characters and remote players take
            // full damage here.
            if (hit == null || __instance is not Player player || player != Player.m_localPlayer) { return; }
            var setOn = player.GetSEMan().HaveStatusEffect(SatanMorrocItems.SetHash);
            var manteauOn = SatanMorrocItems.WearsManteau(player);
            if (!setOn && !manteauOn) { return; }
            // Each active source contributes its own factor. Set only gives 0.85, Manteau only
            // 0.95, both give 0.8075.
            var scale = (setOn ? 1f - SatanMorrocItems.SetNeutralCut : 1f)
                      * (manteauOn ? 1f - SatanMorrocItems.ManteauNeutralCut : 1f);
            hit.m_damage.m_damage *= scale;
            hit.m_damage.m_slash *= scale;
            hit.m_damage.m_pierce *= scale;
            // Generic, slash and pierce are always scaled. Blunt is left unscaled when the hit's
            // m_statusEffectHash equals SkillDamage.EarthMarker. Other damage types are never
            // touched.
            if (hit.m_statusEffectHash != SkillDamage.EarthMarker) { hit.m_damage.m_blunt *= scale; }
            // Fire is cut by the set alone. The Manteau adds nothing against fire.
            if (setOn) { hit.m_damage.m_fire *= 1f - SatanMorrocItems.SetFireCut; }
        }
    }

    /// Shows each worn Diabolus piece's model on the player's rig, in its own slot: armor in
    /// the chest, boots in the legs, manteau in the shoulder, helm in the helmet. A "_Female"
    /// model is used for the female body when there is one.
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    public static class DiabolusWear
    {
        /// <summary>
        /// Private VisEquipment fields read by reflection. A null chest, legs, shoulder or helmet
        /// field stops Postfix. A null Model field is treated as the male body.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Chest =
            AccessTools.Field(typeof(VisEquipment), "m_currentChestItemHash");
        private static readonly System.Reflection.FieldInfo Legs =
            AccessTools.Field(typeof(VisEquipment), "m_currentLegItemHash");
        private static readonly System.Reflection.FieldInfo Cape =
            AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemHash");
        private static readonly System.Reflection.FieldInfo Helmet =
            AccessTools.Field(typeof(VisEquipment), "m_currentHelmetItemHash");
        private static readonly System.Reflection.FieldInfo Model =
            AccessTools.Field(typeof(VisEquipment), "m_currentModelIndex");

        /// <summary>
        /// The order must match the slots array in Postfix, because index i pairs a piece with its
        /// slot. Each Wear name equals its prefab name, so it also keys Templates.
        /// </summary>
        private static readonly (string Wear, int Hash)[] Pieces =
        {
            ("RO_DiabolusArmor", SatanMorrocItems.Armor.GetStableHashCode()),
            ("RO_DiabolusBoots", SatanMorrocItems.Boots.GetStableHashCode()),
            ("RO_DiabolusManteau", SatanMorrocItems.Manteau.GetStableHashCode()),
            ("RO_DiabolusHelm", SatanMorrocItems.Helm.GetStableHashCode()),
        };

        /// <summary>
        /// Runs after every visuals update and reconciles each piece with its slot. The wear object
        /// is named "RO_Wear" plus the piece name and is looked up among the body armature's direct
        /// children.
        /// </summary>
        private static void Postfix(VisEquipment __instance)
        {
            var body = __instance.m_bodyModel;
            if (!body || Chest == null || Legs == null || Cape == null || Helmet == null)
            {
                return;
            }
            // one slot per piece, in the order of Pieces
            var slots = new[]
            {
                (int)Chest.GetValue(__instance),
                (int)Legs.GetValue(__instance),
                (int)Cape.GetValue(__instance),
                (int)Helmet.GetValue(__instance),
            };
            // Model index 1 is the female body.
            var female = Model != null && (int)Model.GetValue(__instance) == 1;
            var armature = body.transform.parent;
            var changed = false;
            for (var index = 0; index < Pieces.Length; index++)
            {
                var (wear, hash) = Pieces[index];
                // A slot matches only when its current item hash equals this piece's hash.
                var worn = slots[index] == hash;
                var name = "RO_Wear" + wear;
                var existing = armature.Find(name);
                // a gender change swaps the model; the wear is rebuilt for the new body
                if (existing && (!worn || existing.GetComponent<DiabolusFit>() is not { } stamped || stamped.Female != female))
                {
                    // Removes wear when the piece is no longer equipped, when it lacks a
                    // DiabolusFit stamp, or when it was built for the other body. Clearing
                    // existing lets the same pass rebuild it.
                    UnityEngine.Object.Destroy(existing.gameObject);
                    existing = null;
                    changed = true;
                }
                if (worn && !existing)
                {
                    // no _Female model makes do with the male one
                    var modelName = female && WearModels.Has(wear + "_Female") ? wear + "_Female" : wear;
                    // With no model or no template material, the piece is left undrawn and the
                    // loop moves on to the next one.
                    if (!WearModels.Has(modelName) || !SatanMorrocItems.Templates.TryGetValue(wear, out var material)) { continue; }
                    var instance = WearModels.Attach(__instance, modelName, material, name,
                        wear == SatanMorrocItems.Manteau);
                    if (instance)
                    {
                        // The stamp records the body the model was built for, which the check
                        // above compares on later updates.
                        instance.AddComponent<DiabolusFit>().Female = female;
                        changed = true;
                    }
                }
            }
            // The LOD group is refreshed only when a model was added or removed.
            if (changed) { __instance.UpdateLodgroup(); }
        }
    }

    /// What a worn Diabolus piece is stamped with, so a gender change rebuilds it.
    public class DiabolusFit : MonoBehaviour
    {
        /// <summary>
        /// True when the attached model was built for the female body.
        /// </summary>
        public bool Female;
    }

    /// Max stack size scaled by the StackSizeMultiplier setting, out of each item's own stack
    /// size captured the first time it is seen. Items that don't stack are left alone.
    public static class StackSize
    {
        /// <summary>
        /// Native max stack per prefab name, recorded once and never cleared. Every later
        /// multiplier scales from this value, not from an already scaled size.
        /// </summary>
        private static readonly Dictionary<string, int> Original = new Dictionary<string, int>();

        /// <summary>
        /// Guards against subscribing the handlers twice when Attach is called again.
        /// </summary>
        private static bool _hooked;

        /// <summary>
        /// Applies immediately, then again on each setting change and each item registration.
        /// </summary>
        public static void Attach()
        {
            if (!_hooked)
            {
                _hooked = true;
                ModConfig.StackSizeMultiplier.SettingChanged += OnChanged;
                ItemManager.OnItemsRegistered += Apply;
            }
            Apply();
        }

        /// Back to native stack sizes.
        public static void Detach()
        {
            // After unsubscribing, Set(1) writes every recorded native size back.
            if (_hooked)
            {
                ModConfig.StackSizeMultiplier.SettingChanged -= OnChanged;
                ItemManager.OnItemsRegistered -= Apply;
                _hooked = false;
            }
            Set(1);
        }

        private static void OnChanged(object _, EventArgs __) => Apply();

        private static void Apply() => Set(ModConfig.StackSizeMultiplier.Value);

        private static void Set(int multiplier)
        {
            // Nothing happens before ObjectDB exists. The next registration or setting change
            // applies the sizes.
            if (!ObjectDB.instance) { return; }
            var items = 0;
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) { continue; }
                var shared = drop.m_itemData.m_shared;
                // The first time a prefab is seen, its current size is stored as native. Items
                // with a max stack of 1 or less are skipped and never recorded, so they stay
                // unscaled.
                if (!Original.TryGetValue(prefab.name, out var native))
                {
                    if (shared.m_maxStackSize <= 1) { continue; }
                    Original[prefab.name] = native = shared.m_maxStackSize;
                }
                // For example, a native 50 with multiplier 3 becomes 150. Set(1) restores 50.
                var wanted = native * multiplier;
                // Counts only prefabs whose size actually changed, for the log line below.
                if (shared.m_maxStackSize != wanted) { items++; }
                shared.m_maxStackSize = wanted;
            }
            // Every dropped instance and every item already carried, in a container or an
            // inventory, is re-pointed at its prefab's scaled size.
            foreach (var drop in ItemDrop.s_instances)
            {
                // Item data already in the world is updated as well as the prefabs.
                if (drop) { Fix(drop.m_itemData, multiplier); }
            }
            foreach (var player in Player.s_players)
            {
                if (player) { Fix(player.GetInventory(), multiplier); }
            }
            foreach (var container in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                // Only containers that FindObjectsOfType returns, meaning loaded and active ones,
                // are updated.
                Fix(container.GetInventory(), multiplier);
            }
            if (items > 0) { Plugin.Log.LogInfo($"Item stacks ×{multiplier} ({items} items)"); }
        }

        private static void Fix(Inventory inventory, int multiplier)
        {
            // A null inventory is skipped.
            if (inventory == null) { return; }
            foreach (var item in inventory.GetAllItems()) { Fix(item, multiplier); }
        }

        private static void Fix(ItemDrop.ItemData item, int multiplier)
        {
            // Items whose prefab has no recorded native size, such as non-stacking ones, are left
            // as they are.
            var prefab = item?.m_dropPrefab;
            if (prefab && Original.TryGetValue(prefab.name, out var native))
            {
                item.m_shared.m_maxStackSize = native * multiplier;
            }
        }
    }
}
