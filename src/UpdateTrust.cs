/*
 * Checks update artifacts before they are used. It hashes files with SHA-256, reads small files
 * whole, and checks that an APPX/MSIX package's manifest names the expected identity and turns on
 * package integrity. It also checks Authenticode signatures, either embedded in a file or through
 * a catalog that lists the member's hash. Both signature paths copy an info record into unmanaged
 * memory and point a WinTrustData at it. They call WinVerifyTrust with its state kept open, so the
 * signer's leaf certificate can be read and matched against the caller's publisher and profile
 * EKU. They then close that state and free the memory. The Try methods turn bad input and the
 * listed exceptions into false, and the methods that take a stream put its position back.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

internal static class UpdateTrust
{
    /// <summary>
    /// 1048576 bytes (1 MiB) caps both the manifest entry's uncompressed length and the characters
    /// the XmlReader will accept.
    /// </summary>
    private const int MaximumAppxManifestBytes = 1048576;
    /// <summary>
    /// Both URIs are compared as exact strings, both for the root element's namespace and for what
    /// the uap10 prefix maps to.
    /// </summary>
    private const string AppxManifestNamespace = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
    private const string AppxManifestUap10Namespace = "http://schemas.microsoft.com/appx/manifest/uap/windows10/10";
    /// <summary>
    /// The action GUID given to WinVerifyTrust; Verify and CloseTrust both pass this same value, so
    /// the close call matches the verify call.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", EntryPoint="CryptCATAdminAcquireContext2", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr catAdmin, IntPtr subsystem, string hashAlgorithm, IntPtr strongHashPolicy, uint flags);
    /// <summary>
    /// Called twice by TryVerifyMember: first with a null buffer to learn the hash length, then
    /// with a buffer of that length to get the hash.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint="CryptCATAdminCalcHashFromFileHandle2", SetLastError=true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr catAdmin, IntPtr file, ref uint hashBytes, byte[] hash, uint flags);
    [DllImport("wintrust.dll", EntryPoint="CryptCATAdminReleaseContext", SetLastError=true)]
    private static extern bool CryptCATAdminReleaseContext(IntPtr catAdmin, uint flags);
    /// <summary>
    /// Returns 0 on success; any other value is a failure code, and no last-error value is
    /// captured.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint="WinVerifyTrust", ExactSpelling=true, CharSet=CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, [In] ref Guid action, [In, Out] ref WinTrustData data);
    /// <summary>
    /// These three helpers walk from the open state handle to provider data, then to a signer, then
    /// to a certificate in that signer's chain.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint="WTHelperProvDataFromStateData", ExactSpelling=true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);
    [DllImport("wintrust.dll", EntryPoint="WTHelperGetProvSignerFromChain", ExactSpelling=true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr providerData, uint signerIndex, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);
    [DllImport("wintrust.dll", EntryPoint="WTHelperGetProvCertFromChain", ExactSpelling=true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certificateIndex);

    /// <summary>
    /// Standard WinTrust flags: no UI, revocation checked for the whole chain except the root, file
    /// or catalog union choice, and the verify/close state actions.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80;
    private const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";
    /// <summary>
    /// This generic OID must appear on the leaf certificate but is refused as the expected profile
    /// value; profile OIDs share the prefix below.
    /// </summary>
    private const string ArtifactSigningGenericEku = "1.3.6.1.4.1.311.97.1.0";
    private const string ArtifactSigningProfilePrefix = "1.3.6.1.4.1.311.97.";

    /// <summary>
    /// Hashes the whole file from byte 0, wherever the stream stood, and returns 64 lowercase hex
    /// characters; the finally block restores the position even when hashing throws.
    /// </summary>
    internal static string SHA256Stream(FileStream stream)
    {
        // Unlike the Try methods, this one throws on unusable input instead of returning false.
        if (stream == null || !stream.CanRead || !stream.CanSeek) throw new ArgumentException("A readable seekable file is required.");
        long original = stream.Position;
        try
        {
            stream.Position = 0;
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(stream), false);
        }
        finally { stream.Position = original; }
    }

    /// <summary>
    /// Succeeds only for a file of 1 to maximumBytes bytes that is read completely; for example, a
    /// 10-byte file passes with a maximum of 10 and fails with 9.
    /// </summary>
    internal static bool TryReadExactBytes(FileStream stream, int maximumBytes, out byte[] bytes)
    {
        bytes = null;
        if (stream == null || !stream.CanRead || !stream.CanSeek || stream.Length < 1 || stream.Length > maximumBytes) return false;
        long original = stream.Position;
        try
        {
            stream.Position = 0;
            // The cast cannot overflow, because Length was already checked to be no more than the
            // int maximumBytes.
            var value = new byte[(int)stream.Length];
            int offset = 0;
            while (offset < value.Length)
            {
                // Read may return fewer bytes than asked for, so the loop continues until the
                // buffer is full; a zero read means the file ended early, for instance because it
                // shrank.
                int read = stream.Read(value, offset, value.Length - offset);
                if (read == 0) return false;
                offset += read;
            }
            // A further byte after the expected length means the file grew after Length was
            // sampled, so the buffer would not be the whole file.
            if (stream.ReadByte() != -1) return false;
            bytes = value;
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        finally { stream.Position = original; }
    }

    /// <summary>
    /// Accepts a package only if its root-level AppxManifest.xml parses safely, enforces package
    /// integrity, and has identity Name, Publisher, Version and ProcessorArchitecture exactly equal
    /// to the expected values.
    /// </summary>
    internal static bool TryVerifyPackageManifest(FileStream package, string expectedIdentity, string expectedPublisher, string expectedVersion, string expectedArchitecture)
    {
        if (package == null || !package.CanRead || !package.CanSeek
            || String.IsNullOrEmpty(expectedIdentity) || String.IsNullOrEmpty(expectedPublisher)
            || String.IsNullOrEmpty(expectedVersion)
            || (expectedArchitecture != "x64" && expectedArchitecture != "arm64")) return false;
        long original = package.Position;
        try
        {
            package.Position = 0;
            // leaveOpen is true so that disposing the archive does not close the caller's stream;
            // the finally block then restores its position.
            using (var archive = new ZipArchive(package, ZipArchiveMode.Read, true))
            {
                ZipArchiveEntry manifestEntry = null;
                foreach (var candidate in archive.Entries)
                {
                    // Case-insensitive matching catches every casing variant, and the next line
                    // rejects a second match or a non-exact casing, so "appxmanifest.xml" or two
                    // such entries fail; entries in subfolders never match.
                    if (!String.Equals(candidate.FullName, "AppxManifest.xml", StringComparison.OrdinalIgnoreCase)) continue;
                    if (manifestEntry != null || !String.Equals(candidate.FullName, "AppxManifest.xml", StringComparison.Ordinal)) return false;
                    manifestEntry = candidate;
                }
                // Length here is the uncompressed size recorded for the entry, checked before
                // anything is parsed.
                if (manifestEntry == null || manifestEntry.Length < 1 || manifestEntry.Length > MaximumAppxManifestBytes) return false;

                // Prohibiting DTDs and using no resolver stops entity expansion and external
                // fetches; the character cap bounds the memory used even if the recorded size is
                // wrong.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = MaximumAppxManifestBytes
                };
                var document = new XmlDocument { XmlResolver = null };
                using (Stream value = manifestEntry.Open())
                using (var reader = XmlReader.Create(value, settings))
                {
                    document.Load(reader);
                }
                // The root must be Package in the foundation namespace, or the XPath queries below
                // would find nothing meaningful.
                if (document.DocumentElement == null || document.DocumentElement.LocalName != "Package"
                    || document.DocumentElement.NamespaceURI != AppxManifestNamespace) return false;
                var namespaces = new XmlNamespaceManager(document.NameTable);
                namespaces.AddNamespace("f", AppxManifestNamespace);
                namespaces.AddNamespace("uap10", AppxManifestUap10Namespace);
                // Exactly one Identity element is required; none, or a duplicate, rejects the
                // package.
                XmlNodeList identities = document.SelectNodes("/f:Package/f:Identity", namespaces);
                if (identities == null || identities.Count != 1) return false;
                var identity = identities[0] as XmlElement;
                XmlNodeList integrityProperties = document.SelectNodes(
                    "/f:Package/f:Properties/uap10:PackageIntegrity", namespaces);
                XmlNodeList contents = document.SelectNodes(
                    "/f:Package/f:Properties/uap10:PackageIntegrity/uap10:Content", namespaces);
                XmlNodeList deviceFamilies = document.SelectNodes(
                    "/f:Package/f:Dependencies/f:TargetDeviceFamily", namespaces);
                // Zero or several Content or TargetDeviceFamily elements leave these null, which
                // makes integrityEnforced false.
                var content = contents != null && contents.Count == 1 ? contents[0] as XmlElement : null;
                var deviceFamily = deviceFamilies != null && deviceFamilies.Count == 1 ? deviceFamilies[0] as XmlElement : null;
                string ignorableNamespaces = document.DocumentElement.GetAttribute("IgnorableNamespaces");
                // Only spaces separate the listed prefixes, and an absent attribute yields no
                // entries, so uap10 is not considered ignorable.
                string[] ignorableNamespaceValues = ignorableNamespaces.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                bool ignoresOptionalExtension = Array.Exists(ignorableNamespaceValues, delegate(string value) {
                    return String.Equals(value, "uap10", StringComparison.Ordinal);
                });
                Version minimumVersion;
                // Every condition must hold. The root maps uap10 to its namespace and lists it as
                // ignorable, there is one PackageIntegrity with Content Enforcement exactly "on",
                // and MinVersion is at least 10.0.19041.0. "10.0.19041" parses with revision -1
                // and so compares lower and fails.
                bool integrityEnforced = document.DocumentElement.GetNamespaceOfPrefix("uap10")
                    == AppxManifestUap10Namespace
                    && ignoresOptionalExtension && integrityProperties != null && integrityProperties.Count == 1
                    && content != null && deviceFamily != null
                    && String.Equals(content.GetAttribute("Enforcement"), "on", StringComparison.Ordinal)
                    && Version.TryParse(deviceFamily.GetAttribute("MinVersion"), out minimumVersion)
                    && minimumVersion >= new Version(10, 0, 19041, 0);
                // The comparisons are ordinal and case-sensitive, so an architecture written "X64"
                // in the manifest fails even though "x64" was expected.
                return identity != null && integrityEnforced
                    && String.Equals(identity.GetAttribute("Name"), expectedIdentity, StringComparison.Ordinal)
                    && String.Equals(identity.GetAttribute("Publisher"), expectedPublisher, StringComparison.Ordinal)
                    && String.Equals(identity.GetAttribute("Version"), expectedVersion, StringComparison.Ordinal)
                    && String.Equals(identity.GetAttribute("ProcessorArchitecture"), expectedArchitecture, StringComparison.Ordinal);
            }
        }
        catch (ArgumentException) { return false; }
        catch (InvalidDataException) { return false; }
        catch (IOException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (XmlException) { return false; }
        finally { package.Position = original; }
    }

    /// <summary>
    /// Pre-checks size and reparse points on the path, then opens the member with FileShare.Read,
    /// so other processes cannot write to it while the handle is verified.
    /// </summary>
    internal static bool TryVerifyMember(string catalogPath, string memberPath, long maximumMemberBytes, string expectedPublisher, string expectedProfileEku)
    {
        if (!IsPlainFile(memberPath, maximumMemberBytes)) return false;
        try
        {
            using (var member = new FileStream(memberPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                return TryVerifyMember(catalogPath, memberPath, member, maximumMemberBytes, expectedPublisher, expectedProfileEku);
        }
        catch (ArgumentException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Checks that the member's SHA-256 appears in the catalog, that WinTrust accepts the catalog's
    /// signature, and that the catalog signer matches the policy.
    /// </summary>
    internal static bool TryVerifyMember(string catalogPath, string memberPath, FileStream member, long maximumMemberBytes, string expectedPublisher, string expectedProfileEku)
    {
        if (!ValidTrustPolicy(expectedPublisher, expectedProfileEku) || !IsPlainFile(catalogPath, UpdateFeed.MaximumCatalogBytes)
            || member == null || !member.CanRead || member.Length < 1 || member.Length > maximumMemberBytes
            || member.SafeFileHandle.IsInvalid || member.SafeFileHandle.IsClosed) return false;
        IntPtr catAdmin = IntPtr.Zero, catalogPtr = IntPtr.Zero;
        bool structureMarshalled = false;
        var data = new WinTrustData();
        try
        {
            // Asking for SHA256 makes the member hash computed below the SHA-256 form that the
            // catalog is looked up by.
            if (!CryptCATAdminAcquireContext2(out catAdmin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0)
                || catAdmin == IntPtr.Zero) return false;
            IntPtr fileHandle = member.SafeFileHandle.DangerousGetHandle();
            uint hashLength = 0;
            // Any length other than 32 bytes, the SHA-256 size, is rejected on both the sizing
            // call and the filling call.
            if (!CryptCATAdminCalcHashFromFileHandle2(catAdmin, fileHandle, ref hashLength, null, 0) || hashLength != 32) return false;
            var hashBytes = new byte[(int)hashLength];
            if (!CryptCATAdminCalcHashFromFileHandle2(catAdmin, fileHandle, ref hashLength, hashBytes, 0) || hashLength != 32) return false;
            var catalogInformation = new WinTrustCatalogInfo {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustCatalogInfo)),
                pcwszCatalogFilePath = Path.GetFullPath(catalogPath),
                pcwszMemberTag = Hex(hashBytes, true),
                pcwszMemberFilePath = Path.GetFullPath(memberPath),
                hMemberFile = fileHandle, hCatAdmin = catAdmin
            };
            // structureMarshalled is set only after StructureToPtr succeeds, so DestroyStructure
            // later frees marshalled strings only when they exist.
            catalogPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustCatalogInfo)));
            Marshal.StructureToPtr(catalogInformation, catalogPtr, false);
            structureMarshalled = true;
            data = NewTrustData(WTD_CHOICE_CATALOG, catalogPtr);
            // Verify leaves the state handle open, which TrustedSignerMatches needs in order to
            // read the signer certificate.
            if (!Verify(ref data)) return false;
            return TrustedSignerMatches(ref data, expectedPublisher, expectedProfileEku);
        }
        catch (ArgumentException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (CryptographicException) { return false; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
        finally
        {
            // Closing comes first because data still points at catalogPtr, and the catalog info
            // holds catAdmin; CloseTrust does nothing if no state was ever opened.
            CloseTrust(ref data);
            if (catalogPtr != IntPtr.Zero)
            {
                if (structureMarshalled) Marshal.DestroyStructure(catalogPtr, typeof(WinTrustCatalogInfo));
                Marshal.FreeHGlobal(catalogPtr);
            }
            if (catAdmin != IntPtr.Zero) CryptCATAdminReleaseContext(catAdmin, 0);
        }
    }

    /// <summary>
    /// Same pre-checks and open mode as the member overload, but for a signature embedded in the
    /// file itself.
    /// </summary>
    internal static bool TryVerifySignedFile(string path, long maximumBytes, string expectedPublisher, string expectedProfileEku)
    {
        if (!IsPlainFile(path, maximumBytes)) return false;
        try
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return TryVerifySignedFile(path, file, maximumBytes, expectedPublisher, expectedProfileEku);
        }
        catch (ArgumentException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// WinTrust checks the file's embedded signature through its handle and full path, and the leaf
    /// signer must then match the policy.
    /// </summary>
    internal static bool TryVerifySignedFile(string path, FileStream file, long maximumBytes, string expectedPublisher, string expectedProfileEku)
    {
        if (!ValidTrustPolicy(expectedPublisher, expectedProfileEku)
            || file == null || !file.CanRead || file.Length < 1 || file.Length > maximumBytes
            || file.SafeFileHandle.IsInvalid || file.SafeFileHandle.IsClosed) return false;
        IntPtr filePtr = IntPtr.Zero;
        bool structureMarshalled = false;
        var data = new WinTrustData();
        try
        {
            var fileInfo = new WinTrustFileInfo {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                pcwszFilePath = Path.GetFullPath(path),
                hFile = file.SafeFileHandle.DangerousGetHandle()
            };
            filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            Marshal.StructureToPtr(fileInfo, filePtr, false);
            structureMarshalled = true;
            data = NewTrustData(WTD_CHOICE_FILE, filePtr);
            if (!Verify(ref data)) return false;
            return TrustedSignerMatches(ref data, expectedPublisher, expectedProfileEku);
        }
        catch (ArgumentException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (CryptographicException) { return false; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
        finally
        {
            // Close before freeing filePtr, since data's pInfoStruct still points at it.
            CloseTrust(ref data);
            if (filePtr != IntPtr.Zero)
            {
                if (structureMarshalled) Marshal.DestroyStructure(filePtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(filePtr);
            }
        }
    }

    /// <summary>
    /// Reads only the first two fields of the provider certificate record: its size and the
    /// certificate context pointer.
    /// </summary>
    private struct CryptProviderCertHeader { internal uint cbStruct; internal IntPtr pCert; }

    /// <summary>
    /// Builds a silent verify request that checks revocation along the chain but not the root, with
    /// dwStateAction set to verify so the state handle stays open afterwards.
    /// </summary>
    private static WinTrustData NewTrustData(uint choice, IntPtr information)
    {
        return new WinTrustData {
            cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN, dwUnionChoice = choice,
            pInfoStruct = information, dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
        };
    }
    /// <summary>
    /// Only a result of exactly 0 counts as trusted; every nonzero code fails.
    /// </summary>
    private static bool Verify(ref WinTrustData trust)
    {
        Guid action = GenericVerifyV2;
        return WinVerifyTrust(IntPtr.Zero, ref action, ref trust) == 0;
    }
    private static void CloseTrust(ref WinTrustData trust)
    {
        // A default WinTrustData, left as it is when an exception came before NewTrustData, has no
        // state handle, so there is nothing to close.
        if (trust.hWVTStateData == IntPtr.Zero) return;
        trust.dwStateAction = WTD_STATEACTION_CLOSE;
        Guid action = GenericVerifyV2;
        WinVerifyTrust(IntPtr.Zero, ref action, ref trust);
    }

    private static bool TrustedSignerMatches(ref WinTrustData trust, string expectedPublisher, string expectedProfileEku)
    {
        // WinTrust itself validated the issuer chain. Here we additionally
        // bind the subject name and EKU to the signer's leaf certificate.
        if (trust.hWVTStateData == IntPtr.Zero) return false;
        // Index 0 at each step picks the first signer, which is not a countersigner, and that
        // signer's leaf certificate.
        IntPtr provider = WTHelperProvDataFromStateData(trust.hWVTStateData);
        if (provider == IntPtr.Zero) return false;
        IntPtr signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        if (signer == IntPtr.Zero) return false;
        IntPtr certificatePointer = WTHelperGetProvCertFromChain(signer, 0);
        if (certificatePointer == IntPtr.Zero) return false;
        var certificateInformation = (CryptProviderCertHeader)Marshal.PtrToStructure(certificatePointer, typeof(CryptProviderCertHeader));
        if (certificateInformation.pCert == IntPtr.Zero) return false;
        // Subject is the full distinguished-name string, which must equal expectedPublisher
        // character for character, including the order of its parts.
        using (var leaf = new X509Certificate2(certificateInformation.pCert))
        {
            return String.Equals(leaf.Subject, expectedPublisher, StringComparison.Ordinal)
                && PermitsCodeSigning(leaf, expectedProfileEku);
        }
    }

    /// <summary>
    /// Rejects a non-positive limit, a missing path, a directory (Exists is false), an empty or
    /// oversized file, and any reparse point such as a symbolic link.
    /// </summary>
    private static bool IsPlainFile(string path, long maximumBytes)
    {
        try
        {
            var info = new FileInfo(path);
            return maximumBytes > 0 && info.Exists && info.Length > 0 && info.Length <= maximumBytes
                && (info.Attributes & FileAttributes.ReparsePoint) == 0;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The publisher may have up to 512 characters, and the profile EKU must be the prefix followed
    /// by dotted decimal arcs other than the generic OID. For example, prefix + "5.1" passes, while
    /// prefix + "05", prefix + "5..1" or prefix + "1.0" fail.
    /// </summary>
    private static bool ValidTrustPolicy(string publisher, string profileEku)
    {
        if (String.IsNullOrEmpty(publisher) || publisher.Length > 512 || String.IsNullOrEmpty(profileEku)
            || String.Equals(profileEku, ArtifactSigningGenericEku, StringComparison.Ordinal)
            || !profileEku.StartsWith(ArtifactSigningProfilePrefix, StringComparison.Ordinal)) return false;
        string suffix = profileEku.Substring(ArtifactSigningProfilePrefix.Length);
        if (suffix.Length == 0) return false;
        foreach (string part in suffix.Split('.'))
        {
            ulong value;
            // Each arc must be non-empty, have no leading zero, parse as an unsigned 64-bit value
            // and print back to the same text.
            if (part.Length == 0 || (part.Length > 1 && part[0] == '0') || !UInt64.TryParse(part,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out value) || !String.Equals(part, value.ToString(
                System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)) return false;
        }
        return true;
    }
    private static bool PermitsCodeSigning(X509Certificate2 certificate, string expectedProfileEku)
    {
        bool ordinaryCodeEku = false;
        bool anyProfileEku = false;
        int profileEkuCount = 0, exactProfileEkuCount = 0;
        foreach (X509Extension extension in certificate.Extensions)
        {
            if (extension.Oid == null || extension.Oid.Value != "2.5.29.37") continue;
            // An extension not already typed as enhanced key usage is rebuilt from its raw data so
            // its OIDs can be listed.
            var usage = extension as X509EnhancedKeyUsageExtension ?? new
                X509EnhancedKeyUsageExtension(extension, extension.Critical);
            foreach (Oid value in usage.EnhancedKeyUsages)
            {
                if (String.Equals(value.Value, CodeSigningEku, StringComparison.Ordinal))
                    ordinaryCodeEku = true;
                // The generic OID also starts with the prefix, so the else keeps it out of the
                // profile count.
                if (String.Equals(value.Value, ArtifactSigningGenericEku, StringComparison.Ordinal))
                    anyProfileEku = true;
                else if (value.Value != null && value.Value.StartsWith(
                    ArtifactSigningProfilePrefix, StringComparison.Ordinal))
                {
                    ++profileEkuCount;
                    if (String.Equals(value.Value, expectedProfileEku, StringComparison.Ordinal))
                        ++exactProfileEkuCount;
                }
            }
        }
        // For example, a leaf with code signing, the generic OID and prefix + "5.1" passes for
        // expected prefix + "5.1"; adding prefix + "6.2" makes profileEkuCount 2 and fails.
        return ordinaryCodeEku && anyProfileEku && profileEkuCount == 1
            && exactProfileEkuCount == 1;
    }
    private static string Hex(byte[] bytes, bool upper)
    {
        // Two hex digits per byte with the dashes removed, so 32 bytes give 64 characters in the
        // requested case.
        string text = BitConverter.ToString(bytes).Replace("-", "");
        return upper ? text.ToUpperInvariant() : text.ToLowerInvariant();
    }
    /// <summary>
    /// Mirrors the native catalog info layout field for field; the order must not change, and
    /// fields left unset are marshalled as zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct WinTrustCatalogInfo
    {
        internal uint cbStruct, dwCatalogVersion;
        [MarshalAs(UnmanagedType.LPWStr)] internal string pcwszCatalogFilePath;
        [MarshalAs(UnmanagedType.LPWStr)] internal string pcwszMemberTag;
        [MarshalAs(UnmanagedType.LPWStr)] internal string pcwszMemberFilePath;
        internal IntPtr hMemberFile, pbCalculatedFileHash;
        internal uint cbCalculatedFileHash;
        internal IntPtr pcCatalogContext, hCatAdmin;
    }
    /// <summary>
    /// Mirrors the native WinTrust data layout; hWVTStateData is written by the verify call and
    /// read back for the signer lookup and the close call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct WinTrustData
    {
        internal uint cbStruct;
        internal IntPtr pPolicyCallbackData, pSIPClientData;
        internal uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        internal IntPtr pInfoStruct;
        internal uint dwStateAction;
        internal IntPtr hWVTStateData;
        [MarshalAs(UnmanagedType.LPWStr)] internal string pwszURLReference;
        internal uint dwProvFlags, dwUIContext;
        internal IntPtr pSignatureSettings;
    }
    /// <summary>
    /// Mirrors the native file info layout; pgKnownSubject is left zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        internal uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] internal string pcwszFilePath;
        internal IntPtr hFile, pgKnownSubject;
    }
}
