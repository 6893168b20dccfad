/*
 * Burst job that, for each vehicle entity with PhysicsGraphicalSmoothing, takes the chassis pose
 * from its LocalToWorld matrix and passes it with DeltaTime to
 * VehicleUtilities.UpdateWheelTransforms to update the wheels in its buffer.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics.GraphicsIntegration;
using Unity.Transforms;

namespace Unity.Vehicles
{
    [BurstCompile]
    [WithAll(typeof(PhysicsGraphicalSmoothing))]
    public partial struct WheelTransformsUpdateFromPresentationWithInterpolationJob : IJobEntity
    {
        public float DeltaTime;

        public ComponentLookup<LocalTransform> LocalTransformLookup;

        void Execute([ReadOnly] in LocalToWorld ltw, ref DynamicBuffer<WheelOnVehicle> vehicleWheelsBuffer)
        {
            // The pose here comes from the world matrix, unlike the non-smoothed job, which reads
            // LocalTransform.
            RigidTransform chassisTransform = new RigidTransform(ltw.Value);
            VehicleUtilities.UpdateWheelTransforms(DeltaTime, in chassisTransform, ref vehicleWheelsBuffer, ref LocalTransformLookup);
        }
    }
}
