/*
 * Turns a check result into a brush for data binding: gray when there is no result, red when any
 * error exists, yellow when there are only warnings, green otherwise. Errors are tested first, so
 * a result with both errors and warnings shows red.
 */
using Alnotor.Requirements.Problems;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace Alnotor.Requirements.GUI
{
    public class CheckResultToColorConverter : IValueConverter
    {
        private static readonly SolidColorBrush WarningColor;
        private static readonly SolidColorBrush ErrorColor;
        private static readonly SolidColorBrush SuccessColor;
        private static readonly SolidColorBrush UndefinedColor;

        /// <summary>
        /// The brushes are created once and shared by every conversion.
        /// </summary>
        static CheckResultToColorConverter()
        {
            WarningColor = new SolidColorBrush(Colors.Yellow);
            ErrorColor = new SolidColorBrush(Colors.Red);
            SuccessColor = new SolidColorBrush(Colors.Green);
            UndefinedColor = new SolidColorBrush(Colors.Gray);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value, such as after ResetResult, or a non-CheckResult value gives gray.
            var res = value as CheckResult;
            if (res == null)
                return UndefinedColor;

            if (res.Errors.Count() > 0)
                return CheckResultToColorConverter.ErrorColor;

            if (res.Warnings.Count() > 0)
                return WarningColor;

            return CheckResultToColorConverter.SuccessColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The conversion is one-way; binding back is rejected.
            throw new NotSupportedException();
        }
    }
}
