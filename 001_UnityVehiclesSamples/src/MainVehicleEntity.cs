using Unity.Entities;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// On the root of a prefab of several bodies: the vehicle the player drives
    /// </summary>
    public struct MainVehicleEntity : IComponentData
    {
        public Entity Entity;
    }
}
