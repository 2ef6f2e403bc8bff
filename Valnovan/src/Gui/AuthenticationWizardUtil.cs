using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using static ValnovanUtil;
using static Valnovan.Authentication;
using System.Security.Policy;
using System.Security.Cryptography.X509Certificates;

namespace Valnovan.Gui
{
    public class AuthenticationWizardUtil
    {
        // Instance variables
        // PLEASE ADD A DESCRIPTION WHEN YOU ADD NEW ITEMS!
        // Objects representing the wizard GUI
        private AuthenticationWizardForms wizardWindowForms;
        private bool enteredDoneState;

        // Constants
        // ms between final status update and closing the GUI when the authentication was cancelled
        // in Forms model, just goes to the background without closing.  This is per legacy design.
        protected const int CloseDelay_Cancelled = 50;
        // ms between final status update and closing the GUI, or going to the background
        protected const int CloseDelay_Normal = 500;


        // Constructors
        /// <summary>
        /// For the WPF window's subclass, <see cref="AuthenticationWizardUtilWpf"/>, which sets up its own window.
        /// </summary>
        protected AuthenticationWizardUtil()
        {
        }

        public AuthenticationWizardUtil(AuthenticationWizardForms newWizardWindowForms)
        {
            wizardWindowForms = newWizardWindowForms;

            // deal with closing of the window automatically
            wizardDataModel.transaction.PropertyChanged +=
                (sender, args) =>
                {
                    if (wizardWindowForms.IsHandleCreated)
                    {
                        // Mono still runs a posted call once the window is gone, where .NET drops it.
                        wizardWindowForms.BeginInvoke((Action)delegate { if (!wizardWindowForms.IsDisposed) CloseWindowOnDone(sender, args); });
                    }
                };

            wizardWindowForms.Shown += wizardWindowForms_Shown;

            wizardDataModel.transaction.NonResultFailure +=
                (failureException) =>
                {
                    if (wizardWindowForms.IsHandleCreated)
                    {
                        wizardWindowForms.Invoke((Action)delegate { Transaction_NonResultFailure(failureException); });
                    }
                };
        }

        protected void Transaction_NonResultFailure(Exception failureException)
        {
            if (wizardDataModel.guiConfiguration.displayUntranslatedError == true)
            {
                // the caller needs to see the error, so we have to show it for them. This is scenario #1 where the server won't
                // tell us the user is enrolled or get its configuration right (2FA wasn't configured, iKey/skey/host was wrong), so
                // we need an untranslated error
                DisplayError(failureException);
            }
        }

        // Event handlers
        private void wizardWindowForms_Shown(object sender, EventArgs e)
        {
            OnWindowLoaded();
            return;
        }

        // Event handling functions
        protected void OnWindowLoaded()
        {
            ValnovanUtil.Logger.globalLogger.WriteLine("AuthenticationWizard:  GUI ready", LogLevel.Verbose);

            // Track remote (WTS) session states
            if (RemoteDesktop.IsRemoteDesktopSession())
            {
                RegisterSessionNotification();

                // Check if we're in a disconnecting state
                RemoteDesktop.WTS_CONNECTSTATE_CLASS currentConnectState = RemoteDesktop.GetCurrentConnectionState();
                if (!AuthenticationDataModel.validRdConnectionStates.Contains(currentConnectState))
                {
                    ValnovanUtil.Logger.globalLogger.WriteLine("Detected invalid session state {0}, cancelling", currentConnectState);
                    HardCancel();
                }
            }
        }

        public void Click_ManageDevices()
        {
            Uri managementPortalUri = wizardDataModel.enrollmentPortal;

            // Determine if there's a custom portal
            if (wizardDataModel.guiConfiguration.customEnrollmentPortalUrl != null)
            {
                managementPortalUri = wizardDataModel.guiConfiguration.customEnrollmentPortalUrl;
            }

            if (managementPortalUri != null)
            {
                StartBrowser(managementPortalUri);
            }

            return;
        }

