using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>Hunter lures: thrown consumables. When a lure hits a tameable creature, its tier decides
/// whether the creature can be reached at all. A roll then decides whether the creature is tamed.
/// Each successful tame goes through an RPC to the creature's owner.</summary>
public static class TamingLures
{
    const string Rpc = "RO_ForceTame";
    const string Template = "BombOoze";

    /// <summary>The Hunter's tiered taming lures. The tier gates how wild a creature each one reaches.</summary>
    static readonly Lure[] Lures =
    [
        new Lure
        {
            Prefab = "RO_LureMeadows", Name = "Meadow Lure", Tier = 1, Station = "piece_workbench", StationLevel = 1,
            Description = "A pouch of crushed berries. Throw it at a boar or a hen to tame it on the spot - if it takes.",
            Recipe = [new RequirementConfig("Raspberry", 2), new RequirementConfig("LeatherScraps")],
        },
        new Lure
        {
            Prefab = "RO_LureMountain", Name = "Mountain Lure", Tier = 2, Station = "piece_workbench", StationLevel = 3,
            Description = "Raw meat chilled with a freeze gland. Throw it at a wolf to tame it on the spot - if it takes. " +
                          "Works on Meadows creatures too, and better.",
            Recipe = [new RequirementConfig("RawMeat", 2), new RequirementConfig("FreezeGland")],
        },
        new Lure
        {
            Prefab = "RO_LurePlains", Name = "Plains Lure", Tier = 3, Station = "piece_workbench", StationLevel = 4,
            Description = "Barley and cloudberries in flax cloth. Throw it at a lox to tame it on the spot - if it takes. " +
                          "Works on lesser creatures too, and better.",
            Recipe = [new RequirementConfig("Barley", 2), new RequirementConfig("Cloudberry", 2), new RequirementConfig("Flax", 2)],
        },
        new Lure
        {
            Prefab = "RO_LureAshlands", Name = "Ashlands Lure", Tier = 4, Station = "piece_workbench", StationLevel = 5,
            Description = "Vineberries and fiddlehead dusted with sulfur. Throw it at an asksvin to tame it on the spot - if it takes. " +
                          "Works on lesser creatures too, and better.",
            Recipe = [new RequirementConfig("Vineberry", 2), new RequirementConfig("Fiddleheadfern", 2), new RequirementConfig("SulfurStone")],
        },
    ];

    private sealed class Lure
    {
        public string Prefab;
        public string Name;
        public string Description;
        public string Station;
        public int Tier;
        public int StationLevel;
        public RequirementConfig[] Recipe;
    }

    /// <summary>prefab name -> (tier to reach, base chance). Anything not listed uses Unknown.</summary>
    static readonly Dictionary<string, (int Tier, float Chance)> Creatures = new()
    {
        ["Hen"] = (1, 0.90f),
        ["Boar"] = (1, 0.50f),
        ["Wolf"] = (2, 0.40f),
        ["Lox"] = (3, 0.30f),
        ["Asksvin"] = (4, 0.20f),
    };
    static readonly (int Tier, float Chance) Unknown = (3, 0.30f);
    const float PerTierAbove = 0.10f;   // a stronger lure is more sure
    const float PerStar = 0.05f;        // a bigger target is less tameable
    const float MaxChance = 0.95f;

    /// <summary>Projectile prefab -> lure tier, for OnHit to recognize our ammo.</summary>
    private static readonly Dictionary<string, int> ProjectileTier = new();

    /// <summary>Adds the lure items once the vanilla prefabs are ready.</summary>
    public static void Register() => VanillaPrefabs.WhenReady(AddItems);

    /// <summary>The lure item prefab names.</summary>
    public static IEnumerable<string> Prefabs => Lures.Select(l => l.Prefab);

    private static void AddItems()
    {
        foreach (Lure lure in Lures)
        {
            // The tier map is filled even when the item already exists, so OnHit recognizes the
            // projectile on every run of AddItems.
            ProjectileTier[lure.Prefab + "_projectile"] = lure.Tier;
            // The item is already registered, so only its projectile is reconfigured. The item is
            // not added a second time.
            if (VanillaPrefabs.Existing(lure.Prefab))     // already registered: only reconfigure its projectile
            {
                GameObject existing = PrefabManager.Instance.GetPrefab(lure.Prefab + "_projectile");
                if (existing) Configure(existing.GetComponent<Projectile>());
                continue;
            }
            AddItem(lure);
        }
    }

