using System.Net;
using Mivovo.Services;
using Mivovo.StandIns;

namespace Mivovo.Tests;

/// <summary>
/// The MIVOVO service stand-in (stubs/MivovoService), in this process on 127.0.0.1: one shared
/// for the run, and one certificate for every copy, as the program pins a service per host.
/// </summary>
internal static class AccountService
{
    public const string Host = "127.0.0.1";
    public const string Password = "hunter22";

    private static readonly System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate = MivovoService.MakeCertificate();
    /// <summary>
    /// Started on the first read of Port and left running for the whole run; a test that stops a
    /// service calls StartNew for a copy of its own instead.
    /// </summary>
    private static readonly Lazy<MivovoService> Shared = new(StartNew);
    private static int _names;

    public static int Port => Shared.Value.Port;

    /// <summary>A copy of its own, for a test that stops it.</summary>
    public static MivovoService StartNew()
    {
        var service = new MivovoService(IPAddress.Loopback, TestSetup.FreePortPair(), Certificate);
        service.Start();
        return service;
    }

    /// <summary>
    /// Interlocked keeps names unique across parallel callers and across tests on the shared
    /// service, e.g. "alice1", "alice2", so no test signs up an account that already exists.
    /// </summary>
    public static string NewName(string who) => who + Interlocked.Increment(ref _names);

    /// <summary>A connection for account work, as the login window opens it.</summary>
    public static async Task<ChatClient> ConnectAsync(int? port = null)
    {
        var client = new ChatClient();
        // Bounded at ten seconds, so a connection that never completes fails the test instead of
        // hanging the run.
        await client.ConnectWithoutJoiningAsync(Host, port ?? Port).WaitAsync(TimeSpan.FromSeconds(10));
        return client;
    }

    /// <summary>Registers as the login window does, and opens the main window's AccountConnection.</summary>
    public static async Task<Member> SignUpAsync(string who, int? port = null)
    {
        using var client = await ConnectAsync(port);
        var name = NewName(who);
        var (ok, message, userId) = await client.RegisterAsync(name, name + "@example.org", Password).Within();
        Assert.True(ok, message);
        // SessionToken is a static that RegisterAsync has just set; it is copied here before the
        // next sign-up replaces it.
        return new Member(userId, name, ChatClient.SessionToken!, new AccountConnection(() => Host, port ?? Port));
    }
}

/// <summary>
/// One signed-in account. The program holds one session token (a static); each request here puts
/// this account's in place first, so two accounts can take turns in one test.
/// </summary>
internal sealed record Member(string Id, string Name, string Token, AccountConnection Account) : IAsyncDisposable
{
    public Task<T> AskAsync<T>(Func<ChatClient, Task<T>> ask)
    {
        // Set immediately before the request, because another member's request may have put its
        // own token in the static since.
        ChatClient.SessionToken = Token;
        return Account.AskAsync(ask);
    }

    public ValueTask DisposeAsync() => new(Account.CloseAsync());
}

/// <summary>The tests that sign in: one at a time, and alone, as the session token is shared.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class AccountServiceCollection
{
    /// <summary>
    /// Each [Collection] attribute refers to this constant, so every signing-in test class lands in
    /// this one non-parallel collection.
    /// </summary>
    public const string Name = "MIVOVO service";
}
