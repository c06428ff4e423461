/*
 * Gives a track row height: 60 for video tracks and 32 for any other value, including null or
 * input that is not a TrackType. ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Zenvitor.VideoEditor.Model.Track;

namespace Zenvitor.VideoEditor.Converters
{
    class TrackTypeToHeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is TrackType && ((TrackType) value) == TrackType.Video) ? 60 : 32;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }  
}
