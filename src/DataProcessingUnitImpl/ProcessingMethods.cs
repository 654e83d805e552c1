/*
 * Implements spreadsheet-style formula functions (dates, logic, arithmetic, text) as public
 * instance methods that take loosely typed arguments, plus GetInfos, which lists those methods by
 * reflection. Arguments are coerced by two helpers: ChangeType wraps Convert.ChangeType and
 * renders a DateTime as yyyy-MM-dd HH:mm:ss when a string is wanted, and ToDateTime accepts only
 * DateTime values or strings that DateTime.Parse can read. Numeric aggregates keep only the
 * arguments boxed as decimal, so other numeric types are skipped rather than converted.
 * NETWORKDAYS and WORKDAY both end in BusinessDaysUntil, which counts Monday-to-Friday dates and
 * subtracts listed holidays.
 */
using TALDAREN.Framework.DataPipline.Models;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;

/// <summary>
/// 处理方法
/// </summary>
public class ProcessingMethods
{
    #region Helpers

    private static T ChangeType<T>(object input)
    {
        //特殊处理目标值T为string类型值input为：DateTime类型时，字符串化格式为：yyyy-MM-dd HH:mm:ss
        if (typeof(T) == typeof(string) && input is DateTime dateTimeInput)
        {
            input = dateTimeInput.ToString("yyyy-MM-dd HH:mm:ss");
        }

        // Convert.ChangeType uses the current culture. When converting a decimal to int it rounds
        // to the nearest integer with ties to even, so a length or date part of 2.5 becomes 2 and
        // 3.5 becomes 4. Inputs that are not IConvertible throw InvalidCastException.
        return (T)Convert.ChangeType(input, typeof(T));
    }

    private T[] GetTypeValue<T>(object[] values)
    {
        // Keeps only elements whose runtime type is T, so with T = decimal a boxed int 5 or the
        // string "5" is dropped rather than converted; null entries are dropped too.
        return values.Where(x => x != null && x is T).Select(x => (T)x).ToArray();
    }

    #endregion Helpers


    #region Static

    /// <summary>
    /// Lists each public instance method declared on this class, which leaves out the static
    /// GetInfos, the private helpers and the methods inherited from object. Descriptions come from
    /// a Description attribute on the method or parameter, or are empty when there is none.
    /// </summary>
    public static ProcessintMethodInfo[] GetInfos()
    {
        return typeof(ProcessingMethods).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Select(x => new ProcessintMethodInfo()
            {
                Name = x.Name,
                Descript = x.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                Paramters = x.GetParameters().Select(q => new ProcessintParamterInfo()
                {
                    Name = q.Name ?? string.Empty,
                    Descript = q.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty
                }).ToList()

            }).ToArray();
    }
    #endregion


    #region 时间函数

    /// <summary>
    /// date函数：返回指定日期和时间的Date值如DATE(2022-12-1)
    /// </summary>
    /// <param name="year">年，设置为 0 和 9999 之间的整数，或 0 到 99 之间的数字。</param>
    /// <param name="month">月，设置为1-12的整数 或 任何代表 1 至 12 间月份值的数字表达式。</param>
    /// <param name="day">日，设置为1至31的整数以及 任何代表 1 至 31 间日值的数字表达式。</param>
    /// <returns></returns>
    public DateTime DATE(object year, object month, object day)
    {
        // Each part goes through ChangeType<int>, so 2022.0m is accepted; combinations the
        // DateTime constructor rejects, such as month 13 or 30 February, throw
        // ArgumentOutOfRangeException.
        return new DateTime(ChangeType<int>(year), ChangeType<int>(month), ChangeType<int>(day));
    }

