/*
 * Builds and caches the one-shot particle prefabs used by mob skills once vanilla prefabs are
 * ready, and spawns the networked Water Ball. Register defers its work to
 * VanillaPrefabs.WhenReady. Each Get reuses an existing prefab of that name or builds a new one,
 * then applies materials. WaterBall instantiates Ball and stores destination, damage and the
 * attacker's ZDO id under "ro_" keys on the new object's ZDO.
 */
namespace RagnarokJobs.Creatures;

using System;
using System.Linq;
using RagnarokJobs.SkillSystem;
using UnityEngine;

/// <summary>One-shot effect prefabs for mob skills: cast telegraph, Water Ball and splash.</summary>
public static class RoMobSkillFx
{
  /// <summary>
  /// These stay null until Register's callback runs; WaterBall does nothing while Ball is null.
  /// </summary>
  public static GameObject Cast, Ball, Splash, SummonRing;

  internal static readonly Color Water = new(0.35f, 0.7f, 1f, 0.9f), Foam = new(0.85f, 0.95f, 1f, 0.9f), Ghost = new(0.4f, 1f, 0.85f, 0.9f);

  public static void Register() => VanillaPrefabs.WhenReady(() =>
  {
    Cast = Get("RO_Fx_MobCast", BuildCast);
    Ball = Get("RO_Fx_WaterBall", BuildBall);
    Splash = Get("RO_Fx_WaterSplash", BuildSplash);
    SummonRing = Get("RO_Fx_MobSummon", BuildSummon);
  });

  private static GameObject Get(string name, Func<string, GameObject> build)
  {
    // An existing prefab is reused but still goes through ApplyMaterials.
    GameObject go = VanillaPrefabs.Existing(name) ?? build(name);
    FxBuilder.ApplyMaterials(go);
    return go;
  }

  /// <summary>Spawns a ball that flies to the target point and then hits like Water Ball.</summary>
  public static void WaterBall(Vector3 from, Vector3 to, Character attacker, float blunt, float frost)
  {
    if (!Ball) return;
    GameObject go = UnityEngine.Object.Instantiate(Ball, from, Quaternion.identity);
    ZDO z = go.GetComponent<ZNetView>()?.GetZDO();
    // Without a ZNetView or ZDO the instance stays in the scene but carries no destination or
    // damage.
    if (z is null) return;
    z.Set("ro_to", to);
    z.Set("ro_blunt", blunt);
    z.Set("ro_frost", frost);
    // "ro_from" is written only when the attacker has a ZDO.
    if (attacker && attacker.m_nview && attacker.m_nview.GetZDO() is not null)
      z.Set("ro_from", attacker.m_nview.GetZDO().m_uid);
  }

  /// <summary>Cast telegraph: two spinning flat rings and sparks rising from a circle.</summary>
  private static GameObject BuildCast(string name)
  {
    GameObject go = FxBuilder.Create(name, 1.2f);
    _ = FxBuilder.Particles(go, "Ring", ps =>
    {
      var m = ps.main;
      m.startLifetime = 0.8f;
      m.startSpeed = 0f;
      m.startSize = 2.6f;
      m.startColor = new Color(0.55f, 0.75f, 1f, 0.8f);
      // A random start angle up to about 2π radians keeps the two rings out of line.
      m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
      FxBuilder.Burst(ps, 2);
      FxBuilder.Flat(ps);
      FxBuilder.Grow(ps, 0.7f, 1f);
      FxBuilder.Fade(ps, Color.white, Color.white, Color.white);
      var rot = ps.rotationOverLifetime;
      rot.enabled = true;
      // The rings spin at 2 radians per second.
      rot.z = 2f;
    });
    _ = FxBuilder.Particles(go, "Star", ps =>
    {
      var m = ps.main;
      m.startLifetime = 0.7f;
      m.startSpeed = 1.6f;
      m.startSize = 0.12f;
      m.startColor = new Color(0.7f, 0.85f, 1f, 0.9f);
      FxBuilder.Circle(ps, 1.1f);
      var sh = ps.shape;
      // A -90 degree tilt lays the circle emitter flat, so sparks rise upward.
      sh.rotation = new Vector3(-90f, 0f, 0f);
      var em = ps.emission;
      em.enabled = true;
      em.rateOverTime = 30f;
      m.duration = 0.7f;
      FxBuilder.Fade(ps, Color.white, Color.white, Color.white);
    });
    FxBuilder.Register(go);
    return go;
  }

