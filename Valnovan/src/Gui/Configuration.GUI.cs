/*
 * Holds the GUI settings that sit on top of the authentication configuration this class derives
 * from, as private backing fields exposed through virtual properties. Each settable property
 * carries a data-contract member attribute and a registry attribute that gives its registry value
 * name and kind, so one object can go through data-contract serialization and through
 * ValnovanUtil.Serialization.Registry. Every setter writes through the base class's
 * SetOrThrowIfReadOnly, which ties writes to the object's read-only state. Clone extends the base
 * Clone by copying each GUI setting across, and UnitTest round-trips an instance through a scratch
 * registry key.
 */
using System;
namespace Valnovan.Gui
{
    using static Valnovan.Authentication;

    /// <summary>
    /// The data-contract attribute makes only members marked as data members part of the serialized
    /// form, so a new setting needs that attribute as well as a registry attribute to persist both
    /// ways.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class Configuration : Authentication.Configuration, ICloneable
    {

        /// <summary>
        /// Backs passcodePermitOnlyValnovanBypass, stored under the registry value
        /// GuiPermitOnlyValnovanBypass; it starts false because it has no initializer.
        /// </summary>
        private bool property_passcodePermitOnlyValnovanBypass;

        /// <summary>
        /// If true, and if displayMode is not Valnovan3Step, then the Close button is
        /// displayed at the top-right corner of the VALNOVAN GUI.
        ///
        /// The Close button is always displayed in the VALNOVAN3Step display mode
        /// since the GUI is re-written to accommodate this functionality.
        /// </summary>
        private bool property_showCloseButton;

        /// <summary>
        /// Whether to permit users to enroll a device in VALNOVAN if their enrollment policy requires it.
        /// </summary>
        private bool property_permitEnrollment;

        /// <summary>
        /// A custom URL for the enrollment portal to override what the server sends.
        /// </summary>
        private System.Uri property_customEnrollmentPortalUrl;

        /// <summary>
        /// A custom URL for the help dialog to override what the server sends.
        /// </summary>
        private System.Uri property_customHelpUrl;

        /// <summary>
        /// A text tooltip for the help dialog to display when the user mouses
        /// over the help dialog. This will override what the server sends.
        /// </summary>
        private string property_customHelpTooltip;

        /// <summary>
        /// A text blurb ot append to the end of VALNOVAN error messages.
        /// </summary>
        private string property_errorPostfix;

        /// <summary>
        /// Whether to automatically push to the device or to have the user manually
        /// select to push.
        /// </summary>
        private bool property_autoPush;

        /// <summary>
        /// Whether the VALNOVAN UI should be Topmost.
        /// </summary>
        private bool property_displayTopmost;

        /// <summary>
        /// If Valnovan returns an error about mobile otp disabled then
        /// treat it as if was an error.
        /// </summary>
        private bool property_guiErrorOnDisabledMobileOtp;

        /// <summary>
        /// Backs displayMode; with no initializer it starts at the zero value of GuiDisplayMode,
        /// and the registry stores it as a DWORD.
        /// </summary>
        private GuiDisplayMode property_displayMode;

        /// <summary>
        /// Each property below follows one shape: a getter returning its backing field and a setter
        /// that routes through SetOrThrowIfReadOnly, with the registry attribute's ValueName fixing
        /// the stored name, so renaming a ValueName orphans values already written under the old
        /// name.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "GuiTopmost")]
        public virtual bool displayTopmost
        {
            get
            {
                return this.property_displayTopmost;
            }
            // NoInlining stops the JIT from inlining this setter, as on every setter in this
            // class.
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // Passing the field by ref lets the base helper assign the field itself, so a
                // setter that bypassed it would skip the read-only check.
                this.SetOrThrowIfReadOnly(ref this.property_displayTopmost, value);
            }
        }

