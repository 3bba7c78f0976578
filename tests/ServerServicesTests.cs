/*
 * Drives ServerServices through FakeServer handlers and the shipped config. It covers parsing the
 * status reply, and status reads that report offline when the server fails while caller
 * cancellation still throws. It also covers the filtering and cap on news, and the sign-up
 * request's URL and JSON body. Sign-up tests check how each HTTP status maps to a result and that
 * invalid input is refused before any request is sent.
 */
using System.Net;
using System.Net.Http.Json;
using FenmeTro.Launcher.Core;

namespace FenmeTro.Launcher.Tests;

public sealed class ServerServicesTests
{
    private static ServerServices Services(FakeServer server) => new(new HttpClient(server), Shipped.Config());

    [Theory]
    [InlineData("""{"state":"Online","players":5}""", true, 5)]
    [InlineData("""  "{\"state\":\"online\",\"players\":5}"  """, true, 5)]
    [InlineData("""{"state":"Offline","players":-3}""", false, 0)]
    [InlineData("""{"state":"Online","players":"many"}""", true, 0)]
    public void ParseStatusReadsStateAndPlayers(string reply, bool online, int players)
    {
        Assert.Equal(new ServerStatus(online, players), ServerServices.ParseStatus(reply));
    }

    [Fact]
    public async Task StatusIsReadFromTheServerAndOfflineWhenItFails()
    {
        Assert.Equal(new ServerStatus(true, 12), await Services(FakeServer.Replying(HttpStatusCode.OK, """{"state":"Online","players":12}""")).GetStatusAsync(CancellationToken.None));
        // An error status and a body that is not JSON both read as offline with 0 players instead
        // of throwing.
        Assert.Equal(new ServerStatus(false, 0), await Services(FakeServer.Replying(HttpStatusCode.InternalServerError)).GetStatusAsync(CancellationToken.None));
        Assert.Equal(new ServerStatus(false, 0), await Services(FakeServer.Replying(HttpStatusCode.OK, "<html>")).GetStatusAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ClosingTheWindowCancelsRatherThanReadingAsOffline()
    {
        var services = Services(FakeServer.Replying(HttpStatusCode.OK, "{}"));

        // The token is already cancelled, so FakeServer throws. GetStatusAsync must let that
        // OperationCanceledException out rather than report offline.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => services.GetStatusAsync(new CancellationToken(canceled: true)));
    }

    [Fact]
    public async Task NewsKeepsTitledEntriesUpToTwentyAndIsNullWhenItFails()
    {
        // There are 22 entries, and the first has a blank title, so it is dropped. Of the 21 left
        // only the first 20 stay, Noticia 2 through 21, in order.
        var entries = Enumerable.Range(1, 22).Select(i => new { title = i == 1 ? " " : $"Noticia {i}", date = "2026-12-13", tag = "Evento", text = "…" });
        var server = new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(entries) });

        var news = (await Services(server).GetNewsAsync(CancellationToken.None))!;

        Assert.Equal(Enumerable.Range(2, 20).Select(i => $"Noticia {i}"), news.Select(n => n.Title));
        Assert.Equal("Evento", news[0].Tag);
        // A failed request gives null, not an empty list, so a caller can tell failure from having
        // no news.
        Assert.Null(await Services(FakeServer.Replying(HttpStatusCode.ServiceUnavailable)).GetNewsAsync(CancellationToken.None));
    }

    [Fact]
    public async Task RegisterPostsTheAccountToTheRegisterUrl()
    {
        HttpRequestMessage? posted = null;
        string? body = null;
        var server = new FakeServer(request =>
        {
            posted = request;
            // The body is read inside the handler, which runs synchronously within SendAsync, so
            // it can be asserted after the call.
            body = request.Content!.ReadAsStringAsync().Result;
            return new HttpResponseMessage(HttpStatusCode.Created);
        });

        var result = await Services(server).RegisterAsync("alice1", "secreto", "alice@example.com", CancellationToken.None);

        Assert.True(result.Success);
        Assert.Equal(Shipped.Config().RegisterUrl, posted!.RequestUri);
        // Property names are camelCase, in username, password, email order.
        Assert.Equal("""{"username":"alice1","password":"secreto","email":"alice@example.com"}""", body);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, true, "Cuenta creada")]
    [InlineData(HttpStatusCode.Conflict, false, "ya existe")]
    [InlineData(HttpStatusCode.BadRequest, false, "no son válidos")]
    [InlineData(HttpStatusCode.TooManyRequests, false, "Demasiados intentos")]
    [InlineData(HttpStatusCode.InternalServerError, false, "no pudo crear")]
    public async Task RegisterMapsEachReply(HttpStatusCode status, bool success, string message)
    {
        var result = await Services(FakeServer.Replying(status)).RegisterAsync("alice1", "secreto", null, CancellationToken.None);

        Assert.Equal(success, result.Success);
        Assert.Contains(message, result.Message);
    }

    [Theory]
    [InlineData("al", "secreto", null)]
    [InlineData("alice1", "corta", null)]
    [InlineData("alice1", "secreto", "sin-arroba")]
    public async Task InvalidInputSendsNoRequest(string name, string password, string? email)
    {
        var server = FakeServer.Replying(HttpStatusCode.Created);

        var result = await Services(server).RegisterAsync(name, password, email, CancellationToken.None);

        Assert.False(result.Success);
        // FakeServer counts every SendAsync, so zero shows that validation runs before any HTTP
        // call.
        Assert.Equal(0, server.Requests);
    }
}
