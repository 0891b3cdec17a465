/*
 * Describes an offered update: it keeps the expected package facts and a lease on an already
 * obtained catalog file, downloads the package into a staging folder through UpdateFeed, then
 * re-reads it through a file lease and checks size, SHA-256, catalog membership, signature and
 * manifest through UpdateTrust before returning a VerifiedUpdatePackage that owns that lease.
 * UpdateVersion parses and compares dotted versions of one to four numeric parts. UpdateChannel
 * reads a small JSON channel file beside the application and rejects any file whose key set,
 * versions, identity fields or URLs break fixed rules. Once an offer is disposed, IsFresh and
 * TryAcquireVerifiedPackage both return false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DRABETRO.Runtime {
sealed class UpdateOffer : IDisposable {
  internal String Version { get; private set; }
  internal String Notes { get; private set; }
  internal String PackageVersion { get; private set; }
  internal Boolean RecoveryRelease { get; private set; }

  /// <summary>
  /// Owned by the offer and released in Dispose. Every package check is made against this catalog's
  /// path.
  /// </summary>
  readonly ImmutableFileLease catalogLease;
  readonly String stagingPath;
  readonly Uri packageUri;
  /// <summary>
  /// The downloaded file always has the same name inside the staging folder, so a later call finds
  /// a finished earlier download and checks it again instead of fetching it.
  /// </summary>
  readonly String packagePath;
  readonly String packageSHA256;
  readonly Int64 packageBytes;
  readonly String packageIdentity;
  readonly String publisher;
  readonly String architecture;
  readonly String profileEku;
  readonly DateTimeOffset expiresAtUTC;
  Boolean disposed;

  /// <summary>
  /// The expiry converted to UTC ticks, so callers can compare or store it as a plain number.
  /// </summary>
  internal Int64 ExpiresAtUtcTicks { get { return expiresAtUTC.UtcDateTime.Ticks; } }

  internal UpdateOffer(
      String version,
      String notes,
      String packageVersion,
      ImmutableFileLease catalog,
      String staging,
      Uri package,
      String expectedPackageSHA256,
      Int64 expectedPackageBytes,
      String expectedIdentity,
      String expectedPublisher,
      String expectedArchitecture,
      String expectedProfileEku,
      DateTimeOffset expires,
      Boolean recoveryRelease) {
    Version = version;
    Notes = notes;
    PackageVersion = packageVersion;
    catalogLease = catalog;
    stagingPath = staging;
    packageUri = package;
    packagePath = Path.Combine(staging, "authenticated-update.msix");
    packageSHA256 = expectedPackageSHA256;
    packageBytes = expectedPackageBytes;
    packageIdentity = expectedIdentity;
    publisher = expectedPublisher;
    architecture = expectedArchitecture;
    profileEku = expectedProfileEku;
    expiresAtUTC = expires;
    RecoveryRelease = recoveryRelease;
  }

  /// <summary>
  /// Uses a strict comparison, so a time equal to the expiry already counts as stale.
  /// </summary>
  internal Boolean IsFresh(DateTimeOffset now) {
    return !disposed && now < expiresAtUTC;
  }

  internal String FailureMessage { get; private set; }
  /// <summary>
  /// Returns null on every failure. FailureMessage is set only when disk space runs short or when
  /// an interrupted download left a part file; I/O, access and verification failures leave it null.
  /// </summary>
  internal async Task<VerifiedUpdatePackage> DownloadVerifiedPackageAsync(CancellationToken cancellation) {
    FailureMessage = null;
    if (!IsFresh(DateTimeOffset.UtcNow)) return null;
    try {
      // A package left from an earlier call is used if it passes every check. Otherwise it is
      // deleted, and if the delete did not take effect the method stops rather than download over
      // a file it could not remove.
      if (File.Exists(packagePath)) {
        VerifiedUpdatePackage package;
        if (TryAcquireVerifiedPackage(out package)) return package;
        try { File.Delete(packagePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        if (File.Exists(packagePath)) return null;
      }

      var partFolder = Path.GetDirectoryName(stagingPath);
      // The part file sits in the staging folder's parent and is named by the expected hash.
      // Dispose deletes only the staging folder, so the part file outlives the offer and a later
      // offer with the same hash uses the same name.
      var partPath = Path.Combine(partFolder, "partial-" + packageSHA256 + ".msix.partial");
      UpdateFeed.DeleteStaleDownloads(partFolder, partPath, stagingPath);
      String spaceMessage;
      if (!UpdateFeed.HasRoomForPackage(partPath, packageBytes, out spaceMessage)) {
        FailureMessage = spaceMessage;
        return null;
      }
      if (!await UpdateFeed
          .DownloadPackageAsync(packageUri, packagePath, partPath, packageBytes, packageSHA256, cancellation)
          .ConfigureAwait(false)) {
        // The space check runs again first, so a full disk is reported ahead of an interrupted
        // download. If there is room and no part file exists, no message is given.
        if (!UpdateFeed.HasRoomForPackage(partPath, packageBytes, out spaceMessage))
          FailureMessage = spaceMessage;
        else if (File.Exists(partPath))
          FailureMessage = "The update download stopped before it finished. DRABETRO kept the part already downloaded and will continue from there the next time you choose Download & Install.";
        return null;
      }
      VerifiedUpdatePackage result;
      // The download already received the expected size and hash, yet the file is checked again
      // through a lease, so the package handed back is the one read and verified here.
      if (TryAcquireVerifiedPackage(out result)) return result;
      try { File.Delete(packagePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      return null;
    } catch (IOException) {
      return null;
    } catch (UnauthorizedAccessException) {
      return null;
    }
  }

  /// <summary>
  /// The checks run cheapest first: the length comparison comes before hashing the whole stream,
  /// and the heavier catalog, signature and manifest checks come last. Every check reads the same
  /// leased stream that the result later owns.
  /// </summary>
  internal Boolean TryAcquireVerifiedPackage(out VerifiedUpdatePackage package) {
    package = null;
    ImmutableFileLease packageLease = null;
    try {
      if (disposed || catalogLease == null || catalogLease.Stream == null ||
          !ImmutableFileLease.TryAcquire(packagePath, out packageLease) ||
          packageLease.Stream.Length != packageBytes ||
          !String.Equals(UpdateTrust.SHA256Stream(packageLease.Stream), packageSHA256, StringComparison.Ordinal) ||
          !UpdateTrust.TryVerifyMember(
            catalogLease.Path, packageLease.Path, packageLease.Stream, packageBytes, publisher, profileEku) ||
          !UpdateTrust.TryVerifySignedFile(packageLease.Path, packageLease.Stream, packageBytes, publisher, profileEku) ||
          !UpdateTrust.TryVerifyPackageManifest(
            packageLease.Stream, packageIdentity, publisher, PackageVersion, architecture))
        return false;
      package = new VerifiedUpdatePackage(packageSHA256, packageLease);
      // Ownership of the lease moves to the returned package; clearing it here keeps the finally
      // block from closing it.
      packageLease = null;
      return true;
    } catch (IOException) {
      return false;
    } catch (UnauthorizedAccessException) {
      return false;
    } finally {
      // Reached with a live lease only when a check failed or threw, so the file is not left open.
      if (packageLease != null) packageLease.Dispose();
    }
  }

  /// <summary>
  /// Can be called again without effect. Deleting the staging folder also removes any finished
  /// package file; delete errors are ignored.
  /// </summary>
  public void Dispose() {
    if (disposed) return;
    disposed = true;
    if (catalogLease != null) catalogLease.Dispose();
    try { Directory.Delete(stagingPath, true); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }
}

/// <summary>
/// The caller owns this and must dispose it to release the package file's lease.
/// </summary>
sealed class VerifiedUpdatePackage : IDisposable {
  readonly ImmutableFileLease lease;
  internal String Path { get; private set; }
  internal String SHA256 { get; private set; }
  internal VerifiedUpdatePackage(String sha256, ImmutableFileLease heldLease) {
    Path = heldLease.Path;
    SHA256 = sha256;
    lease = heldLease;
  }
  public void Dispose() { lease.Dispose(); }
}

sealed class UpdateOfferEventArgs : EventArgs {
  internal UpdateOffer Offer { get; private set; }
  internal UpdateOfferEventArgs(UpdateOffer offer) { Offer = offer; }
}

static class UpdateVersion {
  const int MaximumComponents = 4;
  internal static Boolean TryCompare(String left, String right, out Int32 comparison) {
    comparison = 0;
    Int32[] a, b;
    if (!TryParse(left, out a) || !TryParse(right, out b)) return false;
    for (var i = 0; i < MaximumComponents; i++) {
      var x = i < a.Length ? a[i] : 0;
      var y = i < b.Length ? b[i] : 0;
      if (x != y) { comparison = x < y ? -1 : 1; break; }
    }
    return true;
  }

  internal static Boolean IsValid(String value) { Int32[] parts; return TryParse(value, out parts); }

  internal static Boolean MarketingMapsToPackage(String marketing, String package) {
    Int32[] visible, full;
    if (!TryParse(marketing, out visible) || visible.Length != 3 ||
        !TryParse(package, out full) || full.Length != 4 || visible[0] == UInt16.MaxValue) return false;
    return full[0] == visible[0] + 1 && full[1] == visible[1] && full[2] == visible[2];
  }

  /// <summary>
  /// A valid version has no surrounding whitespace and one to four dot-separated parts. Each part
  /// has one to five ASCII digits, no leading zero unless it is just "0", and a value no higher
  /// than 65535. "01.2", "1..2" and "70000" all fail.
  /// </summary>
  static Boolean TryParse(String value, out Int32[] parts) {
    parts = null;
    if (String.IsNullOrEmpty(value) || value != value.Trim()) return false;
    var text = value.Split('.');
    if (text.Length < 1 || text.Length > MaximumComponents) return false;
    var result = new Int32[text.Length];
    for (var component = 0; component < text.Length; component++) {
      var item = text[component];
      if (item.Length < 1 || item.Length > 5 || (item.Length > 1 && item[0] == '0')) return false;
      for (var i = 0; i < item.Length; i++) if (item[i] < '0' || item[i] > '9') return false;
      Int32 parsed;
      if (!Int32.TryParse(item, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed > UInt16.MaxValue)
        return false;
      result[component] = parsed;
    }
    parts = result;
    return true;
  }
}

sealed class UpdateChannel {
  /// <summary>
  /// Caps both the file size and the serializer's input length.
  /// </summary>
  const Int32 MaximumConfigurationBytes = 4096;
  internal String CurrentMarketingVersion { get; private set; }
  internal String CurrentPackageVersion { get; private set; }
  internal String CurrentFeedVersion { get; private set; }
  internal Int64 CurrentRecoveryEpoch { get; private set; }
  internal Uri ManifestUri { get; private set; }
  internal Uri CatalogUri { get; private set; }
  internal String PackageIdentityName { get; private set; }
  internal String Publisher { get; private set; }
  internal String Architecture { get; private set; }
  internal String ArtifactSigningIdentityEku { get; private set; }

  UpdateChannel(String marketingVersion,
      String packageVersion,
      String feedVersion,
      Int64 recoveryEpoch,
      Uri manifestUri,
      Uri catalogUri,
      String identity,
      String publisher,
      String architecture,
      String artifactSigningIdentityEku) {
    CurrentMarketingVersion = marketingVersion;
    CurrentPackageVersion = packageVersion;
    CurrentFeedVersion = feedVersion;
    CurrentRecoveryEpoch = recoveryEpoch; ManifestUri = manifestUri; CatalogUri = catalogUri;
    PackageIdentityName = identity; Publisher = publisher; Architecture = architecture;
    ArtifactSigningIdentityEku = artifactSigningIdentityEku;
  }

  /// <summary>
  /// Returns false instead of throwing for a missing, oversized, non-UTF-8 or malformed file. The
  /// JSON object must have exactly the listed keys, with schema 3 and the fixed platform and
  /// channel texts.
  /// </summary>
  internal static Boolean TryLoad(String applicationDirectory, out UpdateChannel channel) {
    channel = null;
    var path = Path.Combine(applicationDirectory, "drabetro-update-channel.json");
    try {
      var file = new FileInfo(path);
      if (!file.Exists || file.Length < 1L || file.Length > MaximumConfigurationBytes) return false;
      // The encoding throws on invalid bytes. That exception is caught below and turns into false
      // rather than garbled text.
      var text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path));
      if (String.IsNullOrWhiteSpace(text)) return false;
      var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumConfigurationBytes };
      // A JSON array or scalar does not convert to a dictionary, so it becomes null and the file
      // is rejected.
      var values = serializer.DeserializeObject(text) as Dictionary<String, Object>;
      if (values == null || !HasExactKeys(values,
          "schema", "platform", "channel", "currentMarketingVersion", "currentPackageVersion", "currentFeedVersion", "currentRecoveryEpoch",
          "manifestUrl", "catalogUrl", "packageIdentityName", "publisher", "architecture", "artifactSigningIdentityEku") ||
          !IsInteger(values, "schema", 3L) || !IsText(values, "platform", "windows") ||
          !IsText(values, "channel", "direct-authenticated-package")) return false;
      String marketingVersion, packageVersion, feedVersionValue, manifest, catalog,
             identity, publisher, architecture, artifactSigningIdentityEku;
      Int64 recoveryEpoch;
      // All three versions must parse, and the marketing and package versions must also map to
      // each other. The publisher is limited to 1–512 characters with no control characters, and
      // the architecture must be x64 or arm64.
      if (!TryText(values, "currentMarketingVersion", out marketingVersion) ||
          !UpdateVersion.IsValid(marketingVersion) ||
          !TryText(values, "currentPackageVersion", out packageVersion) ||
          !UpdateVersion.IsValid(packageVersion) ||
          !TryText(values, "currentFeedVersion", out feedVersionValue) ||
          !UpdateVersion.IsValid(feedVersionValue) ||
          !TryNonNegativeInteger(values, "currentRecoveryEpoch", out recoveryEpoch) ||
          !TryText(values, "manifestUrl", out manifest) || !TryText(values, "catalogUrl", out catalog) ||
          !TryText(values, "packageIdentityName", out identity) || !IsToken(identity, 100) ||
          !TryText(values, "publisher", out publisher) || publisher.Length < 1 ||
          publisher.Length > 512 || ContainsControl(publisher) ||
          !TryText(values, "architecture", out architecture) || (architecture != "x64" && architecture != "arm64") ||
          !TryText(values, "artifactSigningIdentityEku", out artifactSigningIdentityEku) ||
          !IsArtifactSigningProfileEku(artifactSigningIdentityEku) ||
          !UpdateVersion.MarketingMapsToPackage(marketingVersion, packageVersion)) return false;
      Uri manifestUri, catalogUri;
      // Both URLs must pass the public-HTTPS test with their required extensions, carry no query,
      // and share scheme, host and port.
      if (!TryPublicHttps(manifest, ".json", out manifestUri) ||
          !TryPublicHttps(catalog, ".cat", out catalogUri) ||
          !String.IsNullOrEmpty(manifestUri.Query) || !String.IsNullOrEmpty(catalogUri.Query) ||
          !SameOrigin(manifestUri, catalogUri)) return false;
      channel = new UpdateChannel(marketingVersion, packageVersion, feedVersionValue, recoveryEpoch, manifestUri, catalogUri, identity, publisher, architecture, artifactSigningIdentityEku);
      return true;
    } catch (IOException) {
      return false;
    } catch (UnauthorizedAccessException) {
      return false;
    } catch (DecoderFallbackException) {
      return false;
    } catch (ArgumentException) {
      return false;
    } catch (InvalidOperationException) {
      return false;
    }
  }

  /// <summary>
  /// A host with no dot, or a dot only in first position, is rejected, so "localhost" and
  /// ".example" both fail. The extension is matched case-insensitively against the path alone.
  /// </summary>
  internal static Boolean TryPublicHttps(String value, String requiredExtension, out Uri uri) {
    uri = null;
    Uri result;
    if (!Uri.TryCreate(value, UriKind.Absolute, out result) ||
        result.Scheme != Uri.UriSchemeHttps || result.IsLoopback ||
        !String.IsNullOrEmpty(result.UserInfo) || !String.IsNullOrEmpty(result.Fragment) ||
        result.DnsSafeHost.IndexOf('.') < 1 ||
        !result.AbsolutePath.EndsWith(requiredExtension, StringComparison.OrdinalIgnoreCase)) return false;
    uri = result;
    return true;
  }

  internal static Boolean TryText(Dictionary<String, Object> values, String key, out String text) {
    text = null; Object value; if (!values.TryGetValue(key, out value)) return false;
    text = value as String; return text != null;
  }
  static Boolean IsText(Dictionary<String, Object> values, String key, String expected) {
    String value; return TryText(values, key, out value) && String.Equals(value, expected, StringComparison.Ordinal);
  }
  internal static Boolean IsOne(Dictionary<String, Object> values, String key) {
    return IsInteger(values, key, 1L);
  }
  internal static Boolean IsInteger(Dictionary<String, Object> values, String key, Int64 expected) {
    Int64 value; return TryNonNegativeInteger(values, key, out value) && value == expected;
  }
  /// <summary>
  /// The serializer returns JSON integers as Int32 or Int64. Strings, decimals and booleans are
  /// refused, and a negative number returns false.
  /// </summary>
  internal static Boolean TryNonNegativeInteger(Dictionary<String, Object> values, String key, out Int64 result) {
    result = -1L; Object value; if (!values.TryGetValue(key, out value)) return false;
    if (value is Int32) result = (Int32)value;
    else if (value is Int64) result = (Int64)value;
    else return false;
    return result >= 0;
  }
  internal static Boolean TryBoolean(Dictionary<String, Object> values, String key, out Boolean result) {
    result = false; Object value; if (!values.TryGetValue(key, out value) || !(value is Boolean)) return false;
    result = (Boolean)value; return true;
  }
  /// <summary>
  /// Equal counts plus each expected key being present means the dictionary holds no extra keys.
  /// </summary>
  internal static Boolean HasExactKeys(Dictionary<String, Object> values, params String[] expected) {
    if (values.Count != expected.Length) return false;
    foreach (var key in expected) if (!values.ContainsKey(key)) return false;
    return true;
  }
  /// <summary>
  /// Uri gives the scheme's default port when none is written, so an explicit ":443" matches an
  /// omitted port.
  /// </summary>
  internal static Boolean SameOrigin(Uri left, Uri right) {
    return left != null && right != null && left.Scheme == right.Scheme &&
           String.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
           left.Port == right.Port;
  }
  /// <summary>
  /// Char.IsLetterOrDigit also accepts non-ASCII letters and digits, so the token is not limited to
  /// ASCII.
  /// </summary>
  internal static Boolean IsToken(String value, Int32 maximum) {
    if (String.IsNullOrEmpty(value) || value.Length > maximum || value != value.Trim()) return false;
    for (var i = 0; i < value.Length; i++) {
      var c = value[i];
      if (!Char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_') return false;
    }
    return true;
  }
  internal static Boolean ContainsControl(String value) {
    for (var i = 0; i < value.Length; i++) if (Char.IsControl(value[i])) return true;
    return false;
  }

  /// <summary>
  /// The value must begin with the fixed prefix and must not equal the one excluded full value.
  /// Each dot-separated part after the prefix must be a canonical decimal that fits in 64 bits, so
  /// a trailing dot, an empty part or a part like "05" fails, while a suffix like "5.12" passes.
  /// </summary>
  internal static Boolean IsArtifactSigningProfileEku(String value) {
    if (String.IsNullOrEmpty(value) || String.Equals(value, "1.3.6.1.4.1.311.97.1.0", StringComparison.Ordinal) ||
        !value.StartsWith("1.3.6.1.4.1.311.97.", StringComparison.Ordinal)) return false;
    var suffix = value.Substring("1.3.6.1.4.1.311.97.".Length);
    if (suffix.Length == 0) return false;
    foreach (var part in suffix.Split('.')) {
      UInt64 parsed;
      if (part.Length == 0 || (part.Length > 1 && part[0] == '0') ||
          !UInt64.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ||
          part != parsed.ToString(CultureInfo.InvariantCulture)) return false;
    }
    return true;
  }
}
}
