/*
 * Three MonoBehaviours play timed spell effects. VermilionBeats steps through the beat times in
 * WizardVisuals.VermilionBeats, and on each beat it shakes the camera, plays its sounds and
 * flashes a child point light. MeteorFall drops its object from a fixed offset to its parent's
 * origin over 0.6 s, then deactivates it. DelayedFlash adds a point light once a delay has passed
 * and fades it out linearly.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
  public class VermilionBeats : MonoBehaviour
  {
    public string[] Sounds;
    private float _start;
    private int _next;
    private Light _light;

    private void Awake()
    {
      _start = Time.time;
      GameObject flash = new GameObject("Flash");
      flash.transform.SetParent(transform, false);
      flash.transform.localPosition = Vector3.up * 6f;
      _light = flash.AddComponent<Light>();
      _light.type = LightType.Point;
      _light.color = new Color(1f, 0.72f, 0.45f);
      _light.range = 14f;
      // The light starts dark and lights up only in the half second after each beat.
      _light.intensity = 0f;
    }

    private void Update()
    {
      float t = Time.time - _start;
      float[] beats = WizardVisuals.VermilionBeats;

      // Only one beat fires per frame, so two beats passed in one frame fire on consecutive
      // frames.
      if (_next < beats.Length && t >= beats[_next])
      {
        _next++;
        if (GameCamera.instance) GameCamera.instance.AddShake(transform.position, 40f, 1.4f, false);
        if (Sounds != null)
          foreach (string s in Sounds)
            RoClientAudio.Play(RoClientAudio.Get(s), transform.position + Vector3.up * 4f);
      }

      // Each beat flashes for half a second and fades
      float since = _next > 0 ? t - beats[_next - 1] : 99f;
      // Before any beat, since is 99, so the light stays off. Right on a beat since is 0, so k is
      // 1 and intensity is 2.8. The sine makes it flicker as it fades.
      float k = since < 0.5f ? (1f - since / 0.5f) * (0.75f + 0.25f * Mathf.Sin(since * 90f)) : 0f;
      _light.intensity = 2.8f * k;
    }
  }

  public class MeteorFall : MonoBehaviour
  {
    private static readonly Vector3 From = new Vector3(-4f, 14f, -4f);

    private float _start;

    private void Awake()
    {
      _start = Time.time;
      transform.localPosition = From;
    }

    private void Update()
    {
      // Squaring k speeds up the fall: at 0.3 s, k is 0.5 and the object has covered 25%, at (-3,
      // 10.5, -3).
      float k = Mathf.Clamp01((Time.time - _start) / 0.6f);
      transform.localPosition = Vector3.Lerp(From, Vector3.zero, k * k);
      // The object is deactivated on landing, which also stops further updates.
      if (k >= 1f) gameObject.SetActive(false);
    }
  }

  // A point light that switches on after a delay and fades out
  public class DelayedFlash : MonoBehaviour
  {
    public float _at, _range, _intensity, _duration;
    public Color _color;
    private Light _light;

    public void Setup(float delay, Color color, float range, float intensity, float duration)
    {
      _at = delay;
      _color = color;
      _range = range;
      _intensity = intensity;
      _duration = duration;
    }

    // Setup runs before Start, so the delay becomes a point in time here
    private void Start()
    {
      // Setup has to run before Start. Otherwise _at would stay a relative delay.
      _at += Time.time;
    }

    private void Update()
    {
      if (Time.time < _at) return;
      // The light is created only once the delay has passed, and the object is raised 1.5 at the
      // same time.
      if (!_light)
      {
        _light = gameObject.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = _color;
        _light.range = _range;
        transform.localPosition = Vector3.up * 1.5f;
      }

      // A linear fade: with a duration of 2, one second after the start the light is at half
      // intensity, and after that it stays at zero.
      _light.intensity = _intensity * Mathf.Clamp01(1f - (Time.time - _at) / _duration);
    }
  }
}
