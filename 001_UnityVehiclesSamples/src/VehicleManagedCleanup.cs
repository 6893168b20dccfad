using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// The vehicle's managed objects, kept past the vehicle so that they are destroyed with it
    /// </summary>
    public class VehicleManagedCleanup : ICleanupComponentData
    {
        public VehicleManagedReferences ManagedReferences;
        public List<GameObject> SkidmarkGenerators = new List<GameObject>();
    }
}