    /// <summary>
    /// 两个日期相差的天数、月数或年数
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <param name="unit">Y M D h m s</param>
    /// <returns></returns>
    public int DATEDIF(object a, object b, object unit)
    {
        var dateA = ToDateTime(a);
        //特别注意：由于秒匹配问题，此改为比较前0.5秒，以实现四舍五入来实现效果，因此日期区间在计算时为前闭后开 
        var dateB = ToDateTime(b).AddSeconds(0.5);

        switch (unit?.ToString())
        {
            case "Y":
                // Reuses the month count on the original arguments and divides with integer
                // division, so 23 months gives 1 year.
                return DATEDIF(a, b, "M") / 12;
            case "M":
                // Takes the calendar month difference, then one less if adding it to dateA
                // overshoots dateB. 2022-01-15 to 2022-02-10 gives 0, because 2022-02-15 is later
                // than 2022-02-10. 2022-01-31 to 2022-02-28 stays 1, because AddMonths clamps to
                // 28 February.
                var months = (dateB.Year - dateA.Year) * 12 + dateB.Month - dateA.Month;
                return dateA.AddMonths(months) > dateB ? months - 1 : months;
            case "D":
                // Counts whole units, floored: 2022-01-01 12:00 to 2022-01-03 11:00 is about 1.96
                // days and gives 1. For negative spans Floor moves away from zero, so -0.5 days
                // gives -1.
                return (int)Math.Floor((dateB - dateA).TotalDays);
            case "h":
                return (int)Math.Floor((dateB - dateA).TotalHours);
            case "m":
                return (int)Math.Floor((dateB - dateA).TotalMinutes);
            case "s":
                return (int)Math.Floor((dateB - dateA).TotalSeconds);
            default:
                // Any other unit, including a null one, throws.
                throw new NotSupportedException(unit?.ToString());
        }
    }

    /// <summary>
    /// day函数：年份日期对该日期之日的天数，返回的范围是从 1 到 31 的整数。日期应用双引号括起。
    /// </summary>
    /// <param name="a"></param>
    /// <returns></returns>
    public int DAY(object a)
    {
        return ToDateTime(a).Day;
    }

    /// <summary>
    /// days函数：返回两个日期之间的天数，如果大于开始日期返回负数
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public int DAYS(object a, object b)
    {
        // Takes a minus b and rounds up: a = 2022-01-03 06:00 and b = 2022-01-01 is 2.25 days and
        // returns 3, while the reverse order is -2.25 and returns -2.
        return (int)Math.Ceiling((ToDateTime(a) - ToDateTime(b)).TotalDays);
    }
    public int YEAR(object a)
    {
        return ToDateTime(a).Year;
    }

    public int HOUR(object a)
    {
        return ToDateTime(a).Hour;
    }
    public int MINUTE(object a)
    {
        return ToDateTime(a).Minute;
    }
    public int MONTH(object a)
    {
        return ToDateTime(a).Month;
    }
    public int SECOND(object a)
    {
        return ToDateTime(a).Second;
    }

    /// <summary>
    /// NETWORKDAYS函数,返回工作日天数，第三个参数是节假日日期【开始日期，结束日期，节假日数组】
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <param name="jiejiari"></param>
    /// <returns></returns>
    public int NETWORKDAYS(object a, object b, System.Collections.IEnumerable jiejiari)
    {
        // A null holiday list means no holidays, and each entry must itself be a DateTime or a
        // parsable string. BusinessDaysUntil throws ArgumentException when the start date is after
        // the end date.
        DateTime dateTimeStart = ToDateTime(a);
        DateTime dateTimeEnd = ToDateTime(b);

        List<DateTime> dtList = new List<DateTime>();
        if (jiejiari != null)
        {
            foreach (var item in jiejiari)
            {
                dtList.Add(ToDateTime(item));
            }
        }
        return BusinessDaysUntil(dateTimeStart, dateTimeEnd, dtList);

    }

    /// <summary>
    /// now函数：返回当前的日期和时间.
    /// </summary>
    /// <returns></returns>
    public DateTime NOW()
    {
        return DateTime.Now;
    }


    /// <summary>
    /// today返回当前的日期
    /// </summary>
    /// <returns></returns>
    public DateTime TODAY()
    {
        var now = DateTime.Now;
        return new DateTime(now.Year, now.Month, now.Day);
    }

    /// <summary>
    /// weekday函数：返回对应于某个日期的一周中的第几天
    /// </summary>
    /// <param name="a"></param>
    /// <param name="returnType"></param>
    /// <returns></returns>
    public int WEEKDAY(object a, object returnType)
    {
        // Maps DayOfWeek (Sunday 0 to Saturday 6) to the numbering chosen by returnType: 1 gives
        // Sunday 1 to Saturday 7, 2 gives Monday 1 to Sunday 7, and 3 gives Monday 0 to Sunday 6.
        var returnTypeValue = ChangeType<int>(returnType);
        int dayOfWeek = (int)ToDateTime(a).DayOfWeek;

        if (returnTypeValue == 1)
        {
            return dayOfWeek + 1;
        }
        else if (returnTypeValue == 2)
        {
            var x = dayOfWeek;
            if (x == 0)
            {
                x = 7;
            }
            return x;
        }
        else if (returnTypeValue == 3)
        {
            var x = dayOfWeek - 1;
            if (x == -1)
            {
                x = 6;
            }
            return x;
        }
        else if (returnTypeValue >= 11 && returnTypeValue <= 17)
        {
            // Values 11 to 17 choose which day counts as 1, starting with Monday for 11. For 12,
            // Tuesday (2 - 1) is 1, Monday (1 - 1 = 0) wraps to 7 and Sunday (-1) wraps to 6.
            var x = returnTypeValue - 11;

            var xx = dayOfWeek - x;
            if (xx <= 0)
            {
                xx = 7 + xx;
            }
            return xx;
        }
        else
        {
            throw new NotSupportedException(returnTypeValue.ToString());
        }
    }

