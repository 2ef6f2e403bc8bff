/*
 * Holds the state behind a two-factor authentication window and passes the user's choices into an
 * AuthenticateTransaction. Construction stores either a WPF Dispatcher or a
 * SynchronizationContext, builds the transaction and preselects the passcode method.
 * PostGuiInitialize then subscribes to the transaction's property changes and posts each one to
 * the UI thread. The first time the transaction reaches WaitingForAuthenticationRequest, the
 * device lists are filled, the first device is selected and push may start on its own. The
 * selectedDevice and selectedMethod setters keep transaction.targetDeviceId and transaction.factor
 * in step with the window and raise change notifications for the properties that depend on them;
 * Dispose releases the transaction and then the client.
 */
using static ValnovanUtil.Gui;
using static ValnovanUtil;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;
using System.Resources;
using System.Threading;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using static Valnovan.Authentication;

using System.ComponentModel;

namespace Valnovan.Gui
{
    public class AuthenticationDataModel : GuiBase, System.IDisposable
    {
        /// <summary>
        /// One shared entry that represents every hardware token in the device list. The
        /// selectedDevice setter compares against it by reference and sends a null targetDeviceId
        /// when it is chosen.
        /// </summary>
        public static readonly Device guiAllTokensDevice = new Device(null, "Token", DeviceType.HardwareToken, false, false, false, true);

        /// <summary>
        /// These names are passed to NotifyPropertyChanged, so each must match its property's name
        /// exactly, or data bindings to that property will not refresh.
        /// </summary>
        public const string PropertyName_formsShowPasscodeAndHasExpectedSmsStartingNumber = "formsShowPasscodeAndHasExpectedSmsStartingNumber";
        public const string PropertyName_firstTransitionToWaitingForAuth = "firstTransitionToWaitingForAuth";
        public const string PropertyName_nextSmsPasscodeStartsWithMessage = "nextSmsPasscodeStartsWithMessage";
        public const string PropertyName_isValidWindowsSession = "isValidWindowsSession";
        public const string PropertyName_transaction = "transaction";
        public const string PropertyName_sourceIP = "sourceIP";
        public const string PropertyName_valnovanUserName = "valnovanUserName";
        public const string PropertyName_valnovanEnrollmentUrl = "valnovanEnrollmentUrl";
        public const string PropertyName_guiConfiguration = "guiConfiguration";
        public const string PropertyName_showMethodPush = "showMethodPush";
        public const string PropertyName_showMethodPhone = "showMethodPhone";
        public const string PropertyName_showMethodPasscode = "showMethodPasscode";
        public const string PropertyName_useMethodPush = "useMethodPush";
        public const string PropertyName_useMethodPhone = "useMethodPhone";
        public const string PropertyName_useMethodPasscode = "useMethodPasscode";
        public const string PropertyName_showSmsPasscodePrompt = "showSmsPasscodePrompt";
        public const string PropertyName_needHelpTooltip = "needHelpTooltip";
        public const string PropertyName_enrollmentPortal = "enrollmentPortal";
        public const string PropertyName_selectedMethod = "selectedMethod";
        public const string PropertyName_selectableDevices = "selectableDevices";
        public const string PropertyName_selectableDevicesBindingList = "selectableDevicesBindingList";
        public const string PropertyName_selectedDevice = "selectedDevice";
        public const string PropertyName_smsPasscodesSent = "smsPasscodesSent";
        public const string PropertyName_rememberAuthentication = "rememberAuthentication";
        public const string PropertyName_windowHandle = "windowHandle";

        public const string PropertyName_client = "client";

        Device property_selectedDevice;
        bool property_smsPasscodesSent = false;
        bool property_rememberAuthentication = false;

        Uri property_enrollmentPortal;
        ObservableCollection<Device> property_selectableDevices = new ObservableCollection<Device>();
        ReadOnlyObservableCollection<Device> property_selectableDevicesReadOnly;
        BindingList<Device> property_selectableDevicesBindingList = new BindingList<Device>();

