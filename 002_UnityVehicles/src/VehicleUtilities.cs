using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Extensions;
using Unity.Transforms;

namespace Unity.Vehicles
{
    public static class VehicleUtilities
    {
        /// <summary>
        /// Adds the wheel to the vehicle's buffer with its Wheel data and suspension transform, and
        /// pairs it with its linked wheel once both are in. False when the wheel has no Wheel or
        /// the vehicle no WheelOnVehicle buffer.
        /// </summary>
        public static bool TryAddWheel(
            Entity vehicleEntity,
            Entity wheelEntity,
            Entity linkedWheelEntity,
            RigidTransform suspensionLocalTransform,
            ComponentLookup<Wheel> wheelLookup,
            ref BufferLookup<WheelOnVehicle> wheelOnVehicleBufferLookup,
            ref ComponentLookup<WheelOnVehicleReference> wheelOnVehicleReferenceLookup,
            ref ComponentLookup<VehicleUpdateColliders> vehicleUpdateCollidersLookup,
            ref ComponentLookup<VehicleUpdateWheelData> vehicleUpdateWheelDataLookup,
            ref BufferLookup<VehicleWheelEvent> vehicleWheelEventBufferLookup)
        {
            if (!wheelLookup.TryGetComponent(wheelEntity, out Wheel wheel) || !wheelOnVehicleBufferLookup.HasBuffer(vehicleEntity))
                return false;

            DynamicBuffer<WheelOnVehicle> vehicleWheels = wheelOnVehicleBufferLookup[vehicleEntity];
            int pairedWheelIndex = -1;
            for (int i = 0; i < vehicleWheels.Length; i++)
            {
                if (linkedWheelEntity != Entity.Null && vehicleWheels[i].Entity == linkedWheelEntity)
                {
                    pairedWheelIndex = i;
                    WheelOnVehicle pairedWheel = vehicleWheels[i];
                    pairedWheel.AxlePairedWheelIndex = vehicleWheels.Length;
                    vehicleWheels[i] = pairedWheel;
                }
            }
            vehicleWheels.Add(new WheelOnVehicle
            {
                Entity = wheelEntity,
                Wheel = wheel,
                SuspensionLocalTransform = suspensionLocalTransform,
                AxlePairedWheelIndex = pairedWheelIndex,
                WheelProtectorChildColliderIndex = -1
            });

            wheelOnVehicleReferenceLookup[wheelEntity] = new WheelOnVehicleReference { VehicleEntity = vehicleEntity };
            vehicleUpdateCollidersLookup.SetComponentEnabled(vehicleEntity, true);
            vehicleUpdateWheelDataLookup.SetComponentEnabled(vehicleEntity, true);
            vehicleWheelEventBufferLookup[vehicleEntity].Add(new VehicleWheelEvent { WheelEntity = wheelEntity });
            return true;
        }

        /// <summary>
        /// Whether the body is dynamic: dynamic bodies come before the static ones in the world.
        /// </summary>
        public static bool IsBodyNonStatic(ref PhysicsWorld physicsWorld, int rigidBodyIndex)
        {
            return rigidBodyIndex < physicsWorld.NumDynamicBodies;
        }

        /// <summary>
        /// The velocity of the hit body at the hit point; zero without a hit or on a static body.
        /// </summary>
        public static void GetHitBodyVelocity(in PhysicsWorld physicsWorld, in ColliderCastHit hit, out float3 velocity)
        {
            PhysicsWorld world = physicsWorld;
            velocity = hit.Entity != Entity.Null && IsBodyNonStatic(ref world, hit.RigidBodyIndex)
                ? physicsWorld.GetLinearVelocity(hit.RigidBodyIndex, hit.Position)
                : float3.zero;
        }

        /// <summary>
        /// The wheel's transforms for the given vehicle transform. The tangent is the wheel's
        /// forward and the normal its up.
        /// </summary>
        public static void GetWheelTransforms(ref RigidTransform vehicleTransform, in WheelOnVehicle wheel, out RigidTransform wheelTransform,
            out RigidTransform suspensionTransform, out float3 wheelPosition, out float3 contactPoint, out float3 right, out float3 tangent, out float3 normal)
        {
            TmpVehicleWheelData wheelData = default;
            wheelData.UpdateSuspensionTransform(vehicleTransform, wheel);
            wheelTransform = wheelData.WheelWorldTransform;
            suspensionTransform = wheelData.SteeredSuspensionWorldTransform;
            wheelPosition = wheelData.WheelWorldTransform.pos;
            contactPoint = wheelData.CenteredThreadPoint;
            right = wheelData.WheelRight;
            tangent = wheelData.WheelForward;
            normal = wheelData.WheelUp;
        }

        /// <summary>
        /// Places each wheel entity under the chassis transform, at its suspension mount, steered
        /// by SteerAngle and lowered by SuspensionLength.
        /// </summary>
        public static void UpdateWheelTransforms(float deltaTime, in RigidTransform chassisTransform, ref DynamicBuffer<WheelOnVehicle> wheels, ref ComponentLookup<LocalTransform> localTransformLookup)
        {
            RigidTransform vehicleTransform = chassisTransform;
            for (int i = 0; i < wheels.Length; i++)
            {
                WheelOnVehicle wheel = wheels[i];
                if (!localTransformLookup.HasComponent(wheel.Entity))
                    continue;

                GetWheelTransforms(ref vehicleTransform, in wheel, out RigidTransform wheelTransform, out _, out _, out _, out _, out _, out _);
                RefRW<LocalTransform> wheelLocalTransform = localTransformLookup.GetRefRW(wheel.Entity);
                wheelLocalTransform.ValueRW.Position = wheelTransform.pos;
                wheelLocalTransform.ValueRW.Rotation = wheelTransform.rot;
            }
        }
    }
}
