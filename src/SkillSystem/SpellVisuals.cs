/*
 * Builds recoloured copies of vanilla staff items, projectiles and wisp prefabs for spell casts,
 * once vanilla prefabs can be looked up by name. Create clones the ice shard staff into six
 * staffs, each through its own Palette, and makes the Frost Diver projectile and the Sight and
 * Ruwach wisps; the results are kept in static properties, which stay null when a source prefab is
 * not found. A Palette walks an item's attack and effect lists and clones each prefab that has a
 * projectile or visuals, under a name prefix. It rewrites the colours of the clone's particles,
 * renderers, materials and lights, caching each clone so a shared source is recoloured once per
 * palette. NeutralShot also shrinks a staff's projectile and removes its splash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Patches;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

public static class SpellVisuals
{
    // MemberwiseClone is protected, so it is reached by reflection
    static readonly MethodInfo ShallowClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Shallow copy: a new object of the same type whose fields point to the same objects as the
    /// source, so nested references stay shared; used so a SharedData or EffectData can be changed
    /// without touching the one it came from.
    /// </summary>
    internal static T Copy<T>(T obj) => (T)ShallowClone.Invoke(obj, null);

    /// <summary>
    /// Applied to the shot's child meshes and to its light ranges, so a light of range 10 becomes
    /// 4.5.
    /// </summary>
    const float ShotScale = 0.45f;

    /// <summary>
    /// These item properties stay null until Create has run and found StaffIceShards.
    /// </summary>
    public static ItemDrop.ItemData FireBoltStaff { get; private set; }

    public static ItemDrop.ItemData LightningBoltStaff { get; private set; }
    public static ItemDrop.ItemData SoulStrikeStaff { get; private set; }

    /// <summary>recolours a staff's shot to a neutral white and shrinks it, without splash or anything spawned on hit</summary>
    public static void NeutralShot(ItemDrop.ItemData.SharedData shared)
    {
        // Made once and kept, so its prefab and material caches carry over between calls and two
        // staffs with the same projectile get one clone. The hue ignores its input and saturation
        // is held at 0, so every colour becomes a grey or white with its value times 1.25 and its
        // alpha kept.
        _neutral ??= new Palette("RO_Neutral_", _ => 0f, 0f, 0f, 1.25f);
        _neutral.Recolor(shared);

        // the same shot, smaller and without splash
        GameObject projectile = shared.m_attack.m_attackProjectile;
        // Recolor has just put the palette's clone in place, so the edits below change that clone
        // and not the vanilla projectile; the StaffShot component marks a clone already shrunk, so
        // a later staff sharing it is not shrunk again to 0.45 × 0.45.
        if (!projectile || projectile.GetComponent<StaffShot>()) return;
        projectile.AddComponent<StaffShot>();
        var proj = projectile.GetComponent<Projectile>();
        if (proj)
        {
            // No area damage and nothing spawned on impact, only the direct hit.
            proj.m_aoe = 0f;
            proj.m_spawnOnHit = null;
        }

        // Only the direct children are scaled, not the root transform.
        foreach (Transform mesh in projectile.transform) mesh.localScale *= ShotScale;
        foreach (ParticleSystem ps in projectile.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            // Hierarchy scaling makes the particle systems follow the shrunken transforms instead
            // of keeping their authored size.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }

        foreach (Light light in projectile.GetComponentsInChildren<Light>(true)) light.range *= ShotScale;
    }

    public static ItemDrop.ItemData JupitelStaff { get; private set; }

    /// <summary>the palette of <see cref="NeutralShot"/>, made once</summary>
    static Palette _neutral;

    public static ItemDrop.ItemData WaterBallStaff { get; private set; }

    public static ItemDrop.ItemData HolyLightStaff { get; private set; }

    /// <summary>Frost Diver's hit: the DvergerStaffIce_projectile without anything it spawns on hit</summary>
    public static GameObject FrostDiverProjectile { get; private set; }

    /// <summary>a recoloured demister_ball for Sight</summary>
    public static GameObject SightWisp { get; private set; }

    /// <summary>a recoloured demister_ball for Ruwach</summary>
    public static GameObject RuwachWisp { get; private set; }

    /// <summary>
    /// Create looks vanilla prefabs up by name, so it is handed to VanillaPrefabs.WhenReady rather
    /// than run at once.
    /// </summary>
    public static void Register() => VanillaPrefabs.WhenReady(Create);

    /// <summary>a point light on the demister_ball, which has none on it</summary>
    static void Lantern(GameObject wisp, Color colour)
    {
        // A missing wisp, or one that already has the light, returns here, so a second call adds
        // no second light.
        if (!wisp || wisp.transform.Find("RO_WispLight")) return;
        var lightGo = new GameObject("RO_WispLight");
        // Parented without keeping world position, so the light sits at the wisp's origin and
        // moves with it.
        lightGo.transform.SetParent(wisp.transform, false);
        var light = lightGo.AddComponent<Light>();

        // a sphere's volume lit by a handheld lantern, not a spotlight thrown out of it
        light.type = LightType.Point;
        light.color = colour;
        light.range = 16f;
        light.intensity = 1.4f;
        light.shadows = LightShadows.None;
        light.renderMode = LightRenderMode.ForcePixel;
    }

    static void Create()
    {
        // Runs first and on its own, so a missing Dverger projectile does not stop the wisps or
        // staffs below.
        CreateFrostDiverProjectile();
        GameObject wispSource = PrefabManager.Instance.GetPrefab("demister_ball");
        if (wispSource)
        {
            // Hue follows brightness: a colour of value 0.5 gets hue 0.02 and one of value 1 gets
            // 0.04, with saturation held between 0.9 and 1.
            SightWisp = new Palette("RO_Sight_", v => Mathf.Lerp(0f, 0.04f, v), 0.9f).Prefab(wispSource);
        }

        if (SightWisp && !SightWisp.GetComponent<SightWisp>()) SightWisp.AddComponent<SightWisp>();
        else Plugin.Log.LogWarning("demister_ball not found: Sight has no wisp");
        Lantern(SightWisp, new Color(1f, 0.72f, 0.42f));
        // Ruwach has its own Palette and prefix, so it gets a separate clone of demister_ball
        // rather than sharing Sight's.
        if (wispSource) RuwachWisp = new Palette("RO_Ruwach_", _ => 0.58f, 0f, 0.25f, 1.3f).Prefab(wispSource);
        if (RuwachWisp && !RuwachWisp.GetComponent<SightWisp>()) RuwachWisp.AddComponent<SightWisp>();

        // the bolt staffs are recoloured copies of the ice shard staff
        GameObject source = PrefabManager.Instance.GetPrefab("StaffIceShards");
        // A prefab without ItemDrop also gives null here and ends the method the same way as a
        // missing prefab.
        var staff = source ? source.GetComponent<ItemDrop>()?.m_itemData : null;
        if (staff == null)
        {
            Plugin.Log.LogWarning("StaffIceShards not found: Fire/Lightning Bolt fall back to their own staffs");
            return;
        }

        // Each palette clones the same staff under its own prefix, so the six staffs share no
        // projectile or material copy; the source prefab becomes their drop prefab.
        FireBoltStaff = new Palette("RO_Fire_", v => Mathf.Lerp(0f, 0.09f, v), 0.85f).Staff(staff, source);
        LightningBoltStaff = new Palette("RO_Lightning_", _ => 0.15f, 0.6f).Staff(staff, source);
        SoulStrikeStaff = new Palette("RO_Soul_", _ => 0.92f, 0f, 0.18f, 1.25f).Staff(staff, source);
        JupitelStaff = new Palette("RO_Jupitel_", _ => 0.6f, 0.15f, 0.7f, 1.2f).Staff(staff, source);
        HolyLightStaff = new Palette("RO_Holy_", _ => 0.13f, 0.05f, 0.45f, 1.3f).Staff(staff, source);
        WaterBallStaff = new Palette("RO_Water_", v => Mathf.Lerp(0.55f, 0.58f, v), 0.55f, 0.95f).Staff(staff, source);
    }

    static void CreateFrostDiverProjectile()
    {
        GameObject source = PrefabManager.Instance.GetPrefab("DvergerStaffIce_projectile");
        if (!source)
        {
            Plugin.Log.LogWarning("DvergerStaffIce_projectile not found: Frost Diver uses the ice shard");
            return;
        }

        // reused if already registered
        FrostDiverProjectile = VanillaPrefabs.Existing("RO_FrostDiver_projectile");
        if (FrostDiverProjectile) return;
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("RO_FrostDiver_projectile", source);
        var projectile = prefab.GetComponent<Projectile>();
        // Nothing is spawned on hit or at end of life and no status effect is applied, leaving
        // only the projectile's own hit.
        projectile.m_spawnOnHit = null;
        projectile.m_randomSpawnOnHit.Clear();
        projectile.m_spawnOnTtl = false;
        projectile.m_statusEffect = "";
        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        FrostDiverProjectile = prefab;
    }

    /// <summary>recolours prefabs, effects and materials to a hue and saturation range, keeping each copy it makes</summary>
    sealed class Palette
    {
        readonly string _prefix;
        readonly Func<float, float> _hue;
        readonly float _minSaturation, _maxSaturation, _brightness;
        /// <summary>
        /// Source prefab to its tinted clone, or to itself when there is nothing to recolour; this
        /// lets Tint return one clone however many effect lists refer to the same prefab.
        /// </summary>
        readonly Dictionary<GameObject, GameObject> _prefabs = new();
        /// <summary>
        /// Source material to recoloured copy, so renderers that shared a material keep sharing one
        /// copy.
        /// </summary>
        readonly Dictionary<Material, Material> _materials = new();

        public Palette(string prefix, Func<float, float> hue, float minSaturation, float maxSaturation = 1f, float brightness = 1f)
        {
            _maxSaturation = maxSaturation;
            _brightness = brightness;
            _prefix = prefix;
            _hue = hue;
            _minSaturation = minSaturation;
        }

        /// <summary>a staff item whose projectile, trail, and impact are the source's recoloured</summary>
        public ItemDrop.ItemData Staff(ItemDrop.ItemData source, GameObject prefab)
        {
            ItemDrop.ItemData item = source.Clone();
            // The item gets its own shallow copy of the shared data, so Recolor's assignments land
            // on this item's SharedData and not on the one the source item holds.
            ItemDrop.ItemData.SharedData shared = Copy(source.m_shared);
            item.m_shared = shared;
            item.m_dropPrefab = prefab;
            // Read after the new shared data is set, so the item starts at full durability.
            item.m_durability = item.GetMaxDurability();
            Recolor(shared);
            Plugin.Log.LogInfo($"{_prefix}: spell visuals ready ({_prefabs.Count} prefabs)");
            return item;
        }

        /// <summary>
        /// Assigns into the given SharedData in place; NeutralShot passes the caller's own shared
        /// data and relies on that.
        /// </summary>
        public void Recolor(ItemDrop.ItemData.SharedData shared)
        {
            // Attack is a class, so it is cloned before its effects are recoloured
            Attack attack = shared.m_attack.Clone();
            // Each effect list is rebuilt as a new list, so the originals keep their prefabs.
            attack.m_attackProjectile = Tint(attack.m_attackProjectile);
            attack.m_startEffect = Tint(attack.m_startEffect);
            attack.m_triggerEffect = Tint(attack.m_triggerEffect);
            attack.m_burstEffect = Tint(attack.m_burstEffect);
            attack.m_hitEffect = Tint(attack.m_hitEffect);
            attack.m_hitTerrainEffect = Tint(attack.m_hitTerrainEffect);
            attack.m_trailStartEffect = Tint(attack.m_trailStartEffect);
            shared.m_attack = attack;
            shared.m_startEffect = Tint(shared.m_startEffect);
            shared.m_holdStartEffect = Tint(shared.m_holdStartEffect);
            shared.m_triggerEffect = Tint(shared.m_triggerEffect);
            shared.m_hitEffect = Tint(shared.m_hitEffect);
            shared.m_hitTerrainEffect = Tint(shared.m_hitTerrainEffect);
            shared.m_trailStartEffect = Tint(shared.m_trailStartEffect);
        }

        public GameObject Prefab(GameObject prefab) => Tint(prefab);

        GameObject Tint(GameObject prefab)
        {
            // Null passes through; a prefab with no Projectile and no particle system, renderer or
            // light is cached as its own result and left alone.
            if (!prefab) return prefab;
            if (_prefabs.TryGetValue(prefab, out GameObject made)) return made;
            if (!prefab.GetComponent<Projectile>() && !HasVisuals(prefab))
            {
                _prefabs[prefab] = prefab;
                return prefab;
            }

            // a copy already registered under the name is reused, else a new one is cloned
            GameObject kept = VanillaPrefabs.Existing(_prefix + prefab.name);
            if (kept)
            {
                _prefabs[prefab] = kept;
                return kept;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(_prefix + prefab.name, prefab);
            // Cached before recolouring and before the projectile's effects are tinted, so if
            // those effects lead back to this prefab the nested Tint finds the clone instead of
            // cloning again.
            _prefabs[prefab] = clone;
            Recolor(clone);
            var projectile = clone.GetComponent<Projectile>();
            if (projectile)
            {
                projectile.m_hitEffects = Tint(projectile.m_hitEffects);
                projectile.m_hitWaterEffects = Tint(projectile.m_hitWaterEffects);
                projectile.m_spawnOnHitEffects = Tint(projectile.m_spawnOnHitEffects);
                // The spawn-on-hit prefab goes through the same Tint, so it is cloned and
                // recoloured too when it has visuals.
                projectile.m_spawnOnHit = Tint(projectile.m_spawnOnHit);
            }

            // Only clones with a ZNetView are added to PrefabManager; pure effect clones are just
            // kept in the cache.
            if (clone.GetComponent<ZNetView>()) PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            return clone;
        }

        EffectList Tint(EffectList list)
        {
            // A null list, or one with no prefab array, is returned as is; otherwise each entry is
            // shallow-copied so its other settings carry over while only the prefab is swapped.
            if (list?.m_effectPrefabs == null) return list;
            return new EffectList
            {
                m_effectPrefabs = list.m_effectPrefabs.Select(effect =>
                {
                    EffectList.EffectData copy = Copy(effect);
                    copy.m_prefab = Tint(effect.m_prefab);
                    return copy;
                }).ToArray()
            };
        }

        bool HasVisuals(GameObject go) => go.GetComponentInChildren<ParticleSystem>(true) || go.GetComponentInChildren<Renderer>(true) || go.GetComponentInChildren<Light>(true);

        void Recolor(GameObject go)
        {
            // Inactive children are included, so parts switched on later are recoloured too.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = Recolor(main.startColor);
                var color = ps.colorOverLifetime;
                // Modules that are switched off are left unchanged.
                if (color.enabled) color.color = Recolor(color.color);
                var speed = ps.colorBySpeed;
                if (speed.enabled) speed.color = Recolor(speed.color);
                var trails = ps.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = Recolor(trails.colorOverLifetime);
                    trails.colorOverTrail = Recolor(trails.colorOverTrail);
                }
            }

            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back an array copy, so changes take effect only when the
                // array is assigned back.
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = Recolor(mats[i]);
                renderer.sharedMaterials = mats;
                if (renderer is TrailRenderer trail) trail.colorGradient = Recolor(trail.colorGradient);
                if (renderer is LineRenderer line) line.colorGradient = Recolor(line.colorGradient);
                // The trail material goes through the same cache, so if it also appears in the
                // material list above it maps to the same copy.
                if (renderer is ParticleSystemRenderer pr && pr.trailMaterial) pr.trailMaterial = Recolor(pr.trailMaterial);
            }

            foreach (Light light in go.GetComponentsInChildren<Light>(true)) light.color = Recolor(light.color);
        }

        Material Recolor(Material material)
        {
            // Null passes through; each source material is copied once per palette and the copy
            // reused.
            if (!material) return material;
            if (_materials.TryGetValue(material, out Material made)) return made;
            var recolored = new Material(material) { name = _prefix + material.name };
            // Only these colour properties change, and only where the shader has them; textures
            // and other values stay as in the source.
            foreach (string prop in new[] { "_Color", "_TintColor", "_BaseColor", "_MainColor", "_EmissionColor" })
            {
                if (recolored.HasProperty(prop)) recolored.SetColor(prop, Recolor(recolored.GetColor(prop)));
            }

            _materials[material] = recolored;
            return recolored;
        }

        /// <summary>
        /// Each mode is rebuilt with its own constructor; RandomColor has none, so it is built from
        /// the gradient with its mode set back afterwards, and any other mode is treated as a
        /// single gradient.
        /// </summary>
        ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient g) => g.mode switch
        {
            ParticleSystemGradientMode.Color => new ParticleSystem.MinMaxGradient(Recolor(g.color)),
            ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(Recolor(g.colorMin), Recolor(g.colorMax)),
            ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(Recolor(g.gradientMin), Recolor(g.gradientMax)),
            ParticleSystemGradientMode.RandomColor => new ParticleSystem.MinMaxGradient(Recolor(g.gradient)) { mode = ParticleSystemGradientMode.RandomColor },
            _ => new ParticleSystem.MinMaxGradient(Recolor(g.gradient))
        };

        Gradient Recolor(Gradient g)
        {
            if (g == null) return null;
            // Only colour keys are recoloured; alpha keys and key times stay, so fades keep their
            // timing.
            return new Gradient
            {
                mode = g.mode,
                colorKeys = g.colorKeys.Select(k => new GradientColorKey(Recolor(k.color), k.time)).ToArray(),
                alphaKeys = g.alphaKeys
            };
        }

        Color Recolor(Color c)
        {
            // With the fire palette (hue 0 to 0.09 by value, saturation 0.85 to 1), an orange of
            // saturation 1 and value 1 becomes hue 0.09, saturation 1, value 1; with Sight, a grey
            // of saturation 0 is raised to 0.9, so grey effects take the colour too.
            Color.RGBToHSV(c, out _, out float s, out float v);
            // The old hue is discarded and the new one depends only on the value clamped to 0..1;
            // HDR is allowed, so a brightness above 1 gives channels above 1 instead of cutting
            // them.
            Color recolored = Color.HSVToRGB(_hue(Mathf.Clamp01(v)), Mathf.Clamp(s, _minSaturation, _maxSaturation), v * _brightness, true);
            // HSVToRGB returns full alpha, so the source alpha is put back to keep transparency.
            recolored.a = c.a;
            return recolored;
        }
    }
}
