/*
 * Single shared registry of in-memory task books keyed by TaskID, held in a ConcurrentDictionary
 * that tolerates concurrent reads and writes. The tests and example add books here directly and
 * expect handlers to remove them.
 */
using Pms.Common.TaskDBInterface;
using System.Collections.Concurrent;

namespace ProjectManagingSystem
{
    /// <summary>
    /// 任务引擎在内存中的任务簿，按TaskID存放
    /// </summary>
    public sealed class CTaskManagement
    {
        private static CTaskManagement m_instance = null;

        public static CTaskManagement Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new CTaskManagement();
                }
                return m_instance;
            }
        }

        public ConcurrentDictionary<string, CTaskBook> m_TaskBookCDic = new ConcurrentDictionary<string, CTaskBook>();

        private CTaskManagement()
        {

        }
    }
}
