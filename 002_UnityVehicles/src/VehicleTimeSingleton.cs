using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// When the vehicles were last simulated, to interpolate their wheels in between
    /// </summary>
    public struct VehicleTimeSingleton : IComponentData
    {
        public double LastPhysicsUpdateTime;
        public float LastPhysicsUpdateDeltaTime;
    }
}
