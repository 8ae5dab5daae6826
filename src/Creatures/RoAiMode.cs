/*
 * Bit flags for mob AI behaviour; Boss combines Detector and CastSensor.
 */
using System;

namespace RagnarokJobs.Creatures;

[Flags]
public enum RoAiMode
{
    None = 0,
    Detector = 1,
    CastSensor = 2,
    Angry = 4,
    RandomTarget = 8,
    Boss = Detector | CastSensor,
}
