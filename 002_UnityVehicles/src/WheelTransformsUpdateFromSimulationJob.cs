/*
 * For each entity with a LocalTransform and a WheelOnVehicle buffer, builds the chassis pose from
 * the entity's own transform and passes it to VehicleUtilities.UpdateWheelTransforms.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Unity.Vehicles
{
    [BurstCompile]
    [WithAll(typeof(LocalTransform))]
    public partial struct WheelTransformsUpdateFromSimulationJob : IJobEntity
    {
        public float DeltaTime;

        public ComponentLookup<LocalTransform> LocalTransformLookup;

        void Execute([ReadOnly] Entity entity, ref DynamicBuffer<WheelOnVehicle> vehicleWheelsBuffer)
        {
            LocalTransform ltransform = LocalTransformLookup[entity];
            // The LocalTransform's Scale is dropped; only rotation and position reach the wheel
            // update.
            RigidTransform chassisTransform = new RigidTransform(ltransform.Rotation, ltransform.Position);
            VehicleUtilities.UpdateWheelTransforms(DeltaTime, in chassisTransform, ref vehicleWheelsBuffer, ref LocalTransformLookup);
        }
    }
}
