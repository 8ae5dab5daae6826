/*
 * Builds four Ifrit effect prefabs once the game's prefabs are ready, keeps them in public static
 * fields, and then registers Ifrit's NPC skills. Each prefab is either reused by name or assembled
 * from FxBuilder particle layers, and then gets the same materials, RO textures and particle-size
 * cap. The build methods share the colour ramp, the Light helper and the Sound helper; the last
 * two are also open to other code in the assembly.
 */
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures {
  /// Ifrit's effects: its fire breath, the Land Protector field, a fiery shockwave and a terror ring.
  public static class IfritFx {
    /// <summary>
    /// These stay null until the callback deferred by Register has run.
    /// </summary>
    public static GameObject Breath, LandProtector, Pulse, Fear;

    /// <summary>
    /// Pairs of particle-layer name and RO bitmap; the same table is applied to all four prefabs,
    /// so a layer only gets a texture when its name appears here.
    /// </summary>
    internal static readonly (string, string)[] Textures = {
      ("FireFall", "fire_fall_b.bmp"), ("FireSmoke", "fire_smoke_b.bmp"), ("FlameA", "fire_a.bmp"),
      ("FlameB", "fire_b.bmp"), ("Pika", "pika01.bmp"), ("Wave", "shockwave_a.bmp")
    };
    /// <summary>
    /// Hot, Orange and Ember form the start, middle and end of most Fade ramps below.
    /// </summary>
    static readonly Color Hot = new Color(1f, 0.92f, 0.6f);
    static readonly Color Orange = new Color(1f, 0.5f, 0.12f);
    static readonly Color Ember = new Color(0.45f, 0.1f, 0.04f);

    /// <summary>
    /// RegisterIfrit runs last, after all four fields have been assigned.
    /// </summary>
    public static void Register() => VanillaPrefabs.WhenReady(() => {
      Breath = Get("RO_Fx_IfritBreath", BuildBreath);
      LandProtector = Get("RO_Fx_IfritLandProtector", BuildLandProtector);
      Pulse = Get("RO_Fx_IfritPulse", BuildPulse);
      Fear = Get("RO_Fx_IfritFear", BuildFear);
      RoNpcSkills.RegisterIfrit();
    });

    /// The existing prefab or a newly built one, with its materials and textures applied.
    static GameObject Get(string name, System.Func<string, GameObject> build) {
      // Materials, textures and the size cap are applied on both paths, whether the prefab was
      // reused or newly built.
      var fx = VanillaPrefabs.Existing(name) ?? build(name);
      FxBuilder.ApplyMaterials(fx);
      FxBuilder.ApplyRoTextures(fx, Textures);
      // Passing true includes inactive children, so every renderer gets the cap of 5, Unity's
      // limit on particle size as a share of the screen.
      foreach (var r in fx.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.maxParticleSize = 5f;
      return fx;
    }

    /// <summary>
    /// Emission lasts 1.2 s and particles live at most 0.65 s, so the last flames die by about 1.85
    /// s, inside the 2.2 s passed to Create.
    /// </summary>
    static GameObject BuildBreath(string name) {
      var go = FxBuilder.Create(name, 2.2f);
      const float length = 1.2f;
      // Each tuple is (layer, particles per second, start size). GlowCore gets a narrower 10°
      // cone, grows only 3x instead of 5.5x, and its ramp starts at Hot instead of white.
      foreach (var (part, rate, size) in new[] { ("FlameA", 70f, 0.7f), ("FlameB", 50f, 0.9f), ("GlowCore", 40f, 0.5f) }) {
        FxBuilder.Particles(go, part, ps => {
          var main = ps.main;
          main.duration = length;
          main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.65f);
          main.startSpeed = new ParticleSystem.MinMaxCurve(11f, 15f);
          main.startSize = size;
          main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
          main.startColor = Color.white;
          main.maxParticles = 120;
          // World space leaves emitted flames where they were spawned when the breather turns or
          // moves.
          main.simulationSpace = ParticleSystemSimulationSpace.World;
          var emission = ps.emission;
          emission.enabled = true;
          emission.rateOverTime = rate;
          var shape = ps.shape;
          shape.enabled = true;
          shape.shapeType = ParticleSystemShapeType.Cone;
          shape.angle = part == "GlowCore" ? 10f : 22f;
          shape.radius = 0.15f;
          FxBuilder.Grow(ps, 1f, part == "GlowCore" ? 3f : 5.5f);
          FxBuilder.Fade(ps, part == "GlowCore" ? Hot : Color.white, Orange, Ember, 0.95f);
        });
      }
      // The 0.15 s start delay makes the smoke trail behind the first flames.
      FxBuilder.Particles(go, "FireSmoke", ps => {
        var main = ps.main;
        main.duration = length;
        main.startDelay = 0.15f;
        main.startLifetime = 0.9f;
        main.startSpeed = new ParticleSystem.MinMaxCurve(7f, 9f);
        main.startSize = 1.2f;
        main.startColor = new Color(0.35f, 0.3f, 0.28f, 0.6f);
        main.maxParticles = 40;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = 20f;
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 25f;
        FxBuilder.Grow(ps, 1f, 4f);
        FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.5f);
      });
      // The 1.2 s light fade matches the breath's emission length.
      Light(go, Orange, 9f, 3f, 1.2f);
      Sound(go, "ef_firewall.wav");
      FxBuilder.Register(go);
      return go;
    }

    /// The Land Protector field with its visual, for 45 seconds.
    static GameObject BuildLandProtector(string name) {
      // The prefab's lifetime reuses the field's own constant, so the object and the field last
      // the same 45 seconds.
      var go = FxBuilder.Create(name, LandProtectorField.Seconds);
      go.AddComponent<LandProtectorField>();
      go.AddComponent<LandProtectorVisual>();
      FxBuilder.Register(go);
      return go;
    }

    /// A fiery ring that widens and fades.
    static GameObject BuildPulse(string name) {
      var go = FxBuilder.Create(name, 1.5f);
      FxBuilder.Particles(go, "Wave", ps => {
        var main = ps.main;
        main.duration = 0.1f;
        main.startLifetime = 0.45f;
        main.startSpeed = 0f;
        main.startSize = 2f;
        main.startColor = new Color(1f, 0.6f, 0.25f, 0.95f);
        main.maxParticles = 2;
        // A single burst of one particle, with room for two, gives one flat ring that grows 6.5x
        // as it fades.
        FxBuilder.Burst(ps, 1);
        FxBuilder.Grow(ps, 1f, 6.5f);
        FxBuilder.Fade(ps, Hot, Orange, Ember, 0.95f);
        FxBuilder.Flat(ps);
      }, offset: Vector3.up * 0.15f);
      FxBuilder.Particles(go, "FlameA", ps => {
        var main = ps.main;
        main.duration = 0.1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.55f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(9f, 12f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.2f);
        main.startColor = Color.white;
        main.maxParticles = 40;
        FxBuilder.Burst(ps, 32);
        FxBuilder.Circle(ps, 0.5f);
        var shape = ps.shape;
        // A radiusThickness of 0 emits only from the circle's edge, so the 32 flames leave as a
        // ring.
        shape.radiusThickness = 0f;
        FxBuilder.Grow(ps, 1f, 2f);
        FxBuilder.Fade(ps, Color.white, Orange, Ember, 0.9f);
      }, offset: Vector3.up * 0.4f);
      // The 0.5 s fade keeps the flash short, close to the ring's 0.45 s lifetime.
      Light(go, Orange, 10f, 3f, 0.5f);
      FxBuilder.Register(go);
      return go;
    }

    /// The terror ring: a dark red shockwave with a ring of red smoke.
    static GameObject BuildFear(string name) {
      // The terror ring adds no light and no sound.
      var go = FxBuilder.Create(name, 2f);
      var blood = new Color(0.55f, 0.05f, 0.05f, 0.9f);
      FxBuilder.Particles(go, "RingFear", ps => {
        var main = ps.main;
        main.duration = 0.1f;
        main.startLifetime = 0.7f;
        main.startSpeed = 0f;
        main.startSize = 2f;
        main.startColor = blood;
        main.maxParticles = 3;
        FxBuilder.Burst(ps, 2);
        FxBuilder.Grow(ps, 1f, 9f);
        FxBuilder.Fade(ps, new Color(1f, 0.3f, 0.2f), blood, Color.black, 0.9f);
        FxBuilder.Flat(ps);
      }, offset: Vector3.up * 0.3f);
      FxBuilder.Particles(go, "FireSmoke", ps => {
        var main = ps.main;
        main.duration = 0.1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 7f);
        main.startSize = new ParticleSystem.MinMaxCurve(1f, 1.6f);
        main.startColor = new Color(0.25f, 0.05f, 0.05f, 0.7f);
        main.maxParticles = 30;
        FxBuilder.Burst(ps, 24);
        FxBuilder.Circle(ps, 1f);
        FxBuilder.Grow(ps, 1f, 2.5f);
        FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.6f);
      }, offset: Vector3.up * 0.8f);
      FxBuilder.Register(go);
      return go;
    }

    /// <summary>
    /// The light sits on a child 0.8 above the root. A fade above zero adds FadingLight for that
    /// many seconds; zero or less leaves a steady light.
    /// </summary>
    internal static void Light(GameObject go, Color colour, float range, float intensity, float fade) {
      var holder = new GameObject("Light");
      holder.transform.SetParent(go.transform, false);
      holder.transform.localPosition = Vector3.up * 0.8f;
      var light = holder.AddComponent<Light>();
      light.type = LightType.Point;
      light.color = colour;
      light.range = range;
      light.intensity = intensity;
      if (fade > 0f) {
        var f = holder.AddComponent<FadingLight>();
        f.Duration = fade;
      }
    }

    internal static void Sound(GameObject go, string file) {
      var sound = go.AddComponent<RoSound>();
      // The file is looked up under the RO effect sound folder, with a backslash-separated path.
      sound.Path = "data\\wav\\effect\\" + file;
      sound.Volume = 1f;
    }
  }
}
