using System;
using System.Windows;

namespace Zenvitor.VideoEditor.Infrastructure
{
    /// <summary>
    /// Keeps one running instance. A later start hands its command line to the first one, which
    /// gets it in <see cref="ISingleInstanceApp.SignalExternalCommandLineArgs"/> on its UI thread.
    /// </summary>
    public static class SingleInstanceApp<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static SingleInstanceChannel _channel;

        /// <summary>
        /// True for the first instance. Otherwise the arguments are passed on and false is returned.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            var name = uniqueName + Environment.UserName;
            _channel = new SingleInstanceChannel(name);
            if (_channel.IsFirstInstance)
            {
                _channel.Listen(OnArgsReceived);
                return true;
            }

            SingleInstanceChannel.Send(name, Environment.GetCommandLineArgs());
            return false;
        }

        public static void Cleanup()
        {
            _channel?.Dispose();
            _channel = null;
        }

        private static void OnArgsReceived(string[] args)
        {
            var app = Application.Current;
            app?.Dispatcher.BeginInvoke(new Action(() => (app as TApplication)?.SignalExternalCommandLineArgs(args)));
        }
    }
}
