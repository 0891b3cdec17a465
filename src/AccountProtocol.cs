using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>App-owned, no-dependency canonical protocol registration for Windows.</summary>
public static class AccountProtocol {
  /// <summary>
  /// This is the scheme RegisterInstalled passes to Register, and the only scheme for which
  /// Register first writes the ProgId, capabilities and registered-application entries.
  /// </summary>
  public const string ReturnScheme = "drabetro-windows";
  public const string CanonicalEngineScheme = "cds";
  /// <summary>
  /// IsNative reads these three kinds through Query and compares each result against what Register
  /// writes.
  /// </summary>
  const uint CommandKind = 1;        // ASSOCSTR_COMMAND, human-readable target
  const uint ExecutableKind = 2;     // ASSOCSTR_EXECUTABLE, exact associated program
  const uint DdeApplicationKind = 9;
  const uint ResolveNone = 0x1100;
  /// <summary>
  /// Passed to SHChangeNotify after each batch of registry writes below.
  /// </summary>
  const uint ChangeNotifyAssociation = 0x08000000;
  const uint ChangeNotifyFlush = 0x00001000;
  [DllImport("shlwapi.dll", EntryPoint="AssocQueryStringW", ExactSpelling=true, CharSet=CharSet.Unicode)]
  static extern uint AssocQueryStringW(uint flags,uint kind,string association,string extra,StringBuilder output,ref uint length);
  [DllImport("shell32.dll")]
  static extern void SHChangeNotify(uint eventID,uint flags,IntPtr first,IntPtr second);
  const int ApplicationNotPackaged=15700;
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
  static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, StringBuilder packageFullName);
  /// <summary>
  /// A zero-length probe tells the cases apart: a buffer-too-small result means a package identity
  /// exists, the not-packaged code means none, and any other result throws. A missing entry point
  /// becomes PlatformNotSupportedException rather than a guess.
  /// </summary>
  public static bool IsPackaged() {
    try {
      uint length=0;
      // The null buffer makes this a size-only call; the package name itself is never read.
      int result=GetCurrentPackageFullName(ref length,null);
      if(result==122) return true; // ERROR_INSUFFICIENT_BUFFER
      if(IsExplicitNoPackageResult(result)) return false;
      throw new InvalidOperationException("Windows package identity could not be determined ("+result+").");
    } catch(EntryPointNotFoundException ex) { throw new PlatformNotSupportedException("Windows package identity APIs are unavailable; DRABETRO refuses development-mode fallbacks.",ex); }
  }
  public static bool IsExplicitNoPackageResult(int result) { return result == ApplicationNotPackaged; }
  /// <summary>
  /// Two calls: the first, with a null buffer, reports the needed length, and the second fills the
  /// builder. A length of zero or above 32768, or a nonzero result from the second call, gives
  /// null, so callers see null for "absent or unreadable".
  /// </summary>
  public static string Query(string protocol,uint kind) {
    uint length=0;
    AssocQueryStringW(ResolveNone,kind,protocol,"open",null,ref length);
    if(length==0 || length>32768) return null;
    var builder=new StringBuilder((int)length);
    if(AssocQueryStringW(ResolveNone,kind,protocol,"open",builder,ref length)!=0) return null;
    return builder.ToString();
  }
  /// <summary>
  /// True only when all three hold: the associated program equals the executable ignoring case, the
  /// command is exactly the quoted path plus a quoted %1, and there is no DDE application. For
  /// C:\App\DRABETRO.exe the command must read "C:\App\DRABETRO.exe" "%1" with those quotes; extra
  /// arguments fail the check.
  /// </summary>
  public static bool IsNative(string executable,string protocol) {
    string command=Query(protocol,CommandKind),target=Query(protocol,ExecutableKind),dde=Query(protocol,DdeApplicationKind);
    return string.Equals(target,executable,StringComparison.OrdinalIgnoreCase) && string.Equals(command,"\""+executable+"\" \"%1\"",StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(dde);
  }
  public static bool Register(string executable,string protocol,string receiptDirectory) {
    // The protocol must be a lowercase letter followed by at most 80 lowercase letters, digits,
    // '+', '.' or '-', so "drabetro-windows" passes while "Drabetro" or "1abc" throws before
    // anything is written.
    if(String.IsNullOrEmpty(protocol) || !System.Text.RegularExpressions.Regex.IsMatch(protocol,"^[a-z][a-z0-9+.-]{0,80}$")) throw new ArgumentException("Invalid DRABETRO return protocol.");
    // Making the path absolute keeps the written command string and the one IsNative compares
    // identical.
    executable=Path.GetFullPath(executable);
    if(!File.Exists(executable) || !String.Equals(Path.GetExtension(executable),".exe",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("The installed Windows DRABETRO executable is missing.");
    // The gate only serializes Register calls inside this process.
    lock(registrationGate) {
      if(protocol==ReturnScheme) EnsureCandidateRegistered(executable,protocol,ApplicationName,ProgId,CapabilitiesPath);
      // An association that already resolves here is left alone, and no receipt is written.
      if(IsNative(executable,protocol)) return true;
      string root="Software\\Classes\\"+protocol;
      // The two arrays are parallel: entry i names the key and value to snapshot, where "" is the
      // key's default value. The root appears three times for its three values.
      string[] paths=new string[] { root, root, root, root+"\\DefaultIcon", root+"\\shell", root+"\\shell\\open\\command" };
      string[] values=new string[] { "", "URL Protocol", "SharedHostApplication", "", "", "" };
      var snapshots=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
      for(int i=0;i<paths.Length;i++) {
        using(var key=Registry.CurrentUser.OpenSubKey(paths[i])) {
          // Environment names are left unexpanded so the receipt holds the stored data; a missing
          // key or value yields null and "exists" false.
          object value=key==null?null:key.GetValue(values[i],null,RegistryValueOptions.DoNotExpandEnvironmentNames);
          // GetValueKind runs only when a value was read, so the key is non-null there.
          snapshots.Add(new System.Collections.Generic.Dictionary<string, object> { {"path",paths[i]}, {"name",values[i]}, {"exists",value!=null}, {"value",value}, {"kind",value==null?null:key.GetValueKind(values[i]).ToString()} });
        }
      }
      // The receipt is written before any registry change, so a failure creating it throws out of
      // Register with the registry untouched.
      Directory.CreateDirectory(receiptDirectory);
      string receipt=new JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string, object> { {"protocol",protocol}, {"hive","CurrentUser"}, {"view",Environment.Is64BitProcess?"Registry64":"Registry32"}, {"values",snapshots} });
      // CreateNew plus a fresh GUID in the name means an earlier receipt is never overwritten, for
      // example "drabetro-windows-<32 hex>.json".
      using(var stream=new FileStream(Path.Combine(receiptDirectory,protocol+"-"+Guid.NewGuid().ToString("N")+".json"),FileMode.CreateNew))
      using(var writer=new StreamWriter(stream,new UTF8Encoding(false))) writer.Write(receipt);
      using(var key=Registry.CurrentUser.CreateSubKey(root)) {
        key.SetValue("",  "URL:DRABETRO", RegistryValueKind.String);
        key.SetValue("URL Protocol","",RegistryValueKind.String);
        // SharedHostApplication is removed only when it is exactly "!"; any other value stays.
        if(string.Equals(key.GetValue("SharedHostApplication") as string, "!", StringComparison.Ordinal)) key.DeleteValue("SharedHostApplication", false);
      }
      using(var key=Registry.CurrentUser.CreateSubKey(root+"\\DefaultIcon")) key.SetValue("","\""+executable+"\",0");
      using(var key=Registry.CurrentUser.CreateSubKey(root+"\\shell")) key.SetValue("","open");
      using(var key=Registry.CurrentUser.CreateSubKey(root+"\\shell\\open\\command")) key.SetValue("","\""+executable+"\" \"%1\"");
      // The result is re-read through IsNative after the change notice, so false means Windows
      // still resolves the protocol to something other than what was just written.
      SHChangeNotify(ChangeNotifyAssociation,ChangeNotifyFlush,IntPtr.Zero,IntPtr.Zero);
      return IsNative(executable,protocol);
    }
  }
  public static void EnsureCandidateRegistered(string executable,string protocol,string applicationName,string progId,string capabilitiesPath) {
    // The capabilities path must be WindowsCapabilities or Test-<32 lowercase hex>\Capabilities
    // under the fixed branch. The application name is capped at 120 characters and may not hold a
    // backslash or NUL, since it becomes a registry value name.
    if(String.IsNullOrEmpty(protocol) || !System.Text.RegularExpressions.Regex.IsMatch(protocol,"^[a-z][a-z0-9+.-]{0,80}$") || String.IsNullOrEmpty(progId) || !System.Text.RegularExpressions.Regex.IsMatch(progId,"^[A-Za-z][A-Za-z0-9.-]{0,120}$") || String.IsNullOrEmpty(applicationName) || applicationName.Length>120 || applicationName.IndexOfAny(new char[]{'\\','\0'})>=0 || String.IsNullOrEmpty(capabilitiesPath) || !System.Text.RegularExpressions.Regex.IsMatch(capabilitiesPath,@"^Software\\CalreRo\\DRABETRO\\(?:WindowsCapabilities|Test-[a-f0-9]{32}\\Capabilities)$")) throw new ArgumentException("Invalid Windows DRABETRO application registration.");
    executable=Path.GetFullPath(executable);
    if(!File.Exists(executable) || !String.Equals(Path.GetExtension(executable),".exe",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("The installed Windows DRABETRO executable is missing.");
    string root="Software\\Classes\\"+progId;
    using(var key=Registry.CurrentUser.CreateSubKey(root)) { key.SetValue("",applicationName); key.SetValue("URL Protocol",""); }
    using(var key=Registry.CurrentUser.CreateSubKey(root+"\\DefaultIcon")) key.SetValue("","\""+executable+"\",0");
    using(var key=Registry.CurrentUser.CreateSubKey(root+"\\shell")) key.SetValue("","open");
    using(var key=Registry.CurrentUser.CreateSubKey(root+"\\shell\\open\\command")) key.SetValue("","\""+executable+"\" \"%1\"");
    using(var key=Registry.CurrentUser.CreateSubKey(capabilitiesPath)) { key.SetValue("ApplicationName",applicationName); key.SetValue("ApplicationDescription",ApplicationDescription); key.SetValue("ApplicationIcon","\""+executable+"\",0"); }
    // Maps the protocol to the ProgId inside the capabilities key, which the
    // RegisteredApplications entry below points to.
    using(var key=Registry.CurrentUser.CreateSubKey(capabilitiesPath+"\\URLAssociations")) key.SetValue(protocol,progId);
    using(var key=Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")) key.SetValue(applicationName,capabilitiesPath);
    SHChangeNotify(ChangeNotifyAssociation,ChangeNotifyFlush,IntPtr.Zero,IntPtr.Zero);
  }
  /// <summary>
  /// Registration runs first so the settings page can find the app by its escaped ApplicationName;
  /// RegisterInstalled's result is not checked.
  /// </summary>
  public static void OpenSettingsInstalled() { RegisterInstalled(); Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser="+Uri.EscapeDataString(ApplicationName)){UseShellExecute=true}); }
  /// <summary>
  /// Unlike Register, a missing executable returns silently here. Each row holds the extension,
  /// ProgId, description and content type in that order.
  /// </summary>
  public static void RegisterDocumentTypes(string executable) {
    executable=Path.GetFullPath(executable);
    if(!File.Exists(executable)) return;
    string[][] documents=new string[][] {
      new string[] {".cdsproj","CalreRo.DRABETRO.Project","DRABETRO Speaker Design Project","application/vnd.calrero.cds.project+json"},
      new string[] {".cdsdriver","CalreRo.DRABETRO.Driver","DRABETRO Driver Profile","application/vnd.calrero.cds.driver+json"}
    };
    foreach(var d in documents) {
      string key="Software\\Classes\\"+d[1];
      using(RegistryKey reg=Registry.CurrentUser.CreateSubKey(key)) reg.SetValue("",d[2]);
      using(RegistryKey reg=Registry.CurrentUser.CreateSubKey(key+"\\DefaultIcon")) reg.SetValue("","\""+executable+"\",0");
      using(RegistryKey reg=Registry.CurrentUser.CreateSubKey(key+"\\shell")) reg.SetValue("","open");
      using(RegistryKey reg=Registry.CurrentUser.CreateSubKey(key+"\\shell\\open\\command")) reg.SetValue("","\""+executable+"\" \"%1\"");
      using(RegistryKey ext=Registry.CurrentUser.CreateSubKey("Software\\Classes\\"+d[0])) {
        string current=ext.GetValue("") as string;
        // The extension's default is claimed only when empty or already this ProgId, so another
        // program's claim survives; Content Type is overwritten either way.
        if(String.IsNullOrEmpty(current) || current==d[1]) ext.SetValue("",d[1]);
        ext.SetValue("Content Type",d[3]);
      }
      // Adding the ProgId as a zero-length REG_NONE value lists the app under Open with without
      // taking the default.
      using(RegistryKey openWith=Registry.CurrentUser.CreateSubKey("Software\\Classes\\"+d[0]+"\\OpenWithProgids")) openWith.SetValue(d[1],new byte[0],RegistryValueKind.None);
    }
    SHChangeNotify(ChangeNotifyAssociation,ChangeNotifyFlush,IntPtr.Zero,IntPtr.Zero);
  }
  /// <summary>
  /// A packaged process returns true with no registry writes. Document-type failures are swallowed
  /// so they cannot block protocol registration, while Register's exceptions propagate. Receipts go
  /// under LocalApplicationData\DRABETRO\protocol-registration.
  /// </summary>
  public static bool RegisterInstalled() {
    if(IsPackaged()) return true;
    try { RegisterDocumentTypes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DRABETRO.exe")); } catch(Exception) { }
    return Register(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DRABETRO.exe"),ReturnScheme,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DRABETRO","protocol-registration"));
  }

  static readonly object registrationGate = new object();
  public const string ApplicationName="DRABETRO (Windows)";
  public const string ApplicationDescription="Open DRABETRO sign-in links in the Windows app";
  public const string ProgId="CalreRo.DRABETRO.Url.Windows";
  public const string CapabilitiesPath=@"Software\CalreRo\DRABETRO\WindowsCapabilities";
  public const string RoutingError="Windows is not sending DRABETRO sign-in returns to the Windows app. In Windows Settings > Apps > Default apps, choose DRABETRO (Windows) for DRABETRO-WINDOWS links, then retry sign-in.";
  public const string RegistrationError="DRABETRO could not register its Windows sign-in return. Check that Windows has free disk space and that DRABETRO can write to your local application folder, then retry sign-in.";
}
