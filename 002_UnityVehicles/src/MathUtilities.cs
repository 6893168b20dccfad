using Unity.Mathematics;

namespace Unity.Vehicles
{
    public static class MathUtilities
    {
        /// <summary>
        /// Moves current toward target by at most maxDelta, without passing it.
        /// </summary>
        public static float StepTowards(float current, float target, float maxDelta)
        {
            return math.abs(target - current) <= maxDelta ? target : current + math.sign(target - current) * maxDelta;
        }

        /// <summary>
        /// The vector without its part along the plane's unit normal.
        /// </summary>
        public static float3 ProjectOnPlane(float3 vector, float3 planeNormal)
        {
            return vector - planeNormal * math.dot(vector, planeNormal);
        }
    }
}
