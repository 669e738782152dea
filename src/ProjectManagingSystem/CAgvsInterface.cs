/*
 * Forwards dispatch-mode reads and writes to the CAgvs singleton by carrier index. It also appends
 * timestamped lines to TaskDebug.log or Debug.log under Log in the program folder. Both log
 * methods go through AppendLog, whose single static lock keeps one line's directory creation and
 * append together against other threads of the process.
 */
using Agvs;
using PluginInterface;
using System;
using System.IO;
using System.Text;

namespace ProjectManagingSystem
{
    /// <summary>
    /// PMS与AGVS的接口，及调试日志（程序目录下 Log/TaskDebug.log 与 Log/Debug.log）
    /// </summary>
    public sealed class CAgvsInterface
    {
        public enum EDebugLevel
        {
            Debug
        }

        private static readonly object m_LogLock = new object();
        private static CAgvsInterface m_instance = null;

        public static CAgvsInterface Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new CAgvsInterface();
                }
                return m_instance;
            }
        }

        private CAgvsInterface()
        {

        }

        public static void AppendTaskDebug(string strTitle, string strMessage, EDebugLevel level)
        {
            AppendLog("TaskDebug.log", strTitle, strMessage, level);
        }

        public static void AppendDebug(string strType, string strMessage, EDebugLevel level)
        {
            AppendLog("Debug.log", strType, strMessage, level);
        }

        private static void AppendLog(string strFile, string strTitle, string strMessage, EDebugLevel level)
        {
            string strDir = Path.Combine(AppContext.BaseDirectory, "Log");
            // Gives a millisecond timestamp, then e.g. "[Debug] title: message" and a newline; the
            // level prints by its enum name.
            string strLine = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, level, strTitle, strMessage, Environment.NewLine);
            lock (m_LogLock)
            {
                Directory.CreateDirectory(strDir);
                // UTF8Encoding(false) writes no byte order mark.
                File.AppendAllText(Path.Combine(strDir, strFile), strLine, new UTF8Encoding(false));
            }
        }

        public int GetDispatchMode(ICarrier carrier)
        {
            // An index that was never registered reads as mode 0.
            return CAgvs.Instance.GetDispatchMode(carrier.Index);
        }

        public bool SetDispatchMode(int carrierIndex, int mode, ref int status)
        {
            // Returns false and sets status to -1 when the carrier is not registered; otherwise it
            // sets status to 0.
            return CAgvs.Instance.SetDispatchMode(carrierIndex, mode, ref status);
        }
    }
}