        private Authentication.Client property_client;
        private AuthenticateTransaction property_transaction;
        AuthenticationMethod property_selectedMethod;

        Dispatcher wpfCallerWindowDispatcher;
        SynchronizationContext formsCallerWindowSyncContext;

        /// <summary>
        /// Session states accepted by isValidWindowsSession for a remote desktop session; any state
        /// not listed here makes it return false.
        /// </summary>
        public static readonly RemoteDesktop.WTS_CONNECTSTATE_CLASS[] validRdConnectionStates = {
            RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSActive, 
            RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSConnected, 
            RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSConnectQuery, 
            RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSIdle,
            RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSListen, 
            RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSShadow
        };

        /// <summary>
        /// Starts true and is cleared at the end of the first handled
        /// WaitingForAuthenticationRequest transition, so the device lists are filled and a default
        /// device is chosen only once.
        /// </summary>
        bool property_firstTransitionToWaitingForAuth = true;

        IntPtr property_windowHandle = IntPtr.Zero;

        /// <summary>
        /// WPF form: only the Dispatcher is stored, so PostGuiInitialize marshals through it. If a
        /// null dispatcher is passed here, PostGuiInitialize falls back to the sync context, which
        /// is also null.
        /// </summary>
        public AuthenticationDataModel(
            Configuration newGuiConfiguration,
            Authentication.Client newClient,
            Authentication.UserIdentity newUserIdentity,
            Authentication.ClientIpSource newSourceIp,
            Authentication.PushParameters newPushInfo,
            string newServiceTrustToken,
            Dispatcher callerWindowDispatcher, 
            string newIssuer)
            : base()
        {
            wpfCallerWindowDispatcher = callerWindowDispatcher;
            Initialize(newGuiConfiguration, newClient, newUserIdentity, newSourceIp, newPushInfo, newServiceTrustToken, newIssuer);
        }

        /// <summary>
        /// WinForms form: only the SynchronizationContext is stored; the Dispatcher stays null,
        /// which is what sends PostGuiInitialize down its Post branch.
        /// </summary>
        public AuthenticationDataModel(
            Configuration newGuiConfiguration,
            Authentication.Client newClient,
            Authentication.UserIdentity newUserIdentity,
            Authentication.ClientIpSource newSourceIp,
            Authentication.PushParameters newPushInfo,
            string newServiceTrustToken,
            SynchronizationContext newCallerWindowSyncContext,
            string newIssuer)
            : base()
        {
            formsCallerWindowSyncContext = newCallerWindowSyncContext;
            Initialize(newGuiConfiguration, newClient, newUserIdentity, newSourceIp, newPushInfo, newServiceTrustToken, newIssuer);
        }

        /// <summary>
        /// The order matters: the transaction must exist before the selectedDevice setter runs,
        /// because that setter writes transaction.factor.
        /// </summary>
        private void Initialize(
            Configuration newGuiConfiguration,
            Authentication.Client newClient,
            Authentication.UserIdentity newUserIdentity,
            Authentication.ClientIpSource newSourceIp,
            Authentication.PushParameters newPushInfo,
            string newServiceTrustToken,
            string newIssuer)
        {
            guiConfiguration = newGuiConfiguration;
            valnovanUserName = newUserIdentity.identity;

            property_client = newClient;

            transaction = new AuthenticateTransaction(
                client,
                newUserIdentity,
                newSourceIp,
                newPushInfo,
                newServiceTrustToken,
                newIssuer);

            // A non-empty service trust token means a remembered authentication already exists, so
            // the remember option starts checked.
            if (!String.IsNullOrEmpty(newServiceTrustToken))
            {
                rememberAuthentication = true;
            }

            // Hack to kick the needed action at the end of the constructor
            selectedDevice = selectedDevice;

            // selectableDevices returns this wrapper, so it reads null until this line has run.
            property_selectableDevicesReadOnly = new ReadOnlyObservableCollection<Device>(property_selectableDevices);
        }

