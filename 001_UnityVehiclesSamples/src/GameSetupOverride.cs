using Unity.Entities;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// Stops GameSetupSystem, for scenes that set themselves up
    /// </summary>
    public struct GameSetupOverride : IComponentData
    {
    }
}
