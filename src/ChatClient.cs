using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Mivovo.Models;

namespace Mivovo.Services;

/// <summary>
/// TCP chat client: new-line-delimited JSON, same wire protocol the Linux
/// server understands. Created fresh per session attempt, so a client that
/// failed to connect is simply disposed and replaced.
/// </summary>
public class ChatClient : IDisposable
{
    private const int ProtocolVersion = MivovoProtocol.Version;
    /// <summary>
    /// Lower bound in seconds on the interval the server asks pings to come at.
    /// </summary>
    private const int MinimumKeepAliveSeconds = 5;

    /// <summary>
    /// Covers the TCP connect and the TLS handshake together.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(8);

    private static readonly string AppVersion =
        typeof(ChatClient).Assembly.GetName().Version is { } version
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : "";

    private TcpClient? _client;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private CancellationTokenSource? _cts;
    private bool _sendsToken;
    /// <summary>
    /// Bumped once per opened connection. Receive and keep-alive loops capture their value and stop
    /// acting once it moves on. Events that carry a generation let listeners drop answers from an
    /// older connection.
    /// </summary>
    private int _connectionGeneration;

    /// <summary>
    /// Falls back to "You" when ConnectAsync gets a blank name.
    /// </summary>
    public string Username { get; private set; } = "You";

    /// <summary>
    /// The address this connection was made to. The live call uses it to
    /// decide where its own UDP audio goes: a server behind its provider's
    /// firewall answers one host and is heard on another, and the failure in
    /// front of people carrying a call read as "call ID mismatch".
    /// </summary>
    public string Host { get; private set; } = "";

    /// <summary>Name color as a "#RRGGBB" string (ChatMessage.Color format).</summary>
    public string NameColor { get; set; } = "#5865F2";

    /// <summary>
    /// Static, so it is shared by every ChatClient in the process. SendRawAsync reads it at send
    /// time, so a change here reaches every account connection from its next message on. Set by a
    /// successful login or registration, and by ResumeSessionAsync.
    /// </summary>
    public static string? SessionToken
    {
        get;
        set;
    }

    /// <summary>
    /// Raised when the server says this connection's login is no longer valid.
    /// Listeners should marshal onto the UI thread themselves.
    /// </summary>
    public static event Action? SessionExpired;

    public event Action<ChatMessage>? MessageReceived;
    public event Action<Dictionary<string, List<VoiceParticipant>>>? VoiceStateReceived;

    /// <summary>
    /// The name, icon, banner and home server of the server we're connected to.
    /// Arrives once the login is accepted, and again if the staff change any
    /// of it.
    /// </summary>
    public event Action<ServerIdentityPayload, int>? ServerIdentityReceived;
    /// <summary>
    /// The organisation fleet pushed by the home server we're connected to
    /// right now: every member server's ships and points plus the stakes among
    /// them. The name carries the home server, which is the key the sidebar and
    /// the placard both draw it under.
    /// </summary>
    public event Action<OrgFleetPayload, int>? OrgFleetReceived;

    /// <summary>
    /// Asks the home server for each member's fleet, which only the owner may
    /// see. The answer arrives through <see cref="OrgFleetMembersReceived"/>;
    /// a refusal comes as <see cref="PermissionDenied"/>.
    /// </summary>
    public Task RequestOrgFleetMembersAsync() =>
        SendRawLineAsync(JsonSerializer.Serialize(new { Type = "org_fleet_members", Text = "" }));
    public event Action<OrgFleetMembersPayload, int>? OrgFleetMembersReceived;
    /// <summary>
    /// How the community voted on events: each event's per-answer counts,
    /// sent whenever one of them changes and once when the server is
    /// opened.
    /// </summary>
    public event Action<EventTalliesPayload, int>? EventTalliesReceived;
    /// <summary>Answers a card's Yes, Maybe or No.</summary>
    public Task SetEventRsvpAsync(string eventId, string answer) =>
        SendRawAsync(new ChatMessage { Type = "event_rsvp", Target = eventId, Text = answer });
    public event Action<LevelsPayload, int>? LevelsReceived;

    public event Action<TradesPayload, int>? TradesReceived;
    /// <summary>The outcome of one ledger action of ours.</summary>
    public event Action<TradeResultPayload, int>? TradeResultReceived;
    /// <summary>One commander's trade log, answering TradeReputation.</summary>
    public event Action<RepDetailPayload, int>? RepDetailReceived;

    /// <summary>
    /// Runs one trade action against the ledger. <paramref name="body"/> is
    /// the JSON payload for that action; the server answers on
    /// <see cref="TradeResultReceived"/>, and actions that change the list
    /// (post, buy, complete, remove) also answer again on
    /// <see cref="TradesReceived"/>.
    /// </summary>
    public Task SendTradeAsync(string type, object body) =>
        SendRawLineAsync(JsonSerializer.Serialize(new
        {
            Type = type,
            Text = JsonSerializer.Serialize(body)
        }));

    public event Action<SoundboardPayload, int>? SoundboardReceived;
    /// <summary>Someone played a sound; just the name and the commander to credit.</summary>
    public event Action<SoundboardPlayedPayload, int>? SoundboardPlayed;
    /// <summary>A sound's audio, sent only to the commander who played it.</summary>
    public event Action<SoundboardClipPayload, int>? SoundboardClipReceived;
    /// <summary>Whether a change to the library worked, and what to say to the player.</summary>
    public event Action<SoundboardResultPayload, int>? SoundboardResultReceived;

    /// <summary>
    /// Uploads a clip. <paramref name="clip"/> is the server-ready MP3 the
    /// editor cut and encoded; the server re-checks the length before storing.
    /// </summary>
    public Task AddSoundAsync(string name, string emoji, int volume, byte[] clip) =>
        SendRawLineAsync(JsonSerializer.Serialize(new
        {
            Type = "soundboard_add",
            Text = JsonSerializer.Serialize(new
            {
                Name = name,
                Emoji = emoji,
                Volume = volume,
                AudioBase64 = Convert.ToBase64String(clip)
            })
        }));

    /// <summary>
    /// Changes a sound's name, emoji or volume. The audio itself never changes.
    /// </summary>
    public Task EditSoundAsync(string id, string name, string emoji, int volume) =>
        SendRawLineAsync(JsonSerializer.Serialize(new
        {
            Type = "soundboard_edit",
            Text = JsonSerializer.Serialize(new { Id = id, Name = name, Emoji = emoji, Volume = volume })
        }));

    public Task DeleteSoundAsync(string id) =>
        SendRawLineAsync(JsonSerializer.Serialize(new { Type = "soundboard_delete", Text = id }));

    /// <summary>Fetches one sound's audio; the server answers with it.</summary>
    public Task GetSoundAsync(string id) =>
        SendRawLineAsync(JsonSerializer.Serialize(new { Type = "soundboard_get", Text = id }));

    /// <summary>Asks the server to play one of this server's sounds for everyone.</summary>
    public Task PlaySoundAsync(string id) =>
        SendRawLineAsync(JsonSerializer.Serialize(new
        {
            Type = "soundboard_play",
            Text = JsonSerializer.Serialize(new { Id = id })
        }));

    /// <summary>Plays a sound this server doesn't have, from an invite's embed.</summary>
    public Task PlayOutsideSoundAsync(SoundboardSoundPayload sound, byte[] clip) =>
        SendRawLineAsync(JsonSerializer.Serialize(new
        {
            Type = "soundboard_play",
            Text = JsonSerializer.Serialize(new
            {
                Id = sound.Id,
                sound.Name,
                sound.Emoji,
                sound.Volume,
                AudioBase64 = Convert.ToBase64String(clip)
            })
        }));

    /// <summary>
    /// Sets the level half of a member's name tag. Sent by an owner only, and
    /// the server re-checks that: <paramref name="memberKey"/> is the roster
    /// key of whoever carries the tag.
    /// </summary>
    public Task SetMemberLevelAsync(string memberKey, int level) =>
        SendRawAsync(new ChatMessage { Type = "set_level", Target = memberKey, Text = level.ToString() });
    public event Action<List<UserRoleInfo>>? RosterReceived;
    public event Action<string>? PermissionDenied;

    /// <summary>Fires when the connection drops: remote close, read error, or <see cref="Disconnect"/>.</summary>
    public event Action? Disconnected;

    /// <summary>
    /// The server told this client to leave (someone used /kick on it).
    /// Carries the moderator's message. Nothing else in the session shuts
    /// down automatically, so the UI is expected to listen for this and shut
    /// the session down itself, on the UI thread.
    /// </summary>
    public event Action<string>? Kicked;

    /// <summary>
    /// An account avatar this server knows about. Raised both for the
    /// commanders already here when we join, and for a commander's new picture
    /// while we're here: the arguments are their username and their picture,
    /// base64 encoded.
    /// </summary>
    public event Action<string, string>? AvatarReceived;

    /// <summary>
    /// A commander's name color, sent alongside their avatar and for the same
    /// reason: a name's color belongs to the commander, not to each place it's
    /// read. The arguments are their username and their color as "#RRGGBB".
    /// </summary>
    public event Action<string, string>? NameColorReceived;

    /// <summary>The server handed us the id and key of our voice session.</summary>
    public event Action<uint, byte[], int>? VoiceSessionReceived;

    /// <summary>Our own membership arrived, which is what draws the mod actions.</summary>
    public event Action<OwnMembershipPayload, int>? OwnMembershipReceived;

    /// <summary>Someone changed the text of one of their own messages here.</summary>
    public event Action<string, MessageEditedPayload, int>? MessageEdited;

    /// <summary>Somebody reacted, or took a reaction back, on a message here.</summary>
    public event Action<string, MessageReactionsPayload, int>? MessageReactionsChanged;