        public void Click_Login()
        {
            bool canLogin = true;

            // Check if the passcode is valid (if using that method)
            if (wizardDataModel.transaction.factor == AuthenticationMethod.Passcode)
            {
                if (!string.IsNullOrWhiteSpace(wizardDataModel.transaction.passcode))
                {
                    if (wizardDataModel.guiConfiguration.passcodePermitOnlyValnovanBypass)
                    {
                        // Check that *only* nine-digit passcodes are entered
                        Regex rx = new Regex("^\\d\\d\\d\\d\\d\\d\\d\\d\\d$");
                        if (!rx.IsMatch(wizardDataModel.transaction.passcode))
                        {
                            canLogin = false;
                            DisplayError("Only Valnovan Bypass codes can be used with the Passcode authentication method. Please change the authentication method or enter a Valnovan Bypass code.", "Invalid Passcode");
                        }
                    }

                    if ((canLogin == true) && (wizardDataModel.guiConfiguration.guiErrorOnDisabledMobileOtp == true))
                    {
                        // If supportsOneTimePassword is false for every device, don't authenticate w/ a six-digit code
                        Device totpDevice = wizardDataModel.transaction.availableDevices.FirstOrDefault(x => x.supportsOneTimePassword == true);
                        if (totpDevice == null)
                        {
                            Regex rx = new Regex("^\\d\\d\\d\\d\\d\\d$");
                            if (rx.IsMatch(wizardDataModel.transaction.passcode))
                            {
                                canLogin = false;
                                DisplayError("Passcodes generated in the Valnovan Mobile app are disabled. Please use one of the following authentication methods: Valnovan Push, Phone call, SMS passcode, or hardware token.", "Mobile Passcodes Disabled");
                            }
                        }
                    }
                }
                else
                {
                    canLogin = false;
                    DisplayError("No passcode specified. Please enter a passcode.", "No Passcode");
                }
            }

            // Invoke AuthenticateFor on a background thread
            if (canLogin)
            {
                wizardDataModel.transaction.StartAuthentication();
            }

            return;
        }

        public void Click_RequestSmsPasscodes()
        {
            if (wizardDataModel.transaction.RequestSmsPasscodes())
            {
                wizardDataModel.smsPasscodesSent = true;
            }

            return;
        }

        public void Click_NeedHelp()
        {
            Uri helpSiteUrl = new Uri("https://guide.vendor.example/prompt");
            if (wizardDataModel.guiConfiguration.hasCustomHelpUrl)
            {
                helpSiteUrl = wizardDataModel.guiConfiguration.customHelpUrl;
            }
            StartBrowser(helpSiteUrl);

            return;
        }

        public void OnClose()
        {
            // 10011: Cancel authentication if form was closed without cancelling, caller didn't find this case
            if ( (wizardDataModel.transaction != null) && (wizardDataModel.transaction.state != AuthenticateTransaction.State.Done) )
            {
                wizardDataModel.transaction.Cancel();
            }

            RemoteDesktop.WTSUnregisterSessionNotification(wizardDataModel.windowHandle);
        }

        public void Cancel()
        {
            ValnovanUtil.Logger.globalLogger.WriteLine("Cancelling...", LogLevel.Verbose);

            if (wizardDataModel.transaction.state != AuthenticateTransaction.State.Done)
            {
                if (!wizardDataModel.transaction.cancelled)
                {
                    wizardDataModel.transaction.Cancel();
                }
                else
                {
                    // 10011: The indefinite case
                    CloseWindow();
                }
            }
            else
            {
                CloseWindow();
            }

            return;
        }

        public void DisplayError(Exception errorToDisplay)
        {
            string errorDescription = GetErrorDescription(errorToDisplay);
            DisplayError(errorDescription);

            return;
        }

