using PluginInterface;

namespace Agvs
{
    /// <summary>
    /// Stand-in: a carrier of the AGVS stand-in (CAgvs), no real vehicle behind it.
    /// </summary>
    public class CCarrier : ICarrier
    {
        public int Index { get; set; }
        public int[] LogicVariables { get; set; }
    }
}
