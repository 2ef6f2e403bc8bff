using System;
using System.Runtime.Serialization;
using Util = ValnovanUtil;


namespace Valnovan.WindowsLogon
{
  /// <summary>
  /// Extends <see cref="Gui.Configuration"/> to include additional settings unique to the LogonGui.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Like <see cref="Gui.Configuration"/>, it is recommended not to use directly, but rather to
  /// use the various Client specific subclasses that are defined to ensure the "right"
  /// settings are available for that client.
  /// </para>
  /// <para>
  /// <see cref="rdpOnly"/> require special consideration as this setting
  /// does not apply to interactive (local) logon.  Clients should only process the
  /// setting once the logon type is known.
  /// </para>
  /// </remarks>
  [DataContract]
  public class Configuration : Gui.Configuration
  {
    #region ClientBaseConfiguration properties
    /// <summary>
    /// The value of the "Host" named registry value for <see cref="host"/>.
    /// </summary>
    [Util.Serialization.Registry.DataMemberString(ValueName = "Host")]
    public override string host
    {
      get { return base.host; }
      set { base.host = value; }
    }

    /// <summary>
    /// The value of the "SKey" named registry value for <see cref="sKey"/>.
    /// </summary>
    [Util.Serialization.Registry.DataMemberString(ValueName = "SKey")]
    public override string sKey
    {
      get { return base.sKey; }
      set { base.sKey = value; }
    }

    /// <summary>
    /// The value of the "IKey" named registry value for <see cref="iKey"/>.
    /// </summary>
    [Util.Serialization.Registry.DataMemberString(ValueName = "IKey")]
    public override string iKey
    {
      get { return base.iKey; }
      set { base.iKey = value; }
    }

    /// <summary>
    /// The value of the "AutoPush" named registry value for <see cref="autoPush"/>.
    /// </summary>
    [Util.Serialization.Registry.DataMemberBool(ValueName = "AutoPush")]
    public override bool autoPush
    {
      get { return base.autoPush; }
      set { base.autoPush = value; }
    }
    #endregion

    #region Configuration properties
    bool               property_rdpOnly;
    bool             property_enableDebugLogging;
    bool        property_enableDebugTraceLogging;
    bool      property_enableDebugNetworkLogging;
    bool          property_ipFallbackToLocal;
    bool          property_showSplashScreen;
    bool      property_useNewGuiOnOldWindowsClient;

    /// <summary>
    /// Specify whether to send local IP instead of client IP if the local IP cannot be determined (optional).
    /// </summary>
    [Util.Serialization.Registry.DataMemberBool(ValueName = "local_ip_fallback")]
    public virtual bool ipFallbackToLocal
    {
      get { return property_ipFallbackToLocal; }
      set { SetOrThrowIfReadOnly(ref property_ipFallbackToLocal, value); }
    }

    /// <summary>
    /// Specify the user interface supports logon only for RDP connections (optional).
    /// </summary>
    /// <remarks>
    /// <see cref="rdpOnly"/> require special consideration as this setting
    /// does not apply to interactive (local) logon.  Clients should only process the
    /// setting once the logon type is known.
    /// </remarks>
    [Util.Serialization.Registry.DataMemberBool(ValueName = "RdpOnly")]
    public virtual bool rdpOnly
    {
      get { return property_rdpOnly; }
      set { SetOrThrowIfReadOnly(ref property_rdpOnly, value); }
    }

    /// <summary>
    /// Specify whether to enable debug logging(optional).
    /// </summary>
    [Util.Serialization.Registry.DataMemberBool(ValueName = "Debug")]
    public virtual bool enableDebugLogging
    {
      get { return property_enableDebugLogging; }
      set { SetOrThrowIfReadOnly(ref property_enableDebugLogging, value); }
    }

    /// <summary>
    /// Specify whether to enable debug trace logging (optional).
    /// </summary>
    /// <remarks>
    /// This logs important interface steps in log file.
    /// </remarks>
    [Util.Serialization.Registry.DataMemberBool(ValueName = "DebugTrace")]
    public virtual bool enableTraceLogging
    {
      get { return property_enableDebugTraceLogging; }
      set { SetOrThrowIfReadOnly(ref property_enableDebugTraceLogging, value); }
    }

