/*
 * Turns timeline and editing-selection changes into player reloads and edit-tool switches.
 * Collection, transition and refresh notifications become "InitSource" messages on the ReactiveUI
 * message bus, and OnInitSource handles that message by reloading the player source through
 * InternalInitSourceCommandImpl with the shared Canceller token. Switching the edited object
 * reopens the matching edit command, closes the designer, or resets the previous item's state. The
 * handlers share TrackItem.EditingItem and ToEditItem, IsLoadTimeline, IsNotifyInitSource and
 * IsExecuteEdit. All of them are async void, so callers cannot await them.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using ReactiveUI;
using log4net;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal partial class OperatingViewModel : ReactiveObjectEx,IViewFor<PlayerService.PlayerServer>
    {
        #region field

        #endregion

        /// <summary>
        /// 素材、转场或轨道集合变化后通知播放器重新加载
        /// </summary>
        private async void OnOutputMediaItemChanged(Tuple<TrackItem[], object> changed)
        {
            // Item2 carries the source of the change, and its type picks the branch: Unit,
            // ITransition or collection-change args. A sender of any other type is ignored.
            var sender = changed.Item2;
            // A Unit sender is a plain refresh: the cached InitSourceCRC is dropped, and a reload
            // with a null parameter is posted only when a timeline is loaded.
            if (sender is Unit)
            {
                InitSourceCRC = null;
                AnotarLogger.Debug("Operating outputMediaItemChange sendMessage play.");
                if (IsLoadTimeline)
                {
                    MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
                }
                return;
            }

            if (sender is ITransition transition)
            {
                // This branch posts its reload without checking IsLoadTimeline, passing the
                // current PointPosition and false, and only then selects the changed transition.
                MessageBus.Current.SendMessage(new InitSourceParam("Operating outputMediaItemChange transitionItem", PointPosition, false), "InitSource");
                await TrackItem.SelectThisCommand.Execute(transition.ChangedTransitionItem);
                var transitionItem = transition.ChangedTransitionItem;
                // The negated comparison is true for a null item and for any width not above zero.
                // For example, width 0 gives 0 > 0 false, so if a transition is being edited, its
                // edit target is cleared.
                if (!(transitionItem?.TrackWidth.Value > 0d) && TrackItem.EditingItem.Value is TransitionItem)
                {
                    TrackItem.ToEditItem.Value = null;
                }
                // The changed item is reset after handling, so the next transition notification
                // starts from null.
                transition.ChangedTransitionItem = null;
                return;
            }

            if (sender is NotifyCollectionChangedEventArgs args)
            {
                switch (args.Action)
                {
                    case NotifyCollectionChangedAction.Reset:
                        // On Reset, selected items are gathered across every track. If any remain
                        // selected, the edit target and player are left untouched.
                        var selectedItems = OutputMedia.Current.Value?.Items
                            .SelectMany(track => track.Items)
                            .Where(trackItem => trackItem.IsSelected.Value)
                            .OrderBy(item => item.TrackLeft.Value)
                            .ToArray();
                        if (!selectedItems.IsNullOrEmpty())
                        {
                            break;
                        }
                        if (TrackItem.EditingItem.Value != null)
                        {
                            TrackItem.ToEditItem.Value = null;
                        }
                        if (IsLoadTimeline)
                        {
                            MessageBus.Current.SendMessage(new InitSourceParam("Operating outputMediaItemChange Reset", PointPosition, false), "InitSource");
                        }
                        break;
                    case NotifyCollectionChangedAction.Add:
                        var addedItems = args.NewItems?.OfType<TrackItem>()
                            .OrderBy(item => item.TrackLeft.Value)
                            .ToArray();
                        // Adds trigger no reload when no TrackItem was added, while _splitting is
                        // set, or when IsNotifyInitSource is false.
                        if (addedItems == null || addedItems.IsNullOrEmpty() || _splitting || !IsNotifyInitSource)
                        {
                            break;
                        }
                        AnotarLogger.Debug("Operating outputMediaItemChange Add sendMessage play.");
                        if (IsLoadTimeline)
                        {
                            MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // On Remove, if the removed items include the item being edited, its edit
                        // target is cleared before the reload. This reload is sent whether or not
                        // a timeline is loaded.
                        if (args.OldItems == null || args.OldItems.IsNullOrEmpty())
                        {
                            break;
                        }
                        var editingItem = TrackItem.EditingItem.Value;
                        if (editingItem != null && args.OldItems.Contains(editingItem))
                        {
                            TrackItem.ToEditItem.Value = null;
                        }
                        AnotarLogger.Debug("Operating outputMediaItemChange Remove sendMessage play.");
                        MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
                        break;
                    // Replace and Move actions reach this case and always post a reload with a
                    // null parameter.
                    default:
                        AnotarLogger.Debug("Operating outputMediaItemChange default sendMessage play.");
                        MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
                        break;
                }
            }
        }

        /// <summary>
        /// 编辑对象切换后打开对应的编辑功能
        /// </summary>
        private async void OnEditingItemChanged(IEditable prev, IEditable curr)
        {
            // For cropable or designable media, the previous item's tool state decides which tool
            // opens for the new item, so switching clips keeps the active tool. Every state except
            // Zoom re-enables area editing before its command runs.
            if (curr is ICropZoomMosaic || curr is DesignableMediaItem)
            {
                if (prev != null)
                {
                    switch (prev.State.Value)
                    {
                        case EditState.Zoom:
                            await ZoomCommand.Execute(curr);
                            break;
                        case EditState.Mosaic:
                            ViewModelLocator.Instance.AreaOperating.IsDisabledEditing = false;
                            await MosaicCommand.Execute(curr);
                            break;
                        case EditState.GreenCurtain:
                            ViewModelLocator.Instance.AreaOperating.IsDisabledEditing = false;
                            await GreenCurtainCommand.Execute(curr);
                            break;
                        case EditState.AdjustColor:
                            ViewModelLocator.Instance.AreaOperating.IsDisabledEditing = false;
                            await AdjustColorBtCommand.Execute(curr);
                            break;
                        case EditState.Crop:
                            ViewModelLocator.Instance.AreaOperating.IsDisabledEditing = false;
                            await CropCommand.Execute(curr);
                            break;
                        default:
                            await EditCommand.Execute(curr);
                            break;
                    }
                }
                else
                {
                    // With no previous item, Zoom reopens, and the four area-based states only
                    // re-enable editing without running any command. Any other state opens the
                    // general editor.
                    switch (curr.State.Value)
                    {
                        case EditState.Zoom:
                            await ZoomCommand.Execute(curr);
                            break;
                        case EditState.Crop:
                        case EditState.Mosaic:
                        case EditState.GreenCurtain:
                        case EditState.AdjustColor:
                            ViewModelLocator.Instance.AreaOperating.IsDisabledEditing = false;
                            break;
                        default:
                            await EditCommand.Execute(curr);
                            break;
                    }
                }
                return;
            }

            // Deselecting, or re-raising the same item, closes the designer and flyout and resets
            // the drawing type, except for subtitles. Any exception thrown there is swallowed.
            if (prev != null && (curr == null || curr == prev))
            {
                try
                {
                    if (!(prev is SubtitleItem))
                    {
                        ViewModelLocator.Instance.WindowMain.DesignerSource.Value = null;
                        FlyoutContainer.Instance.IsOpen = false;
                        ResetDrawType();
                    }
                }
                catch
                {
                }
                return;
            }

            // Subtitle switches in either direction are handled by OnEditingSubtitleChanged
            // instead.
            if (curr is SubtitleItem || prev is SubtitleItem)
            {
                return;
            }

            // Reached when neither branch applies, including when prev and curr are both null, in
            // which case EditCommand runs with null.
            await EditCommand.Execute(curr);
        }

        /// <summary>
        /// 字幕编辑对象切换后执行一次EditCommand
        /// </summary>
        private async void OnEditingSubtitleChanged(IEditable prev, IEditable curr)
        {
            // Clearing the selection, or re-raising the current subtitle, does nothing here.
            if (prev != null && (curr == null || curr == prev))
            {
                return;
            }

            // IsExecuteEdit lets the edit run once: it is set before awaiting and is never reset
            // in this handler.
            if ((curr is SubtitleItem || prev is SubtitleItem) && !IsExecuteEdit)
            {
                IsExecuteEdit = true;
                await EditCommand.Execute(curr);
            }
        }

        /// <summary>
        /// 重新加载播放源
        /// </summary>
        private async void OnInitSource(InitSourceParam param)
        {
            try
            {
                AnotarLogger.Debug("Realy play!");
                // The shared Canceller token is passed to the reload. Any exception, cancellation
                // included, is swallowed by the empty catch.
                await InternalInitSourceCommandImpl(param, Canceller.Token);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 编辑对象切换后重置上一个对象的编辑状态
        /// </summary>
        private async void OnEditingItemStateReset(IEditable prev, IEditable curr)
        {
            try
            {
                // Nothing is reset when the same item is raised again or there was no previous
                // item.
                if (prev != curr && prev != null)
                {
                    // The previous item's state and its crop and mosaic preview images are
                    // cleared, so it does not keep showing a tool overlay.
                    prev.State.Value = EditState.None;
                    if (prev is ICropZoomMosaic cropZoomMosaic)
                    {
                        cropZoomMosaic.Crop.ImageSource.Value = null;
                        cropZoomMosaic.Mosaic.ImageSource.Value = null;
                    }
                    if (curr == null)
                    {
                        // When editing ends with no new item, the reload keeps the main player's
                        // playing state, and an unknown state counts as not playing.
                        var isPlaying = PlayerService.GetPlaying(PlayerService.MainPlayer).GetValueOrDefault();
                        MessageBus.Current.SendMessage(new InitSourceParam("Operating EditingItem", PointPosition, isPlaying), "InitSource");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the "InitObservers" tag rather than rethrown.
                AnotarLogger.Error("InitObservers", ex);
            }
        }
    }
}
