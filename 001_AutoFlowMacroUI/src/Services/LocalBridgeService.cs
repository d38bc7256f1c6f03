using System.Net;
using System.Text;
using System.Text.Json;
using System.Net.WebSockets;
using System.IO;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Local HTTP service that exposes the list of macros recently loaded in the GUI.
/// Endpoints:
/// - GET /ping (or /) -> the application's name and version
/// - GET /macros -> JSON array of the files (newest to oldest)
/// - GET /favorites -> JSON array of the favorites (not deduplicated against the recent files)
/// - POST /favorites {"path":"..."} -> adds
/// - DELETE /favorites {"path":"..."} -> removes
/// - POST /run {"path":"..."} -> loads and runs the macro (headless mode without UI)
/// - POST /capture -> hands on the body the viewer sends
/// - WebSocket /ws -> real-time JSON push, and incoming commands { "cmd": ... }
/// </summary>
public sealed class LocalBridgeService : IDisposable
{
    /// <summary>
    /// Null while stopped or after a failed Start; IsRunning reads its IsListening, so a closed
    /// listener reports not running.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Cancelled by Stop so the accept loop's condition turns false.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the accept task; Stop drops the reference without waiting on it.
    /// </summary>
    private Task? _loop;
    /// <summary>
    /// Called from thread-pool threads on every /macros, /run and POST /favorites request, so each
    /// check sees the GUI's current list.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _recentProvider;
    private readonly Func<string> _tokenProvider;
    /// <summary>
    /// Receives the requested path and the headless flag; the int it returns becomes the HTTP
    /// status code of the /run response.
    /// </summary>
    private readonly Func<string /* path */, bool /* headless */, Task<int>>? _runHandler;
    /// <summary>
    /// List shared with the caller; this class locks on the list object itself before reading or
    /// changing it, so other code touching it needs the same lock to stay consistent.
    /// </summary>
    private readonly IList<string>? _favorites;
    /// <summary>
    /// Invoked inside the favorites lock, right after a change is made.
    /// </summary>
    private readonly Action? _favoritesPersist;
    private readonly Action<string /* cmd */>? _commandHandler; // incoming WebSocket commands
    private readonly Action<string /* body */>? _captureHandler; // what the viewer posts to /capture
    /// <summary>
    /// Guarded by _wsLock: a socket is added when accepted and removed when its receive loop ends
    /// or a broadcast finds it not open or failing.
    /// </summary>
    private readonly List<WebSocket> _wsClients = new();
    private readonly object _wsLock = new();
    // A WebSocket takes one send at a time: the welcome message and the broadcasts wait their turn.
    private readonly SemaphoreSlim _wsSendLock = new(1, 1);

    /// <summary>
    /// Set only after the listener has started; it keeps its last value after Stop or a failed
    /// Start.
    /// </summary>
    public int Port { get; private set; }
    public bool IsRunning => _listener?.IsListening == true;

    public LocalBridgeService(Func<IReadOnlyList<string>> recentProvider, Func<string> tokenProvider,
        Func<string, bool, Task<int>>? runHandler = null,
        IList<string>? favorites = null,
        Action? favoritesPersist = null,
        Action<string>? commandHandler = null,
        Action<string>? captureHandler = null)
    {
        _recentProvider = recentProvider;
        _tokenProvider = tokenProvider;
        _runHandler = runHandler;
        _favorites = favorites;
        _favoritesPersist = favoritesPersist;
        _commandHandler = commandHandler;
        _captureHandler = captureHandler;
    }

