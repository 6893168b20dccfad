using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Vehicles
{
    /// <summary>
    /// An impulse for the body under a wheel, applied after all vehicles are solved
    /// </summary>
    public struct DeferredImpulse
    {
        public float3 Impulse;
        public float3 Position;
        public Entity Entity;
    }
}
