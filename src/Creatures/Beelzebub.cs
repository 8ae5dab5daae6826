/*
 * Defines the Beelzebub boss fight as data and builds its looks at runtime. RoMobDef entries
 * describe the King, the fly form and the Hell Fly minions, and two RoMvpDef entries share one
 * summon wave of Hell Flies. RoFlyVisual skins a shared fly mesh onto the Deathsquito template's
 * bones, with materials cached per texture atlas. BeelzebubKingVisual lays a RigPlayer rig over
 * the template and drives it from speed, attacks and signals. BeelzebubLook holds the helpers all
 * of these share: material cleaning, king rig creation with its embedded normal map, and the
 * stench and swarm particle effects. The death components reuse those helpers for corpses.
 */
using System.Linq;
using RagnarokJobs.Items;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/* Beelzebub, lord of flies, bonus MvP. Two forms: the fly, which
   turns into the King at half health. The king is RigPlayer's
   RO_BeelzebubKing; the fly wears its own body on the Deathsquito's
   skeleton. */
public static class Beelzebub
{
    /// <summary>
    /// Prefab names registered for the two forms; the King's name also matches the rig name used in
    /// BeelzebubLook.
    /// </summary>
    public const string FlyPrefab = "RO_Beelzebub";
    public const string KingPrefab = "RO_BeelzebubKing";

    /// <summary>
    /// Wave size: Wave repeats the Hell Fly prefab this many times, so with 4 each summon asks for
    /// four Hell Flies.
    /// </summary>
    public const int Flies = 4;

    /// <summary>
    /// First argument to the fly form's Vampire Gift; the Hell Fly's Blood Drain passes 0.3 there
    /// instead.
    /// </summary>
    internal const float FlyFloor = 0.4f;

    /// <summary>
    /// State filters handed to each skill's States in the tables below, shared by reference across
    /// all three mob definitions.
    /// </summary>
    static readonly MobState[] Attack = { MobState.Attack };
    static readonly MobState[] Any    = { MobState.Idle, MobState.Chase, MobState.Attack };
    static readonly MobState[] Idle   = new MobState[1];
    static readonly MobState[] ChaseAttack = { MobState.Chase, MobState.Attack };

    /// <summary>
    /// The King is a melee brute on the Fenring_Cultist template: one tendril attack of 140 pierce
    /// and 30 spirit, 3 m reach in a 90° arc. DeathLifetime reads BeelzebubKingDeath.Lifetime, so
    /// the corpse's lifetime and its sinking script stay in step.
    /// </summary>
    public static readonly RoMobDef King = new RoMobDef
    {
        Prefab = KingPrefab,
        Name = "Beelzebub",
        Template = "Fenring_Cultist",
        Sound = "beelzebub_king",
        Models = new[] { "RO_MvpTomb" },
        Health = 13200f,
        WalkSpeed = 1.2f, Speed = 2.4f, RunSpeed = 3.6f,
        AttackInterval = 1f,
        AttackGap = 0.05f,
        AttackBurst = 1,
        AttackRest = 0.05f,
        AttackReach = 3f,
        AttackArc = 90f,
        MatkPercent = 0.794f,
        MagicResist = 0.20f,
        Radius = 1f,
        Height = 3.2f,
        Passive = false,
        Boss = true,
        RoAi = true,
        Attacks = new[] { ("RO_BeelzebubKing_tendrils", (string)null, new HitData.DamageTypes { m_pierce = 140f, m_spirit = 30f }) },
        AttackForce = 40f,
        KeepTemplateDrops = false,
        Drops = new[] { ("RO_FlyLordCrownShard", 0.15f, 1, 1), ("BlackCore", 1f, 3, 3) },
        Visual = typeof(BeelzebubKingVisual),
        Death = typeof(BeelzebubKingDeath),
        DeathLifetime = BeelzebubKingDeath.Lifetime, // the robes' collapse
        Biome = Heightmap.Biome.Mistlands,
        Skills = new RoMobSkill[]
        {
            new() { Name = "Heal", States = Idle, Delay = 10, Condition = MobCondition.HpBelow, Value = 0.99f, Use = RoNpcSkills.Heal(0.02f) },
            new() { Name = "Stone Skin", States = ChaseAttack, Cast = 1, Delay = 120, Condition = MobCondition.HpBelow, Value = 0.10f, Emote = "ro_cast", Use = RoNpcSkills.PowerUp(15f) },
            new() { Name = "Wide Stone Curse", States = ChaseAttack, Rate = 0.25f, Cast = 1.5f, Delay = 40, Emote = "ro_cast", Use = RoNpcSkills.WideStoneCurse(8f) },
            new() { Name = "Hell's Judgement", States = ChaseAttack, Rate = 0.25f, Cast = 1.5f, Delay = 20, Emote = "ro_cast", Use = RoNpcSkills.HellJudgement(12f, 0.8f) },
            new() { Name = "Evil Land", States = Attack, Rate = 0.3f, Delay = 15, Emote = "ro_cast", Use = RoNpcSkills.VenomDust(0.2f, 10f) },
            new() { Name = "Acid Breath", States = Attack, Rate = 0.35f, Cast = 1f, Delay = 10, Emote = "ro_cast", Use = RoNpcSkills.DarkBreath(0.3f) },
            new() { Name = "Pulse Strike", States = Attack, Rate = 0.25f, Cast = 0.5f, Delay = 12, Use = RoNpcSkills.PulseStrike(9f, 70f, 2) },
            new() { Name = "Land Protector", States = Attack, Rate = 0.30f, Delay = 45, Emote = "ro_cast", Use = RoNpcSkills.LandProtector },
            new() { Name = "Shield Break", States = Attack, Rate = 0.20f, Delay = 30, Use = RoNpcSkills.NextHit("breakarmor") },
            new() { Name = "Spiral Pierce", States = Attack, Rate = 0.20f, Delay = 10, Use = RoNpcSkills.Bash },
        },
    };

