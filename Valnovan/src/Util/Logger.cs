using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Valnovan;

namespace Valnovan
{
    /// <summary>
    /// Verbosity of a log message and of a logger.  Lower values are more verbose: a message is written
    /// when its level is at least the logger's level, so <c>LogLevel &lt;= LogLevel.Debug</c> means "everything".
    /// </summary>
    public enum LogLevel
    {
        Always = 60,
        Normal = 50,
        Warning = 40,
        Information = 30,
        INFO = Information,
        Verbose = 20,
        VERYVERBOSE = 10,
        Debug = 0,
        DEBUG = Debug,
    }
}

public static partial class ValnovanUtil
{
    /// <summary>
    /// Thread-safe text file logger.  Lines reach the file only once <see cref="Initialize"/> succeeded and
    /// <see cref="enableLogging"/> is true; each line is prefixed with a timestamp and the thread id.
    /// </summary>
    public class Logger : IDisposable
    {
        /// <summary>
        /// Where the log file lives.
        /// </summary>
        public enum TargetDirectoryType
        {
            AppData,
            LocalApplicationData,
            ExecutingUsersAppFolderSubfolder,
        }

        /// <summary>
        /// Character encoding of the log file.
        /// </summary>
        public enum CharacterEncoding
        {
            Unicode,
            UTF8,
            ASCII,
        }

        /// <summary>
        /// Settings passed to <see cref="Initialize"/>.
        /// </summary>
        public class Configuration
        {
            /// <summary>Base directory of the log file.</summary>
            public TargetDirectoryType targetDirectoryType = TargetDirectoryType.AppData;
            /// <summary>Subdirectory below the base directory (may be null).</summary>
            public string targetDirectoryAppDataSubdirectory;
            /// <summary>File name of the log file.</summary>
            public string targetFileNodeName = "Valnovan.log";
            /// <summary>Encoding of the log file.</summary>
            public CharacterEncoding encoding = CharacterEncoding.Unicode;
            /// <summary>When opening an existing file, add a newline if it does not end with one.</summary>
            public bool onOpenEnsureEndsInNewline;
        }

        /// <summary>
        /// The process-wide logger.
        /// </summary>
        public static readonly Logger globalLogger = new Logger();

        readonly object sync = new object();
        Configuration configuration;
        StreamWriter writer;
        bool initialized;
        volatile LogLevel property_LogLevel = LogLevel.Normal;
        volatile bool property_enableLogging;
        string property_resolvedLogFilePathname;

        /// <summary>
        /// Messages less verbose than or as verbose as this level are written.  Default Normal.
        /// </summary>
        public LogLevel LogLevel
        {
            get { return this.property_LogLevel; }
            set { this.property_LogLevel = value; }
        }

        /// <summary>
        /// Whether anything is written at all.  Default false.
        /// </summary>
        public bool enableLogging
        {
            get { return this.property_enableLogging; }
            set { this.property_enableLogging = value; }
        }

        /// <summary>
        /// Full path of the log file, resolved by <see cref="Initialize"/>; null before.
        /// </summary>
        public string resolvedLogFilePathname
        {
            get { return this.property_resolvedLogFilePathname; }
        }

        /// <summary>
        /// Resolves the log file path from the configuration and creates its directory.  The file itself
        /// is opened on the first line written while logging is enabled.
        /// </summary>
        /// <returns>null on success, else the failure.</returns>
        public Exception Initialize(Configuration configuration)
        {
            lock (this.sync)
            {
                this.CloseWriter();
                this.initialized = false;
                try
                {
                    if (configuration == null)
                    {
                        throw new ArgumentNullException("configuration");
                    }
                    string baseDirectory;
                    switch (configuration.targetDirectoryType)
                    {
                        case TargetDirectoryType.AppData:
                            baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                            break;
                        case TargetDirectoryType.LocalApplicationData:
                            baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            break;
                        case TargetDirectoryType.ExecutingUsersAppFolderSubfolder:
                            string location = typeof(Logger).Assembly.Location;
                            baseDirectory = String.IsNullOrEmpty(location) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(location);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("configuration", configuration.targetDirectoryType, "Unknown target directory type");
                    }
                    string directory = Path.Combine(baseDirectory, configuration.targetDirectoryAppDataSubdirectory ?? "");
                    this.property_resolvedLogFilePathname = Path.Combine(directory, String.IsNullOrEmpty(configuration.targetFileNodeName) ? "Valnovan.log" : configuration.targetFileNodeName);
                    Directory.CreateDirectory(directory);
                    this.configuration = configuration;
                    this.initialized = true;
                    return null;
                }
                catch (Exception e)
                {
                    return e;
                }
            }
        }

        /// <summary>
        /// Writes a line as-is (no formatting) at level Normal.
        /// </summary>
        public void WriteLine(string text)
        {
            this.WriteLine(text, LogLevel.Normal);
        }

        /// <summary>
        /// Writes a String.Format line at level Normal.
        /// </summary>
        public void WriteLine(string format, params object[] args)
        {
            if (!this.IsWritten(LogLevel.Normal))
            {
                return;
            }
            string text;
            try
            {
                text = (args == null || args.Length == 0) ? format : String.Format(format, args);
            }
            catch (Exception)
            {
                text = format + " [" + String.Join(", ", Array.ConvertAll(args, a => Convert.ToString(a))) + "]";
            }
            this.WriteLine(text, LogLevel.Normal);
        }

