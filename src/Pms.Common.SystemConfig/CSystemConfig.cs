namespace Pms.Common.SystemConfig
{
    /// <summary>
    /// 系统配置，读自 SystemConfig.xml
    /// </summary>
    public class CSystemConfig
    {
        public bool RestartRecoveryOrder { get; set; }
    }
}