        public string GetErrorDescription(Exception errorToDescribe)
        {
            // Form a good description of the exception
            string errorDescription;
            ValnovanMethodFailedException exceptionToDisplay = errorToDescribe as ValnovanMethodFailedException;
            WebException webException = errorToDescribe as WebException;
            errorDescription = string.Format("Error of type {0} occurred:  {1}", errorToDescribe.GetType().Name, errorToDescribe.Message);

            if (exceptionToDisplay == null)
            {
                // This is not a Valnovan internal exception 
                if (webException != null)
                {
                    // Check for invalid hostname
                    if (CommunicationFailurePolicy_ByType.IsExceptionTestHostNotFound(webException, wizardDataModel.guiConfiguration.host)  || 
                        (webException.Status == WebExceptionStatus.NameResolutionFailure) )
                    {
                        errorDescription = string.Format("Unable to resolve the API hostname \"{0}\"",
                            wizardDataModel.client.configuration.host);
                    }
                    // Check for invalid TrustFailure
                    else if (webException.Status == WebExceptionStatus.TrustFailure)
                    {
                        errorDescription = string.Format("The Valnovan security configuration is invalid. Either the API hostname \"{0}\" or integration key \"{1}\" are invalid.",
                            wizardDataModel.client.configuration.host, wizardDataModel.client.configuration.iKey);
                    }
                }
            }
            else
            {
                // This *is* a Valnovan internal exception
                if (exceptionToDisplay.methodErrorCode == 40102)
                {
                    errorDescription = string.Format("The Valnovan security configuration is invalid. Either the API hostname \"{0}\" or integration key \"{1}\" are invalid.",
                        wizardDataModel.client.configuration.host, wizardDataModel.client.configuration.iKey);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(exceptionToDisplay.methodErrorDetail))
                    {
                        errorDescription = string.Format("{0}. Error occured calling endpoint {1}.",
                            exceptionToDisplay.methodErrorMessage,
                            exceptionToDisplay.endpoint);
                    }
                    else
                    {
                        errorDescription = string.Format("{0}. Error occured calling endpoint {1}. Detail:  {2}.",
                            exceptionToDisplay.methodErrorMessage,
                            exceptionToDisplay.endpoint,
                            exceptionToDisplay.methodErrorDetail);                    
                    }
                }
            }

            return errorDescription;
        }

        public void DisplayResultError()
        {
            string errorCaption;
            string errorDescription;

            // check for the invalid API hostname case and tailor our failopen message according to connected vs. not-connected
            bool isHostNotFound = ValnovanUtil.IsWebExceptionWithStatus(wizardDataModel.transaction.authenticationResult.failureException, WebExceptionStatus.NameResolutionFailure);
            bool isTestHost = CommunicationFailurePolicy_ByType.IsExceptionTestHostNotFound(wizardDataModel.transaction.authenticationResult.failureException as WebException, wizardDataModel.guiConfiguration.host);

            if (wizardDataModel.transaction.authenticationResult.allow)
            {
                errorCaption = "Login Succeeded Without Two-Factor";

                if (isHostNotFound == true || isTestHost == true || wizardDataModel.transaction.authenticationResult.failureException is System.TimeoutException)
                {
                    // Failed to communicate with the host
                    if (wizardDataModel.client.clientIpAddress != null)
                    {
                        errorDescription = string.Format("You are logged in, but you are not protected by two-factor " +
                            "authentication because we could not contact Valnovan Security. If your administrator " +
                            "asks, the API host is {0}.",
                            wizardDataModel.guiConfiguration.host);
                    }
                    else
                    {
                        errorDescription = string.Format("You are logged in, but you are not protected by two-factor " +
                            "authentication because no Internet connection to Valnovan Security exists. If your administrator " +
                            "asks, the API host is {0}.",
                             wizardDataModel.guiConfiguration.host);
                    }
                }
                else
                {
                    errorDescription = string.Format("You are logged in, but you are not protected by two-factor " +
                        "authentication because we could not contact Valnovan Security. If your administrator " +
                        "asks, the API host is {0} and the error is: {1}",
                        wizardDataModel.guiConfiguration.host,
                        GetErrorDescription(wizardDataModel.transaction.authenticationResult.failureException));
                }
            }
            else
            {
                errorCaption = "Login Problem";

                if (isHostNotFound == true || isTestHost == true || wizardDataModel.transaction.authenticationResult.failureException is System.TimeoutException)
                {
                    // Failed to communicate with the host
                    if (wizardDataModel.client.clientIpAddress != null)
                    {
                        errorDescription = string.Format("We're unable to log you in because we could not contact Valnovan Security. If " +
                            "your administrator asks, the API host is {0}.",
                            wizardDataModel.guiConfiguration.host);
                    }
                    else
                    {
                        errorDescription = string.Format("We're unable to log you in because no Internet connection to " +
                            "Valnovan Security exists. If your administrator asks, the API host is {0}.",
                            wizardDataModel.guiConfiguration.host);
                    }
                }
                else
                {
                    errorDescription = string.Format("We're unable to log you in because we could not contact Valnovan Security. If " +
                        "your administrator asks, the API host is {0} and the error is: {1}",
                        wizardDataModel.guiConfiguration.host,
                        GetErrorDescription(wizardDataModel.transaction.authenticationResult.failureException));
                }
            }

            DisplayError(errorDescription, errorCaption);
            return;
        }

