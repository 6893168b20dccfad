using Unity.Entities;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// A vehicle the player can pick, by its number key in this order
    /// </summary>
    public struct VehiclePrefab : IBufferElementData
    {
        public Entity Prefab;
    }
}
