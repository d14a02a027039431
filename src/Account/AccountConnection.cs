// One connection to the MIVOVO service for account requests, kept open between
// requests and reopened when it drops, idles out or the host changes.
//
// Requests take turns: only one is on the connection at a time, and one that
// doesn't come back in time drops the connection so the next starts fresh.

using System.IO;
using System.Threading.Tasks;

namespace Mivovo.Services;

public sealed class AccountConnection
{
    // How long a request waits for its answer unless the caller says otherwise.
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    // A connection kept this long unused is treated as gone, whatever the socket
    // says.
    private static readonly TimeSpan MaxIdle = TimeSpan.FromSeconds(45);

    // After reaching the host fails, no new attempt is made for this long.
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromSeconds(5);

    private readonly Func<string> _host;
    private readonly int _port;

    private ChatClient? _client;
    private string _clientHost = "";   // the address the open connection reached, to reopen after a change
    private DateTime _lastConnectFailureUtc = DateTime.MinValue;
    private TaskCompletionSource? _lost;
    private DateTime _lastUsedUtc;
    private bool _closed;

    // One turn at a time, so every field above is only ever read and written from
    // inside one.
    private readonly SemaphoreSlim _turn = new(1, 1);

    public AccountConnection(Func<string> host, int port)
    {
        _host = host;
        _port = port;
    }

    // Connects first if there's no connection, or the one there is has dropped.
    public Task<T> AskAsync<T>(Func<ChatClient, Task<T>> ask) =>
        AskAsync(ask, RequestTimeout);

    // The same, but waiting as long as the caller will wait.
    public async Task<T> AskAsync<T>(Func<ChatClient, Task<T>> ask, TimeSpan timeout)
    {
        // The timeout starts only once the turn is held, so a caller queued behind a slow request
        // can wait longer than the timeout overall.
        await _turn.WaitAsync();
        try
        {
            if (_closed)
            {
                throw new ObjectDisposedException(nameof(AccountConnection));
            }
            // Connecting and waiting for the answer each get the full timeout, so one call can
            // take up to about twice the timeout.
            var (client, lost) = await ConnectedAsync(timeout);

            var request = ask(client);
            var first = await Task.WhenAny(request, lost, Task.Delay(timeout));
            if (first != request)
            {
                // An answer that arrives after the caller gave up must not be
                // taken for the next request's.
                Drop();
                throw first == lost
                    ? new IOException("The connection to the MIVOVO service was lost.")
                    : new TimeoutException("The MIVOVO service didn't answer.");
            }
            _lastUsedUtc = DateTime.UtcNow;
            // A request that completes with an error still marks the connection as used and keeps
            // it open. The error reaches the caller here.
            return await request;
        }
        finally
        {
            _turn.Release();
        }
    }

    public async Task CloseAsync()
    {
        await _turn.WaitAsync();
        try
        {
            // This is set before dropping, so every later AskAsync throws ObjectDisposedException.
            // An ask already holding the turn finishes first, and a second close is harmless.
            _closed = true;
            Drop();
        }
        finally
        {
            _turn.Release();
        }
    }

    // Connecting counts against the caller's timeout too.
    private async Task<(ChatClient Client, Task Lost)> ConnectedAsync(TimeSpan timeout)
    {
        // The host is read on every turn, so a host change takes effect on the next request
        // through a reconnect.
        var host = _host();
        if (_client is { } client && _lost is { } currentLost && !currentLost.Task.IsCompleted
            && client.IsConnected && _clientHost == host
            && DateTime.UtcNow - _lastUsedUtc < MaxIdle)
        {
            return (client, currentLost.Task);
        }

        // The old connection is dropped even when the retry wait below refuses a new one. While
        // the failure time is still MinValue, the first attempt is never held back.
        Drop();
        if (DateTime.UtcNow - _lastConnectFailureUtc < RetryAfterFailure)
        {
            // The last attempt failed moments ago: don't dial again yet.
            throw new IOException("Couldn't reach the MIVOVO service a moment ago - trying again shortly.");
        }
        var newClient = new ChatClient();

        // Completed when the client reports the link gone. Continuations run
        // asynchronously, so they never run inside the client's own disconnect.
        var lost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is subscribed before connecting, so a drop during the connect already
        // completes lost. Each client completes only its own source.
        newClient.Disconnected += () => lost.TrySetResult();
        try
        {
            var connecting = newClient.ConnectWithoutJoiningAsync(host, _port);
            if (await Task.WhenAny(connecting, Task.Delay(timeout)) != connecting)
            {
                throw new TimeoutException("The MIVOVO service didn't answer.");
            }
            await connecting;
        }
        catch
        {
            // Remember the failure so the next turns don't dial again straight away; closing
            // the client ends a connect still under way.
            newClient.Disconnect();
            _lastConnectFailureUtc = DateTime.UtcNow;
            throw;
        }

        // These fields are set only after a successful connect, so a failed attempt leaves no
        // client behind.
        _client = newClient;
        _clientHost = host;
        _lost = lost;
        // This restarts the idle clock, so a fresh connection isn't judged idle by the last use of
        // the one before it.
        _lastUsedUtc = DateTime.UtcNow;
        return (newClient, lost.Task);
    }

    private void Drop()
    {
        // The fields are cleared before Disconnect, so the state is empty even if it throws. The
        // old source completing later reaches nobody.
        var client = _client;
        _client = null;
        _lost = null;
        try
        {
            client?.Disconnect();
        }
        catch
        {
            // Closing a link that has already failed may throw; a failure here
            // would override the result already on its way to whoever asked.
        }
    }
}