    /// <summary>
    /// The fly form shares the King's 13200 health. It sets OwnAttackInterval and a 0.5 s attack
    /// interval. With KeepTemplateDrops false and an empty Drops array, this form itself drops
    /// nothing.
    /// </summary>
    public static readonly RoMobDef Fly = new RoMobDef
    {
        Prefab = FlyPrefab,
        Name = "Beelzebub",
        Template = "Deathsquito",
        Sound = "beelzebub",
        Models = new[] { "RO_MvpTomb" },
        Health = 13200f,
        WalkSpeed = 3f,
        Speed = 6f,
        RunSpeed = 9f,
        AttackInterval = 0.5f,
        OwnAttackInterval = true,
        FlyAltitude = 1f,
        AttackGap = 0.3f,
        MatkPercent = 1.147f,
        Radius = 0.34f,
        Height = 0.9f,
        Passive = false,
        Boss = true,
        RoAi = true,
        Attacks = new[] { ("RO_Beelzebub_sting", (string)null, new HitData.DamageTypes { m_pierce = 65f, m_poison = 20f }) },
        AttackForce = 10f,
        KeepTemplateDrops = false,
        Drops = System.Array.Empty<(string, float, int, int)>(),
        Visual = typeof(BeelzebubFlyVisual),
        Death = typeof(FlyDeath),
        DeathLifetime = FlyDeath.Lifetime,
        Biome = Heightmap.Biome.Mistlands,
        Skills = new RoMobSkill[]
        {
            new()
            {
                // Fires from any state once health is under half: with 13200 health, below 6600.
                // It has a 5 s cast and a 600 s delay. Its emote "ro_metamorph" is the signal
                // BeelzebubFlyVisual answers with a stench cloud.
                Name = "Metamorphosis", States = Any, Cast = 5,
                Delay = 600,
                Condition = MobCondition.HpBelow, Value = 0.50f,
                Emote = "ro_metamorph", Use = RoNpcSkills.Metamorphosis,
            },
            new() { Name = "Heal", States = Idle, Delay = 10, Condition = MobCondition.HpBelow, Value = 0.99f, Use = RoNpcSkills.Heal(0.02f) },
            new() { Name = "Agility Up", States = ChaseAttack, Delay = 30, Condition = MobCondition.HpBelow, Value = 0.60f, Use = RoNpcSkills.AgilityUp },
            new() { Name = "Vampire Gift", States = Attack, Rate = 0.3f, Cast = 1, Delay = 15, Condition = MobCondition.HpBelow, Value = 0.70f, Use = RoNpcSkills.VampireGift(FlyFloor, 5f) },
            new() { Name = "Hell's Judgement", States = ChaseAttack, Rate = 0.25f, Cast = 0.7f, Delay = 20, Use = RoNpcSkills.HellJudgement(10f, 0.8f) },
            new() { Name = "Pulse Strike", States = Attack, Rate = 0.2f, Cast = 0.5f, Delay = 12, Use = RoNpcSkills.PulseStrike(5f, 40f, 1) },
            new() { Name = "Wide Sleep", States = Attack, Rate = 0.2f, Cast = 0.5f, Delay = 20, Use = RoNpcSkills.WideStun(7f) },
            new() { Name = "Wide Silence", States = Attack, Rate = 0.2f, Cast = 0.5f, Delay = 25, Use = RoNpcSkills.WideSoulDrain(9f) },
            new() { Name = "Shield Break", States = Attack, Rate = 0.2f, Delay = 30, Use = RoNpcSkills.NextHit("breakarmor") },
            new() { Name = "Spiral Pierce", States = Attack, Rate = 0.2f, Cast = 0.5f, Delay = 10, Use = RoNpcSkills.Bash },
        },
    };

