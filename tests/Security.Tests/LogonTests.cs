/*
 * Drives LogonGui.ShowAuthenticationWizard against the service that the shared "service" fixture
 * runs, configured through the plug-in's own registry keys. Each logon test writes the machine key
 * (and in one case the policies key) through WriteSettings. It starts the wizard through
 * DialogDriver, answers the wizard or message box it shows, then calls the returned Func to get
 * the wizard's permitAccess answer. The constructor and Dispose both delete both keys, so every
 * test begins without settings. The last test works on the COM class registration under HKCR
 * directly and removes it in its finally block.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Valnovan;
using Valnovan.WindowsLogon;
using Xunit;

/// <summary>
/// LogonGui as the logon credential provider calls it. LogonGui reads only the plug-in's own keys,
/// so the tests write those (with the library's registry code) and delete them after each test.
/// </summary>
[Collection("service")]
public class LogonTests : IDisposable
{
    private const string MachineKey = @"HKLM64\SOFTWARE\Valnovan Security\ValnovanCredProv";
    /// <summary>
    /// The policies key is read over the machine key, which PoliciesKeyWinsOverTheMachineKey checks
    /// by putting the only correct secret key there.
    /// </summary>
    private const string PoliciesKey = @"HKLM64\SOFTWARE\Policies\Valnovan Security\ValnovanCredProv";

    /// <summary>
    /// One fixture instance, and so one service process and port, is shared by every class in the
    /// "service" collection; WriteSettings points the plug-in at its port.
    /// </summary>
    private readonly ServiceFixture service;

    public LogonTests(ServiceFixture service)
    {
        this.service = service;
        this.Dispose(); // a key left by an earlier run
    }

    public void Dispose()
    {
        // xUnit creates the class once per test and calls Dispose after each one, so settings
        // written by one test never reach the next.
        ValnovanUtil.DeleteRegistryKey(MachineKey);
        ValnovanUtil.DeleteRegistryKey(PoliciesKey);
    }

    /// <summary>
    /// Writes the machine key as an administrator sets it: the stand-in, AutoPush and the fail policy.
    /// </summary>
    private Configuration WriteSettings(bool failOpen, Action<Configuration> change = null)
    {
        // No test clicks anything to start a push, so the approval test depends on autoPush being
        // set here.
        var settings = new Configuration { host = "localhost", connectViaPort = this.service.port, iKey = ServiceFixture.IKey, sKey = ServiceFixture.SKey, autoPush = true, displayMode = Valnovan.Gui.GuiDisplayMode.Always };
        settings.failPolicy = failOpen ? Authentication.FailOpen : Authentication.FailSecure;
        // Runs after the defaults and before serialization, so a test can override any field (for
        // example host = null) and have that value written.
        change?.Invoke(settings);
        ValnovanUtil.Serialization.Registry.SerializeObject(settings, MachineKey);
        return settings;
    }

    /// <summary>
    /// Returns a Func instead of the result, so the test can work the wizard's windows before it
    /// asks for the permitAccess value.
    /// </summary>
    private static Func<bool> Logon(string username)
    {
        return DialogDriver.Start(() =>
        {
            bool permitAccess;
            // The wizard gets no owner window and the fixed domain "CORP"; the username comes from
            // the test.
            new LogonGui().ShowAuthenticationWizard(IntPtr.Zero, username, "CORP", out permitAccess);
            return permitAccess;
        });
    }

    [Fact]
    public void ApprovedPushPermitsAccess()
    {
        this.WriteSettings(false); // FailSecure: only the approval can permit
        // The Func is called at once because an approved push needs no interaction with the
        // wizard.
        Assert.True(Logon("alice")());
    }

    [Fact]
    public void CancelAfterADeniedPushDeniesEvenUnderFailOpen()
    {
        this.WriteSettings(true);
        Func<bool> permitAccess = Logon("dave");
        Form wizard = DialogDriver.WaitForForm("AuthenticationWizardForms");
        TextBox status = DialogDriver.Control<TextBox>(wizard, "statusUpdate");
        // The status box is read through OnUi on the wizard's thread; WaitFor finishes once the
        // lambda returns the control instead of null, that is once "denied" appears.
        DialogDriver.WaitFor(() => DialogDriver.OnUi(wizard, () => status.Text.Contains("denied")) ? status : null, "the denied push");
        DialogDriver.Click(wizard, "buttonCancel");
        // A denial from the service is not a communication failure, so FailOpen must not turn it
        // into access.
        Assert.False(permitAccess());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UserTheServiceDeniesIsPermittedOnlyUnderFailOpen(bool failOpen)
    {
        this.WriteSettings(failOpen);
        Func<bool> permitAccess = Logon("mallory");
        Assert.Contains("disabled", DialogDriver.DismissMessageBox());
        // The service reports this user as disabled; the test expects the fail policy to decide
        // the result, so access is granted only under FailOpen.
        Assert.Equal(failOpen, permitAccess());
    }

    [Fact]
    public void UnknownUserIsDeniedEvenUnderFailOpen()
    {
        this.WriteSettings(true);
        Func<bool> permitAccess = Logon("zed");
        // Unlike the disabled user, an unenrolled user is denied whatever the fail policy.
        Assert.Contains("not enrolled", DialogDriver.DismissMessageBox());
        Assert.False(permitAccess());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InvalidConfigurationFollowsTheFailPolicyAndTurnsOnTheLog(bool failOpen)
    {
        this.WriteSettings(failOpen, settings => settings.host = null);
        // Logging is switched off first so that the check below can only pass if the wizard turned
        // it on for the invalid configuration.
        ValnovanUtil.Logger.globalLogger.enableLogging = false;
        Func<bool> permitAccess = Logon("alice");
        Assert.Contains("Host", DialogDriver.DismissMessageBox());
        Assert.Equal(failOpen, permitAccess());
        Assert.True(ValnovanUtil.Logger.globalLogger.enableLogging);
        // The logger is global, so it is reset here to keep it from leaking into later tests.
        ValnovanUtil.Logger.globalLogger.enableLogging = false;
    }

    [Fact]
    public void PoliciesKeyWinsOverTheMachineKey()
    {
        // The secret key in the machine key is wrong, so only the policies key's correct key can
        // let the approval succeed.
        this.WriteSettings(false, settings => settings.sKey = "WrongSecretKeyOfTheMachineKey");
        var policy = new Configuration { sKey = ServiceFixture.SKey };
        policy.failPolicy = Authentication.FailSecure;
        ValnovanUtil.Serialization.Registry.SerializeObject(policy, PoliciesKey, new Configuration());
        Assert.True(Logon("alice")());
    }

    [Fact]
    public void ComHooksRemoveTheRegistrationsOfOtherVersionsOnly()
    {
        // The CLSID subkey name is the class GUID in braces ("B" format), upper-cased.
        string clsid = @"CLSID\" + typeof(LogonGui).GUID.ToString("B").ToUpperInvariant();
        string thisVersion = typeof(LogonGui).Assembly.GetName().Version.ToString();
        try
        {
            using (RegistryKey server = Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32"))
            {
                // Sets up one foreign version subkey next to the current one, plus top-level
                // values that point at the foreign version.
                server.CreateSubKey("0.9.0.0").Close();
                server.CreateSubKey(thisVersion).Close();
                server.SetValue("Assembly", "ValnovanWindowsLogon, Version=0.9.0.0, Culture=neutral, PublicKeyToken=null");
                server.SetValue("CodeBase", "file:///old/ValnovanWindowsLogon.dll");
            }
            LogonGui.ComRegister(typeof(LogonGui));
            using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(clsid + @"\InprocServer32", true))
            {
                // After ComRegister, only this version's subkey may remain and the old top-level
                // Assembly and CodeBase values must be gone.
                Assert.Equal(new[] { thisVersion }, server.GetSubKeyNames());
                Assert.Null(server.GetValue("Assembly"));
                Assert.Null(server.GetValue("CodeBase"));
                // Restores the Assembly value for this version so the test can check that
                // ComUnregister leaves it in place.
                server.SetValue("Assembly", typeof(LogonGui).Assembly.FullName);
            }
            LogonGui.ComUnregister(typeof(LogonGui));
            using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(clsid + @"\InprocServer32"))
            {
                Assert.Equal(typeof(LogonGui).Assembly.FullName, server.GetValue("Assembly"));
            }
        }
        finally
        {
            // The false argument makes the delete pass quietly when the key does not exist.
            Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
            bool emptyClasses; // under Mono the test made HKCR\CLSID too
            using (RegistryKey classes = Registry.ClassesRoot.OpenSubKey("CLSID"))
            {
                // CLSID is deleted only when it has no subkeys left, so a populated CLSID key is
                // never touched.
                emptyClasses = classes != null && classes.SubKeyCount == 0;
            }
            if (emptyClasses)
            {
                Registry.ClassesRoot.DeleteSubKey("CLSID");
            }
        }
    }
}
