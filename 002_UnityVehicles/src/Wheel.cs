using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Unity.Vehicles
{
    /// <summary>
    /// The setup of a wheel entity, copied into its vehicle's WheelOnVehicle buffer
    /// </summary>
    public struct Wheel : IComponentData
    {
        public float Radius;
        public float Width;
        public float Mass;
        public float SuspensionMaxLength;
        public float SuspensionSpringRate;
        public float SuspensionDampingRate;
        /// <summary>
        /// x: the slip at the friction peak, y: the friction coefficient there.
        /// </summary>
        public float2 FrictionCurveMaximum;
        /// <summary>
        /// x: the slip from which the friction stays flat, y: the friction coefficient from there.
        /// </summary>
        public float2 FrictionCurveMinimum;
        public float FrictionCircleStrength;
        public float AntiRollBarStiffness;
        /// <summary>
        /// Cast down the suspension to find the ground, and the wheel protector's shape.
        /// </summary>
        public BlobAssetReference<Collider> WheelCollider;
        public bool AddWheelProtectorColliders;
        /// <summary>
        /// Turned about its x axis as the wheel rolls.
        /// </summary>
        public Entity SpinEntity;
    }
}
