using System.Windows;

namespace Zenvitor.VideoEditor.Controls.Dialog
{
    /// <summary>
    /// A message box with the app's button and icon choices.
    /// </summary>
    internal static class CustomMessageBox
    {
        public enum MessageBoxButtonStyle
        {
            OK,
            OKCancel
        }

        public enum MessageBoxImageStyle
        {
            OK,
            Warning,
            Error
        }

        public static MessageBoxResult Show(string text, MessageBoxButtonStyle button, MessageBoxImageStyle image)
        {
            return Application.Current.Dispatcher.Invoke(() => MessageBox.Show(text, "",
                button == MessageBoxButtonStyle.OK ? MessageBoxButton.OK : MessageBoxButton.OKCancel,
                image == MessageBoxImageStyle.Error ? MessageBoxImage.Error
                    : image == MessageBoxImageStyle.Warning ? MessageBoxImage.Warning : MessageBoxImage.Information));
        }
    }
}
