using Unity.Entities;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// The camera the game is seen through
    /// </summary>
    public struct MainCamera : IComponentData
    {
    }
}
