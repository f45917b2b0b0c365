/*
 * WPF binding converters for XAML. Two of them turn values into Visibility and accept an optional
 * "invert" parameter. One maps a registration status to a theme brush, and one compares a value
 * with a parameter so radio buttons can bind to an enum. Only EqualsConverter converts back; the
 * others return Binding.DoNothing.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using JalvoTia.Core.Models;

namespace JalvoTia.App.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true counts as true; null or a non-bool value is false, so with "invert" it
        // shows the element.
        var state = value is true;
        if (string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase))
            state = !state;
        return state ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class HasValueToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // For example, "" or "  " is hidden, 0 or -3 is hidden, and an empty collection is hidden.
        // Any other non-null object is visible.
        var has = value switch
        {
            null => false,
            string s => !string.IsNullOrWhiteSpace(s),
            int i => i > 0,
            ICollection c => c.Count > 0,
            _ => true
        };
        if (string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase))
            has = !has;
        return has ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class RegistrationBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is not a RegistrationStatus, or an unlisted status, uses the GrayBrush key.
        var key = value is RegistrationStatus status
            ? status switch
            {
                RegistrationStatus.Connected => "SuccessBrush",
                RegistrationStatus.Registering => "YellowBrush",
                RegistrationStatus.AuthenticationError or RegistrationStatus.ConnectionError => "DangerBrush",
                _ => "GrayBrush"
            }
            : "GrayBrush";
        // Falls back to Brushes.Gray when the key is missing from the application resources.
        return Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>Liga RadioButtons (ou outros bools) a um enum via binding TwoWay.</summary>
public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a checked control (true) writes back; unchecking returns DoNothing so the source is
        // not overwritten. Enum.Parse throws if the name is not a member of the enum.
        if (value is true && parameter is string name && targetType.IsEnum)
            return Enum.Parse(targetType, name);
        return Binding.DoNothing;
    }
}
