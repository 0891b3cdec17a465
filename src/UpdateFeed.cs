/*
 * Fetches a signed update offer and then downloads its package in a way that can resume after
 * interruptions. FetchAsync downloads a catalog and a JSON manifest into a fresh offer-*
 * directory. It has UpdateTrust check them, then reads the manifest back from the leased stream as
 * strict UTF-8 and hands the text to Parse. Parse accepts only a manifest that chains from the
 * channel's current package, feed and recovery state. DownloadPackageAsync runs
 * TransferPackageAsync in a retry loop with one shared TransferState, so the running SHA-256 and
 * byte count carry over between attempts. The partial file is renamed to its final path only after
 * both size and hash match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DRABETRO.Runtime;

internal static class UpdateFeed
{
    /// <summary>
    /// Caps the manifest at 64 KiB; it is used for the download limit, the trusted read-back and
    /// the JSON length limit in Parse.
    /// </summary>
    private const int MaximumManifestBytes = 64 * 1024;
    internal const int MaximumCatalogBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 160 GiB, that is 171,798,691,840 bytes; both DownloadPackageAsync and Parse reject package
    /// sizes above it.
    /// </summary>
    internal const long MaximumPackageBytes = 160L * 1024 * 1024 * 1024;
    /// <summary>
    /// HasRoomForPackage asks for this multiple of the package size, minus bytes already
    /// downloaded.
    /// </summary>
    internal const double RequiredFreeSpaceFactor = 2.2;
    private const int MaximumTransferAttempts = 6;

    internal static async Task<UpdateOffer> FetchAsync(UpdateChannel channel, string downloadRoot, CancellationToken cancellation)
    {
        // Each fetch gets its own randomly named directory. On success UpdateOffer receives the
        // path; on any failure the finally block deletes it.
        string leaseDirectory = Path.Combine(downloadRoot, "offer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(leaseDirectory);
        bool succeeded = false;
        ImmutableFileLease channelCatalog = null;
        ImmutableFileLease channelManifest = null;
        try
        {
            byte[] catalogBytes = await DownloadAsync(
                    channel.CatalogUri, MaximumCatalogBytes, "application/pkcs7-mime", cancellation)
                .ConfigureAwait(false);
            byte[] manifestBytes = await DownloadAsync(
                    channel.ManifestUri, MaximumManifestBytes, "application/json", cancellation)
                .ConfigureAwait(false);
            // Both downloads finish before this check. A null from either one, meaning a bad
            // status, redirect or size, ends the fetch and the finally block deletes the
            // directory.
            if (catalogBytes == null || manifestBytes == null) return null;
            string catalogPath = Path.Combine(leaseDirectory, "channel.cat");
            string manifestPath = Path.Combine(leaseDirectory, "channel.json");
            File.WriteAllBytes(catalogPath, catalogBytes);
            File.WriteAllBytes(manifestPath, manifestBytes);
            // Short-circuit order matters: the manifest lease is taken only if the catalog lease
            // succeeded, and verification runs only when both leases exist.
            if (!ImmutableFileLease.TryAcquire(catalogPath, out channelCatalog) ||
                !ImmutableFileLease.TryAcquire(manifestPath, out channelManifest) ||
                !UpdateTrust.TryVerifyMember(channelCatalog.Path, channelManifest.Path,
                    channelManifest.Stream, MaximumManifestBytes, channel.Publisher,
                    channel.ArtifactSigningIdentityEku))
                return null;

            byte[] strictBytes;
            // The manifest is parsed from the same leased stream that was passed to verification,
            // not from manifestBytes.
            if (!UpdateTrust.TryReadExactBytes(channelManifest.Stream, MaximumManifestBytes, out strictBytes))
                return null;
            string manifestText;
            try
            {
                // Passing true makes invalid UTF-8 throw DecoderFallbackException instead of being
                // silently replaced with U+FFFD, so a malformed manifest is rejected.
                manifestText = new UTF8Encoding(false, true).GetString(strictBytes);
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
            // Expiry and release-time checks in Parse are judged against the current UTC time.
            var manifest = Parse(channel, manifestText, DateTimeOffset.UtcNow);
            if (manifest == null) return null;

            var offer = new UpdateOffer(manifest.MarketingVersion, manifest.Notes,
                manifest.PackageVersion, channelCatalog, leaseDirectory,
                manifest.PackageUri, manifest.PackageSHA256, manifest.PackageBytes,
                channel.PackageIdentityName, channel.Publisher, channel.Architecture,
                channel.ArtifactSigningIdentityEku, manifest.ExpiresAtUTC,
                manifest.RecoveryRelease);
            // Clearing the local hands ownership of the catalog lease to the offer, so the finally
            // block does not dispose it. The manifest lease is always disposed.
            channelCatalog = null;
            succeeded = true;
            return offer;
        }
        finally
        {
            if (channelManifest != null) channelManifest.Dispose();
            if (channelCatalog != null) channelCatalog.Dispose();
            if (!succeeded)
            {
                try { Directory.Delete(leaseDirectory, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Returns false when expectedBytes is outside 1..MaximumPackageBytes, when the final path
    /// already exists, or when retries run out. It throws on cancellation and on non-transient HTTP
    /// errors, and returns true only after the verified file has been moved to path.
    /// </summary>
    internal static async Task<bool> DownloadPackageAsync(Uri uri, string path,
        string partialPath, long expectedBytes, string expectedSHA256,
        CancellationToken cancellation)
    {
        if (expectedBytes < 1 || expectedBytes > MaximumPackageBytes || File.Exists(path))
            return false;
        using (TransferState state = new TransferState())
        {
            // The loop has no exit condition of its own; it ends through the returns and throws
            // below. The attempt counter caps it at MaximumTransferAttempts.
            for (int attempt = 1; ; attempt++)
            {
                PackageTransfer result;
                try
                {
                    result = await TransferPackageAsync(uri, partialPath, expectedBytes,
                        expectedSHA256, state, cancellation).ConfigureAwait(false);
                }
                catch (WebException error)
                {
                    if (cancellation.IsCancellationRequested) throw;
                    int status = ResponseStatus(error);
                    // 416 means the server rejected the resume range, so the partial file and hash
                    // state are thrown away and the next attempt starts from byte zero.
                    if (status == 416)
                    {
                        DeletePartial(partialPath);
                        state.Clear();
                    }
                    else if (error.Status == WebExceptionStatus.ProtocolError &&
                             !IsTransientStatus(status))
                    {
                        throw;
                    }
                    result = PackageTransfer.Interrupted;
                }
                catch (IOException)
                {
                    if (cancellation.IsCancellationRequested) throw;
                    result = PackageTransfer.Interrupted;
                }

                // Only Interrupted keeps the hasher, because the file and the hash still cover the
                // same bytes. Every other outcome either finished the hash or discards the file,
                // so the state is cleared.
                if (result != PackageTransfer.Interrupted) state.Clear();
                if (result == PackageTransfer.Complete)
                {
                    File.Move(partialPath, path);
                    return true;
                }
                if (result == PackageTransfer.Rejected)
                {
                    DeletePartial(partialPath);
                    return false;
                }
                // A Restart deletes the partial file but still uses up an attempt.
                if (result == PackageTransfer.Restart) DeletePartial(partialPath);
                if (attempt >= MaximumTransferAttempts) return false;

                cancellation.ThrowIfCancellationRequested();
                // Waits 5 s after attempt 1, then 10, 15, 20 and 25 s. Attempt 6 returns before
                // any wait, so the 60 s cap is not reached at this attempt limit.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(60, 5 * attempt)), cancellation)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Holds an incremental SHA-256 over the first Hashed bytes of the partial file. It lives
    /// across attempts so a resumed download does not rehash from disk each time.
    /// </summary>
    private sealed class TransferState : IDisposable
    {
        internal HashAlgorithm Hasher;
        internal long Hashed;

        /// <summary>
        /// Starts a new hash from byte zero, disposing any previous one.
        /// </summary>
        internal void Reset()
        {
            Clear();
            Hasher = SHA256.Create();
        }

        /// <summary>
        /// Leaves Hasher null, which makes the next TransferPackageAsync call Reset before hashing.
        /// </summary>
        internal void Clear()
        {
            if (Hasher != null) Hasher.Dispose();
            Hasher = null;
            Hashed = 0;
        }

        public void Dispose()
        {
            Clear();
        }
    }

    /// <summary>
    /// Complete means size and hash both match. Interrupted keeps the partial file and the hash for
    /// the next attempt. Restart deletes the partial file and retries. Rejected deletes it and
    /// gives up.
    /// </summary>
    private enum PackageTransfer
    {
        Complete,
        Interrupted,
        Restart,
        Rejected
    }

    /// <summary>
    /// First brings the hash up to date with whatever is already on disk, then requests only the
    /// missing tail, writing and hashing each chunk as it arrives. It returns how the caller should
    /// continue.
    /// </summary>
    private static async Task<PackageTransfer> TransferPackageAsync(Uri uri,
        string partialPath, long expectedBytes, string expectedSHA256,
        TransferState state, CancellationToken cancellation)
    {
        byte[] buffer = new byte[128 * 1024];
        long existingBytes = 0;
        var partial = new FileInfo(partialPath);
        if (partial.Exists)
        {
            existingBytes = partial.Length;
            // A partial file longer than the package or of zero length cannot be resumed and is
            // removed.
            if (existingBytes > expectedBytes || existingBytes == 0)
            {
                DeletePartial(partialPath);
                existingBytes = 0;
            }
        }
        // A hash cannot be rewound, so if the file is now shorter than what was hashed, or no
        // hasher exists, hashing restarts from byte zero.
        if (state.Hasher == null || existingBytes < state.Hashed) state.Reset();
        // Catches up on bytes written earlier but not hashed in this state. For example, a
        // leftover 300 MiB partial with Hashed 0 is read back in 128 KiB chunks.
        if (existingBytes > state.Hashed)
        {
            using (var existing = new FileStream(partialPath, FileMode.Open,
                FileAccess.Read, FileShare.None, 128 * 1024, true))
            {
                existing.Seek(state.Hashed, SeekOrigin.Begin);
                while (state.Hashed < existingBytes)
                {
                    int read = await existing.ReadAsync(buffer, 0,
                        (int)Math.Min(buffer.Length, existingBytes - state.Hashed),
                        cancellation).ConfigureAwait(false);
                    if (read == 0) break;
                    state.Hasher.TransformBlock(buffer, 0, read, buffer, 0);
                    state.Hashed += read;
                }
            }
            // A short read means the file changed underneath, so the hash no longer matches the
            // file and the transfer restarts.
            if (state.Hashed != existingBytes) return PackageTransfer.Restart;
        }
        // A partial file that is already full length is checked without any network request: a
        // matching hash completes it, and a mismatch restarts.
        if (existingBytes > 0 && existingBytes == expectedBytes)
        {
            return UpdateFeed.FinishHash(state.Hasher, state.Hashed, expectedBytes,
                expectedSHA256) ? PackageTransfer.Complete : PackageTransfer.Restart;
        }

        var request = WebRequest.CreateHttp(uri);
        request.Method = "GET";
        request.Accept = "application/msix, application/octet-stream";
        request.UserAgent = "DRABETRO-Windows-Authenticated-Update/2";
        request.AllowAutoRedirect = false;
        // The bytes written and hashed must be exactly the package bytes, so transport
        // decompression is turned off.
        request.AutomaticDecompression = DecompressionMethods.None;
        request.Timeout = 15000;
        request.ReadWriteTimeout = 15000;
        // Requests everything from existingBytes to the end as an open-ended byte range.
        if (existingBytes > 0) request.AddRange(existingBytes);
        // Cancelling aborts the request, so a pending GetResponseAsync or read fails with a
        // WebException, which DownloadPackageAsync rethrows when cancellation was requested.
        using (cancellation.Register(delegate {
            try { request.Abort(); } catch (InvalidOperationException) { }
        }))
        using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
        {
            cancellation.ThrowIfCancellationRequested();
            if (response.ResponseUri != uri) return PackageTransfer.Rejected;
            bool resumed = false;
            FileMode mode;
            if (existingBytes > 0 && response.StatusCode == HttpStatusCode.PartialContent)
            {
                // With 1000 bytes on disk and a 5000-byte package, the server must answer with
                // exactly "bytes 1000-4999/5000".
                string expectedRange = "bytes " +
                    existingBytes.ToString(CultureInfo.InvariantCulture) + "-" +
                    (expectedBytes - 1).ToString(CultureInfo.InvariantCulture) + "/" +
                    expectedBytes.ToString(CultureInfo.InvariantCulture);
                // A mismatched range or body length means the appended bytes would not line up, so
                // the partial is discarded. A ContentLength of -1 (unknown) skips the length test.
                if (!string.Equals(response.Headers["Content-Range"], expectedRange,
                        StringComparison.OrdinalIgnoreCase) ||
                    (response.ContentLength >= 0 &&
                     response.ContentLength != expectedBytes - existingBytes))
                    return PackageTransfer.Restart;
                resumed = true;
                mode = FileMode.Append;
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                if (response.ContentLength >= 0 && response.ContentLength != expectedBytes)
                    return PackageTransfer.Rejected;
                if (existingBytes > 0) state.Reset();
                mode = existingBytes > 0 ? FileMode.Create : FileMode.CreateNew;
            }
            else return existingBytes > 0 ? PackageTransfer.Restart : PackageTransfer.Rejected;

            using (var input = response.GetResponseStream())
            using (var output = new FileStream(partialPath, mode, FileAccess.Write,
                FileShare.None, 128 * 1024, true))
            {
                int count;
                while ((count = await input.ReadAsync(buffer, 0, buffer.Length,
                    cancellation).ConfigureAwait(false)) != 0)
                {
                    // The limit is checked before writing, so the file never grows past
                    // expectedBytes.
                    long newTotal = state.Hashed + count;
                    if (newTotal > expectedBytes) return PackageTransfer.Rejected;
                    await output.WriteAsync(buffer, 0, count, cancellation).ConfigureAwait(false);
                    // Hashing follows the write, so Hashed counts only bytes already handed to the
                    // file stream.
                    state.Hasher.TransformBlock(buffer, 0, count, buffer, 0);
                    state.Hashed = newTotal;
                }
                await output.FlushAsync(cancellation).ConfigureAwait(false);
            }
            // A body that ended early keeps its partial file and hash, so the next attempt resumes
            // from there.
            if (state.Hashed < expectedBytes) return PackageTransfer.Interrupted;
            if (UpdateFeed.FinishHash(state.Hasher, state.Hashed, expectedBytes, expectedSHA256))
                return PackageTransfer.Complete;
            // A bad hash after a resume may come from stale earlier bytes, so the transfer starts
            // over. A bad hash on a fresh full download is rejected.
            return resumed ? PackageTransfer.Restart : PackageTransfer.Rejected;
        }
    }

    /// <summary>
    /// Finalizes the hash, after which the hasher accepts no more data; this is why
    /// DownloadPackageAsync clears the state after every non-Interrupted result. It compares
    /// lowercase hex ordinally, which matches Hex and the lowercase-only check Parse applies to
    /// packageSHA256.
    /// </summary>
    private static bool FinishHash(HashAlgorithm hasher, long total,
        long expectedBytes, string expectedSHA256)
    {
        hasher.TransformFinalBlock(new byte[0], 0, 0);
        return total == expectedBytes &&
               string.Equals(Hex(hasher.Hash), expectedSHA256, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns 0 when the error carries no HTTP response, as with timeouts or failed connections.
    /// It closes any response it reads.
    /// </summary>
    private static int ResponseStatus(WebException error)
    {
        var response = error.Response as HttpWebResponse;
        if (response == null) return 0;
        try { return (int)response.StatusCode; }
        finally { response.Close(); }
    }

    /// <summary>
    /// Request timeout, too many requests, and 500/502/503/504 server errors are retried; other
    /// HTTP error codes end the download.
    /// </summary>
    private static bool IsTransientStatus(int status)
    {
        return status == 408 || status == 429 || status == 500 || status == 502 ||
               status == 503 || status == 504;
    }

    /// <summary>
    /// Best effort: a locked or protected file is left in place, and a missing file is not an
    /// error.
    /// </summary>
    private static void DeletePartial(string partialPath)
    {
        try { File.Delete(partialPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Removes leftover partial-*.msix.partial files and offer-* directories in downloadRoot,
    /// except the one partial file and the one staging directory given. Full paths are compared
    /// case-insensitively, with any trailing separator trimmed from directory paths.
    /// </summary>
    internal static void DeleteStaleDownloads(string downloadRoot, string keepPartialPath,
        string keepStagingPath)
    {
        try
        {
            if (!Directory.Exists(downloadRoot)) return;
            string keepPartial = Path.GetFullPath(keepPartialPath);
            foreach (string stale in Directory.GetFiles(downloadRoot, "partial-*.msix.partial"))
                if (!string.Equals(Path.GetFullPath(stale), keepPartial,
                        StringComparison.OrdinalIgnoreCase))
                    DeletePartial(stale);
            string keepStaging = Path.GetFullPath(keepStagingPath).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string stale in Directory.GetDirectories(downloadRoot, "offer-*"))
                if (!string.Equals(Path.GetFullPath(stale).TrimEnd(Path.DirectorySeparatorChar),
                        keepStaging, StringComparison.OrdinalIgnoreCase))
                {
                    try { Directory.Delete(stale, true); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns true with a null message when there is enough space, or when the drive cannot be
    /// examined. Otherwise it returns false and a user-facing message.
    /// </summary>
    internal static bool HasRoomForPackage(string partialPath, long expectedBytes,
        out string message)
    {
        message = null;
        long existing = 0;
        try
        {
            var partial = new FileInfo(partialPath);
            // Bytes already on disk reduce the requirement, but only if the partial file could
            // still be resumed.
            if (partial.Exists && partial.Length <= expectedBytes) existing = partial.Length;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // For a 10,000,000,000-byte package with 4,000,000,000 bytes already downloaded:
        // ceil(22,000,000,000) − 4,000,000,000 = 18,000,000,000 bytes required.
        long required = (long)Math.Ceiling(expectedBytes * RequiredFreeSpaceFactor) - existing;
        long available;
        string driveName;
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(partialPath)));
            available = drive.AvailableFreeSpace;
            driveName = drive.Name.TrimEnd('\\');
        }
        catch (ArgumentException) { return true; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
        if (available >= required) return true;
        // Uses decimal gigabytes, rounding the requirement up and the free space down, so the
        // example above reports "about 18 GB".
        message = string.Format(CultureInfo.InvariantCulture,
            "This update needs about {0} GB of free space on drive {1} to download and install, but only {2} GB is free. Free up space on that drive and try again. DRABETRO did not install the update.",
            Math.Ceiling(required / 1000000000.0), driveName, Math.Floor(available / 1000000000.0));
        return false;
    }

    private static string Hex(byte[] bytes)
    {
        // BitConverter yields pairs such as "AB-0F"; removing the dashes and lowercasing gives
        // "ab0f".
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Returns null for a non-200 response, an unexpected response URI, or a body over
    /// maximumBytes. Unlike package downloads, gzip and deflate are allowed here.
    /// </summary>
    private static async Task<byte[]> DownloadAsync(Uri uri, int maximumBytes,
        string accept, CancellationToken cancellation)
    {
        var request = WebRequest.CreateHttp(uri);
        request.Method = "GET";
        request.Accept = accept;
        request.UserAgent = "DRABETRO-Windows-Authenticated-Update/2";
        request.AllowAutoRedirect = false;
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        request.Timeout = 15000;
        request.ReadWriteTimeout = 15000;
        using (cancellation.Register(delegate {
            try { request.Abort(); } catch (InvalidOperationException) { }
        }))
        using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
        {
            cancellation.ThrowIfCancellationRequested();
            // A declared length over the cap is rejected before reading. An unknown length (-1)
            // passes here and is bounded by ReadBoundedAsync.
            if (response.StatusCode != HttpStatusCode.OK ||
                response.ResponseUri != uri ||
                response.ContentLength > maximumBytes) return null;
            using (var stream = response.GetResponseStream())
                return await ReadBoundedAsync(stream, maximumBytes, cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns null as soon as the total would exceed maximumBytes, so no more than that many bytes
    /// are ever buffered.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(Stream stream, int maximumBytes,
        CancellationToken cancellation)
    {
        if (stream == null) return null;
        byte[] block = new byte[4096];
        using (var result = new MemoryStream())
        {
            int count;
            while ((count = await stream.ReadAsync(block, 0, block.Length,
                cancellation).ConfigureAwait(false)) > 0)
            {
                if (result.Length + count > maximumBytes) return null;
                result.Write(block, 0, count);
            }
            return result.ToArray();
        }
    }

    /// <summary>
    /// Returns null unless the JSON has exactly the expected key set and schema 3, every field
    /// passes its check, and the release advances strictly from the channel's current state.
    /// </summary>
    internal static AuthenticatedUpdateManifest Parse(UpdateChannel channel, string text, DateTimeOffset now)
    {
        try
        {
            var serializer = new JavaScriptSerializer();
            // Bounds the JSON text the serializer will accept to the same 64 KiB cap as the
            // download.
            serializer.MaxJsonLength = MaximumManifestBytes;
            var root = serializer.DeserializeObject(text) as Dictionary<string, object>;
            if (root == null || !UpdateChannel.HasExactKeys(root,
                    "schema", "platform", "channel", "marketingVersion", "packageVersion",
                    "feedVersion", "previousPackageVersion", "previousFeedVersion",
                    "previousRecoveryEpoch", "priorVerifiedReportSHA256", "genesisRelease",
                    "packageIdentityName", "publisher", "architecture",
                    "artifactSigningIdentityEku", "sourceRevision", "packageUri",
                    "packageSHA256", "packageBytes", "recoveryRelease",
                    "recoveryFromPackageVersion", "recoveryEpoch", "releasedAtUTC",
                    "expiresAtUTC", "notes") ||
                !UpdateChannel.IsInteger(root, "schema", 3)) return null;
            // A manifest marked as a genesis release is never accepted as an update.
            if (!UpdateChannel.TryBoolean(root, "genesisRelease", out bool genesisRelease) ||
                genesisRelease) return null;
            string platform, channelName, marketing, packageVersion, feedVersion,
                recoveryFrom, previousPackage, previousFeed, previousReport, identityName,
                publisher, architecture, artifactSigningEku, sourceRevision, packageUri,
                packageSHA256, releasedAt, expiresAt;
            long packageBytes, recoveryEpoch, previousRecoveryEpoch;
            bool recoveryRelease;
            // The previous* fields and the identity fields must equal the channel's values exactly
            // under ordinal comparison, which ties the manifest to this installation's current
            // state.
            if (!UpdateChannel.TryText(root, "platform", out platform) || platform != "windows" ||
                !UpdateChannel.TryText(root, "channel", out channelName) ||
                channelName != "direct-authenticated-package" ||
                !UpdateChannel.TryText(root, "marketingVersion", out marketing) ||
                !UpdateVersion.IsValid(marketing) ||
                !UpdateChannel.TryText(root, "packageVersion", out packageVersion) ||
                !UpdateVersion.IsValid(packageVersion) ||
                !UpdateVersion.MarketingMapsToPackage(marketing, packageVersion) ||
                !UpdateChannel.TryText(root, "feedVersion", out feedVersion) ||
                !UpdateVersion.IsValid(feedVersion) ||
                !UpdateChannel.TryText(root, "previousPackageVersion", out previousPackage) ||
                previousPackage != channel.CurrentPackageVersion ||
                !UpdateChannel.TryText(root, "previousFeedVersion", out previousFeed) ||
                previousFeed != channel.CurrentFeedVersion ||
                !UpdateChannel.TryNonNegativeInteger(root, "previousRecoveryEpoch", out previousRecoveryEpoch) ||
                previousRecoveryEpoch != channel.CurrentRecoveryEpoch ||
                !UpdateChannel.TryText(root, "priorVerifiedReportSHA256", out previousReport) ||
                !IsLowerHex(previousReport, 64) ||
                !UpdateChannel.TryText(root, "packageIdentityName", out identityName) ||
                identityName != channel.PackageIdentityName ||
                !UpdateChannel.TryText(root, "publisher", out publisher) ||
                publisher != channel.Publisher ||
                !UpdateChannel.TryText(root, "architecture", out architecture) ||
                architecture != channel.Architecture ||
                !UpdateChannel.TryText(root, "artifactSigningIdentityEku", out artifactSigningEku) ||
                artifactSigningEku != channel.ArtifactSigningIdentityEku ||
                !UpdateChannel.TryText(root, "sourceRevision", out sourceRevision) ||
                !IsLowerHex(sourceRevision, 40) ||
                !UpdateChannel.TryText(root, "packageUri", out packageUri) ||
                !UpdateChannel.TryText(root, "packageSHA256", out packageSHA256) ||
                !IsLowerHex(packageSHA256, 64) ||
                !UpdateChannel.TryNonNegativeInteger(root, "packageBytes", out packageBytes) ||
                packageBytes < 1 || packageBytes > UpdateFeed.MaximumPackageBytes ||
                !UpdateChannel.TryBoolean(root, "recoveryRelease", out recoveryRelease) ||
                !UpdateChannel.TryNonNegativeInteger(root, "recoveryEpoch", out recoveryEpoch) ||
                !UpdateChannel.TryText(root, "releasedAtUTC", out releasedAt) ||
                !UpdateChannel.TryText(root, "expiresAtUTC", out expiresAt)) return null;
            object rawRecovery;
            // The key must be present, and its value must be null or a string; any other JSON type
            // is rejected.
            if (!root.TryGetValue("recoveryFromPackageVersion", out rawRecovery)) return null;
            recoveryFrom = rawRecovery as string;
            if (rawRecovery != null && recoveryFrom == null) return null;
            string notes = "";
            object rawNotes;
            // A null value for notes becomes an empty string. Otherwise notes must be at most 240
            // characters with no surrounding whitespace, and are rejected when ContainsControl
            // reports true.
            if (root.TryGetValue("notes", out rawNotes) && rawNotes != null)
            {
                notes = rawNotes as string;
                if (notes == null || notes.Length > 240 || notes != notes.Trim() ||
                    UpdateChannel.ContainsControl(notes)) return null;
            }

            Uri parsedPackageUri;
            // The URI path must end in a file name built from the fixed prefix, package version,
            // architecture and SHA-256, so the URI itself names the exact package.
            string expectedPackageName = "DRABETRO-" + packageVersion + "-" + architecture + "-" + packageSHA256 + ".msix";
            if (!UpdateChannel.TryPublicHttps(packageUri, ".msix", out parsedPackageUri) ||
                !UpdateChannel.SameOrigin(channel.ManifestUri, parsedPackageUri) ||
                !string.IsNullOrEmpty(parsedPackageUri.Query) ||
                !parsedPackageUri.AbsolutePath.EndsWith("/" + expectedPackageName, StringComparison.Ordinal))
                return null;
            DateTimeOffset released, expires;
            // The release time may be at most 5 minutes in the future. Expiry must be after both
            // now and the release time, and at most 366 days after release.
            if (!TryUtcTimestamp(releasedAt, out released) ||
                !TryUtcTimestamp(expiresAt, out expires) ||
                released > now.AddMinutes(5) || expires <= now || expires <= released ||
                expires > released.AddDays(366)) return null;
            int feedComparison, packageComparison;
            // Both the feed version and the package version must be strictly greater than the
            // current ones; equal or older versions return null.
            if (!UpdateVersion.TryCompare(feedVersion, channel.CurrentFeedVersion, out feedComparison) ||
                feedComparison <= 0 ||
                !UpdateVersion.TryCompare(packageVersion, channel.CurrentPackageVersion, out packageComparison))
                return null;
            if (packageComparison <= 0) return null;
            // A recovery release must name the current package version as its source and raise the
            // recovery epoch. A normal release must have a null source and keep the same epoch.
            if (recoveryRelease)
            {
                if (recoveryFrom != channel.CurrentPackageVersion || recoveryEpoch <= channel.CurrentRecoveryEpoch)
                    return null;
            }
            else if (recoveryFrom != null || recoveryEpoch != channel.CurrentRecoveryEpoch)
                return null;

            return new AuthenticatedUpdateManifest(marketing, packageVersion, feedVersion,
                parsedPackageUri, packageSHA256, packageBytes, recoveryRelease, recoveryEpoch,
                expires, notes);
        }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Only digits and lowercase a–f count as hex, so an uppercase hash is rejected.
    /// </summary>
    private static bool IsLowerHex(string value, int length)
    {
        if (value == null || value.Length != length) return false;
        for (int index = 0; index < value.Length; index++)
        {
            char item = value[index];
            if (!((item >= '0' && item <= '9') || (item >= 'a' && item <= 'f')))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts round-trip ("o") timestamps only with a zero offset: a value ending in Z or +00:00
    /// passes, while +02:00 fails.
    /// </summary>
    private static bool TryUtcTimestamp(string value, out DateTimeOffset timestamp)
    {
        timestamp = DateTimeOffset.MinValue;
        return DateTimeOffset.TryParseExact(value, "o", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out timestamp) && timestamp.Offset == TimeSpan.Zero;
    }
}
