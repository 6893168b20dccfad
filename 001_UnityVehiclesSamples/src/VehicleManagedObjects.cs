using Unity.Entities;
using UnityEngine;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// The vehicle's managed presentation prefab, instantiated once per vehicle by VehicleManagedSystem
    /// </summary>
    public struct VehicleManagedObjects : IComponentData
    {
        public UnityObjectRef<GameObject> ManagedReferences;
    }
}
