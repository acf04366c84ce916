namespace CADHealthMonitor.Core.Fixes
{
    /// <summary>
    /// 一键修复动作分类
    /// </summary>
    public enum FixCategory
    {
        Cleanup,        // 清理临时文件、缓存等
        Reset,          // 重置配置（注册表、配置文件）
        ServiceRestart, // 重启 Windows 服务
        Repair,         // 修复已损坏的文件/配置
    }

    /// <summary>
    /// 修复风险等级
    /// </summary>
    public enum FixRisk
    {
        Safe,           // 无风险，随时执行
        Low,            // 轻微风险，可能丢失一些数据
        Medium,         // 中等风险，需用户确认
        High,           // 高风险，建议备份后操作
    }
}