    /// <summary>
    /// The minion uses the same Deathsquito template and the same fly body, scaled by 0.5833333. It
    /// has 400 health and flags-combined RoAiMode, and drops nothing.
    /// </summary>
    public static readonly RoMobDef HellFly = new RoMobDef
    {
        Prefab = "RO_HellFly",
        Name = "Hell Fly",
        Template = "Deathsquito",
        Sound = "hell_fly",
        Models = System.Array.Empty<string>(),
        Health = 400f,
        WalkSpeed = 3f,
        Speed = 6f,
        RunSpeed = 9f,
        OwnAttackInterval = true,
        FlyAltitude = 1f,
        AttackInterval = 1f,
        AttackGap = 0.5f,
        MatkPercent = 0.5f,
        Radius = 0.34f, Height = 0.9f, Scale = 0.5833333f,
        Passive = false,
        RoAi = true,
        RoAiMode = RoAiMode.Detector | RoAiMode.CastSensor | RoAiMode.RandomTarget,
        RoDefence = true,
        Attacks = new[] { ("RO_HellFly_sting", (string)null, new HitData.DamageTypes { m_pierce = 35f }) },
        AttackForce = 5f,
        KeepTemplateDrops = false,
        Drops = System.Array.Empty<(string, float, int, int)>(),
        Visual = typeof(HellFlyVisual),
        Death = typeof(FlyDeath),
        DeathLifetime = FlyDeath.Lifetime, // their 2s corpse
        Biome = Heightmap.Biome.Mistlands,
        Skills = new RoMobSkill[]
        {
            new() { Name = "Blood Drain", States = Attack, Rate = 0.1f, Delay = 15, Use = RoNpcSkills.VampireGift(0.3f, 2f) },
        },
    };

    /// <summary>
    /// Static initializers run in textual order, so HellFly must stay declared above this line or
    /// HellFly would still be null here. The result is an array of four "RO_HellFly" strings, and
    /// both MvP entries share this one instance.
    /// </summary>
    static readonly string[] Wave = Enumerable.Repeat(HellFly.Prefab, Flies).ToArray();

    /// <summary>
    /// Pairs the fly as Mob with the King as Form and summons the wave on spawn, then again after
    /// the 20 s delay. KingMvp below copies Title, BiomeName and Key from this entry, so this field
    /// must stay declared before it.
    /// </summary>
    public static readonly RoMvpDef Mvp = new RoMvpDef
    {
        Mob = Fly, Form = King,
        Title = "Beelzebub, Lord of Flies",
        BiomeName = "Mistlands",
        Key = "ro_mvp_beelzebub",
        Dungeon = true,
        SummonGroup = Wave,
        SummonOnSpawn = true,
        SummonDelay = 20f,
    };

