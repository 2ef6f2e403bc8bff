/*
 * Drives a developer window that collects login-prompt inputs, runs the authentication wizard with
 * them and reports what came back. The window is its own data context, so the XAML text boxes and
 * radio buttons bind straight to its properties; most of them are plain fields, while the URL
 * strings and the fail-policy pair write through into the shared Configuration object held in
 * guiConfig. The Authenticate handler reads that object plus the window's fields, builds push
 * parameters and a client IP source, calls the wizard, then formats the result, copies it to the
 * clipboard and shows it. Four more handlers replace guiConfig with a copy loaded from the
 * registry or clipboard, or save it there, and raise change notices for the fail-policy properties
 * that derive from it. A small markup-extension converter maps enum values to and from their
 * constant names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Net;
using System.IO;

using Microsoft.Win32;
using Valnovan;
using static ValnovanUtil;
using static ValnovanUtil.Serialization;
using static ValnovanUtil.Logger;
using static ValnovanUtil.Gui;

namespace Valnovan.Gui
{
    /// <summary>
    /// Interaction logic for AuthenticationTestHarness.xaml
    /// </summary>
    public partial class AuthenticationTestHarness : Window, INotifyPropertyChanged
    {
        #region singleton strategy
        /// <summary>
        /// For connecting GUI within a singleton strategy.
        /// </summary>
        public static AuthenticationTestHarness testHarness { get; private set; }
        #endregion

        /// <summary>
        /// Backing field for guiConfig; the constructor and the load handlers replace the whole
        /// object, so other code must read it through the property rather than keep a reference to
        /// the old object.
        /// </summary>
        private Configuration property_guiConfig = new Configuration();
        /// <summary>
        /// Valnovan configuration.
        /// </summary>
        /// <remarks>
        /// READ-ONLY property, fires
        /// <see cref="PropertyChanged" />.
        /// Note that it only notification capability is to reassign
        /// a new object, and so we must excercise care to not copy
        /// this object unnecessarily.
        /// </remarks>
        public Configuration guiConfig
        {
            get { return property_guiConfig; }
            private set
            {
                // Only a new object raises the notification. Changing a field inside the
                // Configuration raises nothing, which is why the fail-policy setters and the load
                // handlers raise the fail-open and fail-closed notices themselves.
                this.ChangePropertyFieldAndNotifyObject<Configuration>(
                  this.PropertyChanged, ref this.property_guiConfig,
                  value);
            }
        }

        // Mutable parameters.
        private string property_valnovanUsername;
        /// <summary>
        /// Name of user trying to log in.
        /// </summary>
        /// <remarks>
        /// Associated event documentation:
        /// <see cref="AuthenticationTestHarness.Button_Click" />.
        /// Read-write property, fires <see cref="PropertyChanged" />.
        /// </remarks>
        public string valnovanUsername
        {
            get { return this.property_valnovanUsername; }
            set
            {
                this.ChangePropertyFieldAndNotifyString(
                    this.PropertyChanged, ref this.property_valnovanUsername,
                    value);
            }
        }

        /// <summary>
        /// Stays null until typed into; null, empty or whitespace-only text means the Authenticate
        /// handler leaves the client IP on automatic selection.
        /// </summary>
        private string property_sourceIpString;
        /// <summary>
        /// IP address as user came in from, or null if not relevant.
        /// </summary>
        /// <remarks>
        /// Associated event documentation:
        /// <see cref="AuthenticationTestHarness.Button_Click" />.
        /// Read-write property, fires <see cref="PropertyChanged" />.
        /// </remarks>
        public string sourceIpString
        {
            get { return this.property_sourceIpString; }
            set
            {
                this.ChangePropertyFieldAndNotifyString(
                    this.PropertyChanged, ref this.property_sourceIpString,
                    value);
            }
        }
        /// <summary>
        /// Parameters for Valnovan Push API version 2.
        /// </summary>
        /// <remarks>
        /// <see cref="Authentication.PushParameters" /> Read-write property, NO
        /// notificaitons.
        /// </remarks>
        public Authentication.PushParameters pushParameters { get; private set; }
        /// <summary>
        /// Per-user information to display in Valnovan Push.
        /// </summary>
        /// <remarks>
        /// Read-write property, NO
        /// notificaitons.
        /// </remarks>
        public Dictionary<string, string> pushInfo { get; private set; }

        /// <summary>
        /// Sent to the wizard on each run, and overwritten by the Authenticate handler when the
        /// wizard returns a non-blank token and asks for it to be stored.
        /// </summary>
        private string property_serviceTrustToken;
        /// <summary>
        /// The token string that tells the service to trust this machine.
        /// </summary>
        /// <remarks>
        /// Read-write property, fires <see cref="PropertyChanged" />.
        /// </remarks>
        public string serviceTrustToken
        {
            get { return this.property_serviceTrustToken; }
            set
            {
                this.ChangePropertyFieldAndNotifyString(
                    this.PropertyChanged, ref this.property_serviceTrustToken,
                    value);
            }
        }

        private string property_customEnrollmentPortalUrlString;
        /// <summary>
        /// A custom enrollment URL string, used only in <b>during initial
        /// setup and NOT during authentication.</b>
        /// </summary>
        /// <remarks>
        /// DEPRECATED.  Read-write property, fires
        /// <see cref="PropertyChanged" />.
        /// </remarks>
        public string customEnrollmentPortalUrlString
        {
            get { return this.property_customEnrollmentPortalUrlString; }
            set
            {
                // The text box for this property uses the default update trigger, so this setter
                // runs when the box loses focus, not on every keystroke. A text that does not parse
                // as an absolute URI throws UriFormatException before it is kept. The config URI is
                // rebuilt only when the helper reports a changed value.
                if(!string.IsNullOrEmpty(value))
                {
                    new Uri(value);
                }

                if(this.ChangePropertyFieldAndNotifyString(
                    this.PropertyChanged,
                    ref this.property_customEnrollmentPortalUrlString, value))
                {
                    this.guiConfig.customEnrollmentPortalUrl = new Uri(
                        this.property_customEnrollmentPortalUrlString);
                }
            }
        }

        private string property_customHelpUrlString;
        /// <summary>
        /// A custom URL string, used only in <b>during initial setup and NOT
        /// during authentication.</b>
        /// </summary>
        /// <remarks>
        /// DEPRECATED.  Read-write property, fires
        /// <see cref="PropertyChanged" />.
        /// </remarks>
        public string customHelpUrlString
        {
            get { return this.property_customHelpUrlString; }
            set
            {
                // Same rule as the enrollment URL: the text must parse as an absolute URI before
                // it is kept, and the config URI is rebuilt only on change.
                if(!string.IsNullOrEmpty(value))
                {
                    new Uri(value);
                }

                if(this.ChangePropertyFieldAndNotifyString(
                    this.PropertyChanged, ref this.property_customHelpUrlString,
                    value))
                {
                    this.guiConfig.customHelpUrl = new Uri(
                        this.property_customHelpUrlString);
                }
            }
        }

        /// <summary>
        /// Specification of the <see cref="Configuration.failPolicy" />
        /// to use when Valnovan authentication cannot be reached.
        /// </summary>
        /// <remarks>
        /// Valnovan defines the fail-open and fail-closed policies.  <br />
        /// <b>
        /// To see the effect of this value, you must call the Valnovan
        /// branding and/or authentication APIs again.
        /// </b>
        /// Read-write property, fires
        /// <see cref="PropertyChanged" /> and
        /// <see cref="ValnovanFailClosed" /> notifications.
        /// </remarks>
        public bool ValnovanFailOpen
        {
            get
            {
                // Derived entirely from guiConfig.failPolicy with no field of its own, so any
                // replacement of guiConfig needs an explicit notice for this property and its
                // fail-closed partner.
                if(this.guiConfig.failPolicy.Equals(
                    Authentication.FailOpen))
                {
                    return true;
                }
                else if(this.guiConfig.failPolicy.Equals(
                    Authentication.FailSecure))
                {
                    return false;
                }
                else
                {
                    // Any policy other than the two built-in ones, for example one read back from
                    // the registry or clipboard, makes this getter and the fail-closed getter
                    // throw InvalidOperationException.
                    throw new InvalidOperationException(
                        "Test harness does not support custom fail modes");
                }
            }
            set
            {
                Authentication.CommunicationFailurePolicy
                    newVal;
                // true maps to fail-open and false to fail-secure, the mirror image of the
                // fail-closed setter.
                if(value)
                {
                    newVal = Authentication.FailOpen;
                }
                else
                {
                    newVal = Authentication.FailSecure;
                }

                // Example: the policy is fail-secure and the tester checks Fail open. This setter
                // gets true, newVal is fail-open, the guard passes and both notices fire. WPF then
                // unchecks Fail closed, whose setter gets false, maps that to fail-open as well,
                // finds it already set and does nothing, so each click raises exactly one pair of
                // notices.
                if(this.guiConfig.failPolicy != newVal)
                {
                    this.guiConfig.failPolicy = newVal;
                    // The first call names the property whose setter is running; the second covers
                    // the partner property, which reads the same policy and so has changed too.
                    this.NotifyPropertyChangedFromSetter(
                        PropertyChanged);
                    this.NotifyPropertyChanged(
                        PropertyChanged, "ValnovanFailClosed");
                }
            }
        }

        /// <summary>
        /// Specification of the <see cref="Configuration.failPolicy" />
        /// to use when Valnovan authentication cannot be reached.
        /// </summary>
        /// <remarks>
        /// Valnovan defines the fail-open and fail-closed policies.  <br />
        /// <b>
        /// To see the effect of this value, you must call the Valnovan
        /// branding and/or authentication APIs again.
        /// </b>
        /// Read-write property, fires
        /// <see cref="PropertyChanged" /> and
        /// <see cref="ValnovanFailOpen" /> notifications.
        /// </remarks>
        public bool ValnovanFailClosed
        {
            get
            {
                if(this.guiConfig.failPolicy.Equals(Authentication.FailSecure))
                {
                    return true;
                }
                else if(
                    this.guiConfig.failPolicy.Equals(Authentication.FailOpen))
                {
                    return false;
                }
                else
                {
                    throw new InvalidOperationException(
                        "Test harness does not support custom fail modes");
                }
            }
            set
            {
                Authentication.CommunicationFailurePolicy
                    newVal;
                if(value)
                {
                    newVal = Authentication.FailSecure;
                }
                else
                {
                    newVal = Authentication.FailOpen;
                }

                // Same guard as the fail-open setter: when the radio button being unchecked writes
                // back the opposite value, it maps to the policy already set and nothing fires.
                if(this.guiConfig.failPolicy != newVal)
                {
                    this.guiConfig.failPolicy = newVal;
                    this.NotifyPropertyChangedFromSetter(
                        PropertyChanged);
                    this.NotifyPropertyChanged(
                        PropertyChanged, "ValnovanFailOpen");
                }
            }
        }
        #region PropertyChanged and INotifyPropertyChanged members
        /// <summary>
        /// Identifies changed properties.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public AuthenticationTestHarness()
        {
            // agentString is set on the object the property holds after this assignment, so it
            // must stay after it.
            this.guiConfig = new Configuration();
            this.guiConfig.agentString = "CsharpTestHarness";
            // Both objects must exist before InitializeComponent, because the markup binds text
            // boxes into properties of pushParameters and those bindings resolve against the instance
            // present then; the property has no change notice, so replacing it later would leave
            // the boxes writing to the old object.
            this.pushParameters = new Authentication.PushParameters();
            this.pushInfo = new Dictionary<string, string>();

            // Make this GUI tell its child GUIs to mimic it.
            this.DataContext = this;
            // The static property always points to the most recently constructed window;
            // constructing another one replaces it.
            testHarness = this;

            // Runs last so that DataContext and every object the bindings reach are already in
            // place when the markup loads.
            InitializeComponent();
        }

        /// <summary>
        /// Show the Test Harness window outside of the
        /// normal 2FA UI
        /// context.
        /// </summary>
        public static void ShowTestHarness()
        {
            // Logger settings are built and applied before the window exists, so the lines the
            // Authenticate handler writes go to the log configured here.
            ValnovanUtil.Logger.Configuration testHarnessConfig =
                new ValnovanUtil.Logger.Configuration();
            testHarnessConfig.targetFileNodeName = "ValnovanCsharpTestHarness.log";

            testHarnessConfig.targetDirectoryType =
                TargetDirectoryType.ExecutingUsersAppFolderSubfolder;

            // The level is set before Initialize, so DEBUG is already in effect for the process
            // info written next.
            Logger.globalLogger.LogLevel = LogLevel.DEBUG;
            Logger.globalLogger.enableLogging = true;
            Logger.globalLogger.Initialize(testHarnessConfig);
            Logger.globalLogger.LogProcessInfo();

            // Do the pop-up given this installation type.
            AuthenticationTestHarness test = new AuthenticationTestHarness();
            // ShowDialog blocks until the window closes, so this method returns only after the
            // tester is done.
            test.ShowDialog();
        }

        // ########################################################
        // ### Gui event handlers
        /// <summary>
        /// Numeric key pressed
        /// </summary>
        private void TextBoxPermitOnlyNumericKeys(
            object sender, TextChangedEventArgs e)
        {
            // Shared by every digits-only box; sender is cast with as, so this handler expects to
            // be attached only to TextBox controls.
            TextBox textBox = sender as TextBox;

            int x = textBox.SelectionStart;
            int selectionLength = textBox.SelectionLength;

            string setMe = string.Empty;
            // Keeps only characters that Char.IsDigit accepts, which includes Unicode decimal
            // digits from other scripts, not just 0 to 9.
            foreach(char c in textBox.Text.ToCharArray())
            {
                if(Char.IsDigit(c))
                {
                    setMe += c.ToString();
                }
            }
            // Assigning Text moves the caret, so the old position is restored and clamped to the
            // new length. Example: typing x after 12 gives 12x with the caret at 3; the filter
            // leaves 12, of length 2, so the caret goes to 2. The TextChanged raised by this
            // assignment finds only digits and changes nothing.
            textBox.Text = setMe;

            // Restore the cursor if we can.
            textBox.SelectionStart = x <= textBox.Text.Length ?
                x : textBox.Text.Length;
        }

        /// <summary>
        /// Callback for button click, executes token authentication.
        /// </summary>
        /// <remarks>
        /// Event documentation:  This button loads the
        /// <see cref="pushParameters"/> and
        /// <see cref="pushInfo" /> parameters used for Valnovan Push API 2
        /// calls.  Username, which determines if the user must do 2FA
        /// with Valnovan, is the <see cref="valnovanUsername" /> property.
        /// Source IP, which optionally determines if the user must do 2FA
        /// with Valnovan, is determined by:  <br />
        /// (1) If <see cref="sourceIpString"/> is not null and parseable, use
        /// that.  <br />
        /// (2) Otherwise, sample the endpoint's public IP address, or a
        /// Windows-enforced Internet/loopback/WAN IP address.
        /// </remarks>
        /// <param name="sender">The originator of the event.
        /// </param>
        /// <param name="e">The event data.</param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Starts as automatic selection and is replaced only by an address that parsed
            // successfully from the Source IP box.
            Authentication.ClientIpSource sourceIp =
                Authentication.ClientIpSource.Automatic;
            IPAddress parsedIp = null;

            // Figure out a services URL.
            if(!string.IsNullOrEmpty(this.customEnrollmentPortalUrlString))
            {
                // The URL strings are re-applied to guiConfig on every run, so a non-empty box
                // wins over any URL that a registry or clipboard load put into the configuration;
                // an empty box leaves the loaded value alone.
                this.guiConfig.customEnrollmentPortalUrl =
                    new Uri(this.customEnrollmentPortalUrlString);
            }

            // Figure out a help URL.
            if(!string.IsNullOrEmpty(this.customHelpUrlString))
            {
                this.guiConfig.customHelpUrl =
                    new Uri(this.customHelpUrlString);
            }

            // Ensure we can pass push parameters as needed.
            Authentication.PushParameters passParameters = null;
            // The wizard receives null push parameters unless at least one field has text, and the
            // copy carries only non-empty fields, so an empty box is never sent as an empty
            // string.
            if(!string.IsNullOrEmpty(
                    this.pushParameters.displayUserActionVerb) ||
                !string.IsNullOrEmpty(
                    this.pushParameters.displayUsernameOverride))
            {
                passParameters =
                    new Authentication.PushParameters();
                if(!string.IsNullOrEmpty(
                        this.pushParameters.displayUserActionVerb))
                {
                    passParameters.displayUserActionVerb =
                        this.pushParameters.displayUserActionVerb;
                }

                if(!string.IsNullOrEmpty(
                        this.pushParameters.displayUsernameOverride))
                {
                    passParameters.displayUsernameOverride =
                        this.pushParameters.displayUsernameOverride;
                }
            }

            // AdditionalDisplayInfo is a sub-parameter of
            // PushParameters.
            if(this.pushInfo.Count > 0)
            {
                // Created here only when neither display text was set but extra display info
                // exists, so the dictionary still has an object to travel in.
                if(passParameters == null)
                {
                    passParameters =
                        new Authentication.PushParameters();
                }

                // The dictionary itself is assigned, not copied, so the wizard sees the same
                // instance the window holds.
                passParameters.additionalDisplayInfo =
                    this.pushInfo;
            }

            // Determine final IP address constant given the mode
            // (or show an error).
            if(!string.IsNullOrWhiteSpace(this.sourceIpString))
            {
                if(
                    IPAddress.TryParse(
                        this.sourceIpString, out parsedIp))
                {
                    sourceIp =
                        Authentication.ClientIpSource.CreateSpecified(
                            parsedIp);
                }
                else
                {
                    // A bad address ends the run here, before the wizard is shown and before
                    // anything is logged or copied.
                    MessageBox.Show(
                        this, "Error parsing IP address",
                        null, MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                    return;
                }
            }

            Logger.globalLogger.WriteLine(null, LogLevel.INFO);
            Logger.globalLogger.WriteLine("Displaying authentication wizard",
                LogLevel.INFO);


            // The wizard gets the whole guiConfig, including the fail policy and URLs set above,
            // plus the user, IP source, optional push parameters and current trust token;
            // everything below reads only the returned ShowResult.
            ShowResult result = AuthenticationWizard
                .ShowUseActiveWindowParent(this.guiConfig,
                    this.valnovanUsername, sourceIp, passParameters,
                    this.serviceTrustToken);

            string resultString = "";
            // When the outcome came from the fail policy rather than the service, the exception
            // behind it is reported with type, message and stack trace. This branch reads
            // failureException without a null check, so it relies on that field being set whenever
            // setByRemotingFailurePolicy is true.
            if(result.authenticationResult.setByRemotingFailurePolicy)
            {
                resultString += String.Format(
                    "\nAuth info:  allowed={0} " +
                    "SetByFailPolicy ", result.authenticationResult.allow);
                resultString += String.Format(
                    "\n   Failure:  {0}:{1}",
                    result.authenticationResult.failureException
                        .GetType().Name,
                    result.authenticationResult.failureException.Message);
                resultString += String.Format("\n{0}",
                    result.authenticationResult.failureException.StackTrace);
            }
            else
            {
                resultString += String.Format(
                    "\nAuth info:  allowed={0}",
                    result.authenticationResult.allow);

                // Token handling happens only for outcomes that were not decided by the fail
                // policy.
                if(!String.IsNullOrWhiteSpace(
                    result.authenticationResult.serviceTrustToken))
                {
                    // The token is kept for the next run only when the result asks for it to be
                    // stored; the Trust token box updates through the property's change notice.
                    if(result.storeTrustToken)
                    {
                        this.serviceTrustToken =
                            result.authenticationResult.serviceTrustToken;
                    }

                    // The token is shown only when access was allowed, and it lands on the same
                    // line as the allowed flag because its format has no leading newline.
                    if(result.authenticationResult.allow)
                    {
                        resultString +=
                            String.Format("   Trust Token:  {0}",
                            result.authenticationResult.serviceTrustToken);
                    }
                }
            }

            // The user facts, cancellation flag and any failure outside the authentication result
            // are added in every case, after either branch above.
            resultString += String.Format(
                "\nUser info:  known={0}, can auth={1}, bypass={2}",
                result.knownUser, result.canAuthenticate, result.canBypass);

            if(result.cancelled)
            {
                resultString += "\nCANCELLED";
            }

            // The second format uses the exception's ToString, which repeats type and message and
            // adds the stack trace.
            if(result.nonresultFailure != null)
            {
                resultString += String.Format(
                    "\nNon-Result Failure:  {0}:  {1}",
                    result.nonresultFailure.GetType().Name,
                    result.nonresultFailure.Message);
                resultString += String.Format(
                    "\n{0}",
                    result.nonresultFailure);
            }

            // The full text is copied before the box appears, so it is on the clipboard even if
            // the tester just dismisses the box.
            Clipboard.SetData(DataFormats.Text, resultString);

            // Only the icon depends on the outcome, information for allowed and warning otherwise;
            // the title and text are the same.
            if(result.authenticationResult.allow)
            {
                MessageBox.Show(
                    this, resultString, "Results",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
            else
            {
                MessageBox.Show(
                    this, resultString, "Results",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Callback that reads <see cref="guiConfig" /> from the clipboard
        /// and populates <see cref="AuthenticationTestHarness.guiConfig" />.
        /// </summary>
        /// <param name="sender">The originator of the event.</param>
        /// <param name="e">The event data.</param>
        private void Click_LoadClipboard(object sender, RoutedEventArgs e)
        {
            // Only Unicode text is read, which is the format Clipboard.SetText writes when the
            // save handler runs.
            if(Clipboard.ContainsText(TextDataFormat.UnicodeText))
            {
                Configuration deserializedConfig = null;
                // The helper reports failure by returning the exception instead of throwing, so
                // guiConfig is replaced only when it returns null.
                Exception exceptionThrown =
                    SafeDataContractSerializerDeserialize<Configuration>(
                        Clipboard.GetText(TextDataFormat.UnicodeText),
                            out deserializedConfig);
                if(exceptionThrown == null)
                {
                    // See the chain.
                    this.guiConfig = deserializedConfig;
                    // Replacing guiConfig announces only guiConfig itself, so the two fail-policy
                    // properties, which now read from the new object, are announced by hand. The
                    // window's URL strings, username, IP and token are separate fields and keep
                    // their current values.
                    this.NotifyPropertyChanged(PropertyChanged, "ValnovanFailOpen");
                    this.NotifyPropertyChanged(PropertyChanged, "ValnovanFailClosed");
                }
                else
                {
                    // On failure a Windows Forms message box appears over the active window, and
                    // the current configuration is left as it was.
                    ShowMessageBoxOverActiveWindow(
                        String.Format(
                            "Deserialization error {0}:  {1}",
                            exceptionThrown.GetType().Name,
                            exceptionThrown.Message),
                        null,
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Asterisk,
                        System.Windows.Forms.MessageBoxDefaultButton.Button1);
                }
            }
            else
            {
                ShowMessageBoxOverActiveWindow(
                    "No text on clipboard to read from!",
                    null,
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Asterisk,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Callback that serializes
        /// <see cref="AuthenticationTestHarness.guiConfig" />
        /// to the clipboard.  
        /// </summary>
        /// <param name="sender">The originator of the event.</param>
        /// <param name="e">The event data.</param>
        private void Click_SaveClipboard(object sender, RoutedEventArgs e)
        {
            // Same return-the-exception pattern as the loader; the clipboard is written only when
            // serialization succeeded, so a failure leaves its previous contents in place.
            string serializedConfig = null;
            Exception exceptionThrown =
                SafeDataContractSerializerSerialize<Configuration>(
                    this.guiConfig, out serializedConfig);
            if(exceptionThrown == null)
            {
                // Clipboard.SetText without a format argument writes Unicode text, matching what
                // the load handler checks for.
                Clipboard.SetText(serializedConfig);
            }
            else
            {
                ShowMessageBoxOverActiveWindow(
                    String.Format(
                        "Serialization error {0}:  {1}",
                        exceptionThrown.GetType().Name,
                        exceptionThrown.Message),
                    null,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Registry key to load/save from the Valnovan authentication Test Harness.
        /// </summary>
        public const string RegistryKey_Settings =
            @"HKEY_CURRENT_USER\SOFTWARE\Valnovan Security\TestHarness";

        /// <summary>
        /// Callback that reads <see cref="guiConfig" /> from the
        /// Windows registry and populates
        /// <see cref="AuthenticationTestHarness.guiConfig" />.  Tells the
        /// user if this didn't work.
        /// </summary>
        /// <param name="sender">The originator of the event.</param>
        /// <param name="e">The event data.</param>
        private void Click_LoadRegistry(object sender, RoutedEventArgs e)
        {
            // The assignment runs inside the lambda only after the read returns, so if the read
            // throws, guiConfig keeps its old object; the handler treats a non-null return from
            // DoNothrow as the failure.
            Exception exception = DoNothrow(() =>
                this.guiConfig =
                    ValnovanUtil.Serialization.Registry.DeserializeObject
                        <Configuration>(
                        RegistryKey_Settings, null, null));
            if(exception == null)
            {
                // Same manual notices as the clipboard load, needed because the guiConfig setter
                // announces only guiConfig.
                this.NotifyPropertyChanged(PropertyChanged, "ValnovanFailOpen");
                this.NotifyPropertyChanged(PropertyChanged, "ValnovanFailClosed");

                // Clones the loaded configuration and then round-trips it through
                // DataContractSerializer; both run after a successful load and outside DoNothrow.
                Configuration clone = (Configuration)this.guiConfig.Clone();
                DataContractSerializerTest<Configuration>(this.guiConfig);
            }
            else
            {
                ShowMessageBoxOverActiveWindow(
                    String.Format(
                        "Load error {0}:  {1}",
                        exception.GetType().Name,
                        exception.Message),
                    null,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Writes the object with DataContractSerializer into memory, reads the XML back as a
        /// string, then deserializes it from the same bytes, so a type that cannot make the round
        /// trip throws here.
        /// </summary>
        private static void DataContractSerializerTest<TestType>(
            TestType testObject)
        {
            DataContractSerializer serializer =
                new DataContractSerializer(typeof(TestType));

            MemoryStream outputStream = new MemoryStream();

            serializer.WriteObject(outputStream, testObject);

            // WriteObject leaves the position at the end; without this rewind, ReadToEnd would
            // return an empty string.
            outputStream.Seek(0, SeekOrigin.Begin);
            // false turns off byte-order-mark detection, so the reader decodes with its default
            // UTF-8.
            StreamReader outputStreamReader =
                new StreamReader(outputStream, false);
            string serialString = outputStreamReader.ReadToEnd();

            // Simulate a deserialization.
            outputStream.Seek(0, SeekOrigin.Begin);
            // The stream was rewound again just above, because ReadToEnd left it at the end and
            // ReadObject would otherwise find no data to read.
            TestType loadedObject = (TestType)serializer.ReadObject(outputStream);
        }

        /// <summary>
        /// Callback that serializes
        /// <see cref="AuthenticationTestHarness.guiConfig" />
        /// to the Windows registry.  Tells the user if this
        /// didn't work.
        /// </summary>
        /// <param name="sender">The originator of the event.</param>
        /// <param name="e">The event data.</param>
        private void Click_SaveRegistry(object sender, RoutedEventArgs e)
        {
            // Success is silent; only a non-null return from DoNothrow produces a message.
            Exception exception = DoNothrow(() =>
                ValnovanUtil.Serialization.Registry.SerializeObject(this.guiConfig,
                    RegistryKey_Settings, new Configuration()));
            if(exception != null)
            {
                ShowMessageBoxOverActiveWindow(
                    String.Format(
                        "Save error {0}:  {1}",
                        exception.GetType().Name,
                        exception.Message),
                    null,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1);
            }
        }
    }

    /// <summary>
    /// Converts enums to strings, and vice-versa; connects Enums to
    /// the Gui.
    /// </summary>
    /// <remarks>
    /// A bit slow (can be 3x slower than hand-done), but definitely
    /// safer.
    /// </remarks>
    [ValueConversion(typeof(object), typeof(bool))]
    public class EnumToStringByConstantNameConverter : MarkupExtension,
        IValueConverter
    {
        /// <summary>
        /// One instance shared by every markup use, created on first request.
        /// </summary>
        private static EnumToStringByConstantNameConverter globalConverter;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public EnumToStringByConstantNameConverter()
        {
        }

        #region Markup handling
        /// <summary>
        /// The Markup handler.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // serviceProvider is ignored and every XAML reference to the extension gets this same
            // converter; the converter holds no per-use state, so sharing it changes no result.
            if(globalConverter == null)
            {
                globalConverter = new EnumToStringByConstantNameConverter();
            }
            return globalConverter;
        }
        #endregion

        #region Converting enums to/from names of constants
        /// <summary>
        /// Convert enums to strings.
        /// </summary>
        /// <param name="value">The enum (maybe null) to convert.</param>
        /// <param name="targetType">Parameter could be used to
        /// specialize this method to specific enum
        /// types.  As of 6/23/2014, we're using a more general
        /// method.</param>
        /// <param name="parameter">A parameter that tells us the
        /// types of the enums.</param>
        /// <param name="culture">Culture (parameter currently
        /// unused).</param>
        /// <returns>The converted value, an (I think) strictly
        /// immutable string, from a non-frozen object.</returns>
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            object converted = null;
            // The as cast already rules out null, and any non-enum value converts to null.
            // Enum.ToString gives the constant name, for example DayOfWeek.Monday becomes Monday,
            // a comma-separated list for combined flags, or the number when no constant matches.
            if(value != null && value as Enum != null)
            {
                converted = ((Enum)value).ToString();
            }
            return converted;
        }

        /// <summary>
        /// Convert strings to enums regardless of enum type.
        /// </summary>
        /// <param name="value">The value (maybe null) to convert, has
        /// name of enum.</param>
        /// <param name="targetType">Parameter could be used to
        /// specialize this method to specific enum
        /// types.  As of 6/23/2014, we're using a more general
        /// method.</param>
        /// <param name="parameter">A parameter that tells us the
        /// types of the enums.</param>
        /// <param name="culture">Culture (parameter currently
        /// unused).</param>
        /// <returns>The converted value, an enum, or
        /// null.</returns>
        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            object converted = null;
            // The enum type comes from the converter parameter, not from targetType, so every
            // binding that uses ConvertBack must pass the enum type as ConverterParameter.
            Type enumType = parameter as Type;
            if(value != null)
            {
                // Enum.Parse is case-sensitive here and also accepts numeric text. A null type
                // throws ArgumentNullException and an unknown name throws ArgumentException, so a
                // null value is the only input that yields null without an exception.
                converted = Enum.Parse(enumType, value.ToString());
            }
            return converted;
        }
        #endregion
    }
}
