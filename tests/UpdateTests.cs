/*
 * Covers the update path: loading the channel file, checking a release manifest against that
 * channel, comparing versions, checking disk space, downloading a package with resume over a
 * loopback HttpListener, checking the manifest inside the package zip, throttling the daily check,
 * and the banner flow from offer to failed verification and dismissal. Channel and Manifest build
 * valid baselines as dictionaries, and each refusal case overrides a few keys so that one rule
 * breaks. The download tests serve a fixed 300000-byte package and record every Range header, so
 * the sequence of requests can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DRABETRO.Runtime;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// The channel, catalog and default package URLs all sit under this https origin. Rows that
    /// move a URL to http or to another host are refused. A .invalid host never resolves, which is
    /// what the check test relies on.
    /// </summary>
    private const string Origin = "https://updates.drabetro.invalid/windows/";
    private const string Publisher = "CN=CalreRo, O=CalreRo, C=DE";
    /// <summary>
    /// Fills packageSHA256 and is embedded in the default package file name.
    /// </summary>
    private static readonly string Sha = new string('a', 64);

    private static Dictionary<string, object> Channel()
    {
        return new Dictionary<string, object> {
            { "schema", 3 }, { "platform", "windows" }, { "channel", "direct-authenticated-package" },
            { "currentMarketingVersion", "2.5.1" }, { "currentPackageVersion", "3.5.1.0" }, { "currentFeedVersion", "7" },
            { "currentRecoveryEpoch", 0 }, { "manifestUrl", Origin + "channel.json" }, { "catalogUrl", Origin + "channel.cat" },
            { "packageIdentityName", "CalreRo.DRABETRO" }, { "publisher", Publisher }, { "architecture", "x64" },
            { "artifactSigningIdentityEku", "1.3.6.1.4.1.311.97.123" } };
    }

    /// <summary>
    /// TryLoad reads the folder, so the values are first written under the file name it looks for.
    /// </summary>
    private static bool TryLoad(Dictionary<string, object> values, string folder, out UpdateChannel channel)
    {
        File.WriteAllText(Path.Combine(folder, "drabetro-update-channel.json"), new JavaScriptSerializer().Serialize(values));
        return UpdateChannel.TryLoad(folder, out channel);
    }

    /// <summary>
    /// The folder is deleted when this returns; callers use only the loaded object.
    /// </summary>
    private static UpdateChannel LoadedChannel()
    {
        using (var folders = new TempFolders())
        {
            UpdateChannel channel;
            Assert.True(TryLoad(Channel(), folders.Root, out channel));
            return channel;
        }
    }

    /// <summary>
    /// Row one keeps the baseline, which loads with the catalog URI under Origin. Each other row
    /// changes one key (an unknown extra key, an http manifest URL, a catalog on another host, a
    /// different current package version), and the file is refused.
    /// </summary>
    [Theory]
    [InlineData(null, null, true)]
    [InlineData("extra", "value", false)]
    [InlineData("manifestUrl", "http://updates.drabetro.invalid/windows/channel.json", false)]
    [InlineData("catalogUrl", "https://cdn.drabetro.invalid/windows/channel.cat", false)]
    [InlineData("currentPackageVersion", "2.5.1.0", false)]
    public void ChannelFileLoadsOnlyWhenEveryRuleHolds(string key, string value, bool loads)
    {
        using (var folders = new TempFolders())
        {
            var values = Channel();
            if (key != null) values[key] = value;
            UpdateChannel channel;
            Assert.Equal(loads, TryLoad(values, folders.Root, out channel));
            if (loads) Assert.Equal(new Uri(Origin + "channel.cat"), channel.CatalogUri);
        }
    }

    /// <summary>
    /// Changes are name/value pairs applied over the baseline. The baseline was released a day ago
    /// and expires in 30 days, counted from the current time.
    /// </summary>
    private static string Manifest(params object[] changes)
    {
        var now = DateTimeOffset.UtcNow;
        var values = new Dictionary<string, object> {
            { "schema", 3 }, { "platform", "windows" }, { "channel", "direct-authenticated-package" },
            { "marketingVersion", "2.6.0" }, { "packageVersion", "3.6.0.0" }, { "feedVersion", "8" },
            { "previousPackageVersion", "3.5.1.0" }, { "previousFeedVersion", "7" }, { "previousRecoveryEpoch", 0 },
            { "priorVerifiedReportSHA256", new string('b', 64) }, { "genesisRelease", false },
            { "packageIdentityName", "CalreRo.DRABETRO" }, { "publisher", Publisher }, { "architecture", "x64" },
            { "artifactSigningIdentityEku", "1.3.6.1.4.1.311.97.123" }, { "sourceRevision", new string('c', 40) },
            { "packageUri", null }, { "packageSHA256", Sha }, { "packageBytes", 1234 }, { "recoveryRelease", false },
            { "recoveryFromPackageVersion", null }, { "recoveryEpoch", 0 }, { "releasedAtUTC", now.AddDays(-1).ToString("o") },
            { "expiresAtUTC", now.AddDays(30).ToString("o") }, { "notes", "Faster crossover solver." } };
        for (int i = 0; i < changes.Length; i += 2) values[(string)changes[i]] = changes[i + 1];
        if (values["packageUri"] == null)
            values["packageUri"] = Origin + "DRABETRO-" + values["packageVersion"] + "-x64-" + Sha + ".msix";
        return new JavaScriptSerializer().Serialize(values);
    }

    [Fact]
    public void ValidManifestGivesTheOffersValues()
    {
        // Parse checks the manifest against the channel at the given time and returns the offer's
        // values.
        var manifest = UpdateFeed.Parse(LoadedChannel(), Manifest(), DateTimeOffset.UtcNow);
        Assert.Equal("2.6.0", manifest.MarketingVersion);
        Assert.Equal("3.6.0.0", manifest.PackageVersion);
        Assert.Equal(new Uri(Origin + "DRABETRO-3.6.0.0-x64-" + Sha + ".msix"), manifest.PackageUri);
        Assert.Equal(Sha, manifest.PackageSHA256);
        Assert.Equal(1234, manifest.PackageBytes);
        Assert.Equal("Faster crossover solver.", manifest.Notes);
        var recovery = UpdateFeed.Parse(LoadedChannel(), Manifest("recoveryRelease", true, "recoveryFromPackageVersion", "3.5.1.0", "recoveryEpoch", 1), DateTimeOffset.UtcNow);
        Assert.True(recovery.RecoveryRelease);
    }

    /// <summary>
    /// One baseline break per row: a previous version other than the channel's, no version step,
    /// expired a minute ago, expiring 366 days out, a package on another host, an arm64 file name,
    /// recovery that keeps epoch 0, a recovery source without the recovery flag, and a genesis
    /// release.
    /// </summary>
    public static IEnumerable<object[]> RefusedManifests()
    {
        var now = DateTimeOffset.UtcNow;
        yield return new object[] { new object[] { "previousPackageVersion", "3.5.0.0" } };
        yield return new object[] { new object[] { "marketingVersion", "2.5.1", "packageVersion", "3.5.1.0" } };
        yield return new object[] { new object[] { "releasedAtUTC", now.AddDays(-30).ToString("o"), "expiresAtUTC", now.AddMinutes(-1).ToString("o") } };
        yield return new object[] { new object[] { "expiresAtUTC", now.AddDays(366).ToString("o") } };
        yield return new object[] { new object[] { "packageUri", "https://cdn.drabetro.invalid/windows/DRABETRO-3.6.0.0-x64-" + Sha + ".msix" } };
        yield return new object[] { new object[] { "packageUri", Origin + "DRABETRO-3.6.0.0-arm64-" + Sha + ".msix" } };
        yield return new object[] { new object[] { "recoveryRelease", true, "recoveryFromPackageVersion", "3.5.1.0" } };
        yield return new object[] { new object[] { "recoveryFromPackageVersion", "3.5.1.0" } };
        yield return new object[] { new object[] { "genesisRelease", true } };
    }

    [Theory]
    [MemberData(nameof(RefusedManifests))]
    public void ManifestBreakingARuleIsRefused(object[] changes)
    {
        // A refused manifest gives null rather than an exception.
        Assert.Null(UpdateFeed.Parse(LoadedChannel(), Manifest(changes), DateTimeOffset.UtcNow));
    }

    [Theory]
    [InlineData("3.10.0.0", "3.9", 1)]
    [InlineData("3.5", "3.5.0.0", 0)]
    [InlineData("01.2", "1.2", null)]
    [InlineData("70000", "1", null)]
    [InlineData("1.2.3.4.5", "1", null)]
    public void VersionsCompareByNumberAndHaveOneSpelling(string left, string right, int? comparison)
    {
        int result;
        Assert.Equal(comparison != null, UpdateVersion.TryCompare(left, right, out result));
        if (comparison != null) Assert.Equal(comparison, result);
    }

    [Fact]
    public void PackageTooLargeForTheDriveIsRefusedWithTheSpaceItNeeds()
    {
        string message;
        // One byte fits on the temp drive, but 10^15 bytes does not. The message then gives the
        // needed and the free size in GB and names drive "/".
        Assert.True(UpdateFeed.HasRoomForPackage(Path.Combine(Path.GetTempPath(), "none.partial"), 1, out message));
        Assert.False(UpdateFeed.HasRoomForPackage(Path.Combine(Path.GetTempPath(), "none.partial"), 1000000000000000, out message));
        Assert.Matches("^This update needs about 22000\\d\\d GB of free space on drive / to download and install, but only \\d+ GB is free", message);
    }

    /// <summary>
    /// A loopback HTTP server that answers each request with handler and keeps each request's Range header.
    /// </summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        internal readonly List<string> Ranges = new List<string>();
        internal Uri Uri;

        internal Server(Action<HttpListenerContext, string> handler)
        {
            // Binding port 0 lets the OS choose a free port. It is released at once so the
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Uri = new Uri("http://127.0.0.1:" + port + "/DRABETRO.msix");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // When Dispose closes the listener, GetContext throws, and the catch ends
                        // this background loop.
                        var context = listener.GetContext();
                        string range = context.Request.Headers["Range"];
                        // Locked because the list is written here and read from the test thread.
                        lock (Ranges) Ranges.Add(range);
                        handler(context, range);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Content-Length is set to the bytes left after from, before the body is written.
        /// </summary>
        internal static void Send(HttpListenerContext context, byte[] bytes, int from)
        {
            context.Response.ContentLength64 = bytes.Length - from;
            context.Response.OutputStream.Write(bytes, from, bytes.Length - from);
        }

        public void Dispose() { listener.Close(); }
    }

    /// <summary>
    /// The bytes are deterministic (i * 7 truncated to a byte). Their hash is written as lowercase
    /// hex without dashes, to match the form the downloader is given.
    /// </summary>
    private static readonly byte[] Package = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
    private static readonly string PackageSha = BitConverter.ToString(SHA256.Create().ComputeHash(Package)).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Downloads to package.msix via package.partial in the temp root, with the expected length and
    /// hash, and blocks until done.
    /// </summary>
    private static bool Download(Server server, TempFolders folders, string sha)
    {
        return UpdateFeed.DownloadPackageAsync(server.Uri, Path.Combine(folders.Root, "package.msix"), Path.Combine(folders.Root, "package.partial"),
            Package.Length, sha, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Without a Range header it sends the whole package. "bytes=1000-" gives a 206 with "bytes
    /// 1000-299999/300000" and the last 299000 bytes.
    /// </summary>
    private static void Serve(HttpListenerContext context, string range)
    {
        if (range == null) Server.Send(context, Package, 0);
        else
        {
            // Parses only the open-ended "bytes=N-" form.
            int from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
            context.Response.StatusCode = 206;
            context.Response.Headers["Content-Range"] = "bytes " + from + "-" + (Package.Length - 1) + "/" + Package.Length;
            Server.Send(context, Package, from);
        }
    }

    /// <summary>
    /// With no partial file there is one request without Range. A 1000-byte partial file leads to
    /// one "bytes=1000-" request. Either way the full file lands and the partial file is gone.
    /// </summary>
    [Theory]
    [InlineData(0, new string[] { null })]
    [InlineData(1000, new[] { "bytes=1000-" })]
    public void DownloadLandsTheWholePackageAndResumesAPartialOne(int partial, string[] ranges)
    {
        using (var folders = new TempFolders())
        using (var server = new Server(Serve))
        {
            if (partial > 0) File.WriteAllBytes(Path.Combine(folders.Root, "package.partial"), Package.Take(partial).ToArray());
            Assert.True(Download(server, folders, PackageSha));
            Assert.Equal(Package, File.ReadAllBytes(Path.Combine(folders.Root, "package.msix")));
            Assert.False(File.Exists(Path.Combine(folders.Root, "package.partial")));
            Assert.Equal(ranges, server.Ranges);
        }
    }

    [Fact]
    public void RangeNotSatisfiableStartsTheDownloadOver()
    {
        using (var folders = new TempFolders())
        using (var server = new Server((context, range) => { if (range != null) context.Response.StatusCode = 416; else Serve(context, range); }))
        {
            File.WriteAllBytes(Path.Combine(folders.Root, "package.partial"), Package.Take(1000).ToArray());
            Assert.True(Download(server, folders, PackageSha));
            Assert.Equal(new[] { "bytes=1000-", null }, server.Ranges);
            Assert.Equal(Package, File.ReadAllBytes(Path.Combine(folders.Root, "package.msix")));
        }
    }

    [Fact]
    public void HashMismatchLeavesNoFileAndNotFoundEndsAtOnce()
    {
        using (var folders = new TempFolders())
        using (var server = new Server(Serve))
        {
            // A wrong hash gives false and leaves neither the partial file nor the final file.
            Assert.False(Download(server, folders, new string('0', 64)));
            Assert.Empty(Directory.GetFiles(folders.Root));
        }
        using (var folders = new TempFolders())
        using (var server = new Server((context, range) => context.Response.StatusCode = 404))
        {
            // A 404 throws after one request, with no retry.
            Assert.Throws<WebException>(() => Download(server, folders, PackageSha));
            Assert.Single(server.Ranges);
        }
    }

    /// <summary>
    /// Writes a package zip whose manifest sets MinVersion and the integrity Enforcement. lookAlike
    /// adds a second entry whose name differs only in letter case.
    /// </summary>
    private static string AppxPackage(TempFolders folders, string minVersion, string enforcement, bool lookAlike)
    {
        var path = Path.Combine(folders.Root, "package.msix");
        using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            foreach (var name in lookAlike ? new[] { "AppxManifest.xml", "appxmanifest.xml" } : new[] { "AppxManifest.xml" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write("<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\" "
                        + "xmlns:uap10=\"http://schemas.microsoft.com/appx/manifest/uap/windows10/10\" IgnorableNamespaces=\"uap10\">"
                        + "<Identity Name=\"CalreRo.DRABETRO\" Publisher=\"" + Publisher + "\" Version=\"3.6.0.0\" ProcessorArchitecture=\"x64\"/>"
                        + "<Properties><uap10:PackageIntegrity><uap10:Content Enforcement=\"" + enforcement + "\"/></uap10:PackageIntegrity></Properties>"
                        + "<Dependencies><TargetDeviceFamily Name=\"Windows.Desktop\" MinVersion=\"" + minVersion + "\"/></Dependencies></Package>");
        return path;
    }

    /// <summary>
    /// Only the first row passes. A case-only duplicate manifest, MinVersion 10.0.18362.0, and
    /// Enforcement "off" are each refused, the last even with a newer MinVersion.
    /// </summary>
    [Theory]
    [InlineData("10.0.19041.0", "on", false, true)]
    [InlineData("10.0.19041.0", "on", true, false)]
    [InlineData("10.0.18362.0", "on", false, false)]
    [InlineData("10.0.22000.0", "off", false, false)]
    public void PackageManifestMustBeOneEnforcedAppxManifest(string minVersion, string enforcement, bool lookAlike, bool valid)
    {
        using (var folders = new TempFolders())
        using (var package = File.OpenRead(AppxPackage(folders, minVersion, enforcement, lookAlike)))
            Assert.Equal(valid, UpdateTrust.TryVerifyPackageManifest(package, "CalreRo.DRABETRO", Publisher, "3.6.0.0", "x64"));
    }

    [Fact]
    public void CheckStampsBeforeItsRequestAndIsNotRepeatedWithinADay()
    {
        using (var folders = new TempFolders())
        {
            UpdateChannel channel;
            // The channel file is written into folders.Root, which is passed to the controller as
            // its first folder.
            Assert.True(TryLoad(Channel(), folders.Root, out channel));
            var log = new List<string>();
            using (var updates = new UpdateCheckController(folders.Root, folders.Local, log.Add))
                Assert.Null(updates.CheckAsync().GetAwaiter().GetResult());
            // The stamp exists although the request failed, so it is written before the request.
            Assert.True(File.Exists(Path.Combine(folders.Local, "Update", "last-check-utc.txt")));
            Assert.Equal(new[] { "update notification unavailable: NameResolutionFailure" }, log);
            // A second controller within the same day makes no request, so the log stays at one
            // line.
            using (var updates = new UpdateCheckController(folders.Root, folders.Local, log.Add))
                Assert.Null(updates.CheckAsync().GetAwaiter().GetResult());
            Assert.Single(log);
        }
    }

    [Fact]
    public void DownloadAndInstallFromTheBannerDownloadsThenRefusesAnUnverifiedPackage()
    {
        using (var folders = new TempFolders())
        using (var server = new Server(Serve))
        {
            // The catalog sits in the offer folder, and the lease taken on it is handed to the
            // offer.
            var catalog = folders.File("Update/Authenticated/offer-1/channel.cat", "catalog");
            ImmutableFileLease lease;
            Assert.True(ImmutableFileLease.TryAcquire(catalog, out lease));
            var offer = new UpdateOffer("2.6.0", "Faster crossover solver.", "3.6.0.0", lease, Path.GetDirectoryName(catalog), server.Uri,
                PackageSha, Package.Length, "CalreRo.DRABETRO", Publisher, "x64", "1.3.6.1.4.1.311.97.123", DateTimeOffset.UtcNow.AddDays(1), false);
            Ui.WithWindow(async (window, posted) =>
            {
                var banner = (UpdateBanner)window.Controls["DRABETROUpdateBanner"];
                // The labels, the button and the glyphs all live in the banner's first child
                // control.
                var row = banner.Controls[0].Controls;
                banner.ShowOffer(offer);
                Assert.True(banner.Visible);
                Assert.Equal(new[] { "DRABETRO 2.6.0 is available.", "Faster crossover solver." }, row.OfType<Label>().Select(label => label.Text));
                UpdateOffer handed = null;
                banner.DownloadRequested += (sender, e) => handed = e.Offer;
                string failure = null;
                // The error form is closed as soon as it appears, and its title is kept as the
                // sign that it showed.
                Ui.WhenFormOpens(form => form.Text == "DRABETRO update", form => { failure = form.Text; form.Close(); });
                // The single button raises DownloadRequested with the same offer object and hides
                // the banner.
                row.OfType<Button>().Single().PerformClick();
                Assert.Same(offer, handed);
                Assert.False(banner.Visible);
                // WinTrust is missing here, so the downloaded package fails verification.
                await Ui.Until(() => failure != null && banner.Visible);
                // One download request was made, and no verified package was left in the offer
                // folder.
                Assert.Single(server.Ranges);
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(catalog), "authenticated-update.msix")));

                // OnClick is protected, so it is invoked through reflection on the last glyph.
                // This dismisses the offer: the banner hides, the offer is no longer fresh and its
                // folder is deleted.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(row.OfType<UpdateGlyph>().Last(), new object[] { EventArgs.Empty });
                Assert.False(banner.Visible);
                Assert.False(offer.IsFresh(DateTimeOffset.UtcNow));
                Assert.False(Directory.Exists(Path.GetDirectoryName(catalog)));
            });
        }
    }
}
