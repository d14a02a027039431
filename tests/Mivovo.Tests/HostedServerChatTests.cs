/*
 * Checks text channels on a server hosted by the account service, as seen through the program's
 * ChatClient. Each test signs up fresh members and has the owner make a server, which the others
 * join by invite. Each member then connects through a Seat. Seat records everything the client
 * raises, so Heard returns a matching event whether it came before the call or arrives within ten
 * seconds. Account-side calls through AskAsync check what the service reports about the same
 * server. The shared xUnit collection keeps these tests from running in parallel with the others
 * that use it.
 */
using Mivovo.Models;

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
        // await using disposes each signed-up member when the test ends.
        await using var alice = await AccountService.SignUpAsync("alice");
        var made = await HostedServers.MakeAsync(alice);
        using var seat = await HostedServers.JoinAsync(alice, made.Port);

        // JoinAsync has already waited for "you_are", so this returns the recorded event.
        var own = await seat.Heard<OwnMembershipPayload>("you_are");
        Assert.Equal("Owner", own.RoleId);
        // The creator is the only roster entry, listed under its account name and the key that
        // "you_are" gave.
        var me = Assert.Single(await seat.Heard<List<UserRoleInfo>>("roster"));
        Assert.Equal((alice.Name, own.Key), (me.Username, me.Key));
        // MakeAsync names the server "Hangar " plus the owner's name.
        Assert.Equal("Hangar " + alice.Name, (await seat.Heard<ServerIdentityPayload>("server_identity")).ServerName);

        // The account side lists the one server, on the same port, as owned by alice and
        // available.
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
        // Not a using declaration, because this seat is disposed by hand below so Bob can
        // reconnect.
        var b = await HostedServers.JoinAsync(bob, made.Port);

        // The text names Bob with @, and this is what produces the Mentions list checked below.
        await a.Client.SendChatAsync("general", $"hello @{bob.Name}");
        await a.Client.SendChatAsync("general", "second");
        var first = await b.Heard<ChatMessage>("chat", m => m.Text.StartsWith("hello"));
        var second = await b.Heard<ChatMessage>("chat", m => m.Text == "second");
        Assert.Equal((a.Key, alice.Name, "general"), (first.From, first.User, first.Channel));
        // The mention is resolved to Bob's member key rather than kept as a name.
        Assert.Equal([b.Key], first.Mentions!);
        // The server's timestamp is in UTC and must fall within a minute either side of now.
        Assert.InRange(first.Time, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        // Sequence numbers are above zero, and the later message gets the larger one.
        Assert.True(first.Seq > 0 && second.Seq > first.Seq);

        b.Dispose();
        // A fresh seat replays both lines as history in the order they were sent, with their
        // sequence numbers and Alice's key as sender.
        using var again = await HostedServers.JoinAsync(bob, made.Port);
        var history = await again.Heard<List<ChatMessage>>("chat_history");
        Assert.Equal([(first.Seq, first.Text), (second.Seq, "second")], history.Select(m => (m.Seq, m.Text)));
        Assert.Equal(a.Key, history[0].From);
    }

    [Fact]
    public async Task An_edit_a_reaction_and_a_deletion_reach_the_other_member()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        await a.Client.SendChatAsync("general", "typo heer");
        var sent = await b.Heard<ChatMessage>("chat");

        await a.Client.EditMessageAsync("general", sent.Seq, "typo here");
        // Seat records edits as a (channel, payload) tuple, so the requested type must match that
        // shape.
        var (channel, edit) = await b.Heard<(string, MessageEditedPayload)>("message_edited");
        Assert.Equal(("general", sent.Seq, "typo here", true), (channel, edit.Seq, edit.Text, edit.EditedAt.HasValue));

        await b.Client.ReactAsync("general", sent.Seq, "👍");
        var (_, reactions) = await a.Heard<(string, MessageReactionsPayload)>("message_reactions");
        var reaction = Assert.Single(reactions.Reactions!);
        // The one reaction lists the reactor's key under the emoji.
        Assert.Equal(("👍", b.Key), (reaction.Emoji, Assert.Single(reaction.Keys)));

        await a.Client.DeleteMessageAsync("general", sent.Seq);
        // A deletion arrives as only the channel and the sequence number.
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
        // png is a fixed byte sequence. preview takes its first 24 bytes plus one extra byte, so
        // the two fetch results differ.
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 1, 0, 0, 0, 0, 200, 7, 7, 7];
        byte[] preview = [.. png[..24], 9];

        await a.Client.SendChatWithPictureAsync("general", "look", png, preview);
        // Picks the message that carries a picture; the server reports its kind as png.
        var posted = await b.Heard<ChatMessage>("chat", m => m.Image is not null);
        Assert.Equal(("look", "png"), (posted.Text, posted.Image!.Kind));

        // full: false returns the preview bytes and full: true returns the original bytes.
        Assert.Equal(preview, (await b.Client.RequestPictureAsync(posted.Image.Id, full: false)).Data);
        Assert.Equal(png, (await b.Client.RequestPictureAsync(posted.Image.Id, full: true)).Data);
    }

    [Fact]
    public async Task A_read_point_marked_on_one_device_reaches_the_other_and_the_server_list()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        // Two seats signed in as the same account act as two devices.
        using var other = await HostedServers.JoinAsync(bob, made.Port);   // bob's second device

        await a.Client.SendChatAsync("general", "you there?");
        var said = await b.Heard<ChatMessage>("chat");
        // Once the line has reached Bob, the account side marks the server unread for him.
        Assert.True(Assert.Single((await bob.AskAsync(c => c.GetMyServersAsync(bob.Id, new()))).Servers).Unread);

        await b.Client.MarkReadAsync("general", said.Seq);
        // !r.Full skips whole snapshots, so only a partial update counts. The partial update
        // carries the new read point for general.
        Assert.Equal(said.Seq, (await other.Heard<ReadStatePayload>("read_state", r => !r.Full)).Channels!["general"]);
        // Marking the read point also clears the unread flag on the account side.
        Assert.False(Assert.Single((await bob.AskAsync(c => c.GetMyServersAsync(bob.Id, new()))).Servers).Unread);
    }
}
