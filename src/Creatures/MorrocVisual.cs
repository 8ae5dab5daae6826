/*
 * Gives Morroc sound cues only, with no parts built: an attack sound partway through the attack, a
 * second attack sound on the summon signal, and a step sound per stride walked.
 */
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    public class MorrocVisual : RoMobVisual
    {
        protected override float AttackTime => 2.1f;
        protected override float HurtTime => 0.6f;

        protected override void Build() { }

        public override void Signal(string name)
        {
            if (name == "ro_summon")
                Play("attack2", 1f);
        }

        const float BlowSound = 0.42f;
        protected override void Pose(float dt)
        {
            if (Crossed(AttackT, dt, BlowSound))
                Play("attack", 0.9f);

            if (Speed < 0.5f)
            {
                // While nearly still, the counter is primed at half a stride, so the first step
                // sounds after 1.6 units of movement.
                _walked = 1.6f;
                return;
            }
            // Distance accumulates as speed times time. At speed 4, steps sound every 0.8 s.
            if ((_walked += Speed * dt) < Stride)
                return;

            _walked = 0f;
            Play("move", 0.6f);
        }
        float _walked;
        const float Stride = 3.2f;
    }
}
