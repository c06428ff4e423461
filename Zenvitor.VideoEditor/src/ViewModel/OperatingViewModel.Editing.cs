/*
 * Editing logic of the operating view model. It decides which features show for the current
 * language and purchase flags, and turns track-panel mouse gestures into click, drag and
 * context-menu actions. SetEditingTask makes a chosen track item the EditingItem and has the
 * preview player load a matching source. InternalInitSourceCommandImpl maps an object's runtime
 * type to a SourceType and calls InitSource, and PlayOutputVideo reuses it to reload the output
 * after choosing a source by render mode. Mouse-down stores the pressed point and item in
 * _clickedItem, mouse-move drops it after more than 10 px of travel, and a left mouse-up clears it
 * and completes any pending drag. The remaining helpers manage marker points, items that follow a
 * main-track video, and collisions within one track.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Zenvitor.CommUtilities.Native;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Controls;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure.Media;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Layout;
using Zenvitor.VideoEditor.Model.Record;
using Zenvitor.VideoEditor.Model.Track;
using static Zenvitor.VideoEditor.Services.PlayerService;
using static Zenvitor.VideoEditor.Model.Track.TrackItem;
using Zenvitor.VideoEditor.View;
using MaterialDesignThemes.Wpf;
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using SharpDX.Direct3D9;
using Xceed.Wpf.Toolkit;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using Zenvitor.VideoEditor.Commands;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Zenvitor.VideoEditor.SubtitleEdit;
using Point = System.Windows.Point;
using Zenvitor.CommUtilities.Services.Http;
using Zenvitor.VideoEditor.Behaviors;
using Zenvitor.VideoEditor.Localization;
using Zenvitor.VideoEditor.Model.Record.Subtitle;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.ViewModel
{
    using Reactive.Bindings;
    internal partial class OperatingViewModel : ReactiveObjectEx, IViewFor<PlayerServer>, IActivatable
    {
        #region 善后

        /// <summary>
        /// Recomputes three UI flags from the current language and the App build flags, so it must
        /// be called again whenever the language or OperateAreaWidth changes.
        /// </summary>
        public void SetVisibility()
        {
            // Null-conditional access makes a missing LanguageManager or current language count as
            // neither language, which hides the track text.
            IsShowTrackText = LanguageManager.Instance?.Current?.LongName == "ChineseSimplified" ||
                              LanguageManager.Instance?.Current?.LongName == "English";
            // Audio-to-text shows only when the language is listed in SupportAudio2TextLanguages
            // and every App flag test in the expression passes. A single failing flag hides the
            // feature.
            IsShowAudioTextConvert = SupportAudio2TextLanguages.Contains(LanguageManager.Instance?.Current?.LongName)
                && !App.IsSimpleOem && !App.IsGalnoTra && !App.IsVelreDex && (App.PurchaseType != "3" || App.PackageType == "3") && (!App.IsRecCloudVersion && !App.IsEvritra) && !App.IsDrateVan;
            // Button captions need a wider area in English than in Chinese. For example, a width
            // of 1740 shows captions for ChineseSimplified (1740 > 1712) but not for English (1740
            // ≤ 1760). Every other language never shows them.
            IsShowButtonText = (LanguageManager.Instance?.Current?.LongName == "ChineseSimplified" &&
                                OperateAreaWidth > 1712) ||
                               (LanguageManager.Instance?.Current?.LongName == "English" &&
                                OperateAreaWidth > 1760);
        }

        /// <summary>
        /// Converts a raw microphone sample level into a 0–100 meter value.
        /// </summary>
        private void OnRecAudioMonitoringMicrophoneDevice(int volume)
        {
            // Updates the meter only while audio recording is enabled and a recording is running,
            // so the last value stays on screen between recordings.
            if (CanRecordAudio && RecordManager.IsRecording)
            {
                // 32767 is the largest signed 16-bit sample value, so the result is a percentage.
                // For example, 16383 gives about 50.0 and 32767 gives 100.
                CurMicrophoneVolume = (volume / 32767.0) * 100;
            }

        }

        /// <summary>
        /// Leaves the current edit mode of the editing item and sets IsDisabledEditing. Designable
        /// media are excluded while in Mosaic, AdjustColor or Crop, so those tools stay open. Text
        /// items always qualify unless they are subtitles.
        /// </summary>
        public void TryDisabledEditing()
        {
            if ((TrackItem.EditingItem.Value is DesignableMediaItem &&
                 TrackItem.EditingItem.Value.State.Value != EditState.Mosaic &&
                 TrackItem.EditingItem.Value.State.Value != EditState.AdjustColor &&
                 TrackItem.EditingItem.Value.State.Value != EditState.Crop) ||
                TrackItem.EditingItem.Value is TextItem)
            {
                // Subtitle items keep their state and never change IsDisabledEditing through this
                // method.
                if (!(TrackItem.EditingItem.Value is SubtitleItem))
                {
                    IsDisabledEditing = true;
                    // Resetting State to None closes whatever editing overlay the item had open.
                    TrackItem.EditingItem.Value.State.Value = EditState.None;
                }
            }
        }

        /// <summary>
        /// Counterpart of TryDisabledEditing. For media-extension and non-subtitle text items it
        /// copies the argument into IsDisabledEditing, so the default call re-enables editing.
        /// Other item types are ignored.
        /// </summary>
        public void TryEditing(bool isDisabledEditing = false)
        {
            if (TrackItem.EditingItem.Value is MediaExtensionItem || TrackItem.EditingItem.Value is TextItem)
            {
                if (!(TrackItem.EditingItem.Value is SubtitleItem))
                {
                    IsDisabledEditing = isDisabledEditing;
                }
            }
        }

        /// <summary>
        /// Asks for confirmation, then applies the given text style to every TextItem on every text
        /// track and returns true. On anything other than "OK" it calls UseOneStyleToAllCancel on
        /// each item and returns false.
        /// </summary>
        public async Task<bool> CopyOneStyleToAll(DescriptionBase descriptionBase)
        {
            // Placeholder result. Its ToString is never "OK", so only the dialog or the
            // no-more-tip path can select the apply branch.
            object result = new object();
            // Once the user has chosen "don't ask again", the dialog is skipped and the call
            // behaves as if OK had been pressed.
            if (!ConfigFiles.UseToAllNoMoreTip)
            {
                var textBlock = new TextBlock
                {
                    Width = 560,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Text = LanguageManager.Instance["copy_to_all"],
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var dialogContainer = new DialogContainer(textBlock, LanguageManager.Instance["info"], "pop/pop-setting", "")
                {
                    DialogButton = DialogButton.OKCancelDontAskMore,
                    Width = 682,
                    Height = 268
                };
                result = await DialogHostHelper.Show(dialogContainer);
                // The don't-ask choice is saved whichever button closed the dialog, so a Cancel
                // with the box ticked also suppresses later prompts.
                ConfigFiles.UseToAllNoMoreTip = dialogContainer.DontAskMore;
            }
            else
                result = "OK";

            // The dialog result is compared through its string form, so any result whose ToString
            // is "OK" counts as confirmation.
            if (result.ToString() == "OK")
            {
                // Only DescriptionText styles are copied. Other description types still reach
                // return true without changing anything.
                if (descriptionBase is DescriptionText)
                {
                    foreach (ITrack track in Model.Export.OutputMedia.Current.Value.Items)
                    {
                        if (track is TextTrack textTrack)
                        {
                            // Each item is cast with as TextItem, which assumes text tracks hold
                            // only TextItem instances. Render(null) redraws the item with its new
                            // style.
                            foreach (TrackItem item in textTrack.Items)
                            {
                                (item as TextItem).UseOneStyleToAll(descriptionBase as DescriptionText);
                                (item as TextItem).Render(null);
                            }
                        }
                    }
                    // Records that the copy-to-all action was used, through the behavior helper.
                    BehaviorHelper.Rename.SetData("CopyTextStyleToAll", 1);
                }
                return true;
            }

            // Decline path: every text item gets the cancel call so any pending style preview is
            // reverted.
            foreach (ITrack track in Model.Export.OutputMedia.Current.Value.Items)
            {
                if (track is TextTrack textTrack)
                {
                    foreach (TrackItem item in textTrack.Items)
                        (item as TextItem).UseOneStyleToAllCancel(descriptionBase as DescriptionText);
                }
            }
            return false;
        }

        /// <summary>
        /// Reverts a copy-to-all preview on every TextItem, but only when the description is a
        /// DescriptionText. Any other type is ignored.
        /// </summary>
        public void CopyOneStyleToAllCancel(DescriptionBase descriptionBase)
        {
            if (descriptionBase is DescriptionText)
            {
                foreach (ITrack track in Model.Export.OutputMedia.Current.Value.Items)
                {
                    if (track is TextTrack textTrack)
                    {
                        foreach (TrackItem item in textTrack.Items)
                            (item as TextItem).UseOneStyleToAllCancel(descriptionBase as DescriptionText);
                    }
                }
            }
        }

        public ReadOnlyReactiveProperty<bool> IsEmpty { get; }

        /// <summary>
        /// SetEditingTask sets this to false when it opens a media or layout preview, and to true
        /// when a layout has no content to show.
        /// </summary>
        public ReactiveProperty<bool> IsEmptyByHidden { get; set; }

        /// <summary>
        /// PlayOutputVideo sets this to true once the output source has been loaded into the
        /// players.
        /// </summary>
        public ReactiveProperty<bool> IsPlayingOutputVideo { get; } = new ReactiveProperty<bool>();

        public ReactiveCommand<DescriptionBase> AddToTrackCommand { get; }

        public ReactiveCommand<object, Unit> EditCommand { get; }

        public ReactiveCommand<object, Unit> EditDoubleClickCommand { get; }

        public ReactiveCommand<object, Unit> SplitCommand { get; }

        public ReactiveCommand<object, Unit> SplitDownCommand { get; }

        public ReactiveCommand<object, Unit> SplitPointCommand { get; }

        public ReactiveCommand<object, Unit> DeleteCommand { get; }

        public ReactiveCommand<object, Unit> CopyPasteCommand { get; }

        public ReactiveCommand<object, Unit> AutoFitCommand { get; }

        public ReactiveCommand<object, Unit> SetPlayOutputCommand { get; }

        public ReactiveCommand<object, Unit> SelectAllCommand { get; }

        public ReactiveCommand<object, Unit> ExportCommand { get; }

        public ReactiveCommand<object, Unit> ExportSubtitleCommand { get; }

        public ReactiveCommand<object, Unit> SimpleExportCommand { get; }

        public ReactiveCommand<object, Unit> CropCommand { get; }

        public ReactiveCommand<object, Unit> ZoomCommand { get; }

        public ReactiveCommand<object, Unit> MosaicCommand { get; }

        public ReactiveCommand<object, Unit> CutCommand { get; }
        public ReactiveCommand<object, Unit> CopyCommand { get; }
        public ReactiveCommand<object, Unit> PasteCommand { get; }

        public ReactiveCommand<object, Unit> TextCutCommand { get; }
        public ReactiveCommand<object, Unit> TextCopyCommand { get; }
        public ReactiveCommand<object, Unit> TextPasteCommand { get; }

        public ReactiveCommand<object, Unit> EditStartDurationCommand { get; }

        public ReactiveCommand<object, Unit> SetDurationFillTrackCommand { get; }

        public ReactiveCommand<object, Unit> HoldingCommand { get; }

        public ReactiveCommand<object, Unit> DubbingCommand { get; }

        public ReactiveCommand<object, Unit> AudioTextConvertCommand { get; }

        public ReactiveCommand<object, Unit> TextToAudioCommand { get; }

        public ReactiveCommand<object, Unit> GreenCurtainCommand { get; }

        public ReactiveCommand<object, Unit> AdjustColorBtCommand { get; }

        public ReactiveCommand<bool, Unit> SetDrawCommand { get; }

        public ReactiveCommand<object, Unit> SetDrawColorCommand { get; }

        public ReactiveCommand<object> LayoutInitSourceCommand { get; }

        public ReactiveCommand<object> AdjustColorCommand { get; }

        /// <summary>
        /// 画质增强
        /// </summary>
        public ReactiveCommand<object> ImageEnhanceCommand { get; }

        /// <summary>
        /// Excluded from Newtonsoft.Json serialization of this view model.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<string, string> ChooseOutputDirCommand { get; }

        /// <summary>
        /// Called with the playhead position in track coordinates. It shows a text item's
        /// on-preview edit box only while the playhead lies inside that item. During motion preview
        /// it ends the preview near the item's end.
        /// </summary>
        public void SetTextEditorVisibility(double pointPosition)
        {
            if (TrackItem.EditingItem.Value != null)
            {
                if (TrackItem.EditingItem.Value is TextItem ||
                    TrackItem.EditingItem.Value is VideoTextItem)
                {
                    // GetTextItem turns the editing item into the text item whose range and edit
                    // box are checked, which also covers VideoTextItem.
                    var item = AssCommon.GetTextItem(TrackItem.EditingItem.Value);
                    if (!IsPreviewTextMotion.Value)
                    {
                        // The range is half-open. With TrackLeft 100 and TrackWidth 50, position
                        // 100 shows the box and position 150 hides it.
                        if (item.TrackLeft.Value <= pointPosition &&
                            item.TrackLeft.Value + item.TrackWidth.Value > pointPosition)     //在当前字幕范围内
                        {
                            AssCommon.SetEditBoxVisib(item, true);
                        }
                        else
                        {
                            AssCommon.SetEditBoxVisib(item, false);
                        }
                    }

                    // Motion preview stops 1.5 units early. With an item ending at 150, any
                    // position of 148.5 or more sends "end".
                    if (IsPreviewTextMotion.Value)
                    {
                        var itemEnd = item.TrackLeft.Value + item.TrackWidth.Value;
                        if (pointPosition >= itemEnd - 1.5)
                        {
                            AssCommon.MotionPreview("end");
                        }
                    }
                }
            }
        }

        public ReactiveCommand<MouseButtonEventArgs, Unit> PreviewMouseDownCommand { get; }

        public ReactiveCommand<MouseEventArgs, Unit> PreviewMouseMoveCommand { get; }

        public ReactiveCommand<MouseButtonEventArgs, Unit> PreviewMouseUpCommand { get; }

        public ReactiveCommand<ContextMenuEventArgs, Unit> ContextMenuOpeningCommand { get; }

        public ReactiveCommand<object, Unit> MarkDownPointCommand { get; }

        public ReactiveCommand<object, Unit> MarkPointChangedCommand { get; }

        public ReactiveCommand<object, Unit> DeleteMarkPointCommand { get; }

        public ReactiveCommand<object, Unit> DeleteAllMarkPointCommand { get; }

        public ReactiveCommand<object, Unit> EditMarkPointCommand { get; }

        public ReactiveCommand<object, Unit> DeleteCustomStyleCommand { get; }

        public ICommand BoxSelectionCommand { get; }

        public ReactiveCommand<object, Unit> ReplaceMaterialCommand { get; }
        #region Functor

        /// <summary>
        /// Runs on the UI dispatcher because it walks the visual tree and reads mouse positions.
        /// Presses outside the control named "TrackItemsControl" leave _clickedItem unchanged.
        /// </summary>
        private async Task PreviewMouseDownCommandImpl(MouseButtonEventArgs args, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                if ((args.Source is DependencyObject) == false) return;

                if (!(((DependencyObject) args.Source)
                        .FindVisualAncestor(o =>
                            string.Equals(((o as ItemsControl)?.Name), "TrackItemsControl",
                                StringComparison.Ordinal))
                    is ItemsControl items)) return;

                var posOnItemsControl = args.GetPosition(items);
                // Stores the press point together with the first enabled item, on an enabled track
                // in track order, whose horizontal span contains X with both ends inclusive. Only
                // X is tested, so the track actually clicked is not considered. Item2 is null when
                // no span matches.
                _clickedItem = Tuple.Create(posOnItemsControl,
                    Model.Export.OutputMedia.Current
                        .Value //当前选择轨道栏(如视频，图片，文本，字幕，声音，转场)
                        .Items
                        .Where(v => v.IsEnabled) //可见的
                        .SelectMany(v => v.Items.Where(w => w.IsEnabled)) //v在当前轨道上添加的具体素材
                        .FirstOrDefault(v => //点击当前轨道上放置的素材
                            v.TrackLeft.Value <= posOnItemsControl.X &&
                            posOnItemsControl.X <= v.TrackLeft.Value + v.TrackWidth.Value));


            }, token);
        }

        /// <summary>
        /// Turns a press into a drag once the pointer travels too far. Without a left button held,
        /// or without a stored item, it does nothing.
        /// </summary>
        private async Task PreviewMouseMoveCommandImpl(MouseEventArgs args, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                if (args.LeftButton != MouseButtonState.Pressed) return;
                if (_clickedItem?.Item2 == null) return;
                if (!(((args.Source as DependencyObject)?.FindVisualAncestor(o =>
                            string.Equals(((o as ItemsControl)?.Name), "TrackItemsControl",
                                StringComparison.Ordinal)))
                    is ItemsControl items)) return;
                // The distance is the Euclidean length of the movement vector. A move of (6, 8)
                // has length 10 and keeps the click, while (8, 8) has length about 11.3 and clears
                // it.
                if ((args.GetPosition(items) - _clickedItem.Item1).Length > 10)
                    _clickedItem = null;
            }, token);
        }

        /// <summary>
        /// First numbers the videos on the first video track. Then, on a worker thread, it clears
        /// the click state and completes any drag for a left-button release.
        /// </summary>
        private async Task PreviewMouseUpCommandImpl(MouseButtonEventArgs args, CancellationToken token)
        {
            var videoNumber = 1;
            // Numbering runs for any mouse button. Only the first VideoTrack is visited, because
            // of the break below.
            foreach (var track in Model.Export.OutputMedia.Current.Value.Items)
            {
                if (track is VideoTrack)
                {
                    foreach (var item in track.Items)
                    {
                        if (item is VideoItem videoItem)
                        {
                            // Existing tooltips are kept but still use up a number. With three
                            // videos whose second already has a tooltip, the first and third
                            // become "video1" and "video3".
                            if (videoItem.TrackToolTip == null)
                                videoItem.TrackToolTip = $" {LanguageManager.Instance["video"]}{videoNumber}";
                            ++videoNumber;
                        }
                    }
                    break;
                }
            }
            if (!token.IsCancellationRequested)
                await Task.Run(() =>
                {
                    // Only the left button ends a click or a drag. Other buttons return without
                    // touching _clickedItem or the drag state.
                    if (args.ChangedButton != MouseButton.Left) return;
                    if (_clickedItem != null)
                    {
                        _clickedItem = null;
                    }

                    // Only the first item in DragingTrackItems is passed to DragDropEditCommand,
                    // which moves the whole drag as one edit. When nothing is being dragged, the
                    // method stops here.
                    var item = TrackItemMoveController.DragingTrackItems.FirstOrDefault();
                    if (item == null) return;

                    if (DragDropEditCommand.Instance.CanExecute(item))
                        DragDropEditCommand.Instance.Execute(item);
                }, token);
        }

        /// <summary>
        /// Rebuilds the edit context menu from the current selection just before it opens. It runs
        /// on the UI dispatcher and quits if cancellation was already requested.
        /// </summary>
        private static async Task ContextMenuOpeningCommandImpl(ContextMenuEventArgs args, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                if (token.IsCancellationRequested) return;

                var selectedMenuItems = TrackItem.SelectedItems.OfType<IContextMenu>().ToArray();
                // Several selected items get the shared default menu, and a single item supplies
                // its own menu. Items that do not implement IContextMenu are ignored, and an empty
                // selection passes null.
                if (selectedMenuItems.Any())
                    MenuManager.Instance.CreateMenusEdit(selectedMenuItems.Length > 1
                            ? TrackItem.CreateDefaultContextMenu(false)
                            : selectedMenuItems.FirstOrDefault()?.CreateContextMenu(), false);
                else
                    MenuManager.Instance.CreateMenusEdit(null, false);
                // Makes WPF re-evaluate CanExecute for every command so the new menu entries
                // enable or disable correctly.
                CommandManager.InvalidateRequerySuggested();
            }, token);
        }

        /// <summary>
        /// Makes trackItem the editing item and prepares the preview for its kind. Cases are tested
        /// in order, so subtitles skip the first case, designable media skip the media-extension
        /// case, and any other TrackItem falls to the general case. A null argument reaches default
        /// and does nothing.
        /// </summary>
        private async Task SetEditingTask(TrackItem trackItem)
        {
            switch (trackItem)
            {
                case TextItem textItem when !(textItem is SubtitleItem):
                    //清除所有预览框
                    AssCommon.SetAllEditBoxVisib();
                    //动态字幕编辑时不应该能点击预览区域或滑动预览区域更改框框选择
                    if (IsPreviewTextMotion.Value) return;

                    // While a VideoTextItem is being edited, clicking a text item leaves the
                    // editing state alone.
                    if (EditingItem.Value is VideoTextItem) return;

                    // Only one text item may be edit-activated at a time, so the previous one is
                    // deactivated, reset and deselected.
                    if (TrackItem.EditingItem.Value is TextItem editingTextItem && editingTextItem != textItem)
                    {
                        editingTextItem.IsEditActivated.Value = false;
                        editingTextItem.State.Value = EditState.None;
                        editingTextItem.IsSelected.Value = false;
                    }

                    // An already selected item is not reassigned as EditingItem. IsEditActivated
                    // is still set below.
                    if (!textItem.IsSelected.Value || EditingItem.Value is VideoTextItem)
                    {
                        TrackItem.EditingItem.Value = textItem;
                        textItem.IsSelected.Value = true;
                    }
                    //编辑新加字幕时显示设置界面
                    textItem.IsEditActivated.Value = true;

                    // Normal state is set only when the editing item is a TextItem, whether this
                    // item or an earlier one.
                    if (EditingItem.Value is TextItem)
                        textItem.State.Value = EditState.Normal;

                    break;

                // Same flow as plain text items, except the subtitle always becomes EditingItem,
                // even if it was already selected.
                case SubtitleItem subtitleItem:

                    //清除所有预览框
                    AssCommon.SetAllEditBoxVisib();
                    //动态字幕编辑时不应该能点击预览区域或滑动预览区域更改框框选择
                    if (IsPreviewTextMotion.Value) return;
                    if (EditingItem.Value is VideoTextItem) return;
                    // Only one subtitle may be edit-activated at a time, so the previous one is
                    // deactivated, reset and deselected.
                    if (TrackItem.EditingItem.Value is SubtitleItem editingSubtitleItem &&
                        editingSubtitleItem != subtitleItem)
                    {
                        editingSubtitleItem.IsEditActivated.Value = false;
                        editingSubtitleItem.State.Value = EditState.None;
                        editingSubtitleItem.IsSelected.Value = false;
                    }

                    if (subtitleItem.IsSelected.Value && EditingItem.Value is VideoTextItem) return;

                    TrackItem.EditingItem.Value = subtitleItem;
                    subtitleItem.IsSelected.Value = true;
                    //编辑新加字幕时显示设置界面
                    subtitleItem.IsEditActivated.Value = true;

                    if (EditingItem.Value is SubtitleItem)
                        subtitleItem.State.Value = EditState.Normal;

                    break;

                // Layouts first cancel any text, layout or subtitle edit. After a short delay they
                // decide between an editable layout, which is loaded into the player, and an empty
                // layout, which resets the main player.
                case LayoutItem layoutItem:
                {
                    //清除所有预览框
                    AssCommon.SetAllEditBoxVisib();

                    if (TrackItem.EditingItem.Value is TextItem || TrackItem.EditingItem.Value is LayoutItem ||
                        TrackItem.EditingItem.Value is SubtitleItem)
                    {
                        // Subscribers of IsEditingItemCancled close the previous text, layout or
                        // subtitle editor before the layout takes over.
                        TrackItem.IsEditingItemCancled.OnNext(Unit.Default);
                    }

                    if (!layoutItem.IsSelected.Value)
                    {
                        TrackItem.EditingItem.Value = layoutItem;
                        layoutItem.IsSelected.Value = true;
                    }

                    bool isEditLayout = false;
                    bool isEmptyLayoutGaps = false;

                    //布局需要延时加载，直到全部执行完加载源后再显示，显示布局用计时器来加载（出现闪框现象时修改时间）
                    await Task.Run(async () =>
                    {
                        // The 150 ms delay leaves time for the layout's sources to finish loading
                        // before it is displayed.
                        await Task.Delay(150);

                        // Counts below 5 or above 9 select the empty background. For example, 3
                        // items give an empty layout and 6 items give an editable one. A null
                        // collection matches neither test and takes the empty branch below.
                        if (layoutItem.MaterialItemCollection != null && (layoutItem.MaterialItemCollection.Count < 5 ||
                                                                          layoutItem.MaterialItemCollection
                                                                              .Count > 9))
                        {
                            isEmptyLayoutGaps = true;
                            layoutItem.IsLayoutItem = true; //显示空布局背景
                        }

                        if (layoutItem.MaterialItemCollection != null && (layoutItem.MaterialItemCollection.Count > 4 &&
                                                                          layoutItem.MaterialItemCollection.Count < 10))
                        {
                            isEditLayout = true;
                            layoutItem.IsLayoutItem = false; //显示有内容布局,不显示空布局颜色背景
                        }
                    });

                    // The tile gap is refreshed once for every layout, and again for empty layouts
                    // to clear the background colour.
                    await Task.Run(async () => { await layoutItem.UpdateTileGap(); });

                    if (isEmptyLayoutGaps)
                    {
                        //清除布局背景颜色
                        await layoutItem.UpdateTileGap();
                    }

                    if (isEditLayout)
                    {
                        //打开视频预览界面
                        IsEmptyByHidden.Value = false;
                        TrackItem.IsEditing.Value = true;

                        var layoutParam = new LayoutSourceParam
                        {
                            Model = new LayoutModel(layoutItem)
                        };
                        // During export the layout is loaded as media and is not marked as being
                        // edited.
                        if (!TrackItem.IsExporting)
                        {
                            layoutItem.IsEditingLayout = true;
                            await this.InitSource((int) SourceType.LayoutControl, layoutParam);
                        }
                        else
                            await this.InitSource((int) SourceType.LayoutMedia, layoutParam);
                        //Reset Layout Gap
                        if (layoutItem.MaterialItemCollection?.Count > 1 && !TrackItem.IsExporting)
                            await layoutItem.UpdateTileGap();

                        if (!TrackItem.IsExporting)
                        {
                            // Every tile starts inactive after loading, so no tile is preselected
                            // in the editor.
                            foreach (var tileItem in layoutItem.MaterialItemCollection.TileMaterialItems)
                                tileItem.IsActive.Value = false;
                        }
                    }
                    else
                    {
                        //移除新增布局未添加素材而播放器上的遮罩
                        IsEmptyByHidden.Value = true;
                        TrackItem.IsEditing.Value = false;

                        // With nothing to show, the empty mask covers the preview and the main
                        // player is reset.
                        Services.PlayerService.Reset(Services.PlayerService.MainPlayer);
                    }

                    break;
                }

                // For media-extension items that are not designable, the player is switched only
                // when no text, subtitle or VideoTextItem editing is active. While one is, the
                // item is only selected.
                case MediaExtensionItem exMediaItem when !(exMediaItem is DesignableMediaItem):

                    //清除所有预览框
                    AssCommon.SetAllEditBoxVisib();

                    if (TrackItem.EditingItem.Value is TextItem || TrackItem.EditingItem.Value is LayoutItem ||
                        TrackItem.EditingItem.Value is SubtitleItem)
                    {
                        TrackItem.IsEditingItemCancled.OnNext(Unit.Default);
                    }

                    if (!exMediaItem.IsSelected.Value)
                    {
                        TrackItem.EditingItem.Value = exMediaItem;
                        exMediaItem.IsSelected.Value = true;
                    }

                    // A NewText item goes through TryDisabledEditing and returns before any player
                    // switch.
                    if (exMediaItem.NewText)
                    {
                        this.TryDisabledEditing();
                        return;
                    }

                    if (EditingItem.Value is VideoTextItem)
                    {
                        if (!exMediaItem.IsSelected.Value)
                        {
                            TrackItem.EditingItem.Value = exMediaItem;
                            exMediaItem.IsSelected.Value = true;
                        }

                        exMediaItem.State.Value = EditState.Normal;
                    }
                    else if (EditingItem.Value is TextItem)
                    {
                        if (!exMediaItem.IsSelected.Value)
                        {
                            TrackItem.EditingItem.Value = exMediaItem;
                            exMediaItem.IsSelected.Value = true;
                        }
                    }
                    else if (EditingItem.Value is SubtitleItem)
                    {
                        if (!exMediaItem.IsSelected.Value)
                        {
                            TrackItem.EditingItem.Value = exMediaItem;
                            exMediaItem.IsSelected.Value = true;
                        }
                    }
                    else
                    {
                        // The preview mask is lifted only when the item was not selected yet.
                        // SetCurrentItem then loads the item into the player either way.
                        if (!exMediaItem.IsSelected.Value)
                        {
                            TrackItem.EditingItem.Value = exMediaItem;
                            exMediaItem.IsSelected.Value = true;

                            IsEmptyByHidden.Value = false;
                            TrackItem.IsEditing.Value = true;
                        }

                        await this.SetCurrentItem(exMediaItem);
                    }

                    break;
                // Designable media always lift the empty mask and mark editing. Only outside text,
                // subtitle and VideoTextItem editing do they become the player's current item.
                case DesignableMediaItem designItem:
                {
                    //清除所有预览框
                    AssCommon.SetAllEditBoxVisib();

                    if (TrackItem.EditingItem.Value is TextItem || TrackItem.EditingItem.Value is LayoutItem ||
                        TrackItem.EditingItem.Value is SubtitleItem)
                    {
                        TrackItem.IsEditingItemCancled.OnNext(Unit.Default);
                    }

                    if (!designItem.IsSelected.Value)
                    {
                        TrackItem.EditingItem.Value = designItem;
                        designItem.IsSelected.Value = true;
                    }

                    //打开视频预览界面，关闭空遮罩
                    IsEmptyByHidden.Value = false;
                    TrackItem.IsEditing.Value = true;

                    if (EditingItem.Value is VideoTextItem)
                    {
                        designItem.State.Value = EditState.Normal;
                    }
                    else if (EditingItem.Value is TextItem)
                    {
                    }
                    else if (EditingItem.Value is SubtitleItem)
                    {
                    }
                    else
                    {
                        await this.SetCurrentItem(designItem);
                    }

                    break;
                }
                // Fallback for all other track items. During VideoTextItem editing an ongoing
                // Scale or Rotation is kept and any other state returns to Normal. During text or
                // subtitle editing nothing more happens. Otherwise the item becomes the player's
                // current item.
                case TrackItem trackItemOther:

                    //清除所有预览框
                    AssCommon.SetAllEditBoxVisib();

                    if (TrackItem.EditingItem.Value is TextItem || TrackItem.EditingItem.Value is LayoutItem ||
                        TrackItem.EditingItem.Value is SubtitleItem)
                    {
                        TrackItem.IsEditingItemCancled.OnNext(Unit.Default);
                    }

                    if (!trackItemOther.IsSelected.Value)
                    {
                        TrackItem.EditingItem.Value = trackItemOther;
                        trackItemOther.IsSelected.Value = true;
                    }

                    if (EditingItem.Value is VideoTextItem)
                    {
                        if (trackItemOther.State.Value != EditState.Scale && trackItemOther.State.Value !=
                            EditState.Rotation)
                            trackItemOther.State.Value = EditState.Normal;
                    }
                    else if (EditingItem.Value is TextItem)
                    {
                    }
                    else if (EditingItem.Value is SubtitleItem)
                    {
                    }
                    else
                    {
                        await this.SetCurrentItem(trackItemOther);
                    }

                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Runs on a worker thread and maps the runtime type of o to a SourceType for InitSource.
        /// Objects of any unlisted type are ignored without error.
        /// </summary>
        private async Task InternalInitSourceCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                switch (o)
                {
                    case Uri uri:
                        await this.InitSource((int) SourceType.ImportVideoOrAudioFile,
                            new ImportSourceParam {FilePath = new[] {uri.OriginalString}}, token);
                        break;

                    case string[] strings:
                        // File.Exists returns false for a null path, so an empty array, like a
                        // first path that is not an existing file, loads the layout model stored
                        // in the "LayouIndex" application resource instead.
                        if (File.Exists(strings.FirstOrDefault()))
                            await this.InitSource((int) SourceType.ImportVideoOrAudioFile,
                                new ImportSourceParam {FilePath = strings}, token, true);
                        else
                            await this.InitSource((int) SourceType.LayoutMedia,
                                new LayoutSourceParam {Model = App.Current.Resources["LayouIndex"] as LayoutModel},
                                token, true);
                        break;

                    case Storyboard storyboard:
                        await this.InitSource((int) SourceType.TransitionMedia,
                            new SourceParamBase
                            {
                                Source = new ImageTransition
                                {
                                    Name = storyboard.Dispatcher != null
                                        ? (string) storyboard.Dispatcher.Invoke(() => storyboard.GetValue(FrameworkElement.NameProperty))
                                        : (string) storyboard.GetValue(FrameworkElement.NameProperty)
                                }
                            }, token);
                        break;

                    case LayoutItem layoutItem:
                        await this.InitSource((int) SourceType.LayoutControl,
                            new LayoutSourceParam {Model = new LayoutModel(layoutItem)}, token);
                        break;

                    case RecordModel recordModel:
                        await this.InitSource((int) SourceType.RecordMediaFile,
                            new RecordSourceParam
                                {Model = recordModel, IgnoreVideo = recordModel.IgnoreVideo}, token);
                        break;

                    // Recorded subtitles are loaded as an online subtitle source, separate from
                    // plain recordings.
                    case SubtitleRecordModel recordModel:
                        await this.InitSource((int) SourceType.RecordOnlineSubtitle,
                            new SubtitleRecordParam
                                {Model = recordModel}, token);
                        break;

                    case SourceModel sourceModel:
                        await this.InitSource((int) SourceType.ExportMediaFile,
                            new SourceParamBase {Source = sourceModel}, token);
                        break;
                }
            }, token);
        }

        /// <summary>
        /// Ignores o except for logging. It opens whatever TrackItem.EditingItem currently holds,
        /// and does nothing when that is null or cancellation was requested.
        /// </summary>
        private async Task InternalEditCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                if (token.IsCancellationRequested) return;
                if (TrackItem.EditingItem.Value is TrackItem trackItem)
                {
                    Console.WriteLine("InternalEditCommandImpl play " + o?.ToString());

                    await SetEditingTask(trackItem);
                }
            }, token);
        }

        #endregion

        #region OutPut

        /// <summary>
        /// Initializes the source from param, then, for video params, sets the output's Source
        /// according to the render mode. It reloads that source, hands its resource to the effect
        /// player, clears the global audio items and marks output playback as active.
        /// </summary>
        private async Task PlayOutputVideo(OutputMedia outputMedia, InitSourceParam param)
        {
            Console.WriteLine("PlayOutputVideo Init source " + param + ", " + outputMedia);
            // Many "InitSource" messages carry no param; EventDrivenAsync then uses the pointer.
            await this.InitSource(param?.SourceType ?? 0, param);

            // Non-video params stop here, so the output source and the playing flag stay
            // unchanged.
            if (!(param is VideoSourceParam videoParam)) return;
            // The mode is read from outputMedia, but the result is written to OutputMedia.Current.
            // Source mode prefers the stored InputModel over the param's model.
            switch (outputMedia.OutputInfo.Value.RendarMode)
            {
                case RenderMode.Source:
                    if (Model.Export.OutputMedia.Current.Value.OutputInfo.Value.InputModel != null)
                        Model.Export.OutputMedia.Current.Value.OutputInfo.Value.Source =
                            Model.Export.OutputMedia.Current.Value.OutputInfo.Value.InputModel;
                    else
                        Model.Export.OutputMedia.Current.Value.OutputInfo.Value.Source = videoParam.Model;
                    break;
                case RenderMode.Target:
                    // Target mode plays the rendered target file but keeps the param model's Index
                    // and Thumbnail.
                    Model.Export.OutputMedia.Current.Value.OutputInfo.Value.Source = new SourceModel(SourceType.Other)
                    {
                        ResourceModel = Model.Export.OutputMedia.Current.Value.GetTargetResourceFileModel(),
                        Index = videoParam.Model.Index,
                        Thumbnail = videoParam.Model.Thumbnail
                    };
                    break;
            }

            // A SourceModel takes the ExportMediaFile path of InternalInitSourceCommandImpl. A
            // null Source, which only happens when neither case above matched, is ignored there.
            await this.InternalInitSourceCommandImpl(Model.Export.OutputMedia.Current.Value.OutputInfo.Value.Source, Canceller.Token);
            EffectPlayer.CallSetSourceMedia(outputMedia.OutputInfo.Value.Source?.ResourceModel);
            GlobalPlayer.Instance.AudioItems.Clear();
            IsPlayingOutputVideo.Value = true;
        }
        #endregion

        #region Marker Point

        /// <summary>
        /// Empties the marker list when it exists. A null list stays null.
        /// </summary>
        public void ResetMarkDownPoints()
        {
            this.MarkDownPoints?.Clear();
        }

        /// <summary>
        /// Creates the marker list on first use and appends to it without clearing, so calling it
        /// twice duplicates markers unless ResetMarkDownPoints runs first. A null list adds
        /// nothing.
        /// </summary>
        public void InitMarkDownPoints(List<MarkdownPoint> points)
        {
            if (this.MarkDownPoints == null)
                this.MarkDownPoints = new ObservableCollection<MarkdownPoint>();
            points?.ForEach(item => this.MarkDownPoints.Add(item));
        }

        /// <summary>
        /// Same as the MarkdownPoint overload, but each position is wrapped in a new MarkdownPoint.
        /// </summary>
        public void InitMarkDownPoints(List<double> points)
        {
            if (this.MarkDownPoints == null)
                this.MarkDownPoints = new ObservableCollection<MarkdownPoint>();
            points?.ForEach(item => this.MarkDownPoints.Add(new MarkdownPoint() {Position = item}));
        }
        #endregion
        #endregion

        //成组更新画中画轴

        public void UpdateVideoTracksBelow()
        {
        }

        //画中画伴随选择

        /// <summary>
        /// 获取对应素材范围内的其余素材，进行伴随编辑
        /// </summary>
        /// <param name="videoTrackItem"></param>
        public void UpdateVideoTrackBelow(TrackItem videoTrackItem)
        {
            (videoTrackItem as VideoTrackBaseItem)?.TrackItemsBelow.Clear();
            // Rebuilds the follower list of a main-track video. It scans every enabled track
            // except video and audio tracks and collects items whose left edge lies in
            // [TrackItemTempLeftValue, TrackItemTempLeftValue + TrackWidth). For example, with a
            // temp left of 200 and a width of 100, items at 200 and 250 follow, while items at 190
            // and 300 do not. A negative temp left, or an item that is not a VideoTrackBaseItem,
            // collects nothing.
            foreach (ITrack track in OutputMedia.Current.Value.Items)
            {
                if (!(track is VideoTrack) && track.IsEnabled && !(track is AudioTrack))
                {
                    var attachedItems = track.Items
                        .Where(v => videoTrackItem is VideoTrackBaseItem video &&
                                    video.TrackItemTempLeftValue >= 0 &&
                                    (v.TrackLeft.Value >= video.TrackItemTempLeftValue)
                                    && v.TrackLeft.Value <
                                    video.TrackItemTempLeftValue + videoTrackItem.TrackWidth.Value);
                    foreach (TrackItem trackItem in attachedItems)
                    {
                        // HaveMainParent marks the item as belonging to a main-track video.
                        trackItem.HaveMainParent = true;
                        if (videoTrackItem is VideoTrackBaseItem video)
                            video.TrackItemsBelow.Add(trackItem);

                    }
                }
            }

            /*先选中画中画伴随素材，然后选中主轨视频素材*/
            if (videoTrackItem.IsSelected.Value)
            {
                // When the video is selected and has followers, the followers and then the video
                // itself are selected together. Subscribe is needed because a ReactiveUI command's
                // Execute runs only when subscribed.
                if ((videoTrackItem as VideoTrackBaseItem)?.TrackItemsBelow.Count() > 0)
                {
                    TrackItem.SelectThisCommand.Execute(
                        (videoTrackItem as VideoTrackBaseItem)?.TrackItemsBelow.Concat(
                            new[] {videoTrackItem})).Subscribe();
                }
            }
        }

        /// <summary>
        /// 更新下方的轨道
        /// </summary>
        /// <param name="track"></param>
        public void UpdateTrackBelowLocation(ITrack track)
        {
            // Moves each video's followers by the same distance the video moved since
            // TrackItemTempLeftValue was recorded. Every item in the track must be a
            // VideoTrackBaseItem. Because the shift is added, calling this twice before the temp
            // values change moves the followers twice.
            for (int j = 0; j < track.Items.Count; j++)
            {
                foreach (TrackItem attachedItem in (track.Items[j] as VideoTrackBaseItem).TrackItemsBelow)
                {
                    // Shift is the current left minus the recorded left. A video moved from 200 to
                    // 260 moves each follower by +60.
                    double shift = track.Items[j].TrackLeft.Value - (track.Items[j] as VideoTrackBaseItem).TrackItemTempLeftValue;
                    attachedItem.TrackLeft.Value += shift;
                }
            }
        }

        //同层碰撞检测
        /// <summary>
        /// 碰撞检测-选中轨道与被碰撞轨道
        /// </summary>
        /// <param name="trackItem">选中素材</param>
        /// <param name="track">被碰撞轨道ITrack</param>
        /// <param name="selfStrong"></param>
        public void TrackBelowCollision(TrackItem trackItem, ITrack track, bool selfStrong = true)
        {
            // A zero-width item cannot overlap anything. When no track is given, the item's own
            // track is used.
            if (trackItem.TrackWidth.Value == 0) return;

            if (track == null)
                track = trackItem.GetTrack();

            // Collects unselected items other than trackItem that overlap it, compared after
            // Convert.ToInt64 rounding, where .5 rounds to even. With a selected item at 100 and
            // width 50, an item starting at 120 collides, one starting at 150 does not (150 < 150
            // fails), and one spanning 60–100 does not (100 > 100 fails). Selected items are
            // excluded, so items moved together never delete each other.
            var collidingItems = track
                ?.Items
                ?.Where(trackItemOld => trackItemOld != null
                                        && trackItem != null
                                        && trackItemOld.IsSelected.Value == false
                                        && trackItemOld != trackItem
                                        && (Convert.ToInt64(trackItemOld.TrackLeft.Value) >=
                                            Convert.ToInt64(trackItem.TrackLeft.Value) &&
                                            Convert.ToInt64(trackItemOld.TrackLeft.Value) <
                                            Convert.ToInt64(trackItem.TrackLeft.Value +
                                                            trackItem.TrackWidth.Value - 0.5) ||
                                            Convert.ToInt64(trackItemOld.TrackLeft.Value) <=
                                            Convert.ToInt64(trackItem.TrackLeft.Value) &&
                                            Convert.ToInt64(trackItemOld.TrackLeft.Value +
                                                            trackItemOld.TrackWidth.Value) >
                                            Convert.ToInt64(trackItem.TrackLeft.Value + 0.5)))
                ?.ToList();

            //碰撞检测并删除碰撞素材——多选
            if (selfStrong)
            {
                // In the default mode the moved item wins, and every item it overlaps is deleted
                // from the track.
                if (collidingItems != null && collidingItems.Count > 0)
                    track.Delete(collidingItems);
            }
            //碰撞检测并删除碰撞素材——单选
            else if (collidingItems.Count > 0)
            {
                // In the other mode the other items are kept, and the moved item itself is deleted
                // when it overlaps any of them.
                List<TrackItem> items = new List<TrackItem>();
                items.Add(trackItem);

                track.Delete(items);
            }
        }
    }
}