    /// <summary>
    /// Specify whether to enable verbose network trace logging (optional).
    /// </summary>
    /// <remarks>
    /// This logs many details of the underlying network protocols in a separate log file.
    /// Use with extreme caution, as it will capture the response data from Valnovan
    /// to all authentication requests, including key cryptographic nonces.
    /// </remarks>
    [Util.Serialization.Registry.DataMemberBool(ValueName = "DebugTraceNetwork")]
    public virtual bool enableNetworkLogging
    {
      get { return property_enableDebugNetworkLogging; }
      set { SetOrThrowIfReadOnly(ref property_enableDebugNetworkLogging, value); }
    }

    /// <summary>
    /// Specify whether to display the Valnovan splash screen(optional).
    /// </summary>
    [DataMember]
    [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiShowSplashScreen")]
    public virtual bool showSplashScreen
    {
      get { return property_showSplashScreen; }
      set { SetOrThrowIfReadOnly(ref property_showSplashScreen, value); }
    }

    /// <summary>
    /// Specify whether to keep the new GUI on old Windows clients instead of the compatible GUI (optional).
    /// </summary>
    [DataMember]
    public virtual bool useNewGuiOnOldWindowsClient
    {
      get { return property_useNewGuiOnOldWindowsClient; }
      set { SetOrThrowIfReadOnly(ref property_useNewGuiOnOldWindowsClient, value); }
    }

    /// <summary>
    /// The registry value asks for the compatible GUI on old Windows clients: the opposite of <see cref="useNewGuiOnOldWindowsClient"/>.
    /// </summary>
    [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiUseCompatibleGuiOnOldWindowsClient")]
    bool useCompatibleGuiOnOldWindowsClient
    {
      get { return !useNewGuiOnOldWindowsClient; }
      set { useNewGuiOnOldWindowsClient = !value; }
    }
    #endregion

    /// <summary>
    /// Constructor.
    /// </summary>
    public Configuration() : base()
    {
      valnovanTranslateMissingDomainToComputerDomain = false;
      getCapabilitiesTimeout = 5 * 1000;
      getCapabilitiesRetryCount = 1;
      displayTopmost = true;
    }

    /// <summary>
    /// Creates a (clone) copy of the class instance.
    /// </summary>
    /// <remarks>
    /// Used internally in AuthenticationGui to prevent downstream dependents
    /// from modifying settings once the initial settings have been applied.
    /// </remarks>
    public override Object Clone()
    {
      var ret = (Configuration)base.Clone();
      ret.property_readOnly = false;
      ret.ipFallbackToLocal = ipFallbackToLocal;
      ret.rdpOnly = rdpOnly;
      ret.enableDebugLogging = enableDebugLogging;
      ret.enableTraceLogging = enableTraceLogging;
      ret.enableNetworkLogging = enableNetworkLogging;
      ret.showSplashScreen = showSplashScreen;
      ret.useNewGuiOnOldWindowsClient = useNewGuiOnOldWindowsClient;
      ret.readOnly = base.readOnly;
      return ret;
    }

    /// <summary>
    /// Unit test registry serialization code.
    /// </summary>
    public static void UnitTest()
    {
      const string testRoot = @"HKCU\SOFTWARE\ValnovanAuthenticationTest";
      var serRoot = string.Format(@"{0}\RegistrySerialization\SerializationTest{1}", testRoot, (new Random()).Next());

      var config = new Configuration();
      config.agentString = "Agent";
      config.host = "Api";
      config.customEnrollmentPortalUrl = new Uri("http://portalUrl");
      config.customHelpTooltip = "helpToolip";
      config.customHelpUrl = new Uri("http://helpUrl");
      config.errorPostfix = "errorPostfix";
      config.iKey = "ikey";
      config.sKey = "skey";

      Util.Serialization.Registry.SerializeObject(config, serRoot);
      Util.Serialization.Registry.DeserializeObject<Configuration>(serRoot);

      Util.DeleteRegistryKey(serRoot);
      Util.DeleteRegistryKey(testRoot);
    }
  }
}
