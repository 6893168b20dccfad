using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// On a wheel entity: the vehicle it belongs to
    /// </summary>
    public struct WheelOnVehicleReference : IComponentData
    {
        public Entity VehicleEntity;
    }
}
