/*
 * Makes one track a drop target and tells two kinds of drag apart: files dragged in from the
 * operating system (FileDrop) and track items dragged inside the editor (custom formats). For
 * internal drags, DragEnter moves the dragged items vertically into this track, and every DragOver
 * moves them horizontally to the pointer. Drop then applies the VIP limit on text tracks and
 * clears the transition-drag state. The move state is shared through the static
 * TrackItemMoveController and UserControlAreaSources, so a drag that crosses tracks keeps its
 * items as the pointer passes from one TrackDesigner to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ReactiveUI;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using Zenvitor.VideoEditor.Controls;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization.Helper;
using Reactive.Bindings.Extensions;
using System.Reactive.Linq;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    /// TrackDesigner.xaml 的交互逻辑
    /// </summary>
    public partial class TrackDesigner
    {
        public const string DragDataFormat = "DescriptionBaseToTrack";
        /// <summary>
        /// Set by DragEnter for internal drags; DragOver refuses the drop (Effects None) while it
        /// is false.
        /// </summary>
        private bool CanAdd = false;
        public TrackDesigner()
        {
            InitializeComponent();

            this.DragEnter += TrackDesigner_DragEnter;
            this.Drop += TrackDesigner_Drop;
            this.DragOver += TrackDesigner_DragOver;
            this.DragLeave += TrackDesigner_DragLeave;
            this.PreviewMouseDown += TrackDesigner_PreviewMouseDown;
        }

        /// <summary>
        /// 跟踪点击。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TrackDesigner_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The click position relative to this track is stored in a static field, so it
            // reflects whichever track was pressed last.
            TrackBasedObject.MousePosition = e.GetPosition(this);
        }

        /// <summary>
        /// 轨道cross操作
        /// </summary>
        #region 跨轨道操作
        private void TrackDesigner_DragLeave(object sender, DragEventArgs e)
        {
            // Only file drags release the controller state on leave; internal drags keep it so the
            // items can continue into the next track. The cursor is reset either way.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                TrackItemMoveController.DisposeOption();
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// 改变视觉效果
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TrackDesigner_DragOver(object sender, DragEventArgs e)
        {
            //需要在拖动过程中一直保持当前动作的产生
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Runs on every DragOver so the move follows the pointer, and goes through
                // RunWithOutUndo so these intermediate positions never enter the undo history.
                App.ActionManager.RunWithOutUndo(() =>
                {
                    //执行偏移算法的时候，当前窗体有滚动触发，因此，必须是用户拖动在前
                    var position = e.GetPosition(this);
                    // When the DataContext is a VideoTrackBaseItem, file drags skip the horizontal
                    // move.
                    if (!(this.DataContext is VideoTrackBaseItem)) //暂不支持画中画操作
                    {
                        TrackItemMoveController.HorizontalMoveTrackItems(position); //这里不能随便支持undo，遇到重复快捷键会发生异常
                    }
                   
                });
                // Link is offered only if at least one dropped path exists as a file or directory,
                // masked by what the source allows. Example: a single existing folder gives
                // AllowedEffects & Link, while paths that no longer exist give None.
                e.Effects = (e.Data.GetDataPresent(DataFormats.FileDrop) &&
                             (e.Data.GetData(DataFormats.FileDrop, true) as string[])?.Any(
                                 path => File.Exists(path) || Directory.Exists(path)) == true)
                    ? e.AllowedEffects & DragDropEffects.Link
                    : DragDropEffects.None;
            }
            else
            {
                if (!CanAdd)
                    e.Effects = DragDropEffects.None;

                App.ActionManager.RunWithOutUndo(() =>
                {
                    TrackItemMoveController.HorizontalMoveTrackItems(e.GetPosition(this)); //这里不能随便支持undo，遇到重复快捷键会发生异常
                });
            }
        }

        /// <summary>
        /// 处理真正的添加
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TrackDesigner_Drop(object sender, DragEventArgs e)
        {

            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) //鼠标拖动可执行，因为文件拖动最终会转变为鼠标拖动数据格式
            {
                //注意，dragdrop结束的Drop阶段，此时检测是否有图片无，此时会启动SelectBasedObject,进而整个界面停留到Media,但是Element又会跟随DataConrtext变化而改变
                //这里是在DragOver中处理的，该事件可以被正确的执行并实时更新
                if (this.DataContext is TextTrack)
                {
                    // A user without activation may not drop text items onto a VIP text track: the
                    // dragged items are reverted to their previous positions, a dialog offers the
                    // VIP purchase, and the early return skips the transition cleanup and the
                    // timeline reload below.
                    if (!ViewModelLocator.Instance.Passport.IsActivated)
                    {
                        TextTrack track = this.DataContext as TextTrack;
                        if (track.IsVip)
                        {
                            //这段可以放在drag继续，因为是真实的值，无需回退到原始值
                            if (track.DragingTrackItems.Any(o => o is TextItem))
                            {
                                //实际上这里是对原始值的拷贝!!
                                TrackItemMoveController.RevortOption(track, track.DragingTrackItems.ToList());
                                //必须强制显示，强制在主线程
                                Task.Run(() =>
                                {
                                    // The dialog is pushed back onto the UI dispatcher so that it
                                    // opens after the drag-and-drop operation has finished.
                                    Observable.Timer(TimeSpan.FromMilliseconds(0))
                                     .ObserveOnUIDispatcher()
                                     .Subscribe(async p =>
                                     {
                                         var dialogContainer = new DialogContainer(new TextBlock
                                         {
                                             Width = 560,
                                             TextWrapping = TextWrapping.Wrap,
                                             TextAlignment = TextAlignment.Center,
                                             Text = LanguageManager.Instance["track_count_limit"],
                                             HorizontalAlignment = HorizontalAlignment.Center,
                                             VerticalAlignment = VerticalAlignment.Center
                                         }, LanguageManager.Instance["popupTips"]
                                             , "Pop/pop-attribute", LanguageManager.Instance["buy_1"])
                                         {
                                             DialogButton = DialogButton.OKCancel,
                                             Width = 682,
                                             Height = 268
                                         };
                                         var result = await DialogHostHelper.Show(dialogContainer);
                                         if (result.ToString() == "OK")
                                         {
                                             ViewModelLocator.Instance.Passport.OpenVip("thirdTextUseVip");
                                         }


                                     });
                                });
                                return;
                            }
                        }
                    }
                }
                // A transition dragged away (MoveMark 2) is detached from both its right and left
                // hosts, so the clips it joined end up with no transition between them.
                if (UserControlAreaSources.MoveMark == 2 && UserControlAreaSources.DragTransitionItem != null)
                {
                    //需要还原成空的空间
                    if (UserControlAreaSources.DragTransitionItem.Host != null)
                    {
                        UserControlAreaSources.DragTransitionItem.Host.TransitionItem = null;
                    }
                    if (UserControlAreaSources.DragTransitionItem.LeftHost != null)
                    {
                        UserControlAreaSources.DragTransitionItem.LeftHost.LeftTransitionItem = null;
                    }
                }
                // Cleared on every internal drop, even when MoveMark is not 2, so the next drag
                // starts without a stale transition.
                UserControlAreaSources.DragTransitionItem = null; //特效必须在DragLeave的时候处理成拖动之前的状态，对于正常的编辑来讲
                // Requests a timeline reload after an internal drop; file drops never reach this
                // line.
                OperatingViewModel.IsLoadTimeline = true;

            }
        }

        /// <summary>
        /// The enabled tracks of the current output media, or an empty list when there is no
        /// current media or it has no items.
        /// </summary>
        private List<ITrack> Tracks
        {
            get
            {
                return Zenvitor.VideoEditor.Model.Export.OutputMedia.Current?.Value?.Items?.Where(p => p.IsEnabled)
                    ?.ToList() ?? new List<ITrack>();
            }
        }

        private ITrack TrackVM
        {
            // Null when the DataContext is not an ITrack, and that null is passed on to
            // VerticalMoveTrackItems in DragEnter.
            get { return this.DataContext as ITrack; }
        }

        /// <summary>
        /// 这部分属于优化性的动作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TrackDesigner_DragEnter(object sender, DragEventArgs e)
        {
            // File drops are left to DragOver; only internal drags move items into this track on
            // entry and show the Copy effect.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) //全是自定义数据格式。注意，如果可拖动的东西和当前拖动操作不匹配(例如文件格式不对)也不会进入此处
            {
                TrackItemMoveController.VerticalMoveTrackItems(TrackVM, e.GetPosition(this));
                CanAdd = true;
                if (CanAdd)
                    e.Effects = DragDropEffects.Copy; //放置的时候效果
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
        }
        #endregion
    }
}
