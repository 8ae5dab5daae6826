using UnityEngine;

namespace RagnarokJobs.Dungeons
{
    /**
     * The treasure pouch in Andvari's right hand. It is not parented to the bones: after the
     * animator has run it is placed between the hand and the middle finger, facing his heading,
     * with a slight sway.
     */
    public class AndvariPouch : MonoBehaviour
    {
        public Transform m_hand;
        public Transform m_fingers;

        private void LateUpdate()
        {
            if (!m_hand)
                return;

            // The anchor sits 60% of the way from the hand to the middle finger, or on the hand
            // alone when no finger bone was found.
            Vector3 anchor = m_fingers ? Vector3.Lerp(m_hand.position, m_fingers.position, 0.6f) : m_hand.position;
            transform.position = anchor;
            float heading = transform.parent ? transform.parent.eulerAngles.y : 0f;
            // He sways about 3 degrees on x and 2 degrees on z at different speeds, so the motion
            // does not repeat in step.
            transform.rotation = Quaternion.Euler(Mathf.Sin(Time.time * 1.3f) * 3f, heading,
                Mathf.Sin(Time.time * 0.9f) * 2f);
        }
    }
}