    /* the king's half: same waves */
    public static readonly RoMvpDef KingMvp = new RoMvpDef
    {
        Mob = King,
        Title = Mvp.Title, BiomeName = Mvp.BiomeName, Key = Mvp.Key, Dungeon = true,
        SummonGroup = Wave, SummonDelay = 20f,
    };
}

public abstract class RoFlyVisual : RoMobVisual
{
    /// <summary>
    /// Static, so every fly visual of either subclass reuses one material array per atlas name.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Material[]> Shared = new();

    /// <summary>
    /// Used both as the texture name loaded through RoHumanoid.Texture and as the cache key in
    /// Shared.
    /// </summary>
    protected abstract string Atlas { get; }

    protected override float AttackTime => 0.5f;
    protected override float HurtTime => 0.3f;

    /// <summary>
    /// Both subclasses load the same "RO_BeelzebubFly" wear, so only the atlas differs between Hell
    /// Fly and Beelzebub's fly.
    /// </summary>
    protected override void Build()
    {
        var go = Character ? Character.gameObject : null;
        var wear = WearModels.Load("RO_BeelzebubFly");
        // Nothing is built without a character object, the wear model and a template material.
        if (!go || wear == null || Def?.TemplateMaterial == null) return;

        var byName = new System.Collections.Generic.Dictionary<string, Transform>();
        // The first transform found wins when names repeat, so each wear bone binds to one
        // transform.
        foreach (var t in go.GetComponentsInChildren<Transform>(true))
            if (!byName.ContainsKey(t.name)) byName[t.name] = t;
        var missing = wear.Bones.Where(b => !byName.ContainsKey(b)).ToArray();
        // A single absent bone logs a warning and skips the whole body rather than skinning to a
        // partial skeleton.
        if (missing.Length > 0)
        {
            Plugin.Log.LogWarning(Def.Name + ": bones not on the Deathsquito: " + string.Join(", ", missing));
            return;
        }

        var body = new GameObject("FlyBody") { layer = go.layer };
        body.transform.SetParent(go.transform, false);
        var r = body.AddComponent<SkinnedMeshRenderer>();
        r.sharedMesh = wear.Outer;
        // Bones follow wear.Bones' order so the mesh's bone indices line up with the template's
        // transforms.
        r.bones = wear.Bones.Select(b => byName[b]).ToArray();
        // Requires a transform named "Root" under the character; the bone check above covers it
        // only if "Root" is among wear.Bones.
        r.rootBone = byName["Root"];
        r.sharedMaterials = Materials(wear);
        // Fixed local bounds, centred 0.65 m up and 2.4 × 2 × 2.4 m in size.
        r.localBounds = new Bounds(new Vector3(0f, 0.65f, -0.1f), new Vector3(2.4f, 2f, 2.4f));

        var anim = go.GetComponentInChildren<Animator>(true);
        // AlwaysAnimate keeps the template's bones moving while offscreen, so the body stays posed
        // when it comes back into view.
        if (anim) anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }

    Material[] Materials(WearModels.Wear wear)
    {
        // Unity's bool check fails on destroyed materials, so the cache is reused only if every
        // material is still alive. Otherwise the array is rebuilt.
        if (Shared.TryGetValue(Atlas, out var cached) && cached.All(m => m)) return cached;
        var tex = RoHumanoid.Texture(Atlas);
        // Builds one material per wear sub-entry, each cloned from the template, cleaned onto the
        // atlas, and given that entry's Metallic and Gloss where the shader has them. The
        // assignment stores the array and returns it.
        return Shared[Atlas] = wear.Subs.Select(sub =>
        {
            var m = new Material(Def.TemplateMaterial) { name = Atlas };
            BeelzebubLook.Clean(m, tex);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", sub.Metallic);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", sub.Gloss);
            return m;
        }).ToArray();
    }

    /// <summary>
    /// The trigger is ignored, and every attack plays the same "attack" cue at 0.8.
    /// </summary>
    protected override void OnAttack(string trigger) => Play("attack", 0.8f);

    protected override void Pose(float dt)
    {
    }
}

