/*
 * During baking, after collider baking has finished, this system visits every vehicle entity,
 * including prefabs and disabled ones. It copies the vehicle's baked physics collider into its
 * body collider field and then rebuilds its wheel buffer. Each baked wheel is re-added through
 * VehicleUtilities.TryAddWheel, along with the wheel it is paired with from the paired-wheels
 * buffer. One temporary list is shared across all vehicles and disposed of once the loop ends.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics.Authoring;

namespace Unity.Vehicles
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateAfter(typeof(EndColliderBakingSystem))]
    [BurstCompile]
    partial struct VehicleBakingSystem : ISystem
    {
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // This scratch list is reused for every vehicle. It is cleared per vehicle rather than
            // reallocated, and the Temp allocation is released at the end of the update.
            var wheelDataList = new NativeList<WheelOnVehicle>(Allocator.Temp);

            // Read-Only
            // ---------------------------
            var wheelLookup = SystemAPI.GetComponentLookup<Wheel>(true);
            // ---------------------------

            // Read-Write
            // ---------------------------
            var wheelOnVehicleBufferLookup = SystemAPI.GetBufferLookup<WheelOnVehicle>();
            var wheelOnVehicleReferenceLookup = SystemAPI.GetComponentLookup<WheelOnVehicleReference>();
            var vehicleUpdateWheelDataLookup = SystemAPI.GetComponentLookup<VehicleUpdateWheelData>();
            var vehicleUpdateCollidersLookup = SystemAPI.GetComponentLookup<VehicleUpdateColliders>();
            var vehicleWheelEventBufferLookup = SystemAPI.GetBufferLookup<VehicleWheelEvent>();
            // ---------------------------

            foreach (var (vehicle, vehicleCollider, vehicleWheelDatas, vehiclePairWheelDatas, vehicleUpdateColliders, vehicleEntity) in SystemAPI
                         .Query<
                             RefRW<Vehicle>,
                             RefRW<Unity.Physics.PhysicsCollider>,
                             DynamicBuffer<WheelOnVehicle>,
                             DynamicBuffer<VehiclePairedWheelsBaking>,
                             RefRW<VehicleUpdateColliders>>()
                         .WithOptions(EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities)
                         .WithEntityAccess())
            {
                // Get body collider
                vehicle.ValueRW.BodyCollider = vehicleCollider.ValueRW.Value;

                // TryAddWheel gets write access to the WheelOnVehicle buffers, so the current
                // entries are copied out before the buffer is emptied. Iterating the live buffer
                // while it is rebuilt would mean reading entries as they change.
                wheelDataList.Clear();
                wheelDataList.AddRange(vehicleWheelDatas.AsNativeArray());
                vehicleWheelDatas.Clear();
                for (var i = 0; i < wheelDataList.Length; i++)
                {
                    var wheelDataOnVehicle = wheelDataList[i];
                    var wheelDataEntity = wheelDataOnVehicle.Entity;
                    var suspensionLocalTransform = wheelDataOnVehicle.SuspensionLocalTransform;

                    // Find Pair Wheel
                    var linkedEntity = Entity.Null;
                    // This is a linear scan where the first pair containing the wheel wins. For a
                    // pair with left A and right B, wheel A gets B and wheel B gets A. A wheel
                    // that appears in no pair keeps Entity.Null.
                    for (var j = 0; j < vehiclePairWheelDatas.Length; j++)
                    {
                        var pairWheelDatas = vehiclePairWheelDatas[j];
                        if (wheelDataEntity == pairWheelDatas.LeftWheel)
                        {
                            linkedEntity = pairWheelDatas.RightWheel;
                            break;
                        }

                        if (wheelDataEntity == pairWheelDatas.RightWheel)
                        {
                            linkedEntity = pairWheelDatas.LeftWheel;
                            break;
                        }
                    }

                    // The stored suspension transform and the partner found above are passed on,
                    // with the partner left as Entity.Null for an unpaired wheel.
                    VehicleUtilities.TryAddWheel(
                        vehicleEntity,
                        wheelDataEntity,
                        linkedEntity,
                        suspensionLocalTransform,
                        wheelLookup,
                        ref wheelOnVehicleBufferLookup,
                        ref wheelOnVehicleReferenceLookup,
                        ref vehicleUpdateCollidersLookup,
                        ref vehicleUpdateWheelDataLookup,
                        ref vehicleWheelEventBufferLookup);
                }
            }
            // The list was allocated with Allocator.Temp, so it must be disposed here, after every
            // vehicle has been processed.
            wheelDataList.Dispose();
        }
    }
}
