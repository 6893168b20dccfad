using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// A shift or an engine start or stop of the last control update
    /// </summary>
    public struct VehicleControlEvent : IBufferElementData
    {
        public enum Type
        {
            ShiftUp,
            ShiftDown,
            StartEngine,
            StopEngine
        }

        public Type EventType;

        public VehicleControlEvent(Type eventType)
        {
            EventType = eventType;
        }
    }
}
