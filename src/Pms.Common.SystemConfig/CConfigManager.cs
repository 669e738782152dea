/*
 * Loads the system settings once, on the first read of Instance, by deserializing SystemConfig.xml
 * from the program folder. When that file is absent, the default CSystemConfig is used. Every
 * later caller shares that object, so changing a property changes it for all of them.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Pms.Common.SystemConfig
{
    public sealed class CConfigManager
    {
        private static CConfigManager m_instance = null;

        public static CConfigManager Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new CConfigManager();
                }
                return m_instance;
            }
        }

        public CSystemConfig SystemConfig { get; private set; }

        /// <summary>
        /// 读取程序目录下的 SystemConfig.xml；没有文件时用默认值
        /// </summary>
        private CConfigManager()
        {
            string strPath = Path.Combine(AppContext.BaseDirectory, "SystemConfig.xml");
            if (!File.Exists(strPath))
            {
                // With no file, every setting keeps its type default, so RestartRecoveryOrder is
                // false.
                SystemConfig = new CSystemConfig();
                return;
            }
            using (FileStream stream = File.OpenRead(strPath))
            {
                SystemConfig = (CSystemConfig)new XmlSerializer(typeof(CSystemConfig)).Deserialize(stream);
            }
        }
    }
}
