using Unity.Entities;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// What the player's inputs drive
    /// </summary>
    public struct PlayerController : IComponentData
    {
        public Entity ControlledVehicle;
        public Entity ControlledCamera;
    }
}
