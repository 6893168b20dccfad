/*
 * Each frame, after the transform group, schedules two wheel-transform jobs on one dependency
 * chain. Both get the frame's delta time and a writable LocalTransform lookup.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Transforms;

namespace Unity.Vehicles
{
    /// <summary>
    /// Used to update the wheel position according to the chassis as it is presented, smoothed or not
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    [UpdateAfter(typeof(TransformSystemGroup))]
    [BurstCompile]
    public partial struct WheelPresentationTransformSystem : ISystem
    {
        [BurstCompile]
        void OnUpdate(ref SystemState state)
        {
            state.Dependency = new WheelTransformsUpdateFromPresentationWithInterpolationJob
            {
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(false)
            }.Schedule(state.Dependency);
            // Scheduled on the handle the first job returned, so the second runs only after the
            // first has finished writing LocalTransform.
            state.Dependency = new WheelTransformsUpdateFromPresentationWithoutInterpolationJob
            {
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(false)
            }.Schedule(state.Dependency);
        }
    }
}
