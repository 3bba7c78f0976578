/*
 * Hosts the launcher's HTML interface in WebView2 and acts as its backend. On Loaded,
 * InitializeAsync reads the embedded configuration, builds the server services and navigates to
 * index.html on a private origin whose every request is answered from the assembly's "ui/"
 * resources. The page and the window exchange JSON messages with a "type" field:
 * HandleMessageAsync dispatches incoming ones, and Send posts replies. A "ready" message sends the
 * accounts and starts status polling, news loading and the update check. Only after an update
 * completes does Play write the server into the game config and start the game. One cancellation
 * source, cancelled when the window closes, stops polling and pending requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenmeTro.Launcher.Core;
using Microsoft.Web.WebView2.Core;

namespace FenmeTro.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Host that exists only inside the WebView; every request to it is answered by
    /// CreateUiResponse, so it never has to resolve on the network.
    /// </summary>
    private const string UiHost = "launcher.rallevan";
    private const string UiOrigin = "https://" + UiHost;

    private static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so anonymous replies and
    /// incoming GameSettings match the page's JavaScript naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private const string GameExecutable = "Main.exe";
    /// <summary>
    /// No client-wide timeout: HttpTimeouts limits each request and download attempt, and _closing
    /// cancels them all when the window closes.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Cancelled in the Closed handler; its token is passed to the update, status and news
    /// requests.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    private readonly SavedAccountStore _accounts = new(SavedAccountStore.DefaultPath, new DpapiProtector());
    /// <summary>
    /// The folder holding the launcher executable; the game executable, its config file and the
    /// updates all live there.
    /// </summary>
    private readonly string _gameFolder;
    private readonly string _launcherPath;
    /// <summary>
    /// Both are set in InitializeAsync before navigation, so message handlers, which only run once
    /// the page is loaded, can use them.
    /// </summary>
    private LauncherConfig _config = null!;
    private ServerServices _services = null!;
    /// <summary>
    /// Set only when UpdateAsync finishes without error; until then Play ignores requests.
    /// </summary>
    private bool _readyToPlay;

    public MainWindow()
    {
        InitializeComponent();
        // ProcessPath can be null, in which case the executable name is assumed inside the base
        // directory.
        _launcherPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FenmeTroLauncher.exe");
        _gameFolder = Path.GetDirectoryName(_launcherPath)!;
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("FenmeTroLauncher/" + AppVersion);
        // Exceptions escaping InitializeAsync in this async lambda surface on the dispatcher,
        // where App's handler logs them and exits.
        Loaded += async (_, _) => await InitializeAsync();
        Closed += (_, _) => _closing.Cancel();
    }

    private static string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    private async Task InitializeAsync()
    {
        try
        {
            _config = LoadConfig();
            _services = new ServerServices(_httpClient, _config);
            // Removes the backup left by a previous self-update in ReplaceLauncherAndRestart.
            DeleteOldLauncher(_launcherPath);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenmeTroLauncher", "WebView2"));
            // The WebView is configured before navigating so the resource filter is in place for
            // the first request to the private origin.
            await Browser.EnsureCoreWebView2Async(environment);
            ConfigureWebView(Browser.CoreWebView2);
            Browser.CoreWebView2.Navigate($"{UiOrigin}/index.html");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // CreateAsync throws this when the WebView2 runtime is not installed; the window then
            // closes instead of showing an empty frame.
            MessageBox.Show("Falta el componente Microsoft Edge WebView2.\nInstalalo desde https://go.microsoft.com/fwlink/p/?LinkId=2124703 y volvé a abrir el launcher.", "MU RALLEVAN", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void ConfigureWebView(CoreWebView2 webView)
    {
        var settings = webView.Settings;
        // Browser features are turned off so the page behaves as an application window: no dev
        // tools, context menu, zoom, accelerator keys or form autofill.
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        // All resource contexts are filtered, so scripts, styles and images on the origin all come
        // from the assembly.
        webView.AddWebResourceRequestedFilter($"{UiOrigin}/*", CoreWebView2WebResourceContext.All);
        webView.WebResourceRequested += (_, e) => e.Response = CreateUiResponse(webView, e.Request.Uri);
        webView.NavigationStarting += (_, e) =>
        {
            // The trailing slash keeps hosts that merely start with the origin, such as
            // launcher.rallevan.example, from passing the check.
            if (!e.Uri.StartsWith($"{UiOrigin}/", StringComparison.Ordinal))
            {
                e.Cancel = true;
            }
        };
        // Marking the request handled without supplying a window means no popup window opens.
        webView.NewWindowRequested += (_, e) => e.Handled = true;
        webView.WebMessageReceived += async (_, e) =>
        {
            // Messages from any other origin are ignored, so only the embedded page can drive the
            // launcher.
            if (e.Source.StartsWith($"{UiOrigin}/", StringComparison.Ordinal))
            {
                await HandleMessageAsync(e.WebMessageAsJson);
            }
        };
    }

    private CoreWebView2WebResourceResponse CreateUiResponse(CoreWebView2 webView, string uri)
    {
        var path = new Uri(uri).AbsolutePath.TrimStart('/');
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ui/" + path);
        if (stream is null)
        {
            // A missing resource yields a bare 404 with no headers.
            return webView.Environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
        }
        // Chosen by extension; unknown extensions get application/octet-stream, which nosniff
        // keeps the browser from reinterpreting.
        var contentType = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpeg" or ".jpg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
        // Only same-origin assets load, and connect-src 'none' stops the page from making network
        // requests itself, so data reaches it only through host messages.
        const string csp = "Content-Security-Policy: default-src 'self'; img-src 'self' data:; style-src 'self'; script-src 'self'; connect-src 'none'; frame-src 'none'; object-src 'none'";
        return webView.Environment.CreateWebResourceResponse(stream, 200, "OK", $"Content-Type: {contentType}\n{csp}\nX-Content-Type-Options: nosniff");
    }

    private async Task HandleMessageAsync(string json)
    {
        JsonNode? message;
        // Malformed JSON is dropped silently; a parsed null leaves no type and falls through the
        // switch.
        try { message = JsonNode.Parse(json); }
        catch (JsonException) { return; }

        switch ((string?)message?["type"])
        {
            case "ready":
                await OnUiReadyAsync();
                break;
            case "play":
                // A missing or non-numeric index becomes null, and Play then starts the game
                // without choosing an account.
                Play((int?)message["account"]);
                break;
            case "saveAccount":
                SaveAccount((string?)message["name"], (string?)message["password"]);
                break;
            case "removeAccount":
                _accounts.Remove((string?)message["name"]);
                SendAccounts();
                break;
            case "moveAccount":
                _accounts.Move((string?)message["name"], (int?)message["offset"] ?? 0);
                SendAccounts();
                break;
            case "saveSettings":
                SaveSettings(message["settings"]);
                break;
            case "openRegister":
                OpenRegisterPage();
                break;
            case "retryUpdate":
                // News reloads in the background while the full update check runs again.
                _ = LoadNewsAsync();
                await UpdateAsync();
                break;
            case "openLink":
                OpenLink((string?)message["label"]);
                break;
            case "minimize":
                WindowState = WindowState.Minimized;
                break;
            case "close":
                Close();
                break;
            case "drag":
                BeginWindowDrag();
                break;
        }
    }

    private async Task OnUiReadyAsync()
    {
        var settingsFile = GameConfigFile.Load(_gameFolder);
        // Only link labels are sent; the URLs stay in the host and OpenLink maps a label back to
        // its configured address.
        Send(new
        {
            type = "init",
            serverName = _config.ServerName,
            version = AppVersion,
            links = _config.Links.Keys,
            settings = settingsFile.GetSettings(),
            resolutions = GameSettings.Resolutions.Select(r => new { r.Width, r.Height })
        });
        SendAccounts();
        // Status polling and news run unawaited; only the update is awaited here.
        _ = RefreshStatusLoopAsync();
        _ = LoadNewsAsync();
        await UpdateAsync();
    }

    private async Task UpdateAsync()
    {
        // Progress captures the UI synchronization context, so its callbacks run on the UI thread
        // where CoreWebView2 can be used.
        var progress = new Progress<UpdateProgress>(p => Send(new
        {
            type = "update",
            state = "working",
            phase = p.Phase.ToString(),
            completedBytes = p.CompletedBytes,
            totalBytes = p.TotalBytes,
            currentFile = p.CurrentFile
        }));
        var service = new UpdateService(_httpClient, _config.UpdateBaseUrl, _config.UpdatePublicKeyPem, _gameFolder);
        try
        {
            // If the launcher itself is outdated it is replaced and restarted before any game file
            // is applied; the restarted launcher runs the check again.
            var plan = await service.CheckAsync(_launcherPath, progress, _closing.Token);
            if (plan.LauncherOutdated)
            {
                var newLauncher = await service.DownloadLauncherAsync(plan, _closing.Token);
                ReplaceLauncherAndRestart(newLauncher);
                return;
            }
            await service.ApplyAsync(plan, progress, _closing.Token);
        }
        catch (Exception)
        {
            // Any failure, including cancellation on close, ends here and leaves _readyToPlay
            // false, so Play stays blocked until a retry succeeds.
            Send(new { type = "update", state = "failed", message = "No pudimos actualizar." });
            return;
        }
        _readyToPlay = true;
        Send(new { type = "update", state = "ready" });
    }

    private void ReplaceLauncherAndRestart(string newLauncher)
    {
        // The old backup is deleted first because File.Move fails when the destination exists; the
        // running executable is moved aside rather than overwritten, and the new instance deletes
        // the backup on startup.
        var backup = _launcherPath + ".old";
        File.Delete(backup);
        File.Move(_launcherPath, backup);
        File.Move(newLauncher, _launcherPath);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_launcherPath) { UseShellExecute = false, WorkingDirectory = _gameFolder });
        Close();
    }

    private static void DeleteOldLauncher(string launcherPath)
    {
        // The backup can still be in use if the previous process has not exited yet; the failure
        // is ignored and the next start tries again.
        try { File.Delete(launcherPath + ".old"); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void Play(int? account)
    {
        var game = Path.Combine(_gameFolder, GameExecutable);
        // The request is ignored silently if the update has not finished or the game executable is
        // missing.
        if (!_readyToPlay || !File.Exists(game))
        {
            return;
        }
        var gameConfig = GameConfigFile.Load(_gameFolder);
        // Every launch rewrites the configured game host and port into the game's config file.
        gameConfig.SetServer(_config.GameHost, _config.GamePort);
        gameConfig.Save();
        var start = new System.Diagnostics.ProcessStartInfo(game) { UseShellExecute = false, WorkingDirectory = _gameFolder };
        start.ArgumentList.Add("--rallevan-launch=" + LaunchTicket.Create(DateTimeOffset.UtcNow));
        // Only indexes below the max sent to the UI that refer to a saved account are passed.
        if (account is >= 0 and < SavedAccountStore.MaxAccounts && account < _accounts.Load().Count)
        {
            // For example, with three saved accounts index 2 is passed, while 3 or -1 is dropped
            // and the game starts without the argument.
            start.ArgumentList.Add($"--rallevan-account={account}");
        }
        System.Diagnostics.Process.Start(start);
        // The launcher closes once the game process has been started.
        Close();
    }

    private void SaveAccount(string? name, string? password)
    {
        // AddOrUpdate returns an error text, or null on success; the text is shown in the page
        // either way.
        var error = _accounts.AddOrUpdate(name?.Trim(), password);
        Send(new { type = "accountSaved", ok = error is null, message = error ?? "Cuenta guardada." });
        SendAccounts();
    }

    /// <summary>
    /// Only the names are sent, so saved passwords never reach the page.
    /// </summary>
    private void SendAccounts() => Send(new
    {
        type = "accounts",
        names = _accounts.Load().Select(a => a.Name),
        max = SavedAccountStore.MaxAccounts
    });

    private void SaveSettings(JsonNode? node)
    {
        // A missing node, or one that deserializes to null, is ignored with no reply.
        var settings = node is null ? null : JsonSerializer.Deserialize<GameSettings>(node, JsonOptions);
        if (settings is null)
        {
            return;
        }
        var gameConfig = GameConfigFile.Load(_gameFolder);
        gameConfig.SetSettings(settings);
        gameConfig.Save();
        // The reply carries the settings read back from the config after SetSettings, so the page
        // shows what was stored.
        Send(new { type = "settingsSaved", settings = gameConfig.GetSettings() });
    }

    private void OpenRegisterPage()
    {
        var uri = new Uri(_config.UpdateBaseUrl, "/registro.html");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    private void OpenLink(string? label)
    {
        // Only labels present in the configuration open anything, so the page cannot open
        // arbitrary addresses.
        if (label is not null && _config.Links.TryGetValue(label, out var uri))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    private async Task RefreshStatusLoopAsync()
    {
        while (!_closing.IsCancellationRequested)
        {
            // Polls until the window closes; a cancelled delay breaks the loop at once instead of
            // waiting the full interval.
            var status = await _services.GetStatusAsync(_closing.Token);
            Send(new { type = "status", online = status.Online, players = status.Players });
            try { await Task.Delay(StatusInterval, _closing.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task LoadNewsAsync()
    {
        var news = await _services.GetNewsAsync(_closing.Token);
        // A null result is sent as an empty list with failed set, so the page can show an error
        // state.
        Send(new { type = "news", items = news ?? Array.Empty<NewsEntry>(), failed = news is null });
    }

    /// <summary>
    /// CoreWebView2 is null until EnsureCoreWebView2Async completes, and messages sent before that
    /// are dropped.
    /// </summary>
    private void Send(object message) => Browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message, JsonOptions));

    private static LauncherConfig LoadConfig()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // A missing embedded configuration throws; the exception escapes InitializeAsync and
        // reaches App's unhandled-exception handler.
        using var stream = assembly.GetManifestResourceStream("launcher.json") ?? throw new InvalidOperationException("The launcher configuration is missing.");
        return LauncherConfig.Parse(stream);
    }

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// Runs when the page sends "drag"; the native handle comes from WindowInteropHelper, and mouse
    /// capture is released before the message is sent.
    /// </summary>
    private void BeginWindowDrag()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        ReleaseCapture();
        SendMessage(handle, 0xA1, 0x2, 0);
    }
}