        /// <summary>
        /// Clears the bound state and drops the device lists, after which selectableDevices and
        /// selectableDevicesBindingList return null. The transaction, which was built with the
        /// client, is disposed before the client.
        /// </summary>
        public void Dispose()
        {
            property_selectedDevice = null;
            property_smsPasscodesSent = false;
            property_rememberAuthentication = false;
            property_enrollmentPortal = null;
            property_selectedMethod = AuthenticationMethod.Unrecognized;

            property_selectableDevices = null;
            property_selectableDevicesReadOnly = null;
            property_selectableDevicesBindingList = null;

            property_firstTransitionToWaitingForAuth = false;
            property_windowHandle = IntPtr.Zero;

            if (property_transaction != null)
            {
                property_transaction.Dispose();
                property_transaction = null;
            }

            if (property_client != null)
            {
                property_client.Dispose();
                property_client = null;
            }
        }

        /// <summary>
        /// True only when a device is selected, the SMS prompt is shown for it and the device knows
        /// the expected starting digit. The selectedDevice setter re-notifies this property
        /// whenever the device changes.
        /// </summary>
        public bool formsShowPasscodeAndHasExpectedSmsStartingNumber
        {
            get
            {
                return ((selectedDevice != null) && (showSmsPasscodePrompt && selectedDevice.hasExpectedSmsPasscodeStartingNumber));
            }
        }

        public bool firstTransitionToWaitingForAuth
        {
            get
            {
                return property_firstTransitionToWaitingForAuth;
            }
            set
            {
                ChangePropertyFieldAndNotifyStruct(ref property_firstTransitionToWaitingForAuth, value);
            }
        }

        /// <summary>
        /// Null when no device is selected. For a device whose expectedSmsPasscodeStartingNumber is
        /// 3, this reads "Next SMS passcode starts with 3". It is re-notified when the device or
        /// smsPasscodesSent changes.
        /// </summary>
        public string nextSmsPasscodeStartsWithMessage
        {
            get
            {
                if (selectedDevice != null)
                {
                    return String.Format("Next SMS passcode starts with {0}",
                        selectedDevice.expectedSmsPasscodeStartingNumber);
                }
                return null;
            }
        }

