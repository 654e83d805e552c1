/*
 * Converts an amount in a TimeUnit into whole seconds, returning null for a missing amount or an
 * unmatched unit.
 */
using System;

namespace TALDAREN.Framework.DataPipline.Models
{
    public static class TimeUnitEX
    {
        public static int? ToSeconds(this TimeUnit unit, int? value)
        {
            if (!value.HasValue)
            {
                return null;
            }
            // For example, 2 with 时 is FromHours(2), or 7200 seconds. 月 counts 30 days and 年
            // counts 365, so 1 with 年 gives 31,536,000.
            return unit switch
            {
                TimeUnit.秒 => (int)TimeSpan.FromSeconds(value.Value).TotalSeconds,
                TimeUnit.分 => (int)TimeSpan.FromMinutes(value.Value).TotalSeconds,
                TimeUnit.时 => (int)TimeSpan.FromHours(value.Value).TotalSeconds,
                TimeUnit.日 => (int)TimeSpan.FromDays(value.Value).TotalSeconds,
                TimeUnit.月 => (int)TimeSpan.FromDays(value.Value * 30).TotalSeconds,
                TimeUnit.年 => (int)TimeSpan.FromDays(value.Value * 365).TotalSeconds,
                _ => null,
            };
        }
    }
}
