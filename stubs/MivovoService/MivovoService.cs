// STAND-IN for the MIVOVO service: the listener. It takes TLS connections, reads newline-delimited
// JSON ChatMessage lines (payloads as JSON strings in Text, the session token in Token) and answers
// each account request with one line, computed from MivovoState, which keeps everything in memory.
// It also runs a ServerHost for each server it hosts, on the same certificate, while it runs.

using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Mivovo.Models;

namespace Mivovo.StandIns;

/// <summary>The MIVOVO service stand-in: one listener, one line loop per connection.</summary>
public sealed class MivovoService
{
    private readonly IPAddress _address;
    private readonly X509Certificate2 _certificate;
    private readonly HashSet<Link> _links = new();
    private readonly Dictionary<string, ServerHost> _hosts = new();
    private TcpListener? _listener;
    private Timer? _cpuClock;

    /// <summary>The connections open now, and whose sessions each one has carried.</summary>
    private sealed class Link(TcpClient socket)
    {
        public TcpClient Socket { get; } = socket;
        public HashSet<string> Present { get; } = new();
    }

    /// <summary>A reply line: its type and the payload that goes, as JSON, in its Text.</summary>
    private sealed record Reply(string Type, object Payload);

    public MivovoService(IPAddress address, int port, X509Certificate2 certificate)
    {
        _address = address;
        Port = port;
        _certificate = certificate;
        // The hosted servers get every other port above this one: each one's voice rides on its port+1.
        State = new MivovoState(port + 2) { OpenServer = OpenServer, CloseServer = CloseServer };
    }

    public int Port { get; }

    /// <summary>Everything the service knows. It outlives Stop, so a stopped service can start again.</summary>
    public MivovoState State { get; }

    /// <summary>A self-signed certificate: the program trusts a service on first use.</summary>
    public static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=MIVOVO service stand-in", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    public void Start()
    {
        var listener = new TcpListener(_address, Port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        _listener = listener;
        _ = AcceptAsync(listener);
        _cpuClock = new Timer(_ => { lock (State) State.MeasureCpu(); }, null, TimeSpan.Zero, TimeSpan.FromSeconds(15));
        lock (State)
        {
            foreach (var server in State.Servers)
            {
                OpenServer(server);
            }
        }
    }

    /// <summary>Stops listening and closes every connection.</summary>
    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
        _cpuClock?.Dispose();
        lock (State)
        {
            foreach (var server in State.Servers)
            {
                CloseServer(server);
            }
        }

        lock (_links)
        {
            foreach (var link in _links)
            {
                link.Socket.Close();
            }
        }
    }

    /// <summary>Starts a hosted server's listener: false only when its ports are taken.</summary>
    private bool OpenServer(HostedServer server)
    {
        if (_listener is null || _hosts.ContainsKey(server.Id)) return true;
        try
        {
            _hosts[server.Id] = new ServerHost(server, State, _address, _certificate);
        }
        catch (SocketException)
        {
            return false;
        }

        server.Running = true;
        return true;
    }