public class HellFlyVisual : RoFlyVisual
{
    protected override string Atlas => "RO_HellFly";
}

public class BeelzebubFlyVisual : RoFlyVisual
{
    protected override string Atlas => "RO_BeelzebubFly";

    public override void Signal(string name)
    {
        // Both checks run independently, so an unknown name does nothing.
        if (name == "ro_summon") Play("attack2", 1f);
        // the metamorphosis's stench
        if (name == "ro_metamorph")
        {
            // Metamorphosis plays the same cue as a summon and adds a 2.5 m stench emitting 40
            // particles a second, parented to the fly.
            Play("attack2", 1f);
            BeelzebubLook.Stench(transform, 2.5f, 40f);
        }
    }
}

/* Beelzebub's body grammar, both forms, one place. */
internal static class BeelzebubLook
{
    const string Rig = "RO_BeelzebubKing";
    /// <summary>
    /// Cached normal map, loaded from the assembly on first successful use.
    /// </summary>
    static Texture2D _normal;

    /* the body's materials, cleaned: the given diffuse lands as main
       at plain tiling, every other map off, emission off */
    internal static void Clean(Material m, Texture2D main)
    {
        // With a null main texture, as King passes, the material keeps its existing diffuse.
        if (main && m.HasProperty("_MainTex"))
        {
            m.SetTexture("_MainTex", main);
            m.SetTextureScale("_MainTex", Vector2.one);
            m.SetTextureOffset("_MainTex", Vector2.zero);
        }
        // A white tint leaves the diffuse colours unchanged.
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        foreach (var prop in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_EmissiveTex", "_DetailAlbedoMap" })
            if (m.HasProperty(prop)) m.SetTexture(prop, null);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        // Turning the keyword off along with a black colour keeps Standard-style shaders from
        // adding any emission.
        m.DisableKeyword("_EMISSION");
    }

    /* the king's rig in a parent: RigPlayer's drive, bounds padded
       around the body, the embedded normal map on every material. */
    internal static RigPlayer King(Transform parent, Material template)
    {
        var rig = RigPlayer.Create(parent, Rig, template);
        // A failed rig creation returns null, and each caller checks the result before use.
        if (!rig) return null;
        var smr = rig.GetComponentInChildren<SkinnedMeshRenderer>();
        smr.localBounds = new Bounds(new Vector3(0.6f, 2.1f, 0.6f), new Vector3(6.6f, 4.6f, 5.2f));
        var bump = Normal();
        // Edits the renderer's shared materials in place, so any other renderer using the same
        // materials sees the change too.
        foreach (var m in smr.sharedMaterials)
            if (m)
            {
                Clean(m, null); // the main texture stays as it is
                if (bump && m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", bump);
                    // The _NORMALMAP keyword is what makes Standard-style shaders sample the
                    // assigned _BumpMap.
                    m.EnableKeyword("_NORMALMAP");
                }
            }
        return rig;
    }

    static Texture2D Normal()
    {
        if (_normal) return _normal;
        using var s = typeof(BeelzebubLook).Assembly.GetManifestResourceStream("Rigs/RO_BeelzebubKing_normal.png");
        // A missing resource returns null and leaves _normal unset, so each later call tries
        // again.
        if (s == null) return null;
        var bytes = new byte[s.Length];
        s.Read(bytes, 0, bytes.Length);
        // The 2×2 size is replaced by LoadImage. The last argument makes the texture linear, as
        // normal maps hold vectors rather than colours.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, true) { name = "RO_BeelzebubKing_Normal" };
        return ImageConversion.LoadImage(t, bytes) ? _normal = t : null;
    }

    /// <summary>
    /// Maps the "Mist" particle effect to its texture for ApplyRoTextures; only Stench applies it.
    /// </summary>
    static readonly (string effect, string texture)[] SmokeTextures =
        { ("Mist", "smoke2.bmp") };

    /* the stench: a looping green mist sphere of the given radius */
    internal static GameObject Stench(Transform parent, float radius, float rate)
    {
        var go = new GameObject("BeelzebubStench");
        go.transform.SetParent(parent, false);
        // Raised 1 m above the parent's origin.
        go.transform.localPosition = Vector3.up;
        FxBuilder.Particles(go, "Mist", ps =>
        {
            var main = ps.main;
            main.duration = 5f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
            // Particle size scales with radius: radius 2.5 gives sizes of 1.25–2.25.
            main.startSize = new ParticleSystem.MinMaxCurve(radius * 0.5f, radius * 0.9f);
            // At 40 per second and lifetimes of 1.5–2.5 s, about 80 particles are alive at once,
            // right at this cap. The King's rate of 10 keeps about 20.
            main.maxParticles = 80;
            // World space leaves emitted puffs behind as the parent moves, so a moving mob trails
            // its cloud.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;
            FxBuilder.Sphere(ps, radius);

            FxBuilder.Fade(ps,
                new Color(0.34f, 0.42f, 0.10f),
                new Color(0.20f, 0.28f, 0.06f),
                new Color(0.08f, 0.10f, 0.03f),
                0.35f);
        });
        FxBuilder.ApplyMaterials(go);
        FxBuilder.ApplyRoTextures(go, SmokeTextures);
        // The systems are built in code, so they are started explicitly. The returned object lives
        // as a child of parent.
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
        return go;
    }

    /* the swarm: a looping sphere of small dark flies, jittered by noise */
    internal static GameObject Swarm(Transform parent, float radius)
    {
        var go = new GameObject("BeelzebubSwarm");
        go.transform.SetParent(parent, false);
        // Sits 1.6 m up, around the King's upper body.
        go.transform.localPosition = Vector3.up * 1.6f;
        FxBuilder.Particles(go, "Flies", ps =>
        {
            var main = ps.main;
            main.duration = 5f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.maxParticles = 90;
            var emission = ps.emission;
            emission.enabled = true;
            // 30 per second with lifetimes up to 3 s yields at most 90 alive, matching
            // maxParticles.
            emission.rateOverTime = 30f;
            FxBuilder.Sphere(ps, radius);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 1.6f;
            noise.frequency = 1.2f;
            // All three colours are the same, so the flies keep one dark tint and only the last
            // argument shapes the fade.
            FxBuilder.Fade(ps,
                new Color(0.03f, 0.04f, 0.02f),
                new Color(0.03f, 0.04f, 0.02f),
                new Color(0.03f, 0.04f, 0.02f),
                1f);
        });
        FxBuilder.ApplyMaterials(go);
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
        return go;
    }
}

/* the King: RigPlayer's rig laid over the template body, the rig's
   base clip following the walk, swings and casts played on both. */
public class BeelzebubKingVisual : RoMobVisual
{
    /// <summary>
    /// Null when the rig fails to build; every use is guarded.
    /// </summary>
    RigPlayer _rig;
    /// <summary>
    /// The previous frame's attack state, so the animator speed is reset once when a swing ends
    /// rather than every frame.
    /// </summary>
    bool _swinging;

