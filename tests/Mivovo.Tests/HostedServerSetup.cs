using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo.Tests;

/// <summary>Servers the MIVOVO service stand-in hosts, made and joined as the main window does.</summary>
internal static class HostedServers
{
    /// <summary>The owner makes a server; every other member joins it with its invite code.</summary>
    public static async Task<CreateServerResultPayload> MakeAsync(Member owner, params Member[] joiners)
    {
        // "Hangar " + name is what the first chat test checks as the server name.
        var made = await owner.AskAsync(c => c.CreateServerAsync(owner.Id, "Hangar " + owner.Name));
        Assert.True(made.Success, made.Message);
        var code = await owner.AskAsync(c => c.GetInviteCodeAsync(owner.Id, made.ServerId, made.Port, false));
        foreach (var joiner in joiners)
        {
            // AskAsync puts each joiner's own token in place before its join request.
            Assert.True((await joiner.AskAsync(c => c.JoinByInviteAsync(joiner.Id, code.Code))).Success);
        }

        return made;
    }

    /// <summary>Connects as ConnectToHostAsync does for a hosted server, and waits for the member's own key.</summary>
    public static async Task<Seat> JoinAsync(Member who, int port, bool voiceOnly = false)
    {
        var seat = new Seat();
        // Set first: the token is static and another member's may be in place.
        ChatClient.SessionToken = who.Token;
        await seat.Client.ConnectAsync(AccountService.Host, port, who.Name, who.Id, secure: true, voiceOnly: voiceOnly).WaitAsync(TimeSpan.FromSeconds(10));
        // A voice-only connection waits for no "you_are", so Key stays empty.
        if (!voiceOnly) seat.Key = (await seat.Heard<OwnMembershipPayload>("you_are")).Key;
        return seat;
    }

    public static Task Within(this Task task, int seconds = 10) => task.WaitAsync(TimeSpan.FromSeconds(seconds));
}

/// <summary>
/// The program's ChatClient on one server, with everything it raised kept by type, so a test can
/// wait for what it expects whether it came already or comes later.
/// </summary>
internal sealed class Seat : IDisposable
{
    /// <summary>
    /// Never cleared, so Heard can still find something raised before the test started waiting.
    /// </summary>
    private readonly List<(string Type, object Value)> _heard = new();
    private readonly List<(string Type, Func<object, bool> Match, TaskCompletionSource<object> Found)> _waits = new();

    public ChatClient Client { get; } = new();
    public string Key { get; set; } = "";

    public Seat()
    {
        var c = Client;
        // Plain messages are filed under their own Type; every other event under a fixed name.
        c.MessageReceived += m => Hear(m.Type, m);
        c.ChatHistoryReceived += h => Hear("chat_history", h);
        c.VoiceStateReceived += s => Hear("voice_state", s);
        c.RosterReceived += r => Hear("roster", r);
        c.PermissionDenied += t => Hear("permission_denied", t);
        c.Kicked += t => Hear("kicked", t);
        c.Disconnected += () => Hear("disconnected", true);
        c.AvatarReceived += (user, picture) => Hear("avatar_update", (user, picture));
        c.NameColorReceived += (user, color) => Hear("color_update", (user, color));
        c.VoiceSessionReceived += (id, key, _) => Hear("voice_session", (id, key));
        c.VoiceMovedElsewhere += (text, _) => Hear("voice_moved", text);
        c.VoiceMovedTo += (channel, by, _) => Hear("voice_moved_to", (channel, by));
        c.MessageEdited += (channel, edit, _) => Hear("message_edited", (channel, edit));
        c.MessageDeleted += (channel, seq, _) => Hear("message_deleted", (channel, seq));
        c.MessageReactionsChanged += (channel, reactions, _) => Hear("message_reactions", (channel, reactions));
        c.ChannelRenamed += (old, fresh, _) => Hear("channel_renamed", (old, fresh));
        c.ServerIdentityReceived += (p, _) => Hear("server_identity", p);
        c.OwnMembershipReceived += (p, _) => Hear("you_are", p);
        c.ServerRolesReceived += (p, _) => Hear("server_roles", p);
        c.ServerFeaturesReceived += (p, _) => Hear("server_features", p);
        c.ReadStateReceived += (p, _) => Hear("read_state", p);
        c.StreamPassReceived += (p, _) => Hear("stream_pass", p);
        c.SoundboardReceived += (p, _) => Hear("soundboard", p);
        c.SoundboardPlayed += (p, _) => Hear("soundboard_played", p);
        c.SoundboardClipReceived += (p, _) => Hear("soundboard_sound", p);
        c.SoundboardResultReceived += (p, _) => Hear("soundboard_result", p);
        c.TradesReceived += (p, _) => Hear("trades", p);
        c.TradeResultReceived += (p, _) => Hear("trade_result", p);
        c.RepDetailReceived += (p, _) => Hear("rep_detail", p);
        c.EventTalliesReceived += (p, _) => Hear("event_tallies", p);
        c.LevelsReceived += (p, _) => Hear("levels", p);
        c.OrgFleetReceived += (p, _) => Hear("org_fleet", p);
        c.OrgFleetMembersReceived += (p, _) => Hear("org_fleet_members", p);
    }

    private void Hear(string type, object value)
    {
        // The same lock as Heard's look-then-register, so nothing raised between the two is
        // missed.
        lock (_heard)
        {
            _heard.Add((type, value));
            // ToList because waits are removed while looping; every matching wait is resolved, not
            // just the first.
            foreach (var wait in _waits.Where(w => w.Type == type && w.Match(value)).ToList())
            {
                _waits.Remove(wait);
                // The source was made with RunContinuationsAsynchronously, so the waiter does not
                // resume inside this lock.
                wait.Found.TrySetResult(value);
            }
        }
    }

    /// <summary>How much has been heard so far: a place to wait from for what comes after it.</summary>
    public int Now
    {
        get
        {
            lock (_heard) return _heard.Count;
        }
    }

    /// <summary>The first of this type that matches, heard already (since <paramref name="since"/>) or within ten seconds.</summary>
    public async Task<T> Heard<T>(string type, Func<T, bool>? match = null, int since = 0)
    {
        // "is T" means a value stored under another type, such as a tuple with different element
        // types, never matches.
        Func<object, bool> matches = v => v is T t && (match is null || match(t));
        var found = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_heard)
        {
            // since skips older entries; take Now before an action to see only what it caused.
            if (_heard.Skip(since).FirstOrDefault(h => h.Type == type && matches(h.Value)) is { Value: T already }) return already;
            _waits.Add((type, matches, found));
        }

        // After ten seconds WaitAsync throws TimeoutException, failing the test.
        return (T)await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>How many of this type came.</summary>
    public int Count(string type)
    {
        lock (_heard) return _heard.Count(h => h.Type == type);
    }

    public void Dispose() => Client.Dispose();
}