    private void CloseServer(HostedServer server)
    {
        if (_hosts.Remove(server.Id, out var host)) host.Stop();
        server.Running = false;
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient socket;
            try
            {
                socket = await listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;   // stopped
            }

            _ = ServeAsync(new Link(socket));
        }
    }

    private async Task ServeAsync(Link link)
    {
        lock (_links)
        {
            _links.Add(link);
        }

        try
        {
            using var tls = new SslStream(link.Socket.GetStream());
            using (var handshake = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, handshake.Token);
            }

            using var reader = new StreamReader(tls, Encoding.UTF8);
            await using var writer = new StreamWriter(tls, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            while (await reader.ReadLineAsync() is { } line)
            {
                ChatMessage? request;
                try
                {
                    request = JsonSerializer.Deserialize<ChatMessage>(line);
                }
                catch (JsonException)
                {
                    continue;
                }

                if (request is null)
                {
                    continue;
                }

                Reply? reply;
                var timer = Stopwatch.StartNew();
                lock (State)
                {
                    reply = Answer(link, request);
                    if (reply is not null) State.Timed(request.Type, timer.Elapsed.TotalMilliseconds);
                }

                if (reply is null)
                {
                    continue;
                }

                await writer.WriteLineAsync(JsonSerializer.Serialize(new
                {
                    reply.Type,
                    Text = JsonSerializer.Serialize(reply.Payload, reply.Payload.GetType())
                }));
                if (reply.Type == "auth_required")
                {
                    // A connection without a session is closed, gently: what the client sent after
                    // it is read and dropped, so a reset can't take this line with it.
                    link.Socket.Client.Shutdown(SocketShutdown.Send);
                    using var linger = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    while (await reader.ReadLineAsync(linger.Token) is not null)
                    {
                    }

                    break;
                }
            }
        }
        catch (Exception)
        {
            // A dropped or broken connection ends only itself.
        }
        finally
        {
            lock (_links)
            {
                _links.Remove(link);
            }

            lock (State)
            {
                State.LeaveAll(link.Present);
            }

            link.Socket.Close();
        }
    }

    /// <summary>One request's one reply, or null for what gets none (ping, a type it doesn't know).</summary>
    private Reply? Answer(Link link, ChatMessage m)
    {
        var q = new Body(m.Text);
        var s = State;
        switch (m.Type)
        {
            case "ping":
                return null;
            case "login":
                return Result(m.Type, s.Login(q));
            case "register":
                return Result(m.Type, s.Register(q));
            case "resume_session":
                return new Reply("resume_result", s.Resume(m.Token, q));
        }

        if (s.BySession(m.Token) is not { } me)
        {
            return new Reply("auth_required", new { Message = "Your login has expired. Log in again." });
        }

        if (m.Type is not ("logout" or "going_offline"))
        {
            s.Arrive(link.Present, me);
        }

        return m.Type switch
        {
            // The account
            "logout" => Result(m.Type, s.Logout(m.Token!, link.Present)),
            "going_offline" => Result(m.Type, s.GoingOffline(me, link.Present)),
            "set_status" => Result(m.Type, s.SetStatus(me, q)),
            "get_my_profile" => new Reply("my_profile", s.Profile(me)),
            "set_display_name" => Result(m.Type, s.SetDisplayName(me, q)),
            "set_name_color" => Result(m.Type, s.SetNameColor(me, q)),
            "set_avatar" => Result(m.Type, s.SetAvatar(me, q)),
            "change_password" => Result(m.Type, s.ChangePassword(me, m.Token!, q)),

            // Friends
            "add_friend" => Result(m.Type, s.AddFriend(me, q)),
            "respond_friend_request" => Result(m.Type, s.RespondFriendRequest(me, q)),
            "remove_friend" => Result(m.Type, s.RemoveFriend(me, q)),
            "get_friends" => new Reply("friends_list", s.Friends(me)),
            "invite_to_server" => Result(m.Type, s.InviteToServer(me, q)),
            "respond_server_invite" => Result(m.Type, s.RespondServerInvite(me, q)),
            "block_user" => Result(m.Type, s.Block(me, q)),
            "unblock_user" => Result(m.Type, s.Unblock(me, q)),
            "get_blocked" => new Reply("blocked_list", s.BlockedList(me)),

            // Direct messages
            "send_dm" => Result(m.Type, s.SendDm(me, q)),
            "edit_dm" => Result(m.Type, s.EditDm(me, q)),
            "delete_dm" => Result(m.Type, s.DeleteDm(me, q)),
            "delete_dm_conversation" => Result(m.Type, s.DeleteDmConversation(me, q)),
            "react_dm" => Result(m.Type, s.ReactDm(me, q)),
            "get_dm_conversations" => new Reply("dm_conversations", s.DmConversations(me)),
            "get_dm_messages" => new Reply("dm_messages", s.DmMessages(me, q)),
            "get_dm_image" => new Reply("dm_image", s.DmImage(me, q)),
            "dm_file_begin" => new Reply("dm_file_upload", s.BeginDmFile(me, q)),
            "dm_file_chunk" => new Reply("dm_file_upload", s.DmFileChunk(me, q)),
            "dm_file_cancel" => new Reply("dm_file_upload", s.CancelDmFile(me, q)),
            "get_dm_file" => new Reply("dm_file_data", s.DmFile(me, q)),
            "get_forward_targets" => new Reply("forward_targets", s.ForwardTargets(me)),
            "forward_message" => Result(m.Type, s.Forward(me, q)),

            // Hosted servers
            "create_server" => new Reply("create_server_result", s.CreateServer(me, q)),
            "get_my_servers" => new Reply("my_servers", s.MyServers(me, q)),
            "get_invite_code" => new Reply("invite_code_result", s.InviteCode(me, q)),
            "join_by_invite" => new Reply("join_by_invite_result", s.JoinByInvite(me, q)),
            "leave_server" => Result(m.Type, s.LeaveServer(me, q)),
            "delete_server" => Result(m.Type, s.DeleteServer(me, q)),

            // The rest
            "get_fleet" => new Reply("fleet", new FleetPayload { Ships = new(me.Fleet) }),
            "set_fleet" => Result(m.Type, s.SetFleet(me, q)),
            "set_card_back" => Result(m.Type, s.SetCardBack(me, q)),
            "card_backs" => new Reply("card_backs", s.CardBacks(q)),
            "my_trades" => new Reply("my_trades", s.MyTrades(me)),
            // The GIF service (Klipy) can't be had here: every search finds nothing.
            "klipy_search" => new Reply("klipy_results", new KlipyResultsPayload { Success = true }),
            "klipy_shared" => new Reply("klipy_shared_result", new { Success = true }),
            // Nor can the ad service: the service's own house ads stand in (MivovoState.Extras.cs).
            "ads" => new Reply("ads", s.Ads(me)),
            "ad_image" => new Reply("ad_image", s.AdImage(q)),
            "ad_event" => Result(m.Type, s.AdEvent(q)),
            "dev_check" => new Reply("dev_check", s.DevCheck(me)),
            "dev_overview" => new Reply("dev_overview", s.DevOverview(me)),
            "dev_history" => new Reply("dev_history", s.DevHistory(me)),
            _ => null,
        };
    }

    private static Reply Result(string type, Outcome outcome) => new(type + "_result", outcome);
}
