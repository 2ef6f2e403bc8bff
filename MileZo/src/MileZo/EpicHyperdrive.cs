/*
 * Implements a COM-visible Epic authentication device that checks an Epic user login with the
 * Valnovan authentication wizard and returns a SAML assertion to Epic. Initialize loads and checks
 * the configuration, PrepareAction tells Epic which keys to send, and PerformAction runs the
 * wizard with those keys and pulls the assertion from the response. The shared configuration field
 * stays null until Initialize succeeds, and each later entry point checks it. Errors returned to
 * Epic all go through GetEpicErrorMessage, so each carries a type prefix that Epic reads before
 * the text.
 */
using Valnovan;
using Gui = Valnovan.Gui;
using Util = ValnovanUtil;
using Valnovan.Gui;
using static ValnovanUtil.Serialization;
using Epic.Core.Authentication.AuthenticationCommon;
using Epic.Core.Authentication.AuthenticationInterfaces;
using System;
using System.Collections.Generic;
using Microsoft.IdentityModel.Tokens.Saml2;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace MileZo
{
    /// <summary>
    /// The COM attributes register the class under a fixed ProgId and GUID, so the host creates it
    /// through COM. Changing either value changes how it is found.
    /// </summary>
    [ComVisibleAttribute(true),
    ProgId("Valnovan.EpicHyperdrive.AuthenticationDevice"),
    GuidAttribute("E2689EEA-A635-4B5B-9C5C-A9E95C86C0E5")]
    public class AuthenticationDevice : IAuthenticationNET, IAuthenticationNETLoginResult
    {
        private const string InfoKey_EpicUsername = "UserID";
        private const string InfoKey_WindowsUsername = "DomainName";
        private const string InfoKey_ParentWindowHandle = "ParentWindowHandle";
        private const string InfoKey_Validated = "Validated";
        private const string InfoKey_SAMLAudience = "SAMLAudience";
        private const string InfoKey_SAMLToken = "SAMLToken";

        private const string Key_MachineSettings = @"HKEY_LOCAL_MACHINE\SOFTWARE\Valnovan Security\ValteLix";
        private const string Key_PolicySettings = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Valnovan Security\ValteLix";
        private const string Key_PerUserSettings = @"HKEY_CURRENT_USER\SOFTWARE\Valnovan Security\ValteLix";
        private const string ValueName_TrustToken = "Trust Token";

        private const string ErrorMessageCaption = @"Valnovan Authentication Error";

        // Placeholders for SAML token validation information
        private const string SAML_Issuer = @"https://saml-issuer.example";
        private const string SAML_AuthenticationContextClass = @"urn:oasis:names:tc:SAML:2.0:ac:classes:MobileTwoFactorContract";
        private const string SAML_CertificateFilePath = @"\MileZoHyperdrive\epickeys.pfx";      //The file path present after "appdata" (in Roaming)

        /// <summary>
        /// Host reference handed over in Initialize. It is stored only after a successful
        /// configuration check and is set back to null in Destroy.
        /// </summary>
        private IAuthenticationHostNET epicHost;
        /// <summary>
        /// Null means not initialized: it stays null before Initialize, after a failed
        /// configuration check, and it gates both PrepareAction and PerformAction.
        /// </summary>
        private Configuration configuration;

        #region IAuthenticationNET Implementation

        /// <summary>
        /// Returns true only when the configuration read from the registry passes IsValid. On any
        /// failure it returns false, sets errorMessage to a typed Epic message and shows the detail
        /// in a message box. The persistent flag is always set to false.
        /// </summary>
        public bool Initialize(IAuthenticationHostNET authHostReference, Dictionary<string, string> contextInfo, out string errorMessage, out bool persistent)
        {
            bool success = false;
            string errorDetail = null;
            errorMessage = null;
            persistent = false;

            // A second call on the same instance is refused while a valid configuration is held.
            // After a failed check the field is null again, so Initialize can be retried.
            if (configuration != null)
            {
                errorDetail = "The Valnovan authentication device has already initialized.";
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorDetail);
                Util.Logger.globalLogger.WriteLine(errorDetail);
                Util.Gui.ShowMessageBoxOverActiveWindow(errorDetail, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                return success;
            }
            
            // Read machine settings, then overlay policy settings
            Registry.DeserializeObjectNoThrow(Key_MachineSettings, out configuration, null, null);
            // The object read from the machine key goes in as the third argument, so values under
            // the policy key are read on top of the machine values.
            Registry.DeserializeObjectNoThrow(Key_PolicySettings, out configuration, this.configuration, null);

            // The agent string is set in code after both registry reads, so any registry value for
            // it is replaced.
            configuration.agentString = ClientBaseConfiguration.CreateAgentStringProductVersion("MileZo");

            Util.Logger.Configuration loggerConfig = new Util.Logger.Configuration();
            loggerConfig.targetDirectoryType = Util.Logger.TargetDirectoryType.LocalApplicationData;
            loggerConfig.targetFileNodeName = "ValteLix.log";
            
            // Debug logging is only ever switched on here, never off, so a logger already enabled
            // stays enabled.
            if (configuration.enableDebugLogging == true)
            {
                Util.Logger.globalLogger.enableLogging = true;
            }

            // Process information is logged only when Initialize on the logger returns null.
            if (Util.Logger.globalLogger.Initialize(loggerConfig) == null)
            {
                Util.Logger.globalLogger.LogProcessInfo();
            }

            string missingValueKey;

            // IsValid reports the first missing value name through missingValueKey, and that name
            // is placed in the error text.
            if (configuration.IsValid(out missingValueKey))
            {
                this.epicHost = authHostReference;
                errorMessage = null;
                success = true;
                Util.Logger.globalLogger.WriteLine("Initialize completed successfully");
            }
            else
            {
                // Format the error string and show a message box to alert the user that configuration is not ok
                errorDetail = string.Format("Configuration value {0} was not specified or is missing.  Unable to authenticate to Valnovan.", missingValueKey);
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorDetail);
                // Clearing the configuration leaves the device uninitialized, so PrepareAction and
                // PerformAction refuse to run.
                configuration = null;

                Util.Logger.globalLogger.WriteLine(errorMessage);
                Util.Gui.ShowMessageBoxOverActiveWindow(errorDetail, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }

            return success;
        }

        /// <summary>
        /// Answers Epic's question about which keys PerformAction will need. Only a User object
        /// with the LOGIN_Direct action is accepted; any other pair, or a call before a successful
        /// Initialize, returns false with neededInfo left null.
        /// </summary>
        public bool PrepareAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> contextInfo, out Dictionary<string, AuthDataRequirement> neededInfo, out string errorMessage)
        {
            bool success = false;
            string errorDetail = null;
            neededInfo = null;

            if (configuration == null)
            {
                errorDetail = "Valnovan Authentication for Epic not initialized.  Unable to authenticate.";
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, "Valnovan Authentication for Epic not initialized.  Unable to authenticate.");
                Util.Logger.globalLogger.WriteLine(errorDetail);
                Util.Gui.ShowMessageBoxOverActiveWindow(errorDetail, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                return success;
            }

            if (authObject == AuthenticationObject.User && action == AuthenticationAction.LOGIN_Direct)
            {
                neededInfo = new Dictionary<string, AuthDataRequirement>();
                neededInfo.Add(InfoKey_EpicUsername, AuthDataRequirement.Required);

                // The Windows user name key is requested only when the configuration takes the
                // user name from Windows. The Epic user ID is requested in both cases, because
                // PerformAction copies it into its result.
                if (configuration.usernameSource == EpicUsernameSource.Windows)
                {
                    neededInfo.Add(InfoKey_WindowsUsername, AuthDataRequirement.Required);
                }

                // The window handle gives the wizard a parent window, and the audience is passed
                // to it for the SAML response.
                neededInfo.Add(InfoKey_ParentWindowHandle, AuthDataRequirement.Required);
                neededInfo.Add(InfoKey_SAMLAudience, AuthDataRequirement.Required);
                errorMessage = null;
                Util.Logger.globalLogger.WriteLine("PrepareAction returned successfully");
                success = true;
            }
            else
            {
                errorDetail = "Valnovan Authentication for Epic is only valid for User logins in Direct mode.";
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, "Valnovan Authentication for Epic is only valid for User logins in Direct mode.");
                Util.Logger.globalLogger.WriteLine(errorDetail);
                Util.Gui.ShowMessageBoxOverActiveWindow(errorDetail, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }

            return success;
        }

        /// <summary>
        /// Runs the login and returns the keys Epic reads: on success, Validated set to "1", the
        /// Epic user ID and the SAML assertion. Every validation failure is thrown as
        /// PerformActionValidationException and caught at the end, so the method never lets it
        /// escape. In that case it returns an empty dictionary with failed set to true.
        /// </summary>
        public Dictionary<string, string> PerformAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> requestedInfo, out bool failed, out string errorMessage)
        {
            Dictionary<string, string> resultInfo = new Dictionary<string, string>();
            string valnovanUsername = null;
            string trustToken = null;
            Gui.ShowResult showResult = null;
            string errorDetail = null;

            // Diagnostic option: shows every key and value Epic sent before any validation takes
            // place.
            if (configuration != null && configuration.showEpicArguments)
            {
                string sMessage = string.Format("Epic object type = {0}, Action = {1}\n", authObject, action);
                sMessage += ("Keys sent by Epic listed below\n\n");

                foreach(KeyValuePair<string,string> kvp in requestedInfo)
                {
                    sMessage += string.Format("{0} = {1}\n",kvp.Key,kvp.Value);
                }

                Util.Gui.ShowMessageBoxOverActiveWindow(sMessage, "Valnovan Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }

            // The method starts out failed. Only the allow branch clears the flag, so any exit
            // that skips that branch reports failure.
            failed = true;

            try
            {
                if (configuration == null)
                {
                    errorDetail = "Valnovan Authentication for Epic not initialized.  Unable to authenticate.";
                    errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorDetail);
                    throw new PerformActionValidationException(errorMessage, errorDetail);
                }

                // The outer test rejects any pair other than User with LOGIN_Direct. The inner
                // tests only choose which of the two values to name in the message, and the
                // message has the Mismatch type.
                if (authObject != AuthenticationObject.User || action != AuthenticationAction.LOGIN_Direct)
                {
                    if (authObject != AuthenticationObject.User)
                    {
                        errorDetail = string.Format("Valnovan Authentication for Epic is only valid for User logins in Direct mode.  Epic has requested a login for a {0} object instead of a User object.  Unable to login.", (authObject).ToString());
                    }
                    else if (action != AuthenticationAction.LOGIN_Direct)
                    {
                        errorDetail = string.Format("Valnovan Authentication for Epic is only valid for User logins in Direct mode.  Epic has specified a {0} mode login instead of a Direct mode login.  Unable to login.", (action).ToString());
                    }

                    errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Mismatch, errorDetail);
                    throw new PerformActionValidationException(errorMessage, errorDetail);
                }

                // Depending on the configured username source, the name comes from either the
                // UserID key or the DomainName key. A missing key yields null, and an empty or
                // whitespace name is rejected with a Fault message.
                valnovanUsername = getValnovanUsername(requestedInfo);

                if (string.IsNullOrWhiteSpace(valnovanUsername))
                {
                    errorDetail = string.Format("Username key {0} not provided to the Valnovan authentication device.  Cannot authenticate user.",(configuration.usernameSource == EpicUsernameSource.Epic) ? InfoKey_EpicUsername : InfoKey_WindowsUsername);
                    errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Fault, errorDetail);
                    throw new PerformActionValidationException(errorMessage, errorDetail);
                }

                IntPtr parentWindowHandle = System.IntPtr.Zero;
                if (requestedInfo.ContainsKey(InfoKey_ParentWindowHandle))
                {
                    int windowHandleInt = 0;
                    // The handle arrives as decimal text, so "132456" becomes IntPtr 132456. Text
                    // that does not parse, or a missing key, leaves IntPtr.Zero and the wizard
                    // gets no parent window.
                    if (Int32.TryParse(requestedInfo[InfoKey_ParentWindowHandle],out windowHandleInt))
                    {
                        Util.Logger.globalLogger.WriteLine("windowHandleInt received. - {0}", windowHandleInt);
                        Util.Logger.globalLogger.WriteLine("User name - {0}", valnovanUsername);

                        parentWindowHandle = new IntPtr(windowHandleInt);
                    }
                }

                String epicAudience = ""; 
                // A missing audience is only logged. TryGetValue then sets epicAudience to null,
                // and null is what the wizard receives.
                if (!requestedInfo.TryGetValue(InfoKey_SAMLAudience, out epicAudience)){
                    Util.Logger.globalLogger.WriteLine("SAMLAudience key {0} not provided to the Valnovan authentication device.", InfoKey_SAMLAudience);
                }

                // trustToken is never assigned in this method, so the wizard always receives null
                // for it. The call blocks until the wizard returns its result.
                showResult = AuthenticationWizard.DoShow(parentWindowHandle, configuration, null, null, valnovanUsername, Authentication.ClientIpSource.Automatic, null, trustToken, epicAudience);

                if (showResult.authenticationResult.allow)
                {
                    failed = false;
                    errorMessage = null;
                    resultInfo[InfoKey_Validated] = "1";
                    // Copies the Epic user ID back even when the name used for authentication came
                    // from the Windows key.
                    resultInfo[InfoKey_EpicUsername] = requestedInfo[InfoKey_EpicUsername];
                    Util.Logger.globalLogger.WriteLine("Result:  Allow");
                    // An allowed result still fails unless the response yields an assertion: the
                    // catch below sets failed back to true.
                    string assertionBlockEl = parseSamlResponse(showResult.authenticationResult.samlResponse);
                    if(string.IsNullOrWhiteSpace(assertionBlockEl)) {
                        errorDetail = string.Format("Valnovan is not configured for Epic Hyperdrive. Contact your system administrator for assistance.");
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorDetail);
                        // Clearing the dictionary removes the Validated flag set above, so Epic
                        // gets an empty result rather than a partial one.
                        resultInfo.Clear(); // not validated without the assertion
                        throw new PerformActionValidationException(errorMessage, errorDetail);
                    }
                    resultInfo[InfoKey_SAMLToken] = assertionBlockEl;   
                }
                else
                {
                    if (showResult.nonresultFailure != null)
                    {
                        // The deny reasons are checked in order: a failure outside the result is
                        // reported first, then an unknown user, then a cancel, and anything else
                        // becomes a Generic message. Only the cancel case uses the Cancel type.
                        errorDetail = string.Format("Error {0}:  {1}", showResult.nonresultFailure.GetType().Name, showResult.nonresultFailure.Message);
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Unknown, errorDetail);
                    }
                    else if (!showResult.knownUser)
                    {
                        errorDetail = string.Format("User {0} is not enrolled with Valnovan.  Please contact your administrator.", valnovanUsername);
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Unknown, errorDetail);
                    }
                    else if (showResult.cancelled)
                    {
                        errorDetail = string.Format("User {0} cancelled authentication.", valnovanUsername);
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Cancel, errorDetail);
                    }
                    else
                    {
                        errorDetail = string.Format("User {0} could not be authenticated by Valnovan.", valnovanUsername);
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorDetail);
                    }

                    Util.Logger.globalLogger.WriteLine("Result:  Deny.  {0}", errorDetail);
                }

                Util.Logger.globalLogger.WriteLine("Perform Action complete.");
            }
            catch (PerformActionValidationException pex)
            {
                // Resets failed because the assertion check throws after failed has already been
                // set to false. The typed message goes to Epic, and the plain detail goes to the
                // log and the message box.
                failed = true;
                errorMessage = pex.errorMessage;
                Util.Logger.globalLogger.WriteLine(pex.errorMessageDetail);
                Util.Gui.ShowMessageBoxOverActiveWindow(pex.errorMessageDetail, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                Util.Logger.globalLogger.WriteLine("Perform Action failure {0}.", pex.errorMessage);
            }

            // On a deny that does not throw, this dictionary is empty, failed is still true and
            // errorMessage holds the deny reason.
            return resultInfo;
        }

        /// <summary>
        /// Takes the Base64 SAML response and returns the assertion element as XML text. Null means
        /// no usable assertion, and PerformAction treats that as a failed login.
        /// </summary>
        private string parseSamlResponse(string samlResponse)
        {
            if (String.IsNullOrWhiteSpace(samlResponse))
            {
                Util.Logger.globalLogger.WriteLine("No SAML token in auth response");
                return null;
            }

            // Try to decode the SAML response
            try {
                // Text that is not valid Base64 throws FormatException, which is logged and turns
                // into a null return. The decoded bytes are read as UTF-8 and trimmed before XML
                // parsing.
                byte[] data = Convert.FromBase64String(samlResponse);
                samlResponse = Encoding.UTF8.GetString(data).Trim();
            }
            catch (FormatException fe) {
                Util.Logger.globalLogger.WriteLine("Error: Unable to read SAML token as base64 string - {0}",
                                                   samlResponse);
                return null;
            }

            // Create a SAML handler
            var tokenHandler = new Saml2SecurityTokenHandler();

            // Create a reader for the SAML response and moves to the Assertion block
            // Conveniently, this assumes an unencrypted SAML response
            var reader = XmlReader.Create(new StringReader(samlResponse));
            // CanReadToken throws an exception if the assertion is empty
            reader.ReadToDescendant("saml:Assertion");
            
            // Check that the SAML response is readable
            try {
                // The reader has already been moved to the element whose qualified name is
                // saml:Assertion. CanReadToken checks that element, and any exception it throws is
                // also turned into a null return.
                if(!tokenHandler.CanReadToken(reader)) {
                    Util.Logger.globalLogger.WriteLine("Error: Unable to read SAML response");
                    return null;
                }
            }
            catch(Exception e) {
                Util.Logger.globalLogger.WriteLine("Error: exception occured while reading SAML response - {0}",
                                                   e);
                return null;
            }

            // Get the Saml2Assertion block from the saml response
            var assertionBlockEl = readAssertionElement(reader);

            // This line runs only after readAssertionElement has returned, so the log entry
            // follows the actual parse.
            Util.Logger.globalLogger.WriteLine("Parsed assertion from SAML response");

            return assertionBlockEl;
        }

        /// <summary>
        /// Special function to read the saml assertion element from a 
        /// reader that has already been moved to that block.
        /// Needed becauase System.Xml.Linq removes schema declarations
        /// from returned XElements, all other behavior is consistent.
        /// </summary>
        private static string readAssertionElement(XmlReader reader) {
            // Loads from the reader's current position, which the caller has set to the assertion
            // element, and writes the loaded nodes back out as one string.
            var doc = new XmlDocument();
            // Keeps whitespace from the source, so the returned text stays as the response laid it
            // out.
            doc.PreserveWhitespace = true;
            doc.Load(reader);
            var stringWriter = new StringWriter();
            var xmlWriter = new XmlTextWriter(stringWriter);
            doc.WriteTo(xmlWriter);
            return stringWriter.ToString();
        }

        private readonly byte[] AdditionalEntropy = System.Text.Encoding.Unicode.GetBytes("Valnovan Security");

        /// <summary>
        /// Returns null when the chosen key is absent, because TryGetValue overwrites the initial
        /// empty string with default.
        /// </summary>
        string getValnovanUsername(Dictionary<string, string> requestedInfo)
        {
            string valnovanUsername = "";

            if (configuration.usernameSource == EpicUsernameSource.Epic)
            {
                requestedInfo.TryGetValue(InfoKey_EpicUsername, out valnovanUsername);
            }
            else  // EpicUsernameSource.Windows
            {
                requestedInfo.TryGetValue(InfoKey_WindowsUsername, out valnovanUsername);
            }

            return valnovanUsername;
        }

        public void StopAction()
        {
            Util.Logger.globalLogger.WriteLine("StopAction called");
        }

        /// <summary>
        /// Epic's login outcome is ignored, and a retry is never requested.
        /// </summary>
        public void LoginResult(bool result, int resultCode, out bool tryAgain)
        {
            tryAgain = false;
        }

        /// <summary>
        /// Disposes the global logger shared across the process, so logging through it after
        /// Destroy depends on it being initialized again.
        /// </summary>
        public void Destroy()
        {
            epicHost = null;
            Util.Logger.globalLogger.Dispose();
        }

        #endregion

        #region Error Message Creation
        /// <summary>
        /// Private enumeration to specify the type of Epic error messages used
        /// </summary>
        private enum EpicErrorMessageType
        {
            Unknown = 0,
            Mismatch = 1,
            Cancel = 2,
            Generic = 3,
            Fault = 4
        }

        /// <summary>
        /// Formats an error message with the corresponding error type needed by Epic.  The error type
        /// string must be the first error in the returned message.
        /// </summary>
        /// <param name="type">Epic error message type.</param>
        /// <returns>Formatted error string</returns>
        private string GetEpicErrorMessage(EpicErrorMessageType type, string description)
        {
            // The enum value is mapped to the text Epic expects. A value outside the five named
            // members throws ArgumentException.
            string errorType = null;

            if (type == EpicErrorMessageType.Cancel)
            {
                errorType = "Cancel";
            }
            else if (type == EpicErrorMessageType.Fault)
            {
                errorType = "Fault";
            }
            else if (type == EpicErrorMessageType.Generic)
            {
                errorType = "Generic";
            }
            else if (type == EpicErrorMessageType.Mismatch)
            {
                errorType = "Mismatch";
            }
            else if (type == EpicErrorMessageType.Unknown)
            {
                errorType = "Unknown";
            }
            else
            {
                throw new ArgumentException("type");
            }

            // "\x007" is the single character U+0007, used as a separator. For example, Cancel
            // with "User X cancelled authentication." gives "Cancel", then U+0007, then that
            // sentence.
            return string.Format("{0}\x007{1}", errorType, description);
        }
        #endregion
    }

    /// <summary>
    /// Carries two forms of one error: errorMessage is the typed text returned to Epic, and
    /// errorMessageDetail is the plain text for the log and the message box. The base Exception
    /// message is left at its default.
    /// </summary>
    class PerformActionValidationException : Exception
    {
        public string errorMessage { get; }
        public string errorMessageDetail { get; }

        public PerformActionValidationException(string errorMessage, string errorMessageDetail)
        {
            this.errorMessage = errorMessage;
            this.errorMessageDetail = errorMessageDetail;
        }
    }
}
