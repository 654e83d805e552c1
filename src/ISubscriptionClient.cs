using TALDAREN.Framework.DataPipline.Const;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline
{
    /// <summary>
    /// 订阅客户端，用于订阅事件，但仅需提供实现就可以传递到Handler中
    /// </summary>
    public interface ISubscriptionClient
    {
        /// <summary>
        /// 订阅者名字
        /// </summary>
        string SubscriberName { get; }


        /// <summary>
        /// 订阅组名字
        /// </summary>
        string GroupName { get; }
        /// <summary>
        /// 获取监听的Topic
        /// </summary>
        IReadOnlyCollection<string> Topic { get; }

        /// <summary>
        /// 添加订阅Topic
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="handler"></param>
        void AddSubscriptionTopic(string topic, SubscriptionRecvHandler handler);
        /// <summary>
        /// 移除订阅Topic
        /// </summary>
        /// <param name="topic"></param>
        void RemoveSubscriptionTopic(string topic);
    }
}
