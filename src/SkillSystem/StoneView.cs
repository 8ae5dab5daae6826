/*
 * Tints a character grey on every client while Stone reports it petrified, and clears the tint
 * when that ends or when the component is destroyed. Update polls the replicated state at most
 * every 0.1 s and acts only when it changes, playing the stone sound on the way in.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>stone-grey tint on the visual only; colour resets when petrification ends</summary>
public class StoneView : MonoBehaviour
{
    static readonly Color StoneColor = new(0.55f, 0.53f, 0.5f);

    private Character _character;
    private bool _shown;
    private float _nextCheck;

    private void Awake() => _character = GetComponent<Character>();

    private void Update()
    {
        if (!_character || Time.time < _nextCheck) return;
        // Polled ten times a second, so the tint can lag the ZDO by up to 0.1 s.
        _nextCheck = Time.time + 0.1f;
        bool shown = Stone.IsPetrified(_character) && !_character.IsDead();
        // Only a change does work, so the tint and sound come once per petrification.
        if (shown == _shown) return;
        _shown = shown;
        if (shown) RoClientAudio.Play(RoClientAudio.Get(Stone.StoneSound), _character.GetCenterPoint());

        var visual = _character.GetVisual();
        // The visual child is tinted when there is one, else the whole object.
        GameObject target = visual ? visual : _character.gameObject;
        if (!MaterialMan.instance) return;
        if (shown)
        {
            MaterialMan.instance.SetValue(target, ShaderProps._Color, StoneColor);
            MaterialMan.instance.SetValue(target, ShaderProps._EmissionColor, Color.black);
        }
        else
        {
            MaterialMan.instance.ResetValue(target, ShaderProps._Color);
            MaterialMan.instance.ResetValue(target, ShaderProps._EmissionColor);
        }
    }

    private void OnDestroy()
    {
        // Resets only a tint this component set.
        if (!_shown || !MaterialMan.instance || !_character) return;
        var visual = _character.GetVisual();
        GameObject target = visual ? visual : _character.gameObject;
        MaterialMan.instance.ResetValue(target, ShaderProps._Color);
        MaterialMan.instance.ResetValue(target, ShaderProps._EmissionColor);
    }
}
