using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using AutoFlowMacro.UI.Services;

namespace AutoFlowMacro.Tests;

/// <summary>
/// Each test starts its own bridge on a free loopback port, with handlers that only record what
/// reaches them.
/// </summary>
public sealed class LocalBridgeServiceTests : IDisposable
{
    private const string Token = "secret";
    private const string Known = "/macros/known.json";
    private readonly List<string> _favorites = new();
    private readonly List<string> _calls = new();
    /// <summary>
    /// Completed from the bridge's websocket handler on another thread. TrySetResult keeps a
    /// repeated command from throwing.
    /// </summary>
    private readonly TaskCompletionSource<string> _command = new();
    private readonly LocalBridgeService _bridge;
    private readonly HttpClient _http = new();
    private readonly int _port;
    private int _persisted;

    public LocalBridgeServiceTests()
    {
        _bridge = new LocalBridgeService(
            recentProvider: () => new[] { Known },
            tokenProvider: () => Token,
            runHandler: (path, headless) => { _calls.Add($"run {path} {headless}"); return Task.FromResult(202); },
            favorites: _favorites,
            favoritesPersist: () => _persisted++,
            commandHandler: cmd => _command.TrySetResult(cmd),
            captureHandler: body => _calls.Add("capture " + body));
        _port = FreePort();
        _bridge.Start(_port);
        _http.BaseAddress = new Uri($"http://127.0.0.1:{_port}/");
        // Every request through _http carries the token. Tests that expect a refusal use a
        // separate client.
        _http.DefaultRequestHeaders.Add("X-AutoFlowMacro-Token", Token);
    }

    public void Dispose()
    {
        _bridge.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// Binding port 0 lets the OS pick an unused port, which is then released for the bridge to
    /// take.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private Task<HttpResponseMessage> Send(HttpMethod method, string path, string? body = null) =>
        _http.SendAsync(new HttpRequestMessage(method, path)
        {
            Content = body is null ? null : new StringContent(body, Encoding.UTF8, "application/json"),
        });

    [Fact]
    public async Task Ping_answers_the_app_name()
    {
        Assert.True(_bridge.IsRunning);
        Assert.Contains("\"app\":\"AutoFlowMacro\"", await _http.GetStringAsync("ping"));
    }

    [Fact]
    public async Task A_wrong_token_is_refused()
    {
        using var stranger = new HttpClient();
        stranger.DefaultRequestHeaders.Add("X-AutoFlowMacro-Token", "guess");
        var response = await stranger.GetAsync($"http://127.0.0.1:{_port}/macros");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Without_a_token_a_page_elsewhere_is_refused()
    {
        // An empty token provider starts the bridge with no token.
        using var open = new LocalBridgeService(() => new[] { Known }, () => string.Empty);
        var port = FreePort();
        open.Start(port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        var page = new HttpRequestMessage(HttpMethod.Get, "macros");
        // A browser page on another site sends an Origin header. Without a token, that alone gets
        // the request refused, while a request with no Origin still gets the list.
        page.Headers.Add("Origin", "https://example.com");

        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(page)).StatusCode);
        Assert.Equal($"[\"{Known}\"]", await http.GetStringAsync("macros"));
    }

    [Fact]
    public async Task A_preflight_is_answered_without_the_token()
    {
        using var browser = new HttpClient();
        // The CORS preflight carries no custom header, so it must be answered without the token.
        // The allowed methods must include POST so the browser goes on to send it.
        var response = await browser.SendAsync(new HttpRequestMessage(HttpMethod.Options, $"http://127.0.0.1:{_port}/run"));
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Contains("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
    }

    [Fact]
    public async Task Macros_lists_the_recent_files()
    {
        Assert.Equal($"[\"{Known}\"]", await _http.GetStringAsync("macros"));
    }

    [Fact]
    public async Task Favorites_take_only_known_paths_and_persist_each_change()
    {
        var unknown = await Send(HttpMethod.Post, "favorites", "{\"path\":\"/elsewhere.json\"}");
        // A path missing from the recent list is refused with 404 and leaves the favourites
        // untouched.
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Empty(_favorites);

        await Send(HttpMethod.Post, "favorites", $"{{\"path\":\"{Known}\"}}");
        Assert.Equal(new[] { Known }, _favorites);
        // The persist callback runs once for each accepted change: once for the add and once more
        // for the delete.
        Assert.Equal(1, _persisted);

        await Send(HttpMethod.Delete, "favorites", $"{{\"path\":\"{Known}\"}}");
        Assert.Empty(_favorites);
        Assert.Equal(2, _persisted);
    }

    [Fact]
    public async Task Run_reaches_the_handler_only_for_a_listed_path()
    {
        var listed = await Send(HttpMethod.Post, "run", $"{{\"path\":\"{Known}\",\"headless\":true}}");
        var unknown = await Send(HttpMethod.Post, "run", "{\"path\":\"/elsewhere.json\"}");

        Assert.Equal(HttpStatusCode.Accepted, listed.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // The headless flag reaches the handler. The unlisted path never calls it.
        Assert.Equal(new[] { $"run {Known} True" }, _calls);
    }

    [Fact]
    public async Task Capture_hands_the_body_on()
    {
        var response = await Send(HttpMethod.Post, "capture", "[]");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The body is handed on as sent.
        Assert.Equal(new[] { "capture []" }, _calls);
    }

    [Fact]
    public async Task A_websocket_command_reaches_the_handler()
    {
        using var ws = new ClientWebSocket();
        // The token rides in the query string, since a browser's WebSocket cannot set custom
        // headers.
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/ws?token={Token}"), CancellationToken.None);
        await ws.SendAsync(Encoding.UTF8.GetBytes("{\"cmd\":\"stop\"}"), WebSocketMessageType.Text, true, CancellationToken.None);
        // The time limit makes a lost message fail the test instead of hanging it.
        Assert.Equal("stop", await _command.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
