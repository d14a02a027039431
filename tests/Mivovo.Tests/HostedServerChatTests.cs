using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo.Tests;

/// <summary>
/// A server the MIVOVO service hosts, through the program's ChatClient: joining it, and its text
/// channels - chat, history, edits, deletions, reactions and pictures.
/// </summary>
[Collection(AccountServiceCollection.Name)]
public class HostedServerChatTests
{
    [Fact]
    public async Task The_creator_joins_its_new_server_as_owner_and_the_account_side_lists_it_running()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        var made = await HostedServers.MakeAsync(alice);
        using var seat = await HostedServers.JoinAsync(alice, made.Port);

        var own = await seat.Heard<OwnMembershipPayload>("you_are");
        Assert.Equal(("Owner", "Owner"), (own.Role, own.RoleId));
        Assert.Contains("ManageRoles", own.Permissions!);
        var roles = await seat.Heard<ServerRolesPayload>("server_roles");
        Assert.Equal(("Owner", "Member"), (roles.Owner!.Id, roles.Roles[^1].Id));
        var me = Assert.Single(await seat.Heard<List<UserRoleInfo>>("roster"));
        Assert.Equal((alice.Name, own.Key, true, alice.Name), (me.Username, me.Key, me.Online, me.Account));
        var features = await seat.Heard<ServerFeaturesPayload>("server_features");
        Assert.True(features is { Pictures: true, EditMessages: true, Soundboard: true, ScreenShare: true, ScreenShareRelayPort: > 0, KeepAliveSeconds: > 0 });
        var identity = await seat.Heard<ServerIdentityPayload>("server_identity");
        Assert.Equal(("Hangar " + alice.Name, "general"), (identity.ServerName, identity.TextChannels[0]));
        Assert.NotEqual(0u, (await seat.Heard<(uint Id, byte[] Key)>("voice_session")).Id);
        Assert.True((await seat.Heard<ReadStatePayload>("read_state")).Full);

