/*
 * Tests the listening, lite listening and polling data sources. Each source is wired straight to a
 * pool, and the pool's table announcements are read from an inbox. Table builds metadata whose
 * field names are the tag names prefixed with "f", so the value of tag T arrives as "fT". The
 * static due-time arithmetic shared by both timed sources is checked, along with the conversions
 * of time units and field types.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Const;
using TALDAREN.Framework.DataPipline.DataSourceImpl;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Models.Metadata;

namespace TALDAREN.Framework.DataPipline.Tests;

public class SourceTests
{
    private static SIOTMetadataInfo Table(string id, params string[] tags) =>
        new() { ID = id, MetadataFieldInfos = tags.Select(p => new SIOTMetadataFieldInfo { Name = "f" + p, VariableName = p }).ToList() };

    /// <summary>
    /// 启动 数据源 → 数据池 管道，返回数据池宣告的收件箱
    /// </summary>
    private static TestHost.Inbox Start(TestHost host, IDataSourceConfig config, string table) => host.StartToTable(host.Source(config).ToPool(), table);

    /// <summary>
    /// Frequency defaults to null, and with no frequency there is no resend timer.
    /// </summary>
    private static SIOTListeningDataSourceConfig Listening(string id, string expression, ConditionDetail detail, bool isListenToTableVariable, int? frequency = null) =>
        new(id, Table(id, "T"), expression, detail, frequency, TimeUnit.秒, true, isListenToTableVariable);

    [Fact]
    public void ListeningSourcePublishesByConditionDetail()
    {
        using var host = new TestHost("T");
        var rising = Start(host, Listening("rising", "T > 5", ConditionDetail.变真, false), "rising");
        var falling = Start(host, Listening("falling", "T > 5", ConditionDetail.变假, false), "falling");
        var changed = Start(host, Listening("changed", "T > 5", ConditionDetail.变化, false), "changed");

        // Against T > 5 the six values give false, true, true, false, true, false. 变真 fires on 9
        // and 8, 变假 on 2 and 3, and 变化 on all four flips. The first value 1 sends nothing, and 7
        // sends nothing because the condition stays true.
        foreach (var value in new[] { 1m, 9m, 7m, 2m, 8m, 3m })
        {
            host.Write("T", value);
        }

        Assert.Equal(new object?[] { 9m, 8m }, new[] { rising.Next(), rising.Next() }.Select(p => p?["fT"]));
        Assert.Equal(new object?[] { 2m, 3m }, new[] { falling.Next(), falling.Next() }.Select(p => p?["fT"]));
        var changes = Enumerable.Range(0, 4).Select(_ => changed.Next()).ToList();
        Assert.Equal(new object?[] { 9m, 2m, 8m, 3m }, changes.Select(p => p?["fT"]));
        Assert.All(changes, p => Assert.Equal("T", p?[SIOTListeningDataSource.ChangedTagName]));
    }

    [Fact]
    public void ListeningSourceFollowsTableVariablesOrTheGivenListenTags()
    {
        using var host = new TestHost("T", "U");
        // The table holds only T, so this source reacts to the writes of T: 1 and 9.
        var every = Start(host, Listening("every", "", ConditionDetail.Unknow, true), "every");
        // With ConditionDetail.Unknow, the expression acts as a gate: only changes made while T >
        // 5 are sent, which is just 9.
        var gated = Start(host, Listening("gated", "T > 5", ConditionDetail.Unknow, true), "gated");
        var given = Listening("given", "", ConditionDetail.Unknow, true);
        given.ListenTags = new[] { "U" };
        // ListenTags replaces the table variables as triggers. The message reacts to U but carries
        // the table's current T value, 9.
        var byTags = Start(host, given, "given");
        var givenGated = Listening("givenGated", "U > 5", ConditionDetail.Unknow, true);
        givenGated.ListenTags = new[] { "U" };
        // U = 2 fails the gate and U = 7 passes it, so exactly one message comes through.
        var gatedByTags = Start(host, givenGated, "givenGated");
        var unfilled = Listening("unfilled", "", ConditionDetail.Unknow, true);
        unfilled.IsFillMetadataVariableValue = false;
        // Without filling, the message holds only the name of the changed tag.
        var withoutValues = Start(host, unfilled, "unfilled");

        host.Write("T", 1m);
        host.Write("T", 9m);
        host.Write("U", 2m);
        host.Write("U", 7m);

        Assert.Equal(new object?[] { 1m, 9m }, new[] { every.Next(), every.Next() }.Select(p => p?["fT"]));
        Assert.Equal(9m, gated.Next()?["fT"]);
        var data = byTags.Next();
        Assert.Equal("U", data?[SIOTListeningDataSource.ChangedTagName]);
        Assert.Equal(9m, data?["fT"]);
        Assert.Equal("U", gatedByTags.Next()?[SIOTListeningDataSource.ChangedTagName]);
        Assert.Null(gatedByTags.Next(0.5));
        Assert.Equal(new[] { SIOTListeningDataSource.ChangedTagName }, withoutValues.Next()?.Keys);
    }

    [Fact]
    public void ListeningSourceResendsEachPeriodWhileTheConditionHolds()
    {
        using var host = new TestHost("T");
        // Frequency 1 with seconds resends every second while T > 5 holds. The first message comes
        // from the change and names the tag; resends carry the values but no changed-tag name.
        var inbox = Start(host, Listening("resend", "T > 5", ConditionDetail.变真, false, 1), "resend");
        host.Write("T", 1m);
        host.Write("T", 9m);

        Assert.Equal("T", inbox.Next()?[SIOTListeningDataSource.ChangedTagName]);
        var resent = inbox.Next();
        Assert.Equal(9m, resent?["fT"]);
        Assert.False(resent?.ContainsKey(SIOTListeningDataSource.ChangedTagName));
    }

    [Fact]
    public void LiteSourceAnnouncesTheFirstKnownTagThenEachChange()
    {
        using var host = new TestHost("A", "B", "C");
        // "Missing" does not exist, so the first message names A even though A was never written.
        // After that, B's write is sent; C is not listed and is ignored.
        var inbox = Start(host, new SIOTListeningLiteDataSourceConfig("lite", new[] { "Missing", "A", "B" }), "lite");
        host.Write("C", 1);
        host.Write("B", 1);

        Assert.Equal(new object?[] { "A", "B" }, new[] { inbox.Next(), inbox.Next() }.Select(p => p?[SIOTListeningDataSource.ChangedTagName]));
    }

    [Fact]
    public void PollingSourceSendsTagValuesEachPeriodUnlessGated()
    {
        using var host = new TestHost("T");
        // Writing T before the sources start means the first polls already read 3.
        host.Write("T", 3m);
        var plain = Start(host, new SIOTPollingDataSourceConfig("plain", TimeUnit.秒, 1, Table("plain", "T"), DateTime.Now, false), "plain");
        var gated = Start(host, new SIOTPollingDataSourceConfig("gated", TimeUnit.秒, 1, Table("gated", "T"), DateTime.Now, false, "T > 5"), "gated");
        var aggregate = Start(host, new SIOTPollingDataSourceConfig("aggregate", TimeUnit.秒, 1, Table("aggregate", "T"), DateTime.Now, true), "aggregate");

        Assert.Equal(new object?[] { 3m, 3m }, new[] { plain.Next(), plain.Next() }.Select(p => p?["fT"]));
        host.Write("T", 9m);
        // The gated poll sends nothing until T rises above 5.
        Assert.Equal(9m, gated.Next()?["fT"]);
        // The aggregate poll delivers an empty message.
        Assert.Empty(aggregate.Next()!);
    }

    [Fact]
    public void DueTimeFollowsTheUnitFromTheEffectiveTime()
    {
        // Worked cases from 10:30:20 on March 15 with effective time January 1. The next year and
        // month boundaries are 2025-01-01 and 2024-04-01. For seven-day steps, March 18 is day 77
        // = 7 × 11. The next hour is 11:00, 29:40 away, and the next minute 40 s away. For
        // five-second steps, :20 lies exactly on a step, so the next one is 5 s away rather than
        // zero. An effective time one hour ahead is itself the due time.
        var now = new DateTime(2024, 3, 15, 10, 30, 20);
        var start = new DateTime(2024, 1, 1);
        var max = TimeSpan.FromMilliseconds(0xfffffffe);
        var cases = new (int? Interval, TimeUnit? Unit, DateTime Effective, TimeSpan? Due)[]
        {
            (1, TimeUnit.年, start, new DateTime(2025, 1, 1) - now),
            (1, TimeUnit.月, start, new DateTime(2024, 4, 1) - now),
            (7, TimeUnit.日, start, new DateTime(2024, 3, 18) - now),
            (1, TimeUnit.时, start, TimeSpan.FromSeconds(29 * 60 + 40)),
            (1, TimeUnit.分, start, TimeSpan.FromSeconds(40)),
            (5, TimeUnit.秒, start, TimeSpan.FromSeconds(5)),
            (1, TimeUnit.日, now.AddHours(1), TimeSpan.FromHours(1)),
            (1, TimeUnit.Unknow, start, null),
            (null, TimeUnit.日, start, null),
        };
        foreach (var (interval, unit, effective, due) in cases)
        {
            var expected = due is null ? ((TimeSpan, TimeSpan)?)null : (due.Value, max);
            // Both sources return the same due time, with the period always set to max.
            Assert.Equal(expected, SIOTListeningDataSource.GetDueTimeAndPeriod(now, effective, interval, unit));
            Assert.Equal(expected, SIOTPollingDataSource.GetDueTimeAndPeriod(now, effective, interval, unit));
        }

        var tooLong = TimeSpan.FromDays(60);
        var period = TimeSpan.FromDays(60);
        // Sixty days is longer than max (about 49.7 days), so both values are clamped to max and
        // the call returns false.
        Assert.False(SIOTPollingDataSource.TimerTimeSpanAdjustment(ref tooLong, ref period));
        Assert.Equal((max, max), (tooLong, period));
        var shortDue = TimeSpan.FromSeconds(1);
        // A due time within range is left unchanged and the call returns true.
        Assert.True(SIOTListeningDataSource.TimerTimeSpanAdjustment(ref shortDue, ref period));
        Assert.Equal(TimeSpan.FromSeconds(1), shortDue);
    }

    [Fact]
    public void UnitsAndFieldTypesConvert()
    {
        // Counts in seconds for 2 units of each value in enum order. Unknow gives null, a month
        // counts as 30 days and a year as 365.
        Assert.Equal(new int?[] { null, 2, 120, 7200, 172800, 2 * 30 * 86400, 2 * 365 * 86400 },
            Enum.GetValues<TimeUnit>().Select(p => p.ToSeconds(2)));
        Assert.Null(TimeUnit.秒.ToSeconds(null));
        Assert.Equal(new[] { typeof(DateTime?), typeof(string), typeof(decimal?), null }, Enum.GetValues<FieldDataType>().Select(p => p.ToType()));
        // Passing false gives the non-nullable type instead of the nullable one.
        Assert.Equal(new[] { typeof(DateTime), typeof(decimal) }, new[] { FieldDataType.DateTime, FieldDataType.Numeric }.Select(p => p.ToType(false)));
    }
}
