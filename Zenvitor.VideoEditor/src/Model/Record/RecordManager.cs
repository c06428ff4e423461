/*
 * Drives one recording session at a time through static state and turns recorder callbacks into
 * track edits. StartRecording copies the device options into the record, lets PreRec subscribers
 * cancel, and starts the IRecord. The recorder then reports back through the Rec callbacks wired
 * in the static constructor. OnRecStart places a moving preview item on the recording track,
 * OnRecording widens it as time passes and stops at the next item, and OnRecCompleted replaces the
 * preview with a real item. The IsStarting, IsRecording, IsPaused and IsStopping flags gate the
 * public commands and raise change events, while the wave-data methods hand pinned buffers to the
 * native library for level display.
 */
using Zenvitor.Utils.Record;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Model.WXFFMPEG;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Reactive.Bindings.Extensions;

namespace Zenvitor.VideoEditor.Model.Record
{
    internal class RecordManager
    {
        #region Record state coekek

        /// <summary>
        /// event for recording start
        /// </summary>
        public static event RecPreEventHandler PreRec;

        public delegate void RecPreEventHandler(RecPreEventArgs e);

        /// <summary>
        /// event for recording stop
        /// </summary>
        public static event RecPostEventHandler PostRec;
        public delegate void RecPostEventHandler(RecPostEventArgs e);

        /// <summary>
        /// Edit region has changed
        /// </summary>
        public static event Action EditRegionChanged;

        /// <summary>
        /// IsRecording status has change
        /// </summary>
        public static event Action IsRecordingChanged;

        /// <summary>
        /// status of record starting.
        /// </summary>
        public static event Action IsStartingChanged;

        /// <summary>
        /// status of record Stopping.
        /// </summary>
        public static event Action IsStoppingChanged;

        public static event Action IsPausedChanged;

        public static event Action MovingRegionBegin;

        public static event Action MovingRegionEnd;

        /// <summary>
        /// event for record started
        /// </summary>
        public static event RecStartedEventHandler RecStarted;

        public delegate void RecStartedEventHandler(IRecord recordStarted);

        #endregion
        /// <summary>
        /// Holds each record seen by OnRecStart, keyed by the session identifier it reported, and
        /// is written only under recordMutexObj.
        /// </summary>
        private static Dictionary<string, IRecord> knownRecords = new Dictionary<string, IRecord>();

        private static object recordMutexObj = new object();

        /// <summary>
        /// Identifier of the session in progress, set by OnRecStart and reset to an empty string
        /// when the session stops or fails.
        /// </summary>
        public static string RecordingSecession { get; private set; }

        /// <summary>
        /// Empty Recording
        /// </summary>
        public static string EmptySecession
        {
            get { return "empty_recording"; }
        }

        /// <summary>
        /// Track bounds of the current session: leftPosition is the playhead when recording began,
        /// and rightPosition is the limit the recording may grow to; both are set in OnRecStart and
        /// read until OnRecCompleted.
        /// </summary>
        private static double leftPosition = 0.0;
        private static double rightPosition = 1.0;

        private static bool isRecording = false;
        private static bool isPaused = false;
        private static bool isStarting = false;
        private static bool isStopping = false;

        /// <summary>
        /// Each of the four state flags raises its change event only when the value really changes,
        /// so setting the same value twice raises nothing.
        /// </summary>
        public static bool IsRecording
        {
            get { return isRecording; }
            private set
            {
                if (isRecording != value)
                {
                    isRecording = value;
                    IsRecordingChanged();
                }
            }
        }

        public static bool IsPaused
        {
            get { return isPaused; }
            private set
            {
                if (isPaused != value)
                {
                    isPaused = value;
                    IsPausedChanged();
                }
            }
        }

        public static bool IsStarting
        {
            get { return isStarting; }
            private set
            {
                if (isStarting != value)
                {
                    isStarting = value;

                    IsStartingChanged();
                }
            }
        }

        public static bool IsStopping
        {
            get { return isStopping; }
            private set
            {
                if (isStopping != value)
                {
                    isStopping = value;

                    IsStoppingChanged();
                }
            }
        }

