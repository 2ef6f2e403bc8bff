/*
 * Drives the host-facing AuthenticationDevice through Initialize, PrepareAction and PerformAction,
 * the way a host calls them. The settings it reads are written into a machine registry key and a
 * policy registry key. Each sequence runs on DialogDriver's UI thread through Start, so the test
 * thread can work the wizard and dismiss message boxes while the call waits. The returned Outcome
 * carries PerformAction's failed flag, error text and info dictionary. Errors are checked as a
 * category word, the U+0007 character and then the message. Dispose destroys the device and
 * deletes both keys, so one test's settings do not leak into the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Epic.Core.Authentication.AuthenticationCommon;
using MileZo;
using Valnovan;
using Xunit;
using Reg = ValnovanUtil.Serialization.Registry;

/// <summary>
/// The Epic Hyperdrive authentication device, called as the host calls it, with its settings in the keys it reads.
/// </summary>
[Collection("service")]
public class EpicTests : IDisposable
{
    /// <summary>
    /// The key Settings writes on every test.
    /// </summary>
    private const string MachineKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Valnovan Security\ValteLix";
    /// <summary>
    /// Only the Windows username test writes this key, which shows that a value set here changes
    /// the device's behaviour.
    /// </summary>
    private const string PolicyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Valnovan Security\ValteLix";
    /// <summary>
    /// Sent as SAMLAudience and expected back in the assertion's Audience element.
    /// </summary>
    private const string Audience = "https://epic.example/audience";

    private readonly ServiceFixture service;
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets a fresh device, and
    /// Dispose destroys it.
    /// </summary>
    private readonly AuthenticationDevice device = new AuthenticationDevice();
    /// <summary>
    /// Written on the UI thread once PerformAction returns and polled from the test thread by
    /// DismissClosingBox, which is why it is volatile.
    /// </summary>
    private volatile bool returned;
    /// <summary>
    /// Filled by PrepareAction in Perform, so a test can check which request keys the device asked
    /// for.
    /// </summary>
    private Dictionary<string, AuthDataRequirement> needed;

    public EpicTests(ServiceFixture service)
    {
        this.service = service;
    }

    public void Dispose()
    {
        this.device.Destroy();
        ValnovanUtil.DeleteRegistryKey(MachineKey);
        ValnovanUtil.DeleteRegistryKey(PolicyKey);
    }

    private class Outcome
    {
        public bool failed;
        public string error;
        public Dictionary<string, string> info;
    }

    /// <summary>
    /// Writes the machine settings pointed at the stand-in (values equal to the defaults are not stored).
    /// </summary>
    private MileZo.Configuration Settings(Action<MileZo.Configuration> change = null)
    {
        // GuiDisplayMode.Always makes the device show the wizard, which LogIn relies on.
        var settings = new MileZo.Configuration { host = "localhost", connectViaPort = this.service.port, iKey = ServiceFixture.IKey, sKey = ServiceFixture.SKey, displayMode = Valnovan.Gui.GuiDisplayMode.Always };
        // The change runs before the write, so a test's overrides reach the registry.
        change?.Invoke(settings);
        Reg.SerializeObject(settings, MachineKey, new MileZo.Configuration());
        return settings;
    }

    private static Dictionary<string, string> Request(string user, string audience = Audience)
    {
        // ParentWindowHandle is always present. A null user or audience leaves its key out, so
        // Request("alice", null) yields only ParentWindowHandle and UserID.
        var requested = new Dictionary<string, string> { { "ParentWindowHandle", "0" } };
        if (user != null)
        {
            requested["UserID"] = user;
        }
        if (audience != null)
        {
            requested["SAMLAudience"] = audience;
        }
        return requested;
    }

    /// <summary>
    /// Initialize, PrepareAction for a direct user login and PerformAction, on a UI thread of the host.
    /// </summary>
    private Func<Outcome> Perform(Dictionary<string, string> requested, AuthenticationObject authObject = AuthenticationObject.User, AuthenticationAction action = AuthenticationAction.LOGIN_Direct)
    {
        // Assertions inside the lambda throw on the UI thread. Start catches them and result()
        // rethrows them.
        return DialogDriver.Start(() =>
        {
            string error;
            bool persistent, failed;
            Assert.True(this.device.Initialize(null, new Dictionary<string, string>(), out error, out persistent), error);
            // PrepareAction always uses a direct user login here; only PerformAction takes the
            // object and action under test.
            Assert.True(this.device.PrepareAction(AuthenticationObject.User, AuthenticationAction.LOGIN_Direct, new Dictionary<string, string>(), out this.needed, out error), error);
            var info = this.device.PerformAction(authObject, action, requested, out failed, out error);
            // Set only when PerformAction returns. A failed assertion above leaves it false.
            this.returned = true;
            return new Outcome { failed = failed, error = error, info = info };
        });
    }

    /// <summary>
    /// Dismisses the dialog's closing error box and returns its text. The dialog may show that box twice (it marks
    /// the done state as handled only once the box is closed), so further boxes are dismissed until the call returns.
    /// </summary>
    private string DismissClosingBox()
    {
        string text = DialogDriver.DismissMessageBox();
        // Each pass waits for either the return or another visible box. A box is dismissed and the
        // wait repeats; "returned" ends the loop.
        while (DialogDriver.WaitFor(() => this.returned ? "returned" : OpenBox(), "the call to return") != "returned")
        {
            DialogDriver.DismissMessageBox();
        }
        return text;
    }

    /// <summary>
    /// Checks visibility only, and locks OpenForms the same way DialogDriver does while enumerating
    /// it.
    /// </summary>
    private static string OpenBox()
    {
        lock (Application.OpenForms)
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.GetType().Name == "MessageBoxForm" && form.Visible)
                {
                    return "box";
                }
            }
        }
        return null;
    }

    private static void LogIn()
    {
        Form wizard = DialogDriver.WaitForForm("AuthenticationWizardForms");
        // The push radio showing means the factor choices have loaded; the login click then uses
        // the default choice.
        DialogDriver.WaitForControl<RadioButton>(wizard, "factorRadioPush");
        DialogDriver.Click(wizard, "buttonLogin");
    }

    [Fact]
    public void ApprovedPushReturnsValidatedAndTheAssertion()
    {
        this.Settings();
        Func<Outcome> result = this.Perform(Request("alice"));
        LogIn();

        Outcome outcome = result();
        Assert.False(outcome.failed, outcome.error);
        Assert.Null(outcome.error);
        // "1" marks the user as validated. The SAML token is parsed as XML and checked in the SAML
        // 2.0 assertion namespace.
        Assert.Equal("1", outcome.info["Validated"]);
        Assert.Equal("alice", outcome.info["UserID"]);
        var assertion = new XmlDocument();
        assertion.LoadXml(outcome.info["SAMLToken"]);
        Assert.Equal("Assertion", assertion.DocumentElement.LocalName);
        Assert.Equal("alice", assertion.GetElementsByTagName("NameID", "urn:oasis:names:tc:SAML:2.0:assertion")[0].InnerText);
        Assert.Equal(Audience, assertion.GetElementsByTagName("Audience", "urn:oasis:names:tc:SAML:2.0:assertion")[0].InnerText);
        bool tryAgain;
        // Reports a successful host login back to the device; a false tryAgain means no retry is
        // asked for.
        this.device.LoginResult(true, 0, out tryAgain);
        Assert.False(tryAgain);
    }

    /// <summary>
    /// The sequence is written inline because Perform asserts that PrepareAction succeeds, and here
    /// it must fail.
    /// </summary>
    [Theory]
    [InlineData(AuthenticationObject.Workstation, AuthenticationAction.LOGIN_Direct, "a Workstation object")]
    [InlineData(AuthenticationObject.User, AuthenticationAction.LOGIN_Indirect, "a LOGIN_Indirect mode login")]
    public void WrongObjectOrActionIsAMismatchAfterTheArgumentsBox(AuthenticationObject authObject, AuthenticationAction action, string detail)
    {
        // showEpicArguments makes the device show a box listing the arguments it received.
        this.Settings(s => s.showEpicArguments = true);
        Func<Outcome> result = DialogDriver.Start(() =>
        {
            string error;
            bool persistent, failed;
            Dictionary<string, AuthDataRequirement> needed;
            Assert.True(this.device.Initialize(null, new Dictionary<string, string>(), out error, out persistent), error);
            // The test calls PerformAction even though PrepareAction failed, to check how
            // PerformAction handles the mismatch.
            Assert.False(this.device.PrepareAction(authObject, action, new Dictionary<string, string>(), out needed, out error));
            Assert.StartsWith("Generic\u0007", error);
            var info = this.device.PerformAction(authObject, action, Request("alice"), out failed, out error);
            return new Outcome { failed = failed, error = error, info = info };
        });
        // Three boxes come in order: PrepareAction's refusal, then the arguments box, then the
        // mismatch detail. Each must close before the next one opens.
        Assert.Contains("only valid for User logins in Direct mode", DialogDriver.DismissMessageBox());
        string arguments = DialogDriver.DismissMessageBox();
        Assert.Contains(string.Format("Epic object type = {0}, Action = {1}", authObject, action), arguments);
        Assert.Contains("UserID = alice", arguments);
        Assert.Contains(detail, DialogDriver.DismissMessageBox());

        Outcome outcome = result();
        Assert.True(outcome.failed);
        Assert.StartsWith("Mismatch\u0007", outcome.error);
        Assert.Contains(detail, outcome.error);
        // A mismatch returns no info entries at all.
        Assert.Empty(outcome.info);
    }

    [Fact]
    public void NoUsernameIsAFault()
    {
        this.Settings();
        // The request has no UserID, so the device shows a fault box before any wizard.
        Func<Outcome> result = this.Perform(Request(null));
        Assert.Contains("Username key UserID not provided", DialogDriver.DismissMessageBox());

        Outcome outcome = result();
        Assert.True(outcome.failed);
        // Compared exactly, including the two spaces between sentences.
        Assert.Equal("Fault\u0007Username key UserID not provided to the Valnovan authentication device.  Cannot authenticate user.", outcome.error);
    }

    [Fact]
    public void WindowsUsernameSourceFromThePolicyKeyAuthenticatesTheDomainNameKey()
    {
        this.Settings();
        // With the Windows source set in the policy key, the device authenticates the DomainName
        // value and does not use UserID.
        Reg.SerializeObject(new MileZo.Configuration { usernameSource = EpicUsernameSource.Windows }, PolicyKey, new MileZo.Configuration());
        Dictionary<string, string> requested = Request("E1234");
        requested["DomainName"] = "alice";
        Func<Outcome> result = this.Perform(requested);
        LogIn();

        Outcome outcome = result();
        Assert.False(outcome.failed, outcome.error);
        // Assert.Equal compares the key sequence in order, so the requirement dictionary's
        // enumeration order is part of this check.
        Assert.Equal(new[] { "UserID", "DomainName", "ParentWindowHandle", "SAMLAudience" }, this.needed.Keys);
        // UserID comes back unchanged while the assertion's NameID holds the domain name.
        Assert.Equal("E1234", outcome.info["UserID"]);
        Assert.Contains(">alice</saml:NameID>", outcome.info["SAMLToken"]);
    }

    [Fact]
    public void DeniedPushLeavesTheDialogForAnotherTryAndCancelEndsIt()
    {
        this.Settings();
        Func<Outcome> result = this.Perform(Request("dave"));
        LogIn();
        Form wizard = DialogDriver.WaitForForm("AuthenticationWizardForms");
        TextBox status = DialogDriver.Control<TextBox>(wizard, "statusUpdate");
        // For dave the push is denied and the wizard stays open for another try. The status text
        // is read on the UI thread on each poll.
        DialogDriver.WaitFor(() => DialogDriver.OnUi(wizard, () => status.Text).Contains("denied") ? status : null, "the denied status");
        DialogDriver.Click(wizard, "buttonCancel");

        Outcome outcome = result();
        Assert.True(outcome.failed);
        Assert.Equal("Cancel\u0007User dave cancelled authentication.", outcome.error);
        Assert.Empty(outcome.info);
    }

    [Theory]
    [InlineData("mallory", "is disabled", "Generic\u0007User mallory could not be authenticated by Valnovan.")]
    [InlineData("nobody", "is not enrolled", "Unknown\u0007User nobody is not enrolled with Valnovan.  Please contact your administrator.")]
    public void RefusedOrUnknownUserEndsWithTheMessageOfItsCode(string user, string box, string error)
    {
        this.Settings();
        Func<Outcome> result = this.Perform(Request(user));
        // These users get no wizard. DismissClosingBox also handles a second box if one appears.
        Assert.Contains(box, this.DismissClosingBox());

        Outcome outcome = result();
        Assert.True(outcome.failed);
        Assert.Equal(error, outcome.error);
    }

    [Fact]
    public void AllowWithoutSamlResponseIsGeneric()
    {
        this.Settings();
        // With no audience the push can still be approved, but no SAML response can be built, so
        // the device reports a Generic error.
        Func<Outcome> result = this.Perform(Request("alice", null));
        LogIn();
        Assert.Contains("not configured for Epic Hyperdrive", DialogDriver.DismissMessageBox());

        Outcome outcome = result();
        Assert.True(outcome.failed);
        Assert.Equal("Generic\u0007Valnovan is not configured for Epic Hyperdrive. Contact your system administrator for assistance.", outcome.error);
        Assert.False(outcome.info.ContainsKey("SAMLToken"));
    }

    [Fact]
    public void FailOpenInTheRegistryIsForcedToFailSecure()
    {
        // Binding to port 0 gets a free port from the system. Stopping the listener at once leaves
        // that port with nothing listening.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        this.Settings(s => { s.failPolicy = Authentication.FailOpen; s.connectViaPort = closedPort; });
        Func<Outcome> result = this.Perform(Request("alice"));
        // No wizard appears. Only the closing box or boxes stand between the test and the return.
        this.DismissClosingBox();

        Outcome outcome = result();
        Assert.True(outcome.failed);
        // FailOpen is set in the registry, yet the outcome is a failure without Validated. The
        // error text is passed to the assertion to help diagnose a failure.
        Assert.False(outcome.info.ContainsKey("Validated"), outcome.error);
    }

    [Fact]
    public void UnconfiguredKeyIsReportedByItsRegistryNameInTheLog()
    {
        // A missing SKey makes Initialize fail, and debug logging makes the device write that
        // error to its log file.
        this.Settings(s => { s.sKey = null; s.enableDebugLogging = true; });
        Func<string[]> result = DialogDriver.Start(() =>
        {
            string initializeError, prepareError;
            bool persistent;
            Dictionary<string, AuthDataRequirement> needed;
            Assert.False(this.device.Initialize(null, new Dictionary<string, string>(), out initializeError, out persistent));
            Assert.False(this.device.PrepareAction(AuthenticationObject.User, AuthenticationAction.LOGIN_Direct, new Dictionary<string, string>(), out needed, out prepareError));
            return new[] { initializeError, prepareError };
        });
        try
        {
            // Two boxes come in order: Initialize's missing-key box, then PrepareAction's "not
            // initialized" box.
            Assert.Contains("SKey", DialogDriver.DismissMessageBox());
            Assert.Contains("not initialized", DialogDriver.DismissMessageBox());

            string[] errors = result();
            Assert.Equal("Generic\u0007Configuration value SKey was not specified or is missing.  Unable to authenticate to Valnovan.", errors[0]);
            Assert.Equal("Generic\u0007Valnovan Authentication for Epic not initialized.  Unable to authenticate.", errors[1]);
            string log = ValnovanUtil.Logger.globalLogger.resolvedLogFilePathname;
            Assert.Equal("ValteLix.log", Path.GetFileName(log));
            // The log is opened with ReadWrite and Delete sharing because the logger may still
            // hold it open, and read as UTF-16 to match Encoding.Unicode.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.Unicode))
            {
                Assert.Contains(errors[0], reader.ReadToEnd());
            }
        }
        finally
        {
            // The global logger outlives this test, so logging is turned off even when an
            // assertion fails.
            ValnovanUtil.Logger.globalLogger.enableLogging = false;
        }
    }
}
