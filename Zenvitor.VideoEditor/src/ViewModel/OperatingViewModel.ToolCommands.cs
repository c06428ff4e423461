/*
 * Handles the editor's tool commands: mark point editing, custom subtitle style deletion, starting
 * and stopping voice recording, text-to-speech conversion, and switching track items into crop,
 * mosaic, zoom, duration, split or text-cut editing. Most handlers move their work onto the UI
 * thread with SafeInvokeAsync or run it in Task.Run, and then pass the chosen item on to editing
 * through TrackItem.ToEditItem or SetEditingTask. Text-to-speech runs from
 * AudioTextConvertCommandImpl to TextToAudio, then to ParaSet for the voice parameters, and then
 * to a progress dialog whose opened callback converts the items one at a time against a shared
 * time budget.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Controls.Common;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Record;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.PlatformServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zenvitor.VideoEditor.ViewModel
{
    partial class OperatingViewModel : ReactiveObjectEx, IViewFor<Services.PlayerService.PlayerServer>
    {
        /// <summary>
        /// Lets the user edit MarkDownPoint in a dialog. OK swaps the point with that position in
        /// MarkDownPoints for the edited copy. A Cancel result removes the point with that position
        /// from the list. Any other dialog result leaves both the list and MarkDownPoint as they
        /// were.
        /// </summary>
        private async Task EditMarkPointCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(async () =>
            {
                // The dialog edits this new object, filled field by field from MarkDownPoint, so
                // MarkDownPoint itself changes only when OK is pressed.
                var markdownPoint = new MarkdownPoint()
                {
                    Position = MarkDownPoint.Position,
                    Title = MarkDownPoint.Title,
                    Tag = MarkDownPoint.Tag,
                    MarkdownColor = MarkDownPoint.MarkdownColor,
                };
                // MarkDownPointColors is replaced with the same six ARGB hex strings each time,
                // before the dialog opens.
                MarkDownPointColors = new List<string>()
                {
                    "#FFF8D951","#FF007AFF", "#FF4CD964","#FFFF9500","#FFFF3A30","#FF5856D6"
                };
                var dialogHost = await Helper.DialogHostHelper.Show(new View.DialogContainerStyle2(markdownPoint,
                    Localization.Helper.LanguageManager.Instance["markpoint_editor"],
                    "Pop/pop-din-flag", View.DialogButton.OKCancel, "", Localization.Helper.LanguageManager.Instance["delete"])
                {
                    DialogButton = View.DialogButton.OKCancel,
                    Width = 682,
                    Height = 468
                });
                // The dialog result is compared to the DialogButton values by their string form.
                if (dialogHost.ToString() == View.DialogButton.OK.ToString())
                {
                    MarkDownPoint = markdownPoint;
                    // List entries are matched by Position alone. The edited copy's Position is
                    // used, and it was copied from the original point.
                    var deleteItem = MarkDownPoints.Where(item => item.Position == MarkDownPoint.Position).FirstOrDefault();
                    MarkDownPoints.Remove(deleteItem);
                    MarkDownPoints.Add(MarkDownPoint);
                }
                else if (dialogHost.ToString() == View.DialogButton.Cancel.ToString())
                {
                    // The Cancel result removes the point with that position and does not replace
                    // it, so this button works as a delete.
                    var deleteItem = MarkDownPoints.Where(item => item.Position == markdownPoint.Position).FirstOrDefault();
                    MarkDownPoints.Remove(deleteItem);
                }
            }, token);
        }

        /// <summary>
        /// Acts only when the argument is a TextStyle that is in SegmentBase.SubtitleStyles. It
        /// removes the style from that collection and then deletes the style's files under
        /// App.CustomStylePath, all on the UI thread.
        /// </summary>
        private async Task DeleteCustomStyleCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                var textStyle = o as TextStyle;
                if (textStyle is not null && SegmentBase.SubtitleStyles.Contains(textStyle))
                {
                    SegmentBase.SubtitleStyles.Remove(textStyle);
                    // Both files are named after the style. For a style named "Bold" the files are
                    // "Bold.png" and "Bold.json". A file that does not exist is skipped.
                    var imagePath = Path.Combine(App.CustomStylePath, textStyle.Name + ".png");
                    var backupStylePath = Path.Combine(App.CustomStylePath, textStyle.Name + ".json");
                    // Any exception from the file deletes is caught and ignored. The style is
                    // already gone from the collection at that point, whatever happens to the
                    // files.
                    try
                    {
                        if (File.Exists(imagePath))
                        {
                            File.Delete(imagePath);
                        }
                        if (File.Exists(backupStylePath))
                        {
                            File.Delete(backupStylePath);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }, token);
        }

        /// <summary>
        /// Toggles dubbing. If no recording is in progress, it checks for a recording device and
        /// the first-record limit, then sets IsDubbing and shows the recording panel. If a
        /// recording is already in progress, it only clears IsDubbing.
        /// </summary>
        private async Task DubbingCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(async () =>
            {
                // This analytics entry is written on both branches, including the ones that return
                // early.
                BehaviorHelper.Record.SetData("Record", "record_Audio");
                //配音-录制
                if (!RecordManager.IsRecording)
                {
                    // The device list is refreshed first, so HasAudioRecordingDevice below
                    // reflects the devices attached right now.
                    RecordManager.RecorderDevicesRefresh();
                    if (!Model.AudioDeviceModel.HasAudioRecordingDevice)
                    {
                        var content = new TextBlock
                        {
                            Width = 560,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            Text = LanguageManager.Instance["record_tip"],
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        };
                        View.DialogContainer dialogContainer = new View.DialogContainer(content, LanguageManager.Instance["popupTips"], "Pop/pop-attribute", "")
                        {
                            DialogButton = View.DialogButton.OK,
                            Width = 682,
                            Height = 268,
                        };
                        await Helper.DialogHostHelper.Show(dialogContainer);
                        // With no recording device, the tip dialog is shown and IsDubbing stays
                        // unchanged.
                        return;
                    }
                    // The limit check runs only while ConfigFiles.IsFirstRecordVoice is set. A
                    // false result ends the command without starting dubbing.
                    if (ConfigFiles.IsFirstRecordVoice)
                    {
                        var check = await CheckRecordVoiceLimited();
                        if (!check)
                        {
                            return;
                        }
                    }
                    // When the passport is not activated, noise reduction is switched off before
                    // it is read. So the "ReduceNoise" entry below is written only for activated
                    // users who have it enabled.
                    if (!ViewModelLocator.Instance.Passport.IsActivated)
                    {
                        Model.Setting.Instance.RecAudioNoiseReduction = false;
                    }
                    if (Model.Setting.Instance.RecAudioNoiseReduction)
                    {
                        BehaviorHelper.Record.SetData("ReduceNoise", "1");
                    }
                    this.IsDubbing = true;
                    RecordingViewMoel.Instance.IsRecordingShow = true;
                }
                else
                {
                    this.IsDubbing = false;
                }
            }, token);
        }

        /// <summary>
        /// Same toggle as DubbingCommandImpl, without the device refresh, the no-device dialog or
        /// showing the recording panel.
        /// </summary>
        private async Task DubbingCommandImpl2(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(async () =>
            {
                //配音-录制
                BehaviorHelper.Record.SetData("Record", "record_Audio");
                if (!RecordManager.IsRecording)
                {
                    if (ConfigFiles.IsFirstRecordVoice)
                    {
                        var check = await CheckRecordVoiceLimited();
                        if (!check)
                        {
                            return;
                        }
                    }
                    if (!ViewModelLocator.Instance.Passport.IsActivated)
                    {
                        Model.Setting.Instance.RecAudioNoiseReduction = false;
                    }
                    if (Model.Setting.Instance.RecAudioNoiseReduction)
                    {
                        BehaviorHelper.Record.SetData("ReduceNoise", "1");
                    }
                    this.IsDubbing = true;
                }
                else
                {
                    this.IsDubbing = false;
                }
            }, token);
        }

        /// <summary>
        /// Pauses the main player. If any TextItem is selected, it converts the selection through
        /// TextToAudio. Otherwise it only changes the selection on recording, video and image
        /// tracks, and converts nothing.
        /// </summary>
        private async Task AudioTextConvertCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(async () =>
            {
                //文字转音频
                BehaviorHelper.TextAudioConvert.SetData("AudioTextConvertButton", "1");
                Services.PlayerService.SetPlaying(PlayerService.MainPlayer, false);
                // Counts TextItems across the whole TrackItem.SelectedItems collection, whichever
                // track they are on.
                var countSelected = TrackItem.SelectedItems.Where(select => { return select is TextItem; }).Count();
                if (countSelected > 0)
                {
                    await TextToAudio();
                    return;
                }
                OutputMedia.Current.Value.Items.OfType<AudioTrack>().ForEach(async track =>
                {
                    // Without selected text, items on the track that takes text-to-speech audio are
                    // deselected.
                    if (track is RecordingTrack)
                    {
                        track.Items.ToList().ForEach(item =>
                        {
                            if (item.IsSelected.Value)
                            {
                                item.IsSelected.Value = false;
                            }
                        });
                    }
                });
                // On each video track, a TextItem is deselected if any MediaExtensionItem on that
                // same track is selected. For example, a selected clip and a selected caption on
                // one track leave only the clip selected.
                OutputMedia.Current.Value.Items.OfType<VideoTrack>().ForEach(async track =>
                {
                    track.Items.ForEach(item =>
                    {
                        if ((item is TextItem))
                        {
                            bool hasSelectedMedia = false;
                            track.Items.ToList().ForEach(item2 =>
                            {
                                if (item2.IsSelected.Value == true && item2 is MediaExtensionItem)
                                {
                                    hasSelectedMedia = true;
                                }
                            });
                            if (hasSelectedMedia)
                            {
                                item.IsSelected.Value = false;
                            }
                        }
                    });
                });

                // Image tracks follow the same rule as video tracks above.
                OutputMedia.Current.Value.Items.OfType<ImageTrack>().ForEach(async track =>
                {
                    track.Items.ForEach(item =>
                    {
                        if ((item is TextItem))
                        {
                            bool hasSelectedMedia = false;
                            track.Items.ToList().ForEach(item2 =>
                            {
                                if (item2.IsSelected.Value == true && item2 is MediaExtensionItem)
                                {
                                    hasSelectedMedia = true;
                                }
                            });
                            if (hasSelectedMedia)
                            {
                                item.IsSelected.Value = false;
                            }
                        }
                    });
                });
            }, token);
        }

        /// <summary>
        /// Converts the selected TextItems on text tracks to speech and returns how many succeeded.
        /// It first drops items that are too short. It then checks the interface language, checks
        /// the time budget and asks for voice parameters. Finally it runs the conversions inside a
        /// progress dialog. Each early exit returns 0.
        /// </summary>
        public async Task<int> TextToAudio()
        {
            var convertCount = 0;
            var lastErrorType = 0;
            var textlist = new List<TrackItem>();
            var lengthOutRemoveCount = 0;
            // Collects the selected text items. A selected item shorter than 0.8 is removed from
            // TrackItem.SelectedItems and deselected. For example, an item of 0.5 is dropped and
            // counted, while an item of 1.2 is queued for conversion.
            OutputMedia.Current.Value.Items.OfType<TextTrack>().ForEach(track =>
            {
                track.Items.ToList().ForEach(async item =>
                {
                    if (item.IsSelected.Value == true && ((TextItem)item).Duration.Value < 0.8M)
                    {
                        TrackItem.SelectedItems.Remove(item);
                        item.IsSelected.Value = false;
                        lengthOutRemoveCount++;
                        return;
                    }
                    if (item is TextItem && item.IsSelected.Value)
                    {
                        textlist.Add(item);
                    }
                });
            });
            // One "length_out" message covers all dropped items, however many there are. The
            // remaining items still go on to conversion.
            if (lengthOutRemoveCount > 0)
            {
                //提示无法转换音频（弹出框含一个 Label 提示文字和 OK 按钮） 
                var content = new TextBlock
                {
                    Width = 560,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Text = Localization.Helper.LanguageManager.Instance["length_out"],
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                View.DialogContainer dialogContainer = new View.DialogContainer(content, "", "Pop/pop-attribute", "")
                {
                    DialogButton = View.DialogButton.OK,
                    Width = 682,
                    Height = 268,
                };
                await Helper.DialogHostHelper.Show(dialogContainer);
            }

            // Everything below runs only if at least one item is left after the length filter.
            if (textlist.Count > 0)
            {
                #region
                var textToSoundConvert = new Model.FileConverter();
                textToSoundConvert.Total = 1;
                var tokenSource = new CancellationTokenSource();
                // 每个对象的进度。
                double progressPerItem = textToSoundConvert.Total / textlist.Count;
                var canConvertTime = int.MaxValue;
                // Only these five interface languages can convert. Any other language shows
                // "other_language" and returns 0 before any limit check or voice dialog.
                if (!(ConfigFiles.Language == "ChineseSimplified" || ConfigFiles.Language == "English" || ConfigFiles.Language == "ChineseTraditional" || ConfigFiles.Language == "Japanese" || ConfigFiles.Language == "Spanish"))
                {
                    var content = new TextBlock
                    {
                        Width = 560,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        Text = Localization.Helper.LanguageManager.Instance["other_language"],
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    View.DialogContainer dialogContainer = new View.DialogContainer(content, Localization.Helper.LanguageManager.Instance["audio_converting"], "Pop/pop-attribute", "")
                    {
                        DialogButton = View.DialogButton.OK,
                        Width = 682,
                        Height = 268,
                    };
                    await Helper.DialogHostHelper.Show(dialogContainer);
                    return convertCount;
                }
                // DrateVan builds use their own yes/no limit check and do not estimate duration.
                if (App.IsDrateVan)
                {
                    var check = await GlobalVariable.DrateVanConvertlimit();
                    if (!check)
                    {
                        return convertCount;
                    }
                }
                else
                {
                    double estimatedDuration = 0;
                    textlist.ForEach(text =>
                    {
                        estimatedDuration += Math.Ceiling(GlobalVariable.TextDurationCalculat(((TextItem)text).GetTextData().Length));
                    });
                    // Each item's estimated duration is rounded up before summing, so estimates of
                    // 2.1 and 3.4 count as 3 + 4 = 7, not 6. The checked cast throws
                    // OverflowException if the returned limit is beyond the int range. In the
                    // DrateVan branch canConvertTime keeps int.MaxValue, so the check below never
                    // stops that branch.
                    canConvertTime = checked((int)Math.Ceiling(await GlobalVariable.AudioTextConvertlimit(estimatedDuration)));
                }
                // A budget of zero or less ends the method without converting and without a
                // message here.
                if (canConvertTime <= 0)
                {
                    return convertCount;
                }
                // ParaSet returns null when the user dismisses its voice dialog. Then no progress
                // dialog opens and 0 is returned.
                var textToAudioPara = await ParaSet();
                if (textToAudioPara != null)
                {
                    textToSoundConvert.FileName = Localization.Helper.LanguageManager.Instance["is-converting"];
                    // The progress dialog has only a Cancel button. The conversion starts in its
                    // opened callback, so the loop runs only once the dialog is on screen.
                    await Helper.DialogHostHelper.Show(new View.DialogContainer(textToSoundConvert, Localization.Helper.LanguageManager.Instance["text_to_audio"], "Pop/converting", "")
                    {
                        DialogButton = View.DialogButton.Cancel,
                    },
                    (object o, MaterialDesignThemes.Wpf.DialogOpenedEventArgs d) =>
                    {
                        // The work is started with Task.Run and marshalled straight back onto the
                        // UI thread. There each item's conversion is awaited in turn, so items are
                        // processed one at a time, in list order.
                        Task.Run(async () =>
                        {
                            VideoEditor.Infrastructure.Extension.UIExt.SafeInvoke(Application.Current, new Action(async () =>
                            {
                                if (textToAudioPara != null)
                                {
                                    // The seconds the user agreed to, shown when they run out.
                                    var timeLimit = canConvertTime;
                                    // Each call receives the budget that is left. For example,
                                    // with 60 seconds and a first item charging 25, the second
                                    // item is offered 35.
                                    foreach (var t in textlist)
                                    {
                                        if (tokenSource.IsCancellationRequested)
                                        {
                                            d.Session.Close(false);
                                            break;
                                        }
                                        // TextItem.TextToAudio puts the speech on the recording
                                        // track and returns the seconds charged, or a failure
                                        // code. Codes -4 (no time left) and -3 show a message and
                                        // end the whole loop. Any other failure skips only this
                                        // item and the loop continues with the next one.
                                        var retCode = await ((TextItem)t).TextToAudio(textToAudioPara, canConvertTime);
                                        // A positive return value counts as a success and is
                                        // subtracted from the remaining budget.
                                        if (retCode > 0)
                                        {
                                            convertCount++;
                                            canConvertTime -= retCode;
                                        }
                                        else
                                        {
                                            if (retCode == -4)
                                            {
                                                lastErrorType = retCode;
                                                var content2 = new TextBlock
                                                {
                                                    Width = 560,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    TextAlignment = TextAlignment.Center,
                                                    Text = Localization.Helper.LanguageManager.Instance["size_limited"] + timeLimit + Localization.Helper.LanguageManager.Instance["seconds"],
                                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                                };
                                                View.DialogContainer dialogContainer = new View.DialogContainer(content2, string.Empty, "Pop/pop-attribute", "")
                                                {
                                                    DialogButton = View.DialogButton.OK,
                                                    Width = 682,
                                                    Height = 268,
                                                };
                                                // The message dialog is not awaited, so the loop
                                                // stops at once while the message stays open.
                                                Helper.DialogHostHelper.Show(dialogContainer);
                                                break;
                                            }
                                            else if (retCode == -3)
                                            {
                                                lastErrorType = retCode;
                                                //提示转换失败（弹出框含一个 Label 提示文字和 OK 按钮）
                                                var content = new TextBlock
                                                {
                                                    Width = 560,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    TextAlignment = TextAlignment.Center,
                                                    Text = Localization.Helper.LanguageManager.Instance["convert_failed"],
                                                    HorizontalAlignment = HorizontalAlignment.Center,
                                                    VerticalAlignment = VerticalAlignment.Center
                                                };
                                                View.DialogContainer dialogContainer = new View.DialogContainer(content, "", "Pop/pop-attribute", "")
                                                {
                                                    DialogButton = View.DialogButton.OK,
                                                    Width = 682,
                                                    Height = 268,
                                                };
                                                // As with -4, this message is not awaited and the
                                                // loop ends right away.
                                                Helper.DialogHostHelper.Show(dialogContainer);
                                                break;
                                            }
                                        }
                                        // Progress also advances for items that failed with a code
                                        // other than -4 or -3, because those items fall through to
                                        // this line.
                                        textToSoundConvert.Progress += progressPerItem;
                                    }
                                    // Progress is set to Total after the loop, whether it finished
                                    // every item or stopped early.
                                    textToSoundConvert.Progress = textToSoundConvert.Total;
                                    // Closes the progress dialog after the loop.
                                    if (!d.Session.IsEnded) d.Session.Close(true);
                                }
                                // Any exception thrown while closing the session on cancellation
                                // is caught and ignored.
                                try
                                {
                                    if (tokenSource.IsCancellationRequested) d.Session.Close(false);
                                }
                                catch (Exception ex)
                                {
                                }
                            }));
                        }, tokenSource.Token);
                    });
                }
                #endregion
            }

            // A conversion failure is reported again here only when nothing converted and the last
            // error recorded was -3. A time-limit stop (-4) gets no second message.
            if (convertCount == 0)
            {
                if (lastErrorType == -3)
                {
                    //提示转换失败（弹出框含一个 Label 提示文字和 OK 按钮）
                    var content = new TextBlock
                    {
                        Width = 560,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        Text = Localization.Helper.LanguageManager.Instance["convert_failed"],
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    View.DialogContainer dialogContainer = new View.DialogContainer(content, "", "Pop/pop-attribute", "")
                    {
                        DialogButton = View.DialogButton.OK,
                        Width = 682,
                        Height = 268,
                    };
                    await Helper.DialogHostHelper.Show(dialogContainer);
                }
            }
            // The analytics success entry records the number of converted items, written as a
            // string.
            if (convertCount > 0)
            {
                BehaviorHelper.TextAudioConvert.SetData("Text2AideoSuccess", convertCount.ToString());
            }
            return convertCount;
        }

        /// <summary>
        /// Builds the "voice" and "speech_rate" parameters from the ConfigFiles voice settings.
        /// While TextToAudioDontAskMore is 0, it first shows a selection dialog filled with the
        /// saved choices. OK saves the new choices, and any other result returns null. Once the
        /// flag is 1, the saved settings are used without asking.
        /// </summary>
        private async Task<Dictionary<string, string>> ParaSet()
        {
            Dictionary<string, string> textToAudioPara = new Dictionary<string, string>();
            // The selection model is created for the current interface language and preselects the
            // voice, speed and voice language saved in ConfigFiles.
            TextToAudioSelectModel textToAudioSelect = new TextToAudioSelectModel(ConfigFiles.Language);
            textToAudioSelect.SelectVoiceByVoiceType(ConfigFiles.VoiceType, ConfigFiles.VoiceSpeed, ConfigFiles.VoiceLanguage);

            if (ConfigFiles.TextToAudioDontAskMore == 0)
            {
                var dialogContainer = new View.DialogContainer(textToAudioSelect, Localization.Helper.LanguageManager.Instance["popupTips"], "Pop/pop-attribute", "")
                {
                    DialogButton = View.DialogButton.OK,
                    Width = 682,
                    Height = 368,
                };
                ((CheckBox)((dynamic)dialogContainer).dontAskMoreCk1).Visibility = Visibility.Visible;
                // The don't-ask checkbox is shown just before the dialog opens, so the user can
                // stop this dialog from appearing again.
                var dialogHost = await Helper.DialogHostHelper.Show(dialogContainer);
                if (dialogHost.ToString() == View.DialogButton.OK.ToString())
                {
                    ConfigFiles.VoiceType = textToAudioSelect.Voice.VoiceIndex;
                    ConfigFiles.VoiceSpeed = textToAudioSelect.Speed;
                    ConfigFiles.VoiceLanguage = textToAudioSelect.SelecteLanguage.LanguageName;
                    // The checkbox sets the flag both ways, so OK with the box unticked keeps the
                    // dialog appearing next time.
                    if (((CheckBox)((dynamic)dialogContainer).dontAskMoreCk1).IsChecked == true)
                    {
                        ConfigFiles.TextToAudioDontAskMore = 1;
                    }
                    else
                    {
                        ConfigFiles.TextToAudioDontAskMore = 0;
                    }
                    // Settings are saved only on OK. This happens after ConfigFiles has been
                    // updated.
                    Model.Setting.Instance.Save();
                }
                else
                {
                    return null;
                }
            }
            // Maps the saved voice index to a voice name. The indices are not contiguous (0–2,
            // 5–7, 10, 20). Any other index, such as 3, gets the same voice as 0.
            switch (ConfigFiles.VoiceType)
            {
                case 0:
                    textToAudioPara.Add("voice", "Aixia");
                    break;
                case 1:
                    textToAudioPara.Add("voice", "Sicheng");
                    break;
                case 2:
                    textToAudioPara.Add("voice", "Sitong");
                    break;
                case 10:
                    textToAudioPara.Add("voice", "Luna");
                    break;
                case 20:
                    textToAudioPara.Add("voice", "Luca");
                    break;
                case 5:
                    textToAudioPara.Add("voice", "Tomoka");
                    break;
                case 6:
                    textToAudioPara.Add("voice", "Tomoya");
                    break;
                case 7:
                    textToAudioPara.Add("voice", "Shanshan");
                    break;
                default:
                    textToAudioPara.Add("voice", "Aixia");
                    break;
            }
            // Maps speed 0, 1 and 2 to rates -500, -250 and 0. Any other value gets -250, the same
            // as speed 1.
            switch (ConfigFiles.VoiceSpeed)
            {
                case 0:
                    textToAudioPara.Add("speech_rate", "-500");
                    break;
                case 1:
                    textToAudioPara.Add("speech_rate", "-250");
                    break;
                case 2:
                    textToAudioPara.Add("speech_rate", "0");
                    break;
                default:
                    textToAudioPara.Add("speech_rate", "-250");
                    break;
            }
            return textToAudioPara;
        }

        /// <summary>
        /// Re-enables editing only when all three hold: the flyout is visible, an item is being
        /// edited, and the main player is not playing. A null playing state counts as not playing.
        /// If the playhead is outside the edited item, the player first seeks to the item's start.
        /// </summary>
        public void SetEditorNotDisabled()
        {
            if (FlyoutContainer.Instance.Visibility == Visibility.Visible)
            {
                if (TrackItem.EditingItem.Value != null)
                {
                    if (!Services.PlayerService.GetPlaying(PlayerService.MainPlayer).GetValueOrDefault())
                    {
                        var editingItem = TrackItem.EditingItem.Value as TrackItem;
                        // The item covers TrackLeft to TrackLeft + TrackWidth, inclusive at both
                        // ends. A playhead exactly on either edge counts as inside, so no seek
                        // happens.
                        if (!(editingItem.TrackLeft.Value <= PointPosition && editingItem.TrackLeft.Value + editingItem.TrackWidth.Value >= PointPosition))
                        {
                            // TrackLeft is divided by FrameRate to get the player position. For
                            // example, a TrackLeft of 150 at a FrameRate of 30 seeks to 5.0.
                            Services.PlayerService.SetProgress(PlayerService.MainPlayer, Convert.ToDouble(Convert.ToDecimal(editingItem.TrackLeft.Value) / TrackBasedObject.FrameRate.Value)); // 当前编辑片段截取区域的开始点
                        }
                        IsDisabledEditing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Puts a media item into crop state. It uses the argument, or else the first selected
        /// MediaExtensionItem, and sends the item's crop on the MessageBus under "CropOnTrack". A
        /// new item is handed to ToEditItem. If the item is already ToEditItem, editing is
        /// refreshed only when it has just entered crop state.
        /// </summary>
        private async Task CropCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                if (token.IsCancellationRequested) return;
                var item = o as MediaExtensionItem
                    ?? TrackItem.SelectedItems.OfType<MediaExtensionItem>().FirstOrDefault();
                if (item is not null)
                {
                    // The old state must be read before it is overwritten on the next line, or the
                    // refresh check below could never be true.
                    var wasOutsideCrop = item.State.Value != EditState.Crop;
                    item.State.Value = Model.Track.EditState.Crop;
                    var crop = item.Crop;
                    MessageBus.Current.SendMessage(crop, "CropOnTrack");
                    if (TrackItem.ToEditItem.Value != item)
                    {
                        TrackItem.ToEditItem.Value = item;
                    }
                    else
                    {
                        if (wasOutsideCrop && item is not null)
                        {
                            await SetEditingTask(item);
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Adds a zoom at the playhead only when the current track is a video or image track. Any
        /// other track type does nothing and records no analytics.
        /// </summary>
        private async Task ZoomCommandImpl(object o, CancellationToken token)
        {
            if (OutputMedia.Current.Value.CurrentTrack is VideoTrack)
            {
                BehaviorHelper.Edit.SetData("EditZoom", 1);
                (OutputMedia.Current.Value.CurrentTrack as VideoTrack).AddZoom(this.PointPosition);
            }
            if (OutputMedia.Current.Value.CurrentTrack is ImageTrack)
            {
                BehaviorHelper.Edit.SetData("EditZoom", 1);
                (OutputMedia.Current.Value.CurrentTrack as ImageTrack).AddZoom(this.PointPosition);
            }
            await Task.Yield();
        }

        /// <summary>
        /// Puts an item into mosaic state. It uses the argument, or else the first selected
        /// IEditableSubVideo, then sends the item's mosaic on the MessageBus under "MosaicOnTrack".
        /// The hand-off to ToEditItem or SetEditingTask works the same way as in CropCommandImpl.
        /// </summary>
        private async Task MosaicCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                if (token.IsCancellationRequested) return;
                var item = o as IEditableSubVideo
                    ?? TrackItem.SelectedItems.OfType<IEditableSubVideo>().FirstOrDefault();
                if (item != null)
                {
                    BehaviorHelper.Edit.SetData("EditMosaic", 1);
                    var wasOutsideMosaic = item.State.Value != EditState.Mosaic;
                    item.State.Value = EditState.Mosaic;
                    var mosaic = item.Mosaic;
                    // If the mosaic has regions but none is selected, the last one is selected, so
                    // a region is always active when mosaic editing opens. Count > 0 guarantees
                    // LastOrDefault returns an item.
                    if (mosaic.Items.Count > 0)
                    {
                        if (!mosaic.Items.Any(m => m.IsSelected.Value))
                        {
                            mosaic.Items.LastOrDefault().IsSelected.Value = true;
                        }
                    }
                    MessageBus.Current.SendMessage(mosaic, "MosaicOnTrack");
                    if (TrackItem.ToEditItem.Value != item)
                    {
                        TrackItem.ToEditItem.Value = item as TrackItem;
                    }
                    else
                    {
                        if (wasOutsideMosaic && item is TrackItem)
                        {
                            await SetEditingTask(item as TrackItem);
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Opens duration editing on the argument, or else on the first selected item, on the UI
        /// thread. Analytics are recorded only for media items. An item that is already ToEditItem
        /// is refreshed through SetEditingTask; any other item is set as ToEditItem after a
        /// one-millisecond delay.
        /// </summary>
        private async Task EditStartDurationCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                if (token.IsCancellationRequested) return;
                var trackItem = o as TrackItem
                    ?? TrackItem.SelectedItems.FirstOrDefault();
                if (trackItem != null)
                {
                    await Application.Current.SafeInvokeAsync(async () =>
                    {
                        var media = trackItem as MediaExtensionItem;
                        if (media is not null)
                        {
                            BehaviorHelper.Edit.SetData("EditDuration", 1);
                        }
                        if (TrackItem.ToEditItem.Value == trackItem)
                        {
                            await SetEditingTask(trackItem);
                        }
                        else
                        {
                            await Task.Delay(1);
                            TrackItem.ToEditItem.Value = trackItem;
                        }
                    }, token);
                }
            }, token);
        }

        /// <summary>
        /// Marks the argument, or else the first selected item, as filling its track. Editing is
        /// refreshed only if that item is already ToEditItem. Otherwise nothing else changes.
        /// </summary>
        private async Task SetDurationFillTrackCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                if (token.IsCancellationRequested) return;
                var item = o as TrackItem
                    ?? TrackItem.SelectedItems.FirstOrDefault();
                if (item != null)
                {
                    BehaviorHelper.Edit.SetData("EditDuration", 1);
                    item.IsFillTrack.Value = true;
                    if (TrackItem.ToEditItem.Value == item)
                    {
                        await SetEditingTask(item);
                    }
                }
            }, token);
        }

        /// <summary>
        /// Splits the argument, or else the first selected item, at the playhead. A null result
        /// from Split means no split took place, and then editing is not refreshed.
        /// </summary>
        private async Task CutCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                // The analytics entry is written before the cancellation and null checks, so it is
                // recorded even when nothing is split.
                BehaviorHelper.Edit.SetData("EditCut", 1);
                if (token.IsCancellationRequested) return;
                var item = o as TrackItem
                    ?? TrackItem.SelectedItems.FirstOrDefault();
                if (item is null) return;
                var splitItem = item.Split(PointPosition);
                if (splitItem != null)
                {
                    await SetEditingTask(item);
                }
            }, token);
        }

        /// <summary>
        /// On the UI thread, calls Cut on SelectOutlinedText and then removes its selected range
        /// from Text. Nothing happens when SelectOutlinedText is null.
        /// </summary>
        private async Task TextCutCutCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(() =>
            {
                if (token.IsCancellationRequested) return;
                Application.Current.SafeInvoke(() =>
                {
                    var outLineText = SelectOutlinedText;
                    if (outLineText != null)
                    {
                        outLineText.Cut();
                        var text = outLineText.Text;
                        // The range is read after Cut. For example, Text "hello world" with
                        // SelectionStart 6 and SelectionLength 5 becomes "hello ".
                        outLineText.Text = text.Remove(outLineText.SelectionStart, outLineText.SelectionLength);
                    }
                });
            }, token);
        }
    }
}
