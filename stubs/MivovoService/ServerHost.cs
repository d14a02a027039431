// STAND-IN for the servers the MIVOVO service hosts: one server's listener. It takes TLS
// connections on the server's port (the service's certificate), reads newline-delimited JSON
// ChatMessage lines and hands each to the HostedServer, and relays the voice datagrams that come
// to UDP port+1. Everything is decided under the lock on MivovoState; lines go out through each
// connection's own queue, so nothing waits on a socket while the lock is held.

using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo.StandIns;

/// <summary>One connection to a hosted server: whose it is, and where its voice stands.</summary>
public sealed class Conn
{
    private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>();

    public Account? Account { get; set; }
    public Member? Member { get; set; }
    /// <summary>Joined only to carry voice (a "voice keeper"): not shown as present.</summary>
    public bool VoiceOnly { get; set; }
    public string? VoiceChannel { get; set; }
    public bool Streaming { get; set; }
    public DateTime Since { get; } = DateTime.UtcNow;
    public DateTime LastHeard { get; set; } = DateTime.UtcNow;

    // The voice session: its id and key, the counter of what was sealed for this side, the
    // numbers already taken from it, and the UDP address its datagrams come from.
    public uint SessionId { get; set; }
    public AesGcm? VoiceKey { get; set; }
    public ulong SealCounter;
    public ReplayWindow Replay;
    public IPEndPoint? Udp { get; set; }

    /// <summary>Ends 2 s after Close: the time the client has to read its last lines and hang up.</summary>
    public CancellationTokenSource Linger { get; } = new();

    public bool Closed { get; private set; }

    public void Send(string line) => _outbox.Writer.TryWrite(line);

    /// <summary>Sends what is queued, then hangs up.</summary>
    public void Close()
    {
        if (Closed) return;
        Closed = true;
        _outbox.Writer.TryComplete();
        Linger.CancelAfter(TimeSpan.FromSeconds(2));
        VoiceKey?.Dispose();
        VoiceKey = null;
    }

    public async Task WriteAsync(StreamWriter writer, Socket socket)
    {
        try
        {
            await foreach (var line in _outbox.Reader.ReadAllAsync())
            {
                await writer.WriteLineAsync(line);
            }

            // Half-closed only: what the client still sends is read and dropped, so a reset can't
            // take the last lines with it.
            socket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>A hosted server's TCP and UDP listeners.</summary>
public sealed class ServerHost
{
    private readonly HostedServer _server;
    private readonly object _lock;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;
    private readonly UdpClient _voice;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Listens at once; throws a SocketException when either port is taken.</summary>
    public ServerHost(HostedServer server, object stateLock, IPAddress address, X509Certificate2 certificate)
    {
        _server = server;
        _lock = stateLock;
        _certificate = certificate;
        _listener = new TcpListener(address, server.Port);
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start();
        try
        {
            _voice = new UdpClient(new IPEndPoint(address, server.Port + 1));
        }
        catch (SocketException)
        {
            _listener.Stop();
            throw;
        }

        _ = AcceptAsync();
        _ = RelayAsync();
    }

    /// <summary>Stops listening and hangs up on everyone. The caller holds the state's lock.</summary>
    public void Stop()
    {
        _stop.Cancel();
        _listener.Stop();
        _voice.Dispose();
        foreach (var conn in _server.Links.ToList())
        {
            conn.Close();
        }
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(_stop.Token));
            }
            catch (Exception)
            {
                return;   // stopped
            }
        }
    }

    private async Task ServeAsync(TcpClient socket)
    {
        var conn = new Conn();
        using var ending = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, conn.Linger.Token);
        try
        {
            using var tls = new SslStream(socket.GetStream());
            using (var handshake = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, handshake.Token);
            }

            using var reader = new StreamReader(tls, Encoding.UTF8);
            await using var writer = new StreamWriter(tls, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var writing = conn.WriteAsync(writer, socket.Client);
            lock (_lock)
            {
                _server.Links.Add(conn);
            }

            while (await reader.ReadLineAsync(ending.Token) is { } line)
            {
                ChatMessage? message;
                try
                {
                    message = JsonSerializer.Deserialize<ChatMessage>(line);
                }
                catch (JsonException)
                {
                    continue;
                }

                if (message is not null)
                {
                    lock (_lock)
                    {
                        _server.Handle(conn, message, line);
                    }
                }
            }

            lock (_lock)
            {
                _server.Drop(conn);
            }

            await writing;
        }
        catch (Exception)
        {
            lock (_lock)
            {
                // Broken off, unless it was this side that hung up.
                _server.Drop(conn, lost: !conn.Closed);
            }
        }
        finally
        {
            socket.Close();
        }
    }

    private async Task RelayAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await _voice.ReceiveAsync(_stop.Token);
            }
            catch (SocketException)
            {
                continue;
            }
            catch (Exception)
            {
                return;   // stopped
            }

            List<(byte[] Datagram, IPEndPoint To)> relayed;
            lock (_lock)
            {
                relayed = _server.Relay(received.Buffer, received.RemoteEndPoint);
            }

            foreach (var (datagram, to) in relayed)
            {
                try
                {
                    await _voice.SendAsync(datagram, to);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
