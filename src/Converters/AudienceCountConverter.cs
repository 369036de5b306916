/*
 * Formats an audience count as a bracketed number for display, or as an empty string when there is
 * nothing to show. It only converts one way.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Talvomex.Infrastructure.Common;

namespace Talvomex.Converters
{
    /// <summary>
    /// 观众人数转换器
    /// </summary>
    public class AudienceCountConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strValue = string.Empty;
            int audienceCount;

            // The value is parsed from its string form, so an int and a numeric string both work,
            // and anything unparsable counts as zero. For example, 12 gives "(12)" while "abc" or
            // 0 gives "".
            if (!int.TryParse(value.ToString(), out audienceCount))
            {
                audienceCount = 0;
            }

            if (audienceCount != 0)
            {
                strValue = "(" + audienceCount + ")";
            }

            return strValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