    /// <summary>Asks the server to set or toggle one reaction.</summary>
    public Task ReactAsync(string channel, long seq, string emoji) =>
        SendRawLineAsync(JsonSerializer.Serialize(new
        {
            Type = "react",
            Channel = channel,
            Text = JsonSerializer.Serialize(new { Seq = seq, Emoji = emoji })
        }));
    /// <summary>A message here was removed. The arguments are the channel and the message's seq.</summary>
    public event Action<string, long, int>? MessageDeleted;
    public event Action<ServerRolesPayload, int>? ServerRolesReceived;
    public event Action<ReadStatePayload, int>? ReadStateReceived;
    public event Action<ServerFeaturesPayload, int>? ServerFeaturesReceived;
    /// <summary>
    /// Our voice session was taken over from somewhere else. The argument is
    /// the server's message.
    /// </summary>
    public event Action<string, int>? VoiceMovedElsewhere;
    /// <summary>
    /// An administrator moved us into the named channel. Only meaningful while
    /// we're still connected to the server: the UI takes the call into that
    /// room. The arguments are the channel and who moved us.
    /// </summary>
    public event Action<string, string, int>? VoiceMovedTo;

    /// <summary>
    /// The screen-sharing pass this server is issuing, sealed under the shared
    /// screen key. Releasing it is how the owner picks a sender; losing it is
    /// what stops a sharer the very next time one joins.
    /// </summary>
    public event Action<StreamPassPayload, int>? StreamPassReceived;
    /// <summary>
    /// The arguments are the channel's old name, its new name, and the generation; both names are
    /// non-empty.
    /// </summary>
    public event Action<string, string, int>? ChannelRenamed;
    /// <summary>
    /// The last lines posted to this server, sent once when we join.
    /// </summary>
    public event Action<List<ChatMessage>>? ChatHistoryReceived;

    /// <summary>True while the TCP connection is open (<see cref="Disconnect"/> closes it).</summary>
    public bool IsConnected => _client?.Connected ?? false;

    /// <summary>The generation of the connection currently open: the one minted by the latest ConnectAsync or ConnectWithoutJoiningAsync.</summary>
    public int CurrentGeneration => _connectionGeneration;

    /// <summary>
    /// Whether this connection is encrypted. The server tells a client apart by
    /// what it sends first, and some hosting providers block whole ports, so a
    /// client has to be able to put a plain connection on the encrypted port too.
    /// </summary>
    public bool IsSecure { get; private set; }

    /// <summary>
    /// Keeps whole lines from interleaving; see SendRawLineAsync.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// Opens the TCP connection and, when secure, the TLS layer over it. On a handshake failure the
    /// socket is closed before the exception leaves.
    /// </summary>
    private async Task<Stream> OpenAsync(string host, int port, bool secure)
    {
        // The deadline has to cover the TLS handshake as well as the connect.
        _client = new TcpClient();
        // The 8 seconds are shared: a connect that takes 6 leaves 2 for the handshake. A handshake
        // that runs out of time lands in the general catch below and is reported as a
        // SecureConnectionException, not a TimeoutException.
        using var timeout = new CancellationTokenSource(ConnectTimeout);

        try
        {
            await _client.ConnectAsync(host, port, timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // Only the connect step's timeout becomes a TimeoutException. With the 8-second
            // timeout the message ends "after 8 seconds."
            throw new TimeoutException(
                $"No answer from {host} on port {port} after {ConnectTimeout.TotalSeconds:0} seconds.");
        }

        if (!secure)
        {
            return _client.GetStream();
        }

        string? presented = null;
        var changed = false;
        // Acceptance rests on the SHA-256 fingerprint recorded for this host through ServiceTrust;
        // the chain and SslPolicyErrors are not consulted. presented and changed are captured so
        // the catch below can tell a fingerprint mismatch apart from any other handshake failure.
        var encrypted = new SslStream(_client.GetStream(), leaveInnerStreamOpen: false, delegate
            (object _, X509Certificate? certificate, X509Chain? _, SslPolicyErrors _)
        {
            // No certificate is refused without touching ServiceTrust. Since changed stays false,
            // this surfaces as a SecureConnectionException, not an identity change.
            if (certificate == null)
            {
                return false;
            }

            presented = certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);

            switch (ServiceTrust.Check(host, presented))
            {
                case ServiceTrustVerdict.Trusted:
                    return true;
                case ServiceTrustVerdict.FirstTime:
                    // First certificate seen for this host: its fingerprint is stored and
                    // accepted. Later connections to the same host are compared against it by
                    // ServiceTrust.Check.
                    ServiceTrust.Trust(host, presented);
                    return true;
                default:
                    // The address answers with a different certificate than the
                    // one we pinned earlier: remember it, so the dialog the user
                    // is shown can name it, and refuse.
                    changed = true;
                    return false;
            }
        });

        try
        {
            await encrypted.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
            }, timeout.Token);

