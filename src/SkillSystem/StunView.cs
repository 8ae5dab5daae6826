/*
 * Shows a ring of spinning stars over a character while it is stunned. StunView polls the stun
 * status ten times a second. Only when the stunned-and-alive state flips does it play the stun
 * sound and spawn a StunStars object under the character, or destroy that object. StunStars.Create
 * builds the root, its four star particles and their placement once, and its own Update then spins
 * and bobs the root every frame.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// Shows the RO stunned effect: four yellow stars spinning over the head,
/// poll-driven by Stun status presence.
/// </summary>
public class StunView : MonoBehaviour
{
    private Character _character;
    private GameObject _stars;
    private bool _shown;
    private float _nextCheck;

    private void Awake() => _character = GetComponent<Character>();

    private void Update()
    {
        if (!_character || Time.time < _nextCheck) return;
        _nextCheck = Time.time + 0.1f;

        bool stunned = Stun.IsStunned(_character) && !_character.IsDead();
        // Acts only when the state changes, so the sound plays once per stun and the stars are not
        // rebuilt on each poll.
        if (stunned == _shown) return;

        _shown = stunned;
        if (!stunned)
        {
            if (_stars) Object.Destroy(_stars);
            return;
        }

        RoClientAudio.Play(RoClientAudio.Get(@"data\wav\effect\_stun.wav"), _character.GetCenterPoint(), 1f);
        _stars = StunStars.Create(_character);
    }
}

/// <summary>
/// A ring of star particles that orbits and bobs above the
/// character. The root is scaled down to cancel the character's own scale
/// (enemies run 2-3x), and placed above the measured visual height.
/// </summary>
public class StunStars : MonoBehaviour
{
    private const int Count = 4;

    private float _radius;
    private float _baseY;

    public static GameObject Create(Character c)
    {
        var go = new GameObject("RO_StunStars");
        go.transform.SetParent(c.transform, false);
        Vector3 lossy = c.transform.lossyScale;
        go.transform.localScale = new Vector3(1f / lossy.x, 1f / lossy.y, 1f / lossy.z);
        float height = c.GetHeight() * lossy.y;
        // Worked example: GetHeight 1.8 at a y scale of 2 gives 3.6, and (3.6 + 0.25) / 2 = 1.925
        // local units, which the parent's scale of 2 turns back into 3.85; the Max guard avoids
        // dividing by a zero scale.
        go.transform.localPosition = Vector3.up *
            ((height + 0.25f) / Mathf.Max(0.01f, lossy.y));

        var stars = go.AddComponent<StunStars>();
        stars._baseY = go.transform.localPosition.y;
        stars._radius = Mathf.Clamp(c.GetRadius() * 0.8f,
            0.3f, 1.5f);

        for (int i = 0; i < Count; i++)
        {
            float a = i * Mathf.PI * 2f / Count;
            Vector3 pos = new Vector3(Mathf.Cos(a) * stars._radius, 0f,
                Mathf.Sin(a) * stars._radius);
            FxBuilder.Particles(go, "Star" + i, ps =>
            {
                var m = ps.main;
                m.duration = 1f;
                // One particle per system with a 1000 s lifetime stands as a fixed star, and Local
                // simulation space makes it follow the root's spin and bob.
                m.startLifetime = 1000f;
                m.startSpeed = 0f;
                m.startSize = 0.28f;
                m.startColor = new Color(1f, 0.92f, 0.35f);
                m.maxParticles = 1;
                m.simulationSpace = ParticleSystemSimulationSpace.Local;
                FxBuilder.Burst(ps, 1, 0f);
            }, pos);
        }

        FxBuilder.ApplyMaterials(go);
        return go;
    }

    private void Update()
    {
        // 240 degrees per second is one full turn every 1.5 s, and the bob swings 0.04 above and
        // below _baseY.
        transform.Rotate(0f, 240f * Time.deltaTime, 0f, Space.Self);
        var p = transform.localPosition;
        p.y = _baseY + Mathf.Sin(Time.time * 6f) * 0.04f;
        transform.localPosition = p;
    }
}
