using System;
using Valnovan;
using Valnovan.Gui;
using Xunit;

/// <summary>
/// The non-WPF pieces the WPF windows rest on (WPF itself does not load under Mono).
/// </summary>
public class WpfPartsTests
{
    // The device name shown by the WinForms combo box and by the WPF binding form (DeviceToNameValueConverter):
    // the full display name, else the short name (the wizard's "all tokens" entry), else the device id.
    [Fact]
    public void DeviceNameFallsBackFromDisplayNameToNameToId()
    {
        var converter = new DeviceToNameConverter();
        var phone = new Authentication.Device("DPALICE", "Alice's phone", Authentication.DeviceType.PhoneOrTablet, true, true, true, true);
        phone.displayNameFull = "iOS (XXX-XXX-0101)";

        Assert.Equal("iOS (XXX-XXX-0101)", converter.Convert(phone, typeof(string), null, null));
        Assert.Equal("Token", converter.Convert(AuthenticationDataModel.guiAllTokensDevice, typeof(string), null, null));
        Assert.Equal("Unnamed device DPBOB", converter.Convert(new Authentication.Device { deviceID = "DPBOB" }, typeof(string), null, null));
    }

    [Fact]
    public void DeviceNameOfAnythingButADeviceThrows()
    {
        Assert.Throws<ArgumentException>(() => new DeviceToNameConverter().Convert("DPALICE", typeof(string), null, null));
    }
}