    /// <summary>
    /// Start(5000) while already listening on 5000 returns at once; Start(5001) stops the old
    /// listener and binds the new port. If binding fails (port taken, no permission) the exception
    /// is swallowed and IsRunning stays false.
    /// </summary>
    public void Start(int port)
    {
        if (IsRunning && Port == port) return;
        Stop();
        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Port = port;
            _cts = new CancellationTokenSource();
            // The token is read from _cts when the task starts; Stop cancels that same source.
            _loop = Task.Run(() => AcceptLoopAsync(_cts.Token));
        }
        catch
        {
            _listener = null;
        }
    }

    /// <summary>
    /// Safe to call before any Start thanks to the null checks; closing the listener makes a
    /// pending GetContextAsync throw, which the accept loop treats as its exit.
    /// </summary>
    public void Stop()
    {
        try
        {
            _cts?.Cancel();
            _listener?.Stop();
            _listener?.Close();
        }
        catch { }
        _listener = null;
        _loop = null;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // Ends when Stop cancels the token or the listener stops listening.
        while (!ct.IsCancellationRequested && _listener?.IsListening == true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                break;
            }
            // Not awaited, so a long request such as /run or an open WebSocket does not hold up
            // accepting the next connection; HandleAsync catches its own exceptions.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    /// <summary>
    /// Every branch ends by closing the response, either directly or through WriteJsonAsync; the
    /// outer catch closes it when anything throws.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            // CORS: everything is allowed locally (the viewer loads from file:// or localhost).
            ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
            ctx.Response.AddHeader("Access-Control-Allow-Headers", "X-AutoFlowMacro-Token, Content-Type");
            // The browser's preflight carries neither token nor body: it is answered here.
            if (string.Equals(ctx.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, DELETE");
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }

            // Normalises the route: "/Macros/" becomes "/macros" and "/" becomes "", which the
            // ping case matches; the query string is not part of AbsolutePath.
            var path = (ctx.Request.Url?.AbsolutePath ?? "/").TrimEnd('/').ToLowerInvariant();
            switch (path)
            {
                // Any HTTP method is accepted here, not only GET.
                case "/macros":
                    if (!IsAuthorized(ctx))
                    {
                        ctx.Response.StatusCode = 401;
                        ctx.Response.Close();
                        return;
                    }
                    var list = _recentProvider();
                    await WriteJsonAsync(ctx, list).ConfigureAwait(false);
                    break;

                // Checks run in a fixed order: method (405), token (401), handler present (501),
                // then body (400 or 404).
                case "/run":
                    if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        ctx.Response.StatusCode = 405;
                        ctx.Response.Close();
                        return;
                    }
                    if (!IsAuthorized(ctx))
                    {
                        ctx.Response.StatusCode = 401;
                        ctx.Response.Close();
                        return;
                    }
                    if (_runHandler == null)
                    {
                        ctx.Response.StatusCode = 501;
                        ctx.Response.Close();
                        return;
                    }
                    using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
                    {
                        var body = await reader.ReadToEndAsync().ConfigureAwait(false);
                        string? requestedPath = null;
                        var headless = false;
                        try
                        {
                            // Malformed JSON, or a non-string path whose GetString throws, leaves
                            // requestedPath null and ends in 400. headless is set only by a JSON
                            // literal true; the string "true" leaves it false.
                            using var doc = JsonDocument.Parse(body);
                            if (doc.RootElement.TryGetProperty("path", out var pp)) requestedPath = pp.GetString();
                            if (doc.RootElement.TryGetProperty("headless", out var he) && he.ValueKind == JsonValueKind.True)
                                headless = true;
                        }
                        catch { }
                        if (string.IsNullOrWhiteSpace(requestedPath))
                        {
                            ctx.Response.StatusCode = 400;
                            ctx.Response.Close();
                            return;
                        }
                        // Security: only paths among the recent files OR the favorites are run
                        var allowed = _recentProvider().Any(p => string.Equals(p, requestedPath, StringComparison.OrdinalIgnoreCase))
                                      || (_favorites?.Any(p => string.Equals(p, requestedPath, StringComparison.OrdinalIgnoreCase)) == true);
                        // Matching ignores letter case; a path in neither list answers 404, the
                        // same code as an unknown route.
                        if (!allowed)
                        {
                            ctx.Response.StatusCode = 404;
                            ctx.Response.Close();
                            return;
                        }
                        // The response stays open until the handler's task completes, so the
                        // caller waits for the whole run.
                        var code = await _runHandler(requestedPath, headless).ConfigureAwait(false);
                        ctx.Response.StatusCode = code;
                        ctx.Response.Close();
                    }
                    break;

                // Any method other than GET, POST or DELETE reaches the 405 at the end of this
                // case.
                case "/favorites":
                    if (!IsAuthorized(ctx))
                    {
                        ctx.Response.StatusCode = 401;
                        ctx.Response.Close();
                        return;
                    }
                    if (_favorites == null)
                    {
                        ctx.Response.StatusCode = 501;
                        ctx.Response.Close();
                        return;
                    }
                    var favMethod = ctx.Request.HttpMethod.ToUpperInvariant();
                    if (favMethod == "GET")
                    {
                        List<string> snapshot;
                        // A copy is taken under the lock so serialising it cannot race with a
                        // concurrent add or delete.
                        lock (_favorites) { snapshot = _favorites.ToList(); }
                        await WriteJsonAsync(ctx, snapshot).ConfigureAwait(false);
                        break;
                    }
                    if (favMethod == "POST" || favMethod == "DELETE")
                    {
                        // A using declaration, so the reader is disposed when this if block ends.
                        using var rdr = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding);
                        var body = await rdr.ReadToEndAsync().ConfigureAwait(false);
                        string? favPath = null;
                        try
                        {
                            using var doc = JsonDocument.Parse(body);
                            if (doc.RootElement.TryGetProperty("path", out var pp)) favPath = pp.GetString();
                        }
                        catch { }
                        if (string.IsNullOrWhiteSpace(favPath))
                        {
                            ctx.Response.StatusCode = 400;
                            ctx.Response.Close();
                            return;
                        }
                        if (favMethod == "POST")
                        {
                            // Security: only paths already known among the recent files can be made favorites
                            var known = _recentProvider().Any(p => string.Equals(p, favPath, StringComparison.OrdinalIgnoreCase));
                            if (!known)
                            {
                                ctx.Response.StatusCode = 404;
                                ctx.Response.Close();
                                return;
                            }
                            // Requests run on the thread pool: the shared list changes under a lock.
                            lock (_favorites)
                            {
                                // Re-adding a path that differs only in letter case changes
                                // nothing and skips persisting, yet still answers 200.
                                if (!_favorites.Any(p => string.Equals(p, favPath, StringComparison.OrdinalIgnoreCase)))
                                {
                                    _favorites.Add(favPath);
                                    _favoritesPersist?.Invoke();
                                }
                            }
                            ctx.Response.StatusCode = 200;
                            ctx.Response.Close();
                        }
                        else // DELETE
                        {
                            // Removes every occurrence of the path from the list passed in
                            // (consistent with _favorites.Add, which already avoids duplicates; the same
                            // is done in reverse in case an outside integration injected a duplicate).
                            lock (_favorites)
                            {
                                // Walks backwards so RemoveAt never shifts an unvisited index:
                                // deleting "a" from ["a","A","b"] checks i=2 (kept), then removes
                                // i=1 and i=0, leaving ["b"].
                                for (int i = _favorites.Count - 1; i >= 0; i--)
                                {
                                    if (string.Equals(_favorites[i], favPath, StringComparison.OrdinalIgnoreCase))
                                        _favorites.RemoveAt(i);
                                }
                                // Persists even when nothing matched, so deleting an absent path
                                // also answers 200.
                                _favoritesPersist?.Invoke();
                            }
                            ctx.Response.StatusCode = 200;
                            ctx.Response.Close();
                        }
                        break;
                    }
                    ctx.Response.StatusCode = 405;
                    ctx.Response.Close();
                    break;

                case "/capture":
                    // The viewer POSTs its capture; the body is handed on as it is.
                    if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        ctx.Response.StatusCode = 405;
                        ctx.Response.Close();
                        return;
                    }
                    if (!IsAuthorized(ctx))
                    {
                        ctx.Response.StatusCode = 401;
                        ctx.Response.Close();
                        return;
                    }
                    if (_captureHandler == null)
                    {
                        ctx.Response.StatusCode = 501;
                        ctx.Response.Close();
                        return;
                    }
                    using (var cReader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
                    {
                        var body = await cReader.ReadToEndAsync().ConfigureAwait(false);
                        // The handler runs on this request's thread before the 200 is sent.
                        _captureHandler(body);
                        ctx.Response.StatusCode = 200;
                        ctx.Response.Close();
                    }
                    break;

                // IsAuthorized also reads the token from the query string, which is the way a
                // browser WebSocket can supply it since it cannot set custom headers.
                case "/ws":
                    if (!IsAuthorized(ctx))
                    {
                        ctx.Response.StatusCode = 401;
                        ctx.Response.Close();
                        return;
                    }
                    if (!ctx.Request.IsWebSocketRequest)
                    {
                        ctx.Response.StatusCode = 400;
                        ctx.Response.Close();
                        return;
                    }
                    HttpListenerWebSocketContext wsCtx;
                    try
                    {
                        wsCtx = await ctx.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false);
                    }
                    catch
                    {
                        ctx.Response.StatusCode = 500;
                        ctx.Response.Close();
                        return;
                    }
                    var ws = wsCtx.WebSocket;
                    // Registered before the welcome, so a broadcast can already reach this socket.
                    lock (_wsLock) { _wsClients.Add(ws); }
                    // Welcome message
                    try
                    {
                        var hello = Encoding.UTF8.GetBytes("{\"type\":\"hello\"}");
                        // Takes the shared send lock so the welcome cannot overlap a
                        // BroadcastAsync send on the same socket.
                        await _wsSendLock.WaitAsync().ConfigureAwait(false);
                        try { await ws.SendAsync(hello, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
                        finally { _wsSendLock.Release(); }
                    }
                    catch { }
                    // Keeps the WebSocket open until it disconnects, reading the incoming commands
                    // (web viewer → app: { "cmd": ... }).
                    var recvBuf = new byte[2048];
                    // Holds an exception that escapes the loop so it is rethrown only after the
                    // socket is unregistered and closed.
                    Exception? wsLoopFault = null;
                    try
                    {
                        while (ws.State == WebSocketState.Open)
                        {
                            try
                            {
                                // Each receive fills at most the 2048-byte buffer, and only the
                                // bytes it returned are parsed below.
                                var r = await ws.ReceiveAsync(recvBuf, CancellationToken.None).ConfigureAwait(false);
                                if (r.MessageType == WebSocketMessageType.Close) break;
                                // Binary and empty messages, or any message when no command
                                // handler was given, are read and ignored.
                                if (r.MessageType == WebSocketMessageType.Text && r.Count > 0 && _commandHandler != null)
                                {
                                    try
                                    {
                                        // Bad JSON or a missing or non-string "cmd" is ignored and
                                        // the connection stays open.
                                        using var doc = JsonDocument.Parse(recvBuf.AsMemory(0, r.Count));
                                        if (doc.RootElement.TryGetProperty("cmd", out var cmdEl) &&
                                            cmdEl.ValueKind == JsonValueKind.String)
                                        {
                                            // Runs inside this socket's receive loop, so a slow
                                            // handler delays reading further commands from that
                                            // viewer.
                                            _commandHandler(cmdEl.GetString() ?? "");
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch
                            {
                                // A receive failure, such as an abrupt disconnect, ends the loop.
                                break;
                            }
                        }
                    }
                    catch (Exception ex) { wsLoopFault = ex; }
                    finally
                    {
                        // Done in finally so broadcasts stop targeting the socket however the loop
                        // ended.
                        lock (_wsLock) { _wsClients.Remove(ws); }
                    }
                    // CloseReceived means the peer began the close handshake; CloseAsync completes
                    // it.
                    if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    {
                        try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false); }
                        catch { }
                    }
                    // The rethrown exception reaches the outer catch, which tries to close the
                    // response.
                    if (wsLoopFault != null) throw wsLoopFault;
                    break;

                case "/ping":
                // "" covers a bare "/" as well as "//", since all trailing slashes are trimmed.
                case "":
                    // Availability probe: the application's name and the assembly version
                    var version = typeof(LocalBridgeService).Assembly.GetName().Version;
                    await WriteJsonAsync(ctx, new { app = "AutoFlowMacro", version = $"{version?.Major}.{version?.Minor}.{version?.Build}" }).ConfigureAwait(false);
                    break;

                default:
                    // Unknown routes get 404 without any token check.
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    break;
            }
        }
        catch
        {
            try { ctx.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// The expected token is read on every call, so a change takes effect on the next request.
    /// </summary>
    private bool IsAuthorized(HttpListenerContext ctx)
    {
        var expected = _tokenProvider();
        // No token configured => no auth needed (compatibility), but only without an Origin or from
        // a local page: a web page elsewhere can neither read nor command the bridge.
        if (string.IsNullOrEmpty(expected))
        {
            var origin = ctx.Request.Headers["Origin"];
            return origin is null || (Uri.TryCreate(origin, UriKind.Absolute, out var page) && page.IsLoopback);
        }
        // The header wins over the ?token= query value; when both are absent provided is null and
        // the check fails. The comparison is ordinal, so letter case matters.
        var provided = ctx.Request.Headers["X-AutoFlowMacro-Token"] ?? ctx.Request.QueryString["token"];
        return string.Equals(provided, expected, StringComparison.Ordinal);
    }

    /// <summary>Broadcasts a JSON payload to every viewer connected over WebSocket.</summary>
    public async Task BroadcastAsync(object payload)
    {
        // Serialised and encoded once, and the same bytes go to every socket.
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        List<WebSocket> snapshot;
        // Copied under the lock so the sends below can await without holding it, while sockets
        // join or leave in the meantime.
        lock (_wsLock) { snapshot = _wsClients.ToList(); }
        var stale = new List<WebSocket>();
        foreach (var ws in snapshot)
        {
            // Sockets that are no longer open are pruned rather than sent to.
            if (ws.State != WebSocketState.Open)
            {
                stale.Add(ws);
                continue;
            }
            try
            {
                // One semaphore for all sockets means sends go one after another, so a slow viewer
                // delays the rest.
                await _wsSendLock.WaitAsync().ConfigureAwait(false);
                try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
                finally { _wsSendLock.Release(); }
            }
            catch
            {
                stale.Add(ws);
            }
        }
        // Pruning happens after the loop so the copy is never changed while it is iterated.
        if (stale.Count > 0)
        {
            lock (_wsLock)
            {
                foreach (var w in stale) _wsClients.Remove(w);
            }
        }
    }

    /// <summary>
    /// The content length is set before writing, and closing the output stream completes the
    /// response; the status stays at its default of 200.
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerContext ctx, object body)
    {
        var json = JsonSerializer.Serialize(body);
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        ctx.Response.OutputStream.Close();
    }

    /// <summary>
    /// Stop does all the teardown; open WebSockets are left to end their own receive loops.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
