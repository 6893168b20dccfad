using Unity.Collections;
using Unity.Mathematics;

namespace Unity.Vehicles
{
    /// <summary>
    /// A curve over 0..1 given by evenly spaced samples, held in a blob
    /// </summary>
    public struct SampledCurve
    {
        public FixedList32Bytes<float> Samples;

        /// <summary>
        /// The curve at t, clamped to 0..1, interpolated between the samples around it.
        /// </summary>
        public float EvaluateAt(float t)
        {
            float position = math.saturate(t) * (Samples.Length - 1);
            int index = (int)position;
            if (index >= Samples.Length - 1)
                return Samples[Samples.Length - 1];
            return math.lerp(Samples[index], Samples[index + 1], position - index);
        }
    }
}
