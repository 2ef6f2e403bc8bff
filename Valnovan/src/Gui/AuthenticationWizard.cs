using System;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Valnovan.Gui
{
    public static class AuthenticationWizard
    {
        /// <summary>
        /// Shows the authentication dialog using the currently active window as its parent.
        /// </summary>
        /// <param name="packedUsername">Username or Distinguished Name of the user.</param>
        /// <param name="newServiceTrustToken">A serviceToken for working with services such as enrollment.</param>
        /// <param name="newSourceIp">The ip to collect for reporting to Valnovan.</param>
        /// <returns>A ShowResult containing the authentication result and authentication information as requested.</returns>
        public static ShowResult ShowUseActiveWindowParent(Configuration newConfiguration, string packedUsername, Authentication.ClientIpSource newSourceIp, Authentication.PushParameters newPushInfo = null, string newServiceTrustToken = null)
        {
            ShowResult returnValue = new ShowResult();
            try
            {
                // If the thread apartment state is not STA and we need STA, then bail
                if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
                {
                    throw new System.Threading.ThreadStateException("The current thread must be an STA thread to display the GUI.");
                }

                // Grab the active window handle using an API
                ValnovanUtil.Gui.GuiThreadInfo guiInfo = ValnovanUtil.Gui.GuiThreadInfo.Create();
                ValnovanUtil.Gui.GetCurrentWindowInfo(out guiInfo);

                // Show using the active window
                returnValue = DoShow(guiInfo.activeWindowHandle, newConfiguration, null, null, packedUsername, newSourceIp, newPushInfo, newServiceTrustToken);
            }

            // Handle any exceptions, store the last one with the return type
            catch (Exception e)
            {
                // Capture this as the last exception encountered
                ValnovanUtil.Logger.globalLogger.WriteException(e);
                returnValue.nonresultFailure = e;
            }

            return returnValue;
        }

        /// <summary>
        /// Shows the authentication dialog using the currently active window as its parent.
        /// </summary>
        /// <param name="username">The visible username or username passed on the command line.</param>
        /// <param name="domainName">The netbios domain name associated with the username.</param>
        /// <param name="newServiceTrustToken">A serviceToken for working with services such as enrollment.</param>
        /// <param name="newSourceIp">The ip to collect for reporting to Valnovan.</param>
        /// <returns>A ShowResult containing the authentication result and authentication information as requested.</returns>
        public static ShowResult ShowUseActiveWindowParent(Configuration newConfiguration, string username, string domainName, Authentication.ClientIpSource newSourceIp, Authentication.PushParameters newPushInfo = null, string newServiceTrustToken = null)
        {
            ShowResult returnValue = new ShowResult();
            try
            {
                // If the thread apartment state is not STA and we need STA, then bail
                if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
                {
                    throw new System.Threading.ThreadStateException("The current thread must be an STA thread to display the GUI.");
                }

                // Grab the active window handle using an API
                ValnovanUtil.Gui.GuiThreadInfo guiInfo = ValnovanUtil.Gui.GuiThreadInfo.Create();
                ValnovanUtil.Gui.GetCurrentWindowInfo(out guiInfo);

                // Show using the active window
                returnValue = DoShow(guiInfo.activeWindowHandle, newConfiguration, username, domainName, null, newSourceIp, newPushInfo, newServiceTrustToken);
            }

            // Handle any exceptions, store the last one with the return type
            catch (Exception e)
            {
                // Capture this as the last exception encountered
                ValnovanUtil.Logger.globalLogger.WriteException(e);
                returnValue.nonresultFailure = e;
            }

            return returnValue;
        }

        /// <summary>
        /// Entry point for GUI display of the valnovan authentication dialog box.
        /// We expect the API caller to have properly handled the currently active window before making this call and for us to block.
        /// </summary>
        /// <param name="parentWindowHandle">Window handle to use as the parent of this modal dialog.</param>
        /// <param name="newPackedUsername">Packed Username or DN.</param>
        /// <param name="newSourceIp">Source Ip of the client.</param>
        /// <param name="newServiceTrustToken">Service token to be used for some services rather than authentication.</param>
        /// <returns>Result - indicating success of failure (and other status) of the GUI</returns>
        public static ShowResult Show(IntPtr parentWindowHandle, Configuration newConfiguration, string newPackedUsername, Authentication.ClientIpSource newSourceIp, Authentication.PushParameters newPushInfo = null, string newServiceTrustToken = null)
        {
            return DoShow(parentWindowHandle, newConfiguration, null, null, newPackedUsername, newSourceIp, newPushInfo, newServiceTrustToken);
        }

        /// <summary>
        /// Entry point for GUI display of the valnovan authentication dialog box.
        /// We expect the API caller to have properly handled the currently active window before making this call and for us to block.
        /// </summary>
        /// <param name="parentWindowHandle">Window handle to use as the parent of this modal dialog.</param>
        /// <param name="username">The visible username of the user to authenticate.</param>
        /// <param name="domainName">The visible NetBIOS domain name of the user to authenticate.</param>
        /// <param name="newSourceIp">Source Ip of the client.</param>
        /// <param name="newServiceTrustToken">Service token to be used for some services rather than authentication.</param>
        /// <returns>Result - indicating success of failure (and other status) of the GUI</returns>
        public static ShowResult Show(IntPtr parentWindowHandle, Configuration newConfiguration, string username, string domainName, Authentication.ClientIpSource newSourceIp, Authentication.PushParameters newPushInfo = null, string newServiceTrustToken = null)
        {
            return DoShow(parentWindowHandle, newConfiguration, username, domainName, null, newSourceIp, newPushInfo, newServiceTrustToken);
        }

        /// <summary>
        /// Entry point for GUI display of the valnovan authentication dialog box.
        /// We expect the API caller to have properly handled the currently active window before making this call and for us to block.
        /// </summary>
        /// <param name="parentWindowHandle">Window handle to use as the parent of this modal dialog.</param>
        /// <param name="newSourceIp">Source Ip of the client.</param>
        /// <returns>Result - indicating success of failure (and other status) of the GUI</returns>
        public static ShowResult DoShow(IntPtr parentWindowHandle, Configuration newConfiguration, string specifiedUsername, string specifiedDomainname, string valnovanUsername, Authentication.ClientIpSource newSourceIp, Authentication.PushParameters newPushInfo, string newServiceTrustToken, string issuer = null)
        {
            ValnovanUtil.Logger.globalLogger.WriteLine("Entering DoShow. - {0}", parentWindowHandle);

            string errorMessage;

            // Store the valnovan username for convenience and return it (but could be null)
            string usernameOrDN = valnovanUsername;

            // Create a return value that can be modified and returned from several different places in this method
            ShowResult returnValue = new ShowResult();

            Exception lastException = ValnovanUtil.NotYetInitialized;

            // Validate configuration
            string invalidParameterName;
            if (!newConfiguration.IsValid(out invalidParameterName))
            {
                // Configuration is erroneous, so exit - but leave fail open
                if (newConfiguration.failPolicy.Equals(Authentication.FailOpen))
                {
                    returnValue.authenticationResult.allow = true;
                }

                // Log the error and record an exception
                errorMessage = String.Format(
                    "The configuration value {0} was not specified or is missing. Unable to authenticate to Valnovan.",
                    invalidParameterName);
                ValnovanUtil.Logger.globalLogger.WriteLine("Error:  {0}", errorMessage);
                returnValue.nonresultFailure = ValnovanUtil.DoNothrow(() =>
                    { throw new ArgumentException(errorMessage); });

                // Show the error to the user
                NativeWindow parentWindow = new NativeWindow();
                parentWindow.AssignHandle(parentWindowHandle);
                MessageBox.Show((parentWindowHandle != IntPtr.Zero) ? parentWindow : null, errorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                parentWindow.ReleaseHandle();

                return returnValue;
            }

            // Create a client
            Authentication.Client client = new Authentication.Client();
            lastException = ValnovanUtil.DoNothrow(() =>
            {
                client.Initialize(newConfiguration);
            });

            // If we successfully initialized
            if (lastException == null)
            {
                // Retrieve the valnovan username if it was not previously specified
                if (usernameOrDN == null)
                {
                    usernameOrDN = client.GetValnovanUsername(specifiedUsername, specifiedDomainname);
                    ValnovanUtil.Logger.globalLogger.WriteLine("Valnovan username is {0} from {1}/{2} (Format {3}, domain name {4}, default to machine domain if unspecified {5})",
                        usernameOrDN, specifiedDomainname, specifiedUsername,
                        newConfiguration.valnovanUserNameFormat, newConfiguration.valnovanDomainNameType, newConfiguration.valnovanTranslateMissingDomainToComputerDomain);
                }
                returnValue.valnovanUsername = usernameOrDN;

                // Make sure the username is valid
                if (String.IsNullOrWhiteSpace(usernameOrDN))
                {
                    returnValue.authenticationResult.failureException = ValnovanUtil.DoNothrow(() =>
                    { throw new ArgumentException("Username cannot be null"); });
                    ValnovanUtil.Logger.globalLogger.WriteException(returnValue.authenticationResult.failureException);
                    returnValue.authenticationResult.statusType = Authentication.AuthenticationStatus.Unrecognized;
                    returnValue.authenticationResult.setByRemotingFailurePolicy = true;
                    if (newConfiguration.failPolicy.Equals(Authentication.FailOpen))
                    {
                        returnValue.authenticationResult.allow = true;
                    }

                    // Set up error message and log
                    errorMessage = "Unable to authenticate to Valnovan because no username was specified. Please specify a username and try again.";
                    ValnovanUtil.Logger.globalLogger.WriteLine("Error:  {0}", errorMessage);

                    // Show the error to the user
                    ValnovanUtil.Gui.ShowMessageBoxOverActiveWindow(
                        errorMessage, "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error,
                        MessageBoxDefaultButton.Button1);
                    ValnovanUtil.Logger.globalLogger.WriteLine("Parameters:  specifiedUsername={0}, specifiedDomainname={1}, valnovanUsername={2}", specifiedUsername, specifiedDomainname, valnovanUsername);

                    return returnValue;
                }

                // The default GUI is the WPF wizard; GuiDisplayMode.Always chooses the compatible (WinForms) one.
                if (newConfiguration.displayMode != GuiDisplayMode.Always)
                {
                    return ShowWpf(parentWindowHandle, newConfiguration, client, usernameOrDN, newSourceIp, newPushInfo, newServiceTrustToken, issuer);
                }

                ValnovanUtil.Logger.globalLogger.WriteLine("Using compatible GUI", LogLevel.VERYVERBOSE);

                // Create a new one-time-execution Forms instance
                // The using block guarantees this object is disposed after execution and we get the informationa and return value from the window inside the block
                using (AuthenticationWizardForms wizardWindow = new AuthenticationWizardForms(newConfiguration, client, Authentication.UserIdentity.CreateUsername(usernameOrDN), newSourceIp, newPushInfo, newServiceTrustToken, issuer))
                {
                    // Create a window wrapper if we have a valid parent
                    System.Windows.Forms.IWin32Window parentWindowWrapper = null;
                    if (parentWindowHandle != System.IntPtr.Zero)
                    {
                        // Create a communication channel for the forms to get the right owner window
                        parentWindowWrapper = new ValnovanUtil.Gui.FormsWindowHandleWrapper(parentWindowHandle);
                    }

                    // If we have a parent window, display as a dialog, otherwise show standalone
                    ApplicationContext formsAppContext = new ApplicationContext();
                    formsAppContext.MainForm = wizardWindow;
                    lastException = ValnovanUtil.DoNothrow(() =>
                    {
                        if (parentWindowWrapper != null)
                        {
                            wizardWindow.ShowDialog(parentWindowWrapper);
                        }
                        else
                        {
                            System.Windows.Forms.Application.Run(formsAppContext);
                        }
                    });
                    if (lastException != null)
                    {
                        ValnovanUtil.Logger.globalLogger.WriteException(lastException, "Calling ShowDialog");
                    }

                    // If the window is still visible.
                    if (wizardWindow.Visible)
                    {
                        ValnovanUtil.Logger.globalLogger.WriteLine("Force closing GUI", LogLevel.VERYVERBOSE);
                        ValnovanUtil.DoNothrow(() =>
                        {
                            wizardWindow.Close();
                        });
                    }
                    returnValue = new ShowResult(wizardWindow.dataModel, lastException);
                }
            }
            else
            {
                // Assemble and log an error message
                errorMessage = String.Format(
                    "An unexpected error occured initializing Valnovan authentication. Error {0}:  {1}. Unable to authenticate.",
                    lastException.GetType().Name,
                    lastException.Message);
                ValnovanUtil.Logger.globalLogger.WriteLine("Error:  {0}", errorMessage);

                // Show the error to the user
                ValnovanUtil.Gui.ShowMessageBoxOverActiveWindow(
                    errorMessage, "Error", MessageBoxButtons.OK,
                    MessageBoxIcon.Error, System.Windows.Forms.MessageBoxDefaultButton.Button1);

                // Set up the exception and check fail open.
                returnValue.nonresultFailure = ValnovanUtil.DoNothrow(() =>
                {
                    throw new ArgumentException(errorMessage);
                });
                if (newConfiguration.failPolicy.Equals(Authentication.FailOpen))
                {
                    returnValue.authenticationResult.allow = true;
                }

            }
            return returnValue;
        }

        /// <summary>
        /// Shows the WPF wizard modally, owned by the parent window where a handle is given, and returns its result.
        /// A method of its own, so that the compatible GUI never makes the runtime load a WPF assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ShowResult ShowWpf(IntPtr parentWindowHandle, Configuration newConfiguration, Authentication.Client client, string usernameOrDN, Authentication.ClientIpSource newSourceIp, Authentication.PushParameters newPushInfo, string newServiceTrustToken, string issuer)
        {
            ValnovanUtil.Logger.globalLogger.WriteLine("Using WPF GUI", LogLevel.VERYVERBOSE);

            // The using block disposes the window's data model after it has closed
            using (AuthenticationWizardWpf wizardWindow = new AuthenticationWizardWpf(newConfiguration, client, Authentication.UserIdentity.CreateUsername(usernameOrDN), newSourceIp, newPushInfo, newServiceTrustToken, issuer))
            {
                if (parentWindowHandle != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(wizardWindow).Owner = parentWindowHandle;
                }

                Exception lastException = ValnovanUtil.DoNothrow(() =>
                {
                    wizardWindow.ShowDialog();
                });
                if (lastException != null)
                {
                    ValnovanUtil.Logger.globalLogger.WriteException(lastException, "Calling ShowDialog");
                }
                return new ShowResult(wizardWindow.dataModel, lastException);
            }
        }
    }
}