        /// <summary>
        /// 当前在执行的录制
        /// </summary>
        private static IRecord curRecord = null;
        public static IRecord CurRecord
        {
            get { return curRecord; }
        }

        private static TrackItem curRecordItem = null;
        public static TrackItem CurTrackItem
        {
            get { return curRecordItem; }
        }

        private static ITrack RecordingTrack
        {
            // Looked up afresh on each read from the current output media, so it is null whenever
            // no RecordingTrack exists; the first match wins when there are several.
            get { return OutputMedia.Current.Value.Items.Where(track => track is RecordingTrack).FirstOrDefault(); }
        }

        #region 录音信息

        /// <summary>
        /// Wave buffers are reused between calls; each pointer addresses its array pinned in place
        /// so the native library can write into it.
        /// </summary>
        private static int[] systemWaveDataValues;

        private static IntPtr systemWaveDataPtr = IntPtr.Zero;

        private static int[] micWaveDataValues;

        private static IntPtr micWaveDataPtr = IntPtr.Zero;

        #endregion

        static readonly ILog AnotarLogger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Initialize

        /// <summary>
        /// Optional callback told about recorder errors after OnRecError has reset the state; it
        /// may be null.
        /// </summary>
        public static Action<string, enumErrorCode, string> RecErrorMessageHander;

        static RecordManager()
        {
            // Attaching empty handlers keeps every event non-null, so the class can raise them
            // directly without null checks.
            PreRec += (RecPreEventArgs b) => { };
            PostRec += (RecPostEventArgs b) => { };
            EditRegionChanged += () => { };
            IsRecordingChanged += () => { };
            IsStartingChanged += () => { };
            IsStoppingChanged += () => { };
            IsPausedChanged += () => { };

            MovingRegionBegin += () => { };
            MovingRegionEnd += () => { };

            RecStarted += (IRecord b) => { };

            // These subscriptions are what advance a session; StartRecording on its own only asks
            // the record to begin.
            Rec.onStart += OnRecStart;
            Rec.onRecording += OnRecording;
            Rec.onError += OnRecError;
            Rec.onStopping += OnRecStopping;
            Rec.onStopped += OnRecStopped;
            Rec.onPaused += OnRecPaused;
            Rec.onResume += OnRecResume;
            Rec.onProcessing += OnRecProcessing;
            Rec.onCompleted += OnRecCompleted;
        }

        /// <summary>
        /// Refresh all audio device avaliable.
        /// </summary>
        public static void RecorderDevicesRefresh()
        {
            AudioDeviceModel.RecorderDevicesRefresh();

            // Zeroing the pointer forces GetMicAudioWaveData to allocate and pin a fresh buffer on
            // its next call.
            micWaveDataPtr = IntPtr.Zero;
        }
        #endregion


        #region 录制

