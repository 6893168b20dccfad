using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// Two wheels on the same axle, as authored
    /// </summary>
    public struct VehiclePairedWheelsBaking : IBufferElementData
    {
        public Entity LeftWheel;
        public Entity RightWheel;
    }
}