  private static GameObject BuildBall(string name)
  {
    GameObject go = FxBuilder.Create(name, 2.5f);
    GameObject t = new("Ball");
    t.transform.SetParent(go.transform, false);
    _ = FxBuilder.Particles(t, "Core", ps =>
    {
      var m = ps.main;
      m.startLifetime = .25f;
      m.startSpeed = 0f;
      m.startSize = .55f;
      m.startColor = Water;
      // World simulation leaves the emitted core particles behind as the ball moves, giving a
      // trail.
      m.simulationSpace = ParticleSystemSimulationSpace.World;
      var em = ps.emission;
      em.enabled = true;
      em.rateOverTime = 60f;
      m.duration = 1f;
      FxBuilder.Grow(ps, 1f, .3f);
      FxBuilder.Fade(ps, Foam, Water, Water);
    });
    go.AddComponent<RoWaterBall>();
    GameObject sp = new("Splash");
    sp.transform.SetParent(go.transform, false);
    _ = AddSplash(sp, .6f);
    // The splash child is stopped and cleared so it does not play at launch.
    foreach (ParticleSystem sps in sp.GetComponentsInChildren<ParticleSystem>(true))
      sps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    FxBuilder.Register(go);
    return go;
  }

  private static GameObject BuildSplash(string name)
  {
    GameObject go = FxBuilder.Create(name, 1.5f);
    AddSplash(go, 1f);
    FxBuilder.Register(go);
    return go;
  }

  private static ParticleSystem AddSplash(GameObject go, float size)
  {
    var p = FxBuilder.Particles(go, "Star", ps =>
    {
      var m = ps.main;
      m.startLifetime = new ParticleSystem.MinMaxCurve(.35f, .7f);
      m.startSpeed = new ParticleSystem.MinMaxCurve(2f * size, 5f * size);
      m.startSize = new ParticleSystem.MinMaxCurve(.08f, .22f);
      m.startColor = Foam;
      m.gravityModifier = 1.4f;
      FxBuilder.Sphere(ps, .2f);
      // Size scales speed and count. Example: size 0.6 gives speed 1.2–3 and (short)20.4 = 20
      // particles; size 1 gives 2–5 and 30.
      FxBuilder.Burst(ps, (short)(24 * size + 6));
      FxBuilder.Fade(ps, Foam, Water, Water);
    });
    _ = FxBuilder.Particles(go, "Ring", ps =>
    {
      var m = ps.main;
      m.startLifetime = .4f;
      m.startSpeed = 0f;
      m.startSize = 1.6f * size;
      m.startColor = Water;
      FxBuilder.Burst(ps, 1);
      FxBuilder.Flat(ps);
      FxBuilder.Grow(ps, .3f, 1.2f);
      FxBuilder.Fade(ps, Foam, Water, Water);
    });
    // Returns the spark system; the callers here discard it.
    return p;
  }

  /// <summary>Summon effect: pale streaks rising from a circle and a wide ring at the feet.</summary>
  private static GameObject BuildSummon(string name)
  {
    GameObject go = FxBuilder.Create(name, 2.5f);
    _ = FxBuilder.Particles(go, "Streak", ps =>
    {
      var m = ps.main;
      m.startLifetime = new ParticleSystem.MinMaxCurve(.6f, 1.2f);
      m.startSpeed = new ParticleSystem.MinMaxCurve(3f, 6f);
      m.startSize = new ParticleSystem.MinMaxCurve(.5f, 1.1f);
      m.startColor = Ghost;
      FxBuilder.Circle(ps, 3.5f);
      var sh = ps.shape;
      sh.rotation = new Vector3(-90f, 0f, 0f);
      FxBuilder.Burst(ps, 60);
      FxBuilder.Fade(ps, Color.white, Ghost, Ghost);
      var r = ps.GetComponent<ParticleSystemRenderer>();
      r.renderMode = ParticleSystemRenderMode.Stretch;
      r.velocityScale = .25f;
    });
    _ = FxBuilder.Particles(go, "Ring", ps =>
    {
      var m = ps.main;
      m.startLifetime = 1f;
      m.startSpeed = 0f;
      m.startSize = 8f;
      m.startColor = Ghost;
      FxBuilder.Burst(ps, 1);
      FxBuilder.Flat(ps);
      FxBuilder.Grow(ps, .4f, 1.1f);
      FxBuilder.Fade(ps, Color.white, Ghost, Ghost);
    }, Vector3.up * .1f);
    FxBuilder.Register(go);
    return go;
  }
}
