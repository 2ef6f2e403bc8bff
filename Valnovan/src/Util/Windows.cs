using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// Windows API wrappers.  Each member answers on Windows through its API and elsewhere (Mono) from what the
// runtime implements: a missing Windows DLL (DllNotFoundException / EntryPointNotFoundException) is never an error.
public static partial class ValnovanUtil
{
    /// <summary>
    /// Product type of the OS (OSVERSIONINFOEX.wProductType).
    /// </summary>
    public enum WindowsProductType : byte
    {
        VER_NT_WORKSTATION = 1,
        VER_NT_DOMAIN_CONTROLLER = 2,
        VER_NT_SERVER = 3,
    }

    /// <summary>
    /// Product suites of the OS (OSVERSIONINFOEX.wSuiteMask).
    /// </summary>
    [Flags]
    public enum WindowsSuiteMask : ushort
    {
        None = 0,
        SmallBusiness = 0x0001,
        Enterprise = 0x0002,
        BackOffice = 0x0004,
        Communications = 0x0008,
        Terminal = 0x0010,
        SmallBusinessRestricted = 0x0020,
        EmbeddedNT = 0x0040,
        DataCenter = 0x0080,
        SingleUserTS = 0x0100,
        Personal = 0x0200,
        Blade = 0x0400,
        EmbeddedRestricted = 0x0800,
        SecurityAppliance = 0x1000,
        StorageServer = 0x2000,
        ComputeServer = 0x4000,
        HomeServer = 0x8000,
    }

    /// <summary>
    /// The Win32 OSVERSIONINFOEXW structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OSVERSIONINFOEX
    {
        public int dwOSVersionInfoSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public WindowsSuiteMask wSuiteMask;
        public WindowsProductType wProductType;
        public byte wReserved;
    }

