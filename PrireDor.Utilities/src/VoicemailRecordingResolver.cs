namespace PrireDor.Utilities;

/// <summary>
/// Provides retry helpers used when resolving voicemail recording metadata for
/// recording callbacks.
/// </summary>
public static class VoicemailRecordingResolver
{
    /// <summary>
    /// Statistics lookup retry delays in milliseconds.
    ///
    /// <para>
    /// A zero delay is included so the resolver performs an immediate lookup
    /// first, then waits three seconds and five more seconds before each retry
    /// if the row has not been materialized yet.
    /// </para>
    /// </summary>
    public static readonly IReadOnlyList<int> StatisticsRetryDelaysMs =
        new[] { 0, 3000, 5000 };

    /// <summary>
    /// Runs the supplied statistics probe on the configured retry schedule.
    ///
    /// <para>
    /// The default schedule performs one immediate probe followed by delays of
    /// 3000ms and 5000ms.
    /// </para>
    /// </summary>
    /// <param name="fetch">
    /// Delegate that queries recording metadata and adapts it to a
    /// <see cref="StatisticsResult"/>.
    /// </param>
    /// <param name="delayAsync">
    /// Async delay callback used between probes. Callers supply the delay
    /// operation.
    /// </param>
    /// <param name="retryDelaysMs">Optional delay schedule override.</param>
    /// <returns>
    /// The first found <see cref="StatisticsResult"/>, or the final not-found
    /// result returned by <paramref name="fetch"/> when nothing is found
    /// within the schedule.
    /// </returns>
    public static async Task<StatisticsResult> FetchStatisticsWithRetryAsync(
        Func<StatisticsResult> fetch,
        Func<int, Task> delayAsync,
        IReadOnlyList<int>? retryDelaysMs = null)
    {
        ArgumentNullException.ThrowIfNull(fetch);

        // A null schedule falls back to the default of 0, 3000 and 5000 ms, which gives three
        // probes over about eight seconds.
        retryDelaysMs ??= StatisticsRetryDelaysMs;
        // With an empty schedule, fetch is never called and NotFound is returned.
        var result = StatisticsResult.NotFound;

        // There is one probe per schedule entry, so the number of entries sets the number of
        // attempts.
        foreach (var delayMs in retryDelaysMs)
        {
            // A zero or negative delay skips the wait, as does a null delay callback, which makes
            // every probe run immediately.
            if (delayMs > 0 && delayAsync is not null)
            {
                await delayAsync(delayMs);
            }

            result = fetch();
            if (result.Found)
            {
                return result;
            }
        }

        // When nothing is found, this is the last value fetch returned, not necessarily NotFound.
        return result;
    }

    /// <summary>
    /// Resolves duration milliseconds, returning <c>"0"</c> when the reader is
    /// missing, fails, or yields no value.
    /// </summary>
    /// <param name="readDurationMs">Callback supplied duration reader.</param>
    /// <param name="onError">Optional diagnostic delegate.</param>
    /// <returns>The duration string, or <c>"0"</c>.</returns>
    public static string ResolveDurationMsOrZero(
        Func<string?>? readDurationMs,
        Action<Exception>? onError = null)
    {
        if (readDurationMs is null)
        {
            return "0";
        }

        try
        {
            var result = readDurationMs();
            // A whitespace-only value counts as missing. Any other value is returned as read,
            // without trimming or numeric validation.
            return string.IsNullOrWhiteSpace(result)
                ? "0"
                : result;
        }
        catch (Exception ex)
        {
            // Every exception from the reader is swallowed after the optional report, so callers
            // always get a string.
            onError?.Invoke(ex);
            return "0";
        }
    }

    /// <summary>
    /// Result of a recording metadata lookup.
    /// </summary>
    public readonly record struct StatisticsResult(
        bool Found,
        string? Caller,
        string? CallerName,
        string? Created,
        string? Duration)
    {
        /// <summary>Result value used when nothing is found.</summary>
        public static StatisticsResult NotFound => new(false, null, null, null, null);
    }
}
