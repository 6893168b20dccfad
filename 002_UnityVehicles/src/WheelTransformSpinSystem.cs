/*
 * Sets the rotation of each wheel's spin entity about local X from the wheel's RotationAngle, once
 * per frame before transforms are computed. A single-threaded job walks every vehicle's wheel
 * buffer. When the time singleton holds positive physics timing, the job rewinds the angle by one
 * physics step and blends toward the latest value, so the spin moves smoothly between fixed
 * physics updates.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Unity.Vehicles
{
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    [UpdateBefore(typeof(TransformSystemGroup))]
    [BurstCompile]
    public partial struct WheelTransformSpinSystem : ISystem
    {
        [BurstCompile]
        void OnCreate(ref SystemState state)
        {
            // The system skips updates until a VehicleTimeSingleton exists, which the GetSingleton
            // call below needs.
            state.RequireForUpdate<VehicleTimeSingleton>();
        }

        [BurstCompile]
        void OnUpdate(ref SystemState state)
        {
            new WheelTransformSpinJob
            {
                ElapsedTime = state.WorldUnmanaged.Time.ElapsedTime,
                VehicleTimeSingleton = SystemAPI.GetSingleton<VehicleTimeSingleton>(),
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(false),
            }.Schedule();
        }

        [BurstCompile]
        public partial struct WheelTransformSpinJob : IJobEntity
        {
            public double ElapsedTime;
            public VehicleTimeSingleton VehicleTimeSingleton;
            public ComponentLookup<LocalTransform> LocalTransformLookup;

            void Execute(in Vehicle vehicle, ref DynamicBuffer<WheelOnVehicle> vehicleWheelsBuffer)
            {
                for (int i = 0; i < vehicleWheelsBuffer.Length; i++)
                {
                    WheelOnVehicle wheelOnVehicle = vehicleWheelsBuffer[i];

                    // Wheels whose spin entity has no LocalTransform are skipped.
                    if (LocalTransformLookup.HasComponent(wheelOnVehicle.Wheel.SpinEntity))
                    {
                        var spinAxleRefRW = LocalTransformLookup.GetRefRW(wheelOnVehicle.Wheel.SpinEntity);

                        if (spinAxleRefRW.IsValid)
                        {
                            float rotationAngle = wheelOnVehicle.RotationAngle;

                            // Interpolate values from latest physics update to latest variable update
                            if (VehicleTimeSingleton.LastPhysicsUpdateDeltaTime > 0f && VehicleTimeSingleton.LastPhysicsUpdateTime > 0f)
                            {
                                // Alpha is the fraction of a physics step elapsed since the last
                                // physics update, clamped to 0..1. At time 10.01, last update 10.0
                                // and step 0.02, alpha is 0.5. With RotationAngle 2 and
                                // AngularVelocity 10, the start angle is 1.8, giving 1.9.
                                float interpolationAlpha = math.saturate((float)(ElapsedTime - VehicleTimeSingleton.LastPhysicsUpdateTime) / VehicleTimeSingleton.LastPhysicsUpdateDeltaTime);
                                rotationAngle = math.lerp(wheelOnVehicle.RotationAngle - VehicleTimeSingleton.LastPhysicsUpdateDeltaTime * wheelOnVehicle.AngularVelocity, wheelOnVehicle.RotationAngle, interpolationAlpha);
                            }

                            // Wheel spinning (we have to assume wheel axle is X axis)
                            spinAxleRefRW.ValueRW.Rotation = quaternion.RotateX(rotationAngle);
                        }
                    }
                }
            }
        }
    }
}
