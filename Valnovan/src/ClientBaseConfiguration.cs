using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using static ValnovanUtil.Serialization.Registry;
using Registry = ValnovanUtil.Serialization.Registry;

namespace Valnovan
{
    /// <summary>
    /// Serializable configuration class providing the most commonly used settings.
    /// </summary>
    [DataContract]
    public class ClientBaseConfiguration : ValnovanUtil.ReadOnlyBase
    {
        /// <summary>
        /// Current serialized schema version is stored within the encoded value.
        /// </summary>
        private const int ClientBaseCurrentSchema = 1;

        /// <summary>
        /// The serialized version of this object can contain a schema version.
        /// This attribute maps the <see cref="baseSchemaVersion"/> property
        /// to that serialized value.
        /// </summary>
        [DataMemberDwordAttribute(ValueName = "ClientBaseConfiguration.Schema")]
        public int baseSchemaVersion { get; private set; }  // initialized to ClientBaseCurrentSchema in constructor

        /// <summary>
        /// Value name for the host name.
        /// </summary>
        private const string ValueName_Host = "Host";
        private string property_host;
        /// <summary>
        /// DNS host for the Valnovan account in use.
        /// </summary>
        [DataMember]
        [DataMemberStringAttribute(ValueName = ValueName_Host)]
        public virtual string host
        {
            get
            {
                return property_host;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_host, value);
            }
        }