        /// <summary>
        /// Writes a line as-is when <paramref name="level"/> is at least the logger's <see cref="LogLevel"/>.
        /// </summary>
        public void WriteLine(string text, LogLevel level)
        {
            if (!this.IsWritten(level))
            {
                return;
            }
            string line = String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1,4}] {2}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, text);
            lock (this.sync)
            {
                try
                {
                    if (this.initialized && this.writer == null)
                    {
                        this.OpenWriter();
                    }
                    if (this.writer != null)
                    {
                        this.writer.WriteLine(line);
                        return;
                    }
                }
                catch (Exception)
                {
                    // A log file that cannot be written must not stop the caller; fall back to Trace.
                    this.CloseWriter();
                }
            }
            Trace.WriteLine(line);
        }

        /// <summary>
        /// Writes an exception with its stack trace.
        /// </summary>
        public void WriteException(Exception exception)
        {
            this.WriteException(exception, null);
        }

        /// <summary>
        /// Writes an exception with its stack trace and what was being done.
        /// </summary>
        public void WriteException(Exception exception, string context)
        {
            if (this.IsWritten(LogLevel.Normal))
            {
                this.WriteLine(String.Format("Exception{0}:  {1}", context == null ? "" : " " + context, exception == null ? "(null)" : exception.ToString()), LogLevel.Normal);
            }
        }

        /// <summary>
        /// Writes which proxy (if any) is used, for the destination when given (a Uri, a WebRequest or a string).
        /// </summary>
        public void LogProxyInfo(IWebProxy proxy, object destination)
        {
            if (!this.IsWritten(LogLevel.Normal))
            {
                return;
            }
            try
            {
                Uri target = destination as Uri ?? ((destination is WebRequest) ? ((WebRequest)destination).RequestUri : null);
                if (target == null && destination is string)
                {
                    Uri.TryCreate((string)destination, UriKind.Absolute, out target);
                }
                if (proxy == null)
                {
                    this.WriteLine("Proxy:  none (direct connection)");
                }
                else if (target != null)
                {
                    this.WriteLine("Proxy:  {0} for {1} is {2}", proxy.GetType().Name, target, proxy.IsBypassed(target) ? "bypassed" : Convert.ToString(proxy.GetProxy(target)));
                }
                else if (proxy is WebProxy)
                {
                    this.WriteLine("Proxy:  {0} (bypass local {1})", ((WebProxy)proxy).Address, ((WebProxy)proxy).BypassProxyOnLocal);
                }
                else
                {
                    this.WriteLine("Proxy:  {0}", proxy.GetType().FullName);
                }
            }
            catch (Exception e)
            {
                this.WriteException(e, "logging proxy information");
            }
        }

        /// <summary>
        /// Writes a few lines on the process: name, id, user, OS, CLR and assembly versions.
        /// </summary>
        public void LogProcessInfo()
        {
            if (!this.IsWritten(LogLevel.Always))
            {
                return;
            }
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    this.WriteLine(String.Format("Process:  {0} (id {1}, {2}-bit), user {3}\\{4}", process.ProcessName, process.Id, IntPtr.Size * 8, Environment.UserDomainName, Environment.UserName), LogLevel.Always);
                }
                Assembly entry = Assembly.GetEntryAssembly();
                this.WriteLine(String.Format("OS:  {0} ({1}-bit), CLR {2}", Environment.OSVersion, Environment.Is64BitOperatingSystem ? 64 : 32, Environment.Version), LogLevel.Always);
                this.WriteLine(String.Format("Assembly:  {0}, entry {1}", typeof(Logger).Assembly.GetName(), entry == null ? "(none)" : entry.GetName().ToString()), LogLevel.Always);
            }
            catch (Exception e)
            {
                this.WriteException(e, "logging process information");
            }
        }

        /// <summary>
        /// Closes the log file; a later <see cref="Initialize"/> makes the logger usable again.
        /// </summary>
        public void Dispose()
        {
            lock (this.sync)
            {
                this.CloseWriter();
                this.initialized = false;
            }
        }

        bool IsWritten(LogLevel level)
        {
            return this.property_enableLogging && level >= this.property_LogLevel;
        }

        void OpenWriter()
        {
            Encoding encoding = this.configuration.encoding == CharacterEncoding.UTF8 ? new UTF8Encoding(true)
                : this.configuration.encoding == CharacterEncoding.ASCII ? Encoding.ASCII : new UnicodeEncoding(false, true);
            FileStream stream = new FileStream(this.property_resolvedLogFilePathname, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                bool addNewline = false;
                byte[] newline = encoding.GetBytes("\n");
                if (this.configuration.onOpenEnsureEndsInNewline && stream.Length > encoding.GetPreamble().Length)
                {
                    byte[] last = new byte[newline.Length];
                    stream.Seek(-newline.Length, SeekOrigin.End);
                    stream.Read(last, 0, last.Length);
                    addNewline = Convert.ToBase64String(last) != Convert.ToBase64String(newline);
                }
                stream.Seek(0, SeekOrigin.End);
                this.writer = new StreamWriter(stream, encoding) { AutoFlush = true };
                if (addNewline)
                {
                    this.writer.WriteLine();
                }
            }
            catch
            {
                stream.Dispose();
                this.writer = null;
                throw;
            }
        }

        void CloseWriter()
        {
            StreamWriter closing = this.writer;
            this.writer = null;
            if (closing != null)
            {
                try
                {
                    closing.Dispose();
                }
                catch (Exception)
                {
                    // nothing more can be done with a log file that fails to close
                }
            }
        }
    }
}