        /// <summary>
        /// Backed by a field initialized to true, so this defaults on unless the stored
        /// configuration turns it off.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "GuiDisplayTranslatedError")]
        public virtual bool displayTranslatedError
        {
            get
            {
                return this.property_displayTranslatedError;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_displayTranslatedError, value);
            }
        }

        /// <summary>
        /// Like displayTranslatedError, this defaults to true through its field initializer, so
        /// both error forms are enabled on a fresh object.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "GuiDisplayUntranslatedError")]
        public virtual bool displayUntranslatedError
        {
            get
            {
                return this.property_displayUntranslatedError;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_displayUntranslatedError, value);
            }
        }

        /// <summary>
        /// Stored as a registry string; null is a valid value and is what a new object holds.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberStringAttribute(ValueName = "GuiErrorPostfix")]
        public virtual string errorPostfix
        {
            get
            {
                return this.property_errorPostfix;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_errorPostfix, value);
            }
        }

        /// <summary>
        /// Defaults to false, since its backing field has no initializer.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "GuiAutoPush")]
        public virtual bool autoPush
        {
            get
            {
                return this.property_autoPush;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_autoPush, value);
            }
        }

        /// <summary>
        /// One of the four settings whose backing field defaults to true.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "GuiPermitRememberAuthentication")]
        public virtual bool permitRememberAuthentication
        {
            get
            {
                return this.property_permitRememberAuthentication;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_permitRememberAuthentication, value);
            }
        }

        /// <summary>
        /// Defaults to false, so enrollment stays off unless configured.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "GuiPermitEnrollment")]
        public virtual bool permitEnrollment
        {
            get
            {
                return this.property_permitEnrollment;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_permitEnrollment, value);
            }
        }

        /// <summary>
        /// Computed from customEnrollmentPortalUrl rather than stored, so it has no data-member
        /// attributes and no setter; it turns true as soon as a non-null Uri is assigned.
        /// </summary>
        public virtual bool hasCustomEnrollmentPortalUrl
        {
            get
            {
                return this.customEnrollmentPortalUrl != null;
            }
        }

        /// <summary>
        /// Stored with the registry's Uri attribute; a null value means no override, as
        /// hasCustomEnrollmentPortalUrl reports.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberUriAttribute(ValueName = "GuiCustomEnrollmentPortalUrl")]
        public virtual System.Uri customEnrollmentPortalUrl
        {
            get
            {
                return this.property_customEnrollmentPortalUrl;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_customEnrollmentPortalUrl, value);
            }
        }

        /// <summary>
        /// Derived the same way as hasCustomEnrollmentPortalUrl, by checking customHelpUrl for
        /// null.
        /// </summary>
        public virtual bool hasCustomHelpUrl
        {
            get
            {
                return this.customHelpUrl != null;
            }
        }

        /// <summary>
        /// Null leaves hasCustomHelpUrl false; any assigned Uri makes it true.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberUriAttribute(ValueName = "GuiCustomHelpUrl")]
        public virtual System.Uri customHelpUrl
        {
            get
            {
                return this.property_customHelpUrl;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_customHelpUrl, value);
            }
        }

        /// <summary>
        /// A plain string with no paired has-property; callers test it for null or empty
        /// themselves.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberStringAttribute(ValueName = "GuiCustomHelpTooltip")]
        public virtual string customHelpTooltip
        {
            get
            {
                return this.property_customHelpTooltip;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_customHelpTooltip, value);
            }
        }

        /// <summary>
        /// Defaults to true through property_showNeedHelp's initializer.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "GuiShowNeedHelp")]
        public virtual bool showNeedHelp
        {
            get
            {
                return this.property_showNeedHelp;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_showNeedHelp, value);
            }
        }

        /// <summary>
        /// The property name begins with passcode while the registry value name begins with Gui;
        /// the ValueName string, not the property name, is what is read and written.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "GuiPermitOnlyValnovanBypass")]
        public virtual bool passcodePermitOnlyValnovanBypass
        {
            get
            {
                return this.property_passcodePermitOnlyValnovanBypass;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_passcodePermitOnlyValnovanBypass, value);
            }
        }

        /// <summary>
        /// Defaults to false, so the behaviour described on its backing field is opt-in.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "GuiErrorOnDisabledMobileOtp")]
        public virtual bool guiErrorOnDisabledMobileOtp
        {
            get
            {
                return this.property_guiErrorOnDisabledMobileOtp;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_guiErrorOnDisabledMobileOtp, value);
            }
        }

        /// <summary>
        /// Defaults to false; its backing field's summary describes how displayMode affects it.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "GuiShowCloseButton")]
        public virtual bool showCloseButton
        {
            get
            {
                return this.property_showCloseButton;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_showCloseButton, value);
            }
        }

        /// <summary>
        /// Stored as DebugGui, without the Gui prefix the other GUI values use.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberBoolAttribute(ValueName = "DebugGui")]
        public virtual bool debugGui
        {
            get
            {
                return this.property_debugGui;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_debugGui, value);
            }
        }

        /// <summary>
        /// The DWORD attribute stores the enum as its underlying integer, so renumbering
        /// GuiDisplayMode members would change how existing stored values are read.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberDwordAttribute(ValueName = "GuiDisplayMode")]
        public virtual GuiDisplayMode displayMode
        {
            get
            {
                return this.property_displayMode;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetOrThrowIfReadOnly(ref this.property_displayMode, value);
            }
        }

        /// <summary>
        /// Backs debugGui and defaults to false.
        /// </summary>
        private bool property_debugGui;

        /// <summary>
        /// Supporting schemas so that clients can gracefully handle old versions
        /// of the serialized data structures.
        /// Any time the serialized data structure is changed in a way that cannot
        /// be handled deterministically by the serializer (i.e. adding/removing
        /// fields does not count) then the schema version should be increased.
        /// This must be a literal constant.
        /// </summary>
        private const int GuiConfigCurrentSchema = 1;

        /// <summary>
        /// The four fields from here carry true initializers, which is where their properties'
        /// defaults come from.
        /// </summary>
        private bool property_permitRememberAuthentication = true;

        private bool property_showNeedHelp = true;

        /// <summary>
        /// displayTranslatedError and displayUntranslatedError both start true, so neither error
        /// form is suppressed by default.
        /// </summary>
        private bool property_displayTranslatedError = true;

        private bool property_displayUntranslatedError = true;

        /// <summary>
        /// Private yet still a data member, so the schema number is written and read with the
        /// settings even though nothing outside the class can set it; a new object records the
        /// current schema, 1, while a deserialized one keeps whatever value was stored.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        [ValnovanUtil.Serialization.Registry.DataMemberDwordAttribute(ValueName
            = "AuthenticationWizard.Configuration.GuiSchema")]
        private int guiSchema = GuiConfigCurrentSchema;

        /// <summary>
        /// Writes a populated instance to a fresh registry key, reads it back as a new instance,
        /// then deletes the keys it created.
        /// </summary>
        public static void UnitTest()
        {
            // Parent key under the current user's hive; the per-run key is created beneath it and
            // removed before it.
            const string TestSubKey = @"HKCU\SOFTWARE\ValnovanAuthenticationTest";
            String subKeyName;
            Random random = new Random();
            Valnovan.Gui.Configuration originalItem = new Valnovan.Gui.Configuration();
            // A random suffix gives each run its own key; if random.Next() returned 42, the key
            // would be
            // HKCU\SOFTWARE\ValnovanAuthenticationTest\RegistrySerialization\SerializationTest42.
            subKeyName = String.Format(
                @"{0}\RegistrySerialization\SerializationTest{1}",
                TestSubKey, random.Next());
            originalItem.agentString = "Agent";
            originalItem.host = "host";
            originalItem.customEnrollmentPortalUrl = new Uri("http://portalUrl");
            originalItem.customHelpTooltip = "helpToolip";
            originalItem.customHelpUrl = new Uri("http://helpUrl");
            originalItem.errorPostfix = "errorPostfix";
            originalItem.iKey = "ikey";
            originalItem.sKey = "skey";

            // Serializes every member carrying a registry attribute to subKeyName, including the
            // inherited values set just above.
            ValnovanUtil.Serialization.Registry.SerializeObject(
                originalItem, subKeyName, null);

            // Reads the same key back into a new Configuration; the returned object is not kept.
            ValnovanUtil.Serialization.Registry.DeserializeObject<Valnovan.Gui.Configuration>(subKeyName, null, null);

            // The per-run key is deleted before the parent test key, removing the deeper key
            // first.
            ValnovanUtil.DeleteRegistryKey(subKeyName);
            ValnovanUtil.DeleteRegistryKey(TestSubKey);

        }

        /// <summary>
        /// Creates a deep copy of the object.
        /// </summary>
        /// <returns>An identical deep-copy of this object.</returns>
        override public object Clone()
        {
            // base.Clone creates the copy and handles the inherited settings; the lines below fill
            // in the GUI settings through their setters.
            Configuration newSettings = (Configuration)(base.Clone());
            // Clearing the flag directly, instead of through the readOnly setter, leaves the copy
            // writable so the setter calls below can go through SetOrThrowIfReadOnly even when the
            // source is read-only.
            newSettings.property_readOnly = false;
            // Value-type settings such as these booleans are copied by plain assignment.
            newSettings.displayTopmost = this.displayTopmost;
            newSettings.displayTranslatedError = this.displayTranslatedError;
            newSettings.displayUntranslatedError
                = this.displayUntranslatedError;
            // Strings are immutable in .NET, so sharing the same string between original and copy
            // is enough for a deep copy.
            newSettings.errorPostfix = this.errorPostfix;
            newSettings.autoPush = this.autoPush;
            newSettings.permitRememberAuthentication
                = this.permitRememberAuthentication;
            newSettings.permitEnrollment = this.permitEnrollment;
            // Each Uri is rebuilt from its string form so the copy holds its own instance; the
            // null check is needed because calling ToString on a null Uri would throw, and in that
            // case the copy keeps whatever base.Clone left in that field.
            if (this.customEnrollmentPortalUrl != null)
            {
                newSettings.customEnrollmentPortalUrl =
                    new Uri(this.customEnrollmentPortalUrl.ToString());
            }
            if (this.customHelpUrl != null)
            {
                newSettings.customHelpUrl = new Uri(
                    this.customHelpUrl.ToString());
            }
            // Like errorPostfix, the tooltip string is shared rather than duplicated.
            newSettings.customHelpTooltip = this.customHelpTooltip;
            newSettings.showNeedHelp = this.showNeedHelp;
            newSettings.passcodePermitOnlyValnovanBypass
                = this.passcodePermitOnlyValnovanBypass;
            newSettings.guiErrorOnDisabledMobileOtp
                = this.guiErrorOnDisabledMobileOtp;
            newSettings.showCloseButton = this.showCloseButton;
            newSettings.debugGui = this.debugGui;
            newSettings.displayMode = this.displayMode;
            // Copying guiSchema keeps the source's schema number, so a clone of an object read
            // from an older stored schema still carries that number rather than the current
            // constant.
            newSettings.guiSchema = this.guiSchema;
            // Read-only state is copied last, after every setter has run, so a read-only original
            // yields a read-only copy without the earlier assignments being blocked.
            newSettings.readOnly = this.readOnly;
            // The result is typed as object to satisfy ICloneable, so callers cast it back to
            // Configuration.
            return newSettings;
        }
    }
}