    /// <summary>
    /// Playback rate for the rig's attack clip. Build also passes it as the swarm's radius.
    /// </summary>
    const float SwingRate = 2.4f;
    /// <summary>
    /// About 0.458 s into the attack, the point at which Pose plays the hit cue and shakes the
    /// camera.
    /// </summary>
    const float HitTime = 22f / 48f;
    /// <summary>
    /// Time of the template animator's own hit; Pose speeds the animator so that hit lands at
    /// HitTime.
    /// </summary>
    const float NativeHit = 0.642f;
    /// <summary>
    /// Divides speed into the move clip's rate: a run speed of 3.6 gives a rate of 4.5. It is also
    /// the shake's third argument and the step counter's reset value.
    /// </summary>
    const float ClipSpeed = 0.8f;
    /// <summary>
    /// Distance walked between step cues. At walk speed 1.2, a cue plays about every 1.33 s.
    /// </summary>
    const float Stride = 1.6f;

    protected override float AttackTime => 0.9166666f;
    protected override float HurtTime => 0.4f;
    float _walked;

    protected override void Build()
    {
        _rig = BeelzebubLook.King(transform, Def.TemplateMaterial);
        if (_rig) _rig.SetBase("idle", 1f);
        // Without a character, the template's lights stay on and no stench or swarm is added.
        if (!Character) return;
        // the template's own lights and particles, silenced
        foreach (var l in Character.GetComponentsInChildren<Light>(true)) l.enabled = false;
        foreach (var p in Character.GetComponentsInChildren<ParticleSystem>(true))
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        BeelzebubLook.Stench(transform, 2.2f, 10f);
        BeelzebubLook.Swarm(transform, SwingRate);
    }

