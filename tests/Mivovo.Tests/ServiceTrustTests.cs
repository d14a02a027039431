using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mivovo.Services;

namespace Mivovo.Tests;

/// <summary>
/// Signing in trusts a service on first use: its certificate is remembered per host, and a
/// different one later is refused, through ChatClient's own TLS connection.
/// </summary>
public class ServiceTrustTests
{
    [Fact]
    public async Task The_first_certificate_is_remembered_and_a_different_one_is_refused()
    {
        // Two certificates for the same name but different keys, so only the fingerprint tells
        // them apart.
        using var first = SelfSigned();
        using var other = SelfSigned();
        const string host = "localhost";   // a host of this test's own: the trust is kept per host

        await ConnectAsync(host, first);
        // The first connection stores the SHA-256 fingerprint for this host.
        Assert.Equal(ServiceTrustVerdict.Trusted, ServiceTrust.Check(host, first.GetCertHashString(HashAlgorithmName.SHA256)));

        // The refusal carries the new certificate's fingerprint.
        var refused = await Assert.ThrowsAsync<ServiceIdentityChangedException>(() => ConnectAsync(host, other));
        Assert.Equal(other.GetCertHashString(HashAlgorithmName.SHA256), refused.Fingerprint);

        // Host matching ignores case.
        await ConnectAsync("LocalHost", first);   // the same host, however it is written
    }

    private static async Task ConnectAsync(string host, X509Certificate2 certificate)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The handshake may fail when the client refuses the certificate; that error is swallowed
        // so only the client's outcome counts.
        var serving = Task.Run(async () =>
        {
            using var socket = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(socket.GetStream());
            try { await tls.AuthenticateAsServerAsync(certificate); } catch (Exception) { }
        });
        try
        {
            using var client = new ChatClient();
            await client.ConnectWithoutJoiningAsync(host, port);
        }
        finally
        {
            listener.Stop();
            // Waits at most 10 s and ignores how the server task ended, including a timeout.
            await serving.WaitAsync(TimeSpan.FromSeconds(10)).ContinueWith(_ => { });
        }
    }

    private static X509Certificate2 SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        // Valid from yesterday to tomorrow, so clock skew can't make it not yet valid or expired.
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Reloading from PFX gives a certificate whose private key SslStream can use as a server
        // on every platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}
