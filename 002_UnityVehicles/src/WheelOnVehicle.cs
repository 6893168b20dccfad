using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Unity.Vehicles
{
    /// <summary>
    /// A wheel of the vehicle, with its setup and its simulation state
    /// </summary>
    public struct WheelOnVehicle : IBufferElementData
    {
        public Entity Entity;
        public Wheel Wheel;
        /// <summary>
        /// The suspension mount in the vehicle's space; the wheel hangs down its y axis.
        /// </summary>
        public RigidTransform SuspensionLocalTransform;
        /// <summary>
        /// Index of the other wheel on the same axle in this buffer, -1 when there is none.
        /// </summary>
        public int AxlePairedWheelIndex;
        /// <summary>
        /// Index of the wheel's protector among the vehicle's compound collider children.
        /// </summary>
        public int WheelProtectorChildColliderIndex;

        public bool IsGrounded;
        public ColliderCastHit WheelHit;
        public float SuspensionLength;
        public float3 SuspensionImpulse;
        public float3 FrictionImpulse;
        /// <summary>
        /// x: forward, y: sideways speed of the ground contact.
        /// </summary>
        public float2 FrictionSpeed;
        public float2 FrictionSlip;
        public float MotorTorque;
        public float BrakeTorque;
        public float AngularVelocity;
        /// <summary>
        /// Zero means no limit.
        /// </summary>
        public float AngularVelocityLimit;
        public float SteerAngle;
        public float RotationAngle;
        public bool DisableStaticFrictionSingleFrame;
        public bool StaticFrictionReferenceIsSet;
        public float3 StaticFrictionRefPosition;
    }
}
