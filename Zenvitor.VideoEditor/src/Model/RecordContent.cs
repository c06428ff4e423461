/*
 * Marked obsolete. Holds a formatted elapsed recording time, an enabled flag, a noise-reduction
 * flag and a RecordCommand kept out of JSON. OnRecording turns a millisecond count into text in
 * TimeString. InitRecordCommand, on "Stop", stops recording and detaches OnRecording from
 * Rec.onRecording.
 */
using System;
using System.Windows;
using Zenvitor.VideoEditor.Converters;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;
using log4net;
using Newtonsoft.Json;
using Reactive.Bindings;
using Zenvitor.Utils.Record;
using Zenvitor.VideoEditor.Model.Record;

namespace Zenvitor.VideoEditor.Model
{
    [Obsolete]
    class RecordContent : ReactiveObjectEx
    {
        [Reactive]
        public string TimeString { get; set; }

        [Reactive]
        public bool IsEnabled { get; set; }

        [Reactive]
        public bool RecAudioNoiseReduction { get; set; }

        [JsonIgnore]
        public ReactiveCommand<string> RecordCommand { get; set; }

        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.RecordContent");

        private void OnRecording(string sessionID, long millisecond, long dataSize)
        {
            try
            {
                // Milliseconds times 10,000 gives ticks. Checked arithmetic makes overflow throw
                // into the catch, which only logs at debug level and leaves TimeString unchanged.
                // Example: 3,723,004 ms becomes 01:02:03.004.
                TimeSpan ts = new TimeSpan(checked(millisecond * 1000 * 10));
                // The hh specifier shows only the hours component, so whole days are not shown.
                TimeString = ts.ToString("hh\\:mm\\:ss\\.fff");
            }
            catch (Exception ex)
            {
                string s = ex.ToString();
                AnotarLogger.Debug(s);
            }
        }
        private void InitRecordCommand(string str)
        {
            // Any string other than "Stop" does nothing.
            if (str == "Stop")
            {
                RecordManager.StopRecording();
                Rec.onRecording -= OnRecording;
            }
        }
    }
}