    protected override void OnAttack(string trigger)
    {
        // The rig swing runs at 2.4× in parallel with the "attack2" cue.
        if (_rig) _rig.Play("attack_abdomen", false, SwingRate);
        Play("attack2", 1f);
    }

    /* skill casts and the summon play the rig's cast */
    public override void Signal(string name)
    {
        // Any other signal, such as a metamorph emote, is ignored by the King.
        if (name != "ro_cast" && name != "ro_summon") return;
        if (_rig) _rig.Play("cast", false, 1f);
        Play("attack2", 1f);
    }

    protected override void Pose(float dt)
    {
        if (_rig)
        {
            // At or below 0.3 speed the rig falls back to idle, so slow drift doesn't play a
            // sliding walk.
            if (Speed > 0.3f) _rig.SetBase("move", Speed / ClipSpeed);
            else _rig.SetBase("idle", 1f);
        }
        // Fires when Crossed reports AttackT passing HitTime within this frame's dt.
        if (Crossed(AttackT, dt, HitTime))
        {
            Play("attack", 1f);
            if (GameCamera.instance) GameCamera.instance.AddShake(transform.position, 14f, ClipSpeed, false);
        }
        if (Character && Character.m_animator)
        {
            bool swing = Character.InAttack();
            // During a swing the template animator runs at 0.642 / 0.458 ≈ 1.40×, so its native
            // hit lines up with the rig's.
            if (swing) Character.m_animator.speed = NativeHit / HitTime;
            else if (_swinging) Character.m_animator.speed = 1f; // the walk resumes its rate
            _swinging = swing;
        }
        // When nearly stopped, the counter is parked at 0.8, so after starting at speed 2.4 the
        // first step cue comes after 0.8 / 2.4 ≈ 0.33 s.
        if (Speed < 0.4f) { _walked = ClipSpeed; return; }
        if ((_walked += Speed * dt) < Stride) return;
        _walked = 0f; Play("move", 0.6f);
    }
}

public class BeelzebubKingDeath : MonoBehaviour
{
    public const float Lifetime = 8f; // the robes' collapse

    /// <summary>
    /// After 5 s the corpse sinks 1.5 m a second, about 4.5 m down before the 8 s lifetime ends.
    /// </summary>
    const float SinkAfter = 5f;

    float _t;

    void Start()
    {
        RoMobVisual.PlaySound(Beelzebub.King, "die", transform.position);
        // Spawns a fresh King rig on the corpse, since the living mob's visual is not reused here.
        var rig = BeelzebubLook.King(transform, Beelzebub.King.TemplateMaterial);
        if (rig) rig.Play("death", true, 1f);
        BeelzebubLook.Stench(transform, 3f, 25f); // the cloud boils off him
    }

    void Update()
    {
        if ((_t += Time.deltaTime) > SinkAfter)
            transform.position += Vector3.down * (1.5f * Time.deltaTime);
    }
}

public class FlyDeath : MonoBehaviour
{
    public const float Lifetime = 2f; // their 2s corpse

    void Start()
    {
        // Plays the Hell Fly's death sound at 0.9 volume; the fly form also uses this component,
        // so both share the sound.
        RoMobVisual.PlaySound(Beelzebub.HellFly, "die", transform.position, 0.9f);
        // A small 0.6 m puff at 30 particles a second, sized for a fly corpse.
        BeelzebubLook.Stench(transform, 0.6f, 30f);
    }
}
