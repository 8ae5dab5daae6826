using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items
{
    /// <summary>The Orc Lord's loot: his buckle, and the war belt forged round it. The belt is a
    /// trinket that adds armour and sends part of the melee damage the wearer takes back at the attacker.</summary>
    public static class OrcLordItems
    {
        /// <summary>The buckle the belt is forged round.</summary>
        public const string Buckle = "RO_OrcLordBuckle";

        /// <summary>The belt itself, worn in the trinket slot.</summary>
        public const string Belt = "RO_OrcLordBelt";

        /// <summary>Share of melee damage taken that goes back at the attacker.</summary>
        public const float Reflect = 0.3f;

        public const string EffectName = "RO_OrcLordMight";

        /// <summary>Armour the belt's status effect adds.</summary>
        public const float Armor = 10f;

        public static void Register() => VanillaPrefabs.WhenReady(AddItems);

        private static void AddItems()
        {
            if (VanillaPrefabs.Existing(Buckle) == null)
            {
                var buckle = new CustomItem(Buckle, "Resin", new ItemConfig
                {
                    Name = "Orc Lord's Buckle",
                    Description = "The bronze buckle of the Orc Lord's war belt: a snarling orc face"
                        + " with two ivory tusks, a torn strap still through it. A forge could build his"
                        + " belt round it again.",
                });
                var shared = buckle.ItemDrop.m_itemData.m_shared;
                shared.m_maxStackSize = 10;
                shared.m_weight = 1f;
                shared.m_teleportable = true;
                JobWeapons.SetIcon(buckle);
                EddgaItems.ShowModel(buckle.ItemPrefab, Buckle);
                ItemManager.Instance.AddItem(buckle);
            }

            if (VanillaPrefabs.Existing(Belt) != null)
            {
                return;
            }

            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = EffectName;
            effect.m_name = "Orc Lord's Belt";
            effect.m_tooltip = $"+{Armor:0} armour. {Reflect:P0} of the melee damage you take goes back"
                + " at whoever dealt it.";
            effect.m_addArmor = Armor;
            effect.m_icon = ModIcons.Item(Belt);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

            var item = new CustomItem(Belt, "BeltStrength", new ItemConfig
            {
                Name = "Orc Lord Belt",
                Description = "The Orc Lord's war belt, forged again round his buckle: iron plates, tusk"
                    + $" spikes and thick leather. +{Armor:0} armour, and {Reflect:P0} of the melee damage"
                    + " you take goes back at the attacker. A trinket.",
                CraftingStation = "forge",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig(Buckle, 1),
                    new RequirementConfig("BlackMetal", 10),
                    new RequirementConfig("LoxPelt", 5),
                    new RequirementConfig("LinenThread", 5),
                },
            });

            var shared2 = item.ItemDrop.m_itemData.m_shared;
            shared2.m_equipStatusEffect = effect;
            shared2.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
            // Clears the template belt's movement modifier so the trinket carries no speed
            // penalty.
            shared2.m_movementModifier = 0f;

            // Armour comes only from the status effect; the item's own armour is zeroed so it is
            // not counted twice.
            shared2.m_armor = 0f;
            shared2.m_armorPerLevel = 0f;
            shared2.m_maxQuality = 1;
            shared2.m_useDurability = false;
            JobWeapons.SetIcon(item);

            EddgaItems.ShowModel(item.ItemPrefab, Belt);
            AddWorn(item.ItemPrefab);
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>Adds an inactive attach_Hips child holding a copy of the belt's mesh, which
        /// WornBelt seats on the wearer's waist.</summary>
        private static void AddWorn(GameObject prefab)
        {
            var belt = prefab.transform.Find(Belt + "Model");
            if (!belt)
            {
                return;
            }

            // Starts inactive, so WornBelt's Start runs only once a copy of this child is turned
            // on on a wearer.
            var hips = new GameObject("attach_Hips");
            hips.transform.SetParent(prefab.transform, false);
            hips.SetActive(false);

            var worn = new GameObject("Belt");
            worn.transform.SetParent(hips.transform, false);
            // Shares the mesh and materials rather than copying them; this assumes the shown model
            // has both a MeshFilter and a MeshRenderer.
            worn.AddComponent<MeshFilter>().sharedMesh = belt.GetComponent<MeshFilter>().sharedMesh;
            worn.AddComponent<MeshRenderer>().sharedMaterials = belt.GetComponent<MeshRenderer>().sharedMaterials;
            worn.AddComponent<WornBelt>();
        }

        /// <summary>Whether the player wears the belt in a trinket slot.</summary>
        public static bool Worn(Player p) => TrinketSlots.Wears(p, Belt);
    }

    /// <summary>Seats a belt on the wearer's waist once, on Start, facing the way the body faces and
    /// undoing the hips' scale.</summary>
    public class WornBelt : MonoBehaviour
    {
        /// <summary>Part up and forward of the hips.</summary>
        private static readonly Vector3 Offset = new(0f, 0.1f, 0.01f);

        private void Start()
        {
            var hips = transform.parent;
            var vis = GetComponentInParent<VisEquipment>();
            if (!hips || !vis)
            {
                return;
            }

            var body = vis.transform;
            // The offset turns with the body, so "up and forward" follows the way the wearer
            // faces.
            transform.position = hips.position + body.rotation * Offset;
            transform.rotation = body.rotation;

            // Each axis of the hips' world scale is clamped to at least 0.001 before it is
            // inverted, so a zero scale never divides by zero.
            var s = hips.lossyScale;
            transform.localScale = new Vector3(
                1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
        }
    }

    /// <summary>Notes whether the damage being handled comes from a skill, so the belt's reflect
    /// leaves skill hits alone.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class OrcLordBeltReflectPatch
    {
        /// <summary>
        /// Set in the Prefix of RPC_Damage and read in the ApplyDamage postfix that runs inside it;
        /// the Finalizer clears it even when the call throws, so a skill hit cannot leave it set.
        /// </summary>
        internal static bool SkillHit;

        /// <summary>
        /// Runs early so the flag is set before other prefixes change the hit.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(HitData hit) => SkillHit = SkillDamage.IsSkillHit(hit);

        private static void Finalizer() => SkillHit = false;
    }

    /// <summary>Sends part of the melee damage the local wearer takes back at the attacker.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    public static class OrcLordBeltApplyPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            // Only the local player's client reflects, so each hit comes back once and not once
            // per client; ranged hits and skill hits are left alone.
            if (__instance is not Player me || me != Player.m_localPlayer || hit == null
                || hit.m_ranged || OrcLordBeltReflectPatch.SkillHit)
            {
                return;
            }

            if (!OrcLordItems.Worn(me))
            {
                return;
            }

            var attacker = hit.GetAttacker();
            // Self-hits and dead attackers are skipped, so damage never loops back onto the
            // wearer.
            if (!attacker || attacker == me || attacker.IsDead())
            {
                return;
            }

            // Reflects 30 % of the total damage as it stands after ApplyDamage; 10 damage sends
            // back 3, and anything under 0.5 is dropped.
            var back = hit.GetTotalDamage() * OrcLordItems.Reflect;
            if (back < 0.5f)
            {
                return;
            }

            var away = attacker.transform.position - me.transform.position;
            away.y = 0f;
            var refl = new HitData
            {
                m_point = attacker.GetCenterPoint(),
                m_dir = away.sqrMagnitude > 0.01f ? away.normalized : me.transform.forward,
                m_ranged = true,
                m_hitType = HitData.HitType.PlayerHit,
            };
            // Sent as plain damage, with no damage type, at 30 % of the incoming hit.
            refl.m_damage.m_damage = back;
            refl.SetAttacker(me);
            attacker.Damage(refl);
        }
    }
}
