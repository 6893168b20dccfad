using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Vehicles
{
    /// <summary>
    /// Setup and state of the steering, engine, transmission, brakes and aerodynamics
    /// </summary>
    public struct VehicleControlData : IComponentData
    {
        // Steering
        /// <summary>
        /// Steering positions per second.
        /// </summary>
        public float SteerSpeed;
        public float SteeringSensitivityLowSpeed;
        public float SteeringSensitivityHighSpeed;
        /// <summary>
        /// The speed at which the high-speed sensitivity is reached.
        /// </summary>
        public float SteeringSensitivitySpeedReference;
        public float SteeringPosition;

        // Engine
        public bool EngineStartOnThrottle;
        public bool EngineIsRunning;
        public float EngineMaxTorque;
        /// <summary>
        /// Torque factor over the engine angular velocity from 0 to EngineMaxAngularVelocity.
        /// </summary>
        public BlobAssetReference<SampledCurve> EngineTorqueCurve;
        public float EngineMaxAngularVelocity;
        public float EngineIdleAngularVelocity;
        public float EngineAngularInertia;
        public VehicleControlAuthoring.EngineAngularVelocityCalculationType EngineAngularVelocityCalculation;
        public float EngineAngularVelocity;
        public float EngineTorque;

        // Transmission
        public bool TransmissionIsAutomatic;
        public FixedList32Bytes<float> TransmissionForwardGearRatios;
        /// <summary>
        /// Negative ratios, so that their torque drives backwards.
        /// </summary>
        public FixedList32Bytes<float> TransmissionReverseGearRatios;
        public float TransmissionFinalGearRatio;
        public float TransmissionShiftUpAngularVelocity;
        public float TransmissionShiftDownAngularVelocity;
        /// <summary>
        /// 0 is neutral, n &gt; 0 forward gear n, n &lt; 0 reverse gear -n.
        /// </summary>
        public int TransmissionCurrentGear;
        public float TransmissionCurrentGearRatio;

        // Brakes and wheels
        public bool SwapThrottleAndBrakeInReverse;
        public float MaxBrakeTorque;
        /// <summary>
        /// Linear speed at the wheel rim; zero or less means no limit.
        /// </summary>
        public float WheelAngularVelocityLimit;
        public float ThrottlePosition;
        public float BrakePosition;
        public float WheelSpeed;
        public float RelativeForwardSpeed;

        // Aerodynamics
        public float AeroDragCoefficient;
        public float3 AeroDragOffset;
        public float3 AeroDragImpulse;
        public float3 AeroDragPosition;
        public float AeroDownforceCoefficient;
        public float3 AeroDownforceOffset;
        public float3 AeroDownforceImpulse;
        public float3 AeroDownforcePosition;
    }
}
