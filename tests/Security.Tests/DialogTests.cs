using System;
using System.Windows.Forms;
using Valnovan;
using Valnovan.Gui;
using Xunit;

[Collection("service")]
public class DialogTests
{
    private readonly ServiceFixture service;

    public DialogTests(ServiceFixture service)
    {
        this.service = service;
    }

    private Func<ShowResult> Show(Configuration configuration, string username)
    {
        return DialogDriver.Start(() => AuthenticationWizard.Show(IntPtr.Zero, configuration, username, Authentication.ClientIpSource.Automatic));
    }

    [Fact]
    public void PushApprovedGivesAllowAndTheUsername()
    {
        Func<ShowResult> result = this.Show(this.service.CreateConfiguration(), "alice");
        Form wizard = DialogDriver.WaitForForm("AuthenticationWizardForms");
        DialogDriver.WaitForControl<RadioButton>(wizard, "factorRadioPush");
        DialogDriver.Click(wizard, "buttonLogin");

        ShowResult shown = result();
        Assert.True(shown.authenticationResult.allow);
        Assert.Equal(Authentication.AuthenticationStatus.Allow, shown.authenticationResult.statusType);
        Assert.Equal("alice", shown.valnovanUsername);
        Assert.False(shown.cancelled);
    }
}