        /// <summary>
        /// Value name for the integration key.
        /// </summary>
        private const string ValueName_IKey = "IKey";
        private string property_iKey;
        /// <summary>
        /// Integration key, as assigned by the Valnovan service for access by this software.
        /// </summary>
        [DataMember]
        [DataMemberStringAttribute(ValueName = ValueName_IKey)]
        public virtual string iKey
        {
            get
            {
                return property_iKey;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_iKey, value);
            }
        }

        /// <summary>
        /// Value name for secret key.
        /// </summary>
        private const string ValueName_SKey = "SKey";
        private string property_sKey;
        /// <summary>
        /// Secret key assigned by the Valnovan service for access by this software.
        /// This property returns the decrypted value of the serialized string key.
        /// </summary>
        [DataMember]
        [DataMemberStringAttribute(ValueName = ValueName_SKey)]
        public virtual string sKey
        {
            get
            {
                string decryptedSKey = property_sKey;
                try
                {
                    decryptedSKey = (property_sKey == null) ? null : ValnovanUtil.UnProtectRegistryValue(property_sKey, new ValnovanSecretProtection());
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                }
                return decryptedSKey;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_sKey, value);
            }
        }

        /// <summary>
        /// Build the agent string to send with a request.
        /// </summary>
        /// <param name="agentId">Name of the agent to send along with the agent string.  Typically the name of the integration.</param>
        /// <returns>Agent string that can be passed back to braletec.HttpsWrapper.agent_string.</returns>
        public static string CreateAgentStringProductVersion(string agentId)
        {
            var thisAssemblyUri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
            FileVersionInfo thisAssemblyLongVersion = FileVersionInfo.GetVersionInfo(thisAssemblyUri.LocalPath);

            var callerAssemblyUri = new Uri(Assembly.GetCallingAssembly().CodeBase);
            FileVersionInfo callerAssemblyLongVersion = FileVersionInfo.GetVersionInfo(callerAssemblyUri.LocalPath);

            // assumes the process' main module is the EXE in use, and that the version info always exists
            FileVersionInfo hostExeLongVersion = FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName);

            string osProcessBitness;
            if (Environment.Is64BitOperatingSystem)
                if (Environment.Is64BitProcess)
                    osProcessBitness = "x64";
                else
                    osProcessBitness = "WOW64";
            else
                osProcessBitness = "x86";

            ValnovanUtil.OSVERSIONINFOEX osVersion = ValnovanUtil.GetOsVersion();
            string osProductType;
            if (osVersion.wProductType == ValnovanUtil.WindowsProductType.VER_NT_WORKSTATION)
                osProductType = "Workstation";
            else if (osVersion.wProductType == ValnovanUtil.WindowsProductType.VER_NT_SERVER)
                osProductType = "Server";
            else if (osVersion.wProductType == ValnovanUtil.WindowsProductType.VER_NT_DOMAIN_CONTROLLER)
                osProductType = "DC";
            else
                osProductType = string.Format("Unrecognized {0}", osVersion.wProductType);

            string osSuites = ValnovanUtil.GetFlagsDescription(osVersion.wSuiteMask);

            string thisAssemblyVersionInfo = string.Format("{0}.{1}.{2}.{3}", thisAssemblyLongVersion.FileMajorPart, thisAssemblyLongVersion.FileMinorPart, thisAssemblyLongVersion.FileBuildPart, thisAssemblyLongVersion.FilePrivatePart);
            string callerAssemblyVersionInfo = string.Format("{0}.{1}.{2}.{3}", callerAssemblyLongVersion.FileMajorPart, callerAssemblyLongVersion.FileMinorPart, callerAssemblyLongVersion.FileBuildPart, callerAssemblyLongVersion.FilePrivatePart);
            string hostExeVersionInfo = string.Format("{0}.{1}.{2}.{3}", hostExeLongVersion.FileMajorPart, hostExeLongVersion.FileMinorPart, hostExeLongVersion.FileBuildPart, hostExeLongVersion.FilePrivatePart);
            string osVersionInfo = string.Format("{0}.{1}.{2} {3} {4}:{5}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, Environment.OSVersion.Version.Build, osProcessBitness, osProductType, osSuites);

            return string.Format("{0}/Client {1} Integration {2} Host {3} OS {4}", agentId, thisAssemblyVersionInfo, callerAssemblyVersionInfo, hostExeVersionInfo, osVersionInfo);
        }

        /// <summary>
        /// Value name for agent string prefix.
        /// </summary>
        private const string ValueName_AgentString = "AgentStringPrefix";
        private string property_agentString;
        /// <summary>
        /// Valnovan agent string prefix to be provided to <see cref="Valnovan.DirectClient"/> and similar, if left null before communication.
        /// </summary>
        [DataMember]
        [DataMemberStringAttribute(ValueName = ValueName_AgentString)]
        public virtual string agentString
        {
            get
            {
                return property_agentString;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_agentString, value);
            }
        }

        private const string ValueName_ConnectViaHttp = "connectViaHttp";
        private bool property_connectViaHttp = false;
        [DataMember]
        [DataMemberBoolAttribute(ValueName = ValueName_ConnectViaHttp)]
        public virtual bool connectViaHttp
        {
            get
            {
                return property_connectViaHttp;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_connectViaHttp, value);
            }
        }

        private const string ValueName_ConnectViaPort = "connectViaPort";
        private int property_connectViaPort = -1;
        [DataMember]
        [DataMemberDwordAttribute(ValueName = ValueName_ConnectViaPort)]
        public virtual int connectViaPort
        {
            get
            {
                return property_connectViaPort;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_connectViaPort, value);
            }
        }

        private const string ValueName_IgnoreUnrecognizedEnums = "IgnoreUnrecognizedEnums";
        private bool property_ignoreUnrecognizedEnums = true;
        /// <summary>
        /// If true (default), enum response values from Valnovan's service that can not be parsed to known enum constants will be ignored and throw no error.
        /// </summary>
        [DataMember]
        [DataMemberBoolAttribute(ValueName = ValueName_IgnoreUnrecognizedEnums)]
        public virtual bool ignoreUnrecognizedEnums
        {
            get
            {
                return property_ignoreUnrecognizedEnums;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_ignoreUnrecognizedEnums, value);
            }
        }

        private const string ValueName_ReadWriteTimeout = "TimeoutReadWrite";
        private uint property_readWriteTimeout = 60000;
        [DataMember]
        [DataMemberDwordAttribute(ValueName = ValueName_ReadWriteTimeout)]
        public virtual uint readWriteTimeout
        {
            get
            {
                return property_readWriteTimeout;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_readWriteTimeout, value);
            }
        }

        private const string ValueName_TotalTimeout = "TimeoutTotalOperation";
        private uint property_totalTimeout = 60000;
        [DataMember]
        [DataMemberDwordAttribute(ValueName = ValueName_TotalTimeout)]
        public virtual uint totalTimeout
        {
            get
            {
                return property_totalTimeout;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_totalTimeout, value);
            }
        }
        
        private const string ValueName_ConnectionLimit = "ConnectionLimit";
        private uint property_connectionLimit = 10;
        [DataMember]
        [DataMemberDwordAttribute(ValueName = ValueName_ConnectionLimit)]
        public virtual uint connectionLimit
        {
            get
            {
                return property_connectionLimit;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_connectionLimit, value);
            }
        }

        private const string ValueName_UseNagle = "UseNagle";
        private bool property_useNagle = true;
        [DataMember]
        [DataMemberBoolAttribute(ValueName = ValueName_UseNagle)]
        public virtual bool useNagle
        {
            get
            {
                return property_useNagle;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_useNagle, value);
            }
        }

        private const string ValueName_UseSSL3 = "UseSsl3";
        private bool property_permitSsl3 = false;
        [DataMember]
        [DataMemberBoolAttribute(ValueName = ValueName_UseSSL3)]
        public virtual bool permitSsl3
        {
            get
            {
                return property_permitSsl3;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_permitSsl3, value);
            }
        }

        private const string ValueName_UseTls10 = "UseTls10";
        private bool property_permitTls10 = false;
        [DataMember]
        [DataMemberBoolAttribute(ValueName = ValueName_UseTls10)]
        public virtual bool permitTls10
        {
            get
            {
                return property_permitTls10;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_permitTls10, value);
            }
        }

        private const string ValueName_UseTls11 = "UseTls11";
        private bool property_permitTls11 = false;
        [DataMember]
        [DataMemberBoolAttribute(ValueName = ValueName_UseTls11)]
        public virtual bool permitTls11
        {
            get
            {
                return property_permitTls11;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_permitTls11, value);
            }
        }

        private const string ValueName_PermitTls12 = "UseTls12";
        private bool property_permitTls12 = true;   // stock defaults for Win7 onward would explicitly block TLS 1.2, due to either lack of OS support or explicitly opting out
        /// <summary>
        /// If true, Valnovan's client applications will explicitly permit TLS 1.2 security connections.
        /// </summary>
        /// <remarks>
        /// <para>Default value is true.</para>
        /// <para>If this value is set to false, Braletec software "fails safe" by explicitly allowing older
        /// TLS 1.0 encryption, doing so in a way that sometimes results in the equivalent of a 404 on the REST endpoint.</para>
        /// </remarks>
        [DataMember]
        [DataMemberBoolAttribute(ValueName = ValueName_PermitTls12)]
        public virtual bool permitTls12
        {
            get
            {
                return property_permitTls12;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_permitTls12, value);
            }
        }

        private const string ValueName_ValnovanTimeOffsetUpdateInterval = "ValnovanTimeUpdateInterval";
        private TimeSpan property_valnovanTimeOffsetUpdateInterval = TimeSpan.FromDays(1);
        /// <summary>
        /// A registry value that regulates how often the service updates its time
        /// difference from the Valnovan cloud service.  Ensures that even unused services
        /// will update their internal clock against the Valnovan service from time from time.
        /// </summary>
        [DataMember]
        [DataMemberTimespanAttribute(ValueName = ValueName_ValnovanTimeOffsetUpdateInterval)]
        public virtual TimeSpan valnovanTimeOffsetUpdateInterval
        {
            get
            {
                return property_valnovanTimeOffsetUpdateInterval;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_valnovanTimeOffsetUpdateInterval, value);
            }
        }

        private const string ValueName_ValnovanDomainNameType = "DomainNameFormat";
        private ValnovanUsernameDomainNameType property_valnovanDomainNameFormat;
        /// <summary>
        /// Controls the format of the domain name appended or pre-pended to usernames.
        /// </summary>
        [DataMemberDwordAttribute(ValueName = ValueName_ValnovanDomainNameType)]   // enum supported since .NET 3.5 in serialization
        public virtual ValnovanUsernameDomainNameType valnovanDomainNameType
        {
            get
            {
                return property_valnovanDomainNameFormat;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_valnovanDomainNameFormat, value);
            }
        }

        private const string ValueName_ValnovanUserNameType = "UsernameFormatForService";
        private ValnovanUsernameFormat property_valnovanUsernameFormat = ValnovanUsernameFormat.SAM;
        /// <summary>
        /// Controls whether usernames and passed to the service as presented, whether stripped down to just a username, or converted from SAM format to UPN.
        /// </summary>
        [DataMemberDwordAttribute(ValueName = ValueName_ValnovanUserNameType)]   // enum supported since .NET 3.5 in serialization
        public virtual ValnovanUsernameFormat valnovanUserNameFormat
        {
            get
            {
                return property_valnovanUsernameFormat;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_valnovanUsernameFormat, value);
            }
        }

        private const string ValueName_ValnovanCpTranslate = "TranslateUnspecifiedDomainToComputerDomain";
        private bool property_valnovanTranslateMissingDomainToComputer = true;
        /// <summary>
        /// If the <see cref="Valnovan.ClientBaseConfiguration.valnovanUserNameFormat"/> is UPN,
        /// this specifies whether a missing domain will be supplemented with the computer's DNS domain, or left as-is.
        /// </summary>
        [DataMemberBoolAttribute(ValueName = ValueName_ValnovanCpTranslate)]
        public virtual bool valnovanTranslateMissingDomainToComputerDomain
        {
            get
            {
                return property_valnovanTranslateMissingDomainToComputer;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_valnovanTranslateMissingDomainToComputer, value);
            }
        }

        /// <summary>
        /// Constructor that initializes the most conservative defaults.
        /// </summary>
        public ClientBaseConfiguration()
        {
            baseSchemaVersion = ClientBaseCurrentSchema;
        }

        /// <summary>
        /// Determines if the current configuration contains all the required values to perform two-factor authentication.
        /// </summary>
        /// <param name="firstInvalidValueName">If invalid, the first missing required value is returned in this parameter.</param>
        /// <returns>True if the configuration is valid.  False if this configuration is known to be incomplete.</returns>
        public bool IsValid(out string firstInvalidValueName)
        {
            firstInvalidValueName = null;
            if (String.IsNullOrWhiteSpace(host))
                firstInvalidValueName = Registry.GetSerializationValueName(this, "host");
            else if (String.IsNullOrWhiteSpace(iKey))
                firstInvalidValueName = Registry.GetSerializationValueName(this, "iKey");
            else if (String.IsNullOrWhiteSpace(sKey))
                firstInvalidValueName = Registry.GetSerializationValueName(this, "sKey");
            return firstInvalidValueName == null;
        }

        /// <summary>
        /// Determines if the current configuration contains all the required values to perform two-factor authentication.
        /// </summary>
        /// <returns>True if the configuration is valid.  False if this configuration is known to be incomplete.</returns>
        public bool IsValid()
        {
            string unused;
            return IsValid(out unused);
        }

        /// <summary>
        /// Clone this configuration.
        /// </summary>
        public virtual object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Specifies the way in which Windows usernames will be transformed before being passed to the Valnovan cloud.
        /// </summary>
        public enum ValnovanUsernameFormat
        {
            /// <summary>
            /// Username only (no domain), as per Windows 2008 R2.
            /// </summary>
            UsernameOnly = 0x0,
            /// <summary>
            /// Username as-is from Windows Active Directory.  ("MyDomain\MyUsername")
            /// </summary>
            SAM = 0x1,
            /// <summary>
            /// Username in userPrincipalName format.  ("MyUsername@MyDomain")
            /// If the domain on the username is the netBIOS name of the domain, it translates
            /// it to the implicit DNS domain name, based on
            /// http://support.microsoft.com/kb/279429/
            /// </summary>
            UPN = 0x2
        }

        /// <summary>
        /// Specifies the precise way in which the domain will be prepended or appended.
        /// </summary>
        public enum ValnovanUsernameDomainNameType
        {
            /// <summary>
            /// Do not send domain.
            /// </summary>
            None = 0x0,
            /// <summary>
            /// Send short domain, like NT4 name.
            /// </summary>
            NetBIOS = 0x1,
            /// <summary>
            /// Send DNS format domain name.
            /// </summary>
            DNS = 0x2,
        };

        /// <summary>
        /// value name for HTTP proxy host
        /// </summary>
        private const string ValueName_HttpProxyHost = "HttpProxyHost";

        /// <summary>
        /// backing field for httpProxyHost
        /// </summary>
        private string property_httpProxyHost;

        /// <summary>
        /// DNSname or IPv4 address for an HTTP proxy, if required
        /// <para>
        /// Use this only when set <see cref="Valnovan.ClientBaseConfiguration.connectViaHttp"/> to force
        /// a particular type of proxy communication and thus not rely on the default communication
        /// behavior.
        /// </para>
        /// </summary>
        [DataMemberString(
            ValueName = ValueName_HttpProxyHost
        )]
        public virtual string httpProxyHost
        {
            get
            {
                return property_httpProxyHost;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_httpProxyHost, value);
            }
        }

        /// <summary>
        /// Value name for HTTP proxy port
        /// </summary>
        private const string ValueName_HttpProxyPort = "HttpProxyPort";

        private int property_httpProxyPort = 80;

        /// <summary>
        /// DNS IP port for an HTTP proxy, if required
        /// </summary>
        [DataMemberDword(
            ValueName = ValueName_HttpProxyPort
        )]
        public virtual int httpProxyPort
        {
            get
            {
                return property_httpProxyPort;
            }
            set
            {
                SetOrThrowIfReadOnly(ref property_httpProxyPort, value);
            }
        }

    }
}
