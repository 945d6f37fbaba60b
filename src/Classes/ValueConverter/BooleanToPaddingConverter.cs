/*
 * One-way WPF converter that maps true to PaddingIfTrue and maps false, null or any non-bool value
 * to PaddingIfFalse. ConvertBack is not supported and throws NotImplementedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VideoConverter.Classes.ValueConverter
{
    public class BooleanToPaddingConverter : IValueConverter
    {
        public Thickness PaddingIfFalse { get; set; }
        public Thickness PaddingIfTrue { get; set; }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value == null || value.GetType() != typeof (bool)) ? PaddingIfFalse :
                    ((bool) value) ? PaddingIfTrue : PaddingIfFalse;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
