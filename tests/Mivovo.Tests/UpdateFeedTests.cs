/*
 * Checks SignedUpdateSource, which fetches a Velopack release feed and its .sig file over HTTP and
 * accepts the feed only when the signature verifies against the public key it was given. ReadAsync
 * serves both files from a local HttpListener and asks the source for the feed, and Sign makes
 * DER-encoded ECDSA P-256 signatures over SHA-256. Every refusal surfaces as
 * UpdateNotTrustedException, including a feed whose file name is a path.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Mivovo.Services;
using Velopack.Logging;

namespace Mivovo.Tests;

/// <summary>The update check takes a release list only when the release key signed its exact bytes.</summary>
public class UpdateFeedTests
{
    /// <summary>
    /// One full-package asset. The tests change its Version or FileName, and then either re-sign
    /// the result or don't.
    /// </summary>
    private const string Feed = """
        {"Assets":[{"PackageId":"MIVOVO","Version":"1.2.3","Type":"Full","FileName":"MIVOVO-1.2.3-full.nupkg",
        "SHA1":"0000000000000000000000000000000000000000",
        "SHA256":"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa","Size":10}]}
        """;

    [Fact]
    public async Task A_signed_feed_is_read_and_one_signed_by_another_key_or_altered_is_refused()
    {
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(release.ExportSubjectPublicKeyInfo());
        var bytes = Encoding.UTF8.GetBytes(Feed);

        var feed = await ReadAsync(publicKey, bytes, Sign(release, bytes));
        Assert.Equal("1.2.3", Assert.Single(feed.Assets).Version!.ToString());

        // Right bytes, wrong key.
        await Assert.ThrowsAsync<UpdateNotTrustedException>(() => ReadAsync(publicKey, bytes, Sign(stranger, bytes)));
        var altered = Encoding.UTF8.GetBytes(Feed.Replace("1.2.3", "9.9.9"));
        // The signature covers the original bytes, so changing the version alone makes it fail.
        await Assert.ThrowsAsync<UpdateNotTrustedException>(() => ReadAsync(publicKey, altered, Sign(release, bytes)));
    }

    [Fact]
    public async Task A_signed_feed_naming_a_path_instead_of_a_file_is_refused()
    {
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The altered feed is signed by the trusted key, so the refusal here comes from the file
        // name check, not from the signature.
        var bytes = Encoding.UTF8.GetBytes(Feed.Replace("MIVOVO-1.2.3-full.nupkg", "../../evil.nupkg"));
        var refused = await Assert.ThrowsAsync<UpdateNotTrustedException>(() =>
            ReadAsync(Convert.ToBase64String(release.ExportSubjectPublicKeyInfo()), bytes, Sign(release, bytes)));
        Assert.Contains("plain file", refused.Message);
    }

    private static string Sign(ECDsa key, byte[] data) =>
        Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    /// <summary>Serves the feed and its signature on 127.0.0.1 and has SignedUpdateSource read them.</summary>
    private static async Task<Velopack.VelopackAssetFeed> ReadAsync(string publicKey, byte[] feed, string signature)
    {
        // Port 0 asks the OS for a free port, which is then released for HttpListener to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var prefix = $"http://127.0.0.1:{port}/updates/";
        using var http = new HttpListener { Prefixes = { prefix } };
        http.Start();
        var serving = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                // Any path ending in .sig gets the signature, and every other request gets the
                // feed bytes.
                var body = context.Request.Url!.AbsolutePath.EndsWith(".sig") ? Encoding.UTF8.GetBytes(signature) : feed;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        try
        {
            return await new SignedUpdateSource(prefix, publicKey)
                .GetReleaseFeed(NullVelopackLogger.Instance, "MIVOVO", "");
        }
        finally
        {
            // Stopping the listener makes the pending GetContextAsync fail. ContinueWith absorbs
            // that failure, so the serving loop's end doesn't fail the test.
            http.Stop();
            await serving.ContinueWith(_ => { });
        }
    }
}
