using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Mivovo.Services
{
    /// <summary>
    /// MIVOVO's own copy of WebView2, fetched from a download MIVOVO publishes, for use instead of
    /// the computer's own browser runtime.
    /// </summary>
    public static class BackupBrowser
    {
        /// <summary>Where MIVOVO keeps its own copy of WebView2 and the files around it.</summary>
        private static string Root => AppFolders.InLocal("WebView2Runtime");

        /// <summary>Written - last - when a download has all arrived.</summary>
        private static string ReadyFile => Path.Combine(Root, "ready.txt");

        /// <summary>Whether to use the download the moment one is ready.</summary>
        private static string UseFile => Path.Combine(Root, "use.txt");

        /// <summary>The copy MIVOVO is to use instead of the computer's own browser, or null
        /// while there isn't one.</summary>
        public static string ReadyFolder
        {
            get
            {
                try
                {
                    if (!File.Exists(ReadyFile)) return null;
                    string name = File.ReadAllText(ReadyFile).Trim();
                    // The name is all this file is to say, so anything else in it isn't to be used.
                    if (!IsPlainName(name)) return null;
                    string folder = Path.Combine(Root, name);
                    // A ready file naming a folder that has since gone, or that lacks the browser,
                    // gives null rather than a folder that can't start.
                    return File.Exists(Path.Combine(folder, "msedgewebview2.exe")) ? folder : null;
                }
                catch { return null; }
            }
        }

        /// <summary>Whether to use the copy rather than the computer's browser the moment one
        /// is ready.</summary>
        public static bool InUse
        {
            // Asking to use the copy before one is ready is remembered, but this reads false until
            // a download completes.
            get => File.Exists(UseFile) && ReadyFolder != null;
            set
            {
                try
                {
                    Directory.CreateDirectory(Root);
                    // Only the file's presence counts; the time written in it is never read.
                    if (value) File.WriteAllText(UseFile, DateTime.Now.ToString("u"));
                    else if (File.Exists(UseFile)) File.Delete(UseFile);
                }
                catch { }
            }
        }

        /// <summary>The address the copy and its description come from.</summary>
        public const string SourceUrl = "http://203.0.113.10/mivovo-webview2/";

        private const string ManifestName = "webview2.json";

        private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2aFrb+UcpjiEbGjG6siB8y6wAjvmbLWjrX4mmBKJsLibejsbmcqQUpabigmE+O79JYxJMV7CsbkcTrxsRMdACw==";

        public sealed class Manifest
        {
            public string Version { get; set; } = "";
            public string File { get; set; } = "";
            public long Size { get; set; }
            public string Sha256 { get; set; } = "";
        }

        /// <summary>
        /// 600 × 1024 × 1024 = 629,145,600 bytes, the largest size a description may declare.
        /// </summary>
        private const long MostBytes = 600L * 1024 * 1024;

        /// <summary>
        /// There is no client-wide timeout, because a download of hundreds of megabytes can take
        /// long. The description fetch sets its own 20-second limit through a token instead.
        /// </summary>
        private static HttpClient NewClient() => new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>What the download is today, and why not when it isn't.
        /// 
        /// The description is signed by MIVOVO's key, so a file that isn't from MIVOVO
        /// is neither used nor said to be right.</summary>
        public static async Task<(Manifest Manifest, string ProblemForUsers)> GetManifestAsync(CancellationToken cancel = default)
        {
            try
            {
                using var client = NewClient();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                byte[] manifest = await client.GetByteArrayAsync(SourceUrl + ManifestName, timeout.Token);
                string signature = await client.GetStringAsync(SourceUrl + ManifestName + ".sig", timeout.Token);
                // The signature covers the exact bytes fetched, so they are checked before
                // anything is parsed from them.
                if (!UpdateFeedSignature.Verify(manifest, signature, PublicKey))
                    return (null, "the download's description isn't signed by MIVOVO, so it wasn't trusted");

                var m = JsonSerializer.Deserialize<Manifest>(manifest, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Version and File become folder and URL parts, so both must be plain names. The
                // hash must be 64 hex digits, a SHA-256 written out.
                if (m == null || !IsPlainName(m.Version) || !IsPlainName(m.File)
                    || m.Size <= 0 || m.Size > MostBytes || m.Sha256.Length != 64
                    || !m.Sha256.All(Uri.IsHexDigit))
                    return (null, "the download's description isn't one MIVOVO understands");
                return (m, null);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception ex) { return (null, "MIVOVO couldn't reach its download (" + ex.Message + ")"); }
        }

        /// <summary>Gets the copy described by the manifest, lays it out where it will be used, and
        /// marks it as ready - in one step, because only a copy that has arrived in full may be
        /// pointed at.</summary>
        public static async Task<string> DownloadAsync(Manifest manifest, IProgress<long> progress, CancellationToken cancel, Action<string> log = null)
        {
            Directory.CreateDirectory(Root);
            string zip = Path.Combine(Root, "download.partial");
            // Unpacking goes to a separate folder, so a half-unpacked copy never carries the
            // version's name.
            string unpacking = Path.Combine(Root, manifest.Version + ".partial");
            string folder = Path.Combine(Root, manifest.Version);
            try
            {
                log?.Invoke($"downloading MIVOVO's own WebView2 {manifest.Version} ({manifest.Size / (1024 * 1024)} MB)");
                using (var client = NewClient())
                using (var response = await client.GetAsync(SourceUrl + manifest.File, HttpCompletionOption.ResponseHeadersRead, cancel))
                {
                    response.EnsureSuccessStatusCode();
                    await using (var source = await response.Content.ReadAsStreamAsync(cancel))
                    await using (var output = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    using (var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                    {
                        byte[] buffer = new byte[65536];
                        long got = 0; int read;
                        while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                        {
                            got += read;
                            // Checked on every read, so an oversize response stops at the first
                            // extra chunk rather than after filling the disk. Returning here still
                            // runs the finally, which removes the partial file.
                            if (got > manifest.Size)
                                return "the download was bigger than it should be, so it was thrown away";
                            sha256.AppendData(buffer, 0, read);
                            await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                            progress?.Report(got);
                        }
                        if (got != manifest.Size) return "the download stopped part way - try again";
                        if (!Convert.ToHexString(sha256.GetHashAndReset()).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                            return "the download didn't match what MIVOVO expected, so it was thrown away";
                    }
                }
                log?.Invoke("download checked - unpacking");
                // A leftover from an earlier failed attempt would make extraction fail on files
                // that already exist.
                TryDelete(unpacking);
                // The token only stops the extraction from starting; once begun, it runs to the
                // end.
                await Task.Run(() => ZipFile.ExtractToDirectory(zip, unpacking), cancel);
                if (!File.Exists(Path.Combine(unpacking, "msedgewebview2.exe")))
                    return "the download didn't have the browser in it";
                await Task.Run(() => AllowSandbox(unpacking, log), cancel);
                // Directory.Move fails if the target exists, so any earlier copy of this version
                // is removed first.
                TryDelete(folder);
                Directory.Move(unpacking, folder);
                // Written only after the move, so the ready file only ever names a complete
                // folder.
                File.WriteAllText(ReadyFile, manifest.Version);
                log?.Invoke("MIVOVO's own WebView2 is ready: " + folder);
                // Older copies are only removed once the new one is ready, so there's never a
                // time with no copy at all.
                foreach (string copy in Directory.GetDirectories(Root))
                    if (!string.Equals(copy, folder, StringComparison.OrdinalIgnoreCase)) TryDelete(copy);
                return null;
            }
            catch (OperationCanceledException)
            {
                TryDelete(unpacking);
                return "the download was cancelled";
            }
            catch (Exception ex)
            {
                log?.Invoke("the download failed: " + ex);
                TryDelete(unpacking);
                return "it couldn't be downloaded (" + ex.Message + ")";
            }
            finally
            {
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
            }
        }

        /// <summary>Gives the sandboxed (app container) processes of the browser read and execute
        /// access to the folder.</summary>
        private static void AllowSandbox(string folder, Action<string> log)
        {
            try
            {
                // Windows' own tool rather than spelling out what an access entry is.
                var icacls = new System.Diagnostics.ProcessStartInfo("icacls.exe")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                // S-1-15-2-1 is All Application Packages and S-1-15-2-2 is All Restricted
                // Application Packages. (OI)(CI) passes read-and-execute down to files and
                // subfolders, and /T applies it to what is already there.
                foreach (string part in new[] { folder, "/grant", "*S-1-15-2-2:(OI)(CI)(RX)", "/grant",
                                                "*S-1-15-2-1:(OI)(CI)(RX)", "/T", "/Q" })
                    icacls.ArgumentList.Add(part);
                using var process = System.Diagnostics.Process.Start(icacls);
                if (process == null) return;
                // If it is still running after a minute, reading ExitCode throws, and the catch
                // logs that.
                process.WaitForExit(60000);
                if (process.ExitCode != 0) log?.Invoke("icacls answered " + process.ExitCode
                    + ": " + process.StandardError.ReadToEnd().Trim());
            }
            catch (Exception ex)
            {
                // Not fatal.
                log?.Invoke("couldn't set the folder's sandbox access: " + ex.Message);
            }
        }

        /// <summary>A folder name only - `..` or a path shouldn't get anything outside this
        /// folder deleted.</summary>
        private static bool IsPlainName(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.Length <= 100 && !name.StartsWith('.')
            && name.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');

        private static void TryDelete(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }
    }
}