        public void DisplayError(string errorMessage, string caption = null)
        {
            string messageToDisplay = errorMessage;
            string captionToDisplay;

            captionToDisplay = caption;
            if (captionToDisplay == null)
            {
                captionToDisplay = "Error";
            }

            // Development options
            if (string.IsNullOrEmpty(wizardDataModel.guiConfiguration.errorPostfix) == false)
            {
                messageToDisplay = string.Format("{0}\n{1}", errorMessage, wizardDataModel.guiConfiguration.errorPostfix);
            }

            ValnovanUtil.Logger.globalLogger.WriteLine("Error:  {0}", messageToDisplay);

            ShowErrorMessageBox(messageToDisplay, captionToDisplay);

            return;
        }

        /// <summary>
        /// Shows an error over the wizard window.
        /// </summary>
        protected virtual void ShowErrorMessageBox(string messageToDisplay, string captionToDisplay)
        {
            if (wizardWindowForms != null)
            {
                System.Windows.Forms.MessageBox.Show(wizardWindowForms, messageToDisplay, captionToDisplay, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error, System.Windows.Forms.MessageBoxDefaultButton.Button1);
            }
        }

        public void StartBrowser(Uri targetUrl)
        {
            try
            {
                Process.Start(targetUrl.ToString());
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("An error {0} occured launching the web browser:  {1}. To manage your devices, open a web browser to {2}, posted to the clipboard.",
                    ex.GetType().Name, ex.Message, targetUrl.ToString());
                string errorCaption = "Error Launching Web Browser";

                ValnovanUtil.Logger.globalLogger.WriteLine("Error:  {0}", errorMessage);

                // Set into the clipboard for convenience, given we failed to start a web brower
                Clipboard.SetData(DataFormats.UnicodeText, targetUrl.ToString());
                DisplayError(errorMessage, errorCaption);
            }
        }

