/*
 * Runs in the before-physics group every frame and schedules one job with the frame's delta time
 * and a writable LocalTransform lookup.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using Unity.Transforms;
using static Unity.Mathematics.math;

namespace Unity.Vehicles
{
    /// <summary>
    /// Used to update the wheel position according the physics simulation
    /// </summary>
    [UpdateInGroup(typeof(BeforePhysicsSystemGroup))]
    [BurstCompile]
    public partial struct WheelBeforePhysicsTransformSystem : ISystem
    {
        [BurstCompile]
        void OnUpdate(ref SystemState state)
        {
            // Taking and storing back Dependency makes the job run after earlier jobs, and makes
            // later systems wait for its transform writes.
            state.Dependency = new WheelTransformsUpdateFromSimulationJob
            {
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(false)
            }.Schedule(state.Dependency);
        }
    }
}