    /// <summary>
    /// weeknum函数：返回一个代表“周”的数字，它是1到53之间的整数，表示所示日期所在的周在一年中的位置
    /// </summary>
    /// <param name="a"></param>
    /// <param name="offset"></param>
    /// <returns></returns>
    public int WEEKNUM(object a, object offset)
    {
        var offsetValue = ChangeType<int>(offset);
        var dateTime = ToDateTime(a);
        // Offset 1 makes Sunday the first day of the week and 2 makes it Monday. Under
        // CalendarWeekRule.FirstDay the week holding 1 January is week 1, and the current
        // culture's calendar is used. An offset outside 1 to 7 gives an undefined DayOfWeek, which
        // GetWeekOfYear rejects.
        return CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(dateTime, CalendarWeekRule.FirstDay, (DayOfWeek)(offsetValue - 1));
    }

    /// <summary>
    /// WORKDAY函数,返回开始日期至其后num天之间的工作日天数，第3个参数为要排除的节假日的一个可选范围。【开始日期，天数，节假日数组】
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <param name="jiejiari"></param>
    /// <returns></returns>
    public int WORKDAY(object a, object b, System.Collections.IEnumerable jiejiari)
    {
        DateTime dateTime = ToDateTime(a);
        // Counts inclusively from a to a plus b days: Monday 2022-01-03 with b = 4 ends on Friday
        // 2022-01-07 and returns 5. A negative b puts the end before the start, which
        // BusinessDaysUntil rejects.
        DateTime dateTimeAdd = dateTime.AddDays(ChangeType<int>(b));
        return this.NETWORKDAYS(a, dateTimeAdd, jiejiari);
    }

    #endregion

    #region 辅助函数

    private static DateTime ToDateTime(object input)
    {
        if (input is DateTime dateTime)
        {
            return dateTime;
        }
        else if (input is string str)
        {
            // DateTime.Parse follows the current culture, so the accepted string formats depend on
            // it; null and every other type reach the InvalidCastException.
            return DateTime.Parse(str);
        }
        else
        {
            throw new InvalidCastException($"Can't cast {input} to {typeof(DateTime)}");
        }
    }

