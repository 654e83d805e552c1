/*
 * Publishing side of the pipeline's messaging: a named sender of DataPipelineEvent objects.
 */
namespace TALDAREN.Framework.DataPipline
{
    /// <summary>
    /// 发布客户端
    /// </summary>
    public interface IPublicationClient
    {
        string PublisherName { get; }
        void Publish(DataPipelineEvent @event);
    }
}
