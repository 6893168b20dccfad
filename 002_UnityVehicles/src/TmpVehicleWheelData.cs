using Unity.Mathematics;

namespace Unity.Vehicles
{
    /// <summary>
    /// Working data of a wheel during one physics update
    /// </summary>
    public struct TmpVehicleWheelData
    {
        public RigidTransform SteeredSuspensionWorldTransform;
        /// <summary>
        /// Down the steered suspension: the way the wheel moves as the suspension extends.
        /// </summary>
        public float3 SteeredSuspensionWorldDirection;
        public RigidTransform WheelWorldTransform;
        public float3 WheelUp;
        public float3 WheelForward;
        public float3 WheelRight;
        /// <summary>
        /// Where the tread meets the ground, below the wheel's centre.
        /// </summary>
        public float3 CenteredThreadPoint;
        public float InvRadius;
        public float MomentOfInertia;
        public float InvMomentOfInertia;
        public float3 HitRigidbodyVelocity;
        public float SubsteppedSuspensionLength;
        public float3 SuspensionStepImpulse;
        public float3 FrictionStepImpulse;

        /// <summary>
        /// Places the suspension mount in the world, turned by the steer angle, and the wheel on it.
        /// </summary>
        public void UpdateSuspensionTransform(RigidTransform vehicleTransform, WheelOnVehicle wheel)
        {
            RigidTransform suspensionWorldTransform = math.mul(vehicleTransform, wheel.SuspensionLocalTransform);
            SteeredSuspensionWorldTransform = new RigidTransform(math.mul(suspensionWorldTransform.rot, quaternion.RotateY(wheel.SteerAngle)), suspensionWorldTransform.pos);
            SteeredSuspensionWorldDirection = math.rotate(SteeredSuspensionWorldTransform.rot, new float3(0f, -1f, 0f));
            UpdateWheelTransforms(wheel);
        }

        /// <summary>
        /// Places the wheel at its suspension length down the steered suspension.
        /// </summary>
        public void UpdateWheelTransforms(WheelOnVehicle wheel)
        {
            WheelWorldTransform = new RigidTransform(SteeredSuspensionWorldTransform.rot, SteeredSuspensionWorldTransform.pos + SteeredSuspensionWorldDirection * wheel.SuspensionLength);
            WheelUp = -SteeredSuspensionWorldDirection;
            WheelForward = math.rotate(WheelWorldTransform.rot, new float3(0f, 0f, 1f));
            WheelRight = math.rotate(WheelWorldTransform.rot, new float3(1f, 0f, 0f));
            CenteredThreadPoint = WheelWorldTransform.pos + SteeredSuspensionWorldDirection * wheel.Wheel.Radius;
        }
    }
}