    private static int BusinessDaysUntil(DateTime firstDay, DateTime lastDay, IEnumerable<DateTime> bankHolidays)
    {
        // Time parts are dropped so both ends count as whole days.
        firstDay = firstDay.Date;
        lastDay = lastDay.Date;
        if (firstDay > lastDay)
            throw new ArgumentException("Incorrect last day " + lastDay);

        TimeSpan span = lastDay - firstDay;
        // Starts from the inclusive day count; each full seven-day block holds exactly two weekend
        // days, which are taken off after the leftover days are handled.
        int businessDays = span.Days + 1;
        int fullWeekCount = businessDays / 7;

        if (businessDays > fullWeekCount * 7)
        {
            // For the leftover days, numbers weekdays Monday 1 to Sunday 7 and moves the end a
            // week ahead when the run wraps past Sunday. A run starting Monday to Saturday that
            // reaches 7 covers both weekend days, and one that reaches 6 covers only Saturday; a
            // run starting on Sunday loses only that Sunday. Example: Friday 2022-01-07 to Monday
            // 2022-01-10 is 4 days, first 5 and last 1 + 7 = 8, so 2 are removed and 2 remain.
            int firstDayOfWeek = firstDay.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)firstDay.DayOfWeek;
            int lastDayOfWeek = lastDay.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)lastDay.DayOfWeek;
            if (lastDayOfWeek < firstDayOfWeek)
                lastDayOfWeek += 7;
            if (firstDayOfWeek <= 6)
            {
                if (lastDayOfWeek >= 7)
                    businessDays -= 2;
                else if (lastDayOfWeek >= 6)
                    businessDays--;
            }
            else if (firstDayOfWeek <= 7 && lastDayOfWeek >= 7)
                businessDays--;
        }

        businessDays -= fullWeekCount + fullWeekCount;

        // Each holiday entry whose date falls inside the range subtracts one, whether or not it
        // falls on a weekend or repeats another entry.
        foreach (DateTime bankHoliday in bankHolidays)
        {
            DateTime bh = bankHoliday.Date;
            if (firstDay <= bh && bh <= lastDay)
                --businessDays;
        }

        return businessDays;
    }

    #endregion


    #region 逻辑运算

    public object IF(bool value, object trueValue, object falseValue)
    {
        // Only false selects falseValue; both values are returned as given.
        if (value is false)
        {
            return falseValue;
        }
        else
        {
            return trueValue;
        }
    }

    public bool TRUE()
    {
        return true;
    }
    public bool FALSE()
    {
        return false;
    }

    public bool AND(params bool[] values)
    {
        // With no arguments AND returns true, while OR returns false.
        return values.All(x => x);
    }

    public bool OR(params bool[] values)
    {
        return values.Any(x => x);
    }

    public bool NOT(bool value)
    {
        return value is false;
    }

    #endregion

    #region 数学运算

    public decimal ABS(decimal value)
    {
        return Math.Abs(value);
    }

    public decimal RAND()
    {
        // Random.Next excludes its upper bound, so the result runs from 0 to 0.999999999 in steps
        // of 0.000000001.
        return (decimal)new Random().Next(0, 1000000000) / 1000000000;
    }

    public decimal RANDBETWEEN(decimal min, decimal max)
    {
        // Decimal.ToInt64 truncates toward zero, so 1.9 becomes 1, and the + 1 makes max
        // inclusive. NextInt64 throws when min is greater than max + 1.
        long minValue = Decimal.ToInt64(min);
        long maxValue = Decimal.ToInt64(max);
        return new Random().NextInt64(minValue, maxValue + 1);
    }

    public decimal ROUND(decimal value, decimal digits)
    {
        // Midpoints go away from zero: 2.345 at 2 digits gives 2.35 and -2.345 gives -2.35.
        return Round(value, digits, MidpointRounding.AwayFromZero);
    }

    public decimal ROUNDUP(decimal value, decimal digits)
    {
        // Any discarded nonzero digit pushes the value away from zero: 2.341 gives 2.35 and -2.341
        // gives -2.35.
        return Round(value, digits, value < 0 ? MidpointRounding.ToNegativeInfinity : MidpointRounding.ToPositiveInfinity);
    }

    public decimal ROUNDDOWN(decimal value, decimal digits)
    {
        // Truncates toward zero: 2.349 gives 2.34.
        return Round(value, digits, MidpointRounding.ToZero);
    }

    public decimal SUM(params object[] values)
    {
        // For example, {1.5m, 2m, "3", null} sums to 3.5.
        var decimalValues = GetTypeValue<decimal>(values);
        decimal sum = 0;
        foreach (var value in decimalValues)
        {
            sum += value;
        }

        return sum;
    }

    public decimal COUNT(params object[] values)
    {
        // Counts only decimal arguments, whereas COUNTA counts every non-null argument of any
        // type.
        return GetTypeValue<decimal>(values).Length;
    }

    public decimal COUNTA(params object[] values)
    {
        return values.Where(x => x != null).ToArray().Length;
    }

    public decimal AVERAGE(params object[] values)
    {
        var sum = SUM(values);
        var count = COUNT(values);
        // With no decimal arguments the count is 0 and decimal division throws
        // DivideByZeroException.
        return sum / count;
    }

    public decimal MAX(params object[] values)
    {
        // With no decimal arguments, MAX and MIN return 0 through FirstOrDefault.
        return this.GetTypeValue<decimal>(values).OrderByDescending(x => x).FirstOrDefault();
    }

    public decimal MIN(params object[] values)
    {
        return this.GetTypeValue<decimal>(values).OrderBy(x => x).FirstOrDefault();
    }

    public decimal MEDIAN(params object[] values)
    {
        var collection = this.GetTypeValue<decimal>(values).OrderBy(x => x).ToArray();
        // Sorting {1, 5, 3, 8} gives 1, 3, 5, 8, so the median is (3 + 5) / 2 = 4. An empty set
        // also takes this branch and reads index -1, throwing IndexOutOfRangeException.
        if (collection.Length % 2 == 0)
        {
            return (collection[collection.Length / 2 - 1] + collection[collection.Length / 2]) / 2;
        }
        else
        {
            return collection[collection.Length / 2];
        }
    }

    private decimal Round(decimal value, decimal digits, MidpointRounding mode)
    {
        // The cast truncates digits, and Math.Round throws ArgumentOutOfRangeException when the
        // result lies outside 0 to 28.
        return Math.Round(value, (int)digits, mode);
    }

    #endregion

    #region 文本函数 

    /// <summary>
    /// CHAR函数【大小写敏感】：返回一个ASCII码字符以数值代码【1-255】返回。
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public string CHAR(object input)
    {
        int source = ChangeType<int>(input);
        if (source < 1 || source > 255)
        {
            throw new ArgumentException("输入值必须介于 1 到 255 之间的数字");
        }
        var bytes = new byte[] { Convert.ToByte(source) };
        // Latin-1 maps each byte to the code point with the same number, so 65 gives "A" and every
        // value from 1 to 255 gives exactly one character.
        return System.Text.Encoding.Latin1.GetString(bytes);
    }
    public string CONCATENATE(params object[] inputs)
    {
        // Null arguments convert to null, which string.Join writes as nothing; DateTime values
        // appear as yyyy-MM-dd HH:mm:ss.
        var stringValues = inputs.Select(x => ChangeType<string>(x));
        return string.Join(null, stringValues);
    }

    public string LEFT(object input, decimal length)
    {
        string source = ChangeType<string>(input);
        // The length is clamped to the string length, so LEFT("abc", 10) returns "abc"; a negative
        // length makes Substring throw.
        int length2 = Math.Min(ChangeType<int>(length), source.Length);
        return source.Substring(0, length2);
    }

    public decimal LEN(object input)
    {
        string value = ChangeType<string>(input);
        // Counts UTF-16 code units.
        return value.Length;
    }
    public string LOWER(object input)
    {
        // ToLower here and ToUpper in UPPER use the current culture.
        return ChangeType<string>(input).ToLower();
    }
    public string MID(object input, decimal startIndex, decimal length)
    {
        string value = ChangeType<string>(input);
        // The start is 1-based and the length is clamped to what remains: MID("abcdef", 3, 10)
        // starts at index 2 with length 4 and returns "cdef".
        int startIndex2 = ChangeType<int>(startIndex) - 1;
        int length2 = Math.Min(ChangeType<int>(length), value.Length - startIndex2);
        return value.Substring(startIndex2, length2);
    }

    public string REPLACE(object input, decimal startIndex, decimal length, object newText)
    {
        string source = ChangeType<string>(input);
        int startIndex2 = ChangeType<int>(startIndex) - 1;
        int length2 = ChangeType<int>(length);
        string newText2 = ChangeType<string>(newText);

        // Keeps the text before the 1-based start, inserts newText, then appends whatever lies
        // after start + length: REPLACE("abcdef", 2, 3, "X") gives "a" + "X" + "ef" = "aXef". A
        // start beyond length + 1 makes Substring throw.
        string startStr = source.Substring(0, startIndex2);

        int stepCount = startIndex2 + length2;

        string endStr = string.Empty;
        if (source.Length > stepCount)
        {
            endStr = source.Substring(stepCount, source.Length - stepCount);
        }
        return startStr + newText2 + endStr;
    }

    public string RIGHT(object input, decimal length)
    {
        string source = ChangeType<string>(input);
        int length2 = Math.Min(ChangeType<int>(length), source.Length);
        // Takes the last characters, clamped as in LEFT: RIGHT("abc", 2) gives "bc".
        return source.Substring(source.Length - length2, length2);
    }

    /// <summary>
    /// text 函数：将数字转换为文本
    /// </summary>
    /// <param name="input"></param>
    /// <param name="format">#、0、Y、M、D、h、m、s</param>
    /// <returns></returns>
    public string TEXT(object input, string format)
    {
        // DateTime and decimal values are formatted with format in the current culture. Strings
        // are first parsed as dates, so a non-date string throws FormatException. Other values
        // fall back to ToString, and null gives an empty string.
        if (input is DateTime date)
        {
            return date.ToString(format);
        }
        else if (input is decimal dec)
        {
            return dec.ToString(format);
        }
        else if (input is string str)
        {

            return DateTime.Parse(str).ToString(format);
        }
        else
        {
            return input?.ToString() ?? string.Empty;
        }
    }
    public DateTime TODATE(object input)
    {
        // A DateTime argument passes through the yyyy-MM-dd HH:mm:ss text from ChangeType, so
        // fractions of a second are lost.
        return DateTime.Parse(ChangeType<string>(input));
    }


    public string TRIM(object input)
    {
        return ChangeType<string>(input).Trim();
    }

    public string UPPER(object input)
    {
        return ChangeType<string>(input).ToUpper();
    }

    #endregion
}
