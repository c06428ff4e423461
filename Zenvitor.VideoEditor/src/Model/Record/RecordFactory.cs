/*
 * Maps a record type to a new IRecord: both audio types, recAudio and recMicrophoneAudio, produce
 * an AudioRecord, and every other type is logged as an error.
 */
using Zenvitor.Utils.Record;
using log4net;

namespace Zenvitor.VideoEditor.Model.Record
{
    /// <summary>
    /// IRecord abstract factory
    /// </summary>
    static class RecordFactory
    {
        public static IRecord CreateRecord(enumRecType type)
        {

            IRecord record = null;

            switch (type)
            {
                case enumRecType.recAudio:
                case enumRecType.recMicrophoneAudio:
                    record = new AudioRecord();
                    break;
                default:
                    {
                        var message = "Not supported RecType {0}.";
                        AnotarLogger.ErrorFormat(message, type.ToString());
                    }
                    break;
            }
            // Unsupported types return null, which RecordManager.StartRecording rejects without
            // raising any event.
            return record;
        }

        static ILog AnotarLogger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
