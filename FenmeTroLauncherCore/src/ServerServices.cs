/*
 * Reads server status and news and sends account registrations over the injected HttpClient, using
 * URLs from LauncherConfig. Each request is wrapped in HttpTimeouts.RunAsync with the caller's
 * token. Network, timeout and parse failures become fallback values rather than exceptions:
 * offline status, null news, or a failed registration with a message. Registration input is first
 * checked locally by AccountRules, so invalid data never reaches the server.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace FenmeTro.Launcher.Core;

/// <summary>Estado público del servidor.</summary>
public sealed record ServerStatus(bool Online, int Players);

/// <summary>Una noticia/actualización publicada.</summary>
public sealed record NewsEntry(string Title, string Date, string Tag, string Text);

/// <summary>Resultado del alta de cuenta desde el launcher.</summary>
public sealed record RegistrationResult(bool Success, string Message);

public sealed class ServerServices
{
    private readonly HttpClient _httpClient;
    private readonly LauncherConfig _config;

    public ServerServices(HttpClient httpClient, LauncherConfig config)
    {
        _httpClient = httpClient;
        _config = config;
    }

    public async Task<ServerStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        try
        {
            // OperationCanceledException is not in the filter below, so cancellation still
            // propagates to the caller instead of reading as offline.
            var text = await HttpTimeouts.RunAsync(
                token => _httpClient.GetStringAsync(_config.StatusUrl, token),
                cancellationToken).ConfigureAwait(false);
            return ParseStatus(text);
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or JsonException)
        {
            return new ServerStatus(false, 0);
        }
    }

    /// <summary>Analiza la respuesta de /status — JSON estructurado (state/players), también si llega codificado dentro de un string JSON.</summary>
    public static ServerStatus ParseStatus(string text)
    {
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // Handles a JSON string that itself holds JSON by parsing it again, one level per nesting.
        // For example, "{\"state\":\"online\",\"players\":12}" as a string recurses and yields
        // Online = true (case-insensitive) with 12 players.
        if (root.ValueKind == JsonValueKind.String)
        {
            return ParseStatus(root.GetString() ?? string.Empty);
        }

        // A reply that is not an object, or whose "state" is not a string, reads as offline.
        var isObject = root.ValueKind == JsonValueKind.Object;
        var online = isObject && root.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.String &&
                     string.Equals(state.GetString(), "Online", StringComparison.OrdinalIgnoreCase);
        // A non-numeric value, a fraction such as 3.5, or a value outside Int32 range fails
        // TryGetInt32 and gives 0. Math.Max on the next line turns a negative count such as -4
        // into 0.
        var players = isObject && root.TryGetProperty("players", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var count) ? count : 0;
        return new ServerStatus(online, Math.Max(players, 0));
    }

    /// <summary>Últimas noticias publicadas — null si no hay red o el servidor no responde.</summary>
    public async Task<IReadOnlyList<NewsEntry>?> GetNewsAsync(CancellationToken cancellationToken)
    {
        try
        {
            var entries = await HttpTimeouts.RunAsync(
                token => _httpClient.GetFromJsonAsync<List<NewsEntry>>(_config.NewsUrl, JsonOptions, token),
                cancellationToken).ConfigureAwait(false);
            // A literal null body becomes an empty list, so callers can tell "reachable but no
            // news" (empty) from "unreachable" (null). Entries with blank titles are dropped
            // before the first 20 are kept.
            return entries?.Where(n => !string.IsNullOrWhiteSpace(n.Title)).Take(20).ToList() ?? [];
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Valida y envía un alta de cuenta.
    /// </summary>
    public async Task<RegistrationResult> RegisterAsync(
        string loginName, string password, string? email, CancellationToken cancellationToken)
    {
        var validationError = AccountRules.Validate(loginName, password, email);
        if (validationError is not null)
        {
            return new RegistrationResult(false, validationError);
        }

        try
        {
            using var response = await HttpTimeouts.RunAsync(
                    token => _httpClient.PostAsJsonAsync(
                        _config.RegisterUrl,
                        new { username = loginName, password, email = string.IsNullOrWhiteSpace(email) ? null : email.Trim() },
                        JsonOptions,
                        token),
                    cancellationToken)
                .ConfigureAwait(false);
            // Only 200 and 201 count as success. Any other status, such as 500, falls through to
            // the generic message. The using above disposes the response after the switch.
            return response.StatusCode switch
            {
                System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.Created
                    => new RegistrationResult(true, "¡Cuenta creada! Ya podés entrar al juego."),
                System.Net.HttpStatusCode.Conflict
                    => new RegistrationResult(false, "Ese nombre de cuenta ya existe."),
                System.Net.HttpStatusCode.BadRequest
                    => new RegistrationResult(false, "Los datos no son válidos. Revisá usuario y contraseña."),
                System.Net.HttpStatusCode.TooManyRequests
                    => new RegistrationResult(false, "Demasiados intentos. Esperá un rato y probá de nuevo."),
                _ => new RegistrationResult(false, "El servidor no pudo crear la cuenta. Probá más tarde."),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException)
        {
            return new RegistrationResult(false, "No hay conexión con el servidor.");
        }
    }

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching, so a news field
    /// "title" binds to NewsEntry.Title.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}

/// <summary>Validación que el launcher aplica antes de enviar un alta al servidor.</summary>
public static class AccountRules
{
    /// <summary>Valida usuario (3–10 caracteres), contraseña (6–20) y, si se pasa, e-mail. Null si es válido.</summary>
    public static string? Validate(string loginName, string password, string? email)
    {
        // Names must be 3 to 10 characters in the range '!'..'~'. For example, "ab" fails on
        // length and "juan perez" fails on the space. These limits are stricter than
        // SavedAccountStore.Validate, which accepts names as short as 1 character.
        if (loginName is null || loginName.Length is < 3 or > 10 || !loginName.All(c => c is > ' ' and <= '~'))
        {
            return "El usuario debe tener entre 3 y 10 caracteres, sin espacios ni acentos.";
        }

        // The password range starts at ' ', so unlike the name it may contain spaces. Length must
        // be 6 to 20 characters.
        if (password is null || password.Length is < 6 or > 20 || !password.All(c => c is >= ' ' and <= '~'))
        {
            return "La contraseña debe tener entre 6 y 20 caracteres, sin acentos.";
        }

        // The e-mail is only checked when it is not blank, and the check is loose: at most 100
        // characters, an '@', and no space. So "a@b" passes.
        if (!string.IsNullOrWhiteSpace(email) && (email.Length > 100 || !email.Contains('@') || email.Contains(' ')))
        {
            return "El e-mail no es válido.";
        }

        return null;
    }
}
