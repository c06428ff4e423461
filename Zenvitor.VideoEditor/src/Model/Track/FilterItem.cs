/*
 * Represents one filter clip on a filter track and turns it into the FilterContext the media
 * library renders. The description's Data is mapped to a shader file path, a built-in effect
 * value, or Frei0r data. When the item is added to the full timeline, GenerateTimeLine stores its
 * context in FilterContext for FilterTrack to collect. For a single preview it instead builds a
 * one-clip timeline over the current material or a sample image. While the settings flyout is
 * open, the editable duration is cut short so the filter ends before the next filter item.
 */
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using log4net;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Events;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using Size = System.Windows.Size;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    class FilterItem : TrackItem
    {
        /// <summary>
        /// Set only by a full-timeline conversion, and read afterwards by FilterTrack; before the
        /// first conversion it is null.
        /// </summary>
        [JsonIgnore]
        public FilterContext FilterContext;
		
        [JsonIgnore]
        public ReactiveProperty<TimeSpan> TimeSetDuration { get; set; } = new ReactiveProperty<TimeSpan>();

        /// <summary>
        /// Bounds offered for duration editing: at most 10 seconds and at least 50 milliseconds.
        /// </summary>
        public ReactiveProperty<TimeSpan> TimeSetMaxDuration { get; } = new ReactiveProperty<TimeSpan>(new TimeSpan(0,0,10),  ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        public ReactiveProperty<TimeSpan> TimeSetMinDuration { get; } = new ReactiveProperty<TimeSpan>(new TimeSpan(0, 0, 0, 0, 50), ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        public FilterItem() : this(null) { }

        /// <summary>
        /// New filters take their default length from the filter time setting, truncated to whole
        /// seconds.
        /// </summary>
        protected internal FilterItem([NotNull] DescriptionBase descriptionBase) : base(descriptionBase, (int)Setting.Instance.FilterTime.TotalSeconds)
        {
            // Data mapping: an existing file path is kept as it is. Effect values of 100 or more
            // are kept as the effect. Lower values become Frei0r CustomData and leave Data null.
            // A path that no longer exists is kept as well; anything else that cannot be converted gives null.
            DescriptionBase
                    ?.Select(@base => @base?.Data)
                    .Select(data =>
                    {
                        if (File.Exists(data as string))
                        {
                            return data;
                        }
                        try
                        {
                            //自定义特效
                            var effect = data is FiltersEffect filtersEffect
                                ? filtersEffect
                                : (FiltersEffect)Enum.ToObject(typeof(FiltersEffect), data);
                            if ((int)effect >= 100)
                            {
                                return effect;
                            }

                            // For built-in effects below 100, the Frei0r data is named after the
                            // effect, and its parameter object is the class of the same name.
                            CustomData = new Frei0rFilterData(effect);
                        }
                        catch
                        {
                            if (data is string)
                            {
                                return data;
                            }
                        }
                        return null;
                    })
                    .ToPropertyEx(this, item => item.Data)
                    .DisposeWith(Disposer);

            // TimeSetDuration is the editable copy of TimeOfDuration. Each change flows back into
            // TimeOfDuration through the subscription below.
            TimeSetDuration.Value = TimeOfDuration;
            TimeSetDuration.WhenAnyValue(value => value.Value).Subscribe((TimeSpan value) =>
            {

                if (FlyoutContainer.Instance.IsOpen)
                {
                    // The requested duration is turned into frames as ticks × frame rate /
                    // 10,000,000, so 2 seconds at 30 fps gives 60.
                    double time = Convert.ToDouble(value.Ticks * TrackBasedObject.FrameRate.Value / 10000000);
                    // Every filter track with a selected item is checked, and the nearest item
                    // starting after this one limits the length. For example, a request of 60 when
                    // the next item is 40 ahead gives 40.
                    OutputMedia.Current.Value.Items.OfType<FilterTrack>().ForEach(track =>
                    {
                        if (track.Items.Any(item => item.IsSelected.Value))
                        {
                            var nextItem = track.Items.OrderBy(o => o.TrackLeft.Value).FirstOrDefault(o => o.TrackLeft.Value > TrackLeft.Value);
                            if (nextItem != null)
                            {
                                double distanceToNext = nextItem.TrackLeft.Value - TrackLeft.Value;
                                time = distanceToNext < time ? distanceToNext : time;
                            }
                        }
                    });
                    var clampedDuration = new TimeSpan(Convert.ToInt64(Convert.ToDecimal(time) / TrackBasedObject.FrameRate.Value * 10000000));
                    // A clamped value is written back into TimeSetDuration, which runs this
                    // handler again. That second pass computes the same value and then commits it.
                    // So 40 frames at 30 fps commits about 1.333 seconds.
                    if (value != clampedDuration)
                    {
                        TimeSetDuration.Value = clampedDuration;
                        return;
                    }
                    TimeOfDuration = clampedDuration;
                    return;
                }
                // When the flyout is closed the value is committed without any clamping.
                TimeOfDuration = value;
            });
        }

        [IgnoreDataMember]
        [ObservableAsProperty]
        public object Data { get; }

        [Reactive]
        [IgnoreDataMember]
        public Frei0rFilterData CustomData { get; set; }

        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            return CreateDefaultContextMenu(true);
        }

        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {

            // The full timeline is left as it is; the result goes into FilterContext.
            return GenerateTimeLine(PreviewType.Full, size, timeLine, isTrackMuted);
        }

        /// <summary>
        /// 设置预览
        /// </summary>
        /// <returns></returns>
        public override TimeLine SetPreview()
        {
            var timeLine = new TimeLine();
            var size = TrackBasedObject.FrameSize.Value;

            return GenerateTimeLine(PreviewType.Single, size, timeLine);
        }

        protected TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            string filterShaderPath = Path.GetFullPath(App.ResourceDir + "\\Data\\Filter\\Shader");
            string filterShaderFullPath = "";
            // The type is read from the description and may be changed below, depending on what
            // Data holds.
            var filterType = (DescriptionBase.Value as DescriptionFilter).FilterType;
            {
                string logMessage = $" Filter data path : " + Data?.ToString();
                AnotarLogger.Debug(logMessage);
            }
            // A string is a shader path. An existing file is used as an absolute path. Otherwise
            // only its file name is kept and looked up in the bundled shader folder, and a type of
            // −1 becomes 0.
            if (Data is string str)
            {
                if (File.Exists(str))
                {
                    filterShaderFullPath = Path.GetFullPath(str);
                }
                else
                {
                    filterShaderFullPath = Path.Combine(filterShaderPath, Path.GetFileName(str));
                    {
                        string logMessage = $" Filter data path change to: " + filterShaderFullPath;
                        AnotarLogger.Info(logMessage);
                    }
                }
                filterType = filterType == -1 ? 0 : filterType;
            }
            else
            {
                // Non-string data is passed by its effect name when it is a defined FiltersEffect,
                // and as None otherwise. The type is always 1.
                filterShaderFullPath = ((Data != null && Enum.IsDefined(typeof(FiltersEffect), Data) ? Data : FiltersEffect.None)).ToString();
                filterType = 1;
            }

            {
                string logMessage = $" Filter data path is : " + filterShaderFullPath;
                AnotarLogger.Info(logMessage);
            }

            var fc = new FilterContext
            {
                type =  filterType,
                path =  filterShaderFullPath,
                offset =  (float)StartTime.Value,
                duration =  (float)TimeOfDuration.TotalSeconds
            };
            var filterContext = new[] {fc};

            if (previewType == PreviewType.Single)
            {
                var renderSize = TrackItem.ItemRenderingSize.Value;
                // The sample image folder is picked by aspect: 169 unless the render size is
                // closer to 4:3 than to 16:9. For example, 1024×768 (1.333) picks 43, and an
                // unknown size keeps 169.
                var ratio = 169;
                if (renderSize.Width > 0 && renderSize.Height > 0)
                {
                    double currentRatio = renderSize.Width / renderSize.Height;
                    if (Math.Abs(currentRatio - 1.77778) > Math.Abs(currentRatio - 1.33333))
                    {
                        ratio = 43;
                    }
                }

                var duration = Setting.Instance.FilterTime.TotalSeconds;

                var fileName = Path.GetFullPath(string.Format("{0}\\Data\\Sample\\{1}\\1.jpeg", App.ResourceDir, ratio));
                var video = new VideoContext(true)
                {
                    header = new MediaHeader(true) { path = fileName.GetBase64PrefixString(), start = 0, end = (float)duration },
                };

                // Material under the playhead is used when there is any, and its first video entry
                // replaces the sample image.
                var materialTimeLine = GetCurrentMaterial(duration);
                if (materialTimeLine != null && materialTimeLine.VideoTrack.Length != 0)
                {
                    video = materialTimeLine.VideoTrack[0];
                }
                else
                {
                    video.rect = GetRect(fileName);
                }

                timeLine.VideoTrack = new[] { video };
                timeLine.FilterTrack = filterContext;
                // The preview timeline is set up with the frame rate, the requested size and the
                // last background colour and picture. This path returns before FilterContext is
                // assigned.
                MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value, (int)size.Width, (int)size.Height, 0, 0, GlobalVariable.Instance.BackgroundColorLast, false, GlobalVariable.Instance.BackgroundPicturePathLast);
                return timeLine;
            }

            if (filterShaderFullPath == "Nervous" || filterShaderFullPath=="IIRblur")
            {
                fc.type = -1;//白色，黑色，模糊暂不生成
            }
            // Only full conversions store the context; FilterTrack reads it right after calling
            // ToTimeLine.
            FilterContext = fc;

            return timeLine;
        }
        static ILog AnotarLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
