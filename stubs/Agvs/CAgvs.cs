using PluginInterface;
using System.Collections.Concurrent;

namespace Agvs
{
    /// <summary>
    /// Stand-in for the AGVS, the server that commands the AGVs, which is not rebuilt here. It only
    /// keeps the dispatch mode of each registered carrier (0 at first).
    /// </summary>
    public sealed class CAgvs
    {
        private static CAgvs m_instance = null;

        public static CAgvs Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new CAgvs();
                }
                return m_instance;
            }
        }

        // Dispatch mode of each registered carrier, by carrier index
        private ConcurrentDictionary<int, int> m_DispatchModes = new ConcurrentDictionary<int, int>();

        private CAgvs()
        {

        }

        public void RegisterCarrier(ICarrier carrier)
        {
            m_DispatchModes[carrier.Index] = 0;
        }

        public int GetDispatchMode(int carrierIndex)
        {
            int mode;
            m_DispatchModes.TryGetValue(carrierIndex, out mode);
            return mode;
        }

        /// <summary>
        /// Returns false with status -1 for a carrier that is not registered.
        /// </summary>
        public bool SetDispatchMode(int carrierIndex, int mode, ref int status)
        {
            if (!m_DispatchModes.ContainsKey(carrierIndex))
            {
                status = -1;
                return false;
            }
            m_DispatchModes[carrierIndex] = mode;
            status = 0;
            return true;
        }
    }
}
