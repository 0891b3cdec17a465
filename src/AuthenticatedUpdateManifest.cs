/*
 * Holds the fields of one update release as read-only values, set once by the constructor and
 * never changed afterwards because every setter is private.
 */
using System;

internal sealed class AuthenticatedUpdateManifest
{
    internal string MarketingVersion { get; private set; }
    internal string PackageVersion { get; private set; }
    internal string FeedVersion { get; private set; }
    internal Uri PackageUri { get; private set; }
    internal string PackageSHA256 { get; private set; }
    internal long PackageBytes { get; private set; }
    internal bool RecoveryRelease { get; private set; }
    internal long RecoveryEpoch { get; private set; }
    internal DateTimeOffset ExpiresAtUTC { get; private set; }
    internal string Notes { get; private set; }

    /// <summary>
    /// Copies each argument as given, with no checks, so null strings or a null Uri are stored as
    /// they are; the packageHash argument becomes PackageSHA256.
    /// </summary>
    internal AuthenticatedUpdateManifest(string marketingVersion, string packageVersion,
        string feedVersion, Uri packageUri, string packageHash, long packageBytes,
        bool recoveryRelease, long recoveryEpoch, DateTimeOffset expiresAtUTC, string notes)
    {
        MarketingVersion = marketingVersion;
        PackageVersion = packageVersion;
        FeedVersion = feedVersion;
        PackageUri = packageUri;
        PackageSHA256 = packageHash;
        PackageBytes = packageBytes;
        RecoveryRelease = recoveryRelease;
        RecoveryEpoch = recoveryEpoch;
        ExpiresAtUTC = expiresAtUTC;
        Notes = notes;
    }
}
