/*
 * Keeps a mark object parented to this player while Fallen.IsFallen reports true, polling on a
 * quarter-second timer instead of every frame. The mark is created once, destroyed when the state
 * ends, and destroyed along with this component.
 */
namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Shows the Fallen mark over a player while they are Fallen, checked four times a second.
    /// </summary>
    public class FallenView : UnityEngine.MonoBehaviour
    {
        private Player _player;
        private UnityEngine.GameObject _mark;
        private float _check;

        private void Awake() { _player = GetComponent<Player>(); }

        private void Update()
        {
            // The timer counts down by frame time and is reset to 0.25 s, so the first check runs
            // on the very first Update.
            if ((_check -= UnityEngine.Time.deltaTime) > 0f) return;
            _check = 0.25f;
            var fallen = _player && Fallen.IsFallen(_player);
            if (fallen && !_mark && PriestVisuals.FallenMark)
            {
                _mark = UnityEngine.Object.Instantiate(PriestVisuals.FallenMark, transform);
                _mark.transform.localPosition = UnityEngine.Vector3.zero;
                _mark.SetActive(true);
            }
            else if (!fallen && _mark)
            {
                UnityEngine.Object.Destroy(_mark);
                _mark = null;
            }
        }

        private void OnDestroy() { if (_mark) UnityEngine.Object.Destroy(_mark); }
    }
}
