/*
 * Runs each account request the client offers end to end against a service on the loopback
 * address. The requests cover registering and logging in, sessions, profile changes, friends,
 * direct messages and their files, servers and invites, the developer page and ads. Each test
 * signs up new accounts named from one process-wide counter, so no two sign-ups in a run share a
 * username. Requests go through Member.AskAsync, which sets the static session token to that
 * member's before asking. Only the developer test starts a private service, because it adds to the
 * developer set and stops that service at the end.
 */
using System.Security.Cryptography;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo.Tests;

/// <summary>
/// The account jobs, through ChatClient and AccountConnection as the login window, App and the main
/// window use them, against the MIVOVO service stand-in.
/// </summary>
[Collection(AccountServiceCollection.Name)]
public class AccountJobsTests
{
    [Fact]
    public async Task An_account_is_registered_then_logged_in()
    {
        using var client = await AccountService.ConnectAsync();
        var name = AccountService.NewName("reg");

        // The second argument is the one SignUpAsync fills with an email address, left empty here.
        // Passing the message to Assert.True shows the refusal reason if registration fails.
        var registered = await client.RegisterAsync(name, "", AccountService.Password).Within();
        Assert.True(registered.Success, registered.Message);
        var loggedIn = await client.LoginAsync(name, AccountService.Password).Within();
        // The tuple comparison checks in one assertion that the login succeeded and returned the
        // same user id that registration handed out.
        Assert.Equal((true, registered.UserId), (loggedIn.Success, loggedIn.UserId));
    }

    [Fact]
    public async Task A_wrong_password_or_an_unknown_name_is_refused_and_hands_out_no_session()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        using var client = await AccountService.ConnectAsync();
        // Clearing the static token first lets the final assertion prove that neither refused
        // login set one.
        ChatClient.SessionToken = null;

        var wrong = await client.LoginAsync(alice.Name, "not-" + AccountService.Password).Within();
        var unknown = await client.LoginAsync(AccountService.NewName("nobody"), AccountService.Password).Within();

