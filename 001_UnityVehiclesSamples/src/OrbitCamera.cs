using Unity.Entities;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// A camera that orbits the entity it follows
    /// </summary>
    public struct OrbitCamera : IComponentData
    {
        public Entity FollowedEntity;
        /// <summary>
        /// Degrees about the world's up axis.
        /// </summary>
        public float Yaw;
        /// <summary>
        /// Degrees down from level.
        /// </summary>
        public float Pitch;
        public float Distance;
        public float MinDistance;
        public float MaxDistance;
        /// <summary>
        /// Degrees per unit of look input.
        /// </summary>
        public float RotationSpeed;
        /// <summary>
        /// Distance per unit of zoom input.
        /// </summary>
        public float ZoomSpeed;
    }
}
