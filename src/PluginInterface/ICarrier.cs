/*
 * Read-only view of a vehicle: its index and logic variables.
 */
namespace PluginInterface
{
    /// <summary>
    /// AGVS中的小车
    /// </summary>
    public interface ICarrier
    {
        int Index { get; }
        int[] LogicVariables { get; }
    }
}
