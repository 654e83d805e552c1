namespace TALDAREN.Framework.DataPipline.Const
{
    /// <summary>
    /// 节点类型
    /// </summary>
    public enum NodeType
    {
        /// <summary>
        /// 数据源节点
        /// </summary>
        DataSource = 1,
        /// <summary>
        /// 数据处理单元节点
        /// </summary>
        DataProcessingUnit = 2,
        /// <summary>
        /// 数据池节点
        /// </summary>
        DataPool = 3
    }
}