            return encrypted;
        }
        catch (Exception ex)
        {
            // A failed handshake is reported as its own error, so the caller can
            // tell it apart from a timeout. If the rejection was the certificate
            // check, that is what gets reported instead.
            try
            {
                encrypted.Dispose();
            }
            catch
            {
                // Teardown only: the error that matters is the one below.
            }

            // The SslStream was created with leaveInnerStreamOpen false, so disposing it already
            // closed the network stream. This closes the socket itself before the exception
            // leaves.
            _client.Close();

            if (changed && presented != null)
            {
                // Both conditions hold only when the callback reached the mismatch branch, so this
                // exception names the fingerprint the address presents now.
                throw new ServiceIdentityChangedException(host, presented);
            }

            throw new SecureConnectionException(
                $"Couldn't set up a secure connection with {host} on port {port}. " +
                "If that's a MIVOVO service, it may be running an older version that needs updating.",
                ex);
        }
    }

    public async Task ConnectAsync(string host, int port, string username, string deviceId, bool secure = false, bool voiceOnly = false)
    {
        // A blank or whitespace name becomes "You", both locally and in the join line.
        Username = string.IsNullOrWhiteSpace(username) ? "You" : username;
        // Set before the connection is attempted, so Host holds the address even if OpenAsync
        // throws.
        Host = host;
        IsSecure = secure;

        var stream = await OpenAsync(host, port, secure);
        _reader = new StreamReader(stream, Encoding.UTF8);
        _writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
        _cts = new CancellationTokenSource();
        // Join connections attach no token to each line; a secure one authenticated once through
        // auth above.
        _sendsToken = false;

        // Only secure connections authenticate. A missing token goes out as an empty string, and
        // Channel carries the protocol version as text.
        if (secure)
        {
            // Before anything else: everything is refused until this lands.
            await SendRawAsync(new ChatMessage
            {
                Type = "auth",
                Text = SessionToken ?? "",
                Channel = ProtocolVersion.ToString()
            });
        }

        // Sent after auth on the same writer, with each send awaited, so on a secure connection
        // the server always reads auth first.
        await SendRawAsync(new ChatMessage
        {
            Type = "join",
            User = Username,
            Text = Username + " joined",
            Color = NameColor,
            // Only a server without accounts is told the device id; a secured
            // one knows who this is from the session.
            DeviceId = secure ? "" : deviceId,
            Target = voiceOnly ? "voice-only" : null
        });

        // The loop reads the generation of the session it belongs to, so that
        // leaving and rejoining can never let the previous one keep a journal open.
        var generation = Interlocked.Increment(ref _connectionGeneration);
        // The loop starts only after auth and join are written; any replies that arrive first wait
        // in the stream until it reads them. Its exceptions are swallowed inside, so nothing
        // observes this task.
        _ = Task.Run(() => ReceiveLoopAsync(_cts.Token, generation));
    }

    /// <summary>Opens a connection for account work, without joining any server.</summary>
    public async Task ConnectWithoutJoiningAsync(string host, int port)
    {
        // Account connections are always encrypted, so the certificate check in OpenAsync always
        // applies to them.
        var stream = await OpenAsync(host, port, secure: true);
        _reader = new StreamReader(stream, Encoding.UTF8);
        _writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
        _cts = new CancellationTokenSource();
        // From here on, every ChatMessage sent through SendRawAsync picks up the static
        // SessionToken current at the moment it is written.
        _sendsToken = true;

        // No join, and no `auth` either: the stored session token goes out with every message from here on.
        var generation = Interlocked.Increment(ref _connectionGeneration);
        _ = Task.Run(() => ReceiveLoopAsync(_cts.Token, generation));
    }

    public Task<(bool Success, string Message, string UserId)> RegisterAsync(string username, string email, string password)
    {
        // The send is not awaited. The returned task completes from the reply line, or fails
        // through FailWaits if the connection ends first. Without RunContinuationsAsynchronously,
        // the caller's code after its await may run on the receive loop before it reads the next
        // line.
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "register",
            Text = JsonSerializer.Serialize(new { Username = username, Email = email, Password = password, CurrentVersion = ProtocolVersion, AppVersion })
        });
        return _resultTcs.Task;
    }

    /// <summary>
    /// Starts a session with a token kept on this machine: a resumed session
    /// is checked by the same path that checks a login.
    /// </summary>
    public Task<(bool Success, string Message, string UserId)> ResumeSessionAsync(string token)
    {
        // This connection's sends go out with the token from the last login -
        // which, on a second device, is not the one just resumed.
        SessionToken = token;
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "resume_session",
            Text = JsonSerializer.Serialize(new { CurrentVersion = ProtocolVersion, AppVersion })
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> LoginAsync(string username, string password)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "login",
            // AppVersion goes alongside it, so a server that checks the version
            // can say what is out of date.
            Text = JsonSerializer.Serialize(new { Username = username, Password = password, CurrentVersion = ProtocolVersion, AppVersion })
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> LogoutAsync(string token)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage { Type = "logout", Token = token });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> SetStatusAsync(string status)   
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "set_status",
            Text = JsonSerializer.Serialize(new { Status = status })   
        });
        return _resultTcs.Task;
    }

    /// <summary>
    /// Asks the server to tell this client's friends that it's leaving, while
    /// there's still something to send the news on. A client that simply
    /// vanishes can't say it.
    /// </summary>
    public Task<(bool Success, string Message, string UserId)> GoingOfflineAsync()
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "going_offline",
            Text = "{}"
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> AddFriendAsync(string myUserId, string friendUsername)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "add_friend",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, FriendUsername = friendUsername })
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> RespondToFriendRequestAsync(string myUserId, string fromUserId, bool accept)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "respond_friend_request",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, FromUserId = fromUserId, Accept = accept })
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> RemoveFriendAsync(string myUserId, string friendUserId)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "remove_friend",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, FriendUserId = friendUserId })
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> InviteToServerAsync(string myUserId, string friendUsername, string serverName, string host, int port, string serverId = "")
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "invite_to_server",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, FriendUsername = friendUsername, ServerName = serverName, Host = host, Port = port, ServerId = serverId })
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> RespondToServerInviteAsync(string myUserId, string inviteId, bool accept)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "respond_server_invite",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, InviteId = inviteId, Accept = accept })
        });
        return _resultTcs.Task;
    }

    private TaskCompletionSource<FriendsListPayload>? _friendsTcs;

    public Task<FriendsListPayload> GetFriendsAsync(string myUserId)
    {
        _friendsTcs = new TaskCompletionSource<FriendsListPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "get_friends",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId })
        });
        return _friendsTcs.Task;
    }
    public Task<(bool Success, string Message, string UserId)> SetAvatarAsync(string myUserId, string avatarBase64)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "set_avatar",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, AvatarBase64 = avatarBase64 })
        });
        return _resultTcs.Task;
    }

    /// <summary>
    /// Sends a private message. A picture goes with its preview; without one
    /// the message may instead carry an uploaded file.
    /// </summary>
    public Task<(bool Success, string Message, string UserId)> SendDmAsync(string myUserId, string toUsername, string text,
        byte[]? picture = null, byte[]? preview = null, string? replyToId = null, string? fileUploadId = null)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        // With a picture, FileUploadId is not sent, so a message carries either a picture or a
        // file. A null preview goes out as an empty base64 string.
        _ = SendRawAsync(new ChatMessage
        {
            Type = "send_dm",
            Text = picture is null
                ? JsonSerializer.Serialize(new
                {
                    MyUserId = myUserId,
                    ToUsername = toUsername,
                    Text = text,
                    ReplyToId = replyToId,
                    FileUploadId = fileUploadId
                })
                : JsonSerializer.Serialize(new
                {
                    MyUserId = myUserId,
                    ToUsername = toUsername,
                    Text = text,
                    PictureBase64 = Convert.ToBase64String(picture),
                    PreviewBase64 = Convert.ToBase64String(preview ?? Array.Empty<byte>()),
                    ReplyToId = replyToId
                })
        });
        return _resultTcs.Task;
    }

    /// <summary>Sets or toggles one reaction on a private message.</summary>
    public Task<(bool Success, string Message, string UserId)> ReactDmAsync(string myUserId, string withUsername, string id, string emoji)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "react_dm",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, WithUsername = withUsername, Id = id, Emoji = emoji })
        });
        return _resultTcs.Task;
    }

    private TaskCompletionSource<ForwardTargetsPayload>? _forwardTargetsTcs;

    /// <summary>The places we can put a forwarded message in.</summary>
    public Task<ForwardTargetsPayload> GetForwardTargetsAsync(string myUserId)
    {
        _forwardTargetsTcs = new TaskCompletionSource<ForwardTargetsPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "get_forward_targets",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId })
        });
        return _forwardTargetsTcs.Task;
    }

    /// <summary>
    /// Sends a message somewhere we can post as ourselves. The text is the
    /// same one the original carried, so the destination shows exactly what
    /// everyone else saw.
    /// </summary>
    public Task<(bool Success, string Message, string UserId)> ForwardMessageAsync(
        string myUserId,
        string fromServerId, string fromChannel, long fromSeq,
        string fromDmWith, string fromDmId,
        string toServerId, string toChannel, string toUsername)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "forward_message",
            Text = JsonSerializer.Serialize(new
            {
                MyUserId = myUserId,
                FromServerId = fromServerId,
                FromChannel = fromChannel,
                FromSeq = fromSeq,
                FromDmWith = fromDmWith,
                FromDmId = fromDmId,
                ToServerId = toServerId,
                ToChannel = toChannel,
                ToUsername = toUsername,
            })
        });
        return _resultTcs.Task;
    }

    /// <summary>Fetches the preview or the full-size copy of a direct message's picture from the server.</summary>
    private TaskCompletionSource<PictureReplyPayload>? _dmImageTcs;

    /// <summary>
    /// Unlike RequestPictureAsync, this uses a single slot and no timeout. A new call replaces the
    /// wait, and a lost connection makes the await throw through FailWaits instead of returning an
    /// empty fetch.
    /// </summary>
    public async Task<PictureFetch> GetDmImageAsync(string myUserId, string withUsername, string id, bool full)
    {
        // RunContinuationsAsynchronously keeps the caller's code after its await off the receive
        // loop, so the loop goes on reading while the picture is decoded.
        var wait = _dmImageTcs = new TaskCompletionSource<PictureReplyPayload>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        await SendRawAsync(new ChatMessage
        {
            Type = "get_dm_image",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, WithUsername = withUsername, Id = id, Full = full })
        });

        var reply = await wait.Task;
        if (reply.Missing)
        {
            return new PictureFetch(null, Missing: true);
        }

        if (string.IsNullOrEmpty(reply.Data))
        {
            return new PictureFetch(null, Missing: false);  // the link itself is broken - retrying won't help
        }

        try
        {
            return new PictureFetch(Convert.FromBase64String(reply.Data), Missing: false);
        }
        catch
        {
            // Base64 that won't decode counts as a failure, not a miss, so asking again stays
            // open.
            return new PictureFetch(null, Missing: false);
        }
    }
    /// <summary>
    /// Announces an upload. The first line carries the name and the size so an
    /// over-long file is refused before a single byte of it is read.
    /// </summary>
    private TaskCompletionSource<DmFileUploadPayload>? _dmFileUploadTcs;

    public Task<DmFileUploadPayload> BeginDmFileAsync(string myUserId, string toUsername, string name, long size)
    {
        // Begin, chunk and cancel share one slot. Each call replaces it, and the next
        // dm_file_upload line completes the current one, so an upload proceeds one step at a time.
        var wait = _dmFileUploadTcs = new TaskCompletionSource<DmFileUploadPayload>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _ = SendRawAsync(new ChatMessage
        {
            Type = "dm_file_begin",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, ToUsername = toUsername, Name = name, Size = size })
        });
        return wait.Task;
    }

    /// <summary>
    /// Sends one chunk. The reply is always the state of the upload: one line
    /// per chunk is the whole client's pacing.
    /// </summary>
    public Task<DmFileUploadPayload> SendDmFileChunkAsync(string myUserId, string uploadId, long offset, byte[] data, int count)
    {
        var wait = _dmFileUploadTcs = new TaskCompletionSource<DmFileUploadPayload>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first count bytes of data are encoded, so a reused buffer works. For example,
        // count 1000 from a 65536-byte buffer becomes 1336 base64 characters (4 per 3 bytes,
        // rounded up).
        _ = SendRawAsync(new ChatMessage
        {
            Type = "dm_file_chunk",
            Text = JsonSerializer.Serialize(new
            {
                MyUserId = myUserId,
                UploadId = uploadId,
                Offset = offset,
                DataBase64 = Convert.ToBase64String(data, 0, count),
            })
        });
        return wait.Task;
    }

    public Task<DmFileUploadPayload> CancelDmFileAsync(string myUserId, string uploadId)
    {
        var wait = _dmFileUploadTcs = new TaskCompletionSource<DmFileUploadPayload>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _ = SendRawAsync(new ChatMessage
        {
            Type = "dm_file_cancel",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, UploadId = uploadId })
        });
        return wait.Task;
    }

    /// <summary>Downloads one chunk of an attached file.</summary>
    private TaskCompletionSource<DmFileDataPayload>? _dmFileDataTcs;

    public Task<DmFileDataPayload> GetDmFileChunkAsync(string myUserId, string withUsername, string id, long offset)
    {
        // One download slot, replaced by each call. A reply whose body is "null" comes back as
        // Missing.
        var wait = _dmFileDataTcs = new TaskCompletionSource<DmFileDataPayload>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _ = SendRawAsync(new ChatMessage
        {
            Type = "get_dm_file",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, WithUsername = withUsername, Id = id, Offset = offset })
        });
        return wait.Task;
    }
    private TaskCompletionSource<DmConversationsPayload>? _dmConversationsTcs;

    public Task<DmConversationsPayload> GetDmConversationsAsync(string myUserId)
    {
        _dmConversationsTcs = new TaskCompletionSource<DmConversationsPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "get_dm_conversations",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId })
        });
        return _dmConversationsTcs.Task;
    }
    private TaskCompletionSource<CreateServerResultPayload>? _createServerTcs;

    public Task<CreateServerResultPayload> CreateServerAsync(string myUserId, string name)
    {
        _createServerTcs = new TaskCompletionSource<CreateServerResultPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "create_server",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, Name = name })
        });
        return _createServerTcs.Task;
    }
    private TaskCompletionSource<MyServersPayload>? _myServersTcs;
    private TaskCompletionSource<string?>? _myAvatarTcs;

    /// <summary>
    /// Fetches only the signed-in user's own profile picture, read out of the
    /// <c>get_my_profile</c> answer.
    /// </summary>
    public Task<string?> GetMyAccountAvatarAsync(string myUserId)
    {
        _myAvatarTcs = new TaskCompletionSource<string?>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "get_my_profile",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId })
        });
        return _myAvatarTcs.Task;
    }
    private TaskCompletionSource<FleetPayload>? _fleetTcs;

    /// <summary>
    /// Reads the signed-in account's fleet. No sign-in no answer: there is
    /// nobody to keep a list for.
    /// </summary>
    public Task<FleetPayload> GetFleetAsync()
    {
        _fleetTcs = new TaskCompletionSource<FleetPayload>();
        _ = SendRawAsync(new ChatMessage { Type = "get_fleet", Text = "{}" });
        // The fleet case completes this only on a non-null body. Without one, the task stays
        // pending until FailWaits fails it.
        return _fleetTcs.Task;
    }

    /// <summary>
    /// Replaces the whole fleet. Each ship is a name and a count; the maths and
    /// the points are the server's to do, and come back as a fleet.
    /// </summary>
    public Task<(bool Success, string Message, string UserId)> SetFleetAsync(Dictionary<string, int> ships)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "set_fleet",
            Text = JsonSerializer.Serialize(new FleetPayload { Ships = ships })
        });
        return _resultTcs.Task;
    }

    /// <summary>
    /// Returns both servers we belong to (owned and joined), with
    /// <paramref name="knownIcons"/> - every icon we already hold, keyed by
    /// server id - attached so the server can skip resending pixels a client
    /// already has.
    /// </summary>
    public Task<MyServersPayload> GetMyServersAsync(string myUserId, Dictionary<string, string> knownIcons)
    {
        _myServersTcs = new TaskCompletionSource<MyServersPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "get_my_servers",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, KnownIcons = knownIcons })
        });
        return _myServersTcs.Task;
    }

    private TaskCompletionSource<InviteCodeResultPayload>? _inviteCodeTcs;

    public Task<InviteCodeResultPayload> GetInviteCodeAsync(string myUserId, string serverId, int port, bool reset)
    {
        _inviteCodeTcs = new TaskCompletionSource<InviteCodeResultPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "get_invite_code",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, ServerId = serverId, Port = port, Reset = reset })
        });
        return _inviteCodeTcs.Task;
    }

    private TaskCompletionSource<JoinByInviteResultPayload>? _joinByInviteTcs;

    public Task<JoinByInviteResultPayload> JoinByInviteAsync(string myUserId, string code)
    {
        _joinByInviteTcs = new TaskCompletionSource<JoinByInviteResultPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "join_by_invite",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, Code = code })
        });
        return _joinByInviteTcs.Task;
    }

    /// <summary>Leaves a server joined (not owned) through the launcher.</summary>
    public Task<(bool Success, string Message, string UserId)> LeaveServerAsync(string myUserId, string serverId, int port)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "leave_server",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, ServerId = serverId, Port = port })
        });
        return _resultTcs.Task;
    }

    /// <summary>
    /// Asks the server to delete one we own; the server checks that we do.
    /// </summary>
    public Task<(bool Success, string Message, string UserId)> DeleteServerAsync(string myUserId, string serverId)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "delete_server",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, ServerId = serverId })
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> EditDmAsync(string myUserId, string withUsername, string id, string text)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "edit_dm",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, WithUsername = withUsername, Id = id, Text = text })
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> DeleteDmAsync(string myUserId, string withUsername, string id)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "delete_dm",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, WithUsername = withUsername, Id = id })
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> DeleteDmConversationAsync(string myUserId, string withUsername)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "delete_dm_conversation",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, WithUsername = withUsername })
        });
        return _resultTcs.Task;
    }

    public Task<(bool Success, string Message, string UserId)> BlockUserAsync(string myUserId, string? userId, string? username, bool block)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = block ? "block_user" : "unblock_user",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, UserId = userId ?? "", Username = username ?? "" })
        });
        return _resultTcs.Task;
    }

    private TaskCompletionSource<string>? _devTcs;

    /// <summary>
    /// Sends a developer request and deserializes its reply into T. Written
    /// out once per call rather than dispatched on a type name, because each
    /// of the three answers has its own shape and a switch to choose between
    /// them would only re-type a constructor.
    /// </summary>
    public async Task<T> DevAsync<T>(string type, string myUserId) where T : new()
    {
        _devTcs = new TaskCompletionSource<string>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = type,
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId })
        });
        var text = await _devTcs.Task;
        // An unreadable or null reply becomes a default T rather than an exception. This throws
        // only when FailWaits fails the wait.
        try { return JsonSerializer.Deserialize<T>(text) ?? new T(); }
        catch { return new T(); }
    }
    private TaskCompletionSource<KlipyResultsPayload>? _klipyTcs;
    private TaskCompletionSource<bool>? _klipySharedTcs;

    /// <summary>
    /// Searches a GIF catalogue through the server: "popular"/"trending"/
    /// "recent" with an empty query, anything else a phrase.
    /// </summary>
    public Task<KlipyResultsPayload> KlipySearchAsync(string myUserId, string kind, string query, int page)
    {
        _klipyTcs = new TaskCompletionSource<KlipyResultsPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "klipy_search",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, Kind = kind, Query = query, Page = page })
        });
        return _klipyTcs.Task;
    }

    /// <summary>
    /// Reports that a result was shared, which is what the catalogue provider's
    /// terms call for. Best effort: the media has already gone out by the time
    /// this is sent, so a failure changes nothing on screen.
    /// </summary>
    public Task<bool> KlipySharedAsync(string myUserId, string kind, string slug, string query)
    {
        _klipySharedTcs = new TaskCompletionSource<bool>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "klipy_shared",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, Kind = kind, Slug = slug, Query = query })
        });
        return _klipySharedTcs.Task;
    }

    private TaskCompletionSource<AdsPayload>? _adsTcs;
    private TaskCompletionSource<AdImagePayload>? _adImageTcs;
    private TaskCompletionSource<bool>? _adEventTcs;

    /// <summary>Asks for the ads to show.</summary>
    public Task<AdsPayload> GetAdsAsync(string myUserId)
    {
        _adsTcs = new TaskCompletionSource<AdsPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "ads",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId })
        });
        return _adsTcs.Task;
    }

    /// <summary>One ad's image, fetched once it is about to be shown.</summary>
    public Task<AdImagePayload> GetAdImageAsync(string myUserId, string adId)
    {
        _adImageTcs = new TaskCompletionSource<AdImagePayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "ad_image",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, AdId = adId })
        });
        return _adImageTcs.Task;
    }

    /// <summary>
    /// Reports an ad was shown, or clicked. Best effort: nothing on screen
    /// depends on the answer, so a lost report just means it isn't counted.
    /// </summary>
    public Task<bool> ReportAdAsync(string myUserId, string adId, bool click)
    {
        _adEventTcs = new TaskCompletionSource<bool>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "ad_event",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, AdId = adId, Click = click })
        });
        return _adEventTcs.Task;
    }

    private TaskCompletionSource<CardBacksPayload>? _cardBacksTcs;
    private TaskCompletionSource<MyTradesPayload>? _myTradesTcs;

    /// <summary>
    /// Asks the server for the caller's own posts, removals included.
    /// </summary>
    public Task<MyTradesPayload> GetMyTradesAsync(string myUserId)
    {
        _myTradesTcs = new TaskCompletionSource<MyTradesPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "my_trades",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId })
        });
        return _myTradesTcs.Task;
    }

    /// <summary>
    /// Tells the server our pick of card back. The server checks that it is
    /// one we may use.
    /// </summary>
    public Task<(bool Success, string Message, string UserId)> SetCardBackAsync(string myUserId, string cardBack)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "set_card_back",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, CardBack = cardBack })
        });
        return _resultTcs.Task;
    }

    /// <summary>
    /// Asks for the death-card back of each of the named commanders, keyed by
    /// their username. One round-trip for the whole set, however many people
    /// are here: asking for each one on its own line would spend a request per
    /// commander to learn a few bytes each.
    /// </summary>
    public Task<CardBacksPayload> GetCardBacksAsync(string myUserId, IEnumerable<string> usernames)
    {
        _cardBacksTcs = new TaskCompletionSource<CardBacksPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "card_backs",
            Text = JsonSerializer.Serialize(new
            {
                MyUserId = myUserId,
                Usernames = usernames.ToList(),
            })
        });
        return _cardBacksTcs.Task;
    }
    private TaskCompletionSource<BlockedListPayload>? _blockedTcs;

    public Task<BlockedListPayload> GetBlockedAsync(string myUserId)
    {
        _blockedTcs = new TaskCompletionSource<BlockedListPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "get_blocked",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId })
        });
        return _blockedTcs.Task;
    }
    private TaskCompletionSource<DmMessagesPayload>? _dmMessagesTcs;

    public Task<DmMessagesPayload> GetDmMessagesAsync(string myUserId, string withUsername)
    {
        _dmMessagesTcs = new TaskCompletionSource<DmMessagesPayload>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "get_dm_messages",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, WithUsername = withUsername, IncludePictures = true, IncludeFiles = true })
        });
        return _dmMessagesTcs.Task;
    }
    /// <summary>
    /// One slot shared by every call that returns (Success, Message, UserId). Replies carry no
    /// request id: the next line of any type in the *_result case completes whatever task is here
    /// when it arrives. Starting another of these calls replaces the slot.
    /// </summary>
    private TaskCompletionSource<(bool, string, string)>? _resultTcs;

    public Task<(bool Success, string Message, string UserId)> SetDisplayNameAsync(string myUserId, string displayName)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "set_display_name",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, DisplayName = displayName })
        });
        return _resultTcs.Task;
    }
    public Task<(bool Success, string Message, string UserId)> ChangePasswordAsync(string myUserId, string currentPassword, string newPassword)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "change_password",
            Text = JsonSerializer.Serialize(new
            {
                MyUserId = myUserId,
                CurrentPassword = currentPassword,
                NewPassword = newPassword
            })
        });
        return _resultTcs.Task;
    }

    /// <summary>
    /// Sends the join message for a connection whose name wasn't decided
    /// until after it was opened - the launcher picks up the name the browser
    /// session was registered under.
    /// </summary>
    public Task CompleteJoinAsync(string username, string deviceId)
    {
        // Unlike ConnectAsync, the name is used as given, with no "You" fallback, and the device
        // id goes out whatever kind of connection this is.
        Username = username;
        return SendRawAsync(new ChatMessage
        {
            Type = "join",
            User = Username,
            Text = Username + " joined",
            Color = NameColor,
            // The device id goes with this join as well.
            DeviceId = deviceId,
        });
    }

    /// <summary>Tells the server our new name. Names are unique, so the reply decides whether it stuck.</summary>
    public Task RenameAsync(string newUsername)
    {
        // A blank name is ignored and nothing is sent. Otherwise Username changes locally at once,
        // before the server says whether the name is free.
        if (string.IsNullOrWhiteSpace(newUsername)) return Task.CompletedTask;
        Username = newUsername;
        return SendRawAsync(new ChatMessage
        {
            Type = "rename",
            User = newUsername,
            Color = NameColor
        });
    }

    /// <summary>Tells every server we're connected to about our picture.</summary>
    public Task UpdateAvatarAsync(string avatarBase64)
    {
        // An empty picture is never sent.
        if (string.IsNullOrEmpty(avatarBase64)) return Task.CompletedTask;
        return SendRawAsync(new ChatMessage
        {
            // "avatar_update" because MIVOVO already carries a picture of a
            // different thing - one server's own - under Type "server_avatar".
            Type = "avatar_update",
            User = Username,
            Text = avatarBase64
        });
    }

    public Task UpdateNameColorAsync(string hex)
    {
        // Stored locally before the server hears of it, so later joins and chat lines already
        // carry the new color.
        NameColor = hex;
        return SendRawAsync(new ChatMessage
        {
            // So does this one: "color_update".
            Type = "color_update",
            User = Username,
            Color = hex
        });
    }

    public Task<(bool Success, string Message, string UserId)> SetNameColorAsync(string myUserId, string nameColor)
    {
        _resultTcs = new TaskCompletionSource<(bool, string, string)>();
        _ = SendRawAsync(new ChatMessage
        {
            Type = "set_name_color",
            Text = JsonSerializer.Serialize(new { MyUserId = myUserId, NameColor = nameColor })
        });
        return _resultTcs.Task;
    }
    /// <summary>
    /// The shape of every *_result Text. SessionToken is read only from login and register replies.
    /// </summary>
    private class ResultPayload
    {
        public bool Success
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        } = "";

        public string? UserId
        {
            get;
            set;
        }

        public string? SessionToken
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Reads one JSON line at a time and routes it by Type. Broadcasts go to events, and replies
    /// complete whichever wait slot matches. Events are raised on this background loop, not on the
    /// UI thread.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken token, int generation)
    {
        try
        {
            // Cancellation is seen only between lines. A read already waiting is ended by
            // Disconnect closing the socket.
            while (!token.IsCancellationRequested && _reader != null)
            {
                var line = await _reader.ReadLineAsync();
                // A null line means the other end closed the stream. A generation that no longer
                // matches means ConnectAsync or ConnectWithoutJoiningAsync has opened another
                // connection since this loop started. In that case the line is dropped unprocessed
                // and this loop ends.
                if (line == null || generation != _connectionGeneration)
                {
                    break;
                }

                var msg = JsonSerializer.Deserialize<ChatMessage>(line);
                // A line holding just "null" deserializes to null and is skipped.
                if (msg == null)
                {
                    continue;
                }

                // Roster broadcasts are held apart from chat: the client picks
                // them out by Type before anything is treated as a message.
                switch (msg.Type)
                {
                    case "voice_state":
                        {
                            // The full voice roster: one broadcast per change, so
                            // everyone's sidebar agrees on who sits in each
                            // channel. Text holds the JSON map of channel ->
                            // participants the server maintains.
                            var state = JsonSerializer.Deserialize<Dictionary<string, List<VoiceParticipant>>>(msg.Text);
                            if (state is not null)
                            {
                                // Unlike most events here, this one and RosterReceived carry no
                                // generation, so their listeners can't tell which connection a
                                // broadcast came from.
                                VoiceStateReceived?.Invoke(state);
                            }

                            continue;
                        }
                    case "server_identity":
                        {
                            var payload = JsonSerializer.Deserialize<ServerIdentityPayload>(msg.Text);
                            if (payload != null)
                            {
                                ServerIdentityReceived?.Invoke(payload, generation);
                            }

                            continue;
                        }
                    case "roster":
                        {
                            var users = JsonSerializer.Deserialize<List<UserRoleInfo>>(msg.Text);
                            if (users is not null)
                            {
                                RosterReceived?.Invoke(users);
                            }

                            continue;
                        }
                    case "permission_denied":
                        PermissionDenied?.Invoke(msg.Text);
                        continue;
                    case "kicked":
                        Kicked?.Invoke(msg.Text);
                        continue;
                    case "you_are":
                        {
                            var payload = JsonSerializer.Deserialize<OwnMembershipPayload>(msg.Text);
                            if (payload is not null)
                            {
                                OwnMembershipReceived?.Invoke(payload, generation);
                            }

                            continue;
                        }
                    case "message_edited":
                        {
                            var payload = JsonSerializer.Deserialize<MessageEditedPayload>(msg.Text);
                            // A Seq of zero or less is treated as no message and ignored.
                            // Reactions and deletions below follow the same rule.
                            if (payload is not null && payload.Seq > 0)
                            {
                                MessageEdited?.Invoke(msg.Channel, payload, generation);
                            }

                            continue;
                        }
                    case "message_reactions":
                        {
                            var payload = JsonSerializer.Deserialize<MessageReactionsPayload>(msg.Text);
                            if (payload is not null && payload.Seq > 0)
                            {
                                MessageReactionsChanged?.Invoke(msg.Channel, payload, generation);
                            }

                            continue;
                        }
                    case "message_deleted":
                        // Text carries the seq of what went, with the channel
                        // it went from.
                        if (long.TryParse(msg.Text, out var deletedSeq) && deletedSeq > 0)
                        {
                            MessageDeleted?.Invoke(msg.Channel, deletedSeq, generation);
                        }

                        continue;
                    case "server_roles":
                        {
                            var roles = JsonSerializer.Deserialize<ServerRolesPayload>(msg.Text);
                            if (roles is not null)
                            {
                                ServerRolesReceived?.Invoke(roles, generation);
                            }

                            continue;
                        }
                    case "voice_session":
                        {
                            var session = JsonSerializer.Deserialize<VoiceSessionPayload>(msg.Text);
                            // A zero session id or an empty key means no usable session. Those
                            // lines, and keys that aren't valid base64, are dropped without
                            // raising anything.
                            if (session is null || session.SessionId == 0 || string.IsNullOrEmpty(session.Key))
                            {
                                continue;
                            }

                            byte[] key;
                            try
                            {
                                key = Convert.FromBase64String(session.Key);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }

                            VoiceSessionReceived?.Invoke(session.SessionId, key, generation);
                            continue;
                        }
                    case "auth_required":
                        {
                            // The server closes this connection right after this
                            // line, so there's nothing waiting behind it: turn
                            // every "still waiting for an answer" into a failure,
                            // so the app lands on the login screen instead of
                            // spinning forever with a connection that's already gone.
                            var payload = JsonSerializer.Deserialize<ResultPayload>(msg.Text);
                            var reason = string.IsNullOrEmpty(payload?.Message)
                                ? "Your login has expired. Close MIVOVO, open it again and log in."
                                : payload.Message;
                            var expired = new InvalidOperationException(reason);

                            // The waits are copied before SessionExpired runs. That way the ones
                            // completed below are those outstanding when this line arrived, even
                            // if a handler starts a new request and replaces a field.
                            var result = _resultTcs;
                            var friends = _friendsTcs;
                            var dmConversations = _dmConversationsTcs;
                            var dmMessages = _dmMessagesTcs;
                            var createServer = _createServerTcs;
                            var myServers = _myServersTcs;
                            var myAvatar = _myAvatarTcs;
                            var inviteCode = _inviteCodeTcs;
                            var joinByInvite = _joinByInviteTcs;

                            // Before any TrySetResult below: those are what hand
                            // control back to whoever is waiting on the answer,
                            // and they need to find out they're no longer logged
                            // in rather than assume they still are.
                            SessionExpired?.Invoke();

                            // The shared result slot gets a failed result carrying the reason, not
                            // an exception, so login, resume and the other result calls can show
                            // the message. FailWaits below then finds it already completed and
                            // leaves it alone.
                            result?.TrySetResult((false, reason, null));
                            friends?.TrySetException(expired);
                            dmConversations?.TrySetException(expired);
                            dmMessages?.TrySetException(expired);
                            // These callers read Message off the payload, so they are handed one
                            // with the reason. The server list comes back empty and the avatar as
                            // null. The friends and DM waits above surface as exceptions instead.
                            createServer?.TrySetResult(new CreateServerResultPayload { Message = reason });
                            myServers?.TrySetResult(new MyServersPayload());
                            myAvatar?.TrySetResult(null);
                            inviteCode?.TrySetResult(new InviteCodeResultPayload { Message = reason });
                            joinByInvite?.TrySetResult(new JoinByInviteResultPayload { Message = reason });
                            // Every other outstanding wait fails with the same exception. The ones
                            // already completed above ignore it, since TrySetException on a
                            // finished task does nothing.
                            FailWaits(expired);
                            continue;
                        }
                    case "read_state":
                        {
                            var readState = JsonSerializer.Deserialize<ReadStatePayload>(msg.Text);
                            if (readState is not null)
                            {
                                ReadStateReceived?.Invoke(readState, generation);
                            }

                            continue;
                        }
                    case "server_features":
                        {
                            var features = JsonSerializer.Deserialize<ServerFeaturesPayload>(msg.Text);
                            if (features is not null)
                            {
                                if (features.KeepAliveSeconds > 0)
                                {
                                    // Each server_features line with a positive interval starts a
                                    // keep-alive loop bound to this generation and this loop's
                                    // token, so Disconnect's cancel and any newer connection both
                                    // stop it. The interval is clamped from below: 2 seconds
                                    // becomes 5, 30 stays 30. Zero or negative starts no pings.
                                    _ = KeepAliveAsync(
                                        TimeSpan.FromSeconds(
                                            Math.Max(MinimumKeepAliveSeconds, features.KeepAliveSeconds)),
                                        generation,
                                        token);
                                }

                                ServerFeaturesReceived?.Invoke(features, generation);
                            }

                            continue;
                        }
                    case "voice_moved":
                        VoiceMovedElsewhere?.Invoke(msg.Text, generation);
                        continue;
                    case "voice_moved_to":
                        VoiceMovedTo?.Invoke(msg.Channel, msg.User, generation);
                        continue;
                    case "stream_pass":
                        {
                            var payload = JsonSerializer.Deserialize<StreamPassPayload>(msg.Text);
                            if (payload is not null)
                            {
                                StreamPassReceived?.Invoke(payload, generation);
                            }

                            continue;
                        }
                    case "image_data":
                        {
                            // The answer to a picture request: Channel says which
                            // copy it is, so it lands on the matching wait.
                            var reply = JsonSerializer.Deserialize<PictureReplyPayload>(msg.Text);
                            // The key is rebuilt the same way RequestPictureAsync built it:
                            // Channel "full" selects the full-size key, anything else the preview
                            // key. The generation check keeps an answer on this connection from
                            // completing a wait registered for a different one.
                            if (reply is not null
                                && _pictureWaits.TryGetValue(PictureKey(reply.Id, msg.Channel == "full"), out var pending)
                                && pending.Generation == generation)
                            {
                                pending.Answer.TrySetResult(reply);
                            }

                            continue;
                        }
                    case "channel_renamed":
                        {
                            if (!string.IsNullOrEmpty(msg.Channel) && !string.IsNullOrEmpty(msg.Text))
                            {
                                ChannelRenamed?.Invoke(msg.Channel, msg.Text, generation);
                            }

                            continue;
                        }
                    case "avatar_update":
                        AvatarReceived?.Invoke(msg.User, msg.Text);
                        continue;
                    case "color_update":
                        NameColorReceived?.Invoke(msg.User, msg.Color);
                        continue;
                    case "chat_history":
                        {
                            // Text is a JSON array of previous chat lines.
                            var lines = JsonSerializer.Deserialize<List<string>>(msg.Text);
                            if (lines is not null)
                            {
                                var history = new List<ChatMessage>();
                                foreach (var line2 in lines)
                                {
                                    // Each entry is parsed on its own, so an unreadable line drops
                                    // only itself; the rest keep their order.
                                    try
                                    {
                                        var previous = JsonSerializer.Deserialize<ChatMessage>(line2);
                                        if (previous is not null)
                                        {
                                            history.Add(previous);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                ChatHistoryReceived?.Invoke(history);
                            }

                            continue;
                        }
                    case "register_result":
                    case "react_dm_result":
                    case "add_friend_result":
                    case "set_avatar_result":
                    case "set_status_result":
                    case "block_user_result":
                    case "send_dm_result":
                    case "edit_dm_result":
                    case "login_result":
                    case "resume_result":
                    case "logout_result":
                    case "respond_friend_request_result":
                    case "delete_dm_conversation_result":
                    case "invite_to_server_result":
                    case "set_display_name_result":
                    case "respond_server_invite_result":
                    case "set_name_color_result":
                    case "set_card_back_result":
                    case "delete_server_result":
                    case "going_offline_result":
                    case "remove_friend_result":
                    case "leave_server_result":
                    case "unblock_user_result":
                    case "change_password_result":
                    case "forward_message_result":
                    case "set_fleet_result":
                    case "delete_dm_result":
                        {
                            // A body of "null" is skipped, and the waiter keeps waiting for
                            // another result line.
                            var payload = JsonSerializer.Deserialize<ResultPayload>(msg.Text);
                            if (payload is null)
                            {
                                continue;
                            }

                            // resume_result is not in this check: ResumeSessionAsync already set
                            // the token it resumed with. A failed reply never replaces the stored
                            // token.
                            if (payload.Success && !string.IsNullOrEmpty(payload.SessionToken) && msg.Type is "login_result" or "register_result")
                            {
                                // A fresh login or registration hands out the
                                // session token every later request carries.
                                SessionToken = payload.SessionToken;
                            }

                            // UserId is null when the reply carries none.
                            _resultTcs?.TrySetResult((payload.Success, payload.Message, payload.UserId));
                            continue;
                        }
                    case "dev_history":
                    case "dev_overview":
                    case "dev_check":
                        // The three developer replies share one slot and pass on the raw Text;
                        // DevAsync does the deserializing.
                        _devTcs?.TrySetResult(msg.Text ?? "");
                        continue;
                    case "klipy_results":
                        {
                            KlipyResultsPayload? payload = null;
                            try { payload = JsonSerializer.Deserialize<KlipyResultsPayload>(msg.Text); }
                            catch (JsonException) { }

                            // An unreadable answer becomes a result carrying a message rather than
                            // an exception, so the search can show it.
                            _klipyTcs?.TrySetResult(payload ?? new KlipyResultsPayload { Message = "That answer couldn't be read." });
                            continue;
                        }
                    case "klipy_shared_result":
                        // Nothing in the reply is read; its arrival alone completes the report
                        // with true.
                        _klipySharedTcs?.TrySetResult(true);
                        continue;
                    case "ads":
                        {
                            AdsPayload? ads = null;
                            try { ads = JsonSerializer.Deserialize<AdsPayload>(msg.Text); }
                            catch (JsonException) { }
                            // An unreadable or null answer becomes an empty payload, so the caller
                            // sees no ads instead of an error.
                            _adsTcs?.TrySetResult(ads ?? new AdsPayload());
                            continue;
                        }
                    case "ad_image":
                        {
                            AdImagePayload? image = null;
                            try { image = JsonSerializer.Deserialize<AdImagePayload>(msg.Text); }
                            catch (JsonException) { }
                            _adImageTcs?.TrySetResult(image ?? new AdImagePayload());
                            continue;
                        }
                    case "ad_event_result":
                        _adEventTcs?.TrySetResult(true);
                        continue;
                    case "card_backs":
                        {
                            CardBacksPayload? payload = null;
                            try { payload = JsonSerializer.Deserialize<CardBacksPayload>(msg.Text); }
                            catch (JsonException) { }
                            _cardBacksTcs?.TrySetResult(payload ?? new CardBacksPayload());
                            continue;
                        }
                    case "my_trades":
                        {
                            MyTradesPayload? payload = null;
                            try { payload = JsonSerializer.Deserialize<MyTradesPayload>(msg.Text); }
                            catch (JsonException) { }
                            _myTradesTcs?.TrySetResult(payload ?? new MyTradesPayload());
                            continue;
                        }
                    case "blocked_list":
                        {
                            var payload = JsonSerializer.Deserialize<BlockedListPayload>(msg.Text);
                            // Null becomes an empty list. This case and forward_targets have no
                            // JsonException catch of their own.
                            _blockedTcs?.TrySetResult(payload ?? new BlockedListPayload());
                            continue;
                        }
                    case "forward_targets":
                        {
                            var payload = JsonSerializer.Deserialize<ForwardTargetsPayload>(msg.Text);
                            _forwardTargetsTcs?.TrySetResult(payload ?? new ForwardTargetsPayload());
                            continue;
                        }
                    case "friends_list":
                        {
                            var payload = JsonSerializer.Deserialize<FriendsListPayload>(msg.Text);
                            if (payload is not null)
                            {
                                _friendsTcs?.TrySetResult(payload);
                            }

                            continue;
                        }
                    case "dm_conversations":
                        {
                            var payload = JsonSerializer.Deserialize<DmConversationsPayload>(msg.Text);
                            if (payload is not null)
                            {
                                _dmConversationsTcs?.TrySetResult(payload);
                            }

                            continue;
                        }
                    case "dm_file_upload":
                        {
                            // A "null" body still completes the step, with a message, so every
                            // chunk gets an answer.
                            var payload = JsonSerializer.Deserialize<DmFileUploadPayload>(msg.Text)
                                ?? new DmFileUploadPayload { Message = "No answer." };
                            _dmFileUploadTcs?.TrySetResult(payload);
                            continue;
                        }
                    case "dm_file_data":
                        {
                            // A "null" body is treated as the file being missing.
                            var payload = JsonSerializer.Deserialize<DmFileDataPayload>(msg.Text)
                                ?? new DmFileDataPayload { Missing = true };
                            _dmFileDataTcs?.TrySetResult(payload);
                            continue;
                        }
                    case "dm_image":
                        {
                            var payload = JsonSerializer.Deserialize<PictureReplyPayload>(msg.Text);
                            if (payload is not null)
                            {
                                _dmImageTcs?.TrySetResult(payload);
                            }

                            continue;
                        }
                    case "dm_messages":
                        {
                            var payload = JsonSerializer.Deserialize<DmMessagesPayload>(msg.Text);
                            if (payload is not null)
                            {
                                _dmMessagesTcs?.TrySetResult(payload);
                            }

                            continue;
                        }
                    case "create_server_result":
                        {
                            var payload = JsonSerializer.Deserialize<CreateServerResultPayload>(msg.Text);
                            if (payload is not null)
                            {
                                _createServerTcs?.TrySetResult(payload);
                            }

                            continue;
                        }
                    case "fleet":
                        {
                            var fleet = JsonSerializer.Deserialize<FleetPayload>(msg.Text);
                            if (fleet is not null)
                            {
                                _fleetTcs?.TrySetResult(fleet);
                            }

                            continue;
                        }
                    case "event_tallies":
                        {
                            var tallies = JsonSerializer.Deserialize<EventTalliesPayload>(msg.Text);
                            if (tallies is not null)
                            {
                                EventTalliesReceived?.Invoke(tallies, generation);
                            }

                            continue;
                        }
                    case "trades":
                        {
                            var trades = JsonSerializer.Deserialize<TradesPayload>(msg.Text);
                            if (trades is not null)
                            {
                                TradesReceived?.Invoke(trades, generation);
                            }

                            continue;
                        }
                    case "trade_result":
                        {
                            var result = JsonSerializer.Deserialize<TradeResultPayload>(msg.Text);
                            if (result is not null)
                            {
                                TradeResultReceived?.Invoke(result, generation);
                            }

                            continue;
                        }
                    case "rep_detail":
                        {
                            var rep = JsonSerializer.Deserialize<RepDetailPayload>(msg.Text);
                            if (rep is not null)
                            {
                                RepDetailReceived?.Invoke(rep, generation);
                            }

                            continue;
                        }
                    case "soundboard":
                        {
                            var payload = JsonSerializer.Deserialize<SoundboardPayload>(msg.Text);
                            if (payload is not null)
                            {
                                SoundboardReceived?.Invoke(payload, generation);
                            }

                            continue;
                        }
                    case "soundboard_played":
                        {
                            var payload = JsonSerializer.Deserialize<SoundboardPlayedPayload>(msg.Text);
                            if (payload is not null)
                            {
                                SoundboardPlayed?.Invoke(payload, generation);
                            }

                            continue;
                        }
                    case "soundboard_sound":
                        {
                            var payload = JsonSerializer.Deserialize<SoundboardClipPayload>(msg.Text);
                            if (payload is not null)
                            {
                                SoundboardClipReceived?.Invoke(payload, generation);
                            }

                            continue;
                        }
                    case "soundboard_result":
                        {
                            var payload = JsonSerializer.Deserialize<SoundboardResultPayload>(msg.Text);
                            if (payload is not null)
                            {
                                SoundboardResultReceived?.Invoke(payload, generation);
                            }

                            continue;
                        }
                    case "levels":
                        {
                            var payload = JsonSerializer.Deserialize<LevelsPayload>(msg.Text);
                            if (payload is not null)
                            {
                                LevelsReceived?.Invoke(payload, generation);
                            }

                            continue;
                        }
                    case "org_fleet_members":
                        {
                            var payload = JsonSerializer.Deserialize<OrgFleetMembersPayload>(msg.Text);
                            if (payload is not null)
                            {
                                OrgFleetMembersReceived?.Invoke(payload, generation);
                            }

                            continue;
                        }
                    case "org_fleet":
                        {
                            var payload = JsonSerializer.Deserialize<OrgFleetPayload>(msg.Text);
                            if (payload is not null)
                            {
                                OrgFleetReceived?.Invoke(payload, generation);
                            }

                            continue;
                        }
                    case "my_profile":
                        {
                            // Only the one field we want is read out of the
                            // profile, instead of the full profile shape.
                            string? avatar = null;
                            try
                            {
                                // Parsed as a document so the profile's other fields can't fail
                                // this read; only a string AvatarBase64 counts.
                                using var doc = JsonDocument.Parse(msg.Text);
                                if (doc.RootElement.TryGetProperty("AvatarBase64", out var av) && av.ValueKind == JsonValueKind.String)
                                {
                                    avatar = av.GetString();
                                }
                            }
                            catch (JsonException) { }
                            // Empty and absent both come back as null, meaning no picture.
                            _myAvatarTcs?.TrySetResult(string.IsNullOrEmpty(avatar) ? null : avatar);
                            continue;
                        }
                    case "my_servers":
                        {
                            var payload = JsonSerializer.Deserialize<MyServersPayload>(msg.Text);
                            if (payload is not null)
                            {
                                _myServersTcs?.TrySetResult(payload);
                            }

                            continue;
                        }
                    case "invite_code_result":
                        {
                            var payload = JsonSerializer.Deserialize<InviteCodeResultPayload>(msg.Text);
                            if (payload is not null)
                            {
                                _inviteCodeTcs?.TrySetResult(payload);
                            }

                            continue;
                        }
                    case "join_by_invite_result":
                        {
                            var payload = JsonSerializer.Deserialize<JoinByInviteResultPayload>(msg.Text);
                            if (payload is not null)
                            {
                                _joinByInviteTcs?.TrySetResult(payload);
                            }

                            continue;
                        }
                    // Only these four types reach MessageReceived. Any Type not listed in this
                    // switch is dropped and the loop reads on.
                    case "system":
                    case "leave":
                    case "chat":
                    case "join":
                        MessageReceived?.Invoke(msg);
                        continue;
                }
            }
        }
        catch
        {
        }
        finally
        {
            // Resolve any awaiting task so the UI's wait returns instead of spinning forever.
            foreach (var wait in _pictureWaits.Values)
            {
                // Resolved with null rather than an exception. RequestPictureAsync reads null as
                // "no answer" and reports it as not missing, which leaves asking again open. Only
                // this connection's waits are touched; those of a newer connection are left to its
                // own loop.
                if (wait.Generation == generation)
                {
                    wait.Answer.TrySetResult(null);
                }
            }

            // Only the loop of the connection that is still current fails the pending requests and
            // raises Disconnected. A loop left over from an earlier connection ends quietly, so it
            // cannot fail requests the newer connection has already sent and is waiting on. This
            // runs however the loop ended: closed stream, cancellation, a newer connection, or any
            // exception escaping the switch.
            if (generation == _connectionGeneration)
            {
                FailWaits(new IOException("The connection was lost before the answer came."));
                Disconnected?.Invoke();
            }
        }
    }

    /// <summary>Fails every request still waiting for its reply: none will come now.</summary>
    private void FailWaits(Exception error)
    {
        // TrySet rather than Set: a wait that was already answered, or already failed by an
        // earlier call, keeps its outcome. Callers see this exception rethrown from their await.
        // Picture waits are not in this list; ReceiveLoopAsync resolves them by generation.
        _resultTcs?.TrySetException(error);
        _friendsTcs?.TrySetException(error);
        _forwardTargetsTcs?.TrySetException(error);
        _dmImageTcs?.TrySetException(error);
        _dmFileUploadTcs?.TrySetException(error);
        _dmFileDataTcs?.TrySetException(error);
        _dmConversationsTcs?.TrySetException(error);
        _dmMessagesTcs?.TrySetException(error);
        _createServerTcs?.TrySetException(error);
        _myServersTcs?.TrySetException(error);
        _myAvatarTcs?.TrySetException(error);
        _fleetTcs?.TrySetException(error);
        _inviteCodeTcs?.TrySetException(error);
        _joinByInviteTcs?.TrySetException(error);
        _devTcs?.TrySetException(error);
        _klipyTcs?.TrySetException(error);
        _klipySharedTcs?.TrySetException(error);
        _adsTcs?.TrySetException(error);
        _adImageTcs?.TrySetException(error);
        _adEventTcs?.TrySetException(error);
        _cardBacksTcs?.TrySetException(error);
        _myTradesTcs?.TrySetException(error);
        _blockedTcs?.TrySetException(error);
    }

    /// <summary>
    /// Posts one pasted picture - two copies, already resized and encoded by
    /// the caller. The text is optional, so a lone picture is valid.
    /// </summary>
    public Task SendChatWithPictureAsync(string channel, string text, byte[] picture, byte[] preview,
        long? replyToSeq = null)
    {
        var message = new
        {
            Type = "chat",
            Channel = channel,
            User = Username,
            Text = text,
            Color = NameColor,
            Time = DateTime.Now,
            ReplyToSeq = replyToSeq,
            Picture = new
            {
                DataBase64 = Convert.ToBase64String(picture),
                PreviewBase64 = Convert.ToBase64String(preview)
            }
        };

        return SendRawLineAsync(JsonSerializer.Serialize(message));
    }

    /// <summary>
    /// One outstanding request for one picture. "preview" and "full" are
    /// different keys on purpose: they're different bytes and different UI.
    /// </summary>
    private sealed record PictureWait(int Generation, TaskCompletionSource<PictureReplyPayload?> Answer);

    private readonly ConcurrentDictionary<string, PictureWait> _pictureWaits = new();

    /// <summary>
    /// Id "abc" gives "abc:full" or "abc:preview". The image_data case rebuilds the same key from
    /// the reply's Channel.
    /// </summary>
    private static string PictureKey(string id, bool full) => id + (full ? ":full" : ":preview");

    /// <summary>
    /// One answer about one picture. A missing one and a failed one are kept
    /// apart: asking again is right after a failure, and pointless after a miss.
    /// </summary>
    public readonly record struct PictureFetch(byte[]? Data, bool Missing);

    /// <summary>
    /// Asks for the preview or the full-size copy and waits for the answer,
    /// for at most a minute. No data and not missing means the server never
    /// answered, or the answer couldn't be read.
    /// </summary>
    public async Task<PictureFetch> RequestPictureAsync(string id, bool full)
    {
        var key = PictureKey(id, full);
        // Captured when asking; only an answer read by this connection's loop completes the wait.
        var generation = _connectionGeneration;
        var mine = new PictureWait(generation, new TaskCompletionSource<PictureReplyPayload?>(
            TaskCreationOptions.RunContinuationsAsynchronously));

        // GetOrAdd rather than Set: two bubbles can ask for the same image at
        // once, and each has to get the bytes, not just the first one back.
        var wait = _pictureWaits.GetOrAdd(key, mine);
        // An entry left from an earlier connection will never be answered on this one, so it is
        // overwritten and this call sends its own request. Callers still holding the old entry are
        // resolved by that connection's loop when it ends, or by their own one-minute timeout.
        if (wait.Generation != generation)
        {
            _pictureWaits[key] = mine;
            wait = mine;
        }

        // Only the caller whose wait went into the dictionary sends get_image. A caller that found
        // a wait already there for this generation waits on the same answer, so one request serves
        // every bubble showing that picture.
        if (ReferenceEquals(wait, mine))
        {
            try
            {
                await SendRawAsync(new ChatMessage
                {
                    Type = "get_image",
                    Text = id,
                    Channel = full ? "full" : "preview"
                });
            }
            catch
            {
                // A failed send resolves the shared wait with null. Every caller sharing it then
                // reads that as "never answered" instead of waiting out the full minute.
                mine.Answer.TrySetResult(null);
            }
        }

        // One minute at most. After a timeout the entry is removed below, so an answer arriving
        // later finds no wait in the image_data case and is dropped.
        var finished = await Task.WhenAny(wait.Answer.Task, Task.Delay(TimeSpan.FromMinutes(1)));
        // A timeout gives null here, the same as a lost connection.
        var reply = finished == wait.Answer.Task ? await wait.Answer.Task : null;
        // Removes the entry only if it still maps to this exact wait, so a newer wait stored under
        // the same key by a later connection stays in place. Every caller that shared the wait
        // tries this. Only the first removal succeeds and the rest change nothing.
        _pictureWaits.TryRemove(new KeyValuePair<string, PictureWait>(key, wait));

        if (reply is null)
        {
            return new PictureFetch(null, Missing: false);  // the connection went away before it answered
        }

        if (reply.Missing)
        {
            return new PictureFetch(null, Missing: true);   // dropped at this size: the message keeps its text
        }

        if (string.IsNullOrEmpty(reply.Data))
        {
            return new PictureFetch(null, Missing: false);  // the link itself is broken - retrying won't help
        }

        try
        {
            return new PictureFetch(Convert.FromBase64String(reply.Data), Missing: false);
        }
        catch
        {
            return new PictureFetch(null, Missing: false);
        }
    }

    public Task SendChatAsync(string channel, string text, long? replyToSeq = null) => SendRawAsync(new ChatMessage
    {
        Type = "chat",
        Channel = channel,
        User = Username,
        Text = text,
        Color = NameColor,
        ReplyToSeq = replyToSeq
    });

    /// <summary>Asks the server to credit this connection's commander with reading a channel up to a position.</summary>
    public Task MarkReadAsync(string channel, long upTo) => SendRawAsync(new ChatMessage
    {
        Type = "mark_read",
        Channel = channel,
        // Text carries the position: the seq read up to.
        Text = upTo.ToString(System.Globalization.CultureInfo.InvariantCulture),
    });

    public Task JoinVoiceChannelAsync(string channel) => SendRawAsync(new ChatMessage
    {
        Type = "voice_join",
        Channel = channel,
        User = Username,
        Color = NameColor
    });

    /// <summary>
    /// Starts publishing our screen into a voice channel: a new session with its
    /// own key and its own address, which several people may send into at once.
    /// </summary>
    public Task StreamStartAsync(string channel) => SendRawAsync(new ChatMessage
    {
        Type = "stream_start",
        Channel = channel,
    });

    /// <summary>
    /// Ends a screen share, which is what frees its address and sender cap for
    /// the next one. Without it the session just plays out to its end.
    /// </summary>
    public Task StreamStopAsync() => SendRawAsync(new ChatMessage { Type = "stream_stop" });

    public Task StreamWatchAsync(string streamerKey) => SendRawAsync(new ChatMessage
    {
        Type = "stream_watch",
        Target = streamerKey,
    });

    /// <summary>
    /// Moves a member currently sitting in one voice channel into another.
    /// The server only runs this for its owner or an admin; anyone else's
    /// request is ignored. <paramref name="memberKey"/> is the roster key of
    /// the person being moved, not a username.
    /// </summary>
    public Task MoveToVoiceChannelAsync(string memberKey, string channel) => SendRawAsync(new ChatMessage
    {
        Type = "voice_move",
        Target = memberKey,
        Channel = channel
    });

    public Task LeaveVoiceChannelAsync() => SendRawAsync(new ChatMessage
    {
        Type = "voice_leave",
        User = Username,
        Color = NameColor
    });

    /// <summary>
    /// Updates this server's own name, banner and home server - owner only,
    /// and the server re-checks that rather than trusting the client.
    /// </summary>
    public Task UpdateServerIdentityAsync(ServerIdentityPayload payload) => SendRawAsync(new ChatMessage
    {
        Type = "server_identity_update",
        Text = JsonSerializer.Serialize(payload)
    });

    /// <summary>Creates a new text or voice channel. Owner only, server-checked.</summary>
    public Task CreateChannelAsync(string channelName, string kind) => SendRawAsync(new ChatMessage
    {
        Type = "create_channel",
        Channel = channelName,
        Text = kind
    });

    /// <summary>Renames an existing channel. Owner only, server-checked.</summary>
    public Task RenameChannelAsync(string currentName, string newName, string kind) => SendRawAsync(new ChatMessage
    {
        Type = "rename_channel",
        Channel = currentName,
        Text = JsonSerializer.Serialize(new { NewName = newName, Kind = kind })
    });

    /// <summary>Deletes a channel. Owner only, server-checked.</summary>
    public Task DeleteChannelAsync(string channelName, string kind) => SendRawAsync(new ChatMessage
    {
        Type = "delete_channel",
        Channel = channelName,
        Text = kind
    });

    /// <summary>Replaces a channel's view and post role lists; empty means every role. Admin only, server-checked.</summary>
    public Task SetChannelAccessAsync(string channelName, string kind, List<string> viewRoles, List<string> postRoles) => SendRawAsync(new ChatMessage
    {
        Type = "set_channel_access",
        Channel = channelName,
        Text = JsonSerializer.Serialize(new { Kind = kind, ViewRoles = viewRoles, PostRoles = postRoles })
    });

    /// <summary>Moves a channel to another position in the sidebar order. Owner only, server-checked.</summary>
    public Task MoveChannelAsync(string channelName, string kind, int newIndex) => SendRawAsync(new ChatMessage
    {
        Type = "move_channel",
        Channel = channelName,
        Text = JsonSerializer.Serialize(new { Kind = kind, NewIndex = newIndex })
    });

    /// <summary>Hands this server over to <paramref name="targetKey"/>. Owner only, server-checked.</summary>
    public Task TransferOwnershipAsync(string targetKey, string typedName) => SendRawAsync(new ChatMessage
    {
        Type = "transfer_ownership",
        Target = targetKey,
        Text = typedName
    });

    /// <summary>
    /// Asks an admin to set another member's role - username or roster
    /// key. Empty <paramref name="newRole"/> resets to the built-in role
    /// derived from ownership.
    /// </summary>
    public Task SetRoleAsync(string targetUsername, string newRole, string targetKey = "") =>
        SendRawAsync(new ChatMessage
        {
            Type = "set_role",
            User = targetUsername,
            Text = newRole,
            Target = string.IsNullOrEmpty(targetKey) ? null : targetKey
        });

    /// <summary>Saves a role: empty <see cref="RoleInfo.Id"/> creates a new one, a taken one re-uses it.</summary>
    public Task SaveRoleAsync(RoleInfo role) => SendRawLineAsync(JsonSerializer.Serialize(new
    {
        Type = "role_save",
        Text = JsonSerializer.Serialize(new
        {
            role.Id,
            role.Name,
            role.Color,
            role.IconEmoji,
            role.IconImage,
            role.Permissions
        })
    }));

    /// <summary>Replaces a message's text, as its sender.</summary>
    public Task EditMessageAsync(string channel, long seq, string text) => SendRawLineAsync(JsonSerializer.Serialize(new
    {
        Type = "edit_message",
        Channel = channel,
        Text = JsonSerializer.Serialize(new { Seq = seq, Text = text })
    }));

    /// <summary>
    /// Deletes one of your own messages by the seq it was delivered with.
    /// </summary>
    public Task DeleteMessageAsync(string channel, long seq) => SendRawLineAsync(JsonSerializer.Serialize(new
    {
        Type = "delete_message",
        Channel = channel,
        Text = seq.ToString(System.Globalization.CultureInfo.InvariantCulture)
    }));

    public Task DeleteRoleAsync(string roleId) => SendRawLineAsync(JsonSerializer.Serialize(new
    {
        Type = "role_delete",
        Text = roleId,
    }));
    public Task MoveRoleAsync(string roleId, int newIndex) => SendRawLineAsync(JsonSerializer.Serialize(new
    {
        Type = "role_move",
        Text = JsonSerializer.Serialize(new { Id = roleId, NewIndex = newIndex }),
    }));

    /// <summary>Asks an admin to remove another connected member - username or roster key.</summary>
    public Task KickMemberAsync(string targetUsername, string targetKey = "") =>
        SendRawAsync(new ChatMessage
        {
            Type = "kick_member",
            User = targetUsername,
            Target = string.IsNullOrEmpty(targetKey) ? null : targetKey
        });

    private async Task SendRawAsync(ChatMessage message)
    {
        // A connection opened for account work has no session until there is
        // one to send: its token goes with every request, so a client's
        // managers all act on the client's account.
        if (_sendsToken && message.Token is null)
        {
            // Added only when the message has no token of its own, so the one LogoutAsync sets
            // explicitly is kept. Join connections never add one.
            message.Token = SessionToken;
        }

        await SendRawLineAsync(JsonSerializer.Serialize(message));
    }

    /// <summary>
    /// Lines built elsewhere and written through here skip SendRawAsync, so they never get the
    /// session token, even on an account connection. With no writer (no connection opened yet), the
    /// line is dropped and the task completes normally.
    /// </summary>
    private async Task SendRawLineAsync(string json)
    {
        // Read once, so the line goes to the writer that was current when the send began, even if
        // a reconnect replaces the field while this waits on the lock.
        var writer = _writer;
        if (writer is null)
        {
            return;
        }

        // One whole line at a time. StreamWriter doesn't support concurrent writes, and the
        // protocol is framed by newlines, so UI sends and keep-alive pings must not overlap.
        await _sendLock.WaitAsync();
        try
        {
            await writer.WriteLineAsync(json);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Sends a ping at the pace the server asked for, for as long as this
    /// connection is the current one.
    /// </summary>
    private async Task KeepAliveAsync(TimeSpan every, int generation, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && generation == _connectionGeneration)
            {
                await Task.Delay(every, token);
                // Checked again after the delay because SendRawLineAsync writes to whatever
                // _writer is current. Without this check, a loop from a connection that was
                // replaced during the delay would ping the new connection.
                if (generation != _connectionGeneration)
                {
                    break;
                }

                await SendRawLineAsync("{\"Type\":\"ping\"}");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Closes the connection (if open) and releases all resources held for it -
    /// stream, reader and writer. Safe to call repeatedly, so it doubles as the
    /// full-rebuild drop for a watchdog that decides the socket's half-open
    /// read side has stalled: closing it makes the read loop end and raise
    /// <see cref="Disconnected"/>.
    /// </summary>
    public void Disconnect()
    {
        try
        {
            // Cancel first: it stops keep-alive loops waiting in Task.Delay and the receive loop
            // at its next check. Each step has its own try, so one failing teardown doesn't stop
            // the rest.
            _cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _writer?.Dispose();
        }
        catch
        {
        }

        try
        {
            _reader?.Dispose();
        }
        catch
        {
        }

        try
        {
            // Closing the socket ends the pending ReadLineAsync, which ends the receive loop. Its
            // finally then fails the waits and raises Disconnected if this is still the current
            // generation. The fields are not cleared, so IsConnected reads the closed client.
            _client?.Close();
        }
        catch
        {
        }
    }

    public void Dispose() => Disconnect();
}
