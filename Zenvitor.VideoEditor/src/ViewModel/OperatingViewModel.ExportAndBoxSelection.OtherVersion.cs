/*
 * Holds box selection, timeline export, subtitle export and material replacement. Each command
 * runs off the calling thread, through Task.Run or the application dispatcher. The two exports
 * don't write files themselves: they fill a parameter object from licence checks, player state and
 * the timeline, then send it on the MessageBus to a separate export handler. Replacement groups
 * the visible items into per-layer collections by ZIndex.
 */
using Anotar.Log4Net;
using Zenvitor.Infrastructure.Api;
using Zenvitor.VideoEditor.Controls;
using Zenvitor.VideoEditor.Controls.Common;
using Zenvitor.VideoEditor.Controls.Dialog;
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
        /// <summary>
        /// The selected items are copied to an array first, so the same items can be put back after
        /// UnselectTracks, each with InitSourceSelected applied, before the anchor is selected.
        /// </summary>
        private static async Task BoxSelectionCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(() =>
            {
                var items = TrackItem.SelectedItems.ToArray();
                TrackItem.UnselectTracks();
                foreach (var item in items)
                {
                    item.InitSourceSelected();
                }
                TrackItem.SelectedItems.AddRange(items);
                AnchorLine.SelectAnchor();
            }, token);
        }

        /// <summary>
        /// Builds the export settings dictionary and sends it on the EditorSelece channel; a
        /// caller-supplied dictionary is filled in place, otherwise a new one is made.
        /// </summary>
        private async Task ExportCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                if (!token.IsCancellationRequested)
                {
                    BehaviorHelper.Export.SetData("export_clip_on_time_line", 1);

                    var param = o as Dictionary<string, object> ?? new Dictionary<string, object>();
                    // The folder name comes from the current tick count, under the temp path's
                    // cache\edit folder.
                    var editpath = Path.Combine(Path.GetTempPath(), "cache", "edit", DateTime.Now.Ticks.ToString());

                    var access = await LicenseHelper.CanFunctionExecute(Functions.ExportNoAds);
                    // No watermark when the no-ads licence passes or the timeline length is at
                    // most 15000; otherwise the second licence result decides, so a length of
                    // 20000 with both results failing gives isWatermark = true.
                    if (access.Item1 == ActivableResult.Success || OutputMedia.Current.Value.Length.Value <= 15000)
                    {
                        param["isWatermark"] = false;
                    }
                    else
                    {
                        param["isWatermark"] = access.Item2 != ActivableResult.Success;
                    }

                    param["IsOnlyAudio"] = IsOnlyExportAudio();

                    //如果当前播放器service不为空
                    if (ViewModelLocator.Instance.TrackViewModel.VideoPlayerService != null)
                    {
                        var service = ViewModelLocator.Instance.TrackViewModel.VideoPlayerService;
                        // A player that is not prepared sends InitSourceCommand as null and adds
                        // no VideoTrack layers.
                        if (!service.IsPrepared)
                        {
                            param["InitSourceCommand"] = null;
                        }
                        else
                        {
                            var player = service.PlayerViewModel;

                            if (player != null)
                            {
                                var list = new List<TrackItem>();
                                TrackItem[] items = null;
                                // The player's items are ordered by ZIndex, then copied into one
                                // list with every video item first and all other items after it,
                                // each part keeping that order.
                                items = player.Service.GetItems().OrderBy(i => i.ZIndex).ToArray();
                                var vlist = items.OfType<VideoTrackItem>().ToArray();
                                for (var i = 0; i < vlist.Length; i++)
                                    list.Add(vlist[i]);

                                var tlist = items.Where(i => !(i is VideoTrackItem)).ToArray();
                                for (var i = 0; i < tlist.Length; i++)
                                    list.Add(tlist[i]);

                                Array.Sort(tlist, (x, y) => x.ZIndex.CompareTo(y.ZIndex));

                                var list2 = new List<ReactiveCollection<TrackItem>>();
                                var count = 0;
                                for (var i = 0; i < list.Count;)
                                {
                                    var subList = new ReactiveCollection<TrackItem>();
                                    for (var j = 0; j < list.Count; j++)
                                    {
                                        if (i < list.Count && ((count == list[i].ZIndex) && list[i].Visibility == Visibility.Visible))
                                        {
                                            subList.Add(list[i]);
                                        }
                                        i++;
                                    }
                                    list2.Add(subList);
                                    i = 0;
                                    count += 1;
                                }

                                param["VideoTrack"] = list2;
                            }
                        }
                    }

                    // The CRC, a fresh InitSourceParam, the export folder and the play-head
                    // position go with every message, whatever the player state.
                    param["InitSourceCRC"] = InitSourceCRC;
                    param["InitSourceParams"] = new InitSourceParam("OperatingViewModel ExportCommand");
                    param["ExportPath"] = editpath;
                    param["PointPosition"] = PointPosition;

                    MessageBus.Current.SendMessage(param, ConstantMessageBus.Current.EditorSelece);
                }
            }, token);
        }

        /// <summary>
        /// Raises the IsBusy message first; the export goes ahead when items are selected or the
        /// timeline has no video track, and otherwise clears IsBusy and shows the NotSubtitle
        /// message.
        /// </summary>
        private async Task ExportSubtitleCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(() =>
            {
                if (!token.IsCancellationRequested)
                {
                    MessageBus.Current.SendMessage(true, "IsBusy");
                    TrackItem[] items = TrackItem.SelectedItems.ToArray();
                    if (items.Length > 0 || OutputMedia.Current.Value.Items.Count(i => i.Kind == TrackKind.Video) == 0)
                    {
                        string watermarkPath = Path.Combine(Path.GetTempPath(), "cache", "watermark");
                        // Any cached watermark folder is deleted with its contents before export.
                        if (Directory.Exists(watermarkPath))
                        {
                            Directory.Delete(watermarkPath, true);
                        }

                        string path = Path.Combine(Path.GetTempPath(), "cache", "edit", DateTime.Now.Ticks.ToString());

                        InitSourceParam param;

                        // While the green-curtain state says CanDelete is false, the selected
                        // items are exported as attachments instead, busy is cleared, and the
                        // state is reset through SetDefult before returning.
                        if (IsInGreenCurtain.Instance.CanDelete == false)
                        {
                            MessageBus.Current.SendMessage(new ExportParam { Items = items, ExportPath = path }, ConstantMessageBus.Current.AttachmentExport);
                            MessageBus.Current.SendMessage(false, "IsBusy");
                            IsInGreenCurtain.Instance.SetDefult();
                            return;
                        }

                        // The subtitle licence is checked against the timeline length; on success
                        // InitSourceBySubtitle builds the parameters, otherwise a parameter is
                        // made directly with fixed arguments.
                        var access = LicenseHelper.CanExportSubtitle(OutputMedia.Current.Value.Length.Value);
                        if (access == ActivableResult.Success)
                        {
                            InitSourceBySubtitle(out param, "OperatingViewModel ExportSubtitleCommand");
                        }
                        else
                        {
                            param = new InitSourceParam("OperatingViewModel ExportSubtitleCommand", 0, false, true);
                        }

                        // Only the first item of the first subtitle track is sent, with the
                        // parameter's own PointPosition.
                        MessageBus.Current.SendMessage(
                            new { Items = new[] { OutputMedia.Current.Value.Items.OfType<SubtitleTrack>().FirstOrDefault().Items.FirstOrDefault() }, InitSourceParams = param, PointPosition = param.PointPosition, ExportPath = path },
                            ConstantMessageBus.Current.AttachmentExport);
                    }
                    else
                    {
                        MessageBus.Current.SendMessage(false, "IsBusy");
                        MessageBox.Show(LanguageManager.Instance["NotSubtitle"], CustomMessageBox.MessageBoxButtonStyle.OK, CustomMessageBox.MessageBoxImageStyle.OK);
                    }
                }
            }, token);
        }

        #region 替换素材

        /// <summary>
        /// Runs on the application dispatcher and groups every visible timeline item by ZIndex into
        /// 59 layer collections, one for each index from 0 to 58.
        /// </summary>
        private async Task ReplaceMaterialCommandImpl(object param, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(new Action(async () =>
            {
                List<TrackItem> allItems = OutputMedia.Current.Value.Items.SelectMany(trk => trk.Items).ToList();
                // Sorting by ZIndex keeps items inside each layer in timeline order; video and
                // other items are then split so that each layer lists non-video items before video
                // items.
                allItems.Sort((a, b) => a.ZIndex - b.ZIndex);

                TrackItem[] notVideoItems = allItems.Where(item => !(item is VideoTrackItem)).ToArray();
                TrackItem[] videoItems = allItems.Where(item => item is VideoTrackItem).ToArray();

                ReactiveCollection<TrackItem>[] items = new ReactiveCollection<TrackItem>[59];
                for (int i = 0; i < 59; i++)
                {
                    items[i] = new ReactiveCollection<TrackItem>();
                }

                // The grouping runs on the thread pool, and an item whose ZIndex is outside 0 to
                // 58, or which is not Visible, goes into no layer; for example, a visible text
                // item with ZIndex 2 and a visible video with ZIndex 2 both land in layer 2, text
                // first.
                await Task.Run(() =>
                {
                    for (int i = 0; i < 59; i++)
                    {
                        List<TrackItem> subItems = new List<TrackItem>();
                        for (int j = 0; j < notVideoItems.Length; j++)
                        {
                            TrackItem item = notVideoItems[j];
                            if (i == item.ZIndex && item.Visibility == Visibility.Visible)
                            {
                                subItems.Add(item);
                            }
                        }

                        for (int j = 0; j < videoItems.Length; j++)
                        {
                            TrackItem item = videoItems[j];
                            if (i == item.ZIndex && item.Visibility == Visibility.Visible)
                            {
                                subItems.Add(item);
                            }
                            else
                            {
                                continue;
                            }
                        }

                        for (var j = 0; j < subItems.Count; j++)
                        {
                            items[i].Add(subItems[j]);
                        }
                    }
                }, token);
            }), token, DispatcherPriority.Normal);
        }

        #endregion
    }
}
