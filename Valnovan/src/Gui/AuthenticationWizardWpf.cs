/*
 * Hosts the WPF authentication window. The constructor builds an AuthenticationDataModel tied to
 * this window's dispatcher and makes it the DataContext. Button, key and close events go to an
 * AuthenticationWizardUtil helper, which holds the login, cancel and error-display logic. After
 * InitializeComponent and PostGuiInitialize, the transaction starts fetching capabilities, or the
 * window is hard-cancelled at once when the Windows session is not valid. Status results added to
 * the transaction's update collection are appended as lines to a scrolling text block.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.VisualStyles;
using System.Windows.Input;
using System.Windows.Interop;

using static Valnovan.Authentication;
using static ValnovanUtil;

namespace Valnovan.Gui
{
    /// <summary>
    /// WPF Logic code for authentication.xaml (User Interface)
    /// </summary>
    public partial class AuthenticationWizardWpf : Window, IDisposable
    {
        // Instance variables
        public AuthenticationDataModel dataModel;
        private AuthenticationWizardUtil wizardUtil;


        // Constructors
        internal AuthenticationWizardWpf(Configuration newGuiConfiguration, Client newClient, UserIdentity newUserIdentity, ClientIpSource newSourceIp,
            PushParameters newPushInfo, string newServiceTrustToken, string newIssuer)
        {
            dataModel = new AuthenticationDataModel(newGuiConfiguration, newClient, newUserIdentity, newSourceIp, newPushInfo, newServiceTrustToken, this.Dispatcher, newIssuer);
            // The helper is given this window, so its cancel and close paths act on this instance.
            wizardUtil = new AuthenticationWizardUtilWpf(this);

            // WPF trace output goes to ValnovanWpf.log in the same folder as the resolved log
            // file, and only when debugGui is set and the log level is exactly Normal.
            if (dataModel.guiConfiguration.debugGui && ValnovanUtil.Logger.globalLogger.LogLevel == LogLevel.Normal)
            {
                ValnovanUtil.Gui.EnableWpfLogging(Path.Combine(Path.GetDirectoryName(ValnovanUtil.Logger.globalLogger.resolvedLogFilePathname), "ValnovanWpf.log"));
            }
            
            // This subscribes before any transaction work starts, so the first status update is
            // not missed.
            dataModel.transaction.authenticationStatusUpdates.CollectionChanged += new NotifyCollectionChangedEventHandler(Transaction_AuthenticationStatusChanged);

            Closed += (sender, args) => wizardUtil.OnClose();
            // Bindings in the XAML resolve against the data model.
            DataContext = dataModel;

            // InitializeComponent is BEFORE the window is loaded
            if (dataModel.guiConfiguration.displayTopmost)
            {
                // Topmost is set before InitializeComponent, so the window is already topmost when
                // it is first loaded.
                Topmost = true;
            }

            InitializeComponent();

            // PostGuiInitialize runs only after InitializeComponent has built the controls.
            dataModel.PostGuiInitialize();

            if (dataModel.isValidWindowsSession)
            {
                dataModel.transaction.StartGetCapabilities();
            }
            else
            {
                // With no valid session, the window cancels any transaction and closes without
                // ever contacting the server for capabilities.
                wizardUtil.HardCancel();
            }
        }

        /// <summary>
        /// This constructor is used only by Preload. It skips InitializeComponent and data model
        /// setup, so dataModel and wizardUtil stay null here.
        /// </summary>
        private AuthenticationWizardWpf() { }

        public void Dispose()
        {
            // A preloaded instance has no data model, so the null check keeps Dispose from
            // throwing.
            if (dataModel != null)
            {
                dataModel.Dispose();
            }
        }

        /// <summary>
        /// This attribute stops the JIT from inlining or optimizing the method. Each call below is
        /// kept even though its result is discarded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void Preload()
        {
            // EnsureHandle creates the Win32 window without showing it.
            new WindowInteropHelper(new AuthenticationWizardWpf()).EnsureHandle();
            Assembly.GetExecutingAssembly().GetReferencedAssemblies();
            Assembly.GetAssembly(typeof(AuthenticateTransaction)).GetReferencedAssemblies();
            Assembly.GetAssembly(typeof(Authentication.Configuration)).GetReferencedAssemblies();
            Assembly.GetAssembly(typeof(Authentication.Client)).GetReferencedAssemblies();
            Assembly.GetAssembly(typeof(ClientBaseConfiguration)).GetReferencedAssemblies();
        }

        // Event handlers
        private void Checked_Factor(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            // The radio button is compared by reference to each named control. A sender that
            // matches none leaves the factor unchanged.
            if (rb == FactorRadioPush)
            {
                dataModel.transaction.factor = AuthenticationMethod.Push;
            }
            else if (rb == FactorRadioPhone)
            {
                dataModel.transaction.factor = AuthenticationMethod.Phone;
            }
            else if (rb == FactorRadioPasscode)
            {
                dataModel.transaction.factor = AuthenticationMethod.Passcode;
            }

            return;
        }

        private void Transaction_AuthenticationStatusChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Items that are not AuthenticateResult are skipped. Each result adds one line to
                // the status text. Example: with text "Pushed" and a new result "Approved", the
                // text becomes "Pushed\nApproved".
                foreach (Object inUpdate in e.NewItems)
                {
                    AuthenticateResult result = inUpdate as AuthenticateResult;

                    if (result != null)
                    {
                        if (!result.guiAuthenticationCancelled)
                        {
                            // Text that is only whitespace is replaced here. The cancelled branch
                            // below tests IsNullOrEmpty instead, so it would append to that same
                            // text.
                            if (!string.IsNullOrWhiteSpace(StatusUpdateText.Text))
                            {
                                StatusUpdateText.Text = $"{StatusUpdateText.Text}\n{result.statusDescription}";
                            }
                            else
                            {
                                StatusUpdateText.Text = result.statusDescription;
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(StatusUpdateText.Text))
                            {
                                StatusUpdateText.Text = "Cancelled.";
                            }
                            else
                            {
                                StatusUpdateText.Text = $"{StatusUpdateText.Text}\nCancelled.";
                            }
                        }

                        // Scrolling to the bottom keeps the newest line in view after each added
                        // result.
                        StatusUpdateScroller.ScrollToBottom();
                    }
                }
            }
            else if ((e.Action == NotifyCollectionChangedAction.Reset) || (e.Action == NotifyCollectionChangedAction.Remove))
            {
                // The text is cleared only when the collection is empty. A partial Remove leaves
                // the existing lines in place.
                if (dataModel.transaction.authenticationStatusUpdates.Count == 0)
                {
                    StatusUpdateText.Text = null;
                }
            }
        }

        private void Click_ManageDevices(object sender, RoutedEventArgs e)
        {
            wizardUtil.Click_ManageDevices();
            return;
        }

        private void Click_Login(object sender, RoutedEventArgs e)
        {
            wizardUtil.Click_Login();
            return;
        }

        private void Click_Cancel(object sender, RoutedEventArgs e)
        {
            wizardUtil.Cancel();
            return;
        }

        private void Click_RequestSmsPasscodes(object sender, RoutedEventArgs e)
        {
            wizardUtil.Click_RequestSmsPasscodes();
            return;
        }

        private void Click_NeedHelp(object sender, RoutedEventArgs e)
        {
            wizardUtil.Click_NeedHelp();
            return;
        }

        private void PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape follows the helper's Cancel path. It cancels a running transaction, and a
                // later press closes the window once the transaction is already cancelled or done.
                wizardUtil.Cancel();
            }

            return;
        }

        private void MouseLeftButtonDown_TitleBar(object sender, MouseButtonEventArgs e)
        {
            // Allow for dragging form by title bar
            this.DragMove();
            return;
        }

        private void Click_PushLabel(object sender, MouseButtonEventArgs e)
        {
            FactorRadioPush.IsChecked = true;
            return;
        }

        private void Click_PushPhone(object sender, MouseButtonEventArgs e)
        {
            FactorRadioPhone.IsChecked = true;
            return;
        }

        private void Click_PushPasscode(object sender, MouseButtonEventArgs e)
        {
            FactorRadioPasscode.IsChecked = true;
            return;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // 10011: Cancel authentication if form was closed without cancelling, caller didn't find this case
            if ((dataModel.transaction != null) && (dataModel.transaction.state != AuthenticateTransaction.State.Done))
            {
                dataModel.transaction.Cancel();
            }

            RemoteDesktop.WTSUnregisterSessionNotification(dataModel.windowHandle);
        }

        private void Focus_PasscodeBox(object sender, RoutedEventArgs e)
        {
            // The method is assigned only when it differs, which avoids a redundant property set.
            if (dataModel.selectedMethod != AuthenticationMethod.Passcode)
            {
                dataModel.selectedMethod = AuthenticationMethod.Passcode;
            }
            FactorRadioPasscode.IsChecked = true;

            return;
        }
    }
}
