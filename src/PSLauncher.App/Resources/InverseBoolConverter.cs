/*
 * WPF value converter that flips booleans in both directions; Convert maps a non-boolean input to
 * true, and ConvertBack maps it to false.
 */
using System.Globalization;
using System.Windows.Data;

namespace PSLauncher.App.Resources;

/// <summary>Convertit un bool → son contraire ; non-bool → retourne true.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : false;
}
