namespace TALDAREN.Framework.DataPipline.Const
{
    /// <summary>
    /// 管道类型
    /// </summary>
    public class DataPipelineType
    {
        /// <summary>
        /// 报警载体
        /// </summary>
        public const string Alarm = nameof(Alarm);

        /// <summary>
        /// 归档载体
        /// </summary>
        public const string Filing = nameof(Filing);

        /// <summary>
        /// 转聚合服务
        /// </summary>
        public const string Aggregate = nameof(Aggregate);

        /// <summary>
        /// 连接后台载体
        /// </summary>
        public const string Connection = nameof(Connection);

        /// <summary>
        /// Like the other constants, the value is the member name itself, so renaming a member
        /// changes the string it carries.
        /// </summary>
        public const string TrendBusinessLabelData = nameof(TrendBusinessLabelData);


        /// <summary>
        /// 联调管道
        /// </summary>
        public const string Interconnection = nameof(Interconnection);

        /// <summary>
        /// 联调调试管道
        /// </summary>
        public const string InterconnectionDebug = nameof(InterconnectionDebug);
    }

   

}
