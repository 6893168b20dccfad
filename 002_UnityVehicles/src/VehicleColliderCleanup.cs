using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// Outlives the vehicle so that VehicleCollidersSystem can dispose its compound collider
    /// </summary>
    public struct VehicleColliderCleanup : ICleanupComponentData
    {
    }
}
