/*
 * Builds a staff item from the StaffOrbofAhri staff whose projectile flies straight and fast, and
 * bursts into a purple area effect on hit. Register defers Create until VanillaPrefabs is ready.
 * Create clones the reference item and its attack, then swaps in a projectile prefab built from
 * the orb. That projectile has its own visuals switched off, and its hit effect is a three-layer
 * particle burst with a fading point light. The result is published through Staff.
 */
using System.Diagnostics.CodeAnalysis;
using Jotunn.Managers;
using RagnarokJobs.Items;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
[SuppressMessage("ReSharper", "BuiltInTypeReferenceStyle")]
public static class
    NapalmBeat
{
    private const string BurstName = "RO_GhostBurst";
    private const string ProjectileName = "RO_NapalmBeat_projectile";
    public const float Radius = 2.5f;
    /// <summary>
    /// Stays unset if Create bails out because the reference staff or its projectile is missing.
    /// </summary>
    public static ItemDrop.ItemData
        Staff { get; private set; } = null!;
    public static void Register() =>
        VanillaPrefabs.WhenReady(Create);

    private static void
        Create()
    {
        GameObject? source = PrefabManager.Instance.GetPrefab("StaffOrbofAhri");
        ItemDrop.ItemData? reference = source ? source.GetComponent<ItemDrop>()?.m_itemData : null;
        GameObject? orb = reference?.m_shared.m_attack.m_attackProjectile;
        if (reference == null || !orb)
        {
            Plugin.Log.LogWarning("StaffOrbofAhri not found: Napalm Beat uses the plain orb");
            return;
        }

        // An already registered prefab with the same name is reused, so only a null result builds
        // a new one. The materials are applied in both cases.
        GameObject burst = VanillaPrefabs.Existing(BurstName) ?? BuildBurst();
        FxBuilder.ApplyMaterials(burst);
        GameObject projectile = VanillaPrefabs.Existing(ProjectileName) ?? BuildProjectile(orb, burst);

        // The item and the attack are cloned separately so the reference staff's data is not
        // edited here. m_shared is replaced before its attack is assigned.
        ItemDrop.ItemData item = reference.Clone();
        item.m_shared = SpellVisuals.Copy(reference.m_shared);
        item.m_dropPrefab = source;
        item.m_durability = item.GetMaxDurability();

        Attack attack = reference.m_shared.m_attack.Clone();
        attack.m_attackProjectile = projectile;
        // Minimum and maximum velocity and accuracy are equal, so every shot leaves at 120 with no
        // spread. With the 1 s lifetime set below, the bolt reaches about 120 units before it
        // expires.
        attack.m_projectileVel = 120f;
        attack.m_projectileVelMin = 120f;
        attack.m_projectileAccuracy = 0f;
        attack.m_projectileAccuracyMin = 0f;
        item.m_shared.m_attack = attack;

        Staff = item;
    }

    private static GameObject
        BuildProjectile(GameObject orb, GameObject burst)
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(ProjectileName, orb);

        // Passing true also reaches inactive children. The orb's renderers, emission and lights
        // are all switched off, leaving the projectile invisible in flight so that only the hit
        // burst is seen.
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }

        foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;
        }

        foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }

        var projectile = prefab.GetComponent<Projectile>();
        // The area hit uses the same Radius constant as the rest of the skill.
        projectile.m_aoe = Radius;
        projectile.m_aoeSkipWearNTear = true;
        // Spawns on hit, random spawns, the spawn on lifetime end and the status effect are all
        // cleared. With gravity at 0 the bolt flies in a straight line.
        projectile.m_spawnOnHit = null;
        projectile.m_randomSpawnOnHit.Clear();
        projectile.m_spawnOnTtl = false;
        projectile.m_statusEffect = "";
        projectile.m_gravity = 0f;
        projectile.m_ttl = 1f;
        // The hit effect list is replaced outright, leaving the burst as its only entry.
        projectile.m_hitEffects = new EffectList
        {
            m_effectPrefabs = [new EffectList.EffectData { m_prefab = burst, m_enabled = true }]
        };

        // The prefab is registered with the PrefabManager so that later lookups of ProjectileName
        // find it.
        PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
        return prefab;
    }

    private static GameObject
        BuildBurst()
    {
        // The burst is built from three particle layers, Wisps, Smoke and Flash, plus a child
        // point light.
        var go = FxBuilder.Create(BurstName, 2f);

        FxBuilder.Particles(go, "Wisps",
            ps =>
            {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.6f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 0.85f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(3.5f, 6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
                main.startColor = Color.white;
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.25f);
                //show wisps moving to direction
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // maxParticles is set above the burst count of 12 so the whole burst can spawn.
                main.maxParticles = 32;
                FxBuilder.Burst(ps, 12);
                //radiates in an even sphere
                FxBuilder.Sphere(ps, 0.3f);
                // Wisps start at 3.5 to 6 speed and are damped toward the 1.2 limit, so they shoot
                // out fast and then drift.
                ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.dampen = 0.12f;
                limit.limit = 1.2f;
                //fade color from white to a shade of purple to pink
                FxBuilder.Fade(ps,
                    new Color(1f, 1f, 1f),
                    new Color(0.85f, 0.65f, 1f),
                    new Color(0.95f, 0.45f, 0.85f));
                ParticleSystem.NoiseModule noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.6f;
                noise.frequency = 1.5f;
                // In stretch mode each wisp is drawn lengthened along its velocity, scaled by
                // velocityScale and lengthScale.
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.12f;
                renderer.lengthScale = 1.6f;
            });

        FxBuilder.Particles(go, "Smoke",
            ps =>
            {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.4f;
                main.loop = false;
                //live for 0.7s-1s
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1f);
                //expands outwards like a blast wave
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
                //dark purple with high contrast against white
                main.startColor = new Color(0.35f, 0.15f, 0.45f, 0.55f);
                //smoke wisps upward
                main.gravityModifier = -0.1f;
                main.maxParticles = 12;
                FxBuilder.Burst(ps, 6);
                FxBuilder.Sphere(ps, 0.6f);
                //from dark purple to a dissipating dark violet
                FxBuilder.Fade(ps,
                    new Color(0.45f, 0.2f, 0.55f),
                    new Color(0.3f, 0.12f, 0.4f),
                    new Color(0.15f, 0.05f, 0.2f));
                // The size curve runs from 0.6 to 1.6 over each particle's life. For example, a
                // puff with a start size of 1.2 grows from 0.72 to 1.92.
                ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
                size.enabled = true;
                //expand outwards slightly
                size.size = new ParticleSystem.MinMaxCurve(
                    1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));
            });

        // Flash is a single motionless particle of size 3.2 that lasts 0.22 s.
        FxBuilder.Particles(go, "Flash",
            ps =>
            {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.2f;
                main.loop = false;
                main.startLifetime = 0.22f;
                main.startSpeed = 0f;
                main.startSize = 3.2f;
                main.startColor = new Color(0.85f, 0.6f, 1f);
                main.maxParticles = 1;
                FxBuilder.Burst(ps, 1);
                FxBuilder.Fade(ps,
                    new Color(1f, 0.85f, 1f),
                    new Color(0.75f, 0.45f, 1f),
                    new Color(0.5f, 0.2f, 0.8f));
            });

        var lightGo = new GameObject("Light");
        // Parenting with worldPositionStays false keeps the light at the burst's origin.
        lightGo.transform.SetParent(go.transform, false);
        var lit = lightGo.AddComponent<Light>();
        lit.type = LightType.Point;
        lit.color = new Color(0.75f, 0.45f, 1f);
        lit.range = 6f;
        lit.intensity = Radius;
        // FadingLight reads the light's intensity in Awake, which runs during AddComponent. Here
        // that intensity equals Radius, and the light then fades to zero over 0.6 s.
        lightGo.AddComponent<FadingLight>().Duration = 0.6f;

        FxBuilder.Register(go);
        return go;
    }
}
