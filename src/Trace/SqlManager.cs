namespace QWPlatform.OraNoClientDataAccess.Trace
{
    /// <summary>
    /// SQL执行设置
    /// </summary>
    public static class SqlManager
    {
        /// <summary>
        /// 命令执行超时(秒),每个命令都使用
        /// </summary>
        public static int ExeCommandTimeout { get; set; } = 30;
    }
}
