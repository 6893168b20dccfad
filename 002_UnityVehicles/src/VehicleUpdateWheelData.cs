using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// Enabled while the vehicle's WheelOnVehicle buffer must copy its wheels' Wheel data again
    /// </summary>
    public struct VehicleUpdateWheelData : IComponentData, IEnableableComponent
    {
    }
}
