/*
 * Shows a fixed dialog with no control box where the user picks a device and a verification
 * method. Each control is bound to an AuthenticationDataModel, and button, link and window-message
 * work is handed to an AuthenticationWizardUtil. The constructor builds things in a set order: the
 * model, then the controls, then the helper, then the bindings and handlers. It ends by either
 * starting the capability fetch or cancelling at once. Model and transaction changes arrive as
 * property or collection notifications, and their handlers update the status text or enabled state
 * and call ResizeAndLayoutControls. That method restacks the visible rows into slots measured once
 * from the designer layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Valnovan.Gui {
    /// <summary>
    /// The model is created in the constructor and exposed read-only through dataModel, so one
    /// model lives for the whole life of the form.
    /// </summary>
    public class AuthenticationWizardForms : Form {
        /// <summary>
        /// Backing field for dataModel. It is assigned before InitializeComponent, and every data
        /// binding below targets it.
        /// </summary>
        private AuthenticationDataModel property_dataModel;
        /// <summary>
        /// Assigned only after InitializeComponent, so any handler that calls it must not run
        /// before the constructor reaches that point.
        /// </summary>
        private AuthenticationWizardUtil wizardUtil;
        /// <summary>
        /// Drag state shared by the three FormMove handlers. It is set on a left-button press and
        /// cleared on any button release; formMoveStartLocation is the press point in the pressed
        /// label's own coordinates.
        /// </summary>
        private bool formMoveMode = false;
        private Point formMoveStartLocation;
        /// <summary>
        /// Null until the first layout pass with a handle. It then holds the designer Y of the
        /// push, phone and passcode radios (39, 65, 91), which serve as slots: the first shown
        /// method takes slot 0 whichever method it is.
        /// </summary>
        private int[] factorRowVerticalPosition;
        /// <summary>
        /// Designer Y of the SMS row and its gap from the last factor slot (119 - 91 = 28). Both
        /// are captured in the same one-time measuring step.
        /// </summary>
        private int smsPasscodeRowVerticalPosition;
        private int smsPasscodeRowSpacing;
        /// <summary>
        /// Designer Y of the remember-device row and its gap from the SMS row (139 - 119 = 20).
        /// </summary>
        private int permitRowVerticalPosition;
        private int permitRowSpacing;
        /// <summary>
        /// Designer X of the next-passcode label (45) and of the send/sent labels (254). The second
        /// is used to put the link beside the label; the first pulls the link left when the label
        /// is hidden.
        /// </summary>
        private int smsPasscodeRowHorizontalPosition;
        private int smsPasscodeRowHorizontalSecondControlPosition;

        /// <summary>
        /// A value of -1 means not yet measured; ResizeAndLayoutControls sets it once and reuses it
        /// after that.
        /// </summary>
        private int statusUpdateNontextHeight = -1;     // This represents how much non-text vertical space is in the controlStatusUpdate (with padding etc.).
        /// <summary>
        /// The status box height this layout last set, starting at the designer's 0. Mono reports an empty box with a line's
        /// height, and the panel moves by the difference, so it is kept here rather than read back from the box.
        /// </summary>
        private int statusUpdateHeight = 0;

        // Constants for readability.
        const string PropertyName_Control_Visible = "Visible";
        /// <summary>
        /// These must match real property names on the bound controls, because a binding to a
        /// property the control lacks throws when it is added.
        /// </summary>
        const string PropertyName_Control_Text = "Text";
        const string PropertyName_Button_Checked = "Checked";
        const string PropertyName_ComboBox_SelectedItem = "SelectedItem";

        // Group these different parts of the form for layout management.
        private Control[][] factorRow;
        /// <summary>
        /// factorRow is filled in push, phone, passcode order. Layout addresses smsRow by index: 0
        /// is the next-passcode label, 1 the send link, 2 the sent label.
        /// </summary>
        private Control[] smsRow;
        /// <summary>
        /// Layout reads Visible on index 0, the checkbox, to decide whether this row is moved at
        /// all.
        /// </summary>
        private Control[] permitRow;

        /// <summary>
        /// Owns designer components such as the tooltip and is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label labelTwoFactor;
        private System.Windows.Forms.Label labelPoweredBy;
        private System.Windows.Forms.Label labelDevice;
        private System.Windows.Forms.ComboBox guiSelectedDevice;
        private System.Windows.Forms.RadioButton factorRadioPush;
        private System.Windows.Forms.RadioButton factorRadioPhone;
        private System.Windows.Forms.Button buttonLogin;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonManageDevices;
        private System.Windows.Forms.TextBox statusUpdate;
        private System.Windows.Forms.Panel controlPanel;
        private System.Windows.Forms.Button buttonHelpPush;
        private System.Windows.Forms.Button buttonHelpPhone;
        private System.Windows.Forms.Button buttonHelpRemember;
        private System.Windows.Forms.CheckBox checkRememberDevice;
        private System.Windows.Forms.Button buttonHelpPasscode;
        private System.Windows.Forms.RadioButton factorRadioPasscode;
        private System.Windows.Forms.TextBox passcode;
        private System.Windows.Forms.Label labelNextSmsPasscode;
        private System.Windows.Forms.LinkLabel labelSendSmsPasscodes;
        private System.Windows.Forms.Label labelSmsPasscodesSent;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Label labelTopBar;
        private System.Windows.Forms.Label labelNeedHelp;
        private System.Windows.Forms.Label labelPushRecommended;

        /// <summary>
        /// The order of steps matters. The model must exist before InitializeComponent and the
        /// bindings, and wizardUtil must exist before the final call into it.
        /// </summary>
        public AuthenticationWizardForms(Configuration newGuiConfiguration, Authentication.Client newClient, Authentication.UserIdentity newUserIdentity, Authentication.ClientIpSource newSourceIp, Authentication.PushParameters newPushInfo, string newServiceTrustToken, string newIssuer) {
            var synchronizationContext = SynchronizationContext.Current; // Must be called from UI thread.
            property_dataModel = new AuthenticationDataModel(newGuiConfiguration, newClient, newUserIdentity, newSourceIp, newPushInfo, newServiceTrustToken, synchronizationContext, newIssuer);

            if (dataModel.guiConfiguration.displayTopmost) {
                TopMost = true;
            }
            InitializeComponent();

            // This is subscribed before wizardUtil is assigned. The lambda reads the field only at
            // close time, so it uses the helper created just below.
            FormClosed += (sender, args) => {
                wizardUtil.OnClose();
            };
            wizardUtil = new AuthenticationWizardUtil(this);
            // Runs once the controls exist and before any binding is added.
            dataModel.PostGuiInitialize();

            // Fix layout when shown.
            Shown += new System.EventHandler(AuthenticationWizardForms_Shown);

            // Setup layout management.
            factorRow = new Control[3][];     // Basically a table.
            // The row index fixes the order in which shown methods fill the vertical slots.
            factorRow[0] = new Control[] { factorRadioPush, buttonHelpPush };
            factorRow[1] = new Control[] { factorRadioPhone, buttonHelpPhone };
            factorRow[2] = new Control[] { factorRadioPasscode, buttonHelpPasscode, passcode };
            smsRow = new Control[] { labelNextSmsPasscode, labelSendSmsPasscodes, labelSmsPasscodesSent };
            permitRow = new Control[] { checkRememberDevice, buttonHelpRemember };

            // Setup data binding for dynamic updates.
            guiSelectedDevice.DataSource = dataModel.selectableDevicesBindingList;
            // Make readable.
            guiSelectedDevice.Format += GuiSelectedDevice_Format;

            // Binds the combo's selection to the model's selectedDevice. DataSource is set first
            // so the selected device is an item of the list.
            Binding selectedDeviceBinding = guiSelectedDevice.DataBindings.Add(PropertyName_ComboBox_SelectedItem, dataModel, "selectedDevice");
            // Mono clears the combo's selection when a second device joins the list, and the model's
            // selectedDevice, already the first device, raises no change: the combo reads it again.
            dataModel.selectableDevicesBindingList.ListChanged += (sender, args) => selectedDeviceBinding.ReadValue();
            // Force update on click.
            guiSelectedDevice.SelectedValueChanged += (sender, args) => {
                // Writing and then reading each binding pushes the new selection into the model at
                // once and pulls back any value the model adjusted. The relayout then shows or
                // hides the SMS row for the new device.
                foreach (Binding binding in (sender as Control).DataBindings) {
                    binding.WriteValue();
                    binding.ReadValue();
                }
                ResizeAndLayoutControls();
            };
            // guiSelectedDevice binding handled just above.

            factorRadioPush.DataBindings.Add(new Binding(PropertyName_Button_Checked, dataModel, "useMethodPush"));
            // One model flag drives both the radio and its help button, so they appear and
            // disappear together and layout moves whichever are visible.
            factorRadioPush.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "showMethodPush"));

            factorRadioPhone.DataBindings.Add(new Binding(PropertyName_Button_Checked, dataModel, "useMethodPhone"));
            factorRadioPhone.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "showMethodPhone"));

            // The dotted path binds to the passcode property of the model's nested transaction
            // object.
            passcode.DataBindings.Add(new Binding(PropertyName_Control_Text, dataModel, "transaction.passcode"));

            labelNeedHelp.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "guiConfiguration.showNeedHelp"));
            buttonHelpPush.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "showMethodPush"));
            labelPushRecommended.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "showMethodPush"));
            buttonHelpPhone.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "showMethodPhone"));
            buttonHelpRemember.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "guiConfiguration.permitRememberAuthentication"));
            checkRememberDevice.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "guiConfiguration.permitRememberAuthentication"));
            checkRememberDevice.DataBindings.Add(new Binding(PropertyName_Button_Checked, dataModel, "rememberAuthentication"));

            factorRadioPasscode.DataBindings.Add(new Binding(PropertyName_Button_Checked, dataModel, "useMethodPasscode"));
            factorRadioPasscode.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "showMethodPasscode"));
            buttonHelpPasscode.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "showMethodPasscode"));
            passcode.DataBindings.Add(new Binding(PropertyName_Control_Visible, dataModel, "showMethodPasscode"));
            // Transaction state changes drive the enabled state of the panel and of the Log In
            // button.
            dataModel.transaction.PropertyChanged += Transaction_PropertyChanged;

            // Only the text of the first SMS label is bound; its visibility is set in
            // ResizeAndLayoutControls.
            labelNextSmsPasscode.DataBindings.Add(PropertyName_Control_Text, dataModel, "nextSmsPasscodeStartsWithMessage");

            // Refresh layout and size when passcodes sent flag is updated.
            dataModel.PropertyChanged += (sender, args) => {
                // The handle check drops events raised before the form has a window; Shown lays
                // out once in any case. Other model property changes cause no relayout here.
                if (this.IsHandleCreated && string.Equals(args.PropertyName, "smsPasscodesSent", StringComparison.CurrentCultureIgnoreCase)) {
                    ResizeAndLayoutControls();
                }
            };

            // labelSmsPasscodesSent visibility comes from code (not data-binding).
            buttonManageDevices.DataBindings.Add(PropertyName_Control_Visible, dataModel, "guiConfiguration.permitEnrollment");

            // KeyPreview is on, so Escape reaches the form even when a child control has focus.
            KeyDown += AuthenticationWizardForms_KeyDown;

            // Link status messages.
            dataModel.transaction.authenticationStatusUpdates.CollectionChanged += Transaction_AuthenticationStatusChanged;

            // Add move events to form.
            labelTopBar.MouseMove += FormMove_MouseMove;
            // The top bar and both header labels share the same three handlers, which lets the
            // user drag the dialog by its header.
            labelTopBar.MouseDown += FormMove_MouseDown;
            labelTopBar.MouseUp += FormMove_MouseUp;
            labelPoweredBy.MouseMove += FormMove_MouseMove;
            labelPoweredBy.MouseDown += FormMove_MouseDown;
            labelPoweredBy.MouseUp += FormMove_MouseUp;
            labelTwoFactor.MouseMove += FormMove_MouseMove;
            labelTwoFactor.MouseDown += FormMove_MouseDown;
            labelTwoFactor.MouseUp += FormMove_MouseUp;

            // A form with no Parent is centred on the screen explicitly here.
            if (this.Parent == null) {
                this.CenterToScreen();
            }

            // Starts the transaction only in a valid session; otherwise HardCancel runs. Both wait
            // for Shown, once the form and its controls have handles: events that arrive before
            // that are dropped.
            Shown += (sender, args) => {
                if (dataModel.isValidWindowsSession) {
                    dataModel.transaction.StartGetCapabilities();
                } else {
                    wizardUtil.HardCancel();
                }
            };
        }

        /// <summary>
        /// Getter only, so bindings and handlers always reach the model built in the constructor.
        /// </summary>
        public AuthenticationDataModel dataModel {
            get => property_dataModel;
        }

        #region GUI event handlers.

        // Button was clicked.
        private void Click_Cancel(object sender, EventArgs e) {
            // The button handlers only forward to wizardUtil, which carries out the transaction
            // actions.
            wizardUtil.Cancel();
        }
        private void Click_Login(object sender, EventArgs e) {
            wizardUtil.Click_Login();
        }
        private void Click_ManageDevices(object sender, EventArgs e) {
            wizardUtil.Click_ManageDevices();
        }
        private void Click_NeedHelp(object sender, EventArgs e) {
            wizardUtil.Click_NeedHelp();
        }

        // Format objects before showing them in a combo box.
        private void GuiSelectedDevice_Format(object sender, ListControlConvertEventArgs e) {
            // Each list item gets its display text from a new converter. Only e.Value changes, so
            // the selected item stays the device object that the selectedDevice binding expects.
            DeviceToNameConverter converter = new DeviceToNameConverter();
            e.Value = converter.Convert(e.ListItem, typeof(string), null, null);
        }

        // Respond to some changes in input data.
        private void Transaction_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Events that arrive before the handle exists are dropped, since BeginInvoke needs
            // one. BeginInvoke posts the work so it runs on the UI thread, whatever thread raised
            // the event.
            if (this.IsHandleCreated) {
                if (string.Compare(e.PropertyName, "state", ignoreCase: true) == 0) {
                    this.BeginInvoke((Action)(() => {
                        // Mono still runs a posted call once the window is gone, where .NET drops it.
                        if (IsDisposed) {
                            return;
                        }
                        // State is read again inside the posted delegate, so it reflects the state
                        // when the delegate runs, not when the event fired.
                        var state = dataModel.transaction.state;

                        // Enable/disable window controls depending on state.
                        bool enableLoginButton = false;
                        // Only the waiting state enables input. Log In also needs at least one
                        // device, so with zero devices the panel is usable but Log In stays
                        // disabled.
                        if (state == Authentication.AuthenticateTransaction.State.WaitingForAuthenticationRequest) {
                            if (dataModel.transaction.availableDevices.Count > 0)
                                enableLoginButton = true;
                            controlPanel.Enabled = true;
                        } else {
                            // No new GUI transitions after 'stateCancelled', 'stateFinishedSuccessfully', or 'stateFinishedAndFailed'.
                            controlPanel.Enabled = false;
                        }
                        buttonLogin.Enabled = enableLoginButton;
                        WriteBindingsBack(controlPanel.Enabled);

                        // Focus the login button on the first transition to waiting for authentication.
                        if (dataModel.firstTransitionToWaitingForAuth) {
                            // Focus goes to Log In, the AcceptButton, so Enter submits at once.
                            ActiveControl = buttonLogin;
                        }
                    }));
                }
            }
        }

        private void AuthenticationWizardForms_Shown(object sender, EventArgs e) {
            // The first layout happens here because ResizeAndLayoutControls returns early until
            // the handle exists.
            ResizeAndLayoutControls();
        }

        private void AuthenticationWizardForms_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) {
                // Close raises FormClosed, whose handler calls wizardUtil.OnClose.
                Close();
            }
        }

        private void Transaction_AuthenticationStatusChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (this.IsHandleCreated) {
                if (e.Action == NotifyCollectionChangedAction.Add) {
                    // Add a message if it hasn't been handled already.
                    foreach (var message in e.NewItems) {
                        // Items that are not AuthenticateResult are skipped without any change to
                        // the text.
                        Authentication.AuthenticateResult statusMessage = message as Authentication.AuthenticateResult;
                        if (statusMessage != null) {
                            if (!statusMessage.guiAuthenticationCancelled) {
                                // Each message adds a CRLF line, so 'A' followed by 'B' gives
                                // 'A\r\nB'. The first message replaces text that is empty or only
                                // whitespace.
                                if (!string.IsNullOrWhiteSpace(statusUpdate.Text)) {
                                    // Multi-line.
                                    statusUpdate.Text = string.Format("{0}\r\n{1}", statusUpdate.Text, statusMessage.statusDescription);
                                } else {
                                    statusUpdate.Text = statusMessage.statusDescription;
                                }
                            } else {
                                // 'Cancelled' is the last message (report and then close).
                                if (string.IsNullOrEmpty(statusUpdate.Text)) {
                                    // A cancel result adds a fixed line instead of its own
                                    // description.
                                    statusUpdate.Text = "Cancelled.";
                                } else {
                                    statusUpdate.Text = string.Format("{0}\r\nCancelled.", statusUpdate.Text);
                                }
                            }

                        }
                    }
                } else if (e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Remove) {
                    // Text is cleared only when the collection is empty afterwards, so removing
                    // one of several messages keeps all the text.
                    if (dataModel.transaction.authenticationStatusUpdates.Count == 0) {
                        statusUpdate.Text = null;
                    }
                }
                // Relayout follows every change so the status box height and the panel position
                // track the text.
                ResizeAndLayoutControls();
            }
        }
        #endregion GUI event handlers.

        #region General layout management.
        /// <summary>
        /// Called on Shown, on device selection, on the SMS-sent change and on status changes. It
        /// sizes the status box, shifts controlPanel by the height change, and sets SMS visibility.
        /// It then restacks the factor, SMS and remember rows into the measured slots.
        /// </summary>
        private void ResizeAndLayoutControls() {
            if (!IsHandleCreated) {
                return;
            }
            int newStatusHeight = 0;
            int statusHeightDifference = 0;
            // CreateGraphics needs the handle, hence the early return above. The using block
            // disposes the graphics object.
            using (Graphics g = CreateGraphics()) {
                // Measuring at the box width counts wrapped lines as well as explicit line breaks.
                SizeF sizeMeasureString = g.MeasureString(statusUpdate.Text, statusUpdate.Font, statusUpdate.Width);
                if (statusUpdateNontextHeight == -1) {
                    statusUpdateNontextHeight = (statusUpdate.Font.Height / 2) + 2;    //  Seems to be how much vertical space is being used up that does not display text.
                }
                int sizeExpandControl = statusUpdateHeight - statusUpdateNontextHeight;
                // Grow the status update box to accommodate long messages, up to three lines.
                if (!string.IsNullOrEmpty(statusUpdate.Text) && (sizeMeasureString.Height > sizeExpandControl) && sizeExpandControl < statusUpdate.Font.Height * 3) {
                    // The new height is the measured text height plus the non-text allowance, and
                    // the difference is later applied to the panel.
                    newStatusHeight = (int)sizeMeasureString.Height + statusUpdateNontextHeight;
                    statusHeightDifference = newStatusHeight - statusUpdateHeight;
                    statusUpdate.Height = statusUpdateHeight = newStatusHeight;
                } else if (string.IsNullOrEmpty(statusUpdate.Text)) {
                    // Empty text collapses the box to zero and moves the panel up by the box's old
                    // height.
                    statusHeightDifference = 0 - statusUpdateHeight;
                    statusUpdate.Height = statusUpdateHeight = 0;
                }
            }
            // Moving the caret to the end scrolls the newest line into view when the text is
            // taller than the box.
            statusUpdate.SelectionStart = statusUpdate.TextLength;
            statusUpdate.ScrollToCaret();
            // Move the controlPanel vertically.
            if (statusHeightDifference != 0) {
                // The panel moves by the same delta, so it stays the same distance below the
                // status box.
                controlPanel.Location = new Point(controlPanel.Location.X, controlPanel.Location.Y + statusHeightDifference);
            }

            // Calculate SMS passcodes rows to show.
            bool showTopSmsPasscodesRow = false;
            bool showBottomSmsPasscodesButton = false;
            bool showBottomSmsPasscodesFeedbackMessage = false;
            // All three SMS items stay hidden unless a device is selected, supports SMS and the
            // prompt is enabled. The send link and the sent label are mutually exclusive on
            // smsPasscodesSent.
            if (dataModel.selectedDevice != null && dataModel.selectedDevice.supportsSms && dataModel.showSmsPasscodePrompt) {
                showTopSmsPasscodesRow = dataModel.selectedDevice.hasExpectedSmsPasscodeStartingNumber;
                showBottomSmsPasscodesButton = !dataModel.smsPasscodesSent;
                showBottomSmsPasscodesFeedbackMessage = dataModel.smsPasscodesSent;
            }
            labelNextSmsPasscode.Visible = showTopSmsPasscodesRow;
            labelSendSmsPasscodes.Visible = showBottomSmsPasscodesButton;
            labelSmsPasscodesSent.Visible = showBottomSmsPasscodesFeedbackMessage;

            // Layout factors.
            if (factorRowVerticalPosition == null) {
                // Measured once, before any control is moved; a later measurement would read
                // positions this method has already changed.
                factorRowVerticalPosition = new int[3];
                // Measure vertical positions before we use them for positioning.
                factorRowVerticalPosition[0] = factorRadioPush.Location.Y;
                factorRowVerticalPosition[1] = factorRadioPhone.Location.Y;
                factorRowVerticalPosition[2] = factorRadioPasscode.Location.Y;
                smsPasscodeRowVerticalPosition = labelNextSmsPasscode.Location.Y;
                smsPasscodeRowSpacing = smsPasscodeRowVerticalPosition - factorRowVerticalPosition[factorRowVerticalPosition.Length - 1];   // Spacing is from last factor row.
                permitRowVerticalPosition = checkRememberDevice.Location.Y;
                permitRowSpacing = permitRowVerticalPosition - smsPasscodeRowVerticalPosition;  // Spacing is from prior row.

                // Horizontal positions as well.
                smsPasscodeRowHorizontalPosition = labelNextSmsPasscode.Location.X;
                smsPasscodeRowHorizontalSecondControlPosition = labelSmsPasscodesSent.Location.X;
            }
            List<Control[]> showFactorRows = new List<Control[]>();
            if (dataModel.showMethodPush) { showFactorRows.Add(factorRow[0]); }
            if (dataModel.showMethodPhone) { showFactorRows.Add(factorRow[1]); }
            if (dataModel.showMethodPasscode) { showFactorRows.Add(factorRow[2]); }
            // Shown rows fill the slots from the top. With push hidden, phone moves to slot 0 (Y
            // 39) and passcode to slot 1 (Y 65).
            for (int iRow = 0; iRow < showFactorRows.Count; iRow++) {
                foreach (Control control in showFactorRows[iRow]) {
                    control.Location = new Point(control.Location.X, factorRowVerticalPosition[iRow]);
                }
            }

            // Layout SMS passcodes (if needed).
            int smsPasscodesRowVerticalPosition = 0;
            // Only the link or the sent label decides whether the SMS row is placed; the
            // next-passcode label alone does not.
            bool showSomeSmsPasscodes = smsRow[1].Visible || smsRow[2].Visible;
            // The SMS row sits one SMS gap below the last used slot, so with two rows shown it
            // lands at 65 + 28 = 93.
            smsPasscodesRowVerticalPosition = factorRowVerticalPosition[showFactorRows.Count - 1] + smsPasscodeRowSpacing;
            if (showSomeSmsPasscodes) {
                foreach (Control control in smsRow) {
                    control.Location = new Point(control.Location.X, smsPasscodesRowVerticalPosition);
                }
                // With the first label shown, the link and sent label go to the second column;
                // otherwise they move to the first. Index 2 copies index 1 because only one of the
                // two is visible at a time.
                if (smsRow[0].Visible) {
                    // Button and "Next passcode" text on same line with label.
                    smsRow[0].Location = new Point(smsPasscodeRowHorizontalPosition, smsRow[0].Location.Y);
                    smsRow[1].Location = new Point(smsPasscodeRowHorizontalSecondControlPosition, smsRow[1].Location.Y);
                    smsRow[2].Location = smsRow[1].Location;
                } else {
                    // Button and text without label.
                    smsRow[1].Location = new Point(smsPasscodeRowHorizontalPosition, smsRow[1].Location.Y);
                    smsRow[2].Location = smsRow[1].Location;
                }
            }

            // Layout "Remember this device" if showing.
            int groupPermitVerticalPosition = 0;
            // The remember row goes one permit gap below the SMS row when that row is placed, else
            // below the last used slot. With two rows and no SMS that is 65 + 20 = 85.
            if (showSomeSmsPasscodes) {
                groupPermitVerticalPosition = smsPasscodesRowVerticalPosition + permitRowSpacing;
            } else {
                groupPermitVerticalPosition = factorRowVerticalPosition[showFactorRows.Count - 1] + permitRowSpacing;
            }
            // When the checkbox is hidden, its row is not moved.
            if (permitRow[0].Visible) {
                foreach (Control control in permitRow) {
                    control.Location = new Point(control.Location.X, groupPermitVerticalPosition);
                }
            }
            this.PerformLayout();
        }

        /// <summary>
        /// Mono writes every binding back whenever it validates, .NET only the values the user changed: the controls
        /// write back only while the transaction waits for a request, and not once the form closes.
        /// </summary>
        private void WriteBindingsBack(bool writeBack) {
            foreach (Control control in controlPanel.Controls) {
                foreach (Binding binding in control.DataBindings) {
                    binding.DataSourceUpdateMode = writeBack ? DataSourceUpdateMode.OnValidation : DataSourceUpdateMode.Never;
                }
            }
        }

        /// <summary>
        /// Demands full trust of every caller up the stack before this override runs.
        /// </summary>
        [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        protected override void WndProc(ref Message windowMessage) {
            const int WM_CLOSE = 0x0010;
            bool isIntercepted = false;
            IntPtr returnCode = IntPtr.Zero;

            if (windowMessage.Msg == WM_CLOSE) {
                WriteBindingsBack(false);
            }

            // Every window message goes to wizardUtil first. When it sets isIntercepted, its
            // return value becomes the message result and the base handler is skipped.
            returnCode = wizardUtil.WindowMessageHook(windowMessage.HWnd, windowMessage.Msg, windowMessage.WParam, windowMessage.LParam, ref isIntercepted);
            if (isIntercepted) {
                windowMessage.Result = returnCode;
                return;
            }
            base.WndProc(ref windowMessage);
        }
        #endregion General layout management.

        #region Other control event handlers.
        private void labelSendSmsPasscodes_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            // Only the request is forwarded. The link is swapped for the sent label when the model
            // raises smsPasscodesSent.
            wizardUtil.Click_RequestSmsPasscodes();
        }
        #endregion Other control event handlers.

        #region Form move handlers.
        private void FormMove_MouseDown(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                formMoveMode = true;
                // Records the press point relative to the label that was pressed.
                formMoveStartLocation = e.Location;
            }
        }

        private void FormMove_MouseMove(object sender, MouseEventArgs e) {
            if (formMoveMode) {
                // Moves the form by the mouse offset from the press point. A press at (10,5) and a
                // move to (14,8) shift the form by (+4,+3); the label moves with the form, so the
                // pointer is back at the press point and the offset does not build up.
                Location = new Point(Location.X - formMoveStartLocation.X + e.X, Location.Y - formMoveStartLocation.Y + e.Y);
                // Repaints at once so the window keeps up while it is being dragged.
                this.Update();
            }
        }

        private void FormMove_MouseUp(object sender, MouseEventArgs e) {
            // Releasing any mouse button ends the drag.
            formMoveMode = false;
        }
        #endregion Form move handlers.

        private void LabelNeedHelp_Click(object sender, EventArgs e) {
            // Runs the same action as Click_NeedHelp.
            wizardUtil.Click_NeedHelp();
        }

        protected override void Dispose(bool disposing) {
            // Designer components such as the tooltip are disposed only when managed state is
            // being released.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.labelTwoFactor = new System.Windows.Forms.Label();
            this.labelPoweredBy = new System.Windows.Forms.Label();
            this.labelDevice = new System.Windows.Forms.Label();
            this.guiSelectedDevice = new System.Windows.Forms.ComboBox();
            this.factorRadioPush = new System.Windows.Forms.RadioButton();
            this.factorRadioPhone = new System.Windows.Forms.RadioButton();
            this.factorRadioPasscode = new System.Windows.Forms.RadioButton();
            this.buttonLogin = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonManageDevices = new System.Windows.Forms.Button();
            this.statusUpdate = new System.Windows.Forms.TextBox();
            this.controlPanel = new System.Windows.Forms.Panel();
            this.labelPushRecommended = new System.Windows.Forms.Label();
            this.labelSmsPasscodesSent = new System.Windows.Forms.Label();
            this.labelSendSmsPasscodes = new System.Windows.Forms.LinkLabel();
            this.labelNextSmsPasscode = new System.Windows.Forms.Label();
            this.passcode = new System.Windows.Forms.TextBox();
            this.buttonHelpPasscode = new System.Windows.Forms.Button();
            this.buttonHelpRemember = new System.Windows.Forms.Button();
            this.checkRememberDevice = new System.Windows.Forms.CheckBox();
            this.buttonHelpPush = new System.Windows.Forms.Button();
            this.buttonHelpPhone = new System.Windows.Forms.Button();
            this.labelNeedHelp = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.labelTopBar = new System.Windows.Forms.Label();
            this.controlPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelTwoFactor
            // 
            this.labelTwoFactor.AutoSize = true;
            this.labelTwoFactor.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(86)))), ((int)(((byte)(101)))));
            this.labelTwoFactor.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTwoFactor.ForeColor = System.Drawing.Color.White;
            this.labelTwoFactor.Location = new System.Drawing.Point(8, 9);
            this.labelTwoFactor.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.labelTwoFactor.Name = "labelTwoFactor";
            this.labelTwoFactor.Size = new System.Drawing.Size(221, 22);
            this.labelTwoFactor.TabIndex = 0;
            this.labelTwoFactor.Text = "Two-Factor Authentication";
            // 
            // labelPoweredBy
            // 
            this.labelPoweredBy.AutoSize = true;
            this.labelPoweredBy.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(86)))), ((int)(((byte)(101)))));
            this.labelPoweredBy.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPoweredBy.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(205)))), ((int)(((byte)(205)))), ((int)(((byte)(205)))));
            this.labelPoweredBy.Location = new System.Drawing.Point(404, 9);
            this.labelPoweredBy.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.labelPoweredBy.Name = "labelPoweredBy";
            this.labelPoweredBy.Size = new System.Drawing.Size(213, 22);
            this.labelPoweredBy.TabIndex = 1;
            this.labelPoweredBy.Text = "Powered by Valnovan Security";
            // 
            // labelDevice
            // 
            this.labelDevice.AutoSize = true;
            this.labelDevice.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDevice.Location = new System.Drawing.Point(6, 7);
            this.labelDevice.Name = "labelDevice";
            this.labelDevice.Size = new System.Drawing.Size(61, 16);
            this.labelDevice.TabIndex = 4;
            this.labelDevice.Text = "Device:";
            // 
            // guiSelectedDevice
            // 
            this.guiSelectedDevice.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.guiSelectedDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.guiSelectedDevice.FormattingEnabled = true;
            this.guiSelectedDevice.Location = new System.Drawing.Point(65, 5);
            this.guiSelectedDevice.Name = "guiSelectedDevice";
            this.guiSelectedDevice.Size = new System.Drawing.Size(343, 21);
            this.guiSelectedDevice.TabIndex = 5;
            // 
            // factorRadioPush
            // 
            this.factorRadioPush.AutoSize = true;
            this.factorRadioPush.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.factorRadioPush.Location = new System.Drawing.Point(28, 39);
            this.factorRadioPush.Name = "factorRadioPush";
            this.factorRadioPush.Size = new System.Drawing.Size(92, 20);
            this.factorRadioPush.TabIndex = 6;
            this.factorRadioPush.TabStop = true;
            this.factorRadioPush.Text = "Valnovan Push";
            this.factorRadioPush.UseVisualStyleBackColor = true;
            // 
            // factorRadioPhone
            // 
            this.factorRadioPhone.AutoSize = true;
            this.factorRadioPhone.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.factorRadioPhone.Location = new System.Drawing.Point(28, 65);
            this.factorRadioPhone.Name = "factorRadioPhone";
            this.factorRadioPhone.Size = new System.Drawing.Size(99, 20);
            this.factorRadioPhone.TabIndex = 7;
            this.factorRadioPhone.TabStop = true;
            this.factorRadioPhone.Text = "Phone call";
            this.factorRadioPhone.UseVisualStyleBackColor = true;
            // 
            // factorRadioPasscode
            // 
            this.factorRadioPasscode.AutoSize = true;
            this.factorRadioPasscode.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.factorRadioPasscode.Location = new System.Drawing.Point(28, 91);
            this.factorRadioPasscode.Name = "factorRadioPasscode";
            this.factorRadioPasscode.Size = new System.Drawing.Size(96, 20);
            this.factorRadioPasscode.TabIndex = 13;
            this.factorRadioPasscode.Text = "Passcode";
            this.factorRadioPasscode.UseVisualStyleBackColor = true;
            // 
            // buttonLogin
            // 
            this.buttonLogin.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(99)))), ((int)(((byte)(178)))), ((int)(((byte)(70)))));
            this.buttonLogin.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonLogin.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonLogin.ForeColor = System.Drawing.Color.White;
            this.buttonLogin.Location = new System.Drawing.Point(264, 286);
            this.buttonLogin.Name = "buttonLogin";
            this.buttonLogin.Size = new System.Drawing.Size(84, 35);
            this.buttonLogin.TabIndex = 9;
            this.buttonLogin.Text = "Log In >";
            this.buttonLogin.UseVisualStyleBackColor = false;
            this.buttonLogin.Click += new System.EventHandler(this.Click_Login);
            // 
            // buttonCancel
            // 
            this.buttonCancel.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonCancel.Location = new System.Drawing.Point(516, 288);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(81, 31);
            this.buttonCancel.TabIndex = 10;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = false;
            this.buttonCancel.Click += new System.EventHandler(this.Click_Cancel);
            // 
            // buttonManageDevices
            // 
            this.buttonManageDevices.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.buttonManageDevices.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonManageDevices.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonManageDevices.Location = new System.Drawing.Point(115, 288);
            this.buttonManageDevices.Name = "buttonManageDevices";
            this.buttonManageDevices.Size = new System.Drawing.Size(140, 31);
            this.buttonManageDevices.TabIndex = 11;
            this.buttonManageDevices.Text = "Manage Devices";
            this.toolTip1.SetToolTip(this.buttonManageDevices, global::Valnovan.Resources.Tooltip_ManageDevices);
            this.buttonManageDevices.UseVisualStyleBackColor = false;
            this.buttonManageDevices.Click += new System.EventHandler(this.Click_ManageDevices);
            // 
            // statusUpdate
            // 
            this.statusUpdate.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(205)))));
            this.statusUpdate.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.statusUpdate.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.statusUpdate.Location = new System.Drawing.Point(15, 58);
            this.statusUpdate.Multiline = true;
            this.statusUpdate.Name = "statusUpdate";
            this.statusUpdate.ReadOnly = true;
            this.statusUpdate.Size = new System.Drawing.Size(581, 0);
            this.statusUpdate.TabIndex = 12;
            // 
            // controlPanel
            // 
            this.controlPanel.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.controlPanel.Controls.Add(this.labelPushRecommended);
            this.controlPanel.Controls.Add(this.labelSmsPasscodesSent);
            this.controlPanel.Controls.Add(this.labelSendSmsPasscodes);
            this.controlPanel.Controls.Add(this.labelNextSmsPasscode);
            this.controlPanel.Controls.Add(this.passcode);
            this.controlPanel.Controls.Add(this.buttonHelpPasscode);
            this.controlPanel.Controls.Add(this.guiSelectedDevice);
            this.controlPanel.Controls.Add(this.labelDevice);
            this.controlPanel.Controls.Add(this.buttonHelpRemember);
            this.controlPanel.Controls.Add(this.checkRememberDevice);
            this.controlPanel.Controls.Add(this.factorRadioPush);
            this.controlPanel.Controls.Add(this.buttonHelpPush);
            this.controlPanel.Controls.Add(this.factorRadioPhone);
            this.controlPanel.Controls.Add(this.buttonHelpPhone);
            this.controlPanel.Controls.Add(this.factorRadioPasscode);
            this.controlPanel.Location = new System.Drawing.Point(4, 60);
            this.controlPanel.Name = "controlPanel";
            this.controlPanel.Size = new System.Drawing.Size(591, 166);
            this.controlPanel.TabIndex = 13;
            // 
            // labelPushRecommended
            // 
            this.labelPushRecommended.AutoSize = true;
            this.labelPushRecommended.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPushRecommended.ForeColor = System.Drawing.Color.Red;
            this.labelPushRecommended.Location = new System.Drawing.Point(115, 44);
            this.labelPushRecommended.Name = "labelPushRecommended";
            this.labelPushRecommended.Size = new System.Drawing.Size(102, 13);
            this.labelPushRecommended.TabIndex = 18;
            this.labelPushRecommended.Text = "RECOMMENDED";
            // 
            // labelSmsPasscodesSent
            // 
            this.labelSmsPasscodesSent.AutoSize = true;
            this.labelSmsPasscodesSent.Location = new System.Drawing.Point(254, 119);
            this.labelSmsPasscodesSent.Name = "labelSmsPasscodesSent";
            this.labelSmsPasscodesSent.Size = new System.Drawing.Size(27, 13);
            this.labelSmsPasscodesSent.TabIndex = 17;
            this.labelSmsPasscodesSent.Text = "sent";
            // 
            // labelSendSmsPasscodes
            // 
            this.labelSendSmsPasscodes.AutoSize = true;
            this.labelSendSmsPasscodes.Location = new System.Drawing.Point(254, 119);
            this.labelSendSmsPasscodes.Name = "labelSendSmsPasscodes";
            this.labelSendSmsPasscodes.Size = new System.Drawing.Size(112, 13);
            this.labelSendSmsPasscodes.TabIndex = 16;
            this.labelSendSmsPasscodes.TabStop = true;
            this.labelSendSmsPasscodes.Text = "Send SMS passcodes";
            this.labelSendSmsPasscodes.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.labelSendSmsPasscodes_LinkClicked);
            // 
            // labelNextSmsPasscode
            // 
            this.labelNextSmsPasscode.AutoSize = true;
            this.labelNextSmsPasscode.Location = new System.Drawing.Point(45, 119);
            this.labelNextSmsPasscode.Name = "labelNextSmsPasscode";
            this.labelNextSmsPasscode.Size = new System.Drawing.Size(35, 13);
            this.labelNextSmsPasscode.TabIndex = 15;
            this.labelNextSmsPasscode.Text = "label3";
            // 
            // passcode
            // 
            this.passcode.Location = new System.Drawing.Point(117, 91);
            this.passcode.Name = "passcode";
            this.passcode.Size = new System.Drawing.Size(110, 20);
            this.passcode.TabIndex = 14;
            // 
            // buttonHelpPasscode
            // 
            this.buttonHelpPasscode.BackColor = System.Drawing.SystemColors.ControlDark;
            this.buttonHelpPasscode.FlatAppearance.BorderSize = 0;
            this.buttonHelpPasscode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonHelpPasscode.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonHelpPasscode.ForeColor = System.Drawing.Color.White;
            this.buttonHelpPasscode.Location = new System.Drawing.Point(237, 91);
            this.buttonHelpPasscode.Name = "buttonHelpPasscode";
            this.buttonHelpPasscode.Size = new System.Drawing.Size(14, 19);
            this.buttonHelpPasscode.TabIndex = 11;
            this.buttonHelpPasscode.TabStop = false;
            this.buttonHelpPasscode.Text = "?";
            this.toolTip1.SetToolTip(this.buttonHelpPasscode, global::Valnovan.Resources.Tooltip_Passcode);
            this.buttonHelpPasscode.UseVisualStyleBackColor = false;
            // 
            // buttonHelpRemember
            // 
            this.buttonHelpRemember.BackColor = System.Drawing.SystemColors.ControlDark;
            this.buttonHelpRemember.FlatAppearance.BorderSize = 0;
            this.buttonHelpRemember.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonHelpRemember.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonHelpRemember.ForeColor = System.Drawing.Color.White;
            this.buttonHelpRemember.Location = new System.Drawing.Point(145, 139);
            this.buttonHelpRemember.Name = "buttonHelpRemember";
            this.buttonHelpRemember.Size = new System.Drawing.Size(14, 19);
            this.buttonHelpRemember.TabIndex = 12;
            this.buttonHelpRemember.TabStop = false;
            this.buttonHelpRemember.Text = "?";
            this.toolTip1.SetToolTip(this.buttonHelpRemember, global::Valnovan.Resources.Tooltip_RememberAuth);
            this.buttonHelpRemember.UseVisualStyleBackColor = false;
            // 
            // checkRememberDevice
            // 
            this.checkRememberDevice.AutoSize = true;
            this.checkRememberDevice.Location = new System.Drawing.Point(9, 139);
            this.checkRememberDevice.Name = "checkRememberDevice";
            this.checkRememberDevice.Size = new System.Drawing.Size(131, 17);
            this.checkRememberDevice.TabIndex = 13;
            this.checkRememberDevice.Text = "Remember this device";
            this.checkRememberDevice.UseVisualStyleBackColor = true;
            // 
            // buttonHelpPush
            // 
            this.buttonHelpPush.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.buttonHelpPush.FlatAppearance.BorderSize = 0;
            this.buttonHelpPush.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonHelpPush.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonHelpPush.ForeColor = System.Drawing.Color.White;
            this.buttonHelpPush.Location = new System.Drawing.Point(208, 39);
            this.buttonHelpPush.Name = "buttonHelpPush";
            this.buttonHelpPush.Size = new System.Drawing.Size(14, 19);
            this.buttonHelpPush.TabIndex = 9;
            this.buttonHelpPush.TabStop = false;
            this.buttonHelpPush.Text = "?";
            this.toolTip1.SetToolTip(this.buttonHelpPush, global::Valnovan.Resources.Tooltip_Push);
            this.buttonHelpPush.UseVisualStyleBackColor = false;
            // 
            // buttonHelpPhone
            // 
            this.buttonHelpPhone.BackColor = System.Drawing.SystemColors.ControlDark;
            this.buttonHelpPhone.FlatAppearance.BorderSize = 0;
            this.buttonHelpPhone.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonHelpPhone.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonHelpPhone.ForeColor = System.Drawing.Color.White;
            this.buttonHelpPhone.Location = new System.Drawing.Point(122, 65);
            this.buttonHelpPhone.Name = "buttonHelpPhone";
            this.buttonHelpPhone.Size = new System.Drawing.Size(14, 19);
            this.buttonHelpPhone.TabIndex = 10;
            this.buttonHelpPhone.TabStop = false;
            this.buttonHelpPhone.Text = "?";
            this.toolTip1.SetToolTip(this.buttonHelpPhone, global::Valnovan.Resources.Tooltip_Phone);
            this.buttonHelpPhone.UseVisualStyleBackColor = false;
            // 
            // labelNeedHelp
            // 
            this.labelNeedHelp.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.labelNeedHelp.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelNeedHelp.Location = new System.Drawing.Point(533, 41);
            this.labelNeedHelp.Name = "labelNeedHelp";
            this.labelNeedHelp.Size = new System.Drawing.Size(64, 18);
            this.labelNeedHelp.TabIndex = 18;
            this.labelNeedHelp.Text = "Need help?";
            this.labelNeedHelp.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelNeedHelp.Click += new System.EventHandler(this.LabelNeedHelp_Click);
            // 
            // labelTopBar
            // 
            this.labelTopBar.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(86)))), ((int)(((byte)(101)))));
            this.labelTopBar.Location = new System.Drawing.Point(-3, -3);
            this.labelTopBar.Name = "labelTopBar";
            this.labelTopBar.Size = new System.Drawing.Size(662, 44);
            this.labelTopBar.TabIndex = 14;
            // 
            // AuthenticationWizardForms
            // 
            this.AcceptButton = this.buttonLogin;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(609, 325);
            this.ControlBox = false;
            this.Controls.Add(this.labelNeedHelp);
            this.Controls.Add(this.controlPanel);
            this.Controls.Add(this.statusUpdate);
            this.Controls.Add(this.buttonManageDevices);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonLogin);
            this.Controls.Add(this.labelPoweredBy);
            this.Controls.Add(this.labelTwoFactor);
            this.Controls.Add(this.labelTopBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AuthenticationWizardForms";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.controlPanel.ResumeLayout(false);
            this.controlPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
