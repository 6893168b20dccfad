using Unity.Entities;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// The player's inputs of this frame; buttons are true for the frame they are pressed
    /// </summary>
    public struct PlayerInputs : IComponentData
    {
        public float Steering;
        public float Throttle;
        public float Brake;
        public float Handbrake;
        public bool ShiftUp;
        public bool ShiftDown;
        public bool EngineStartStop;
        /// <summary>
        /// Index of the vehicle prefab to change to, -1 for none.
        /// </summary>
        public int ChangeVehicle;
    }
}
