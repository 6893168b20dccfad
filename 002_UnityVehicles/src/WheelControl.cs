using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// How the driving controls reach a wheel
    /// </summary>
    public struct WheelControl : IComponentData
    {
        /// <summary>
        /// Share of the engine torque; zero or less leaves the wheel unpowered.
        /// </summary>
        public float MotorTorqueCoefficient;
        public float MaxSteerAngle;
        public float AckermanCoefficient;
        public float BrakeTorqueCoefficient;
        public float HandbrakeTorqueCoefficient;
        /// <summary>
        /// Brake torque while the wheel gets no motor torque.
        /// </summary>
        public float SpinResistanceTorque;
    }
}
