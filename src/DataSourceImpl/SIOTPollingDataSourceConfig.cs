/*
 * Holds the polling source's schedule (unit, interval and effective start time), the target table
 * metadata, an optional trigger expression and the aggregate-table flag. The type name is the
 * handler class name with its trailing "DataSource" removed.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Models.Metadata;
using System;

namespace TALDAREN.Framework.DataPipline.DataSourceImpl
{
    public class SIOTPollingDataSourceConfig : IDataSourceConfig
    {
        public string ID { get; set; }
        public string Type => nameof(SIOTPollingDataSource)[..^10];
        public Type HandlerType => typeof(SIOTPollingDataSource);

        public void Check()
        {
        }

        public TimeUnit FrequencyUnit
        {
            get; set;
        }

        public int FrequencyValue
        {
            get; set;
        }

        /// <summary>
        /// 元数据定义,目标表的定义
        /// </summary>
        public SIOTMetadataInfo MetadataInfo { get; set; }

        public DateTime EffectiveDateTime { get; set; }
        public bool HasExpression
        {
            get
            {
                // A null or whitespace-only expression counts as none, so the source then
                // publishes on every tick.
                return !string.IsNullOrWhiteSpace(Expression);
            }
        }

        public string Expression { get; set; }
        public bool IsAggregateTable { get; set; }

        public SIOTPollingDataSourceConfig(string id, TimeUnit frequencyUnit, int frequencyValue, SIOTMetadataInfo metadataInfo, DateTime effectiveDateTime, bool isAggregateTable, string? expression = null)
        {
            ID = id;
            FrequencyUnit = frequencyUnit;
            FrequencyValue = frequencyValue;
            // Metadata is required; the other arguments are stored as given, and the expression
            // may be null.
            MetadataInfo = metadataInfo ?? throw new ArgumentNullException(nameof(metadataInfo));
            EffectiveDateTime = effectiveDateTime;
            Expression = expression;
            IsAggregateTable = isAggregateTable;
        }
    }
}
