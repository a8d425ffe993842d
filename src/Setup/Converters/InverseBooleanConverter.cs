/*
 * Inverts a bool for one-way WPF bindings. ConvertBack is not supported. ProvideValue returns the
 * instance, so XAML can use the converter inline as a markup extension rather than as a declared
 * resource.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Setup.Converters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            // The target type must be exactly bool, so a binding whose target property is typed
            // object or bool? throws here.
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a Boolean.");

            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
