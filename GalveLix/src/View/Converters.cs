using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using Ixbelio.CommAsync;

namespace GalveLix.View
{
    /// <summary>
    /// Shows an enum value as the text of its [Description] attribute, or as its name when it has
    /// none. One way only: combo boxes bind SelectedItem to the enum value itself.
    /// </summary>
    [ValueConversion(typeof(Enum), typeof(string))]
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }
            var enumValue = value as Enum;
            if (enumValue == null)
            {
                return value.ToString();
            }
            var name = enumValue.ToString();
            FieldInfo field = value.GetType().GetField(name);
            if (field != null)
            {
                var attribute = field.GetCustomAttribute<DescriptionAttribute>();
                if (attribute != null)
                {
                    return attribute.Description;
                }
            }
            return name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// An IPv4 address as dotted text ("192.168.1.10"). Text that is not four dotted numbers is a
    /// conversion error: the box shows a red border and the property keeps its value.
    /// </summary>
    [ValueConversion(typeof(IPAddress), typeof(string))]
    public class IPAddressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var address = value as IPAddress;
            return address == null ? string.Empty : address.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = (value as string ?? string.Empty).Trim();
            IPAddress address;
            if (text.Split('.').Length == 4
                && IPAddress.TryParse(text, out address)
                && address.AddressFamily == AddressFamily.InterNetwork)
            {
                return address;
            }
            return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// A MAC address as six hex pairs ("00-11-22-AA-BB-CC"); entry may use '-', ':' or no
    /// separator. Anything else is a conversion error (red border, property unchanged).
    /// </summary>
    [ValueConversion(typeof(PhysicalAddress), typeof(string))]
    public class PhysicalAddressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var address = value as PhysicalAddress;
            return address == null ? string.Empty : address.ToNiceString().ToUpperInvariant();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = (value as string ?? string.Empty).Trim().Replace("-", string.Empty).Replace(":", string.Empty).ToUpperInvariant();
            if (text.Length != 12)
            {
                return DependencyProperty.UnsetValue;
            }
            foreach (char c in text)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return DependencyProperty.UnsetValue;
                }
            }
            return PhysicalAddress.Parse(text);
        }
    }

    /// <summary>
    /// For SelectedIndex bindings: passes the index through both ways but never writes -1 back.
    /// A ComboBox sets SelectedIndex to -1 when its ItemsSource is replaced (for example when the
    /// selected DAQ sensor changes, before the index binding has moved to the new sensor); without
    /// this the -1 would be written into the view model (RangeNum, SampleRateInd, ModeIndex ...).
    /// </summary>
    [ValueConversion(typeof(int), typeof(int))]
    public class SelectedIndexGuardConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int && (int)value < 0)
            {
                return Binding.DoNothing;
            }
            return value;
        }
    }
}
