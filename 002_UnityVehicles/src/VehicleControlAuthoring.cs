using UnityEngine;

namespace Unity.Vehicles
{
    /// <summary>
    /// Authoring of the driving controls
    /// </summary>
    public class VehicleControlAuthoring : MonoBehaviour
    {
        /// <summary>
        /// Which powered wheels give the engine its angular velocity
        /// </summary>
        public enum EngineAngularVelocityCalculationType
        {
            Average,
            Maximum,
            Minimum
        }
    }
}
