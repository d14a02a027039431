/*
 * Checks how the client matches replies to requests and how AccountConnection handles failures,
 * against a service running on the loopback address. Accounts come from
 * AccountService.SignUpAsync. Each Member.AskAsync first sets the static ChatClient.SessionToken
 * to that member's token and then hands the request to its AccountConnection. Because the token is
 * shared, the collection runs these tests one at a time. The tests that stop a service start a
 * private copy with AccountService.StartNew, so the shared service stays up for the rest of the
 * run.
 */
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo.Tests;

/// <summary>
/// The client's rules under the account jobs: replies matched by type, the session token a login
/// hands out, auth_required ending the session, and AccountConnection's timeout and reconnect.
/// </summary>
[Collection(AccountServiceCollection.Name)]
public class AccountConnectionTests
{
    /// <summary>
    /// All three requests are sent before any is awaited. Each pending task must therefore be
    /// completed by the reply of its own type. The last query reads back the status set in between,
    /// to show that the change took effect.
    /// </summary>
    [Fact]
    public async Task Replies_answer_the_request_waiting_for_their_type_and_a_login_hands_out_a_new_token()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        using var client = await AccountService.ConnectAsync();

        Assert.True((await client.LoginAsync(alice.Name, AccountService.Password).Within()).Success);
        // SignUpAsync stored the registration token in the member. A fresh login must replace the
        // static token with a different one.
        Assert.NotEqual(alice.Token, ChatClient.SessionToken);

        // Three waits at once, each answered by its own reply type.
        var friends = client.GetFriendsAsync(alice.Id);
        var status = client.SetStatusAsync("away");
        var servers = client.GetMyServersAsync(alice.Id, new());
        // The friends list was requested before the status change, so its MyStatus is expected to
        // still be the new account's initial value.
        Assert.Equal("online", (await friends.Within()).MyStatus);
        Assert.True((await status.Within()).Success);
        Assert.True((await servers.Within()).Success);
        Assert.Equal("away", (await client.GetFriendsAsync(alice.Id).Within()).MyStatus);
    }

    [Fact]
    public async Task Auth_required_ends_the_session_fails_the_waits_and_closes_the_connection()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        // Logging out with the member's own token invalidates it, so the next request made under
        // that token should draw auth_required.
        Assert.True((await alice.AskAsync(c => c.LogoutAsync(alice.Token))).Success);   // the token is no more
        var expired = new TaskCompletionSource<bool>();
        var dropped = new TaskCompletionSource<bool>();
        Action onExpired = () => expired.TrySetResult(true);
        ChatClient.SessionExpired += onExpired;
        try
        {
            // The Disconnected handler is hooked inside the ask, so it lands on the very client
            // that sends the request. The request must fail with InvalidOperationException, and
            // both events must then fire.
            await Assert.ThrowsAsync<InvalidOperationException>(() => alice.AskAsync(c =>
            {
                c.Disconnected += () => dropped.TrySetResult(true);
                return c.GetFriendsAsync(alice.Id);
            }));
            await expired.Task.Within();
            await dropped.Task.Within();

            // The old connection was closed, so AccountConnection opens a new one. The expired
            // token is still set, so the service must refuse and give a reason.
            var status = await alice.AskAsync(c => c.SetStatusAsync("busy"));   // on a fresh connection
            Assert.False(status.Success);
            Assert.NotEmpty(status.Message);
        }
        finally
        {
            // SessionExpired is static, so the handler is removed even when an assertion fails, to
            // keep it out of later tests.
            ChatClient.SessionExpired -= onExpired;
        }
    }

    [Fact]
    public async Task A_request_left_unanswered_times_out_and_the_next_goes_out_on_a_fresh_connection()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        ChatClient? first = null, second = null;

        // A request type no service answers.
        ChatClient.SessionToken = alice.Token;
        // The request type gets no reply, so only the 300 ms timeout passed to
        // AccountConnection.AskAsync ends the wait. Each lambda records the client it was given,
        // so the two asks can be compared.
        await Assert.ThrowsAsync<TimeoutException>(() => alice.Account.AskAsync(
            c => (first = c).DevAsync<DevCheckPayload>("no_such_request", alice.Id), TimeSpan.FromMilliseconds(300)));
        var friends = await alice.AskAsync(c => (second = c).GetFriendsAsync(alice.Id));

        Assert.Equal("online", friends.MyStatus);
        Assert.NotSame(first, second);
    }

    [Fact]
    public async Task A_dropped_connection_is_opened_again_for_the_next_request()
    {
        // A private copy of the service, because stopping the shared one would break every later
        // test in the collection.
        var service = AccountService.StartNew();
        try
        {
            await using var alice = await AccountService.SignUpAsync("alice", service.Port);
            ChatClient? first = null, second = null;
            await alice.AskAsync(c => (first = c).GetFriendsAsync(alice.Id));
            var dropped = new TaskCompletionSource<bool>();
            first!.Disconnected += () => dropped.TrySetResult(true);

            // Stopping drops the open connection, and restarting on the same port lets the next
            // AskAsync connect again.
            service.Stop();
            await dropped.Task.Within();
            service.Start();

            Assert.True((await alice.AskAsync(c => (second = c).GetMyServersAsync(alice.Id, new()))).Success);
            Assert.NotSame(first, second);
        }
        finally
        {
            service.Stop();
        }
    }

    [Fact]
    public async Task A_request_waiting_when_the_connection_drops_fails_instead_of_waiting_forever()
    {
        var service = AccountService.StartNew();
        try
        {
            using var client = await AccountService.ConnectAsync(service.Port);
            // Deliberately not awaited. Once the service stops, the pending task must fault with
            // IOException rather than wait for a reply that never comes.
            var waiting = client.DevAsync<DevCheckPayload>("no_such_request", "nobody");   // a request type no service answers
            service.Stop();
            await Assert.ThrowsAsync<IOException>(() => waiting.Within());
        }
        finally
        {
            service.Stop();
        }
    }

    [Fact]
    public async Task Connecting_to_a_host_that_never_answers_ends_within_the_callers_timeout()
    {
        // Takes the connection and never starts the secure handshake.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            // The listener was started on port 0, so the OS picked a free port, which is read back
            // here. It accepts TCP connections but never answers the TLS handshake, so only the
            // caller's one-second timeout can end the attempt.
            var connection = new AccountConnection(() => AccountService.Host, ((System.Net.IPEndPoint)silent.LocalEndpoint).Port);
            var asked = connection.AskAsync(c => c.GetFriendsAsync("nobody"), TimeSpan.FromSeconds(1));
            // WhenAny against a four-second delay proves the call returns well before then. The
            // next await checks that it ended with TimeoutException.
            Assert.Same(asked, await Task.WhenAny(asked, Task.Delay(TimeSpan.FromSeconds(4))));
            await Assert.ThrowsAsync<TimeoutException>(() => asked);
        }
        finally
        {
            silent.Stop();
        }
    }
}