    private static void AddItem(Lure lure)
    {
        CustomItem item = new(lure.Prefab, Template, new ItemConfig
        {
            Name = lure.Name,
            Description = lure.Description,
            CraftingStation = lure.Station,
            MinStationLevel = lure.StationLevel,
            Amount = 2,
            Requirements = lure.Recipe,
        });

        ItemDrop.ItemData.SharedData data = item.ItemDrop.m_itemData.m_shared;
        data.m_maxStackSize = 20;
        data.m_weight = 0.3f;
        // The item's own damage and force are zeroed as well as the projectile's, so neither path
        // can hurt the target.
        data.m_damages = new HitData.DamageTypes();
        data.m_attackForce = 0f;

        JobWeapons.SetIcon(item);
        WeaponModels.Apply(item.ItemPrefab);

        GameObject vanilla = data.m_attack.m_attackProjectile;
        if (vanilla) data.m_attack.m_attackProjectile = BuildProjectile(lure, vanilla);

        ItemManager.Instance.AddItem(item);
    }

    /// <summary>Clone the template's projectile, hide its own visuals, attach the lure's model and
    /// strip its damage.</summary>
    private static GameObject BuildProjectile(Lure lure, GameObject vanilla)
    {
        string name = lure.Prefab + "_projectile";
        GameObject existing = PrefabManager.Instance.GetPrefab(name);
        // The clone is reused if one exists, so a repeated build never clones the same projectile
        // name twice.
        if (existing) return existing;

        GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, vanilla);

        // The material is read before the renderers are disabled. If none is found, the hunter
        // template material is used.
        Material tm = WornPlacement.MeshMaterial(clone);
        foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (ParticleSystem p in clone.GetComponentsInChildren<ParticleSystem>(true)) { var em = p.emission; em.enabled = false; }
        foreach (Light l in clone.GetComponentsInChildren<Light>(true)) l.enabled = false;
        AddModel(clone.transform, lure.Prefab, tm ? tm : HunterVisuals.Template());
        Configure(clone.GetComponent<Projectile>());

        PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
        return clone;
    }

    /// <summary>Strip damage, force, status effect and hit effects so the lure never hurts its target.</summary>
    private static void Configure(Projectile p)
    {
        if (!p) return;
        p.m_damage = new HitData.DamageTypes();
        p.m_aoe = 0f;
        p.m_spawnOnHit = null;
        p.m_randomSpawnOnHit.Clear();
        // Combined with m_respawnItemOnHit, a lure that times out in flight still goes through the
        // spawn path rather than vanishing.
        p.m_spawnOnTtl = true;
        p.m_respawnItemOnHit = true;
        p.m_statusEffect = "";
        p.m_attackForce = 0f;
        p.m_hitEffects = new EffectList();
        p.m_hitWaterEffects = new EffectList();
    }

    /// <summary>Attach the lure's own mesh to the projectile.</summary>
    private static void AddModel(Transform parent, string model, Material template)
    {
        WeaponModels.Model m = WeaponModels.Load(model);
        if (m == null || !template) return;
        GameObject visual = new("RO_Model");
        visual.transform.SetParent(parent, false);
        visual.AddComponent<MeshFilter>().sharedMesh = WeaponModels.MakeMesh(m, "RO_" + model);
        visual.AddComponent<MeshRenderer>().sharedMaterials = WeaponModels.Materials(m, template, model);
    }

    /// <summary>Decide what a lure's hit does. A lure that could not be tried (no tameable target,
    /// already tame, too wild) is handed back; a tried lure is spent whether the roll took or not.</summary>
    internal static Hit OnHit(Projectile projectile, Collider collider)
    {
        // Projectiles not in ProjectileTier return NotALure, and the patch then runs vanilla OnHit
        // untouched.
        if (!ProjectileTier.TryGetValue(Utils.GetPrefabName(projectile.gameObject), out int tier)) return Hit.NotALure;
        Player thrower = projectile.m_owner as Player;
        Character target = collider ? Projectile.FindHitObject(collider)?.GetComponent<Character>() : null;
        Tameable tameable = target ? target.GetComponent<Tameable>() : null;
        // Players, untameable characters and throws with no player owner hand the lure back
        // instead of spending it.
        if (!tameable || target.IsPlayer() || !thrower) return Hit.Returned;

        string name = Localization.instance.Localize(target.m_name);
        if (target.IsTamed())
        {
            thrower.Message(MessageHud.MessageType.Center, name + " is already tame");
            return Hit.Returned;
        }

        (int Tier, float Chance) rule = Creatures.TryGetValue(Utils.GetPrefabName(target.gameObject), out var known) ? known : Unknown;
        if (tier < rule.Tier)
        {
            thrower.Message(MessageHud.MessageType.Center, name + " is too wild for this lure");
            return Hit.Returned;
        }

        // Each lure tier above the creature's own adds 0.10 and each star above the first takes
        // off 0.05. Example: a tier 3 lure on a two-star wolf gives 0.40 + 0.10 - 0.05 = 0.45.
        float chance = rule.Chance + PerTierAbove * (tier - rule.Tier) - PerStar * (target.GetLevel() - 1);
        // The floor is PerStar, so even a heavily starred target keeps a 5% chance, and no roll
        // succeeds more than 95% of the time.
        chance = Mathf.Clamp(chance, PerStar, MaxChance);
        // Random.value can return 1.0, so ">=" makes a chance at the cap still fail sometimes. A
        // miss still spends the lure.
        if (Random.value >= chance)
        {
            thrower.Message(MessageHud.MessageType.Center, name + " shrugs off the lure");
            return Hit.Used;
        }

        // The thrower's peer may not own the creature. The RPC goes to every peer, and only the
        // owner applies the tame in OnTame.
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, Rpc, target.GetZDOID(), thrower.GetZDOID());
        return Hit.Used;
    }

    public static void RegisterRpc()
    {
        if (ZRoutedRpc.instance == null) return;
        // Any handler already registered under this hash is removed first, because calling
        // RegisterRpc again would otherwise register the name twice.
        ZRoutedRpc.instance.m_functions.Remove(Rpc.GetStableHashCode());
        ZRoutedRpc.instance.Register<ZDOID, ZDOID>(Rpc, OnTame);
    }

    /// <summary>Runs on every peer; only the creature's owner tames it and, if it follows no one,
    /// sets the thrower as its follow target.</summary>
    private static void OnTame(long sender, ZDOID id, ZDOID tamer)
    {
        GameObject creature = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        Tameable tameable = creature ? creature.GetComponent<Tameable>() : null;
        ZNetView nview = creature ? creature.GetComponent<ZNetView>() : null;
        if (!tameable || !nview || !nview.IsOwner()) return;

        tameable.Tame();
        Player player = ZNetScene.instance.FindInstance(tamer)?.GetComponent<Player>();
        // The creature only follows the thrower when it has no follow target yet, so an existing
        // follower is not redirected.
        if (player && tameable.m_monsterAI && !tameable.m_monsterAI.GetFollowTarget())
            tameable.Command(player, false);
    }

    internal static void MakeCommandable(Tameable tameable)
    {
        // This makes every creature with a MonsterAI commandable, whether or not a lure tamed it.
        if (tameable && tameable.m_monsterAI) tameable.m_commandable = true;
    }

    public static void AttachAll()
    {
        foreach (Character character in Character.GetAllCharacters())
            MakeCommandable(character.GetComponent<Tameable>());
    }

    internal enum Hit
    {
        NotALure,
        Used,
        Returned,
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
public static class CommandableTamePatch
{
    private static void Postfix(Tameable __instance) => TamingLures.MakeCommandable(__instance);
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
public static class TamingLureHitPatch
{
    private static bool Prefix(Projectile __instance, Collider collider)
    {
        // Only the projectile's owner resolves the hit. On other peers vanilla OnHit runs.
        if (!__instance.m_nview || !__instance.m_nview.IsOwner()) return true;   // only the owner resolves hits
        TamingLures.Hit outcome = TamingLures.OnHit(__instance, collider);
        if (outcome == TamingLures.Hit.NotALure) return true;                      // an ordinary projectile
        // A second collision on a lure that has already hit is swallowed without doing anything
        // more.
        if (__instance.m_didHit) return false;                                     // already hit: done
        __instance.m_didHit = true;
        if (outcome == TamingLures.Hit.Returned && __instance.m_spawnItem != null)
            ItemDrop.DropItem(__instance.m_spawnItem, 1, __instance.transform.position - __instance.m_vel.normalized * 0.2f, Quaternion.identity);
        ZNetScene.instance.Destroy(__instance.gameObject);
        return false;
    }
}
