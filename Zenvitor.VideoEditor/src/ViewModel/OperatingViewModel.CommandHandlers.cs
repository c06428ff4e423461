/*
 * Command handlers and helpers for the editing view model. They cover clipboard copy and paste for
 * the selected text box, switching a track item into green-screen or colour-adjust editing,
 * picking a key colour from the screen, tip and noise-reduction dialogs, recording checks, track
 * layout and timeline width. Most handlers do their work inside Task.Run and post UI-bound steps
 * back through Application.Current.SafeInvoke. They share state with the rest of the class:
 * TrackItem.SelectedItems, TrackItem.ToEditItem, PointPosition and IsDraw. Listeners elsewhere
 * receive MessageBus messages on the "GreenCurtain", "AdjustColor" and "EditOnTrack" channels.
 */
using Anotar.Log4Net;
using Zenvitor.Infrastructure.Api;
using Zenvitor.VideoEditor.Controls;
using Zenvitor.VideoEditor.Controls.Common;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using static Zenvitor.VideoEditor.Services.PlayerService;
using Zenvitor.VideoEditor.View;
using Newtonsoft.Json;
using ReactiveUI;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zenvitor.VideoEditor.ViewModel
{
    partial class OperatingViewModel : ReactiveObjectEx, IViewFor<PlayerServer>
    {
        #region ICommand

        /// <summary>
        /// WPF's Clipboard has to be used on the UI thread, so the copy is posted through
        /// SafeInvoke from the background task.
        /// </summary>
        private async Task TextCopyCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(() =>
            {
                // The token is checked once, before posting, so a cancellation after this point
                // does not stop the dispatched action.
                if (!token.IsCancellationRequested)
                {
                    Application.Current.SafeInvoke(new Action(() =>
                    {
                        if (SelectOutlinedText != null)
                        {
                            Clipboard.SetDataObject(SelectOutlinedText.SelectedText);
                        }
                    }));

                }
            }, token);
        }

        /// <summary>
        /// Pastes clipboard text at the caret position rather than over the selection; for example,
        /// Text "abcd" with SelectionStart 2 and clipboard "XY" becomes "abXYcd".
        /// </summary>
        private async Task TextPasteCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(() =>
            {
                if (!token.IsCancellationRequested)
                {
                    Application.Current.SafeInvoke(new Action(() =>
                    {
                        if (SelectOutlinedText != null)
                        {
                            IDataObject iData = Clipboard.GetDataObject();//剪切板数据  
                            // Only the plain-text format is pasted; any other clipboard content
                            // leaves the text unchanged.
                            if (iData.GetDataPresent(DataFormats.Text))
                            {
                                string textStr = (string)iData.GetData(DataFormats.Text);
                                int index = SelectOutlinedText.SelectionStart;
                                SelectOutlinedText.Text = $"{SelectOutlinedText.Text.Substring(0, index)}{ textStr }{ SelectOutlinedText.Text.Substring(index) }";
                            }
                        }
                    }));
                }
            }, token);
        }

        /// <summary>
        /// Uses the command parameter if it is a TrackItem, otherwise the first selected item; with
        /// neither, only the behaviour event is recorded.
        /// </summary>
        private async Task GreenCurtainCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                if (!token.IsCancellationRequested)
                {
                    BehaviorHelper.GreenCurtain.SetData("click_green_curtain_button",1);
                    var item = o as TrackItem ?? TrackItem.SelectedItems.FirstOrDefault();
                    if (item != null)
                    {
                        IsDisabledEditing = false;

                        var orginState = item.State.Value;
                        // The item is already in the GreenCurtain state when the message below
                        // reaches its listeners.
                        item.State.Value = EditState.GreenCurtain;

                        MessageBus.Current.SendMessage(item, "GreenCurtain");
                        // If the item is already the edit target, an InitSourceParam carrying the
                        // current PointPosition is sent on the same channel; otherwise the item is
                        // made the edit target instead.
                        if (TrackItem.ToEditItem.Value == item)
                        {
                            MessageBus.Current.SendMessage(new InitSourceParam("Operating GreenCurtainCommand", PointPosition), "GreenCurtain");
                        }
                        else
                        {
                            TrackItem.ToEditItem.Value = item;
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Same flow as the green-screen handler, but it accepts only MediaExtensionItem, either as
        /// the parameter or among the selected items.
        /// </summary>
        private async Task AdjustColorBtCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                if (!token.IsCancellationRequested)
                {
                    BehaviorHelper.GreenCurtain.SetData("click_adjust_color_button", 1);
                    var item = o as MediaExtensionItem ?? TrackItem.SelectedItems.OfType<MediaExtensionItem>().FirstOrDefault();
                    if (item != null)
                    {
                        IsDisabledEditing = false;

                        var orginState = item.State.Value;
                        item.State.Value = EditState.AdjustColor;

                        MessageBus.Current.SendMessage(item, "AdjustColor");
                        if (TrackItem.ToEditItem.Value == item)
                        {
                            MessageBus.Current.SendMessage(new InitSourceParam("Operating AdjustColorBtCommand", PointPosition), "AdjustColor");
                        }
                        else
                        {
                            TrackItem.ToEditItem.Value = item;
                            // A newly targeted item also clears EditingVideoItem; when the item
                            // was already the target, EditingVideoItem is left as it is.
                            TrackItem.EditingVideoItem.Value = null;
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// The branch is chosen by the IsDraw property. In draw mode the first selected MediaItem
        /// gets its default green-screen values and the cursor becomes No; otherwise its values are
        /// applied and the cursor returns to Arrow.
        /// </summary>
        private async Task SetDrawCommandImpl(bool param, CancellationToken token)
        {
            await Task.Run(() =>
            {
                if (IsDraw)
                {
                    Application.Current.SafeInvoke(new Action(() =>
                    {
                        var item = TrackItem.SelectedItems.FirstOrDefault();
                        if (item is MediaItem)
                        {
                            (item as MediaItem).SetGreenCurtainDefultValue();
                        }
                        ViewModelLocator.Instance.WindowMain.CursorStyle = Cursors.No;
                    }));
                }
                else
                {
                    Application.Current.SafeInvoke(new Action(() =>
                    {
                        var item = TrackItem.SelectedItems.FirstOrDefault();
                        if (item is MediaItem)
                        {
                            (item as MediaItem).SetGreenCurtainValue();
                        }
                        ViewModelLocator.Instance.WindowMain.CursorStyle = Cursors.Arrow;
                    }));
                }
            }, token);
        }

        /// <summary>
        /// Leaves draw mode, reads the colour of the screen pixel under the mouse, and on the UI
        /// thread passes it to SetAllItemGreenCurtainColor when at least one MediaItem is selected.
        /// </summary>
        private async Task SetDrawColorCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(() =>
            {
                IsDraw = false;

                NativeMethods.POINT point;
                NativeMethods.GetCursorPos(out point);
                // GetDC with a zero handle gives the device context of the whole screen, so the
                // cursor's screen coordinates can be used directly in GetPixel.
                IntPtr screenDc = NativeMethods.GetDC(IntPtr.Zero);
                var color = NativeMethods.GetPixel(screenDc, point.X, point.Y);

                // The screen DC is released right after the pixel is read, before the UI dispatch,
                // so it is not held while the colour is applied.
                NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);
                Application.Current.SafeInvoke(new Action(() =>
                {
                    var mediaItem = TrackItem.SelectedItems.OfType<MediaItem>().FirstOrDefault();
                    if (mediaItem != null)
                    {
                        SetAllItemGreenCurtainColor(color);
                    }
                }), token);
            }, token);
        }

        /// <summary>
        /// Leaves draw mode synchronously and restores the arrow cursor without touching any item
        /// values.
        /// </summary>
        public void ResetDrawType()
        {
            IsDraw = false;
            ViewModelLocator.Instance.WindowMain.CursorStyle = Cursors.Arrow;
        }

        /// <summary>
        /// Resets InitSourceCRC to an empty string unless the token is already cancelled.
        /// </summary>
        private async Task SimpleExportCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(() =>
            {
                if (!token.IsCancellationRequested)
                {
                    InitSourceCRC = "";
                }
            }, token);
        }
        #endregion

        #region Methord

        /// <summary>
        /// Records a behaviour flag, then shows a 682×268 OK dialog with the localized piracy tip.
        /// Dispatcher.Invoke runs the async delegate only until its first await, so this method
        /// returns while the dialog is still open.
        /// </summary>
        public void CommonNaviveTip()
        {
            BehaviorHelper.UploadBehavior(new Dictionary<object, object>{ { "system_start_check_nativetip_false", "1" } });
            Application.Current.Dispatcher.Invoke(new Func<Task>(async () =>
            {
                DialogContainer pinTipDialog = new DialogContainer(new TextBlock() { Width = 560, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = LanguageManager.Instance["PiracyTip"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, LanguageManager.Instance["popupTips"], "Pop/pop-attribute", LanguageManager.Instance["OpenOfficialWebsite"]);
                pinTipDialog.DialogButton = DialogButton.OK;
                pinTipDialog.Width = 682;
                pinTipDialog.Height = 268;
                var dialogResult = await DialogHostHelper.Show(pinTipDialog);
                var result = dialogResult.ToString() == "OK";
                // The product page opens once the dialog has been closed.
                Zenvitor.CommUtilities.Native.Utils.OpenPurcheUrl(Globals.Urls.Instance.ProductPage);//是的，打开官网
            }));

        }

        /// <summary>
        /// 是否仅仅导出音频
        /// </summary>
        /// <returns></returns>
        private bool IsOnlyExportAudio()
        {
            // Returns true only when some audio or recording track has items and no other track
            // does; an empty timeline returns false.
            bool isHavaOther = false;
            bool isHaveAudio = false;
            OutputMedia.Current.Value.Items.ForEach(track =>
            {
                if ((track is AudioTrack || track is RecordingTrack))
                {
                    if (track.Items.Count > 0)
                        isHaveAudio = true;
                }
                else
                {
                    if (track.Items.Count > 0)
                        isHavaOther = true;
                }
            });

            return !isHavaOther && isHaveAudio;
        }

        /// <summary>
        /// Can only turn CanRecordAudio on; it is never set back to false here.
        /// </summary>
        private void AudioDeviceModel_InitializeDone()
        {
            if (AudioDeviceModel.HasAudioRecordingDevice)
                CanRecordAudio = true;
        }

        /// <summary>
        /// Asks whether recorded voice should be noise-reduced. Cancel turns the setting off and
        /// returns true. OK turns it on, and if the passport is not activated it opens the VIP page
        /// and returns false. Settings are saved and the first-record flag is cleared on every
        /// path.
        /// </summary>
        private async Task<bool> CheckRecordVoiceLimited()
        {
            bool result = true;
            var pinTipDialog = new DialogContainer(new TextBlock() { Width = 560, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = LanguageManager.Instance["is_need_reducing_noise"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, LanguageManager.Instance["dubbing"], "Pop/pop-voice", "");
            pinTipDialog.DialogButton = DialogButton.OKCancel;
            pinTipDialog.Width = 682;
            pinTipDialog.Height = 268;
            var dialogResult = await DialogHostHelper.Show(pinTipDialog);
            var res = dialogResult.ToString() == "OK";
            if (!res)
            {
                Setting.Instance.RecAudioNoiseReduction = false;
            }
            else
            {
                if (!ViewModelLocator.Instance.Passport.IsActivated)
                {
                    // OpenVip is run synchronously on the UI dispatcher, since this method may
                    // resume off the UI thread after the dialog.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ViewModelLocator.Instance.Passport.OpenVip("noiseReductionVip");
                    });

                    result = false;
                }
                Setting.Instance.RecAudioNoiseReduction = true;
            }

            Setting.Instance.Save();

            ConfigFiles.IsFirstRecordVoice = false;
            ConfigFiles.Save();

            return result;
        }

        /// <summary>
        /// Checks CanSplit on the dispatcher at Normal priority, then subscribes, with no handlers,
        /// to the observable returned by SplitCommand.Execute.
        /// </summary>
        private async Task ExecuteSplitCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(new Action(() =>
            {
                if (CanSplit)
                {
                    SplitCommand.Execute(o).Subscribe();
                }
            }), token, DispatcherPriority.Normal);
        }

        private bool CanRecordAudioAtPosition(Tuple<double, bool> pos, Unit unit, OutputMedia outputMedia)
        {
            // True only when some RecordingTrack has no AudioItem strictly spanning pos.Item1; an
            // item at left 100 with width 50 blocks 101 through 149, but positions 100 and 150 are
            // free. A recording track whose Items is null gives null, which is not false, so it
            // never counts as free.
            if (outputMedia != null && outputMedia.Items?.Any(track => track is RecordingTrack && (track as RecordingTrack).Items?.OfType<AudioItem>().Any(b => b.TrackLeft.Value < pos.Item1 && b.TrackLeft.Value + b.TrackWidth.Value > pos.Item1) == false) == true)
            {
                return CanRecordAudio;
            }
            return false;
        }

        /// <summary>
        /// Lays out every track first, so the init-source message sent on "EditOnTrack" at
        /// PointPosition reflects the new layout; with no current media nothing happens.
        /// </summary>
        private void LayoutInitSourceCommandImpl(object p)
        {
            if (OutputMedia.Current.Value != null)
            {
                OutputMedia.Current.Value.Items.ForEach(track => track.Layout());
                MessageBus.Current.SendMessage(new InitSourceParam("OperatingViewModel LayoutInitSourceCommand", PointPosition), "EditOnTrack");
            }
        }

        private IDisposable SubscribeDuration(OutputMedia media)
        {
            // Falls back to Disposable.Empty when the media or its Duration is null, so callers
            // can always dispose the result.
            return media?.Duration?.Subscribe(OnDurationChanged) ?? Disposable.Empty;
        }

        private void OnDurationChanged(decimal dur)
        {
            var frameRate = TrackBasedObject.FrameRate.Value;
            // Sets TotalWidth to 480 × frameRate only when the duration times 4/3 is within 480
            // (for a positive frame rate). At 30 fps, duration 300 gives 12000 ≤ 14400, so
            // TotalWidth becomes 14400; duration 400 gives 16000 and leaves TotalWidth unchanged.
            if (!(dur * frameRate * 4 / 3 > 480 * frameRate))
            {
                TotalWidth = Convert.ToDouble(480 * frameRate);
            }
        }

        private void OnLanguageChanged(LanguageInfo lang)
        {
            // A language change only recomputes visibility.
            SetVisibility();
        }

        private void AddDescriptionAtPointPosition(DescriptionBase item)
        {
            var media = OutputMedia.Current.Value;

            // The first track in the current media that Match accepts for this item at
            // PointPosition is the target; with no media or no match, nothing is added.
            var track = media?.Items.FirstOrDefault(trk => trk.Match(item, PointPosition, false, false));

            DescriptionBase copy = null;
            // Deep-copies the item through JSON with type names written, so the concrete derived
            // type comes back behind the DescriptionBase cast; RunWithOutUndo keeps the copying
            // out of the undo history.
            App.ActionManager.RunWithOutUndo(() => copy = (DescriptionBase)item.JsonToString(true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All).JsonFromString<object>(null, DefaultValueHandling.Ignore));
            track?.AddDescriptionToTrack(copy, PointPosition, 0d);
        }

        /// <summary>
        /// Returns the value just assigned, which is always 0.
        /// </summary>
        private double ResetPointPosition()
        {
            return PointPosition = 0d;
        }

        /// <summary>
        /// Async void handler that awaits the internal init-source command with the shared
        /// Canceller token; every exception, including cancellation, is caught here so none escapes
        /// the async void method.
        /// </summary>
        private async void PlayInitSource(InitSourceParam o)
        {
            try
            {
                LogTo.Debug("Realy play!");
                await InternalInitSourceCommandImpl(o, Canceller.Token);
            }
            catch
            {
            }
        }
        #endregion
    }
}