        var listed = Assert.Single((await alice.AskAsync(c => c.GetMyServersAsync(alice.Id, new()))).Servers);
        Assert.Equal((made.Port, true, true), (listed.Port, listed.IsOwner, listed.Available));
    }

    [Fact]
    public async Task Chat_reaches_a_second_member_stamped_with_seq_sender_and_mentions_and_is_history_on_rejoin()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        var b = await HostedServers.JoinAsync(bob, made.Port);

        await a.Client.SendChatAsync("general", $"hello @{bob.Name}");
        await a.Client.SendChatAsync("general", "second");
        var first = await b.Heard<ChatMessage>("chat", m => m.Text.StartsWith("hello"));
        var second = await b.Heard<ChatMessage>("chat", m => m.Text == "second");
        Assert.Equal((a.Key, alice.Name, "general"), (first.From, first.User, first.Channel));
        Assert.Equal([b.Key], first.Mentions!);
        Assert.InRange(first.Time, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        Assert.True(first.Seq > 0 && second.Seq > first.Seq);
        await b.Heard<LevelsPayload>("levels", l => l.Points.GetValueOrDefault(a.Key) == 2);   // a point a line

        b.Dispose();
        using var again = await HostedServers.JoinAsync(bob, made.Port);
        var history = await again.Heard<List<ChatMessage>>("chat_history");
        Assert.Equal([(first.Seq, first.Text), (second.Seq, "second")], history.Select(m => (m.Seq, m.Text)));
        Assert.Equal(a.Key, history[0].From);
    }

    [Fact]
    public async Task An_edit_a_reaction_and_a_deletion_reach_the_other_member_and_only_the_sender_may_edit()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        await a.Client.SendChatAsync("general", "typo heer");
        var sent = await b.Heard<ChatMessage>("chat");

        await a.Client.EditMessageAsync("general", sent.Seq, "typo here");
        var (channel, edit) = await b.Heard<(string, MessageEditedPayload)>("message_edited");
        Assert.Equal(("general", sent.Seq, "typo here", true), (channel, edit.Seq, edit.Text, edit.EditedAt.HasValue));
        await b.Client.EditMessageAsync("general", sent.Seq, "not mine");
        Assert.NotEmpty(await b.Heard<string>("permission_denied"));

        await b.Client.ReactAsync("general", sent.Seq, "👍");
        var (_, reactions) = await a.Heard<(string, MessageReactionsPayload)>("message_reactions");
        var reaction = Assert.Single(reactions.Reactions!);
        Assert.Equal(("👍", b.Key), (reaction.Emoji, Assert.Single(reaction.Keys)));

        await a.Client.DeleteMessageAsync("general", sent.Seq);
        Assert.Equal(("general", sent.Seq), await b.Heard<(string, long)>("message_deleted"));
    }

    [Fact]
    public async Task A_picture_posted_in_a_channel_is_fetched_by_the_other_member_as_preview_and_full()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 1, 0, 0, 0, 0, 200, 7, 7, 7];
        byte[] preview = [.. png[..24], 9];

        await a.Client.SendChatWithPictureAsync("general", "look", png, preview);
        var posted = await b.Heard<ChatMessage>("chat", m => m.Image is not null);
        Assert.Equal(("look", "png", (long)png.Length, 256, 200), (posted.Text, posted.Image!.Kind, posted.Image.Bytes, posted.Image.W, posted.Image.H));

        Assert.Equal(preview, (await b.Client.RequestPictureAsync(posted.Image.Id, full: false)).Data);
        Assert.Equal(png, (await b.Client.RequestPictureAsync(posted.Image.Id, full: true)).Data);
        Assert.True((await b.Client.RequestPictureAsync("no-such-picture", full: true)).Missing);
    }

    [Fact]
    public async Task ReadTracker_fed_by_read_state_counts_what_came_after_and_a_marked_read_point_holds_everywhere()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        await a.Client.SendChatAsync("general", "before bob came");
        var code = await alice.AskAsync(c => c.GetInviteCodeAsync(alice.Id, made.ServerId, made.Port, false));
        Assert.True((await bob.AskAsync(c => c.JoinByInviteAsync(bob.Id, code.Code))).Success);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        using var other = await HostedServers.JoinAsync(bob, made.Port);   // bob's second device

        var tracker = new ReadTracker();
        tracker.Apply(await b.Heard<ReadStatePayload>("read_state"));
        var seen = new List<ChatMessage>(await b.Heard<List<ChatMessage>>("chat_history"));
        Assert.Equal((false, 0), tracker.Unread("general", seen, b.Key));   // what was said before he came counts as read

        await a.Client.SendChatAsync("general", $"@{bob.Name} you there?");
        seen.Add(await b.Heard<ChatMessage>("chat", m => m.Text.EndsWith("there?")));
        Assert.Equal((true, 1), tracker.Unread("general", seen, b.Key));
        var rail = Assert.Single((await bob.AskAsync(c => c.GetMyServersAsync(bob.Id, new()))).Servers);
        Assert.Equal((true, 1), (rail.Unread, rail.Mentions));   // the server list counts the same way

        var upTo = tracker.MarkSeen("general", seen);
        await b.Client.MarkReadAsync("general", upTo);
        var moved = await other.Heard<ReadStatePayload>("read_state", r => !r.Full);
        Assert.Equal(upTo, moved.Channels!["general"]);
        Assert.False(Assert.Single((await bob.AskAsync(c => c.GetMyServersAsync(bob.Id, new()))).Servers).Unread);

        using var later = await HostedServers.JoinAsync(bob, made.Port);
        var fresh = new ReadTracker();
        fresh.Apply(await later.Heard<ReadStatePayload>("read_state"));
        Assert.Equal((false, 0), fresh.Unread("general", await later.Heard<List<ChatMessage>>("chat_history"), later.Key));
    }
}
