/*
 * Exercises the authentication wizard end to end. Each test starts AuthenticationWizard.Show on
 * DialogDriver's shared UI thread, waits for the wizard's controls, acts on them with clicks and
 * property sets, and then reads the ShowResult that the call returned. The ServiceFixture shared
 * through the "service" collection supplies configurations aimed at its local service and records
 * the requests it receives. The username passed in picks the account whose behaviour a test relies
 * on. Calling result() blocks until Show returns, so it must come after the steps that end the
 * dialog; otherwise it throws a TimeoutException once DialogDriver's patience runs out.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Valnovan;
using Valnovan.Gui;
using Xunit;

/// <summary>
/// Every class in the "service" collection shares one ServiceFixture, and xUnit runs those classes
/// one after another, so two dialogs never compete for the single UI thread.
/// </summary>
[Collection("service")]
public class DialogTests : IDisposable
{
    private readonly ServiceFixture service;

    public DialogTests(ServiceFixture service)
    {
        this.service = service;
    }

    /// <summary>
    /// Runs after every test, including failed ones. A wizard or box left open would keep its call
    /// running on the one UI thread, and every later Start would wait behind it until it timed out.
    /// </summary>
    public void Dispose()
    {
        DialogDriver.CloseAll();
    }

    /// <summary>
    /// Returns the waiter, not the result, so the test can work the dialog while Show is still
    /// running. The owner window is IntPtr.Zero, so the wizard has no parent.
    /// </summary>
    private static Func<ShowResult> Show(Configuration configuration, string username)
    {
        return DialogDriver.Start(() => AuthenticationWizard.Show(IntPtr.Zero, configuration, username, Authentication.ClientIpSource.Automatic));
    }

    private static Form WaitForWizard()
    {
        // A visible form is not enough: its controls may not take input yet.
        Form wizard = DialogDriver.WaitForForm("AuthenticationWizardForms");
        // The panel is enabled once the transaction waits for a request.
        DialogDriver.WaitForControl<Panel>(wizard, "controlPanel");
        // The login button must also be visible and enabled before any test clicks it or changes a
        // factor.
        DialogDriver.WaitForControl<Button>(wizard, "buttonLogin");
        return wizard;
    }

    [Fact]
    public void PushApprovedGivesAllowAndTheUsername()
    {
        Func<ShowResult> result = Show(this.service.CreateConfiguration(), "alice");
        Form wizard = WaitForWizard();
        // Reads the private toolTip1 field by reflection and checks that the push help button's
        // tooltip equals the Tooltip_Push string from the resource set in the Authentication
        // assembly.
        Assert.Equal(new System.Resources.ResourceManager("Valnovan.Resources", typeof(Authentication).Assembly).GetString("Tooltip_Push"), DialogDriver.OnUi(wizard, () => ((ToolTip)wizard.GetType().GetField("toolTip1", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(wizard)).GetToolTip(wizard.Controls.Find("buttonHelpPush", true)[0])));
        DialogDriver.Click(wizard, "buttonLogin");
        // Waiting for "Pushed" before reading the result confirms the login went through the push
        // path and did not end some other way.
        DialogDriver.WaitForStatus(wizard, "Pushed");

        ShowResult shown = result();
        Assert.True(shown.authenticationResult.allow);
        Assert.Equal(Authentication.AuthenticationStatus.Allow, shown.authenticationResult.statusType);
        Assert.Equal("alice", shown.valnovanUsername);
        Assert.False(shown.cancelled);
        // False because the remember box was never checked; RememberThisDeviceReturnsTheTrustToken
        // covers the opposite case.
        Assert.False(shown.storeTrustToken);
    }

    [Fact]
    public void PhoneOnlyDeviceCallsAndAllows()
    {
        Func<ShowResult> result = Show(this.service.CreateConfiguration(), "frank");
        Form wizard = WaitForWizard();
        // Both controls are read in one UI call. For this account the phone factor is preselected
        // and push is hidden, so clicking login with no change places a call.
        Assert.True(DialogDriver.OnUi(wizard, () => DialogDriver.Control<RadioButton>(wizard, "factorRadioPhone").Checked && !DialogDriver.Control<RadioButton>(wizard, "factorRadioPush").Visible));
        DialogDriver.Click(wizard, "buttonLogin");
        Assert.Equal(Authentication.AuthenticationStatus.Allow, result().authenticationResult.statusType);
    }

    [Fact]
    public void RememberThisDeviceReturnsTheTrustToken()
    {
        Configuration configuration = this.service.CreateConfiguration();
        // The remember box is only awaited after this flag is set; WaitForControl waits until it
        // is visible and enabled.
        configuration.permitRememberAuthentication = true;
        Func<ShowResult> result = Show(configuration, "alice");
        Form wizard = WaitForWizard();
        CheckBox remember = DialogDriver.WaitForControl<CheckBox>(wizard, "checkRememberDevice");
        DialogDriver.Set(wizard, () => remember.Checked = true);
        DialogDriver.Click(wizard, "buttonLogin");

        ShowResult shown = result();
        Assert.True(shown.authenticationResult.allow);
        Assert.True(shown.storeTrustToken);
        // A trust token must come back along with storeTrustToken, so the host has something to
        // store.
        Assert.False(string.IsNullOrEmpty(shown.authenticationResult.serviceTrustToken));
    }

    [Fact]
    public void SmsPasscodesAreSentThenOneLogsIn()
    {
        Func<ShowResult> result = Show(this.service.CreateConfiguration(), "alice");
        Form wizard = WaitForWizard();
        // The SMS link is a LinkLabel, so Click raises OnLinkClicked by reflection instead of
        // PerformClick.
        DialogDriver.Click(wizard, "labelSendSmsPasscodes");
        // Polls the fixture's request log for a line starting with "SMS to alice". This proves the
        // request reached the service before the test waits for the confirmation label.
        DialogDriver.WaitFor(() => this.service.requests.FirstOrDefault(line => line.StartsWith("SMS to alice")), "the SMS");
        DialogDriver.WaitForControl<Label>(wizard, "labelSmsPasscodesSent");
        // The passcode radio is checked before the text is typed. The final assertion checks that
        // the service accepts this value for alice.
        DialogDriver.Set(wizard, () => DialogDriver.Control<RadioButton>(wizard, "factorRadioPasscode").Checked = true);
        DialogDriver.Set(wizard, () => DialogDriver.Control<TextBox>(wizard, "passcode").Text = "1000001");
        DialogDriver.Click(wizard, "buttonLogin");
        Assert.True(result().authenticationResult.allow);
    }

    [Fact]
    public void FailedTryKeepsTheChosenDeviceAndMethod()
    {
        Func<ShowResult> result = Show(this.service.CreateConfiguration(), "bob");
        Form wizard = WaitForWizard();
        ComboBox devices = DialogDriver.Control<ComboBox>(wizard, "guiSelectedDevice");
        RadioButton byPasscode = DialogDriver.Control<RadioButton>(wizard, "factorRadioPasscode");
        // The first device is preselected; the test then moves to the second, so this account must
        // have at least two devices.
        Assert.Equal(0, DialogDriver.OnUi(wizard, () => devices.SelectedIndex));
        DialogDriver.Set(wizard, () => devices.SelectedIndex = 1);
        DialogDriver.Set(wizard, () => byPasscode.Checked = true);
        DialogDriver.Set(wizard, () => DialogDriver.Control<TextBox>(wizard, "passcode").Text = "000000");
        DialogDriver.Click(wizard, "buttonLogin");
        // "ncorrect" leaves out the first letter, so it matches "Incorrect" and "incorrect".
        DialogDriver.WaitForStatus(wizard, "ncorrect passcode");
        // The login button coming back visible and enabled means the wizard is ready for another
        // try.
        DialogDriver.WaitForControl<Button>(wizard, "buttonLogin");
        // Both the device choice and the factor choice must survive the failed try.
        Assert.Equal(1, DialogDriver.OnUi(wizard, () => devices.SelectedIndex));
        Assert.True(DialogDriver.OnUi(wizard, () => byPasscode.Checked));

        DialogDriver.Set(wizard, () => DialogDriver.Control<TextBox>(wizard, "passcode").Text = "654321");
        DialogDriver.Click(wizard, "buttonLogin");
        Assert.True(result().authenticationResult.allow);
    }

    /// <summary>
    /// Each case turns on one passcode rule. With a passcode typed for frank, the wizard refuses
    /// locally with a message box and never sends an authentication.
    /// </summary>
    [Theory]
    [InlineData(true, false, "Only Valnovan Bypass codes")]
    [InlineData(false, true, "Mobile app are disabled")]
    public void PasscodeRulesRefuseBeforeAuthenticating(bool permitOnlyBypass, bool errorOnDisabledMobileOtp, string message)
    {
        Configuration configuration = this.service.CreateConfiguration();
        configuration.passcodePermitOnlyValnovanBypass = permitOnlyBypass;
        configuration.guiErrorOnDisabledMobileOtp = errorOnDisabledMobileOtp;
        Func<ShowResult> result = Show(configuration, "frank");
        Form wizard = WaitForWizard();
        DialogDriver.Set(wizard, () => DialogDriver.Control<RadioButton>(wizard, "factorRadioPasscode").Checked = true);
        DialogDriver.Set(wizard, () => DialogDriver.Control<TextBox>(wizard, "passcode").Text = "123456");
        DialogDriver.Click(wizard, "buttonLogin");
        Assert.Contains(message, DialogDriver.DismissMessageBox());
        // Closing the box leaves the wizard open, so the test must cancel it before result() can
        // return.
        DialogDriver.Click(wizard, "buttonCancel");
        Assert.False(result().authenticationResult.allow);
    }

    [Fact]
    public void CancelDuringPushThenCancelAgainCloses()
    {
        // For erin the push stays pending, so the first Cancel stops the transaction and leaves
        // the wizard open with "Cancelled.".
        Func<ShowResult> result = Show(this.service.CreateConfiguration(), "erin");
        Form wizard = WaitForWizard();
        DialogDriver.Click(wizard, "buttonLogin");
        DialogDriver.WaitForStatus(wizard, "Pushed");
        DialogDriver.Click(wizard, "buttonCancel");
        DialogDriver.WaitForStatus(wizard, "Cancelled.");
        // Both lines are shown: the box is two lines tall and the panel below it does not cover the newest one.
        TextBox status = DialogDriver.Control<TextBox>(wizard, "statusUpdate");
        Panel panel = DialogDriver.Control<Panel>(wizard, "controlPanel");
        Assert.True(DialogDriver.OnUi(wizard, () => status.Height >= 2 * status.Font.Height && panel.Top >= status.Bottom));
        // The second Cancel, with nothing in progress, closes the wizard, and the result reports
        // cancelled.
        DialogDriver.Click(wizard, "buttonCancel");

        ShowResult shown = result();
        Assert.True(shown.cancelled);
        Assert.False(shown.authenticationResult.allow);
    }

    [Fact]
    public void EscapeClosesAndCancels()
    {
        Func<ShowResult> result = Show(this.service.CreateConfiguration(), "alice");
        Form wizard = WaitForWizard();
        // Calls the protected OnKeyDown by reflection with Escape. Set uses Invoke, so the call
        // finishes before result() waits.
        DialogDriver.Set(wizard, () => wizard.GetType().GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(wizard, new object[] { new KeyEventArgs(Keys.Escape) }));
        ShowResult shown = result();
        Assert.True(shown.cancelled);
        Assert.False(shown.authenticationResult.allow);
    }

    [Fact]
    public void NeedHelpAndManageDevicesOpenTheirPages()
    {
        Configuration configuration = this.service.CreateConfiguration();
        // Both settings are needed for the manage devices button to open the custom portal
        // address.
        configuration.permitEnrollment = true;
        configuration.customEnrollmentPortalUrl = new Uri("https://portal.example/devices");
        Func<ShowResult> result = Show(configuration, "alice");
        Form wizard = WaitForWizard();
        // This machine has no web browser: the link goes to the clipboard, and the message says so.
        DialogDriver.Click(wizard, "buttonManageDevices");
        Assert.Contains("https://portal.example/devices", DialogDriver.DismissMessageBox());
        // The help link opens a fixed help page, and its address shows in the box text the same
        // way.
        DialogDriver.Click(wizard, "labelNeedHelp");
        Assert.Contains("https://guide.vendor.example/prompt", DialogDriver.DismissMessageBox());
        DialogDriver.Click(wizard, "buttonCancel");
        Assert.True(result().cancelled);
    }

    [Theory]
    [InlineData("nobody", "is not enrolled")]
    [InlineData("mallory", "is disabled")]
    public void UsersWhoCannotAuthenticateAreTold(string username, string message)
    {
        // Uses the fixture's other key pair. These users never get a wizard, only a message box,
        // which must be dismissed before Show can return.
        Func<ShowResult> result = Show(this.service.CreateConfiguration(ServiceFixture.IKeyNoLogo, ServiceFixture.SKeyNoLogo), username);
        Assert.Contains(message, DialogDriver.DismissMessageBox());
        Assert.False(result().authenticationResult.allow);
    }

    [Theory]
    [InlineData(true, "Login Succeeded Without Two-Factor")]
    [InlineData(false, "Login Problem")]
    public void UnreachableServiceFollowsTheFailPolicy(bool failOpen, string caption)
    {
        Configuration configuration = this.service.CreateConfiguration();
        // Nothing listens on this port, so the connection fails and the fail policy decides the
        // outcome.
        configuration.connectViaPort = ServiceFixture.ClosedPort();
        configuration.failPolicy = failOpen ? Authentication.FailOpen : Authentication.FailSecure;
        Func<ShowResult> result = Show(configuration, "alice");
        // DismissMessageBox returns the body text, so the caption is read first from the form
        // itself.
        Form box = DialogDriver.WaitForForm("MessageBoxForm");
        Assert.Equal(caption, DialogDriver.OnUi(box, () => box.Text));
        DialogDriver.DismissMessageBox();
        ShowResult shown = result();
        Assert.Equal(failOpen, shown.authenticationResult.allow);
        // Set in both cases, which tells the caller that the allow or deny came from the policy
        // and not from the service.
        Assert.True(shown.authenticationResult.setByRemotingFailurePolicy);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BadConfigurationFollowsTheFailPolicy(bool failOpen)
    {
        Configuration configuration = this.service.CreateConfiguration();
        // A missing IKey is a configuration error found before any request. The box names the key,
        // and the outcome still follows the fail policy.
        configuration.iKey = null;
        configuration.failPolicy = failOpen ? Authentication.FailOpen : Authentication.FailSecure;
        Func<ShowResult> result = Show(configuration, "alice");
        Assert.Contains("IKey", DialogDriver.DismissMessageBox());
        ShowResult shown = result();
        Assert.Equal(failOpen, shown.authenticationResult.allow);
        Assert.NotNull(shown.nonresultFailure);
    }
}