    /// <summary>
    /// The OS version with product type and suites (GetVersionEx); without that API, the runtime's
    /// version as a workstation with no suites.
    /// </summary>
    public static OSVERSIONINFOEX GetOsVersion()
    {
        OSVERSIONINFOEX info = new OSVERSIONINFOEX();
        info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
        try
        {
            if (WindowsNativeMethods.GetVersionEx(ref info))
            {
                return info;
            }
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
        {
        }
        Version version = Environment.OSVersion.Version;
        info.dwMajorVersion = version.Major;
        info.dwMinorVersion = version.Minor;
        info.dwBuildNumber = version.Build;
        info.dwPlatformId = (int)Environment.OSVersion.Platform;
        info.szCSDVersion = Environment.OSVersion.ServicePack;
        info.wSuiteMask = WindowsSuiteMask.None;
        info.wProductType = WindowsProductType.VER_NT_WORKSTATION;
        return info;
    }

    /// <summary>
    /// The names of the flags set in a [Flags] enum value, highest first, joined by "|" (e.g. "SingleUserTS|Terminal");
    /// the zero member's name (or "0") when none is set.
    /// </summary>
    public static string GetFlagsDescription(Enum flags)
    {
        ulong value = Convert.ToUInt64(flags);
        List<string> names = new List<string>();
        foreach (Enum member in Enum.GetValues(flags.GetType()).Cast<Enum>().OrderByDescending(m => Convert.ToUInt64(m)))
        {
            ulong bits = Convert.ToUInt64(member);
            if (bits != 0 && (value & bits) == bits)
            {
                names.Add(member.ToString());
                value &= ~bits;
            }
        }
        if (value != 0)
        {
            names.Add(String.Format("0x{0:X}", value));
        }
        return names.Count > 0 ? String.Join("|", names) : (Enum.IsDefined(flags.GetType(), flags) ? flags.ToString() : "0");
    }

    /// <summary>
    /// Version comparison, reachable as <c>ValnovanUtil.VersionExtensions</c>; the extension method itself is
    /// <see cref="ValnovanUtilWindowsExtensions.LessThanEquals_MajorMinor"/>.
    /// </summary>
    public static class VersionExtensions
    {
        /// <summary>
        /// True when <paramref name="version"/> is at most <paramref name="other"/>, comparing major and minor only.
        /// </summary>
        public static bool LessThanEquals_MajorMinor(Version version, Version other)
        {
            return ValnovanUtilWindowsExtensions.LessThanEquals_MajorMinor(version, other);
        }
    }

    /// <summary>
    /// Networking: proxy, TLS protocol flags, System.Net tracing.
    /// </summary>
    public static class Net
    {
        /// <summary>Whether the runtime knows TLS 1.1.</summary>
        public static readonly bool supportsTls11 = Enum.IsDefined(typeof(SecurityProtocolType), SecurityProtocolType.Tls11);
        /// <summary>Whether the runtime knows TLS 1.2.</summary>
        public static readonly bool supportsTls12 = Enum.IsDefined(typeof(SecurityProtocolType), SecurityProtocolType.Tls12);
        /// <summary>The TLS 1.1 flag.</summary>
        public static readonly SecurityProtocolType tls11Flag = SecurityProtocolType.Tls11;
        /// <summary>The TLS 1.2 flag.</summary>
        public static readonly SecurityProtocolType tls12Flag = SecurityProtocolType.Tls12;

        /// <summary>
        /// True when the request would go through a proxy server.
        /// </summary>
        public static bool HasProxyServer(HttpWebRequest request)
        {
            try
            {
                IWebProxy proxy = request.Proxy;
                if (proxy == null || proxy.IsBypassed(request.RequestUri))
                {
                    return false;
                }
                Uri proxyUri = proxy.GetProxy(request.RequestUri);
                return proxyUri != null && proxyUri != request.RequestUri;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The machine's WinHTTP proxy (as set by netsh winhttp set proxy), or null when there is none or no WinHTTP.
        /// </summary>
        public static IWebProxy GetWinhttpProxy()
        {
            WINHTTP_PROXY_INFO info = new WINHTTP_PROXY_INFO();
            try
            {
                if (!WinHttpGetDefaultProxyConfiguration(ref info) || info.dwAccessType != WINHTTP_ACCESS_TYPE_NAMED_PROXY || info.lpszProxy == IntPtr.Zero)
                {
                    return null;
                }
                string[] proxies = Marshal.PtrToStringUni(info.lpszProxy).Split(new[] { ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string server = proxies.FirstOrDefault(p => p.StartsWith("https=", StringComparison.OrdinalIgnoreCase))
                    ?? proxies.FirstOrDefault(p => p.StartsWith("http=", StringComparison.OrdinalIgnoreCase))
                    ?? proxies.FirstOrDefault(p => !p.Contains("="));
                if (server == null)
                {
                    return null;
                }
                WebProxy proxy = new WebProxy(new Uri("http://" + server.Substring(server.IndexOf('=') + 1)));
                string[] bypass = (info.lpszProxyBypass == IntPtr.Zero ? "" : Marshal.PtrToStringUni(info.lpszProxyBypass)).Split(new[] { ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                proxy.BypassProxyOnLocal = bypass.Any(b => b.Equals("<local>", StringComparison.OrdinalIgnoreCase));
                proxy.BypassList = bypass.Where(b => !b.StartsWith("<")).Select(b => Regex.Escape(b).Replace(@"\*", ".*").Replace(@"\?", ".")).ToArray();
                return proxy;
            }
            catch (Exception)
            {
                // no WinHTTP (DllNotFoundException / EntryPointNotFoundException) or an unusable setting: no proxy
                return null;
            }
            finally
            {
                FreeWinHttpString(info.lpszProxy);
                FreeWinHttpString(info.lpszProxyBypass);
            }
        }

        /// <summary>
        /// Writes the System.Net trace sources (System.Net, System.Net.Sockets, ...) at Verbose to the file at <paramref name="path"/>.
        /// Does nothing where the runtime has no such sources.
        /// </summary>
        public static void EnableSystemNetLogging(string path)
        {
            try
            {
                Type logging = typeof(WebRequest).Assembly.GetType("System.Net.Logging", false);
                if (logging == null)
                {
                    return;
                }
                const BindingFlags all = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
                PropertyInfo on = logging.GetProperty("On", all);
                if (on != null)
                {
                    on.GetValue(null, null); // creates the sources from the configuration file
                }
                TextWriterTraceListener listener = new TextWriterTraceListener(path, "ValnovanSystemNet");
                Trace.AutoFlush = true;
                foreach (FieldInfo field in logging.GetFields(all))
                {
                    TraceSource source = typeof(TraceSource).IsAssignableFrom(field.FieldType) ? (TraceSource)field.GetValue(null) : null;
                    if (source != null)
                    {
                        source.Switch.Level = SourceLevels.Verbose;
                        source.Listeners.Add(listener);
                    }
                    else if (field.FieldType == typeof(bool) && field.Name == "s_LoggingEnabled")
                    {
                        field.SetValue(null, true);
                    }
                }
            }
            catch (Exception e)
            {
                ValnovanUtil.Logger.globalLogger.WriteException(e, "enabling System.Net logging");
            }
        }

        static void FreeWinHttpString(IntPtr text)
        {
            if (text != IntPtr.Zero)
            {
                GlobalFree(text);
            }
        }

        const int WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;

        [StructLayout(LayoutKind.Sequential)]
        struct WINHTTP_PROXY_INFO
        {
            public int dwAccessType;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        [DllImport("winhttp.dll", SetLastError = true)]
        static extern bool WinHttpGetDefaultProxyConfiguration(ref WINHTTP_PROXY_INFO proxyInfo);

        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalFree(IntPtr memory);
    }

    /// <summary>
    /// The machine's Active Directory domain.  Where there is no AD API (Mono), the machine is not in a domain.
    /// </summary>
    public static class ActiveDirectory
    {
        /// <summary>
        /// The (NetBIOS) domain the machine is joined to; when not joined, the machine name (the local accounts' domain);
        /// without the API, Environment.UserDomainName.
        /// </summary>
        public static string GetMachineDomain()
        {
            string name;
            int status = GetJoinInformation(out name);
            if (status < 0)
            {
                return Environment.UserDomainName;
            }
            return status == NetSetupDomainName ? name : Environment.MachineName;
        }

        /// <summary>
        /// True when the machine is joined to a domain.
        /// </summary>
        public static bool IsInDomain()
        {
            string name;
            return GetJoinInformation(out name) == NetSetupDomainName;
        }

        /// <summary>
        /// The NetBIOS (flat) name of a domain given by either name; the input when it cannot be translated.
        /// </summary>
        public static string GetDomainName_Netbios(string domainName)
        {
            return TranslateDomainName(domainName, DS_RETURN_FLAT_NAME);
        }

        /// <summary>
        /// The DNS name of a domain given by either name; the input when it cannot be translated.
        /// </summary>
        public static string GetDomainName_Dns(string domainName)
        {
            return TranslateDomainName(domainName, DS_RETURN_DNS_NAME);
        }

        // NETSETUP_JOIN_STATUS, or -1 when the API is absent
        static int GetJoinInformation(out string name)
        {
            name = null;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int status;
                if (NetGetJoinInformation(null, out buffer, out status) != 0)
                {
                    return -1;
                }
                name = Marshal.PtrToStringUni(buffer);
                return status;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return -1;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    NetApiBufferFree(buffer);
                }
            }
        }

        static string TranslateDomainName(string domainName, uint flags)
        {
            if (String.IsNullOrEmpty(domainName))
            {
                return domainName;
            }
            IntPtr buffer = IntPtr.Zero;
            try
            {
                if (DsGetDcName(null, domainName, IntPtr.Zero, null, flags, out buffer) != 0 || buffer == IntPtr.Zero)
                {
                    return domainName;
                }
                DOMAIN_CONTROLLER_INFO info = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(buffer, typeof(DOMAIN_CONTROLLER_INFO));
                return String.IsNullOrEmpty(info.DomainName) ? domainName : info.DomainName;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return domainName;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    NetApiBufferFree(buffer);
                }
            }
        }

        const int NetSetupDomainName = 3;
        const uint DS_RETURN_DNS_NAME = 0x40000000;
        const uint DS_RETURN_FLAT_NAME = 0x80000000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DOMAIN_CONTROLLER_INFO
        {
            public string DomainControllerName;
            public string DomainControllerAddress;
            public uint DomainControllerAddressType;
            public Guid DomainGuid;
            public string DomainName;
            public string DnsForestName;
            public uint Flags;
            public string DcSiteName;
            public string ClientSiteName;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int status);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int DsGetDcName(string computerName, string domainName, IntPtr domainGuid, string siteName, uint flags, out IntPtr domainControllerInfo);

        [DllImport("netapi32.dll")]
        static extern int NetApiBufferFree(IntPtr buffer);
    }

    /// <summary>
    /// Remote Desktop (WTS) session information and notifications.  Without the WTS API (Mono) the session is
    /// the active local one and notifications are not registered.
    /// </summary>
    public static class RemoteDesktop
    {
        /// <summary>The window message carrying a <see cref="WtsConsole"/> code in wParam.</summary>
        public const int WM_WTSSESSION_CHANGE = 0x2B1;

        /// <summary>
        /// WTS_CONNECTSTATE_CLASS, in Win32 order.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        /// <summary>
        /// The wParam codes of <see cref="WM_WTSSESSION_CHANGE"/>.
        /// </summary>
        public enum WtsConsole
        {
            WTS_CONSOLE_CONNECT = 1,
            WTS_CONSOLE_DISCONNECT,
            WTS_REMOTE_CONNECT,
            WTS_REMOTE_DISCONNECT,
            WTS_SESSION_LOGON,
            WTS_SESSION_LOGOFF,
            WTS_SESSION_LOCK,
            WTS_SESSION_UNLOCK,
            WTS_SESSION_REMOTE_CONTROL,
        }

        /// <summary>
        /// True when this process runs in a Remote Desktop session.
        /// </summary>
        public static bool IsRemoteDesktopSession()
        {
            try
            {
                return System.Windows.Forms.SystemInformation.TerminalServerSession;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The IPv4 address of the Remote Desktop client of this session, or null when unknown.
        /// </summary>
        public static IPAddress GetClientConnectionIpAddress()
        {
            byte[] data = QuerySessionInformation(WTSClientAddress);
            // WTS_CLIENT_ADDRESS: DWORD AddressFamily; BYTE Address[20], the IPv4 address in Address[2..5]
            if (data == null || data.Length < 10 || BitConverter.ToInt32(data, 0) != (int)AddressFamily.InterNetwork)
            {
                return null;
            }
            return new IPAddress(new[] { data[6], data[7], data[8], data[9] });
        }

        /// <summary>
        /// The connection state of this session; WTSActive when it cannot be queried.
        /// </summary>
        public static WTS_CONNECTSTATE_CLASS GetCurrentConnectionState()
        {
            byte[] data = QuerySessionInformation(WTSConnectState);
            return (data == null || data.Length < 4) ? WTS_CONNECTSTATE_CLASS.WTSActive : (WTS_CONNECTSTATE_CLASS)BitConverter.ToInt32(data, 0);
        }

        /// <summary>
        /// Registers the form's window for <see cref="WM_WTSSESSION_CHANGE"/> of this session (received by its WndProc).
        /// </summary>
        /// <returns>true when registered.</returns>
        public static bool WTSRegisterCurrentSessionNotification(System.Windows.Forms.Form form)
        {
            return RegisterSessionNotification(form.Handle);
        }

        /// <summary>
        /// Adds <paramref name="hook"/> to the WPF window's messages and registers the window for
        /// <see cref="WM_WTSSESSION_CHANGE"/> of this session.  WPF only: never called on the WinForms path.
        /// </summary>
        /// <returns>true when registered.</returns>
        public static bool WTSRegisterCurrentSessionNotification(System.Windows.Window window, System.Windows.Interop.HwndSourceHook hook)
        {
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
            System.Windows.Interop.HwndSource.FromHwnd(handle).AddHook(hook);
            return RegisterSessionNotification(handle);
        }

        /// <summary>
        /// Undoes a registration; harmless for IntPtr.Zero or an unregistered window.
        /// </summary>
        public static bool WTSUnregisterSessionNotification(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                return WTSUnRegisterSessionNotification(windowHandle);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }

        static bool RegisterSessionNotification(IntPtr windowHandle)
        {
            try
            {
                return WTSRegisterSessionNotification(windowHandle, NOTIFY_FOR_THIS_SESSION);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }

        static byte[] QuerySessionInformation(int infoClass)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int size;
                if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, infoClass, out buffer, out size) || buffer == IntPtr.Zero)
                {
                    return null;
                }
                byte[] data = new byte[size];
                Marshal.Copy(buffer, data, 0, size);
                return data;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    WTSFreeMemory(buffer);
                }
            }
        }

        const int WTS_CURRENT_SESSION = -1;
        const int WTSConnectState = 8;
        const int WTSClientAddress = 14;
        const int NOTIFY_FOR_THIS_SESSION = 0;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSRegisterSessionNotification(IntPtr windowHandle, int flags);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSUnRegisterSessionNotification(IntPtr windowHandle);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr memory);
    }

    /// <summary>
    /// COM registration housekeeping.
    /// </summary>
    public static class COM
    {
        /// <summary>
        /// Removes from HKEY_CLASSES_ROOT\CLSID\{clsid}\InprocServer32 what other versions of the type's assembly
        /// registered (version subkeys, and the Assembly and CodeBase values when they name another version), keeping
        /// this version's; also in the 64-bit view when this is a 32-bit process on a 64-bit OS.  Failures are logged.
        /// </summary>
        public static void RemoveOtherComRegistrationVersions(Type type)
        {
            List<RegistryView> views = new List<RegistryView> { RegistryView.Default };
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                views.Add(RegistryView.Registry64);
            }
            foreach (RegistryView view in views)
            {
                try
                {
                    using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view))
                    {
                        RemoveOtherVersions(classesRoot, type);
                    }
                }
                catch (Exception e)
                {
                    ValnovanUtil.Logger.globalLogger.WriteException(e, "removing other COM registration versions of " + type.FullName);
                }
            }
        }

