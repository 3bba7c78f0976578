namespace FenmeTro.Launcher.Core;

/// <summary>
/// The time limits of the launcher's requests. The launcher's HttpClient has no timeout of its own,
/// so without these a silent server would hold a request until the window closes.
/// </summary>
public static class HttpTimeouts
{
    /// <summary>The limit of one short request: manifest, status, news or sign-up.</summary>
    private static readonly TimeSpan PerRequest = TimeSpan.FromSeconds(30);

    /// <summary>The limit of one attempt at downloading a file, which can be large.</summary>
    public static readonly TimeSpan PerAttempt = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Runs one request under <see cref="PerRequest"/>. The limit's expiry becomes
    /// <see cref="TimeoutException"/>, while the caller's own cancellation stays
    /// <see cref="OperationCanceledException"/>, so callers can treat a slow server as a failure
    /// and a closing window as the end.
    /// </summary>
    public static async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> request, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(PerRequest);
        try
        {
            return await request(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (limit.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException("The server did not answer in time.", ex);
        }
    }
}