        Assert.False(wrong.Success);
        Assert.NotEmpty(wrong.Message);
        Assert.False(unknown.Success);
        Assert.Null(ChatClient.SessionToken);
    }

    [Fact]
    public async Task A_remembered_session_resumes_and_is_logged_out()
    {
        await using var alice = await AccountService.SignUpAsync("alice");

        // A separate connection resumes with the token from registration and must report the same
        // user id. It is disposed before the logout below.
        using (var starting = await AccountService.ConnectAsync())
        {
            var resumed = await starting.ResumeSessionAsync(alice.Token).Within();
            Assert.Equal((true, alice.Id), (resumed.Success, resumed.UserId));
        }

        Assert.True((await alice.AskAsync(c => c.LogoutAsync(alice.Token))).Success);
    }

    [Fact]
    public async Task Display_name_avatar_and_password_changes_are_kept()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        // Arbitrary bytes, base64-encoded, which the service must store and return unchanged.
        var avatar = Convert.ToBase64String(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3 });

        Assert.True((await alice.AskAsync(c => c.SetDisplayNameAsync(alice.Id, "Captain Alice"))).Success);
        Assert.True((await alice.AskAsync(c => c.SetNameColorAsync(alice.Id, "#FF8800"))).Success);
        Assert.True((await alice.AskAsync(c => c.SetAvatarAsync(alice.Id, avatar))).Success);
        Assert.Equal(avatar, await alice.AskAsync(c => c.GetMyAccountAvatarAsync(alice.Id)));
        // The second account reads the new display name and colour through its DM thread with the
        // first. This shows the change is visible to other accounts, not only to its owner.
        var seen = await bob.AskAsync(c => c.GetDmMessagesAsync(bob.Id, alice.Name));
        Assert.Equal(("Captain Alice", "#FF8800"), (seen.WithDisplayName, seen.WithNameColor));

        // After the password change, a separate connection must be able to log in with the new
        // password.
        Assert.True((await alice.AskAsync(c => c.ChangePasswordAsync(alice.Id, AccountService.Password, "new-password"))).Success);
        using var client = await AccountService.ConnectAsync();
        Assert.True((await client.LoginAsync(alice.Name, "new-password").Within()).Success);
    }

    [Fact]
    public async Task A_friend_request_accepted_puts_each_in_the_others_friends_list()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");

        // Adding by username puts a pending entry in the sender's Outgoing list and in the
        // receiver's Incoming list.
        Assert.True((await alice.AskAsync(c => c.AddFriendAsync(alice.Id, bob.Name))).Success);
        Assert.Equal(bob.Id, Assert.Single((await alice.AskAsync(c => c.GetFriendsAsync(alice.Id))).Outgoing).UserId);
        var request = Assert.Single((await bob.AskAsync(c => c.GetFriendsAsync(bob.Id))).Incoming);
        // request.UserId is the sender's id, taken from the receiver's Incoming entry, and true
        // accepts the request.
        Assert.True((await bob.AskAsync(c => c.RespondToFriendRequestAsync(bob.Id, request.UserId, true))).Success);

        var bobs = await bob.AskAsync(c => c.GetFriendsAsync(bob.Id));
        var alices = await alice.AskAsync(c => c.GetFriendsAsync(alice.Id));
        // After acceptance both pending lists must be empty, and each account lists the other as a
        // friend.
        Assert.Equal((alice.Id, true), (Assert.Single(bobs.Friends).UserId, bobs.Friends[0].Online));
        Assert.Equal(bob.Name, Assert.Single(alices.Friends).Username);
        Assert.Empty(bobs.Incoming);
        Assert.Empty(alices.Outgoing);
        Assert.Equal("online", bobs.MyStatus);
    }

    [Fact]
    public async Task A_dm_is_read_back_then_answered_edited_reacted_to_and_deleted()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");

        Assert.True((await alice.AskAsync(c => c.SendDmAsync(alice.Id, bob.Name, "hello bob"))).Success);
        // The recipient has not yet read the thread, so its conversation entry must be flagged
        // unread.
        var conversation = Assert.Single((await bob.AskAsync(c => c.GetDmConversationsAsync(bob.Id))).Conversations);
        Assert.Equal((alice.Name, true), (conversation.Username, conversation.HasUnread));
        // The single message's id is what the reply, edit, reaction and delete below refer to.
        var dm = Assert.Single((await bob.AskAsync(c => c.GetDmMessagesAsync(bob.Id, alice.Name))).Messages);
        Assert.Equal((alice.Id, "hello bob"), (dm.FromUserId, dm.Text));

        // replyToId ties the answer to the first message, and it comes back as ReplyTo.Id on the
        // second message.
        Assert.True((await bob.AskAsync(c => c.SendDmAsync(bob.Id, alice.Name, "hi", replyToId: dm.Id))).Success);
        Assert.True((await alice.AskAsync(c => c.EditDmAsync(alice.Id, bob.Name, dm.Id, "hello, bob"))).Success);
        Assert.True((await bob.AskAsync(c => c.ReactDmAsync(bob.Id, alice.Name, dm.Id, "👍"))).Success);

        var read = (await alice.AskAsync(c => c.GetDmMessagesAsync(alice.Id, bob.Name))).Messages;
        // Messages are read back in the order they were sent: index 0 is the edited original and
        // index 1 is the reply.
        Assert.Equal(("hello, bob", true), (read[0].Text, read[0].EditedAtUtc.HasValue));
        Assert.Equal(("👍", bob.Id), (Assert.Single(read[0].Reactions!).Emoji, Assert.Single(read[0].Reactions![0].UserIds)));
        Assert.Equal(("hi", dm.Id), (read[1].Text, read[1].ReplyTo?.Id));

        // The sender deletes the original. Afterwards the recipient's thread holds only the reply,
        // so deletion removes the message outright.
        Assert.True((await alice.AskAsync(c => c.DeleteDmAsync(alice.Id, bob.Name, dm.Id))).Success);
        Assert.Equal("hi", Assert.Single((await bob.AskAsync(c => c.GetDmMessagesAsync(bob.Id, alice.Name))).Messages).Text);
    }

    [Fact]
    public async Task A_dm_file_sent_in_chunks_is_fetched_back_whole()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        // Random content, so a wrong offset or a misplaced chunk changes the bytes and the final
        // comparison catches it.
        var file = RandomNumberGenerator.GetBytes(10_000);

        var begun = await alice.AskAsync(c => c.BeginDmFileAsync(alice.Id, bob.Name, "notes.bin", file.Length));
        Assert.True(begun.Ok, begun.Message);
        // Steps of 4096 bytes give offsets 0, 4096 and 8192. The last chunk carries min(4096,
        // 10000 - 8192) = 1808 bytes.
        for (var offset = 0; offset < file.Length; offset += 4096)
        {
            // A copy of offset, because the for loop's variable is shared across iterations and
            // the lambda must see this iteration's value.
            var at = offset;
            // The slice runs from the offset to the end of the file, and the explicit count,
            // capped at 4096, limits how much of it is sent.
            var chunk = await alice.AskAsync(c => c.SendDmFileChunkAsync(alice.Id, begun.UploadId, at, file[at..], Math.Min(4096, file.Length - at)));
            Assert.True(chunk.Ok, chunk.Message);
        }
        // Empty text plus the upload id attaches the finished upload to a DM.
        Assert.True((await alice.AskAsync(c => c.SendDmAsync(alice.Id, bob.Name, "", fileUploadId: begun.UploadId))).Success);

        var attached = Assert.Single((await bob.AskAsync(c => c.GetDmMessagesAsync(bob.Id, alice.Name))).Messages).File!;
        Assert.Equal(("notes.bin", (long)file.Length), (attached.Name, attached.Size));
        var fetched = new List<byte>();
        // The count received so far is the offset of the next request, until the declared size is
        // reached. For 10,000 bytes the offsets begin 0, then whatever the first base64 part
        // decoded to.
        while (fetched.Count < attached.Size)
        {
            var part = await bob.AskAsync(c => c.GetDmFileChunkAsync(bob.Id, alice.Name, attached.Id, fetched.Count));
            fetched.AddRange(Convert.FromBase64String(part.Data!));
        }
        Assert.Equal(file, fetched.ToArray());
    }

    [Fact]
    public async Task A_created_server_is_listed_as_owned_until_it_is_deleted()
    {
        await using var alice = await AccountService.SignUpAsync("alice");

        var created = await alice.AskAsync(c => c.CreateServerAsync(alice.Id, "Alice's hangar"));
        Assert.True(created.Success, created.Message);
        var listed = Assert.Single((await alice.AskAsync(c => c.GetMyServersAsync(alice.Id, new()))).Servers);
        // The listing must repeat the id, name and port that creation returned, and mark the
        // creator as owner.
        Assert.Equal((created.ServerId, "Alice's hangar", created.Port, true), (listed.ServerId, listed.Name, listed.Port, listed.IsOwner));

        Assert.True((await alice.AskAsync(c => c.DeleteServerAsync(alice.Id, created.ServerId))).Success);
        Assert.Empty((await alice.AskAsync(c => c.GetMyServersAsync(alice.Id, new()))).Servers);
    }

    [Fact]
    public async Task An_invite_code_lets_a_second_account_join_and_leave()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var created = await alice.AskAsync(c => c.CreateServerAsync(alice.Id, "Hangar"));

        var code = await alice.AskAsync(c => c.GetInviteCodeAsync(alice.Id, created.ServerId, created.Port, false));
        Assert.True(code.Success, code.Message);
        // Joining by code returns the server's name and port. The joiner is then listed as a
        // member but not an owner.
        var joined = await bob.AskAsync(c => c.JoinByInviteAsync(bob.Id, code.Code));
        Assert.Equal((true, "Hangar", created.Port), (joined.Success, joined.Name, joined.Port));
        Assert.False(Assert.Single((await bob.AskAsync(c => c.GetMyServersAsync(bob.Id, new()))).Servers).IsOwner);

        // Leaving takes both the server id and the port. Afterwards the joiner's server list is
        // empty again.
        Assert.True((await bob.AskAsync(c => c.LeaveServerAsync(bob.Id, created.ServerId, created.Port))).Success);
        Assert.Empty((await bob.AskAsync(c => c.GetMyServersAsync(bob.Id, new()))).Servers);
    }

    [Fact]
    public async Task A_developer_named_at_the_start_sees_the_developer_page_with_its_own_connection_on_it()
    {
        // A private copy, because this test changes the developer set and stops the service at the
        // end.
        var service = AccountService.StartNew();
        try
        {
            await using var harriet = await AccountService.SignUpAsync("harriet", service.Port);
            // Locked on State, the object the service's handlers lock, because those handlers run
            // on other threads while the test edits the set.
            lock (service.State) service.State.Developers.Add(harriet.Name);   // as the stand-in's command line names one
            // Creating and joining a hosted server gives the overview one live connection and the
            // history one join event. The using keeps that connection open through the checks.
            var made = await HostedServers.MakeAsync(harriet);
            using var seat = await HostedServers.JoinAsync(harriet, made.Port);

            Assert.True((await harriet.AskAsync(c => c.DevAsync<DevCheckPayload>("dev_check", harriet.Id))).Developer);
            var overview = await harriet.AskAsync(c => c.DevAsync<DevOverviewPayload>("dev_overview", harriet.Id));
            var history = await harriet.AskAsync(c => c.DevAsync<DevHistoryPayload>("dev_history", harriet.Id));
            var online = Assert.Single(overview.Online);
            // Exactly one connection must be listed, under the name HostedServers.MakeAsync gave
            // the server.
            Assert.Equal((true, harriet.Name, "Hangar " + harriet.Name), (overview.Allowed, online.Username, online.Server));
            Assert.Equal((harriet.Name, "joined"), (Assert.Single(history.Events).Username, history.Events[0].Kind));
        }
        finally
        {
            service.Stop();
        }
    }

    [Fact]
    public async Task The_sponsor_tile_gets_the_ads_and_each_ones_picture_and_reports_a_view_and_a_click()
    {
        await using var alice = await AccountService.SignUpAsync("alice");

        var ads = await alice.AskAsync(c => c.GetAdsAsync(alice.Id));
        // A newly signed-up account is not ad-free and must receive a non-empty list of ads.
        Assert.Equal((true, false), (ads.Success, ads.AdFree));
        Assert.NotEmpty(ads.Ads);
        foreach (var ad in ads.Ads)
        {
            var picture = await alice.AskAsync(c => c.GetAdImageAsync(alice.Id, ad.Id));
            Assert.True(picture.Success);
            // Only the first four decoded bytes of each picture are compared, against a fixed
            // prefix.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(picture.Base64)[..4]);
        }

        // One view report and then one click report for the first ad, and each must return true.
        Assert.True(await alice.AskAsync(c => c.ReportAdAsync(alice.Id, ads.Ads[0].Id, click: false)));
        Assert.True(await alice.AskAsync(c => c.ReportAdAsync(alice.Id, ads.Ads[0].Id, click: true)));
    }
}
