/*
 * A lazily created singleton that holds the editor's background settings (mode, color, picture)
 * and the static helpers around them, plus material-limit and VIP gating, voice-text quota
 * dialogs, a blocking download, color and image dialogs, image caching and timeline zoom. The
 * check methods JudgeDescriptionText and DealwithMaterialVip only raise the static flags
 * IsStrikeTip and IsStrikeVipTip. StrikeTip and StrikeVipTip must run afterwards to show the
 * prompt and clear the flag, so a flag left set keeps later checks failing. Quota methods refresh
 * account info on a worker task and then read VoiceTextDuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Helper;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using ReactiveUI.Fody.Helpers;
using System.Windows.Media.Effects;
using Zenvitor.VideoEditor.ViewModel;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Model.Export;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Forms;
using Zenvitor.VideoEditor.View;
using System.Reactive.Linq;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Reactive.Subjects;
using Zenvitor.CommUtilities;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Zenvitor.VideoEditor.Globals
{
    public partial class GlobalVariable : ReactiveObjectEx
    {
        private static GlobalVariable _instance;
        /// <summary>
        /// 当前程序操作记录添加素材的记录,区分来源
        /// </summary>
        public List<string> AddMaterialTimes;

        /// <summary>
        /// Fixed 260-byte marshalled buffer that every ToUTF8 call replaces.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] path;

        private static int textToAudioConvertlimitTimes;

        /// <summary>
        /// Holds the last remaining voice-text quota, in seconds, read by AudioTextConvertlimit.
        /// </summary>
        private static int audioToTextConvertlimitTimes;

        public static GlobalVariable Instance
        {
            get
            {
                // Created on first access. Every later read returns the same object.
                if (_instance == null)
                {
                    _instance = new GlobalVariable();
                }

                return _instance;
            }
        }

        [Reactive] public int BackgroundSelect { get; set; }

        public int BackgroundSelectFront { get; set; }

        [Reactive] public int BackgroundColor { get; set; }

        [Reactive] public Brush BackgroundColorValue { get; set; }

        [Reactive] public string BackgroundPicturePath { get; set; }

        [Reactive] public string BackgroundPictureOriginal { get; set; }

        /// <summary>
        /// 转成优化程序输入的值
        /// 背景颜色 -1 默认 0 黑 16777215 白色  若不是指定颜色，随机
        /// </summary>
        public int BackgroundColorLast
        {
            get
            {
                // Mode 1 always yields -1. Other modes pass the color through, except pure white
                // 16777215 (0xFFFFFF), which becomes 16711679 (0xFEFFFF). For example, 0 stays 0.
                if (BackgroundSelect == 1)
                {
                    return -1;
                }
                else
                {
                    if (BackgroundColor == 16777215)//白色 取 255 255 254
                    {
                        return 16711679;
                    }
                    return BackgroundColor;
                }
            }
        }

        public string BackgroundPicturePathLast
        {
            get
            {
                // A path is produced only in picture mode 2 with a non-blank original. It goes
                // through ToUTF8, so the returned string is NUL-padded to 260 bytes.
                if (BackgroundSelect != 2)
                {
                    return "";
                }

                if (!string.IsNullOrWhiteSpace(BackgroundPictureOriginal))
                {
                    return BackgroundPicturePath.ToUTF8();
                }

                return "";
            }
        }

        /// <summary>
        /// 当前操作点，用于记录操作按钮
        /// </summary>
        [Reactive] public int PointExecute { get; set; }

        public ReactiveCommand<object> MosaicItemDeleteCommand { get; }

        internal Mosaic EditorMosaic { get; set; }

        private void SetBackgroundValues()
        {
            // ConfigFiles.BackgroundColor is a Win32 color int, so it goes through IntToColor.
            BackgroundColorValue = new SolidColorBrush(ConfigFiles.BackgroundColor.IntToColor());
            if (!string.IsNullOrWhiteSpace(BackgroundPictureOriginal) && File.Exists(BackgroundPictureOriginal))
            {
                // Rebuilds the cached copy from the original and saves it to config.
                BackgroundPicturePath = CaptureImage(BackgroundPictureOriginal);
                ConfigFiles.BackgroundPicturePath = BackgroundPicturePath;
            }
            else
            {
                // With no usable original, the saved picture is cleared in both config and
                // instance. Picture mode 2 falls back to 0 so it never points at nothing.
                ConfigFiles.BackgroundPictureOriginal = "";
                BackgroundPictureOriginal = "";
                if (ConfigFiles.BackgroundSelect == 2)
                {
                    ConfigFiles.BackgroundSelect = 0;
                    BackgroundSelect = 0;
                }
            }
        }

        internal static bool JudgeDescriptionText(DescriptionBase descriptionBase, ITrack track)
        {
            //搜索轨道使用的素材
            DescriptionBase descriptionFile = (descriptionBase as DescriptionText)?.CaptionFile;

            if (!track.Match(descriptionBase))
            {
                descriptionFile = descriptionBase;
            }

            // Counts only items placed at TrackLeft >= 0. For example, with MaterialNumber 5 and
            // five placed items, 5 - 5 = 0 and the limit is hit.
            if (App.MaterialNumber - track.Items.Where(o => o.TrackLeft.Value >= 0).Count() <= 0)
            {
                IsStrikeTip = true;
            }
            else if (descriptionFile != null)
            {
                // Scans every track of the current output. The first matching track whose item
                // count reaches MaterialNumber raises the flag, and later tracks are skipped once
                // it is set.
                var itemsAll = OutputMedia.Current.Value.Items;
                itemsAll.ForEach(_track =>
                {
                    if (!IsStrikeTip)
                    {
                        if (_track.Match(descriptionFile))
                        {
                            var c = App.MaterialNumber - _track.Items.Count;
                            if (c <= 0)
                            {
                                IsStrikeTip = true;
                            }
                        }
                    }
                });
            }

            // The flag is static and is not cleared here, so one that is still set from an earlier
            // call makes this return false until StrikeTip runs.
            return !IsStrikeTip;
        }

        public static bool IsControlPress { get; set; } = false;

        public static bool IsStrikeUp { get; set; } = true;

        #region ItemsLimit

        public static bool IsStrikeTip = false;

        public static bool IsStrikeVipTip = false;

        public static string LimitType = "";

        private static object limitShowLock = new object();

        public static void StrikeTip(string limitWay = "")
        {
            if (IsStrikeTip)
            {
                // "sum" is always recorded first. A non-blank limitWay is recorded after it under
                // the same key.
                BehaviorHelper.FunctionUsing.SetData("limit_popup_window", "sum");

                if (!string.IsNullOrWhiteSpace(limitWay))
                {
                    BehaviorHelper.FunctionUsing.SetData("limit_popup_window", limitWay);
                }

                // Flags are cleared before the popup is queued, so a repeat call before it shows
                // does nothing.
                IsStrikeTip = false;
                LimitType = "";

                //弹窗
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The limit number is placed between two localized fragments.
                    System.Windows.Forms.MessageBox.Show(LanguageManager.Instance["materialLimit"] + App.MaterialNumber + LanguageManager.Instance["materialLimit1"], LanguageManager.Instance["popupTips"], MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            }
        }

        public static bool GotoOrder()
        {
            if (ViewModelLocator.Instance.Passport.IsActivated)
            {
                return true;
            }

            // The reminder is started, and activation is checked again right after, so an account
            // activated through it returns true.
            ViewModelLocator.Instance.Passport.ShowReminderCommand.Execute(null).Subscribe();
            if (ViewModelLocator.Instance.Passport.IsActivated)
            {
                return true;
            }

            return false;
        }

        #endregion

        #region VIP限制

        internal static List<DescriptionBase> DealwithMaterialVip(List<DescriptionBase> descriptionBases)
        {
            if (ViewModelLocator.Instance.Passport.IsActivated)
            {
                // Activated accounts and lists without VIP items get the same list instance back.
                return descriptionBases;
            }

            if (!descriptionBases.Any(o => o.IsVip))
            {
                return descriptionBases;
            }
            IsStrikeVipTip = true;
            // Returns a new list without VIP items; for example, three items with one VIP give
            // two. The flag asks StrikeVipTip to open the VIP page.
            return descriptionBases.Where(o => !o.IsVip).ToList();
        }

        public static void StrikeVipTip()
        {
            if (IsStrikeVipTip)
            {
                // Cleared before opening, so the VIP page opens once per flagged check.
                IsStrikeVipTip = false;

                ViewModelLocator.Instance.Passport.OpenVip("sourceMaterialVip");
            }
        }

        #endregion

        #region 转文字

        /// <summary>
        /// 转换剩余额度
        /// </summary>
        public static async Task<int> TextToAudioConvertlimit(int textLength)
        {
            // 0.36 s per character, so 100 characters ask for 36 s. The result is that amount, the
            // smaller remaining quota, or 0, rounded up.
            var duration = TextDurationCalculat(textLength);
            var result = await AudioTextConvertlimit(duration);
            return (int)Math.Ceiling(result);
        }

        /// <summary>
        /// DrateVan builds: conversion is allowed while the account has any voice-text quota left.
        /// </summary>
        public static async Task<bool> DrateVanConvertlimit()
        {
            // The refresh runs on a worker task and is awaited, so the duration read afterwards is
            // current.
            await Task.Factory.StartNew(() => ViewModelLocator.Instance.Passport.RefreshVipInfo());
            return ViewModelLocator.Instance.Passport.VoiceTextDuration > 0;
        }

        public static double TextDurationCalculat(int textLength)
        {
            // For example, 10 characters give 3.6 seconds.
            return textLength * 0.36;
        }

        /// <summary>
        /// 转换剩余额度
        /// </summary>
        public static async Task<double> AudioTextConvertlimit(double seconds)
        {
            //01 刷新次数
            var allowedSeconds = seconds;
            await Task.Factory.StartNew(() =>
            {
                ViewModelLocator.Instance.Passport.RefreshVipInfo();
            });
            // Remaining quota in seconds. The request is capped to it, so asking 300 s with 125 s
            // left allows 125.
            audioToTextConvertlimitTimes = ViewModelLocator.Instance.Passport.VoiceTextDuration;
            if (seconds > audioToTextConvertlimitTimes)
            {
                allowedSeconds = audioToTextConvertlimitTimes;
            }
            // Shows the remaining quota as whole minutes and leftover seconds, so 125 shows as 2
            // and 5.
            TextBlock desc = new TextBlock
            {
                Width = 560,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Text = LanguageManager.Instance["convert_times_tip_2"]
                    .Replace("{0}", (audioToTextConvertlimitTimes > 0
                        ? Math.Floor(audioToTextConvertlimitTimes / 60.0) : 0).ToString())
                        .Replace("{1}", (audioToTextConvertlimitTimes % 60).ToString()),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            #region 00 没有可用额度次数
            // No quota left: OK opens the VIP page, but every path here returns 0.
            if (audioToTextConvertlimitTimes <= 0)
            {
                var re = await DialogHostHelper.Show(new DialogContainer(desc, LanguageManager.Instance["popupTips"], "Pop/pop-attribute", LanguageManager.Instance["buy_1"])
                {
                    DialogButton = DialogButton.OKCancel,
                    Width = 682,
                    Height = 268
                });

                if (re.ToString() != "OK")
                {
                    return 0;
                }

                string s = "subtitleGetVip";
                ViewModelLocator.Instance.Passport.OpenVip(s);
                return 0;
            }
            #endregion

            #region 01 额度足够

            else if (allowedSeconds >= seconds)
            {
                var r = await DialogHostHelper.Show(new DialogContainer(desc, LanguageManager.Instance["popupTips"], "Pop/pop-attribute", DialogButton.BuyOk, LanguageManager.Instance["buy_time"], "")
                {
                    DialogButton = DialogButton.BuyOk,
                    Width = 682,
                    Height = 268
                });
                // Buy opens the VIP page and returns 0. Any result other than OK also returns 0,
                // and OK falls through to return the full request.
                if (r.ToString().ToLower() == "buy")
                {
                    string s = "subtitleGetVip";
                    ViewModelLocator.Instance.Passport.OpenVip(s);
                    return 0;
                }
                else if (r.ToString().ToLower() != "ok")
                {
                    return 0;
                }
            }
            #endregion

            #region 02 额度不足够
            else
            {
                var r = await DialogHostHelper.Show(new DialogContainer(new TextBlock
                {
                    Width = 560,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Text = LanguageManager.Instance["convert_times_tip_4"]
                        .Replace("{0}", (audioToTextConvertlimitTimes > 0
                            ? Math.Floor(audioToTextConvertlimitTimes / 60.0) : 0).ToString())
                        .Replace("{1}", (audioToTextConvertlimitTimes % 60).ToString()),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }, LanguageManager.Instance["popupTips"], "Pop/pop-attribute", DialogButton.BuyCancel, LanguageManager.Instance["buy_time_1"], LanguageManager.Instance["continue_convert"])
                {
                    // Here the Cancel result is the button labelled continue_convert.
                    DialogButton = DialogButton.BuyCancel,
                    Width = 682,
                    Height = 268
                });
                if (r.ToString().ToLower() == "buy")
                {
                    string s = "subtitleGetVip";
                    ViewModelLocator.Instance.Passport.OpenVip(s);
                    return 0;
                }
                else if (r.ToString().ToLower() != "cancel")
                {
                    return 0;
                }
            }
            #endregion

            return allowedSeconds;
        }

        public static async Task<bool> EaseUsConvertlimit()
        {
            // Non-activated accounts get false even after the reminder, whatever happens in it.
            if (ViewModelLocator.Instance.Passport.IsActivated)
            {
                return true;
            }

            var task = ViewModelLocator.Instance.Passport.ShowReminderCommand?.Execute(null);
            await task;

            return false;
        }
        #endregion

        /// <summary>
        /// Blocks the caller until the download's completed callback runs or the token is
        /// cancelled. Cancelling makes Wait throw OperationCanceledException before Dispose runs.
        /// </summary>
        public static void Download(string src, string dest, Action action, CancellationToken token)
        {
            ManualResetEventSlim eventFinish = new ManualResetEventSlim();
            try
            {
                EasyHttp.ProgressChangedDelegate progress = (sender, args) =>
                {
                };

                EasyHttp.CompletedDelegate completed = (sender, args) =>
                {
                    // The caller's action runs before the waiting thread is released.
                    action?.Invoke();
                    eventFinish?.Set();
                };

                EasyHttp http = new EasyHttp();
                http.DownloadFileAsync(src, progress, completed, true, dest);
            }
            catch
            {
                // A synchronous failure releases the wait at once, without running the action.
                eventFinish?.Set();
            }

            eventFinish.Wait(token);
            eventFinish.Dispose();
            eventFinish = null;
        }

        private void MosaicItemDelete(object o)
        {
            if (EditorMosaic != null && o is MosaicItem)
            {
                EditorMosaic.Items.ForEach(x => x.IsSelected.Value = false);
                EditorMosaic.RemoveCommand.Execute(o as MosaicItem);
                (o as MosaicItem).SetDeLogoParameter();
            }
        }

        /// <summary>
        /// One dialog reused across calls, so it keeps its last color and custom colors.
        /// </summary>
        private static ColorDialog cdlg;

        public static void ColorDialogShow()
        {
            Application.Current.SafeInvoke(() =>
            {
                if (cdlg == null)
                {
                    cdlg = new ColorDialog();
                    cdlg.FullOpen = true;
                }

                // The stored int is Win32 format, and the brush is built from the same RGB values.
                if (cdlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Instance.BackgroundColor = cdlg.Color.ColorToInt();
                    Instance.BackgroundColorValue = new SolidColorBrush(System.Windows.Media.Color.FromRgb(cdlg.Color.@R, cdlg.Color.G, cdlg.Color.B));
                }
            });
        }

        public static void OpenFile()
        {
            Application.Current.SafeInvoke(() =>
            {
                Microsoft.Win32.OpenFileDialog fileDialog = new OpenFileDialog();
                fileDialog.Multiselect = false;
                fileDialog.CheckFileExists = true;
                fileDialog.Filter = "(Image)|*.bmp;*.jpg;*.png";
                if (fileDialog.ShowDialog() == true)
                {
                    // The cached, possibly downscaled, copy is what is displayed and exported. The
                    // original path is kept so the copy can be rebuilt.
                    Instance.BackgroundPicturePath = CaptureImage(fileDialog.FileName);
                    Instance.BackgroundPictureOriginal = fileDialog.FileName;
                }
            });
        }

        /// <summary>
        /// 对图片进行截取，让图片不会太大，不然串流太大，并且视频的质量要显示不会导致太低
        /// </summary>
        public static string CaptureImage(string imageFileName)
        {
            // Blank or missing files return "".
            if (string.IsNullOrWhiteSpace(imageFileName) || !File.Exists(imageFileName))
            {
                return "";
            }

            var task = new ConvertTask(imageFileName);

            // Only images the media dictionary check accepts (result >= 0) are cached.
            if (ViewModelLocator.Instance.AreaSource.CheckInputMediaInDictionary(task) >= 0
                && task.IsImageType)
            {
                // 2073600 is 1920 × 1080 pixels. For example, a 4000 × 3000 image has 12,000,000
                // and is recaptured, as is any rotated or flipped image.
                if (task.in_reso_w * task.in_reso_h > 2073600 || task.in_rotate_flip != System.Drawing.RotateFlipType.RotateNoneFlipNone) //超过1920*1080
                {
                    // Cache name is the path hash followed directly by "jpg" inside
                    // BackGroundPictureDir. An existing file is reused rather than recaptured.
                    task.in_file = App.BackGroundPictureDir + "\\" +
                                   imageFileName.GetMD5HashString(true, true) + "jpg";

                    if (!File.Exists(task.in_file))
                    {
                        // Landscape images pass 1080 and portrait or square ones pass 1440.
                        // Smaller unrotated images below pass 0.
                        if (task.in_reso_w > task.in_reso_h)
                        {
                            Helper.MediaLib.CaptureImage(imageFileName, 0, task.in_file, 1080);
                        }
                        else
                        {
                            Helper.MediaLib.CaptureImage(imageFileName, 0, task.in_file, 1440);
                        }

                    }
                }
                else
                {
                    task.in_file = App.BackGroundPictureDir + "\\" +
                                   imageFileName.GetMD5HashString(true, true) + "jpg";
                    if (!File.Exists(task.in_file))
                    {
                        Helper.MediaLib.CaptureImage(imageFileName, 0, task.in_file, 0);
                    }
                }
            }

            // Falls back to the original file name when the task has no output file.
            return task.in_file == "" ? imageFileName : task.in_file;
        }

        /// <summary>
        /// 对可视区域进行动态调整
        /// </summary>
        internal static void TrackSizeAdjusting(double duration = 0)
        {
            // Default scale is 1.16. With a duration, scale is duration × 0.58 rounded to 3
            // places; for example, 10 gives 5.8.
            double scale = 1.16;
            if (duration > 0)
            {
                scale = Math.Round(duration * 0.58, 3);
            }

            // Zooms out only when the current scale exceeds the target: auto-fit is turned off and
            // the view width becomes TotalWidth / scale.
            if (ViewModelLocator.Instance.AreaOperating.SacleRevertX > scale)
            {
                UserControlAreaOperating.SetAutoFittingByOther(false);//01 恢复自适应
                ViewModelLocator.Instance.AreaOperating.ViewBoxWidth = ViewModelLocator.Instance.AreaOperating.TotalWidth / scale;
                // The offset flag is raised 150 ms later on the UI dispatcher, after the width
                // change. Otherwise it is set at once.
                Observable.Timer(TimeSpan.FromMilliseconds(150)).ObserveOnUIDispatcher().Subscribe(p => ViewModelLocator.Instance.AreaOperating.IsAdjustOffect = true);
            }
            else
            {
                ViewModelLocator.Instance.AreaOperating.IsAdjustOffect = true;//02 动态调整偏移量
            }
        }
    }

}
