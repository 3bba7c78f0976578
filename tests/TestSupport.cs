using System.Net;
using FenmeTro.Launcher.Core;

namespace FenmeTro.Launcher.Tests;

/// <summary>Answers the launcher's requests inside the test and counts them.</summary>
internal sealed class FakeServer : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;
    private int _requests;

    public FakeServer(Func<HttpRequestMessage, HttpResponseMessage> answer) => _answer = answer;

    public int Requests => _requests;

    /// <summary>A server that answers every request with this status and body.</summary>
    public static FakeServer Replying(HttpStatusCode status, string body = "") =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Downloads run in parallel.
        Interlocked.Increment(ref _requests);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_answer(request));
    }
}

internal static class Shipped
{
    /// <summary>The launcher.json the launcher embeds, read the way MainWindow reads it.</summary>
    public static LauncherConfig Config()
    {
        using var stream = typeof(Shipped).Assembly.GetManifestResourceStream("launcher.json")!;
        return LauncherConfig.Parse(stream);
    }
}
