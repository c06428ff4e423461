/*
 * Holds one editing project as an ordered list of tracks, derives live summaries from that list,
 * and turns it into timelines for preview and export. Items is the master list: a throttled
 * subscription mirrors it on the UI dispatcher into ItemsVideo (the first video track) and
 * ItemsOther (every non-video track), which ItemsView joins for binding, and RefreshList writes
 * the mirrors back into Items. ItemsChanged snapshots feed Duration, IsEmpty, IsEmptyByHidden and
 * the per-type group flags on each track. ToTimeLine resets the shared DuplicateClips map and the
 * audio script index, then lets each track, audio last, extend one TimeLine, which Preview loads
 * into TimelineBuilder. The format and quality commands edit ExportSettings.Instance's Format,
 * Formats and FormatsAll together, and CheckItemsValid and Report walk every track item to
 * validate sources or upload usage data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.FFMpeg;
using Zenvitor.Media.FFMpeg.Edit;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Popup;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using static Zenvitor.VideoEditor.Services.PlayerService;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using Newtonsoft.Json;
using ServiceStack;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model.Export
{
    using Zenvitor.Media.MediaInfoLib;
    using Reactive.Bindings;
    /// <summary>
    /// 整个视频工程
    /// </summary>
    internal class OutputMedia : ReactiveObjectEx
    {
        /// <summary>
        /// Maps a source file path, compared without case, to (script lines, video variable, audio
        /// variable) from GetSourceString. It is static, so all instances share one map, and each
        /// ToTimeLine call clears and refills it with only the paths used by more than one item.
        /// </summary>
        public static readonly IDictionary<string, Tuple<string, string, string>> DuplicateClips = new Dictionary<string, Tuple<string, string, string>>(StringComparer.OrdinalIgnoreCase);
        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.Export.OutputMedia");
        private static string priviewRoot = Path.Combine(App.AppdataDir, "log") + "\\PriviewAvs.json";
        [Obsolete]
        public List<double> MarkDownPoints { get; set; } = new List<double>();

        public List<MarkdownPoint> MarkDownPointsV2 { get; set; } = new List<MarkdownPoint>();
        /// <summary>
        /// True when no track is both non-empty and not hidden; kept current by the subscription in
        /// the constructor. DistinctUntilChanged means writing the same value again raises nothing.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> IsEmptyByHidden { get; set; } = new ReactiveProperty<bool>(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        /// <summary>
        /// The order matters: the mirror lists need Items to exist, and every derived property
        /// below subscribes to ItemsChanged, so the lists are built first and the observers last.
        /// </summary>
        public OutputMedia()
        {
            // Adds this type's name to the shared App.LoadingOrder string, which records the order
            // in which parts of the app were constructed.
            App.LoadingOrder += "OutputMedia,";
            // Master track list and the only one of the three lists that is serialized.
            // ChangeTrackingEnabled lets ReactiveList watch its tracks' property changes as well
            // as adds and removes.
            Items = new ReactiveList<ITrack> { ChangeTrackingEnabled = true }
                .EnableCollectionSynchronization()
                .ListDisposeWith(Disposer);

            // Starts with one placeholder video track so that slot 0 always exists; the sync
            // subscription below overwrites ItemsVideo[0] rather than adding to the list.
            ItemsVideo = new ReactiveList<ITrack>(new[] {
                new VideoTrack().DisposeWith(Disposer)
            }.Do(track => {
                // Every track made in this file gets InitObservers and then
                // InitObserversOnContainer before it is added to a list.
                track.InitObservers();
                track.InitObserversOnContainer();
            })) { ChangeTrackingEnabled = true }
                .EnableCollectionSynchronization(Items)
                .ListDisposeWith(Disposer);

            ItemsOther = new ReactiveList<ITrack> { ChangeTrackingEnabled = true }
                .EnableCollectionSynchronization(Items)
                .ListDisposeWith(Disposer);

            // Video mirror first, then the others, so a view bound to ItemsView always shows the
            // video track at the top.
            ItemsView = new CompositeCollection {
                new CollectionContainer { Collection = ItemsVideo },
                new CollectionContainer { Collection = ItemsOther },
            }.EnableCollectionSynchronization(Items).ListDisposeWith(Disposer);

            // A snapshot of Items is taken before the 1 ms throttle, so a burst such as Clear
            // followed by AddRange in RefreshList ends in one mirror update built from the final
            // contents, applied on the UI dispatcher.
            Observable.Merge(
                Items.Changed.ToUnit(),
                Items.ShouldReset.ToUnit(),
                Items.CollectionChangedAsObservable().ToUnit())
                .Select(_ => Items.ToArray())
                .Throttle(TimeSpan.FromMilliseconds(1))
                .ObserveOnUIDispatcher().Subscribe(tracks => {
                    // Only the first VideoTrack in Items is mirrored; if Items holds none, slot 0
                    // becomes null. Any further VideoTrack appears in neither mirror.
                    using (ItemsVideo.SuppressChangeNotifications()) {
                        ItemsVideo[0] = tracks.FirstOrDefault(track => track is VideoTrack);
                    }

                    // ItemsOther is rebuilt from scratch on each update, so its order always
                    // follows Items' order.
                    using (ItemsOther.SuppressChangeNotifications()) {
                        ItemsOther.Clear();
                        ItemsOther.AddRange(tracks.Where(track => !(track is VideoTrack)));
                    }
                }).DisposeWith(Disposer);

            // Preview and GetTargetResourceFileModel both read this editor's Out_Convert_task, so
            // the ConvertTask created here is the one that gets configured and returned.
            MediaEditor = new MediaEditor(MediaType.VideoAudio, new ConvertTask());

            // Default size until something assigns another; the [Reactive] attribute makes each
            // assignment raise a change notification.
            RenderingSize = new Size(1280, 720);
            // Each command is tied to Disposer, so disposing this project also disposes the
            // commands and any bindings to them.
            EditFormatInfoCommand = ReactiveUI.ReactiveCommand.CreateFromTask(EditFormatInfoCommandImpl)
                .DisposeWith(Disposer);

            RefreshListCommand = ReactiveUI.ReactiveCommand.CreateFromTask(RefreshListCommandImpl)
                .DisposeWith(Disposer);

            SetQualityCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object, System.Reactive.Unit>(SetQualityCommandImpl)
                .DisposeWith(Disposer);

            ChooseVideoCoverCommand = ReactiveUI.ReactiveCommand.CreateFromTask(ChooseVideoCoverCommandImp)
                .DisposeWith(Disposer);

            // Unlike the mirror sync, this stream is not throttled and also fires on the list's
            // own property changes. It is cold, so Duration, IsEmpty and the two subscriptions
            // below each subscribe to the sources separately.
            ItemsChanged = Observable.Merge(
                             Items.Changed.ToUnit(),
                             Items.ShouldReset.ToUnit(),
                             Items.CollectionChangedAsObservable().ToUnit(),
                             Items.PropertyChangedAsObservable().ToUnit()
                         ).Select(_ => Items.ToArray());

            // For each snapshot, takes the largest _Duration across all tracks and follows later
            // changes to any of them. Example: tracks at 12.5, 30 and 0 give 30. The empty case
            // returns 0 directly because CombineLatest needs at least one source to produce a
            // value.
            Duration = ItemsChanged.Select(items => {
                                    if (!items.Any()) {
                                        return Observable.Return(0.0m);
                                    }

                                    // Switch drops the subscriptions to the previous snapshot's
                                    // tracks, so removed tracks stop affecting Duration.
                                    return items.Select(track => track.WhenAnyValue(trk => trk._Duration))
                                              .CombineLatest(list => list.Max());
                                })
                                .Switch()
                                .ToReactiveProperty(0M, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                                .DisposeWith(Disposer);
            // True only when every track reports IsEmpty; it reads true until the first snapshot's
            // values arrive.
            IsEmpty = ItemsChanged.Select(items => {
                               return items.Select(track => track.WhenAnyValue(trk => trk.IsEmpty))
                                         .CombineLatest(list => list.All(value => value));
                           })
                           .Switch()
                           .ToReadOnlyReactiveProperty(true, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                           .DisposeWith(Disposer);
            // WhenAnyValue emits each track's current IsEmpty on subscribe, so every new snapshot
            // triggers a recompute as well. The recompute reads live Items and includes IsHidden,
            // but a change to IsHidden alone does not trigger it.
            ItemsChanged.Select(items => Observable.Merge(items.Select(track => track.WhenAnyValue(trk => trk.IsEmpty))))
                     .Switch().Subscribe(m => {
                         IsEmptyByHidden.Value = !Items.Any(o => !o.IsEmpty && !o.IsHidden);
                     });
            // Tracks are grouped by Type in Items order. In each group, IsGroupFirst marks the
            // first non-empty track, or the first track if all are empty, and IsGroupNextEmpty
            // marks the first empty track. Example: a group [empty, filled, empty] gets
            // IsGroupFirst on index 1 and IsGroupNextEmpty on index 0.
            ItemsChanged.Select(items => Observable.Merge(items.Select(track => track.WhenAnyValue(trk => trk.IsEmpty)))
                                            .Select(_ => items))
                     .Switch()
                     .Subscribe((ITrack[] list) => {
                         list.GroupBy(track => track.Type).ForEach(group => {
                             var hasNotEmpty = group.Any(track => !track.IsEmpty);
                             var firstNotEmpty = false;
                             var firstEmpty = false;
                             group.ForEach((track, i) => {
                                 if (hasNotEmpty) {
                                     if (!firstNotEmpty && !track.IsEmpty) {
                                         track.IsGroupFirst = firstNotEmpty = true;
                                     } else {
                                         track.IsGroupFirst = false;
                                     }
                                 } else {
                                     track.IsGroupFirst = i == 0;
                                 }

                                 if (!firstEmpty && track.IsEmpty) {
                                     track.IsGroupNextEmpty = firstEmpty = true;
                                 } else {
                                     track.IsGroupNextEmpty = false;
                                 }
                             });
                         });
                     }, Canceller.Token);
            InitObservers();
        }

        /// <summary>
        /// The active project shared across the app; ChooseVideoCoverCommandImp writes its result
        /// into Current.Value, not into the instance whose command ran.
        /// </summary>
        public static Reactive.Bindings.ReactiveProperty<OutputMedia> Current { get; } = new Reactive.Bindings.ReactiveProperty<OutputMedia>();

        /// <summary>
        /// While true, CheckItemsValid does nothing at all, including SetTrackVIP. CheckItemsValid
        /// sets it during its own dialog, so a call made while that dialog is open returns at once.
        /// </summary>
        public static bool IsNotShowInvalid { get; set; } = false;

        public ReactiveList<ITrack> Items { get; }
        [IgnoreDataMember]
        public ReactiveList<ITrack> ItemsVideo { get; }
        [IgnoreDataMember]
        public ReactiveList<ITrack> ItemsOther { get; }
        [IgnoreDataMember]
        public CompositeCollection ItemsView { get; }

        [JsonIgnore]
        public IObservable<ITrack[]> ItemsChanged { get; }

        [JsonIgnore]
        public MediaEditor MediaEditor { get; }

        [JsonIgnore]
        public ReadOnlyReactiveProperty<bool> IsEmpty { get; }

        [JsonIgnore]
        public ReactiveProperty<decimal> Duration { get; }

        [Reactive]
        public Size RenderingSize { get; set; }

        /// <summary>
        /// Path of the cover image written by ChooseVideoCoverCommandImp; it is not saved with the
        /// project.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public string VideoCover { get; set; }

        [JsonIgnore]
        public ReactiveProperty<Infrastructure.Media.OutputInfo> OutputInfo { get; } = new ReactiveProperty<Infrastructure.Media.OutputInfo>(new Infrastructure.Media.OutputInfo());


        [JsonIgnore]
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> EditFormatInfoCommand { get; }
        [JsonIgnore]
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RefreshListCommand { get; }

        [JsonIgnore]
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ChooseVideoCoverCommand { get; }

        /// <summary>
        /// The parameter is passed through Convert.ToInt32, so both a boxed number and a numeric
        /// string such as "2" work.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<object, System.Reactive.Unit> SetQualityCommand { get; }


        #region public methods

        private void InitObservers()
        {
        }

        #region 当前编辑的轨道

        /// <summary>
        /// 获取当前编辑的轨道
        /// </summary>
        [IgnoreDataMember]
        public ITrack EditingTrack {
            get {
                // Computed on every read: finds the first track that HasChild the global editing
                // item, or null when nothing is being edited or no track owns it.
                if (TrackItem.EditingItem.Value is TrackItem item) {
                    return Items.FirstOrDefault(track => track.HasChild(item));
                }
                return null;
            }
        }

        [IgnoreDataMember]
        public ITrack CurrentTrack {
            get {
                // Only the first selected item is considered, so with a selection spread over
                // several tracks the result depends on selection order.
                var item = TrackItem.SelectedItems.FirstOrDefault();
                return item != null ? Items.FirstOrDefault(track => track.HasChild(item)) : null;
            }
        }

        /// <summary>
        /// Searches each track's items plus one level below: the children of items that are tracks
        /// themselves and the TransitionItem of transitions. Deeper nesting is not searched. A null
        /// argument or any exception during the walk gives false.
        /// </summary>
        public bool Contains(TrackItem trackitem)
        {
            try {
                if (trackitem == null) {
                    return false;
                }

                return Items.SelectMany(track => track.Items).SelectMany(item => {
                    var list = new List<TrackItem>(new[] { item });
                    if (item is ITrack trackItem) {
                        list.AddRange(trackItem.Items);
                    }

                    if (item is ITransition transtion) {
                        list.Add(transtion.TransitionItem);
                    }

                    return list;
                }).ToArray().Contains(trackitem);
            } catch {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// 编辑格式
        /// </summary>
        private async static Task EditFormatInfoCommandImpl(CancellationToken token)
        {
            // The whole edit runs on a thread pool thread; only the VIP prompt is marshalled to
            // the UI dispatcher explicitly.
            await Task.Run(async () => {
                if (!token.IsCancellationRequested) {
                    var formatOld = ExportSettings.Instance.Format;
                    // A JSON round trip makes an independent copy, so cancelling the dialog leaves
                    // the current format as it was.
                    var formatNew = formatOld.ToJson().FromJson<OutputFormatInfo>();
                    formatNew.GetInfo(formatNew.Quality);
                    formatNew.IsChange = true;
                    formatNew.RaiseEncoderProperty();
                    // Cleared before the dialog, so any entries found at the FormatsTemple check
                    // after it were added after this point.
                    ExportSettings.Instance.FormatsTemple = null;
                    // The dialog result counts as accepted only when it is the string "OK",
                    // compared without case.
                    bool isOk = formatNew != null && string.Equals(await DialogHostHelper.Show(formatNew) as string, "OK", StringComparison.OrdinalIgnoreCase);
                    if (isOk) {
                        formatNew.IsChange = false;
                        // Quality 1 and the frame sizes 1920x1080, 2560x1440 and 2560x1080 need an
                        // activated passport. Otherwise the VIP prompt opens and nothing is
                        // applied; FormatsTemple is cleared here because the early return skips
                        // the reset at the end.
                        if (formatNew.Quality == 1 || formatNew.VideoFrameSize == new Size(1920, 1080) || formatNew.VideoFrameSize == new Size(2560, 1440) || formatNew.VideoFrameSize == new Size(2560, 1080)) {
                            if (!ViewModelLocator.Instance.Passport.IsActivated) {
                                Application.Current.Dispatcher.Invoke(() => {
                                    ViewModelLocator.Instance.Passport.OpenVip("highQualityVip");
                                });
                                ExportSettings.Instance.FormatsTemple = null;
                                return;
                            }
                        }

                        // FirstOrDefault gives null when no entry has the old profile name, and
                        // IndexOf(null) then returns -1 unless the list holds a null; the
                        // IsClampNeq check decides whether the slot is written.
                        var index = ExportSettings.Instance.Formats.IndexOf(ExportSettings.Instance.Formats.FirstOrDefault(o => o.Profile.Name == formatOld.Profile.Name));
                        if (index.IsClampNeq(-1, ExportSettings.Instance.Formats.Count)) {
                            ExportSettings.Instance.Formats[index] = formatNew;
                        }

                        // Formats is updated before Format, so anything reacting to Format already
                        // finds the new entry in Formats.
                        ExportSettings.Instance.Format = formatNew;
                        // For each distinct (profile name, quality) pair in FormatsTemple, removes
                        // every FormatsAll entry with that pair and adds the first FormatsTemple
                        // entry with it. Example: two temple entries for one profile at quality 2
                        // leave FormatsAll with one entry for that pair, the first of the two.
                        if (null != ExportSettings.Instance.FormatsTemple && ExportSettings.Instance.FormatsTemple.Count > 0) {
                            using (var enumerator =
                                    ExportSettings.Instance.FormatsTemple.GroupBy(o => new { o.Profile.Name, o.Quality })
                                    .Select(o => new { o.Key.Name, o.Key.Quality }).GetEnumerator()) {
                                while (enumerator.MoveNext()) {
                                    var typeItem = enumerator.Current;
                                    // The matches are copied with ToList before removal, so
                                    // FormatsAll is not enumerated while it is being changed.
                                    ExportSettings.Instance.FormatsAll.RemoveAll(ExportSettings.Instance.FormatsAll.Where(o => o.Profile.Name == typeItem.Name && o.Quality == typeItem.Quality).ToList());
                                    ExportSettings.Instance.FormatsAll.Add(ExportSettings.Instance.FormatsTemple.FirstOrDefault(o => o.Profile.Name == typeItem.Name && o.Quality == typeItem.Quality));
                                }
                            }
                        } else {
                            // Without FormatsTemple entries, only the FormatsAll entry matching
                            // the old profile name and quality is replaced by the edited copy.
                            var index2 = ExportSettings.Instance.FormatsAll.IndexOf(ExportSettings.Instance.FormatsAll.FirstOrDefault(o => o.Profile.Name == formatOld.Profile.Name && o.Quality == formatOld.Quality));
                            if (index2.IsClampNeq(-1, ExportSettings.Instance.FormatsAll.Count)) {
                                ExportSettings.Instance.FormatsAll[index2] = formatNew;
                            }
                        }

                        // Keeps one selected entry per profile name: all entries with the new
                        // profile name are cleared first, then the one matching both name and
                        // quality is selected.
                        ExportSettings.Instance.FormatsAll.Where(o => o.Profile.Name == formatNew.Profile.Name).ForEach(o => {
                            o.IsSelect = false;
                        });
                        ExportSettings.Instance.FormatsAll.FirstOrDefault(o => o.Profile.Name == formatNew.Profile.Name && o.Quality == formatNew.Quality).IsSelect = true;
                    }

                    // Reached after both accepted and cancelled dialogs.
                    ExportSettings.Instance.FormatsTemple = null;
                }
            }, token);
        }

        /// <summary>
        /// 刷新
        /// </summary>
        private async Task RefreshListCommandImpl(CancellationToken token)
        {
            // RefreshList marshals its own work to the UI dispatcher, so running it from a pool
            // thread is enough here.
            await Task.Run(() => {
                if (!token.IsCancellationRequested) {
                    RefreshList();
                }
            }, token);
        }


        async private Task<System.Reactive.Unit> SetQualityCommandImpl(object value, CancellationToken token)
        {
            int qualitySelect = Convert.ToInt32(value);
            // Quality 1 without activation leaves Format unchanged. Raising Quality makes bindings
            // read the unchanged value again, so a quality selector shows the old value.
            if (qualitySelect == 1 && !ViewModelLocator.Instance.Passport.IsActivated) {
                ExportSettings.Instance.Format.RaisePropertyChanged("Quality");
                Application.Current.Dispatcher.Invoke(() => {
                    ViewModelLocator.Instance.Passport.OpenVip("highQualityVip");
                });
            } else {
                // Reuses a FormatsAll entry with the current profile and the chosen quality when
                // one exists; otherwise a copy of the current format is built for that quality.
                var format = ExportSettings.Instance.FormatsAll.FirstOrDefault(o => o.Profile.Name == ExportSettings.Instance.Format.Profile.Name && o.Quality == qualitySelect);
                if (format != null) {
                    ExportSettings.Instance.Format = format;
                } else {
                    var formatOld = ExportSettings.Instance.Format;
                    var formatNew = formatOld.ToJson().FromJson<OutputFormatInfo>();
                    formatNew.GetInfo(qualitySelect);

                    formatNew.Quality = qualitySelect;
                    formatNew.IsSelect = true;
                    ExportSettings.Instance.FormatsAll.Where(o => o.Profile.Name == formatNew.Profile.Name).ForEach(o => {
                        o.IsSelect = false;
                    });
                    ExportSettings.Instance.FormatsAll.Add(formatNew);
                    // The lookup above found no match, so this finds formatNew itself, added on
                    // the line before.
                    ExportSettings.Instance.FormatsAll.FirstOrDefault(o => o.Profile.Name == formatNew.Profile.Name && o.Quality == qualitySelect).IsSelect = true;
                    ExportSettings.Instance.Format = formatNew;
                }
            }

            // Runs on every path, including the denied one, so the Formats slot for the current
            // profile always ends up holding Format.
            var index = ExportSettings.Instance.Formats.IndexOf(ExportSettings.Instance.Formats.FirstOrDefault(o => o.Profile.Name == ExportSettings.Instance.Format.Profile.Name));
            if (index.IsClampNeq(-1, ExportSettings.Instance.Formats.Count)) {
                ExportSettings.Instance.Formats[index] = ExportSettings.Instance.Format;
            }

            // If the token is already cancelled, the returned task is cancelled, but the settings
            // above have been changed by then.
            return await Task.Run(() => System.Reactive.Unit.Default, token);
        }

        /// <summary>
        /// 选择视频封面
        /// </summary>
        async private static Task ChooseVideoCoverCommandImp(CancellationToken token)
        {
            await Task.Run(async () => {
                if (!token.IsCancellationRequested) {
                    // The file dialog must run on the UI thread, so the work is marshalled through
                    // SafeInvokeAsync from the pool thread.
                    await Application.Current.SafeInvokeAsync(() => {
                        var openFileDialog = new System.Windows.Forms.OpenFileDialog {
                            Filter = "Image files|*.png;*.jpg",
                            Multiselect = false,
                            CheckFileExists = true
                        };

                        if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                            var filename = Path.GetFileNameWithoutExtension(openFileDialog.FileName);
                            // The cover is always written as "<picked name>_temp.jpg" in
                            // App.BackGroundPictureDir. Example: "beach.png" becomes
                            // "beach_temp.jpg", so "beach.png" and "beach.jpg" write the same
                            // file.
                            var path = App.BackGroundPictureDir + "\\" + filename + "_temp.jpg";
                            MediaLib.CaptureImage(openFileDialog.FileName, 0, path);
                            Current.Value.VideoCover = path;
                        }
                    }, default(CancellationToken), DispatcherPriority.Normal);
                }
            }, token);
        }

        /// <summary>
        /// 检测项目文件是否有效
        /// </summary>
        public async Task CheckItemsValid()
        {
            // Validation runs only once at a time; the gate is set around the dialog below.
            if (!IsNotShowInvalid) {
                // Items are ordered by TrackLeft within each track, and Do calls CheckValid on
                // each as the ToArray forces the sequence, so IsValid is fresh when it is
                // filtered.
                var invalidOutputItems = Items.SelectMany(track => track.Items.OrderBy(o => o.TrackLeft.Value)).Do(item => item.CheckValid()).Where(item => !item.IsValid).ToArray();
                if (!invalidOutputItems.IsNullOrEmpty()) {
                    var errorMessages = new StringBuilder();
                    errorMessages.AppendLine($"{invalidOutputItems.Length} items invalid:");
                    invalidOutputItems.ForEach(item => errorMessages.AppendLine(item?.DescriptionBase?.Value?.DisplayName ?? ""));
                    AnotarLogger.InfoFormat(errorMessages.ToString());
                    BehaviorHelper.PopupTips.SetData("FileSourceChanged", 1);
                    // Reset before the dialog, so any entries found in ReplaceDatas afterwards
                    // come from this run.
                    ViewModelLocator.Instance.AreaOperating.ReplaceDatas = new List<ReplaceData>();
                    SourceInvalid sourceInvalid = null;
                    // If building the dialog data throws, the error is logged and sourceInvalid
                    // stays null when passed to the dialog.
                    try {
                        sourceInvalid = new SourceInvalid {
                            InvalidPaths = invalidOutputItems.Select(item => {
                                if (item?.DescriptionBase?.Value is DescriptionFileBase) {
                                    return (item?.DescriptionBase?.Value as DescriptionFileBase)?.FileInfo?.FullName;
                                }

                                return (item?.DescriptionBase?.Value as DescriptionMaterialBase)?.OriginalPath;
                            }).Where(s => s != null).ToArray(),
                            DisplayPaths = invalidOutputItems.Select(item => {
                                if (item?.DescriptionBase?.Value is DescriptionFileBase) {
                                    return new SplitPath((item?.DescriptionBase?.Value as DescriptionFileBase)?.FileInfo?.FullName) { MaterialTrackItem = item };
                                }

                                return new SplitPath((item?.DescriptionBase?.Value as DescriptionMaterialBase)?.OriginalPath) { MaterialTrackItem = item };
                            }).ToArray()
                        };
                    } catch (Exception ex) {
                        string info = "CheckItemsValid:" +ex.ToString();
                        AnotarLogger.Error(info);
                    }
                    
                    IsNotShowInvalid = true;
                    // ConfigureAwait(false) lets the code after the dialog run off the UI thread,
                    // which is why the UI work below goes through SafeInvoke.
                    await DialogHostHelper.Show(sourceInvalid).ConfigureAwait(false);
                    IsNotShowInvalid = false;
                    // Every item is checked again, this time without ordering, to pick up whatever
                    // the dialog changed.
                    invalidOutputItems = Items.SelectMany(track => track.Items).Do(item => item.CheckValid()).Where(item => !item.IsValid).ToArray();
                    await TrackItem.SelectThisCommand.Execute(invalidOutputItems);
                    // Delete is called on every track after the still-invalid items were selected,
                    // inside RunWithOutUndo so this step is not recorded for undo.
                    Application.Current.SafeInvoke(() => App.ActionManager.RunWithOutUndo(() => Items.ToArray().ForEach(track => track.Delete())), default(CancellationToken), DispatcherPriority.Normal);
                    UpdateMediaList();
                    // A replacement file is added to the source library only when its FileName
                    // matches neither an OriginalPath nor a full path already there; each one
                    // added is stamped with the current time.
                    if (ViewModelLocator.Instance.AreaOperating.ReplaceDatas.Count > 0) {
                        var filePaths = ViewModelLocator.Instance.AreaSource.File.Items.Select(o => o.OriginalPath).Union(ViewModelLocator.Instance.AreaSource.File.Items.Select(o => o.FileInfo.FullName)).ToList();
                        ViewModelLocator.Instance.AreaOperating.ReplaceDatas.ForEach(data => {
                            if (!filePaths.Contains(data.FileName)) {
                                data.descriptionFile.ImportTime = DateTime.Now;
                                ViewModelLocator.Instance.AreaSource.File.Items.AddOnDispatcher(data.descriptionFile);
                            }
                        });
                    }
                }

                // Runs whether or not any item was invalid, but not when the gate was set.
                SetTrackVIP();
            }
        }
        /// <summary>
        /// 设置视频轨道 VIP
        /// </summary>
        public void SetTrackVIP()
        {
            // Plain text tracks only; subtitle tracks are left out. The first two non-VIP tracks
            // stay free, and after them only as many are marked VIP as needed to bring the VIP
            // count to (count − 2).
            var textTrackItems = Items.OfType<TextTrack>().Where(o => !(o is SubtitleTrack));
            var notVipCount = 2;
            var vipCount = textTrackItems.Count() > notVipCount ? textTrackItems.Count() - notVipCount : 0;
            // Example: 5 text tracks with 1 already VIP give vipCount = 3 − 1 = 2; of the 4
            // non-VIP tracks the first two stay free and the next two become VIP, leaving 3 VIP
            // and 2 free. The default layout (3 tracks, 1 VIP) gives 0. IsVip is never cleared
            // here.
            vipCount = vipCount - textTrackItems.Where(o => o.IsVip).Count();
            textTrackItems.Where(o => !o.IsVip).ForEach(o => {
                if (notVipCount>0) {
                    notVipCount--;
                } else {
                    if (vipCount > 0) {
                        vipCount--;
                        o.IsVip = true;
                    }
                }
            });
        }

        /// <summary>
        /// 更新媒体列表
        /// </summary>
        public void UpdateMediaList()
        {
            // Layout runs on the UI dispatcher, while Render runs for every item on the calling
            // thread. Both work on snapshots of Items.
            Application.Current.SafeInvoke(() => {
                Items.ToArray().ForEach(track => {
                    track.Layout();
                });
            }, default(CancellationToken), DispatcherPriority.Normal);
            var msg = "Begin Rander...";
            AnotarLogger.Info(msg);
            Items.ToArray().SelectMany(track => track.Items).ToArray().ForEach(item => {
                item.Render();
            });
            msg = "End Rander.";
            AnotarLogger.Info(msg);
            // Output is set back to video plus audio after every re-render.
            MediaEditor.Out_Media_type = MediaType.VideoAudio;
        }

        /// <summary>
        /// 返回转换完成的数据
        /// </summary>
        private string GetSourceString(TrackItem clipItem, out string cv, out string ca)
        {
            // Gives the scripting lines that open a clip's file once, plus the variable names that
            // hold its video and audio. Video and frame-image items get three lines; audio items
            // get one line and a null video name. A missing file or any other item type gives null
            // for the script and both names.
            bool extractAudio = false;

            // Null for items that are not file-based; File.Exists(null) is false, so such items
            // fall through to the null result.
            string filePath = (clipItem.DescriptionBase.Value as DescriptionFileBase)?.FileInfo.FullName;
            if (File.Exists(filePath)) {
                if (clipItem is VideoItem video) {
                    var clipName = video.ClipName;
                    cv = clipName + "_v";
                    ca = clipName + "_a";
                    extractAudio = false;
                    // Example: ClipName "clip3" gives "clip3 = LibavOpen(…, False)", "clip3_v =
                    // clip3.KillAudio()" and "clip3_a = clip3.KillVideo()". The bool is
                    // interpolated as "False", and the path is passed through
                    // FileExt.GetBase64PrefixString.
                    return string.Join(Environment.NewLine,
                        $"{clipName} = LibavOpen(\"{FileExt.GetBase64PrefixString(filePath)}\", {extractAudio})",
                        $"{cv} = {clipName}.KillAudio()",
                        $"{ca} = {clipName}.KillVideo()");
                }

                if (clipItem is FrameImageItem frame) {
                    var clipName = frame.ClipName;
                    cv = clipName + "_v";
                    ca = clipName + "_a";
                    extractAudio = false;
                    return string.Join(Environment.NewLine,
                        $"{clipName} = LibavOpen(\"{FileExt.GetBase64PrefixString(filePath)}\", {extractAudio})",
                        $"{cv} = {clipName}.KillAudio()",
                        $"{ca} = {clipName}.KillVideo()");
                }

                if (clipItem is AudioItem audio) {
                    var clipName = audio.ClipName;
                    cv = null;
                    ca = clipName + "_a";
                    return $"{ca} = LibavOpenA(\"{FileExt.GetBase64PrefixString(filePath)}\")";
                }
            }

            cv = null;
            ca = null;
            return null;
        }

        public TimeLine ToTimeLine(Size size, bool isOutput)
        {
            var timeLine = new TimeLine();
            // Both the audio index and DuplicateClips are static, so they are reset before any
            // track builds its part of the timeline.
            AudioTrack.ScriptAudioIndex = 0;
            DuplicateClips.Clear();

            // OrderBy is stable, so non-audio tracks keep their order and come first, then audio
            // tracks in their own order.
            var tracksOrdered = Items.OrderBy(track => track is AudioTrack ? 1 : 0).ToArray();
            // Finds file paths used by more than one file-based item, compared without case, and
            // keeps one script per path in DuplicateClips.
            var duplications = tracksOrdered.SelectMany(track => track.Items).Where(item => item.DescriptionBase.Value is DescriptionFileBase)
                .GroupBy(item => ((item.DescriptionBase.Value as DescriptionFileBase)?.FileInfo.FullName), StringComparer.OrdinalIgnoreCase)
                .Where(group => group != null && group.Count() > 1)
                .Select(group => {
                    // VideoItemFirstCompare ranks video items higher, so OrderByDescending puts
                    // them first, and ThenBy picks the earliest AbsoluteLeft. Example: a file used
                    // by an AudioItem at 0 and a VideoItem at 5 is opened through the VideoItem,
                    // which gives both video and audio names.
                    var item = group.OrderByDescending(candidate => candidate, new VideoItemFirstCompare()).ThenBy(o => o.AbsoluteLeft).First();
                    var source = GetSourceString(item, out string cv, out string ca);
                    // A path whose chosen item yields no script, such as a missing file, is
                    // dropped.
                    return !string.IsNullOrWhiteSpace(source) ? Tuple.Create(group.Key, source, cv, ca) : null;
                }).Where(tuple => tuple != null).Select(tuple => new KeyValuePair<string, Tuple<string, string, string>>(tuple.Item1, Tuple.Create(tuple.Item2, tuple.Item3, tuple.Item4))).ToArray();
            if (!duplications.IsNullOrEmpty()) {
                DuplicateClips.AddRange(duplications);
            }

            tracksOrdered.ForEach(track => {
                // Each track gets the timeline built so far and returns the extended one, so track
                // order decides the order of its contents.
                timeLine = track?.ToTimeLine(size, timeLine, track.IsMuted, isOutput);
            });

            // Text tracks get a final pass over the complete timeline after all tracks have added
            // to it.
            timeLine = TextTrack.ToSetTimeLine(timeLine, isOutput);

            return timeLine;
        }

        public TimeLine ToPreviewTimeLine()
        {
            return ToTimeLine(TrackBasedObject.FrameSize.Value, false);
        }

        public TimeLine ToExportTimeLine()
        {
            // Export alone records the usage data from UpdateBehavior and uses the export frame
            // size; preview uses the editor's current frame size.
            UpdateBehavior();
            return ToTimeLine(ExportSettings.Instance.FrameSize, true);
        }

        /// <summary>
        /// 预览
        /// </summary>
        public ConvertTask Preview()
        {
            // An empty project gives null without touching the player.
            if (IsEmpty.Value) {
                return null;
            }

            var task = MediaEditor?.Out_Convert_task;
            if (task != null && !IsEmpty.Value) {
                TrackItem.ItemRenderingSize.Value = TrackBasedObject.FrameSize.Value;
                // Sizes are rounded up to whole pixels; for example a width of 853.33 gives 854.
                task.out_reso_w = Convert.ToInt32(Math.Ceiling(TrackBasedObject.FrameSize.Value.Width));
                task.out_reso_h = Convert.ToInt32(Math.Ceiling(TrackBasedObject.FrameSize.Value.Height));
                task.out_framerate = Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                // Preview audio always uses a 44100 Hz sample rate, whatever the export settings
                // say.
                task.out_samplerate = 44100;
                MediaEditor.Init_Source(true);
                // Lowered by one on each preview, never below 0.
                PlayerServer.SinglePreviewMark = Math.Max(0, PlayerServer.SinglePreviewMark - 1);
                {
                    var msg = "ToPreviewTimeLine...";
                    AnotarLogger.Info(msg);
                    var timeLine = ToPreviewTimeLine();
                    msg = "Track preview LoadTimeLine";
                    AnotarLogger.Info(msg);

                    TimelineBuilder.LoadTimeLine(timeLine);
                    msg = "Track preview LoadedTimeLine";
                    AnotarLogger.Info(msg);
                }
            }
            return task;
        }

        //清除时间线
        public void MakeTimeLineEmpty()
        {
            var msg = "MakeTimeLineEmpty LoadTimeLine";
            AnotarLogger.Info(msg);
            // Loading a new, empty TimeLine clears what the preview shows.
            TimelineBuilder.LoadTimeLine(new TimeLine());
        }

        /// <summary>
        /// The rendered output, which the player shows in Target mode.
        /// </summary>
        public ConvertTask GetTargetResourceFileModel()
        {
            return MediaEditor.Out_Convert_task;
        }

        private void UpdateBehavior()
        {
            var tracksOrdered = Items.OrderBy(track => track is AudioTrack ? 1 : 0).ToArray();
            // Only tracks that hold items are counted, per type.
            var imageCount = tracksOrdered.Where(track => track is ImageTrack && track.Items.Count > 0).Count();
            var textCount = tracksOrdered.Where(track => track is TextTrack && track.Items.Count > 0).Count();
            var overlayCount = tracksOrdered.Where(track => track is OverlayTrack && track.Items.Count > 0).Count();
            var audioCount = tracksOrdered.Where(track => track is AudioTrack && track.Items.Count > 0).Count();
            var filterCount = tracksOrdered.Where(track => track is FilterTrack && track.Items.Count > 0).Count();

            // A "FullTrack" event is sent only when exactly two tracks of a type are in use; a
            // type with more than two in use is not reported.
            if (imageCount == 2) { BehaviorHelper.TrackItem.SetData("FullTrack", "image_track"); }

            if (textCount == 2) { BehaviorHelper.TrackItem.SetData("FullTrack", "text_track"); }

            if (overlayCount == 2) { BehaviorHelper.TrackItem.SetData("FullTrack", "overlay_track"); }

            if (audioCount == 2) { BehaviorHelper.TrackItem.SetData("FullTrack", "audio_track"); }

            if (filterCount == 2) { BehaviorHelper.TrackItem.SetData("FullTrack", "filter_track"); }
        }

        public static string GetPluginScript()
        {
            return "";
        }
        #endregion

        /// <summary>
        /// A new project gets a fixed track layout, with overlay tracks only when App.SupportGL is
        /// set. An existing project only gets a RecordingTrack, SubtitleTrack or AssTrack that it
        /// lacks. Change notifications are held back until the end.
        /// </summary>
        public void BuildDefaultData()
        {
            var items = Items;
            if (items != null) {
                using (items.SuppressChangeNotifications()) {
                    if (items.IsEmpty) {
                        if (App.SupportGL) {
                            // Top-down order: video, filters, overlays, images, ASS, subtitle,
                            // three text tracks of which the third is VIP, two audio tracks, then
                            // recording.
                            items.AddRange(new ITrack[] {
                                 new VideoTrack().DisposeWith(Disposer),
                                 new FilterTrack().DisposeWith(Disposer),
                                 new FilterTrack().DisposeWith(Disposer),
                                 new OverlayTrack().DisposeWith(Disposer),
                                 new OverlayTrack().DisposeWith(Disposer),
                                 new ImageTrack().DisposeWith(Disposer),
                                 new ImageTrack().DisposeWith(Disposer),
                                 new AssTrack().DisposeWith(Disposer),
                                 new SubtitleTrack().DisposeWith(Disposer),
                                 new TextTrack().DisposeWith(Disposer),
                                 new TextTrack().DisposeWith(Disposer),
                                 new TextTrack(){IsVip = true}.DisposeWith(Disposer),
                                 new AudioTrack().DisposeWith(Disposer),
                                 new AudioTrack().DisposeWith(Disposer),
                                 new RecordingTrack().DisposeWith(Disposer),
                             }.Do((track) => {
                                 track.InitObservers();
                                 track.InitObserversOnContainer();
                             }));
                        } else {
                            items.AddRange(new ITrack[] {
                                 new VideoTrack().DisposeWith(Disposer),
                                 new FilterTrack().DisposeWith(Disposer),
                                 new FilterTrack().DisposeWith(Disposer),
                                 new ImageTrack().DisposeWith(Disposer),
                                 new ImageTrack().DisposeWith(Disposer),
                                 new AssTrack().DisposeWith(Disposer),
                                 new SubtitleTrack().DisposeWith(Disposer),
                                 new TextTrack().DisposeWith(Disposer),
                                 new TextTrack().DisposeWith(Disposer),
                                 new TextTrack(){IsVip = true}.DisposeWith(Disposer),
                                 new AudioTrack().DisposeWith(Disposer),
                                 new AudioTrack().DisposeWith(Disposer),
                                 new RecordingTrack().DisposeWith(Disposer),
                             }.Do((track) => {
                                 track.InitObservers();
                                 track.InitObserversOnContainer();
                             }));
                        }
                    } else {
                        var list = new List<ITrack>();
                        if (!items.Any(o => o is RecordingTrack)) {
                            list.Add(new RecordingTrack().DisposeWith(Disposer));
                        }

                        // With more than 6 tracks, the subtitle track is inserted at 7 and a
                        // missing AssTrack is then also inserted at 7, pushing the subtitle to 8.
                        // This matches the GL default layout where ASS sits at 7 and subtitle at
                        // 8. Smaller projects get them at the end, after any new recording track.
                        if (!items.Any(o => o is SubtitleTrack)) {
                            if (items.Count > 6) {
                                var track = new SubtitleTrack().DisposeWith(Disposer);
                                track.InitObservers();
                                track.InitObserversOnContainer();
                                items.Insert(7, track);
                            } else {
                                list.Add(new SubtitleTrack().DisposeWith(Disposer));
                            }
                        }

                        if (!items.Any(o => o is AssTrack)) {
                            if (items.Count > 6) {
                                var track = new AssTrack().DisposeWith(Disposer);
                                track.InitObservers();
                                track.InitObserversOnContainer();
                                items.Insert(7, track);
                            } else {
                                list.Add(new AssTrack().DisposeWith(Disposer));
                            }
                        }

                        if (list.Count > 0) {
                            items.AddRange(list.Do((track) => {
                                track.InitObservers();
                                track.InitObserversOnContainer();
                            }));
                        }
                    }
                }
            }

            //默认使用传入的字幕路径
            SubtitleSource.Instance.SetSubtitlePath();
        }

        public OutputMedia RemoveInvalidItem(OutputMedia output)
        {
            // Returns the argument as it is; this instance is not consulted.
            return output;
        }

        public void RefreshList()
        {
            // Rebuilds Items on the UI dispatcher as the video mirror followed by the other
            // tracks. The sync subscription in the constructor then fires on the rebuilt list and
            // produces the same split again.
            Application.Current.SafeInvoke(() => {
                using (Items.SuppressChangeNotifications()) {
                    Items.Clear();
                    Items.AddRange(ItemsVideo.Concat(ItemsOther));
                }
            }, default(CancellationToken), DispatcherPriority.Normal);
        }

        public void Report()
        {
            // Any exception anywhere in gathering or uploading is logged as a warning, and the
            // rest of the report is skipped.
            try {
                // Flattens items as Contains does, but leaves out null transition items and
                // includes a transition's LeftTransitionItem unless it IsHalf.
                var items = Items.SelectMany(track => track.Items).SelectMany(item => {
                    var list = new List<TrackItem>(new[] { item });
                    if (item is ITrack trackItem) {
                        list.AddRange(trackItem.Items);
                    }

                    if (item is ITransition transtion) {
                        if (transtion.TransitionItem != null) {
                            list.Add(transtion.TransitionItem);
                        }

                        if (transtion.LeftTransitionItem != null && !transtion.LeftTransitionItem.IsHalf) {
                            list.Add(transtion.LeftTransitionItem);
                        }
                    }

                    return list;
                }).ToArray();

                // Only tracks with items are numbered, so the N in "track_N" counts non-empty
                // tracks. Example: items on the tracks at positions 0 and 3 give track_0 and
                // track_1.
                var trackDic = Items.Where(track => {
                                        if (track == null) {
                                            return false;
                                        }

                                        return track.Items?.Count > 0;
                                    })
                                    .Select((track, index) => new { key = $"track_{index}", value = (object) new[] {
                                        new { key = "type", value = (object) track.GetType().Name.ToLowercaseUnderscore()},
                                        new { key = "ItemsCount", value  = (object) track.Items.Count},
                                        new { key = "IsMuted", value  = (object) track.IsMuted},
                                    }.ToDictionary(pair => pair.key.ToLowercaseUnderscore(), pair => pair.value)
                                    })
                                    .StartWith(new[] {
                                        new { key = "items_count", value = (object) items.Length},
                                        new { key = "Duration", value = (object) Duration.Value},
                                        new { key = "Profile", value = (object) ExportSettings.Instance.Format.Profile?.ToString()},
                                        new { key = "VideoEncoder", value = (object) ExportSettings.Instance.Format.VideoEncoder},
                                        new { key = "FrameSize", value = (object) ExportSettings.Instance.FrameSize},
                                        new { key = "FrameRate", value = (object) ExportSettings.Instance.FrameRate},
                                        new { key = "VideoBitRate", value = (object) ExportSettings.Instance.Format.VideoBitRate},
                                        new { key = "AudioEncoder", value = (object) ExportSettings.Instance.Format.AudioEncoder},
                                        new { key = "ChannelLayout", value = (object) ExportSettings.Instance.ChannelLayout},
                                        new { key = "SampleRate", value = (object) ExportSettings.Instance.SampleRate},
                                        new { key = "AudioBitRate", value = (object) ExportSettings.Instance.Format.AudioBitRate},
                                    })
                                    .ToDictionary(pair => (object) pair.key.ToLowercaseUnderscore(), pair => pair.value);
                // behaviorData maps a category to names, each sent in its own upload call;
                // behaviorDataNo holds whole dictionaries sent in one call each.
                var behaviorData = new Dictionary<string, string[]>();

                var behaviorDataNo = new List<Dictionary<object, object>> { };

                if (items.Any(item => item is FilterItem)) {
                    var filterItems = items.OfType<FilterItem>().Select(item => item.DescriptionBase?.Value?.GetBehaviorName()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                    behaviorData.Add("filters", filterItems);
                }

                if (items.Any(item => item is OverlayItem)) {
                    var overlayItems = items.OfType<OverlayItem>().Select(item => item.DescriptionBase?.Value?.GetBehaviorName()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                    behaviorData.Add("overlays", overlayItems);
                }

                if (items.Any(item => item is TransitionItem)) {
                    var transitionItems = items.OfType<TransitionItem>().Select(item => item.DescriptionBase?.Value?.GetBehaviorName()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                    behaviorData.Add("transitions", transitionItems);
                    var centerCount = 0;
                    var leftCount = 0;
                    var rigthCount = 0;
                    // Both hosts count as centre, only Host counts as right, and only LeftHost
                    // counts as left. A transition with neither host is not counted, and a count
                    // of zero is not sent.
                    items.OfType<TransitionItem>().ForEach(tran => {
                        if (tran.Host != null && tran.LeftHost != null) {
                            centerCount++;
                        } else if (tran.Host != null) {
                            rigthCount++;
                        } else if (tran.LeftHost != null) {
                            leftCount++;
                        }
                    });
                    if (centerCount > 0) { behaviorData.Add("transitionCenters", new[] { centerCount.ToString() }); }

                    if (leftCount > 0) { behaviorData.Add("transitionLefts", new[] { leftCount.ToString() }); }

                    if (rigthCount > 0) { behaviorData.Add("transitionRights", new[] { rigthCount.ToString() }); }
                }

                if (items.Any(item => item is TextItem || item is VideoTextItem)) {
                    var textList = new List<TextItem>();
                    // Subtitle items are excluded here; a VideoTextItem contributes its
                    // TempTextItem.
                    textList.AddRange(items.Where(o => o is TextItem && !(o is SubtitleItem)).OfType<TextItem>());
                    textList.AddRange(items.OfType<VideoTextItem>().Select(o => o.TempTextItem));
                    var textItems = textList.Select(item => item.DescriptionBase?.Value?.GetBehaviorName()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                    if (textItems.Count() > 0) {
                        behaviorData.Add("texts", textItems);
                    }

                    var newLine = new Regex("\\r\\n");
                    var dic = new Dictionary<object, object>();

                    int textCount = 0;
                    var subtileName = "";
                    var newLinesCount = 0;
                    items.OfType<SubtitleItem>().Select(item => item.DescriptionBase?.Value).Where(text => text != null)
                        .ForEach(text => {
                            textCount++;
                            if (text.GetBehaviorName().Contains("custom")) subtileName = "";
                            else subtileName = text.GetBehaviorName();

                            // Lone "\n" breaks are turned into "\r\n" before counting, so mixed
                            // endings count the same. Example: "a\nb\r\nc" counts 2. Only the
                            // first SegmentText of each subtitle is read.
                            var firstSegmentText = Regex.Replace(((DescriptionText)text).Items.OfType<SegmentText>().FirstOrDefault().Text.Value, "(?<!\r)\n", "\r\n");
                            var lineBreakCount = newLine.Matches(firstSegmentText).Count;
                            if (lineBreakCount > 0) {
                                newLinesCount = newLinesCount + lineBreakCount;
                            }
                        });
                    if (!string.IsNullOrEmpty(subtileName)) {
                        dic.Add("texts", subtileName);
                        dic.Add("textstyle_count", textCount.ToString());
                    }
                    if (newLinesCount > 0) dic.Add("newlines", newLinesCount.ToString());

                    if (dic.Count() > 0) {
                        behaviorDataNo.Add(dic);
                    }
                }

                if (items.Any(item => (item as FrameImageItem)?.DescriptionBase?.Value is DescriptionDlc)) {
                    var dlcItems = items.OfType<FrameImageItem>().Where(item => item.DescriptionBase?.Value is DescriptionDlc)
                                        .Select(item => item.DescriptionBase?.Value?.GetBehaviorName()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                    behaviorData.Add("dlcs", dlcItems);
                }

                if (items.Any(item => (item as AudioItem)?.DescriptionBase?.Value is DescriptionMusic)) {
                    var musicItems = items.OfType<AudioItem>().Where(item => item.DescriptionBase?.Value is DescriptionMusic)
                                        .Select(item => item.DescriptionBase?.Value?.GetBehaviorName()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                    behaviorData.Add("musics", musicItems);
                }

                if (items.Any(item => (item as VideoItem)?.DescriptionBase?.Value is DescriptionFile)) {
                    var dlcItems = items.OfType<VideoItem>().Where(item => item.DescriptionBase?.Value is DescriptionFile && (item.DescriptionBase?.Value as DescriptionFile).IsDlc)
                                        .Select(item => item.DescriptionBase?.Value?.GetBehaviorName()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                    // Kept under its own key because the dictionary cannot hold "dlcs" twice; the
                    // upload loop renames it back to "dlcs".
                    behaviorData.Add("dlcs1", dlcItems);
                }

                if (items.Any(item => (item as MediaExtensionItem)?.DescriptionBase?.Value is DescriptionImage)) {
                    var imageItems = items.OfType<MediaExtensionItem>().Where(item => item.DescriptionBase?.Value is DescriptionImage)
                                        .Select(item => item.DescriptionBase?.Value?.GetBehaviorName()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                    behaviorData.Add("backgroudimage", imageItems);
                }

                // The JSON is built only for the log, and a failure while logging it is ignored.
                var format = new { behaviorData = new[] { trackDic } }.ToJson();
                try {
                    var msg = "Export Info:" + Environment.NewLine + format;
                    AnotarLogger.Info(msg);
                } catch {
                }

                BehaviorHelper.UploadBehavior(trackDic);
                behaviorData.ForEach(o => {
                    var behaviorKey = o.Key == "dlcs1" ? "dlcs" : o.Key == "backgroudimage1" ? "backgroudimage" : o.Key;
                    o.Value.ForEach(m => {
                        BehaviorHelper.UploadBehavior(behaviorKey, m);
                    });
                });

                behaviorDataNo.ForEach(o => {
                    BehaviorHelper.UploadBehavior(o);
                });
            } catch (Exception ex) {
                var msg = "Report.SubmitUserBehaviorData";
                AnotarLogger.Warn(msg, ex);
            }
        }

        private void clearItems()
        {
            // Calls Delete on every track without recording undo steps.
            App.ActionManager.RunWithOutUndo(() => Items.ToArray().ForEach(track => track.Delete()));
        }

        /// <summary>
        /// Returns 1 when x is a VideoItem and y is not, -1 when y is a VideoItem and x is not, and 0 otherwise.
        /// </summary>
        private class VideoItemFirstCompare : IComparer<TrackItem>
        {
            /// <summary>
            /// Sorts video items apart from all others and nothing more; with OrderByDescending in
            /// ToTimeLine it puts video items first, and ThenBy breaks ties.
            /// </summary>
            public int Compare(TrackItem x, TrackItem y)
            {
                if ((x is VideoItem) == (y is VideoItem)) {
                    return 0;
                }
                return x is VideoItem ? 1 : -1;
            }
        }
    }
}
