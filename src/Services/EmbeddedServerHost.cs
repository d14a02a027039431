/*
 * Runs a chat server that speaks one JSON message per line over TCP. It also relays voice
 * datagrams over UDP on the next port up. Each connection gets a ClientState, and each line it
 * sends is parsed as a ChatMessage and dispatched by type. Handlers change shared state, such as
 * roles per device, last known names, avatars, colors, channel lists in the identity and
 * per-channel chat history, and then broadcast the result to every connected client. Each kind of
 * state has its own lock, and after changes the whole set is written to one JSON file per port,
 * which Start reads back before it binds any socket. A datagram is relayed only if its channel and
 * user header matches a TCP client in that voice channel from the same address, and a timer
 * forgets UDP endpoints that have gone quiet.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Mivovo.Models;

namespace Mivovo.Services;

public class EmbeddedServerHost
{
    /// <summary>
    /// Connected clients, guarded by _clientsLock: a client is added when its connection opens,
    /// removed in HandleClientAsync's finally block, and the list is cleared by Stop.
    /// </summary>
    private readonly List<ClientState> _clients = new();
    private readonly object _clientsLock = new();
    /// <summary>
    /// Maps each UDP endpoint that passed IsVoiceMember to the UTC time of its latest datagram. It
    /// is a concurrent dictionary because the receive loop and the timer callback use it from
    /// different threads.
    /// </summary>
    private readonly ConcurrentDictionary<IPEndPoint, DateTime> _audioEndpoints = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Replaced as a whole by an identity update, but channel handlers change its lists in place
    /// under _identityLock, so other code only gets it through CopyIdentity.
    /// </summary>
    private ServerIdentityPayload _identity = new();
    private readonly object _identityLock = new();
    /// <summary>
    /// Keyed by device id, not by name, so a rename keeps the role, and role lookups by name go
    /// through _deviceNames.
    /// </summary>
    private readonly Dictionary<string, string> _userRoles = new();          // deviceId -> "Owner"/"Admin"/"Member"
    private readonly Dictionary<string, string> _deviceNames = new();        // deviceId -> last known username
    private readonly object _rolesLock = new();
    private UdpClient? _audioUdp;
    private System.Threading.Timer? _audioCleanupTimer;
    private static readonly TimeSpan AudioEndpointTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Set by Start from the port, so servers on different ports keep separate files.
    /// </summary>
    private string _stateFilePath = "";
    private readonly object _saveLock = new();

    /// <summary>
    /// Shape of the JSON state file. Properties default to empty so that a file lacking one still
    /// loads.
    /// </summary>
    private class PersistedServerState
    {
        public ServerIdentityPayload Identity { get; set; } = new();
        public Dictionary<string, string> Roles { get; set; } = new();
        public Dictionary<string, string> DeviceNames { get; set; } = new();
        public Dictionary<string, List<string>> ChatHistory { get; set; } = new();
        public Dictionary<string, string> AvatarsByUsername { get; set; } = new();
        public Dictionary<string, string> ColorsByUsername { get; set; } = new();
    }
    /// <summary>
    /// Keyed with the default case-sensitive comparer, while the colors below ignore case; both
    /// maps are guarded by _avatarsLock.
    /// </summary>
    private readonly Dictionary<string, string> _avatarsByUsername = new();
    private readonly object _avatarsLock = new();
    private readonly Dictionary<string, string> _colorsByUsername = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds each chat line exactly as received, keyed by channel name and capped at
    /// MaxHistoryPerChannel entries.
    /// </summary>
    private readonly Dictionary<string, List<string>> _chatHistoryByChannel = new();
    private readonly object _chatHistoryLock = new();
    private const int MaxHistoryPerChannel = 200;

    public bool IsRunning { get; private set; }

    public int Port { get; private set; }

    /// <param name="address">Where to listen; every address when left out.</param>
    public void Start(int port, IPAddress? address = null)
    {
        // A second Start while running is ignored, so a different port passed then has no effect.
        if (IsRunning) return;
        Port = port;
        // Example: port 5000 gives server_state_5000.json, and the voice socket below binds 5001.
        _stateFilePath = AppFolders.InRoaming("server_state_" + port + ".json");
        // Loading comes before binding so that the first join already sees stored roles. If it
        // throws, nothing is bound and IsRunning stays false.
        LoadPersistedState();
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(address ?? IPAddress.Any, port);
        _listener.Start();
        try { _audioUdp = new UdpClient(new IPEndPoint(address ?? IPAddress.Any, port + 1)); }
        catch
        {
            // The voice port is taken: give the chat port back too.
            _listener.Stop();
            _listener = null;
            throw;
        }
        IsRunning = true;
        // Both loops run without being awaited and end through the shared token or through
        // disposal of their socket.
        _ = AcceptLoopAsync(_cts.Token);
        _ = AudioReceiveLoopAsync(_cts.Token);
        // The timer fires every ten seconds. An endpoint last seen at 0.1 s survives the tick at
        // 10 s (cutoff 0 s) and is dropped at 20 s, so it can linger for nearly twenty seconds.
        _audioCleanupTimer = new System.Threading.Timer(_ => CleanupAudioEndpoints(), null,
            AudioEndpointTimeout, AudioEndpointTimeout);
    }

    public void Stop()
    {
        // The token is cancelled before the sockets close, so the loops see cancellation instead
        // of treating the close as a transient error.
        IsRunning = false;
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _audioCleanupTimer?.Dispose();
        _audioCleanupTimer = null;
        try { _audioUdp?.Close(); } catch { }
        _audioUdp = null;
        _audioEndpoints.Clear();
        lock (_clientsLock)
        {
            foreach (var client in _clients)
            {
                // Disposing a writer also closes the network stream under it, which makes that
                // client's pending read fail and end its loop.
                try { client.Writer.Dispose(); } catch { }
            }
            _clients.Clear();
        }
    }

    /// <summary>
    /// Each accepted connection gets its own handler task, sharing the server token. Stopping the
    /// listener ends the loop through ObjectDisposedException.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && _listener is not null)
            {
                var tcpClient = await _listener.AcceptTcpClientAsync(token);
                _ = HandleClientAsync(tcpClient, token);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task AudioReceiveLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && _audioUdp is not null)
            {
                UdpReceiveResult result;
                try { result = await _audioUdp.ReceiveAsync(token); }
                catch (OperationCanceledException) { return; }
                // Windows reports a relayed datagram that found a closed port as a ConnectionReset
                // on the next receive: that listener is gone, the relay goes on.
                catch (SocketException) when (!token.IsCancellationRequested) { continue; }

                // A failed check drops the datagram without recording its sender, so strangers
                // never join the relay list.
                if (!IsVoiceMember(result)) continue;
                _audioEndpoints[result.RemoteEndPoint] = DateTime.UtcNow;
                // The raw buffer goes unchanged to every other recorded endpoint, whatever its
                // channel, so receivers can still read the channel from the header.
                foreach (var endpoint in _audioEndpoints.Keys)
                {
                    if (endpoint.Equals(result.RemoteEndPoint)) continue;
                    // Send errors are ignored so one unreachable endpoint does not stop delivery
                    // to the rest.
                    try { await _audioUdp.SendAsync(result.Buffer, result.Buffer.Length, endpoint); }
                    catch { }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Whether a datagram ([channel][username]...) comes from someone who joined that voice
    /// channel over TCP, from the same address: nobody else is relayed to or from.
    /// </summary>
    private bool IsVoiceMember(UdpReceiveResult datagram)
    {
        string channel, user;
        try
        {
            // ReadString reads a length prefix and then that many UTF-8 bytes. A datagram too
            // short for both strings throws and is rejected.
            using var reader = new BinaryReader(new MemoryStream(datagram.Buffer), Encoding.UTF8);
            channel = reader.ReadString();
            user = reader.ReadString();
        }
        catch { return false; }
        // Only the IP address is compared, not the port, so any source port from a member's
        // address passes. The relay list is still keyed by the full endpoint.
        lock (_clientsLock)
            return _clients.Any(c => c.VoiceChannel == channel && c.Username == user &&
                                     datagram.RemoteEndPoint.Address.Equals(c.Address));
    }

    private void CleanupAudioEndpoints()
    {
        var cutoff = DateTime.UtcNow - AudioEndpointTimeout;
        // ConcurrentDictionary allows removal during enumeration, so stale entries can be removed
        // in the same pass.
        foreach (var (endpoint, lastSeen) in _audioEndpoints)
        {
            if (lastSeen < cutoff) _audioEndpoints.TryRemove(endpoint, out _);
        }
    }

    /// <summary>
    /// A missing file or a JSON literal null leaves the empty state. Stored entries are copied into
    /// the existing collections, so _colorsByUsername keeps its case-insensitive comparer.
    /// </summary>
    private void LoadPersistedState()
    {
        try
        {
            if (!File.Exists(_stateFilePath)) return;
            var json = File.ReadAllText(_stateFilePath);
            var state = JsonSerializer.Deserialize<PersistedServerState>(json);
            if (state is null) return;

            lock (_identityLock)
                _identity = state.Identity ?? new ServerIdentityPayload();

            lock (_rolesLock)
            {
                _userRoles.Clear();
                foreach (var pair in state.Roles)
                    _userRoles[pair.Key] = pair.Value;
                _deviceNames.Clear();
                foreach (var pair in state.DeviceNames)
                    _deviceNames[pair.Key] = pair.Value;
            }

            lock (_chatHistoryLock)
            {
                _chatHistoryByChannel.Clear();
                if (state.ChatHistory is not null)
                    foreach (var pair in state.ChatHistory)
                        _chatHistoryByChannel[pair.Key] = pair.Value ?? new List<string>();
            }

            lock (_avatarsLock)
            {
                _avatarsByUsername.Clear();
                if (state.AvatarsByUsername is not null)
                    foreach (var pair in state.AvatarsByUsername)
                        _avatarsByUsername[pair.Key] = pair.Value;
                _colorsByUsername.Clear();
                if (state.ColorsByUsername is not null)
                    foreach (var pair in state.ColorsByUsername)
                        _colorsByUsername[pair.Key] = pair.Value;
            }
        }
        catch (Exception ex)
        {
            // Starting empty would hand the Owner role to the next joiner and overwrite the
            // file at the next save: the server doesn't start instead.
            throw new InvalidDataException($"The saved state of the server on port {Port} ({_stateFilePath}) can't be read: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// All four data locks are taken in a fixed order only to copy the state, so the file reflects
    /// one moment. Serializing and writing happen after they are released. Other methods here hold
    /// these locks one at a time.
    /// </summary>
    private void SavePersistedState()
    {
        // One save at a time, each writing the newest state.
        lock (_saveLock)
        try
        {
            PersistedServerState state;
            lock (_identityLock)
            lock (_rolesLock)
            lock (_chatHistoryLock)
            lock (_avatarsLock)
                state = new PersistedServerState
                {
                    Identity = CopyIdentity(_identity),
                    Roles = new Dictionary<string, string>(_userRoles),
                    DeviceNames = new Dictionary<string, string>(_deviceNames),
                    ChatHistory = _chatHistoryByChannel.ToDictionary(kv => kv.Key, kv => new List<string>(kv.Value)),
                    AvatarsByUsername = new Dictionary<string, string>(_avatarsByUsername),
                    ColorsByUsername = new Dictionary<string, string>(_colorsByUsername),
                };

            var dir = Path.GetDirectoryName(_stateFilePath);
            if (dir is not null) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            // Any failure is swallowed, so the previous file stays until a later save succeeds.
            File.WriteAllText(_stateFilePath, json);
        }
        catch { }
    }

    private async Task HandleClientAsync(TcpClient tcpClient, CancellationToken token)
    {
        var stream = tcpClient.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        // AutoFlush sends each line as soon as it is written. Reader and writer share one stream.
        var writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
        var state = new ClientState { Writer = writer, TcpClient = tcpClient, Address = (tcpClient.Client.RemoteEndPoint as IPEndPoint)?.Address };

        // The client joins the list before any message arrives, so it gets broadcasts, including
        // its own join, from the start.
        lock (_clientsLock) _clients.Add(state);
        SendIdentitySnapshotTo(state);

        try
        {
            while (!token.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync();
                // A null line means the peer closed the connection.
                if (line is null) break;
                HandleLine(state, line);
            }
        }
        catch { }
        finally
        {
            // Removal comes before the rebroadcasts so that the roster and voice state no longer
            // include this connection.
            lock (_clientsLock) _clients.Remove(state);
            tcpClient.Close();
            if (state.VoiceChannel is not null) BroadcastVoiceState();
            if (state.Username is not null) BroadcastRoster();
        }
    }

    /// <summary>
    /// Lines that are not valid JSON, or that are the literal null, are dropped without reply.
    /// </summary>
    private void HandleLine(ClientState state, string line)
    {
        ChatMessage? message;
        try { message = JsonSerializer.Deserialize<ChatMessage>(line); }
        catch { return; }
        if (message is null) return;

        try
        {
            HandleMessage(state, message, line);
        }
        catch (Exception ex)
        {
            // Without this guard an exception while handling one message
            // would end the whole client connection.
            Console.WriteLine($"[EmbeddedServer] error handling '{message.Type}': {ex}");
        }
    }

    /// <summary>
    /// The raw line is rebroadcast or stored unchanged rather than re-serialized, so fields this
    /// server does not read still reach other clients.
    /// </summary>
    private void HandleMessage(ClientState state, ChatMessage message, string line)
    {
        switch (message.Type)
        {
            case "join":
                state.Username = message.User;
                state.DeviceId = message.DeviceId;
                // The role is recorded before BroadcastRoster so that a new device shows up in the
                // same roster.
                AssignRoleIfNeeded(message.DeviceId, message.User);
                SendChatHistoryTo(state);
                Broadcast(line);
                BroadcastRoster();
                SendKnownAvatarsTo(state);
                SendKnownColorsTo(state);
                // An invalid color leaves the connection's current color, which starts as the
                // default.
                if (IsHexColor(message.Color))
                    state.Color = message.Color;
                RememberAndBroadcastColor(message.User, message.Color);
                BroadcastVoiceState();
                break;

            case "chat":
                // Chat is stored before the broadcast, and the broadcast also reaches the sender.
                AppendToHistory(message.Channel, line);
                Broadcast(line);
                break;

            case "voice_join":
                // voice_join also sets the name, so voice state works for a connection that never
                // sent join, although it has no device id.
                state.Username = message.User;
                if (IsHexColor(message.Color))
                    state.Color = message.Color;
                state.VoiceChannel = message.Channel;
                BroadcastVoiceState();
                break;

            case "voice_leave":
                state.VoiceChannel = null;
                BroadcastVoiceState();
                break;

            case "avatar_update":
                // The avatar is stored under the name in the message and saved only if both name
                // and text are non-empty, but the line is broadcast either way.
                if (!string.IsNullOrEmpty(message.User) && !string.IsNullOrEmpty(message.Text))
                {
                    lock (_avatarsLock)
                        _avatarsByUsername[message.User] = message.Text;
                    SavePersistedState();
                }
                Broadcast(line);
                break;

            case "color_update":
                if (!IsHexColor(message.Color))
                    break;
                state.Color = message.Color;
                // The connection's name wins over the one in the message, and the message's name
                // is used only before a join.
                RememberAndBroadcastColor(state.Username ?? message.User, message.Color);
                if (state.VoiceChannel is not null) BroadcastVoiceState();
                break;

            case "rename":
                var previousName = state.Username;
                state.Username = message.User;
                if (state.DeviceId is not null)
                {
                    // Updating the device's last known name keeps role and kick lookups by name
                    // working after the rename.
                    lock (_rolesLock) _deviceNames[state.DeviceId] = message.User;
                    SavePersistedState();
                }

                // The server-side avatar mirror is keyed by username, so it
                // must follow a rename.
                if (!string.IsNullOrEmpty(previousName) &&
                    !string.Equals(previousName, message.User, StringComparison.OrdinalIgnoreCase))
                {
                    string? movedAvatar = null;
                    lock (_avatarsLock)
                    {
                        if (_avatarsByUsername.Remove(previousName, out var avatar))
                        {
                            _avatarsByUsername[message.User] = avatar;
                            movedAvatar = avatar;
                        }
                    }
                    if (movedAvatar is not null)
                    {
                        var moved = new ChatMessage
                        {
                            Type = "avatar_update",
                            User = message.User,
                            Text = movedAvatar,
                        };
                        Broadcast(JsonSerializer.Serialize(moved));
                        SavePersistedState();
                    }
                    lock (_avatarsLock)
                        _colorsByUsername.Remove(previousName);
                }
                if (IsHexColor(message.Color))
                    state.Color = message.Color;
                // state.Color is always a valid hex color, so this call stores and broadcasts
                // whenever the new name is non-empty.
                RememberAndBroadcastColor(message.User, state.Color);
                BroadcastRoster();
                if (state.VoiceChannel is not null) BroadcastVoiceState();
                break;

            case "server_identity_update":
                if (!CanEditIdentity(state.DeviceId))
                {
                    SendPermissionDenied(state, "Only the Owner or an Admin can change server identity.");
                    break;
                }
                // Malformed identity JSON throws here and is caught by the guard in HandleLine.
                // The sent payload replaces the whole identity, channel lists included.
                var updated = JsonSerializer.Deserialize<ServerIdentityPayload>(message.Text);
                if (updated is null) break;
                lock (_identityLock)
                {
                    // Example: -5 becomes 0 and a value above 999,999,999,999,999 is cut down to
                    // it, while a missing amount keeps the stored one.
                    updated.TreasuryAmount = updated.TreasuryAmount is { } coins
                        ? Math.Clamp(coins, 0L, 999_999_999_999_999L)
                        : _identity.TreasuryAmount;
                    // An oversize or null treasury icon keeps whatever was
                    // already stored; an empty one clears it.
                    if (updated.TreasuryIconBase64 is null || updated.TreasuryIconBase64.Length > 2_000_000)
                        updated.TreasuryIconBase64 = _identity.TreasuryIconBase64;
                    else if (updated.TreasuryIconBase64.Length == 0)
                        updated.TreasuryIconBase64 = null;
                    _identity = updated;
                }
                BroadcastIdentitySnapshot();
                SavePersistedState();
                break;

            case "set_role":
                HandleSetRole(state, message.User, message.Text);
                break;

            case "kick_member":
                // The kick runs without being awaited because it waits for the notice to be
                // written.
                _ = HandleKickAsync(state, message.User);
                break;

            case "create_channel":
                HandleCreateChannel(state, message.Channel, message.Text);
                break;

            case "rename_channel":
                HandleRenameChannel(state, message.Channel, message.Text);
                break;

            case "delete_channel":
                HandleDeleteChannel(state, message.Channel, message.Text);
                break;

            case "move_channel":
                HandleMoveChannel(state, message.Channel, message.Text);
                break;

            default:
                // Unknown message types are relayed to everyone unchanged.
                Broadcast(line);
                break;
        }
    }

    private string GetRole(string? deviceId)
    {
        // A missing device id or an unrecorded device counts as Member.
        if (string.IsNullOrEmpty(deviceId)) return "Member";
        lock (_rolesLock)
        {
            return _userRoles.TryGetValue(deviceId, out var role) ? role : "Member";
        }
    }

    private bool CanEditIdentity(string? deviceId)
    {
        var role = GetRole(deviceId);
        return role is "Owner" or "Admin";
    }

    /// <summary>
    /// Records the device's latest name on every join. The first device ever added to an empty role
    /// map becomes Owner, and every later device becomes Member.
    /// </summary>
    private void AssignRoleIfNeeded(string? deviceId, string username)
    {
        if (string.IsNullOrEmpty(deviceId)) return;
        lock (_rolesLock)
        {
            _deviceNames[deviceId] = username;
            if (!_userRoles.ContainsKey(deviceId))
            {
                _userRoles[deviceId] = _userRoles.Count == 0 ? "Owner" : "Member";
            }
        }
        // This saves on every join, even when nothing changed.
        SavePersistedState();
    }

    /// <summary>
    /// Owner only. The new role can only be Admin or Member, so no second Owner can be made, and
    /// the check below keeps the Owner from being demoted.
    /// </summary>
    private void HandleSetRole(ClientState sender, string targetUsername, string newRole)
    {
        if (string.IsNullOrEmpty(sender.DeviceId)) return;
        if (GetRole(sender.DeviceId) != "Owner")
        {
            SendPermissionDenied(sender, "Only the Owner can change roles.");
            return;
        }
        // Invalid roles, unknown names and Owner targets return silently, and no denial is sent
        // for them.
        if (newRole != "Admin" && newRole != "Member") return;

        lock (_rolesLock)
        {
            // Picks the first device whose last known name matches, ignoring case. A missing match
            // gives a default pair with a null key.
            var targetDeviceId = _deviceNames.FirstOrDefault(kv =>
                string.Equals(kv.Value, targetUsername, StringComparison.OrdinalIgnoreCase)).Key;
            if (targetDeviceId is null) return;
            if (_userRoles.TryGetValue(targetDeviceId, out var existing) && existing == "Owner") return;
            _userRoles[targetDeviceId] = newRole;
        }
        SavePersistedState();
        BroadcastRoster();
    }

    /// <summary>
    /// Owner or Admin only. Any kind other than "voice" means a text channel.
    /// </summary>
    private void HandleCreateChannel(ClientState sender, string channelName, string kind)
    {
        if (!CanEditIdentity(sender.DeviceId))
        {
            SendPermissionDenied(sender, "Only the Owner or an Admin can add channels.");
            return;
        }
        var name = (channelName ?? "").Trim();
        // The trimmed name must be 1 to 40 characters long, and a name that differs only in case
        // from an existing channel is ignored without a broadcast.
        if (name.Length == 0 || name.Length > 40) return;

        bool added = false;
        lock (_identityLock)
        {
            var list = kind == "voice" ? _identity.VoiceChannels : _identity.TextChannels;
            if (!list.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(name);
                added = true;
            }
        }
        if (!added) return;
        BroadcastIdentitySnapshot();
        SavePersistedState();
    }

    private void HandleRenameChannel(ClientState sender, string oldName, string requestJson)
    {
        if (!CanEditIdentity(sender.DeviceId))
        {
            SendPermissionDenied(sender, "Only the Owner or an Admin can rename channels.");
            return;
        }
        // The channel's old name comes in the message's Channel field, and the new name and kind
        // come as JSON in its Text.
        RenameChannelRequest? request;
        try { request = JsonSerializer.Deserialize<RenameChannelRequest>(requestJson); }
        catch { return; }
        if (request is null) return;

        var newName = (request.NewName ?? "").Trim();
        if (newName.Length == 0 || newName.Length > 40) return;

        string? matchedOldName = null;
        lock (_identityLock)
        {
            var list = request.Kind == "voice" ? _identity.VoiceChannels : _identity.TextChannels;
            var index = list.FindIndex(c => string.Equals(c, oldName, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            // The renamed slot is excluded from the duplicate check, so a change of case alone,
            // such as "general" to "General", is allowed.
            if (list.Where((c, i) => i != index).Any(c => string.Equals(c, newName, StringComparison.OrdinalIgnoreCase))) return;
            // The stored spelling is kept because history keys use it, not the spelling the client
            // sent.
            matchedOldName = list[index];
            list[index] = newName;
        }

        // Chat history is keyed by channel name, so a rename has to move the
        // stored history over too, otherwise old messages silently orphan
        // under the old name and a brand-new empty bucket appears for the new one.
        // Voice channels have no chat history, so skip them entirely.
        if (request.Kind != "voice" && matchedOldName is not null)
        {
            lock (_chatHistoryLock)
            {
                if (_chatHistoryByChannel.Remove(matchedOldName, out var oldHistory))
                    _chatHistoryByChannel[newName] = oldHistory;
            }
        }

        BroadcastIdentitySnapshot();
        SavePersistedState();
    }

    private void HandleDeleteChannel(ClientState sender, string channelName, string kind)
    {
        if (!CanEditIdentity(sender.DeviceId))
        {
            SendPermissionDenied(sender, "Only the Owner or an Admin can delete channels.");
            return;
        }
        string? removedName = null;
        lock (_identityLock)
        {
            var list = kind == "voice" ? _identity.VoiceChannels : _identity.TextChannels;
            // Refuses to delete the last channel of a kind.
            if (list.Count <= 1) return;   // never allow zero channels
            var index = list.FindIndex(c => string.Equals(c, channelName, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            removedName = list[index];
            list.RemoveAt(index);
        }

        // Drop the stored chat history too — otherwise deleting a channel
        // left its history permanently orphaned in the dictionary with no way
        // to clean it up later.
        if (kind != "voice" && removedName is not null)
        {
            lock (_chatHistoryLock)
                _chatHistoryByChannel.Remove(removedName);
        }

        BroadcastIdentitySnapshot();
        SavePersistedState();
    }

    /// <summary>
    /// Owner only. The index is clamped into the list and taken as a position in the final order:
    /// with [a,b,c], moving a to 2 removes it to get [b,c] and inserts it to get [b,c,a], and an
    /// index of 10 also ends at 2.
    /// </summary>
    private void HandleMoveChannel(ClientState sender, string channelName, string requestJson)
    {
        if (GetRole(sender.DeviceId) != "Owner")
        {
            SendPermissionDenied(sender, "Only the Owner can reorder channels.");
            // On denial the current identity is resent, so the sender has the channel order that
            // is still in force.
            SendIdentitySnapshotTo(sender);
            return;
        }
        MoveChannelRequest? request;
        try { request = JsonSerializer.Deserialize<MoveChannelRequest>(requestJson); }
        catch { return; }
        if (request is null) return;

        lock (_identityLock)
        {
            var list = request.Kind == "voice" ? _identity.VoiceChannels : _identity.TextChannels;
            var fromIndex = list.FindIndex(c => string.Equals(c, channelName, StringComparison.OrdinalIgnoreCase));
            if (fromIndex < 0) return;
            var clampedIndex = Math.Clamp(request.NewIndex, 0, list.Count - 1);
            if (clampedIndex == fromIndex) return;
            var name = list[fromIndex];
            list.RemoveAt(fromIndex);
            list.Insert(clampedIndex, name);
        }
        BroadcastIdentitySnapshot();
        SavePersistedState();
    }

    /// <summary>
    /// Owner only. The target is found by last known name, an Owner can't be removed, and only the
    /// first live connection of that device is closed, while its role and name stay recorded.
    /// </summary>
    private async Task HandleKickAsync(ClientState sender, string targetUsername)
    {
        if (GetRole(sender.DeviceId) != "Owner")
        {
            SendPermissionDenied(sender, "Only the Owner can remove members.");
            return;
        }

        string? targetDeviceId;
        lock (_rolesLock)
        {
            targetDeviceId = _deviceNames.FirstOrDefault(kv =>
                string.Equals(kv.Value, targetUsername, StringComparison.OrdinalIgnoreCase)).Key;
            if (targetDeviceId is null) return;
            if (_userRoles.TryGetValue(targetDeviceId, out var existing) && existing == "Owner") return;
        }

        ClientState? target;
        lock (_clientsLock)
        {
            target = _clients.FirstOrDefault(c => c.DeviceId == targetDeviceId);
        }
        if (target is null) return;

        var notice = new ChatMessage
        {
            Type = "kicked",
            Text = "You were removed from this server by the Owner.",
        };
        // The notice is awaited before the close so it is written first. Closing ends the target's
        // read loop, whose cleanup broadcasts the new roster.
        await SendLineAsync(target, JsonSerializer.Serialize(notice));
        try { target.TcpClient.Close(); } catch { }
    }

    /// <summary>
    /// Lists every device that has a role, connected or not, with its last known name or
    /// "(unknown)". The two locks are taken one after the other, never together.
    /// </summary>
    private void BroadcastRoster()
    {
        HashSet<string> onlineDeviceIds;
        lock (_clientsLock)
        {
            onlineDeviceIds = _clients.Where(c => c.DeviceId is not null).Select(c => c.DeviceId!).ToHashSet();
        }

        List<UserRoleInfo> roster;
        lock (_rolesLock)
        {
            roster = _userRoles.Select(kv => new UserRoleInfo
            {
                Username = _deviceNames.GetValueOrDefault(kv.Key, "(unknown)"),
                Role = kv.Value,
                Online = onlineDeviceIds.Contains(kv.Key),
            }).ToList();
        }

        var msg = new ChatMessage { Type = "roster", Text = JsonSerializer.Serialize(roster) };
        Broadcast(JsonSerializer.Serialize(msg));
    }

    private void Broadcast(string json)
    {
        List<ClientState> snapshot;
        // Sends happen on a copy outside the lock and are not awaited. Each client's own semaphore
        // keeps its lines whole, and write errors are swallowed in SendLineAsync.
        lock (_clientsLock) snapshot = _clients.ToList();
        foreach (var client in snapshot)
            SendLineAsync(client, json);
    }

    /// <summary>
    /// Builds a map from channel name to participants. Connections without a name are left out, and
    /// empty channels do not appear.
    /// </summary>
    private void BroadcastVoiceState()
    {
        Dictionary<string, List<VoiceParticipant>> snapshot;
        lock (_clientsLock)
        {
            snapshot = _clients
                .Where(c => c.VoiceChannel is not null && c.Username is not null)
                .GroupBy(c => c.VoiceChannel!)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(c => new VoiceParticipant { User = c.Username!, Color = c.Color }).ToList());
        }

        var msg = new ChatMessage
        {
            Type = "voice_state",
            Text = JsonSerializer.Serialize(snapshot),
        };
        Broadcast(JsonSerializer.Serialize(msg));
    }

    private void SendPermissionDenied(ClientState client, string reason)
    {
        var msg = new ChatMessage { Type = "permission_denied", Text = reason };
        _ = SendLineAsync(client, JsonSerializer.Serialize(msg));
    }

    /// <summary>
    /// Accepts exactly '#' followed by six hex digits in either case, so "#fff" and "5865F2" are
    /// rejected.
    /// </summary>
    private static bool IsHexColor(string? color)
        => color is not null && color.Length == 7 && color[0] == '#' && color.Skip(1).All(Uri.IsHexDigit);

    private void RememberAndBroadcastColor(string? username, string? color)
    {
        if (string.IsNullOrEmpty(username) || !IsHexColor(color)) return;
        bool changed;
        lock (_avatarsLock)
        {
            // The comparison ignores case, so "#ABCDEF" replacing "#abcdef" is broadcast and
            // stored in the new spelling but not saved.
            changed = !_colorsByUsername.TryGetValue(username, out var existing) ||
                      !string.Equals(existing, color, StringComparison.OrdinalIgnoreCase);
            _colorsByUsername[username] = color!;
        }
        var msg = new ChatMessage { Type = "color_update", User = username, Color = color };
        Broadcast(JsonSerializer.Serialize(msg));
        if (changed) SavePersistedState();
    }

    /// <summary>
    /// Sends each known color as its own color_update line to this one client, the same form live
    /// updates use.
    /// </summary>
    private void SendKnownColorsTo(ClientState client)
    {
        List<KeyValuePair<string, string>> snapshot;
        lock (_avatarsLock) snapshot = _colorsByUsername.ToList();
        foreach (var (username, color) in snapshot)
        {
            var msg = new ChatMessage { Type = "color_update", User = username, Color = color };
            _ = SendLineAsync(client, JsonSerializer.Serialize(msg));
        }
    }

    private void SendKnownAvatarsTo(ClientState client)
    {
        List<KeyValuePair<string, string>> snapshot;
        lock (_avatarsLock) snapshot = _avatarsByUsername.ToList();
        foreach (var (username, avatar) in snapshot)
        {
            var msg = new ChatMessage { Type = "avatar_update", User = username, Text = avatar };
            _ = SendLineAsync(client, JsonSerializer.Serialize(msg));
        }
    }

    /// <summary>
    /// Past the cap the oldest line goes first: the 201st message in a channel removes its first.
    /// Every chat message triggers a full save.
    /// </summary>
    private void AppendToHistory(string? channel, string rawLine)
    {
        lock (_chatHistoryLock)
        {
            if (!_chatHistoryByChannel.TryGetValue(channel, out var list))
                _chatHistoryByChannel[channel] = list = new List<string>();
            list.Add(rawLine);
            if (list.Count > MaxHistoryPerChannel) list.RemoveAt(0);
        }
        SavePersistedState();
    }

    /// <summary>
    /// Flattens all channels into one list, each channel oldest first, so clients must read the
    /// channel from each stored line. Nothing is sent when there is no history.
    /// </summary>
    private void SendChatHistoryTo(ClientState client)
    {
        List<string> snapshot;
        lock (_chatHistoryLock)
            snapshot = _chatHistoryByChannel.Values.SelectMany(lines => lines).ToList();
        if (snapshot.Count == 0) return;

        var report = new ChatMessage { Type = "chat_history", Text = JsonSerializer.Serialize(snapshot) };
        _ = SendLineAsync(client, JsonSerializer.Serialize(report));
    }

    private void SendIdentitySnapshotTo(ClientState client)
    {
        ServerIdentityPayload snapshot;
        // Copies under the lock and serializes outside it. The identity JSON travels as a string
        // inside the message's Text.
        lock (_identityLock) snapshot = CopyIdentity(_identity);
        var payload = new ChatMessage
        {
            Type = "server_identity",
            Text = JsonSerializer.Serialize(snapshot)
        };
        _ = SendLineAsync(client, JsonSerializer.Serialize(payload));
    }

    private void BroadcastIdentitySnapshot()
    {
        ServerIdentityPayload snapshot;
        lock (_identityLock) snapshot = CopyIdentity(_identity);
        var payload = new ChatMessage
        {
            Type = "server_identity",
            Text = JsonSerializer.Serialize(snapshot)
        };
        Broadcast(JsonSerializer.Serialize(payload));
    }

    /// <summary>
    /// One write at a time per client. Failures on a closed connection are swallowed, and the
    /// cleanup is left to that client's read loop.
    /// </summary>
    private static async Task SendLineAsync(ClientState client, string json)
    {
        await client.WriteLock.WaitAsync();
        try { await client.Writer.WriteLineAsync(json); }
        catch { }
        finally { client.WriteLock.Release(); }
    }

    /// <summary>
    /// The channel lists are copied so later in-place edits to _identity can't change a snapshot
    /// being serialized or saved. Strings are immutable and can be shared.
    /// </summary>
    private static ServerIdentityPayload CopyIdentity(ServerIdentityPayload source)
        => new()
        {
            ServerName = source.ServerName,
            HomeTitle = source.HomeTitle,
            HomeDescription = source.HomeDescription,
            IconImageBase64 = source.IconImageBase64,
            BannerImageBase64 = source.BannerImageBase64,
            TopBannerImageBase64 = source.TopBannerImageBase64,
            HomeImageBase64 = source.HomeImageBase64,
            TreasuryAmount = source.TreasuryAmount,
            TreasuryIconBase64 = source.TreasuryIconBase64,
            TextChannels = new List<string>(source.TextChannels),
            VoiceChannels = new List<string>(source.VoiceChannels)
        };

    /// <summary>
    /// Per-connection state. Address is captured at connect time for the UDP membership check, and
    /// Color starts as a valid hex default.
    /// </summary>
    private sealed class ClientState
    {
        public required StreamWriter Writer { get; init; }
        public required TcpClient TcpClient { get; init; }
        public IPAddress? Address { get; init; }
        public string? Username { get; set; }
        public string? DeviceId { get; set; }
        public string Color { get; set; } = "#5865F2";
        public string? VoiceChannel { get; set; }
        public SemaphoreSlim WriteLock { get; } = new(1, 1);
    }

    /// <summary>
    /// Parsed from the Text of a rename_channel message. Kind "voice" selects voice channels, and
    /// anything else selects text channels.
    /// </summary>
    private sealed class RenameChannelRequest
    {
        public string NewName { get; set; } = "";
        public string Kind { get; set; } = "text";
    }

    /// <summary>
    /// Parsed from the Text of a move_channel message. NewIndex is clamped by HandleMoveChannel, so
    /// out-of-range values are allowed.
    /// </summary>
    private sealed class MoveChannelRequest
    {
        public int NewIndex { get; set; }
        public string Kind { get; set; } = "text";
    }
}