        /// <summary>
        /// Evaluated on each read. A local session is always valid; a remote desktop session is
        /// valid only while its current connection state is in validRdConnectionStates, and a
        /// rejected state is logged.
        /// </summary>
        public bool isValidWindowsSession
        {
            get
            {
                bool result = true;
                if (RemoteDesktop.IsRemoteDesktopSession())
                {
                    RemoteDesktop.WTS_CONNECTSTATE_CLASS currentConnectionState = RemoteDesktop.GetCurrentConnectionState();
                    if (!validRdConnectionStates.Contains(currentConnectionState))
                    {
                        Logger.globalLogger.WriteLine("Detected invalid session state {0}, cancelling",
                            currentConnectionState);
                        result = false;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Set only once, in Initialize. The setter raises a change notification so that bindings
        /// to transaction members refresh.
        /// </summary>
        public AuthenticateTransaction transaction
        {
            get
            {
                return property_transaction;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set
            {
                ChangePropertyFieldAndNotifyObject(ref property_transaction, value);
            }
        }

        public IPAddress sourceIP
        {
            get;
            private set;
        }

        public string valnovanUserName
        {
            get;
            private set;
        }

        public Uri valnovanEnrollmentUrl
        {
            get;
            private set;
        }

        public Configuration guiConfiguration
        {
            get;
            private set;
        }
            
        /// <summary>
        /// False when no device is selected; otherwise it follows the device's push support.
        /// </summary>
        public bool showMethodPush
        {
            get
            {
                bool result = false;
                if (selectedDevice != null)
                {
                    result = selectedDevice.supportsPush;
                }
                return result;
            }
        }

        public bool showMethodPhone
        {
            get
            {
                bool result = false;
                if (selectedDevice != null)
                {
                    result = selectedDevice.supportsVoiceCall;
                }
                return result;
            }
        }

        public bool showMethodPasscode
        {
            get
            {
                // Passcode is offered for every device and when no device is selected, which the
                // null branch of the selectedDevice setter relies on.
                return true;
            }
        }

        public bool useMethodPush
        {
            get
            {
                return selectedMethod == AuthenticationMethod.Push;
            }

            set
            {
                // A radio button that is cleared writes false: only the one that is set chooses the method.
                if (value)
                {
                    selectedMethod = AuthenticationMethod.Push;
                    NotifyPropertyChangedFromSetter();
                    // transaction.factor mirrors the chosen radio button, so the transaction
                    // authenticates with the method the window shows.
                    transaction.factor = selectedMethod;
                }
            }
        }

        public bool useMethodPhone
        {
            get
            {
                return selectedMethod == AuthenticationMethod.Phone;
            }

            set
            {
                // A radio button that is cleared writes false: only the one that is set chooses the method.
                if (value)
                {
                    selectedMethod = AuthenticationMethod.Phone;
                    NotifyPropertyChangedFromSetter();
                    transaction.factor = selectedMethod;
                }
            }
        }

        public bool useMethodPasscode
        {
            get
            {
                return selectedMethod == AuthenticationMethod.Passcode;
            }

            set
            {
                // A radio button that is cleared writes false: only the one that is set chooses the method.
                if (value)
                {
                    selectedMethod = AuthenticationMethod.Passcode;
                    NotifyPropertyChangedFromSetter();
                    transaction.factor = selectedMethod;
                }
            }
        }

        /// <summary>
        /// Shown only for an SMS-capable device, and only when the configuration does not limit
        /// passcodes to bypass codes.
        /// </summary>
        public bool showSmsPasscodePrompt
        {
            get
            {
                bool result = false;
                if (showMethodPasscode && selectedDevice != null)
                {
                    result = (selectedDevice.supportsSms && !guiConfiguration.passcodePermitOnlyValnovanBypass);
                }
                return result;
            }
        }

        public String needHelpTooltip
        {
            get
            {
                // Falls back to a fixed text when the configuration gives no custom tooltip.
                if (String.IsNullOrEmpty(guiConfiguration.customHelpTooltip))
                {
                    return "Guide to Two-Factor Authentication";
                }
                return guiConfiguration.customHelpTooltip;
            }
        }

        public Uri enrollmentPortal
        {
            get
            {
                return property_enrollmentPortal;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set
            {
                ChangePropertyFieldAndNotifyObject(ref property_enrollmentPortal, value);
            }
        }

        /// <summary>
        /// One method drives three radio buttons, so every change notifies all three use*
        /// properties. For example, going from Push to Phone turns useMethodPush false and
        /// useMethodPhone true.
        /// </summary>
        public AuthenticationMethod selectedMethod
        {
            get
            {
                return property_selectedMethod;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                ChangePropertyFieldAndNotifyStruct(ref property_selectedMethod, value);
                NotifyPropertyChanged(PropertyName_useMethodPasscode);
                NotifyPropertyChanged(PropertyName_useMethodPhone);
                NotifyPropertyChanged(PropertyName_useMethodPush);
            }
        }

        public ReadOnlyObservableCollection<Device> selectableDevices
        {
            get
            {
                return property_selectableDevicesReadOnly;
            }
        }

        /// <summary>
        /// A parallel copy of selectableDevices for WinForms binding;
        /// WaitingForAuthenticationRequest_Initialize adds each device to both lists together.
        /// </summary>
        public BindingList<Device> selectableDevicesBindingList
        {
            get
            {
                return property_selectableDevicesBindingList;
            }
        }

        /// <summary>
        /// Snapshots the four visibility flags before the change, so that only the flags that
        /// actually flip raise notifications. For example, moving from a push-capable phone to an
        /// SMS-only device notifies showMethodPush and then picks passcode.
        /// </summary>
        public Device selectedDevice
        {
            get
            {
                return property_selectedDevice;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                bool showPushOld = showMethodPush;
                bool showPhoneOld = showMethodPhone;
                bool showPasscodeOld = showMethodPasscode;
                bool showSmsPasscodePromptOld = showSmsPasscodePrompt;
                bool valueChanged = ChangePropertyFieldAndNotifyObject(ref property_selectedDevice, value);

                if (selectedDevice != null)
                {
                    // A reference comparison with the shared tokens entry; any real device sends
                    // its own ID to the transaction.
                    if (selectedDevice != guiAllTokensDevice)
                    {
                        transaction.targetDeviceId = selectedDevice.deviceID;
                    }
                    else
                    {
                        // A null target leaves the choice among hardware tokens open instead of
                        // naming one device.
                        transaction.targetDeviceId = null;
                    }
                }

                if (showMethodPush != showPushOld)
                {
                    NotifyPropertyChanged(PropertyName_showMethodPush);
                }
                if (showMethodPhone != showPhoneOld)
                {
                    NotifyPropertyChanged(PropertyName_showMethodPhone);
                }
                if (showMethodPasscode != showPasscodeOld)
                {
                    NotifyPropertyChanged(PropertyName_showMethodPasscode);
                }
                if (showSmsPasscodePrompt != showSmsPasscodePromptOld)
                {
                    NotifyPropertyChanged(PropertyName_showSmsPasscodePrompt);
                }

                if (selectedDevice != null)
                {
                    // Reselecting the same device keeps the method the user chose. Only a real
                    // change picks a default, preferring push, then phone call, then passcode.
                    if (valueChanged)
                    {
                        if (selectedDevice.supportsPush)
                        {
                            useMethodPush = true;
                        }
                        else if (selectedDevice.supportsVoiceCall)
                        {
                            useMethodPhone = true;
                        }
                        else
                        {
                            useMethodPasscode = true;
                        }
                    }
                }
                else
                {
                    // With no device, passcode is the only method on offer, so it is selected.
                    if (showMethodPasscode)
                    {
                        useMethodPasscode = true;
                    }
                }
                
                // If the value changed then checks that depend on the selected device might have changed
                if (valueChanged)
                {
                    NotifyPropertyChanged(PropertyName_nextSmsPasscodeStartsWithMessage);
                    NotifyPropertyChanged(PropertyName_formsShowPasscodeAndHasExpectedSmsStartingNumber);
                    // Passcodes sent to the previous device do not apply to the new one.
                    smsPasscodesSent = false;
                }
            }
        }

        /// <summary>
        /// Notifies nextSmsPasscodeStartsWithMessage only when the flag actually changes.
        /// </summary>
        public bool smsPasscodesSent
        {
            get
            {
                return property_smsPasscodesSent;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                if (ChangePropertyFieldAndNotifyStruct(ref property_smsPasscodesSent, value))
                {
                    NotifyPropertyChanged(PropertyName_nextSmsPasscodeStartsWithMessage);
                }
            }
        }

        public bool rememberAuthentication
        {
            get
            {
                return property_rememberAuthentication;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                ChangePropertyFieldAndNotifyStruct(ref property_rememberAuthentication, value);
            }
        }

        /// <summary>
        /// A plain field with no change notification, so bindings do not see updates.
        /// </summary>
        public IntPtr windowHandle
        {
            get
            {
                return property_windowHandle;
            }
            set
            {
                property_windowHandle = value;
            }
        }

        public Authentication.Client client
        {
            get
            { 
                return property_client; 
            }
        }

        /// <summary>
        /// Must be called once the window exists. Each call adds another subscription, and the
        /// handler runs for every transaction property change;
        /// WaitingForAuthenticationRequest_Initialize filters for the state change.
        /// </summary>
        public void PostGuiInitialize()
        {
            if (wpfCallerWindowDispatcher != null)
            {
                // BeginInvoke queues the handler on the WPF UI thread whichever thread raises the
                // event, so device lists and selections change only on that thread.
                transaction.PropertyChanged += (sender, args) => { wpfCallerWindowDispatcher.BeginInvoke(new Action(() => WaitingForAuthenticationRequest_Initialize(sender, args)), null); };
            }
            else
            {
                // Hack alert!  It's hard to know when it is safe on
                // forms to call transaction.availableDevices, but we know that after 
                // the transition to state State.WaitingForAuthenticationRequest is reached
                // transaction.availableDevices is valid, so we use that transition to
                // do our initialization.  The transition to 
                // State.WaitingForAuthenticationRequest is unique in that it is on this
                // transition we are told for the first time if the call to the
                // authentication proxy actually resulted in the user being found, and
                // there is a transaction going on that we began.
                transaction.PropertyChanged += (sender, args) => formsCallerWindowSyncContext.Post(
                    (object unusedArg) => WaitingForAuthenticationRequest_Initialize(sender, args), 
                    null);
            }
        }

        /// <summary>
        /// Reacts only to a state change into WaitingForAuthenticationRequest. On the first such
        /// change it fills both device lists and sets the enrollment portal. It then selects a
        /// device or starts authentication for a known user who can authenticate, and cancels the
        /// transaction in every other case.
        /// </summary>
        void WaitingForAuthenticationRequest_Initialize(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("state", StringComparison.CurrentCultureIgnoreCase)
                && transaction.state == AuthenticateTransaction.State.WaitingForAuthenticationRequest)
            {
                if (firstTransitionToWaitingForAuth)
                {
                    bool showTokens = false;

                    foreach (Device d in transaction.availableDevices)
                    {
                        // Hardware tokens are folded into one entry. For example, a phone plus two
                        // tokens gives the list: phone, then guiAllTokensDevice.
                        if (d.deviceType != DeviceType.HardwareToken)
                        {
                            property_selectableDevices.Add(d);
                            property_selectableDevicesBindingList.Add(d);
                        }
                        else
                        {
                            showTokens = true;
                        }
                    }

                    if (showTokens)
                    {
                        property_selectableDevices.Add(guiAllTokensDevice);
                        property_selectableDevicesBindingList.Add(guiAllTokensDevice);
                    }

                    enrollmentPortal = transaction.mobileEnrollmentUrl;
                }

                // The lists are filled even for an unknown user before the transaction is
                // cancelled.
                if (transaction.knownUser)
                {
                    if (transaction.canAuthenticate)
                    {
                        // A later return here (after a failed try) keeps the device and method the user chose.
                        if (selectableDevices.Count > 0 && firstTransitionToWaitingForAuth)
                        {
                            // Selecting the device runs its setter, which sets targetDeviceId and
                            // the method flags. That must happen before the check below, because
                            // showMethodPush and showMethodPhone read selectedDevice.
                            selectedDevice = selectableDevices[0];

                            if ((transaction.canAuthenticate && firstTransitionToWaitingForAuth) && transaction.canAuthenticate && (selectableDevices.Count > 0) && guiConfiguration.autoPush && (showMethodPush || showMethodPhone))
                            {
                                // Auto replaces the method the setter just picked. Authentication
                                // then starts without waiting for a click, but only when autoPush
                                // is configured and the first device offers push or a phone call.
                                transaction.factor = AuthenticationMethod.Auto;
                                transaction.StartAuthentication();
                            }
                        }
                    }
                    else
                    {
                        transaction.Cancel();
                    }
                }
                else
                {
                    transaction.Cancel();
                }
                // Cleared after all the handling above, so this transition uses the first-time
                // branches while later ones skip them.
                firstTransitionToWaitingForAuth = false;
            }
        }
    }
}
