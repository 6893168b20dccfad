/*
 * Empties each entity's VehicleWheelEvent buffer as the first system of every simulation update,
 * so later systems in that update start from empty buffers.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections;
using Unity.Entities.LowLevel.Unsafe;

namespace Unity.Vehicles
{
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct VehicleWheelEventsClearSystem : ISystem
    {
        [BurstCompile]
        void OnCreate(ref SystemState state)
        {
            // Without any entity holding this buffer, the system skips updating.
            state.RequireForUpdate<VehicleWheelEvent>();
        }

        [BurstCompile]
        void OnUpdate(ref SystemState state)
        {
            // Scheduled as a single-threaded job after the incoming dependency; storing the
            // returned handle makes later systems wait for the clear.
            state.Dependency = new VehicleWheelEventsClearJob().Schedule(state.Dependency);
        }

        [BurstCompile]
        partial struct VehicleWheelEventsClearJob : IJobEntity
        {
            void Execute(
                ref DynamicBuffer<VehicleWheelEvent> vehicleEventsBuffer)
            {
                // Sets the length to zero but keeps the allocated capacity.
                vehicleEventsBuffer.Clear();
            }
        }
    }
}