        public IntPtr WindowMessageHook(IntPtr windowHandle, int messageId, IntPtr wParam, IntPtr lParam, ref bool wasHandled)
        {
            wasHandled = false;
            bool cancelAuthentication = false;

            // If we're in a remote session, then cancel authentication on these messages (that move us to the console session)
            if (messageId == RemoteDesktop.WM_WTSSESSION_CHANGE)
            {
                RemoteDesktop.WtsConsole wtsMessage = (RemoteDesktop.WtsConsole)wParam.ToInt32();

                switch (wtsMessage)
                {
                    case RemoteDesktop.WtsConsole.WTS_CONSOLE_DISCONNECT:
                    case RemoteDesktop.WtsConsole.WTS_SESSION_LOGOFF:
                    case RemoteDesktop.WtsConsole.WTS_REMOTE_DISCONNECT:
                        {
                            ValnovanUtil.Logger.globalLogger.WriteLine("Received {0}, cancelling", wtsMessage);
                            cancelAuthentication = true;
                            break;
                        }
                    default:
                        {
                            ValnovanUtil.Logger.globalLogger.WriteLine("Received WTS event {0}", wtsMessage);
                            break;
                        }
                }

                wasHandled = true;
            }
            else if (messageId == ValnovanUtil.Gui.WM_ENDSESSION)
            {
                ValnovanUtil.Logger.globalLogger.WriteLine("Received WM_ENDSESSION, cancelling", LogLevel.Verbose);
                cancelAuthentication = true;
                wasHandled = true;
            }
            else if (messageId == ValnovanUtil.Gui.WM_QUIT)
            {
                // not documented, but Windows seems to be sending us this message so we should honor it by quting
                ValnovanUtil.Logger.globalLogger.WriteLine("Received WM_QUIT, cancelling", LogLevel.Verbose);
                cancelAuthentication = true;
            }

            // Cancel outside of the message hook
            if (cancelAuthentication)
            {
                BeginHardCancel();
            }

            return IntPtr.Zero;
        }

        public void HardCancel()
        {
            /* If the transaction is set(!=null) and is not already cancelled, then call
             * the Cancel() method in the transaction.
             * 
             * 10011: This is the indefinite (i.e., no transaction) case.
             */
            if ((wizardDataModel != null) && (wizardDataModel.transaction != null)
                && (wizardDataModel.transaction.state != AuthenticateTransaction.State.Done)
                && (wizardDataModel.transaction.cancelled == false))
            {
                wizardDataModel.transaction.Cancel();
            }

            CloseWindowForHardCancel();
        }

        /// <summary>
        /// Registers the wizard window for remote session notifications.
        /// </summary>
        protected virtual void RegisterSessionNotification()
        {
            RemoteDesktop.WTSRegisterCurrentSessionNotification(wizardWindowForms);
            wizardDataModel.windowHandle = wizardWindowForms.Handle;
        }

        /// <summary>
        /// Closes the wizard window.
        /// </summary>
        protected virtual void CloseWindow()
        {
            wizardWindowForms.Close();
        }

        /// <summary>
        /// Runs HardCancel on the wizard window's thread, after the current message.
        /// </summary>
        protected virtual void BeginHardCancel()
        {
            wizardWindowForms.BeginInvoke((Action)delegate { HardCancel(); });
        }

        /// <summary>
        /// Closes the wizard window, dismissing a message box that blocks it.
        /// </summary>
        protected virtual void CloseWindowForHardCancel()
        {
            ValnovanUtil.Gui.GuiThreadInfo foregroundWindowInfo;
            ValnovanUtil.Gui.GetCurrentWindowInfo(out foregroundWindowInfo);

            if (foregroundWindowInfo.activeWindowHandle != wizardWindowForms.Handle)
            {
                // Find and dismiss any blocking messagebox, in case this is invoked from WM methods -- you can't close a window
                // with an active messagebox, nor does sending it an Esc key dismiss it.
                ValnovanUtil.Logger.globalLogger.WriteLine("Dismissing messagebox to close authentication GUI", LogLevel.Verbose);
                System.Windows.Forms.SendKeys.SendWait("{Esc}");
            }

            wizardWindowForms.Close();
            return;
        }

