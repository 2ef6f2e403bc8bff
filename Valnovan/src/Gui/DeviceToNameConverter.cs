/*
 * Turns a Device into the text shown for it in device lists, preferring its full display name,
 * then its short name, then a label built from its ID. The WPF subclass adds only IValueConverter,
 * so the same Convert and ConvertBack serve both WPF bindings and direct calls.
 */
using static Valnovan.Authentication;
using System;
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace Valnovan.Gui
{
    /// <summary>
    /// The WPF binding form of <see cref="DeviceToNameConverter"/>; kept apart so that the WinForms window loads no WPF type.
    /// </summary>
    [ValueConversion(typeof(Device), typeof(string))]
    public class DeviceToNameValueConverter : DeviceToNameConverter, IValueConverter
    {
    }

    public class DeviceToNameConverter
    {
        Regex phoneEndingParser = new Regex(@"(.*)(-\d\d\d\d)");
        Regex phoneHidingParser = new Regex(@"\d");

        /// <summary>
        /// A blank or whitespace-only name counts as missing. For a device with neither name, the
        /// result is "Unnamed device" followed by deviceID.
        /// </summary>
        public object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            Device device = value as Device;
            string result = null;
            if (device != null)
            {
                result = device.displayNameFull;
                if (String.IsNullOrWhiteSpace(result))
                {
                    if (!String.IsNullOrWhiteSpace(device.displayNameShort))
                    {
                        result = device.displayNameShort;
                    }
                    else
                    {
                        result = String.Format("Unnamed device {0}",
                            device.deviceID);
                    }
                }

                return result;
            }
            else
            {
                // Any value that is not a Device, including null, throws instead of returning an
                // empty name.
                throw new ArgumentException("Only supports Authentication.Device to string conversions", "value");
            }
        }

        /// <summary>
        /// Text cannot be turned back into a Device, so bindings that use this converter must be
        /// one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