        static void RemoveOtherVersions(RegistryKey classesRoot, Type type)
        {
            Version thisVersion = type.Assembly.GetName().Version;
            using (RegistryKey inprocServer = classesRoot.OpenSubKey(@"CLSID\" + type.GUID.ToString("B").ToUpperInvariant() + @"\InprocServer32", true))
            {
                if (inprocServer == null)
                {
                    return;
                }
                foreach (string subKeyName in inprocServer.GetSubKeyNames())
                {
                    Version subKeyVersion;
                    if (Version.TryParse(subKeyName, out subKeyVersion) && subKeyVersion != thisVersion)
                    {
                        inprocServer.DeleteSubKeyTree(subKeyName, false);
                    }
                }
                string assembly = inprocServer.GetValue("Assembly") as string;
                if (assembly != null && new AssemblyName(assembly).Version != thisVersion)
                {
                    inprocServer.DeleteValue("Assembly", false);
                    inprocServer.DeleteValue("CodeBase", false);
                }
            }
        }
    }

    static class WindowsNativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool GetVersionEx(ref OSVERSIONINFOEX versionInfo);
    }
}

/// <summary>
/// Extension methods of the utility library (C# wants them in a top-level static class).
/// </summary>
public static class ValnovanUtilWindowsExtensions
{
    /// <summary>
    /// Case-insensitive ordinal equality; either side may be null.
    /// </summary>
    public static bool EqualsNoCase(this string text, string other)
    {
        return String.Equals(text, other, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The local address this machine uses to reach the response's server (read from a connected UDP socket,
    /// which sends nothing); null when it cannot be found.
    /// </summary>
    public static IPAddress GetLocalIpAddress(this HttpWebResponse response)
    {
        try
        {
            Uri server = response.ResponseUri;
            IPAddress remote;
            if (!IPAddress.TryParse(server.DnsSafeHost, out remote))
            {
                IPAddress[] addresses = Dns.GetHostAddresses(server.DnsSafeHost);
                remote = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            }
            if (remote == null)
            {
                return null;
            }
            using (Socket socket = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(remote, server.Port);
                return ((IPEndPoint)socket.LocalEndPoint).Address;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The security protocol of the response's connection, for logging: the highest protocol enabled in
    /// ServicePointManager.SecurityProtocol for HTTPS, SystemDefault otherwise.
    /// </summary>
    public static SecurityProtocolType GetConnectionProtocol(this HttpWebResponse response)
    {
        SecurityProtocolType enabled = ServicePointManager.SecurityProtocol;
        if (response.ResponseUri.Scheme != Uri.UriSchemeHttps)
        {
            return SecurityProtocolType.SystemDefault;
        }
        foreach (SecurityProtocolType protocol in new[] { ValnovanUtil.Net.tls12Flag, ValnovanUtil.Net.tls11Flag, SecurityProtocolType.Tls, SecurityProtocolType.Ssl3 })
        {
            if ((enabled & protocol) == protocol)
            {
                return protocol;
            }
        }
        return enabled;
    }

    /// <summary>
    /// True when <paramref name="version"/> is at most <paramref name="other"/>, comparing major and minor only.
    /// </summary>
    public static bool LessThanEquals_MajorMinor(this Version version, Version other)
    {
        return version.Major < other.Major || (version.Major == other.Major && version.Minor <= other.Minor);
    }
}
