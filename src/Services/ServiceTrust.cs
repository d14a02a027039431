using System.IO;
using System.Text.Json;

namespace Mivovo.Services;

/// <summary>
/// Which Mivovo services this computer has already answered for, and the fingerprint each of
/// them turned in — keyed by host, because the address is what someone is asking you to type.
///
/// <para>A member sends a password to whatever answers on that address, so "it has a valid
/// certificate" is not enough — a hostname is exactly what a hostile service could have been
/// granted a certificate for.</para>
/// </summary>
public static class ServiceTrust
{
    /// <summary>
    /// Shared by every caller on this PC; the file lives in roaming app data.
    /// </summary>
    private static readonly string FilePath =
        AppFolders.InRoaming("known_services.json");
    /// <summary>
    /// Guards _known and the file; Load() must only be called while holding it.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Null until the first Load(); after that it is the one in-memory copy every call reads and
    /// writes.
    /// </summary>
    private static Dictionary<string, string> _known;

    // A host whose fingerprint ships with the app; an empty fingerprint means none is pinned.
    private const string PinnedHost = "203.0.113.10";
    private const string PinnedFingerprint = "";

    /// <summary>What a connection to this host means against what we know about it.</summary>
    public static ServiceTrustVerdict Check(string host, string fingerprint)
    {
        // No stored record means FirstTime even when the fingerprint is empty; only a stored
        // fingerprint can make a host Trusted or Changed.
        var known = KnownFingerprint(host);
        if (known == null) return ServiceTrustVerdict.FirstTime;
        // Compared ignoring case, so the same fingerprint written in upper and lower hex is not
        // reported as a change.
        return string.Equals(known, fingerprint,
            StringComparison.OrdinalIgnoreCase)
            ? ServiceTrustVerdict.Trusted
            : ServiceTrustVerdict.Changed;
    }

    /// <summary>The fingerprint this host last turned in, or null if it never has.</summary>
    public static string KnownFingerprint(string host)
    {
        // Normalized the same way as in Trust(), so " Host.Example " and "host.example" find one
        // entry.
        var key = Normalize(host);
        lock (Lock)
            if (Load().TryGetValue(key, out var known))
                return known;
        // The pin is consulted only after the file, so a fingerprint stored by Trust() for this
        // host wins over the pinned one.
        if (PinnedFingerprint.Length > 0 && key == Normalize(PinnedHost))
            return PinnedFingerprint;
        return null;
    }

    /// <summary>Trust (or replace) a service and remember it for next time.</summary>
    public static void Trust(string host, string fingerprint)
    {
        lock (Lock)
        {
            var known = Load();
            // Set in memory before the write, so even if saving fails this host stays trusted for
            // the rest of this run.
            known[Normalize(host)] = fingerprint;
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (dir != null) Directory.CreateDirectory(dir);
                // The whole map is rewritten each time; WriteAllText replaces the file rather than
                // appending to it.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(known,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // next time there is nothing remembered and this same question gets asked again
            }
        }
    }

    /// <summary>
    /// Trim and invariant lower-casing only; ports, brackets and other address forms are stored as
    /// given.
    /// </summary>
    private static string Normalize(string host) => host.Trim().ToLowerInvariant();

    private static Dictionary<string, string> Load()
    {
        // Read from disk once per process; later changes to the file by anything else are not
        // seen.
        if (_known != null) return _known;
        try
        {
            if (File.Exists(FilePath))
                _known = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
        }
        catch
        {
            // an unreadable file means we have answered for nothing — ask again
        }
        // A missing file, an unreadable one, or one holding JSON null all end up as an empty map,
        // so every host reads as FirstTime.
        return _known ?? (_known = new Dictionary<string, string>());
    }
}

/// <summary>This host turned in a different certificate than the one last time.</summary>
public class ServiceIdentityChangedException : Exception
{
    /// <summary>
    /// Host and Fingerprint match the arguments Trust() takes, so whoever catches this has what it
    /// needs to accept the new certificate.
    /// </summary>
    public ServiceIdentityChangedException(string host, string fingerprint)
        : base($"The MIVOVO service at {host} has a different security certificate from the one this PC trusted before.")
    {
        Host = host;
        Fingerprint = fingerprint;
    }

    public string Host { get; }
    public string Fingerprint { get; }
}

/// <summary>A connection failed for a reason certificate checking explains better than .NET does.</summary>
public class SecureConnectionException : Exception
{
    public SecureConnectionException(string message, Exception inner = null) : base(message, inner) { }
}

/// <summary>What a service's certificate means against what this computer knows of that host.</summary>
public enum ServiceTrustVerdict
{
    /// <summary>
    /// The stored fingerprint matches the one offered.
    /// </summary>
    Trusted,
    /// <summary>
    /// Nothing is stored for this host and nothing is pinned for it.
    /// </summary>
    FirstTime,
    /// <summary>
    /// Something is stored for this host and the offered fingerprint differs from it.
    /// </summary>
    Changed
}
