using System.Net.Http;
using Velopack.Logging;
using Velopack.Sources;

namespace Mivovo.Services;

/// <summary>
/// Updates MIVOVO itself, refusing a list of updates that isn't signed.
///
/// The updater hands a pilot's machine a program to run, so a release list that isn't ours has
/// to be refused here, before Velopack acts on it. This downloads the feed and its signature,
/// checks the signature against the release key, and only then hands the feed to Velopack.
/// Everything about deciding what's newest is still Velopack's.
/// </summary>
public sealed class SignedUpdateSource : SimpleWebSource {
    private readonly string _publicKey;

    public SignedUpdateSource(string baseUrl, string publicKey) : base(baseUrl, downloader: null, 30.0) {
        _publicKey = publicKey;
    }

    public override async Task<Velopack.VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger, string appId, string channel,
        Guid? stagingId = null, Velopack.VelopackAsset? latestLocalRelease = null) {
        // With no channel the feed is releases.win.json; channel "beta" gives releases.beta.json.
        var feedName = "releases." + (string.IsNullOrEmpty(channel) ? "win" : channel) + ".json";
        // Trailing slashes are cut to exactly one, so file names join the same way whether or not
        // the base ends in a slash.
        var baseUrl = BaseUri.ToString().TrimEnd('/') + "/";

        // Kept as raw bytes so the signature check sees exactly what was served.
        var feed = await Downloader.DownloadBytes(baseUrl + feedName, null, Timeout).ConfigureAwait(false);
        var signature = await Downloader.DownloadString(
            baseUrl + UpdateFeedSignature.SignatureFileName(feedName), null, Timeout).ConfigureAwait(false);

        // The signature is checked against the feed's exact bytes as downloaded, before anything
        // parses them.
        if (!UpdateFeedSignature.Verify(feed, signature, _publicKey))
            throw new UpdateNotTrustedException(
                "The list of updates isn't signed with MIVOVO's release key.");

        // Further checks run on the same bytes that were verified.
        var problem = UpdateFeedSignature.ProblemWith(feed);
        if (problem != null)
            throw new UpdateNotTrustedException("The list of updates was refused: " + problem + ".");

        // Reached only when the signature and the further checks have both passed; the verified
        // bytes are decoded as UTF-8.
        return Velopack.VelopackAssetFeed.FromJson(System.Text.Encoding.UTF8.GetString(feed));
    }
}

/// <summary>
/// The list of updates wasn't signed with MIVOVO's key, or was refused after checking.
/// </summary>
public sealed class UpdateNotTrustedException : Exception {
    public UpdateNotTrustedException(string message) : base(message) { }
}
