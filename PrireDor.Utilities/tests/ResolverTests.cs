/*
 * Unit tests for three static helpers, with every outside dependency passed in as a delegate so
 * nothing waits or touches a database. ResolveTransferCallId returns the id of the first
 * connection matching a number, or null. FetchStatisticsWithRetryAsync probes at once and again
 * after each delay until a result is found, otherwise returning the last probe.
 * ResolveDurationMsOrZero falls back to "0" and reports any exception to the callback.
 */
using PrireDor.Utilities;
using static PrireDor.Utilities.TransferCallPlanner;
using static PrireDor.Utilities.VoicemailRecordingResolver;

namespace PrireDor.Utilities.Tests;

public class ResolverTests
{
    /// <summary>
    /// A found result (first argument true) whose duration is "1500".
    /// </summary>
    private static readonly StatisticsResult Found = new(true, "100", "Ann", "today", "1500");

    [Fact]
    public void ResolveTransferCallId_FirstMatchWinsElseNull()
    {
        var connections = new[]
        {
            new ConnectionInfo(1, "200", null, null),
            new ConnectionInfo(2, null, "555", null),
            new ConnectionInfo(3, null, null, "555"),
        };

        // Connections 2 and 3 both hold "555" in different fields. The earlier one in the list
        // wins, giving 2.
        Assert.Equal(2, ResolveTransferCallId(connections, "555"));
        Assert.Null(ResolveTransferCallId(connections, "999"));
        Assert.Null(ResolveTransferCallId(null!, "555"));
    }

    [Fact]
    public async Task FetchStatisticsWithRetryAsync_ProbesAtOnceThenAfterEachDelay()
    {
        var delays = new List<int>();
        int probes = 0;

        // Probes 1 and 2 find nothing and probe 3 finds the result. The recorded delays 3000 and
        // 5000 show there is no wait before the first probe and one wait before each retry.
        var result = await FetchStatisticsWithRetryAsync(() => ++probes == 3 ? Found : StatisticsResult.NotFound,
            ms => { delays.Add(ms); return Task.CompletedTask; });

        Assert.Equal(Found, result);
        Assert.Equal(3, probes);
        Assert.Equal(new[] { 3000, 5000 }, delays);
    }

    [Fact]
    public async Task FetchStatisticsWithRetryAsync_ReturnsLastResultWhenNothingFoundAndRejectsNullFetch()
    {
        int probes = 0;
        // With the schedule {0, 1}, two probes run, nothing is found, and the last result is
        // returned, with Duration "2".
        var last = await FetchStatisticsWithRetryAsync(() => new StatisticsResult(false, null, null, null, (++probes).ToString()),
            _ => Task.CompletedTask, new[] { 0, 1 });

        Assert.Equal("2", last.Duration);
        await Assert.ThrowsAsync<ArgumentNullException>(() => FetchStatisticsWithRetryAsync(null!, _ => Task.CompletedTask));
    }

    [Fact]
    public void ResolveDurationMsOrZero_ZeroForMissingBlankOrFailingReader()
    {
        Exception? reported = null;

        Assert.Equal("1500", ResolveDurationMsOrZero(() => "1500"));
        Assert.Equal("0", ResolveDurationMsOrZero(null));
        Assert.Equal("0", ResolveDurationMsOrZero(() => "  "));
        // A throwing reader gives "0" and passes the exception to the callback.
        Assert.Equal("0", ResolveDurationMsOrZero(() => throw new InvalidOperationException("db"), ex => reported = ex));
        Assert.IsType<InvalidOperationException>(reported);
    }
}
