namespace TALDAREN.Framework.DataPipline
{
    /// <summary>
    /// 订阅者委托
    /// </summary>
    /// <param name="event"></param>
    public delegate void SubscriptionRecvHandler(DataPipelineEvent @event);
}
