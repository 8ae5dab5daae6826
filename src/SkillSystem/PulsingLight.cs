using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    // A light that breathes between a little darker than its set level and a little
    // brighter. The corona burns, so it must not hold still.
    public class PulsingLight : MonoBehaviour
    {
        Light _light;
        float _base, _phase;

        void Awake()
        {
            _light = GetComponent<Light>();
            // No Light leaves a base of 0 and Update skips it.
            _base = _light ? _light.intensity : 0f;
            // two coronas must not breathe together
            _phase = Random.Range(0f, 6.28f);
        }

        void Update()
        {
            // The intensity swings between 0.30 and 1.20 of its base, with one cycle about every
            // 1.57 s.
            if (_light) _light.intensity = _base * (0.75f + 0.45f * Mathf.Sin(Time.time * 4f + _phase));
        }
    }
}
