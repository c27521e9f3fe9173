/*
 * Maps a bool binding value to Visible for true and to Collapsed for false, so a hidden element
 * takes no layout space.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace KWCrossCheckWizard.Convertor
{
    public class BoolToVisibilityConverter : IValueConverter 
    {
        public object Convert(object value, Type targetType, object parameter, 
            System.Globalization.CultureInfo culture)
        {
            // The unboxing cast throws when value is null or is not a bool.
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, 
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
