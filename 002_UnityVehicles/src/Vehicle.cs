using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Unity.Vehicles
{
    /// <summary>
    /// A vehicle body: its own collider and how its wheels are simulated
    /// </summary>
    public struct Vehicle : IComponentData
    {
        /// <summary>
        /// The body collider from baking; the compound with the wheel protectors is built from it.
        /// </summary>
        public BlobAssetReference<Collider> BodyCollider;
        /// <summary>
        /// Scales the speed thresholds of the controls and the friction, for vehicles not built at
        /// real size.
        /// </summary>
        public float VirtualScale;
        /// <summary>
        /// Suspension and friction substeps per physics update; at least one.
        /// </summary>
        public int SubstepCount;
        /// <summary>
        /// Width, height and length of the body, for the aerodynamic areas.
        /// </summary>
        public float3 Dimensions;
    }
}
