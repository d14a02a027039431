using Mivovo.Models;

namespace Mivovo.Tests;

/// <summary>
/// The owner's and the staff's work on a hosted server - channels, roles, removing a member,
/// handing the server over - and what a plain member is refused.
/// </summary>
[Collection(AccountServiceCollection.Name)]
public class HostedServerStaffTests
{
    [Fact]
    public async Task A_channel_created_renamed_made_read_only_and_deleted_reaches_the_members()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        await a.Client.CreateChannelAsync("ops", "text");
        await b.Heard<ServerIdentityPayload>("server_identity", i => i.TextChannels.Contains("ops"));
        await a.Client.SendChatAsync("ops", "muster at 8");
        var before = await b.Heard<ChatMessage>("chat");

        await a.Client.RenameChannelAsync("ops", "operations", "text");
        Assert.Equal(("ops", "operations"), await b.Heard<(string, string)>("channel_renamed"));
        var identity = await b.Heard<ServerIdentityPayload>("server_identity", i => i.TextChannels.Contains("operations"));
        Assert.DoesNotContain("ops", identity.TextChannels);

        using var late = await HostedServers.JoinAsync(bob, made.Port);
        var kept = Assert.Single(await late.Heard<List<ChatMessage>>("chat_history"));
        Assert.Equal(("operations", before.Seq), (kept.Channel, kept.Seq));

        await a.Client.SetChannelAccessAsync("operations", "text", null!, ["Admin"]);
        await b.Heard<ServerIdentityPayload>("server_identity", i => i.ReadOnlyChannels?.Contains("operations") == true);
        await b.Client.SendChatAsync("operations", "may I?");
        Assert.Contains("#operations", await b.Heard<string>("permission_denied"));
        var now = b.Now;
        await a.Client.DeleteChannelAsync("operations", "text");
        await b.Heard<ServerIdentityPayload>("server_identity", i => i.TextChannels.SequenceEqual(["general", "random"]), since: now);
    }

    [Fact]
    public async Task A_saved_role_given_to_a_member_changes_what_it_may_do_and_how_the_roster_shows_it()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        await a.Client.SaveRoleAsync(new RoleInfo { Name = "Quartermaster", Color = "#22AA44", Permissions = ["SendMessages", "ManageChannels"] });
        var role = (await a.Heard<ServerRolesPayload>("server_roles", r => r.Roles.Any(x => x.Name == "Quartermaster"))).Roles.Single(x => x.Name == "Quartermaster");
        Assert.Equal(["ManageChannels", "SendMessages"], role.Permissions.Order());

        await a.Client.SetRoleAsync(bob.Name, role.Id, b.Key);
        var own = await b.Heard<OwnMembershipPayload>("you_are", y => y.RoleId == role.Id);
        Assert.Equal(("Quartermaster", true), (own.Role, own.Permissions!.Contains("ManageChannels")));
        await a.Heard<List<UserRoleInfo>>("roster", r => r.Any(m => m.Key == b.Key && m.Role == "Quartermaster"));

        await b.Client.CreateChannelAsync("stores", "text");   // now allowed
        await a.Heard<ServerIdentityPayload>("server_identity", i => i.TextChannels.Contains("stores"));

        await a.Client.MoveRoleAsync(role.Id, 0);
        await a.Heard<ServerRolesPayload>("server_roles", r => r.Roles[0].Id == role.Id);
        var now = b.Now;
        await a.Client.DeleteRoleAsync(role.Id);
        await b.Heard<OwnMembershipPayload>("you_are", y => y.RoleId == "Member", since: now);   // back to the Member role
    }

    [Fact]
    public async Task A_plain_member_is_denied_owner_work_and_nothing_changes()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        await b.Client.CreateChannelAsync("mine", "text");
        Assert.Contains("Manage Channels", await b.Heard<string>("permission_denied"));
        await b.Client.UpdateServerIdentityAsync(new ServerIdentityPayload { ServerName = "Bob's now" });
        await b.Client.KickMemberAsync(alice.Name, a.Key);
        await b.Client.SetMemberLevelAsync(b.Key, 50);
        await b.Heard<string>("permission_denied", t => t.Contains("level"));

        Assert.Equal(4, b.Count("permission_denied"));
        Assert.Equal(1, a.Count("server_identity"));
        Assert.Equal(0, a.Count("kicked"));
    }

    [Fact]
    public async Task A_kicked_member_is_told_and_put_out_and_can_no_longer_join()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        var now = a.Now;
        await a.Client.KickMemberAsync(bob.Name, b.Key);
        Assert.Contains(alice.Name, await b.Heard<string>("kicked"));
        await b.Heard<bool>("disconnected");
        await a.Heard<List<UserRoleInfo>>("roster", r => r.All(m => m.Key != b.Key), since: now);
        Assert.Empty((await bob.AskAsync(c => c.GetMyServersAsync(bob.Id, new()))).Servers);

        using var again = new Seat();
        Mivovo.Services.ChatClient.SessionToken = bob.Token;
        await again.Client.ConnectAsync(AccountService.Host, made.Port, bob.Name, bob.Id, secure: true).Within();
        Assert.Contains("not a member", await again.Heard<string>("kicked"));
    }

    [Fact]
    public async Task Ownership_handed_over_by_name_makes_the_other_member_owner()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        await a.Client.TransferOwnershipAsync(b.Key, "not his name");
        await a.Heard<string>("permission_denied");
        await a.Client.TransferOwnershipAsync(b.Key, bob.Name);
        await b.Heard<OwnMembershipPayload>("you_are", y => y.RoleId == "Owner");
        Assert.Equal("Admin", (await a.Heard<OwnMembershipPayload>("you_are", y => y.RoleId != "Owner")).RoleId);
        Assert.True(Assert.Single((await bob.AskAsync(c => c.GetMyServersAsync(bob.Id, new()))).Servers).IsOwner);
    }

    [Fact]
    public async Task A_new_name_picture_and_colour_are_passed_on_to_the_others()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        var picture = Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });

        await b.Client.RenameAsync("Bobby");
        await a.Heard<List<UserRoleInfo>>("roster", r => r.Any(m => m.Key == b.Key && m.Username == "Bobby"));
        await b.Client.UpdateAvatarAsync(picture);
        Assert.Equal(("Bobby", picture), await a.Heard<(string, string)>("avatar_update"));
        await b.Client.UpdateNameColorAsync("#123456");
        await a.Heard<(string, string)>("color_update", c => c == ("Bobby", "#123456"));
    }
}
