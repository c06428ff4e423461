/*
 * Handles export, subtitle export, paste and replacement of missing source material for the
 * operating view model. Both export paths first check the cancellation token and that the current
 * output media is non-empty with a convert task. They then run on the application dispatcher,
 * clear the designer source, close the flyout and pass the work to ExportSettings with a callback
 * that stores its result in InitSourceCRC. Paste and a confirmed material replacement both end by
 * sending a null InitSourceParam under the "InitSource" contract on the ReactiveUI message bus.
 * The position helpers test whether a clip strictly spans a timeline position.
 */
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Popup;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Profiles;
using static Zenvitor.VideoEditor.Services.PlayerService;
using Zenvitor.VideoEditor.View;
using log4net;
using Microsoft.Win32;
using ReactiveUI;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal partial class OperatingViewModel : ReactiveObjectEx, IViewFor<PlayerServer>, IActivatable
    {
        /// <summary>
        /// One static logger is shared by every instance; PasteAsync uses it.
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(OperatingViewModel));

        /// <summary>
        /// Export entry point: returns without doing anything if the token is already cancelled,
        /// native support is missing or there is nothing to export.
        /// </summary>
        private async Task ExportAsync(object o, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // When App.CheckNative is false, the user gets the native-support tip instead of an
            // export.
            if (!App.CheckNative)
            {
                CommonNaviveTip();
                return;
            }

            // A null Current value makes the left side null, and null == false is false, so a
            // missing media object, an empty one or one with no convert task all skip the export.
            if (OutputMedia.Current.Value?.IsEmpty.Value == false && OutputMedia.Current.Value?.MediaEditor.Out_Convert_task != null)
            {
                // Runs the export through the application dispatcher at Normal priority, passing
                // the token on to SafeInvokeAsync.
                await Application.Current.SafeInvokeAsync(() => ExcuteExportAsync(o), token, DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Clears the designer source and closes the flyout before exporting; any exception from
        /// that UI cleanup is swallowed so the export still starts.
        /// </summary>
        private async Task ExcuteExportAsync(object o)
        {
            try
            {
                ViewModelLocator.Instance.WindowMain.DesignerSource.Value = null;
                FlyoutContainer.Instance.IsOpen = false;
            }
            catch { }

            // FormatType.None selects the normal export; the callback writes the value
            // ExportSettings reports into InitSourceCRC.
            await ExportSettings.Instance.ExcuteExport(o, (s) => this.InitSourceCRC = s, FormatType.None);
        }

        /// <summary>
        /// Subtitle export uses the same token and media checks as ExportAsync, but has no
        /// App.CheckNative gate.
        /// </summary>
        private async Task ExportSubtitleAsync(object o, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (OutputMedia.Current.Value?.IsEmpty.Value == false && OutputMedia.Current.Value?.MediaEditor.Out_Convert_task != null)
            {
                await Application.Current.SafeInvokeAsync(async () =>
                {
                    try
                    {
                        ViewModelLocator.Instance.WindowMain.DesignerSource.Value = null;
                        FlyoutContainer.Instance.IsOpen = false;
                    }
                    catch { }

                    // Records the "export_in_edit_page_click" usage flag as "1" before the
                    // subtitle export starts.
                    BehaviorHelper.FunctionUsing.SetData("export_in_edit_page_click", "1");
                    // Same handoff as the normal export, except that FormatType.Subtitle is
                    // passed.
                    await ExportSettings.Instance.ExcuteExport(o, (s) => this.InitSourceCRC = s, FormatType.Subtitle);
                }, token, DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Pastes on every track in the current output media that holds copied content, then asks
        /// listeners to reinitialize the source.
        /// </summary>
        private static async Task PasteAsync()
        {
            // The whole paste loop runs inside RunAsTransition; tracks whose CopyString is null or
            // empty are skipped.
            CommonExtension.RunAsTransition(() =>
            {
                OutputMedia.Current.Value.Items.ForEach(track =>
                {
                    if (!string.IsNullOrEmpty(track.CopyString))
                    {
                        track.Paste();
                    }
                });
            });

            // Yielding lets the caller resume before the debug log and the InitSource message run
            // as a continuation.
            await Task.Yield();

            _log.Debug("Operating PasteCommand sendMessage play.");

            // Sends a null parameter on the "InitSource" contract so subscribers rebuild from the
            // pasted timeline.
            ReactiveUI.MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
        }

        /// <summary>
        /// Delegates the split check entirely to the track.
        /// </summary>
        private static bool CanSplitAt(ITrack track, double pos)
        {
            return track.CanSplit(pos);
        }

        /// <summary>
        /// The bounds are strict: for TrackLeft 10 and TrackWidth 5, only positions between 10 and
        /// 15 match, and 10 and 15 themselves do not. A file name that contains "flv" anywhere, in
        /// any case, never matches.
        /// </summary>
        private static bool IsVideoItemAtPosition(VideoItem item, double pos)
        {
            return item.TrackLeft.Value < pos && item.TrackLeft.Value + item.TrackWidth.Value > pos && !item.FileName.ToLower().Contains("flv");
        }

        /// <summary>
        /// Same strict span and "flv" name test as IsVideoItemAtPosition, applied to frame image
        /// items.
        /// </summary>
        private static bool IsImageItemAtPosition(FrameImageItem item, double pos)
        {
            return item.TrackLeft.Value < pos && item.TrackLeft.Value + item.TrackWidth.Value > pos && !item.FileName.ToLower().Contains("flv");
        }

        /// <summary>
        /// Only Item1 of the tuple is used as the position; the bool is ignored, and audio items
        /// get no "flv" exclusion.
        /// </summary>
        private static bool IsAudioItemAtPosition(AudioItem item, Tuple<double, bool> pos)
        {
            return item.TrackLeft.Value < pos.Item1 && item.TrackLeft.Value + item.TrackWidth.Value > pos.Item1;
        }

        /// <summary>
        /// Lets the user choose a new file for the invalid source in
        /// SourceInvalid.Instance.DisplayPath, then rewrites every clip that used that source.
        /// Nothing happens when DisplayPath is null.
        /// </summary>
        public void ReplaceMaterial(CancellationToken token)
        {
            if (SourceInvalid.Instance.DisplayPath != null)
            {
                try
                {
                    // Disables further replacement while this runs; every exit path below,
                    // including the catch, sets it back to true.
                    SourceInvalid.Instance.CanReplaceMaterial = false;
                    var currentSplitPath = SourceInvalid.Instance.DisplayPath;
                    // The extension is upper-cased, for example ".MP4", and then matched by
                    // substring Contains against the association lists.
                    var extension = Path.GetExtension(currentSplitPath.Filename).ToUpper();

                    var fileDialog = new OpenFileDialog { Multiselect = false, CheckFileExists = true };
                    var filter = "";
                    var type = "";
                    // Video is checked first, then audio, then image, so the first list containing
                    // the extension decides the filter and the type.
                    if (FileAssociation.VideoFiles.Contains(extension))
                    {
                        // The whole video list string is appended after "(file)|*" to form a
                        // single-entry dialog filter.
                        filter = $"(file)|*{FileAssociation.VideoFiles}";
                        type = "Video";
                    }
                    else if (FileAssociation.AudioFiles.Contains(extension))
                    {
                        filter = $"(file)|*{FileAssociation.AudioFiles}";
                        type = "Audio";
                    }
                    else if (FileAssociation.ImageFiles.Contains(extension))
                    {
                        filter = $"(file)|*{FileAssociation.ImageFiles}";
                        type = "Image";
                    }
                    // An extension found in none of the lists re-enables replacement and returns
                    // without showing a dialog.
                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        SourceInvalid.Instance.CanReplaceMaterial = true;
                        return;
                    }

                    fileDialog.Filter = filter;

                    // ShowDialog returns a nullable bool; cancelling or closing the dialog skips
                    // straight to re-enabling replacement.
                    if (fileDialog.ShowDialog() == true)
                    {
                        var fname = fileDialog.FileName;
                        var info = new FileInfo(fname);

                        ConvertTask taskInfo;
                        // If the chosen file fails the import check, replacement is re-enabled and
                        // nothing is changed.
                        if (SourceFile.CheckSourceCanImport(info, out taskInfo, token, null) == false)
                        {
                            SourceInvalid.Instance.CanReplaceMaterial = true;
                            return;
                        }

                        DescriptionFile descriptionFile;
                        // The ConvertTask produced by the import check is preferred; without one,
                        // the descriptor is built from the file path alone.
                        if (taskInfo != null)
                        {
                            descriptionFile = new DescriptionFile(taskInfo);
                        }
                        else
                        {
                            descriptionFile = new DescriptionFile(fname);
                        }

                        // Original path and display name come from the FileInfo, so the descriptor
                        // shows the chosen file's full path and bare name.
                        descriptionFile.OriginalPath = info.FullName;
                        descriptionFile.DisplayName = info.Name;
                        // ReplaceDatas keeps at most one entry per file name: an earlier entry for
                        // the same file is removed and the new one is appended.
                        var item = this.ReplaceDatas.FirstOrDefault(o => o.FileName == fname);
                        if (item != null)
                        {
                            this.ReplaceDatas.Remove(item);
                        }

                        var reData = new ReplaceData { FileName = fname, descriptionFile = descriptionFile };
                        this.ReplaceDatas.Add(reData);

                        // Every display path with the same Filename as the invalid one is updated,
                        // so all clips of that missing source move to the new file. ToList takes a
                        // snapshot before the loop.
                        var matchingPaths = SourceInvalid.Instance.DisplayPaths.Where(o => o.Filename == currentSplitPath.Filename).ToList();
                        matchingPaths.ForEach(splitPath =>
                        {
                            TrackItem replacementItem = null;
                            // clipType starts as the type found from the extension and is changed
                            // only by the cross-track case below.
                            var clipType = type;

                            //跨轨道问题，如果是video或image轨道跨到Audio轨道，则按普通Audio轨道实例化
                            if ((type == "Video") && splitPath.MaterialTrackItem is AudioItem)
                            {
                                // Switching to "Audio" sends this clip through the audio branch of
                                // the switch.
                                clipType = "Audio";
                                replacementItem = TrackItem.CreateTrackItemDirect(TrackType.Audio, descriptionFile);
                            }
                            else
                            {
                                // Otherwise the new item is created for the type of the track that
                                // already holds the clip.
                                replacementItem = TrackItem.CreateTrackItemDirect(splitPath.MaterialTrackItem.GetTrack().Type, descriptionFile);
                            }

                            // There is no default case, so a clip type other than these three
                            // leaves the path untouched.
                            switch (clipType)
                            {
                                case "Video":
                                    // Properties are copied only when the new item is a
                                    // VideoTrackBaseItem or DesignableMediaItem; the refresh and
                                    // SetInfo after the block run in either case.
                                    if (replacementItem is VideoTrackBaseItem || replacementItem is DesignableMediaItem)
                                    {
                                        //直接替换素材
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).DescriptionBase.Value = (replacementItem as MediaExtensionItem).DescriptionBase.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).OriginalDescriptionFile = (replacementItem as MediaExtensionItem).DescriptionBase.Value;

                                        //参数替换
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).MaskSetting.Width.Value = (replacementItem as MediaExtensionItem).MaskSetting.Width.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).MaskSetting.Height.Value = (replacementItem as MediaExtensionItem).MaskSetting.Height.Value;

                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Crop.Width.Value = (replacementItem as MediaExtensionItem).Crop.Width.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Crop.Height.Value = (replacementItem as MediaExtensionItem).Crop.Height.Value;

                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Width.Value = (replacementItem as MediaExtensionItem).Width.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Height.Value = (replacementItem as MediaExtensionItem).Height.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Top.Value = (replacementItem as MediaExtensionItem).Top.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Left.Value = (replacementItem as MediaExtensionItem).Left.Value;

                                        // The width becomes the smaller of the old and new widths,
                                        // so a replacement never lengthens the clip: with old 300
                                        // and new 200 the width is 200, and with new 400 it stays
                                        // 300. The inner clip then restarts at 0, takes the new
                                        // source's duration and plays at speed 1.
                                        var newTrackWidth = (replacementItem as MediaExtensionItem).TrackWidth.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).TrackWidth.Value = (newTrackWidth >= (splitPath.MaterialTrackItem as MediaExtensionItem).TrackWidth.Value) ? (splitPath.MaterialTrackItem as MediaExtensionItem).TrackWidth.Value : newTrackWidth;

                                        (splitPath.MaterialTrackItem as MediaExtensionItem).innerClipTime.Start_time = 0;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).innerClipTime.Clip_duration = (((splitPath.MaterialTrackItem as MediaExtensionItem).OriginalDescriptionFile as DescriptionFileBase).Task).duration;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Speed.Value = 1;
                                    }
                                    // Raises change notifications for the thumbnail and the text,
                                    // points the path at the new file and marks it changed.
                                    splitPath.MaterialTrackItem.RaisePropertyChanged("Thumbnail");
                                    splitPath.MaterialTrackItem.RaisePropertyChanged("Text");
                                    splitPath.SetInfo(fname);
                                    splitPath.IsChanged = true;
                                    break;

                                // Copies the same description, mask, size, position, width and
                                // crop values as the video case, but does not reset clip time,
                                // duration or speed.
                                case "Image":
                                    if (replacementItem is VideoTrackBaseItem || replacementItem is DesignableMediaItem)
                                    {
                                        //直接替换素材
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).DescriptionBase.Value = (replacementItem as MediaExtensionItem).DescriptionBase.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).OriginalDescriptionFile = (replacementItem as MediaExtensionItem).DescriptionBase.Value;

                                        //参数替换
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).MaskSetting.Width.Value = (replacementItem as MediaExtensionItem).MaskSetting.Width.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).MaskSetting.Height.Value = (replacementItem as MediaExtensionItem).MaskSetting.Height.Value;

                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Width.Value = (replacementItem as MediaExtensionItem).Width.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Height.Value = (replacementItem as MediaExtensionItem).Height.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Top.Value = (replacementItem as MediaExtensionItem).Top.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Left.Value = (replacementItem as MediaExtensionItem).Left.Value;

                                        (splitPath.MaterialTrackItem as MediaExtensionItem).TrackWidth.Value = ((replacementItem as MediaExtensionItem).TrackWidth.Value >= (splitPath.MaterialTrackItem as MediaExtensionItem).TrackWidth.Value) ? (splitPath.MaterialTrackItem as MediaExtensionItem).TrackWidth.Value : (replacementItem as MediaExtensionItem).TrackWidth.Value;

                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Crop.Width.Value = (replacementItem as MediaExtensionItem).Crop.Width.Value;
                                        (splitPath.MaterialTrackItem as MediaExtensionItem).Crop.Height.Value = (replacementItem as MediaExtensionItem).Crop.Height.Value;
                                    }
                                    splitPath.MaterialTrackItem.RaisePropertyChanged("Thumbnail");
                                    splitPath.MaterialTrackItem.RaisePropertyChanged("Text");
                                    splitPath.SetInfo(fname);

                                    splitPath.IsChanged = true;
                                    break;

                                // Assumes the clip is an AudioItem; only the description and the
                                // width are copied from the replacement.
                                case "Audio":
                                    var audioItem = (splitPath.MaterialTrackItem as AudioItem);
                                    audioItem.DescriptionBase.Value = replacementItem.DescriptionBase.Value;
                                    // Uses a strict > where the video case uses >=; with equal
                                    // widths both give the same value, so the result is still the
                                    // smaller width.
                                    audioItem.TrackWidth.Value = (replacementItem.TrackWidth.Value > audioItem.TrackWidth.Value) ? audioItem.TrackWidth.Value : replacementItem.TrackWidth.Value;

                                    // Start time is reset to 0 and speed to 1, but the clip
                                    // duration is not set here, unlike the video case.
                                    audioItem.innerClipTime.Start_time = 0;
                                    audioItem.Speed.Value = 1;

                                    audioItem.RaisePropertyChanged("Thumbnail");
                                    audioItem.RaisePropertyChanged("Text");
                                    splitPath.SetInfo(fname);

                                    splitPath.IsChanged = true;
                                    break;
                            }
                        });

                        // One InitSource broadcast follows all path updates, and it is sent only
                        // when the dialog was confirmed.
                        ReactiveUI.MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
                    }

                    SourceInvalid.Instance.CanReplaceMaterial = true;
                }
                catch (Exception ex)
                {
                    // Any exception re-enables replacement and is logged; paths already updated
                    // before the failure keep their changes.
                    SourceInvalid.Instance.CanReplaceMaterial = true;
                    AnotarLogger.Error("ReplaceMaterial! " + ex.ToString());
                }
            }
        }
    }
}
