using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;

namespace Mivovo.Services;

/// <summary>
/// A small web server on loopback that gives an embedded page a stream view.
///
/// It answers on loopback with:
/// - `/mivovo-stream/...` — the page, its worklet and the vendored livekit-client, served from
///   disk, so the view also works with no internet at all;
/// - `/mivovo-sound` — a WebSocket that fans the shared sound out to every listener; and
/// - `/rtc...` — a TLS connection out to the MIVOVO relay, carrying the room's signaling and media.
///
/// It knows nothing about a room: the room name and the LiveKit tokens are filled into the
/// page's own address by whoever embeds it.
/// </summary>
public sealed class StreamRelay : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly string _host;
    private readonly int _relayPort;
    private readonly string _pageFolder;

    /// <summary>The relay's key, filled into the page's own address by whoever embeds it — not
    /// a capability (this port is on loopback) but it stops other web pages on the user's
    /// computer from driving the socket.</summary>
    private readonly string _soundKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>Everyone listening to the shared sound, one bounded queue each.</summary>
    private readonly List<Channel<byte[]>> _soundListeners = new();

    /// <summary>Fan the shared source's sound out to everyone watching.</summary>
    public void SendSound(byte[] chunk)
    {
        // The same array goes to every listener and is sent later, so a caller must not reuse the
        // buffer after passing it in.
        lock (_soundListeners)
        {
            foreach (var channel in _soundListeners)
            {
                // With DropOldest this never blocks; a queue already completed by a closing
                // listener simply ignores the write.
                channel.Writer.TryWrite(chunk);
            }
        }
    }

    /// <summary>Serves one listener the shared sound over a WebSocket, until either side closes.</summary>
    private async Task ServeSoundAsync(NetworkStream stream, string head, string path)
    {
        // The key rides in the path (from the page's own address) — the browser's WebSocket API
        // can't set custom HTTP headers.
        var key = path.Contains('?')
            ? path[(path.IndexOf('?') + 1)..].Split('&').Select(p => p.Split('=', 2)).FirstOrDefault(p => p[0] == "key" && p.Length == 2)?[1]
            : null;
        // The header name is matched case-insensitively and the value is trimmed.
        var websocketKey = head.Split("\r\n")
            .Select(l => l.Split(':', 2))
            .Where(p => p.Length == 2)
            .FirstOrDefault(p => p[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();

        // A missing key (null) fails this comparison too, as does an empty WebSocket key.
        if (key != _soundKey || string.IsNullOrEmpty(websocketKey))
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            return;
        }

        // The handshake: RFC 6455's accept key, then the same socket re-read as frames.
        var accepted = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(websocketKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
            "Sec-WebSocket-Accept: " + accepted + "\r\n\r\n"));

        using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(20) });
        // One queue per listener, bounded — a viewer on a bad connection drops the oldest
        // frames rather than holding the whole room's sound back.
        var queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(100) { FullMode = BoundedChannelFullMode.DropOldest });
        // Registered only after the handshake, so nothing is queued for a listener whose socket
        // doesn't exist yet.
        lock (_soundListeners) _soundListeners.Add(queue);
        try
        {
            // Nothing ever comes from the browser, but the connection still has to be drained —
            // a close frame lands here, and an unread one would stall the page's close.
            var closed = Task.Run(async () =>
            {
                var ignore = new byte[256];
                try { while (socket.State == WebSocketState.Open && (await socket.ReceiveAsync(ignore, _stop.Token)).MessageType != WebSocketMessageType.Close) { } }
                catch { }
                // Completing the queue is what ends the send loop below once the browser closes.
                queue.Writer.TryComplete(null);
            });

            // Also ends when Dispose cancels _stop; that cancellation lands in the catch below.
            await foreach (var chunk in queue.Reader.ReadAllAsync(_stop.Token))
            {
                await socket.SendAsync(chunk, WebSocketMessageType.Binary, true, _stop.Token);
            }

            await closed;
        }
        catch { }
        finally
        {
            // Removed in every case, so a failed listener no longer receives chunks.
            lock (_soundListeners) _soundListeners.Remove(queue);
        }
    }

    /// <summary>
    /// Only these exact names, compared case-sensitively, are ever read from disk. Any other name,
    /// including one with a folder, gets the 404.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new(StringComparer.Ordinal)
    {
        ["stream.html"] = "text/html; charset=utf-8",
        ["stream.js"] = "text/javascript; charset=utf-8",
        ["stream.css"] = "text/css; charset=utf-8",
        // The worklet stream.js loads by URL, so it has to exist at exactly this path.
        ["sound-worklet.js"] = "text/javascript; charset=utf-8",
        ["livekit-client.umd.js"] = "text/javascript; charset=utf-8",
    };

    public StreamRelay(string host, int relayPort)
    {
        _host = host;
        _relayPort = relayPort;
        _pageFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "stream");

        // Port 0 lets the system pick a free port, on loopback only.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }
    public string Host => _host;
    public int RelayPort => _relayPort;

    /// <summary>The page's own address; whoever embeds it fills a fragment in after the "#".</summary>
    public string PageUrl => $"http://127.0.0.1:{Port}/mivovo-stream/stream.html";

    /// <summary>Where the page's signaling WebSocket goes: this same port, whose /rtc requests
    /// are carried over TLS to the relay.</summary>
    public string ServerUrl => $"ws://127.0.0.1:{Port}";

    /// <summary>Where the page listens for the shared sound, fanned out here to every copy
    /// listening.</summary>
    public string SoundUrl => $"ws://127.0.0.1:{Port}/mivovo-sound?key={_soundKey}";

    private async Task AcceptLoopAsync()
    {
        // Dispose cancels _stop and stops the listener, which ends this loop. Other accept errors
        // just wait for the next client.
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { continue; }
            // Each client runs on its own task so a slow one never holds up accepting.
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        // The client, and with it the page's side of the connection, closes whenever this method
        // returns.
        using var _ = client;
        client.NoDelay = true;
        var local = client.GetStream();

        try
        {
            // The request head, up to the blank line.
            var head = await ReadHeadAsync(local);
            if (head == null) return;

            // With no path the request gets "/", which matches no route and gets the 404.
            var requestLine = Encoding.ASCII.GetString(head).Split("\r\n")[0].Split(' ');
            var path = requestLine.Length >= 2 ? requestLine[1] : "/";

            if (path.StartsWith("/mivovo-stream/", StringComparison.Ordinal))
            {
                // For example, "/mivovo-stream/stream.js?v=2" becomes "stream.js?v=2";
                // ServeFileAsync strips the query.
                await ServeFileAsync(local, path["/mivovo-stream/".Length..]);
                return;
            }

            if (path.StartsWith("/mivovo-sound", StringComparison.Ordinal))
            {
                await ServeSoundAsync(local, Encoding.ASCII.GetString(head), path);
                return;
            }

            // /rtc is the room's LiveKit address: carried to the relay over TLS, verifying that
            // relay's certificate. Anything else is not here.
            if (!path.StartsWith("/rtc", StringComparison.Ordinal))
            {
                // An empty name is never in Files, so this is always the 404.
                await ServeFileAsync(local, "");
                return;
            }

            using var remote = new TcpClient { NoDelay = true };
            // A connect slower than 8 s throws and ends in the catch below, closing the page's
            // connection.
            using (var connecting = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
            {
                await remote.ConnectAsync(_host, _relayPort, connecting.Token);
            }

            // The certificate is accepted only when ServiceTrust.Check reports Trusted for this
            // host and its SHA-256 hash; a missing certificate is refused.
            var secure = new SslStream(remote.GetStream(), false, (_, certificate, _, _) =>
                certificate != null && ServiceTrust.Check(_host, certificate.GetCertHashString(HashAlgorithmName.SHA256)) == ServiceTrustVerdict.Trusted);
            using (var connecting = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
            {
                await secure.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = _host }, connecting.Token);
            }

            // The request itself goes out first, byte for byte — a WebSocket upgrade included.
            await secure.WriteAsync(head);
            // Flushed so the relay has the whole head before either copy starts.
            await secure.FlushAsync();

            var up = local.CopyToAsync(secure, _stop.Token);
            var down = secure.CopyToAsync(local, _stop.Token);
            // Whichever direction ends first ends the session. Disposing the TLS stream and then
            // both clients stops the other copy.
            await Task.WhenAny(up, down);
            try { secure.Dispose(); } catch { }
        }
        catch
        {
            // The page reconnects on its own.
        }
    }

    /// <summary>Reads until the header's blank line — bounded, for a request that never ends.</summary>
    private static async Task<byte[]?> ReadHeadAsync(NetworkStream stream)
    {
        var buffer = new MemoryStream();
        // One byte at a time, so nothing after the blank line is consumed; WebSocket frames that
        // follow stay in the stream.
        var one = new byte[1];
        // Ten seconds for the whole head. The resulting cancellation is caught by HandleAsync.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (buffer.Length < 16 * 1024)
        {
            // The client closed before finishing its head.
            if (await stream.ReadAsync(one, timeout.Token) == 0) return null;
            buffer.WriteByte(one[0]);
            var length = buffer.Length;
            // 13, 10, 13, 10 is CR LF CR LF, the end of the head.
            if (length >= 4 && buffer.GetBuffer()[length - 4] == 13 && buffer.GetBuffer()[length - 3] == 10
                && buffer.GetBuffer()[length - 2] == 13 && buffer.GetBuffer()[length - 1] == 10) return buffer.ToArray();
        }
        return null;
    }

    private async Task ServeFileAsync(NetworkStream stream, string name)
    {
        var query = name.IndexOf('?');
        if (query >= 0) name = name[..query];

        byte[] body;
        string status;
        string type;
        // Both checks must pass: a listed name whose file isn't on disk also gets the 404.
        if (Files.TryGetValue(name, out var known) && File.Exists(Path.Combine(_pageFolder, name)))
        {
            body = await File.ReadAllBytesAsync(Path.Combine(_pageFolder, name));
            status = "200 OK";
            type = known;
        }
        else
        {
            body = Encoding.UTF8.GetBytes("Not here.");
            status = "404 Not Found";
            type = "text/plain; charset=utf-8";
        }

        // Connection: close means one request per connection; the client is disposed as soon as
        // this returns.
        var head = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n"
                   + "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    public void Dispose()
    {
        // Cancelling _stop also ends every open relay copy and sound listener that uses its token.
        _stop.Cancel();
        try { _listener.Stop(); } catch { }
    }
}
