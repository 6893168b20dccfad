/*
 * One vehicle's driver inputs for a frame; for a player's vehicle, PlayerVehicleControlSystem
 * overwrites all seven fields from PlayerInputs on each update.
 */
using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// The driver's inputs
    /// </summary>
    public struct VehicleControl : IComponentData
    {
        public float RawSteeringInput;
        public float RawThrottleInput;
        public float RawBrakeInput;
        public float HandbrakeInput;
        public bool ShiftUpInput;
        public bool ShiftDownInput;
        public bool EngineStartStopInput;
    }
}
