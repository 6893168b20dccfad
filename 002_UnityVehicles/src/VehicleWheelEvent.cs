using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// A wheel added to the vehicle; the buffer is emptied at the start of each frame
    /// </summary>
    public struct VehicleWheelEvent : IBufferElementData
    {
        public Entity WheelEntity;
    }
}
