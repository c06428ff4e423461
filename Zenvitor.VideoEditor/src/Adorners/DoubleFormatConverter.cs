/*
 * Converts a bound double to its nearest whole value for display; converting back always yields
 * null.
 */
using System;
using System.Windows.Data;

namespace Zenvitor.VideoEditor.Adorners
  {
       public class DoubleFormatConverter : IValueConverter  
    {  

        #region IValueConverter Members  

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)  
        {
            // The cast needs a boxed double. Math.Round uses banker's rounding by default, so 2.5
            // gives 2 and 3.5 gives 4.
            return Math.Round((double)value);
        }  

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)  
        {  
            return null;  
        }  
        #endregion  
    } 
  }