        /// <summary>
        /// 开始录制
        /// </summary>
        /// <param name="record"></param>
        public static bool StartRecording(IRecord record)
        {
            // A start is refused while another is in progress, while a session is live or
            // stopping, or when no record is given; none of these paths raises any event.
            if (IsStarting)
            {
                return false;
            }

            if (IsRecording || IsStopping)
            {
                return false;
            }

            if (record == null)
            {
                return false;
            }

            // IsStarting is raised before any work, so a second call made while PreRec handlers or
            // DoRecording run is rejected.
            IsStarting = true;
            curRecord = record;

            try
            {
                SetOptions(curRecord);

                var recPreArg = new RecPreEventArgs(curRecord);

                PreRec(recPreArg);
                // A PreRec subscriber can set Cancel to veto the start; DoRecording returning
                // false is handled the same way as a veto.
                if (!recPreArg.Cancel && curRecord.DoRecording())
                {
                    var message = "Ready start.";
                    AnotarLogger.Info(message);
                    RecStarted(curRecord);

                    // IsRecording is not set here; it turns true only when the recorder's start
                    // callback reaches OnRecStart.
                    IsStarting = false;
                    RecGame.SetGameShowingImageText(null, "", 0, 0, null, 0, 0, 0);

                    return true;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Record start error!!!" + e.ToString());
                var message = "Failed in record do recording, {0}, {1}.";
                AnotarLogger.ErrorFormat(message, curRecord.RecOptions.RecordType.ToString(), e.ToString());
            }

            // 方法进行到这里时说明没开始成功
            PostRec(new RecPostEventArgs(curRecord, true));
            // Reached on a veto, a false DoRecording or an exception; PostRec gets true here, as
            // in OnRecError, while a normal stop in OnRecStopped passes false.
            curRecord = null;
            IsStarting = false;

            return false;
        }

        public static void PauseRecording()
        {
            // Pause and resume act only on a live session that is not stopping; IsPaused itself
            // changes later, through OnRecPaused and OnRecResume.
            if (IsRecording && !IsStopping)
            {
                try
                {
                    Rec.Pause();
                }
                catch (Exception e)
                {
                    var message = "Error while pausing recording, {0}." + e.Message;
                    AnotarLogger.Error(message);
                }
            }
        }
        public static void ResumeRecording()
        {
            // The gripper is hidden before the state check, so this happens even when no session
            // is live.
            if (curRecord != null)
                curRecord.HideMovingGripper();

            if (IsRecording && !IsStopping)
            {
                try
                {
                    Rec.Resume();
                }
                catch (Exception e)
                {
                    var message = "Error while resuing recording, {0}." + e.Message;
                    AnotarLogger.Error(message);
                }
            }
        }
        public static void StopRecording()
        {
            // This overload checks the recorder's own status rather than IsRecording, then stops
            // without waiting.
            if (Rec.Status == enumRecStatus.recRecording || Rec.Status == enumRecStatus.recPaused)
            {//防止调用stop方法两次引起的空指针异常？
                StopRecording(false);
            }
            else
            {
                var message = "Trying to stop recording while rec {0}.";
                AnotarLogger.WarnFormat(message, Rec.Status.ToString());
            }
        }
        public static void StopRecording(bool wait)
        {
            if (IsRecording && !IsStopping)
            {
                // Stopping runs on its own thread so the caller is not blocked by Rec.Stop; with
                // wait set, the caller blocks for at most 10 seconds (10 × 1000 ms) and then
                // continues even if the stop has not finished.
                System.Threading.Thread stopping = new Thread(() =>
                {
                    try
                    {
                        Rec.Stop(recStopType.recStopDirectly);
                        System.Console.WriteLine("IsRecording 2:" + IsRecording.ToString());
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine("Error while stopping recording, {0}.", e.Message);
                    }
                });

                stopping.Start();
                if (wait)
                    stopping.Join(10 * 1000);
            }
        }
        public static void StopAll()
        {
            if (IsRecording && !IsStopping)
            {
                // Waits through StopRecording(true), with the same 10-second limit on the join.
                StopRecording(true);
            }
        }
        public static void CancelRecording()
        {
            if (IsRecording && !IsStopping)
            {
                try
                {
                    Rec.Cancel();
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Error in canceling rec, {0}.", e.Message);
                }
            }
        }
        public static void PauseOrResume()
        {
            // The command is chosen from IsPaused, which follows the recorder's pause and resume
            // callbacks.
            if (IsPaused)
            {
                ResumeRecording();
            }
            else
            {
                PauseRecording();
            }
        }

        private static void SetOptions(IRecord record)
        {
            if (record != null)
            {
                // Copies the current device choices into the record; the system sound level is set
                // to 0 and the microphone level to 100.
                record.RecOptions.AudioMicrophoneDevice = AudioDeviceModel.UsingMicrophoneDevice;
                record.RecOptions.AudioSystemDevice = AudioDeviceModel.UsingSystemSoundDevice;
                record.RecOptions.AudioQuality = AudioDeviceModel.UsingAudioQuality;
                record.RecOptions.AudioSystemLevel = 0;//不录制系统声音

                var microphoneOn = true;
                record.RecOptions.AudioMicrophoneLevel = microphoneOn ? 100 :0;
            }
        }

        private static void OnRecStart(string identify)
        {
            // Setting IsRecording here, on the recorder's callback, is what moves the session from
            // starting to recording.
            IsRecording = true;

            RecordingSecession = identify;

            #region Add new rec

            lock (recordMutexObj)
            {
                // For a repeated identifier the first record is kept and later ones are ignored.
                if (!knownRecords.ContainsKey(identify))
                {
                    knownRecords.Add(identify, curRecord);
                }
            }
            #endregion

            if (curRecord != null)
            {
                // A system-sound record, or a project with no recording track, is stopped at once
                // and waited on through StopAll, and no preview item is created.
                if (curRecord.RecOptions.RecordType == enumRecType.recSystemSound || RecordingTrack == null)
                {
                    StopAll();
                    return;
                }
            }

            ViewModelLocator.Instance.AreaSource.File.DubbingDescriptionFile = new DescriptionFile(curRecord.RecOptions.OutputFile);
            ViewModelLocator.Instance.AreaSource.File.FileDubbing.Value = true;

            #region moving track item

            // Track geometry is read and changed on the UI thread.
            Application.Current.SafeInvoke(() =>
            {
                try
                {
                    // The playhead position fixes where the new item starts.
                    leftPosition = ViewModelLocator.Instance.AreaOperating.PointPosition;

                    //measure right position by the item right of the leftposition
                    //如果左侧有选中的TrackItem则以右边紧邻的TrackItem作为rightPositon 不然使用默认的最大长度
                    var rightItem = RecordingTrack.Items?.OrderBy(p => p.TrackLeft.Value)
                                                         ?.FirstOrDefault(trackitem => trackitem.TrackLeft.Value >= leftPosition);
                    // rightItem is the item with the smallest TrackLeft at or after leftPosition,
                    // so the recording may grow only up to it; for example, items at 50 and 400
                    // with the playhead at 120 give a bound of 400.
                    if (rightItem != null)
                    {
                        rightPosition = rightItem.TrackLeft.Value;
                    }
                    else
                    {
                        // With no item to the right, the bound is 43200 seconds' worth of track
                        // units past leftPosition, using the same seconds × FrameRate conversion
                        // as OnRecording; at FrameRate 25 that is leftPosition + 1,080,000.
                        rightPosition = leftPosition + (double)(new decimal(43200) * TrackBasedObject.FrameRate.Value);
                    }

                    // 创建TrackItem ，设置正在移动为真（改变外观），设置选中为真（改变外观），添加到录音轨道中去
                    curRecordItem = TrackItem.CreateTrackItemDirect(TrackType.Recording, ViewModelLocator.Instance.AreaSource.File.DubbingDescriptionFile);
                    curRecordItem.TrackLeft.Value = leftPosition;
                    curRecordItem.IsMoving = curRecordItem.IsSelected.Value = true;

                    // The preview goes into DragingTrackItems rather than the track's items, and
                    // OnRecCompleted and OnRecError clear it from there.
                    RecordingTrack.DragingTrackItems.Add(curRecordItem);
                }
                catch (Exception e)
                {
                    var message = "On starting: " + e.ToString();
                    AnotarLogger.Error(message);
                }
            });

            #endregion
        }

        private static void OnRecording(string sessionID, long millisecond, long dataSize)
        {
            // Progress reports that arrive before OnRecStart has made the preview item are
            // ignored.
            if (curRecordItem == null)
                return;

            //当前trackitem的宽度直接跟随录制时间的增加而变化
            Decimal seconds = (Decimal)millisecond / 1000;
            // Width is elapsed seconds times FrameRate; for example, 4000 ms at FrameRate 25 gives
            // 4 × 25 = 100. The division is done in decimal before converting back to double.
            curRecordItem.TrackWidth.Value = Convert.ToDouble((seconds) * TrackBasedObject.FrameRate.Value);

            // Recording stops once the item's right edge comes within one unit of rightPosition;
            // for example, left 100, width 199 and bound 300 give -1 and trigger the stop, which
            // does not wait.
            if (curRecordItem.TrackLeft.Value + curRecordItem.TrackWidth.Value - rightPosition >= -1.0)
            {
                var message = "Recording stoped auto by touch right item.";
                AnotarLogger.Info(message);
                StopRecording(false);
            }
        }

        private static void OnRecError(string identify, enumErrorCode erroCode, string message)
        {
            // An error resets the same state as a normal stop, but also clears the dubbing flag
            // and the preview item, and reports the error last through RecErrorMessageHander.
            PostRec(new RecPostEventArgs(curRecord, true));
            curRecord = null;
            curRecordItem = null;
            RecordingSecession = "";

            IsPaused = false;
            IsRecording = false;
            IsStopping = false;

            ViewModelLocator.Instance.AreaSource.File.FileDubbing.Value = false;
            Application.Current.SafeInvoke(() =>
            {
                RecordingTrack?.DragingTrackItems.Clear();
            });

            RecErrorMessageHander?.Invoke(identify, erroCode, message);
        }

        private static void OnRecStopping(string sessionID, enumRecStopType stopType, string outputFile, long millisecond)
        {
            var message = "OnRecStopping {0}, {1}, {2}.";
            AnotarLogger.InfoFormat(message, sessionID, stopType, outputFile);
            
            // From here until OnRecStopped, IsStopping blocks pause, resume, cancel and further
            // stop requests.
            IsStopping = true;

            // 设置录制出来的文件的名字
            if (string.IsNullOrEmpty(outputFile))
            {
                message = "OnRecStopped got wrong file name, full path: {0}.";
                AnotarLogger.ErrorFormat(message, outputFile);
            }
            else
            {
                // The recorder's final path replaces the output file set before the start; an
                // empty path keeps the old one.
                curRecord.RecOptions.OutputFile = outputFile;
            }
        }

        private static void OnRecStopped(string identify, enumRecStopType stopType, string outputFile)
        {
            var message = "OnRecStopped {0}, {1}, {2}.";
            AnotarLogger.InfoFormat(message, identify, stopType, outputFile);
            
            // Subscribers get the record before it is cleared; the flags are then reset with
            // IsStopping before IsRecording, so IsRecordingChanged handlers already see IsStopping
            // as false.
            PostRec(new RecPostEventArgs(curRecord, false));
            curRecord = null;
            curRecordItem = null;

            RecordingSecession = "";

            IsPaused = false;
            IsStopping = false;
            IsRecording = false;
            System.Console.WriteLine("IsRecording 3:" + IsRecording.ToString());
        }

        private static void OnRecPaused(string identify, long millisecond)
        {
            // Pause state follows the recorder's callbacks rather than the command calls.
            IsPaused = true;
        }

        private static void OnRecResume(string identify)
        {
            IsPaused = false;
        }

        private static void OnRecProcessing(string sessionID, int percent, string videoFile, string audioFile, string outputFile)
        {
        }

        private static void OnRecCompleted(string sessionID, MediaInfo mi)
        {
            var message = "OnRecCompleted, {0}.";
            AnotarLogger.InfoFormat(message, sessionID);

            System.Console.WriteLine("IsRecording 4:" + IsRecording.ToString());
            // Without media information the session ends without adding an item, and the dubbing
            // flag set in OnRecStart stays set.
            if (mi == null)
            {
                //当MediaInformation为null返回
                return;
            }

            ViewModelLocator.Instance.AreaSource.File.FileDubbing.Value = false;

            Application.Current.SafeInvoke(() =>
            {
                // The preview is discarded and a fresh item is built from the description file
                // created in OnRecStart, while its placement uses the leftPosition and
                // rightPosition captured there.
                RecordingTrack.DragingTrackItems.Clear();
                var recordItem = TrackItem.CreateTrackItemDirect(TrackType.Recording, ViewModelLocator.Instance.AreaSource.File.DubbingDescriptionFile);

                if (recordItem.Duration.Value <= 1) return;//录制时间小于1帧则不加入轨道

                //如果文件的长度小于left和width的和说明用户选取的范围长度比较短
                double remainingRoom = rightPosition - (leftPosition + recordItem.TrackWidth.Value);
                // A negative remainingRoom means the clip overruns the bound. The width is cut by the
                // overrun, then rounded up, e.g. left 100, width 205.4, bound 300 gives -5.4 and a
                // width of 200.
                recordItem.TrackWidth.Value = Math.Ceiling((remainingRoom < 0.0)?(recordItem.TrackWidth.Value + remainingRoom):recordItem.TrackWidth.Value);

                // The item is added at leftPosition, so the clip lands where the playhead was when
                // recording started, not where it is now.
                RecordingTrack.AddItemToTrack(recordItem, leftPosition, 0.0);

                //track add track item may not sucess. if success, selected item will set to the rec file.
                TrackItem.SelectThisCommand.Execute(recordItem);

                //延迟50ms  播放头跟随到TrackItem的末尾
                Observable.Timer(TimeSpan.FromMilliseconds(50)).ObserveOnUIDispatcher().Subscribe((p) =>
               {
                   // Progress is given in seconds: the item's right edge plus 0.5, divided by
                   // FrameRate; for example, left 100, width 200 and FrameRate 25 give 300.5 / 25
                   // = 12.02.
                   PlayerService.SetProgress(PlayerService.MainPlayer, Convert.ToDouble(Convert.ToDecimal(recordItem.TrackLeft.Value + recordItem.TrackWidth.Value + 0.5) / TrackBasedObject.FrameRate.Value));
               });

                //通知订阅者  LocateTrack
                MessageBus.Current.SendMessage(new LocateTrackPara(RecordingTrack, recordItem), "LocateTrack");
            });
        }

        #endregion
        #region 录音信息

        /// <summary>
        /// 获取系统声音波形数据
        /// </summary>
        /// <param name="dataLength"></param>
        /// <returns></returns>
        public static int[] GetSystemAudioWaveData(int dataLength)
        {
            // A length below 1 returns null without touching native state.
            if (dataLength < 1) return null;
            try
            {
                // The buffer is allocated and pinned once per length, and calls with the same
                // length reuse it, so each call overwrites the array returned by the previous one.
                // A new length, for example 128 then 256, allocates and pins a fresh array and
                // passes the new length to the native library.
                if (systemWaveDataValues == null || systemWaveDataValues.Length != dataLength || systemWaveDataPtr == IntPtr.Zero)
                {
                    systemWaveDataValues = new int[dataLength];
                    WXConvertLib.WXSetListenWaveLength(dataLength);
                    systemWaveDataPtr = GCHandle.Alloc(systemWaveDataValues, GCHandleType.Pinned).AddrOfPinnedObject();
                }
                if (systemWaveDataPtr != IntPtr.Zero)
                {
                    // The native call fills the pinned array in place before it is returned.
                    WXConvertLib.WXGetSystemData(systemWaveDataPtr);
                    return systemWaveDataValues;
                }
            }
            catch { }
            // Any exception, or a pointer that is still zero, yields null.
            return null;
        }

        /// <summary>
        /// 获取麦克风声音波形数据
        /// </summary>
        /// <param name="dataLength"></param>
        /// <returns></returns>
        public static int[] GetMicAudioWaveData(int dataLength)
        {
            if (dataLength < 1) return null;
            try
            {
                // Works like GetSystemAudioWaveData but uses the microphone buffer, which
                // RecorderDevicesRefresh also forces to be rebuilt.
                if (micWaveDataValues == null || micWaveDataValues.Length != dataLength || micWaveDataPtr == IntPtr.Zero)
                {
                    micWaveDataValues = new int[dataLength];
                    WXConvertLib.WXSetListenWaveLength(dataLength);

                    micWaveDataPtr = GCHandle.Alloc(micWaveDataValues, GCHandleType.Pinned).AddrOfPinnedObject();
                }
                if (micWaveDataPtr != IntPtr.Zero)
                {
                    WXConvertLib.WXGetMicData(micWaveDataPtr);
                    return micWaveDataValues;
                }
            }
            catch { }
            return null;
        }
        #endregion
    }
}