        // Functions
        protected void CloseWindowOnDone(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("state", StringComparison.CurrentCultureIgnoreCase))
            {
                if( wizardDataModel.transaction.state == AuthenticateTransaction.State.Done )
                {
                    if (enteredDoneState)
                    {
                        // 10011: Avoid handling the done state twice.
                        return;
                    }
                    // Set before an error box shows: its modal loop runs the next queued state event.
                    enteredDoneState = true;

                    if (!wizardDataModel.transaction.gotCapabilities)
                    {
                        if( !wizardDataModel.transaction.cancelled )
                        {
                            if (wizardDataModel.transaction.authenticationResult.setByRemotingFailurePolicy)
                            {
                                // the caller needs to see the error, so we have to show it for them. This is scenario #1 where the server won't
                                // tell us the user is enrolled or get its configuration right (2FA wasn't configured, iKey/skey/host was wrong), so
                                // we need an untranslated error
                                if (wizardDataModel.guiConfiguration.displayTranslatedError)
                                {
                                    DisplayResultError();
                                }
                            }
                            else if (wizardDataModel.guiConfiguration.displayUntranslatedError)
                            {
                                DisplayError(wizardDataModel.transaction.authenticationResult.failureException);
                            }
                        }
                    }
                    else
                    {
                        // set an error message based on certain known conditions
                        if (wizardDataModel.transaction.authenticationResult != null)
                        {
                            string errorMessage = "";
                            string errorCaption = "";

                            if (wizardDataModel.transaction.authenticationResult.setByRemotingFailurePolicy)
                            {
                                // the caller needs to see the error, so we have to show it for them. This is scenario #1 where the server won't
                                // tell us the user is enrolled or get its configuration right (2FA wasn't configured, iKey/skey/host was wrong), so
                                // we need an untranslated error
                                if (wizardDataModel.guiConfiguration.displayTranslatedError)
                                {
                                    DisplayResultError();
                                }
                            }
                            else if (!wizardDataModel.transaction.knownUser && !wizardDataModel.transaction.canBypass)
                            {
                                // case number 668: Unknown user w/ bypass_code or enroll_portal_request
                                // say unenrolled, otherwise deny login (which is our internal response for a none_enrolled_user_response configuration)
                                errorMessage = "Your account " + wizardDataModel.transaction.userIdentity.identity +
                                    " is not enrolled. Please see your administrator to enroll with Valnovan.";
                                errorCaption = "User Not Enrolled";
                                DisplayError(errorMessage, errorCaption);
                            }
                            else if (!wizardDataModel.transaction.canAuthenticate && !wizardDataModel.transaction.canBypass)
                            {
                                // case number 669: Known user marked failed or locked out w/ bypass
                                // say disabled, otherwise deny access (which is as specified by the Help Desk, locked out and failed use the same config option)
                                errorMessage = "Your Valnovan account " + wizardDataModel.transaction.userIdentity.identity +
                                    " is disabled. Access denied.";
                                errorCaption = "Access Denied";
                                DisplayError(errorMessage, errorCaption);
                            }
                        }
                    }

                    /* Final cleanup, close the wizard after a configured period. */
                    StartCloseTimer();
                }
            }

            return;
        }

        /// <summary>
        /// Closes the wizard after a delay that lets the final status show.
        /// </summary>
        protected virtual void StartCloseTimer()
        {
            /* Wait enough for the status to deliver (timer based instead of event based). The time depends on
            * if the wizard was cancelled or not.
            */
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

            if (wizardDataModel.transaction.cancelled == false)
            {
                /* Wait to display the badge */
                timer.Interval = CloseDelay_Normal;
            }
            else
            {
                /* Close the wizard quickly */
                timer.Interval = CloseDelay_Cancelled;
            }

            timer.Tick += delegate (object source, EventArgs args)
            {
                HardCancel();
                timer.Stop();
            };

            timer.Enabled = true;
        }

        protected virtual AuthenticationDataModel wizardDataModel
        {
            get
            {
                if (wizardWindowForms != null)
                {
                    return wizardWindowForms.dataModel;
                }
                else
                {
                    throw new Exception("No parent GUI!");
                }
            }
        }
    }
}
