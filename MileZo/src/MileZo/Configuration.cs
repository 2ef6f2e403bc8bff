/*
 * Adds three settings and a schema number to the base GUI configuration, each saved as a registry
 * value and as a data-contract member. The constructor forces a fail-secure policy and turns off
 * remembered authentication. The registry deserialization hook forces them again, so a loaded
 * instance keeps them whatever was stored. Clone copies the added fields after the base copy.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Valnovan;
using Gui = Valnovan.Gui;
using static ValnovanUtil.Serialization;

namespace MileZo
{
    [DataContract, ComVisible(false)]
    public class Configuration : Gui.Configuration
    {
        #region Properties
        [Registry.DataMemberDword(ValueName = "EpicUsernameSource"), DataMember]
        public EpicUsernameSource usernameSource
        {
            get { return property_usernameSource; }
            // Every setter here goes through SetOrThrowIfReadOnly, which is why Clone lowers the
            // read-only flag before assigning.
            set { SetOrThrowIfReadOnly(ref property_usernameSource, value); }
        }
        private EpicUsernameSource property_usernameSource;

        [Registry.DataMemberBool(ValueName = "EpicDebugShowArguments"), DataMember]
        public bool showEpicArguments
        {
            get { return property_showEpicArguments; }
            set { SetOrThrowIfReadOnly(ref property_showEpicArguments, value); }
        }
        private bool property_showEpicArguments;

        [Registry.DataMemberBool(ValueName = "EpicEnableDebugLogging"), DataMember]
        public bool enableDebugLogging
        {
            get { return property_enableDebugLogging; }
            set { SetOrThrowIfReadOnly(ref property_enableDebugLogging, value); }
        }
        private bool property_enableDebugLogging;

        #endregion Properties
        private const int CurrentSchemaVersion = 1;
        [Registry.DataMemberDword(ValueName = "EpicSchema"), DataMember]
        private int epicSchema = CurrentSchemaVersion;

        #region Constructors
        public Configuration()
        {
            failPolicy = Authentication.FailSecure;     // Override the base class default
            this.permitRememberAuthentication = false;  // Override the base class default
            this.agentString = "Epic";
        }
        #endregion Constructors

        #region Instance Methods
        /// <summary>
        /// Runs after a registry load and repeats the constructor's overrides, since stored values
        /// would otherwise replace them.
        /// </summary>
        [Registry.OnDeserialized]
        void OnDeserialized(Microsoft.Win32.RegistryKey targetKey, string targetKeyPath)
        {
            // Fixup instances that were created by an old configuration editor or stored by the authenticator.
            this.permitRememberAuthentication = false;
            this.failPolicy = Authentication.FailSecure;
        }

        public override object Clone()
        {
            var clone = (Configuration)base.Clone();

            clone.property_readOnly = false; // base.Clone() returns a readOnly=true copy
            clone.usernameSource = usernameSource;
            clone.epicSchema = epicSchema;
            clone.showEpicArguments = showEpicArguments;
            clone.enableDebugLogging = enableDebugLogging;
            // Restores the source's flag, so a writable source gives a writable clone and a
            // read-only one stays read-only.
            clone.property_readOnly = readOnly;

            return clone;
        }
        #endregion Instance Methods
    } //Configuration

    /// <summary>
    /// Epic and Windows take the implicit values 0 and 1, which usernameSource stores as a DWORD.
    /// </summary>
    [ComVisible(false), DataContract]
    public enum EpicUsernameSource
    {
        [EnumMember]
        Epic,
        [EnumMember]
        Windows
    }
}
