using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// Enabled while the vehicle's compound collider must be built again
    /// </summary>
    public struct VehicleUpdateColliders : IComponentData, IEnableableComponent
    {
    }
}
