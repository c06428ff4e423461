/*
 * Runs one upload of a local video file to a cloud service and exposes its progress and result to
 * a view. The constructor hooks the uploader's progress and completion events. UploadStart then
 * starts the transfer, and the outcome arrives only through OnCompleted, not through the awaited
 * call. OnCompleted stores the play URL or a localized failure text, sends a usage report, and
 * finally raises Completed. StopCommand cancels a running upload, and URLCommand opens or copies
 * the resulting link.
 */
using Zenvitor.CommUtilities.Native;
using Zenvitor.CommUtilities.Services.RecCloud;
using Zenvitor.CommUtilities.Services.RecCloud.Models;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Zenvitor.VideoEditor.Services;
using CommUtilities = Zenvitor.CommUtilities;
using Path = System.IO.Path;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal class VideoUploadViewModel : FileConverter
    {
        /// <summary>
        /// Created once per view model; both event handlers compare the sender against this field
        /// so events from any other uploader instance are ignored.
        /// </summary>
        private RecCloudUploader uploader;
        public Action<bool, string, string> UploadResultMessageHandler { get; set; }
        public Action<int> ChangeProgress { get; set; }
        public Action Completed { get; set; }
        public string[] CategoriesShow { get; private set; }
        public string VideoPlayUrl { get; private set; }
        public string VideoUrl { get; private set; }
        public string Size { get; private set; }
        public string Duration { get; private set; }

        [Reactive]
        public string Title { get; set; }
        [Reactive]
        public bool IsUploading { get; set; }
        [Reactive]
        public bool CanUpdate { get; set; }
        [Reactive]
        public bool IsCompleted { get; set; }
        [Reactive]
        public bool IsSuccess { get; set; }
        [Reactive]
        public Visibility URLCommadVisibility { get; set; }
        public ResultStatue ErrorCode { get; private set; }
        [Reactive]
        public string UploadText { get; set; }
        [Reactive]
        public string FilePath { get; set; }
        private int uploadCount;

        public ICommand StopCommand { get; private set; }
        public ICommand URLCommand { get; private set; }
        /// <summary>
        /// The title subscription is set up before FilePath is assigned, so the initial path
        /// already produces a title; for example "C:\v\clip.mp4" gives Title "clip".
        /// </summary>
        public VideoUploadViewModel(string filePath, string size, string duration)
        {
            UploadText = LanguageManager.Instance["UploadSuccessful"];
            // WhenAnyValue emits the current value immediately and again on every change, so Title
            // keeps following FilePath and becomes "" for a null or empty path.
            this.WhenAnyValue(o => o.FilePath).Subscribe(path =>
            {
                Title = string.IsNullOrEmpty(path) ? "" : System.IO.Path.GetFileNameWithoutExtension(path);
            });
            this.FilePath = filePath;
            this.Size = size;
            this.Duration = duration;
            this.uploader = RecCloudService.CreateRecCloudUploader();
            uploader.ProgressChanged += OnProgressChanged;
            uploader.Completed += OnCompleted;

            StopCommand = new RelayCommand(StopCommandImp);
            URLCommand = new RelayCommand<object>(param =>
            {
                URLCommandImpl(param);
            });
            FileName = System.IO.Path.GetFileName(filePath);
            // Total is 100 because the values later written to Progress are percentages.
            Total = 100;
            IsCancel = false;

        }
        /// <summary>
        /// IsUploading is raised before the transfer starts so that StopCommand knows a cancel is
        /// needed; the success or failure state is set later by OnCompleted.
        /// </summary>
        public async Task UploadStart()
        {
            IsUploading = true;
            var title = Path.GetFileNameWithoutExtension(FilePath);
            var langCode = Lang.GetLangCode(LanguageManager.Instance?.Current?.LongName);
            var apiToken = ViewModelLocator.Instance.Passport.ApiToken;
            var userId = ViewModelLocator.Instance.Passport.UserId;
            var isVEP = App.Product == "Video Editor Pro";
            var editeRequest = new VideoEditRequest(title, langCode);
            // Credentials are read from Passport at call time, and the uploader is asked not to
            // play a notification or show its transfer history.
            await uploader.DoUpload(ViewModelLocator.Instance.Passport.ApiToken, ViewModelLocator.Instance.Passport.UserId, FilePath, editeRequest, playNotification: false, showTransferHistory: false);
        }

        private void OnProgressChanged(RecCloudUploader sender, ProgressArgs e)
        {
            if (sender == uploader)
            {
                Progress = e.ProgressPercentage;
                ChangeProgress?.Invoke(e.ProgressPercentage);
            }
        }
        private void OnCompleted(RecCloudUploader sender, UploaderResultArgs e)
        {
            if (sender != uploader)
                return;
            // Upload flags are cleared before branching, so a later Stop no longer calls
            // CancelUpload on a finished upload.
            IsCancel = false;
            IsUploading = false;
            IsSuccess = true;
            // Success and Repeat are treated the same: both keep the returned play URL, report
            // success with empty texts and send the success report.
            if (e.ResultStatue == ResultStatue.Success)
            {
                VideoUrl = e.VideoInfo.PlayUrl;
                VideoPlayUrl = e.VideoInfo.PlayUrl;
                UploadResultMessageHandler?.Invoke(true, "", "");
                uploadCount = 0;
                IsCompleted = true;
                UploadSuccessData(FilePath);

            }
            else if (e.ResultStatue == ResultStatue.Repeat)
            {
                VideoUrl = e.VideoInfo.PlayUrl;
                VideoPlayUrl = e.VideoInfo.PlayUrl;
                UploadResultMessageHandler?.Invoke(true, "", "");
                uploadCount = 0;
                IsCompleted = true;
                UploadSuccessData(FilePath);
            }
            else
            {
                // Both URLs are cleared so that no link from an earlier result stays visible after
                // a failure.
                VideoUrl = VideoPlayUrl = "";
                var msg = e.Message.ToString();
                ErrorCode = e.ResultStatue;
                UploadFailed(e.ResultStatue);
            }

            // Raised last, for every outcome, after all result state has been set.
            Completed?.Invoke();
        }
        /// <summary>
        /// Sends a success usage report; it returns without reporting if the file is gone or the
        /// native media analysis returns a null pointer. The size goes from bytes to MiB (5,242,880
        /// becomes 5.0), and the duration is divided by 1,000,000 and rounded to two places
        /// (12,345,678 becomes 12.35).
        /// </summary>
        private void UploadSuccessData(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            var ptr = MediaLib.AnalyzeMedia(path);
            if (ptr == IntPtr.Zero)
            {
                return;
            }
            // Copies the native structure that AnalyzeMedia points to into a managed
            // MediaInfomation value.
            var media = (MediaInfomation)Marshal.PtrToStructure(ptr, typeof(MediaInfomation));
            var time = media.duration;
            FileInfo fileInfo = new FileInfo(path);
            var size = fileInfo.Length;
            var extName = Path.GetExtension(path).ToLower();
            BehaviorHelper.UploadBehavior(new Dictionary<object, object>
            {
                {"upload_status","success" },
                {"file_size",size/(1024.0*1024) },
                {"file_time",Math.Round(time/(1000*1000.0),2) },
                {"file_format",extName },
                {"source_from",App.Product=="Video Editor Pro"?"videoeditorpro":"beecut" },
                {"user_id",ViewModelLocator.Instance.Passport?.UserId }
            });
        }
        /// <summary>
        /// Failure report; the reason is the text passed in, which UploadFailed supplies as the
        /// enum name of the status.
        /// </summary>
        private void UploadFailData(string msg)
        {
            BehaviorHelper.UploadBehavior(new Dictionary<object, object>
            {
                {"upload_status","fail" },
                {"reason",msg},
                {"source_from",App.Product=="Video Editor Pro"?"videoeditorpro":"beecut" },
                {"user_id",ViewModelLocator.Instance.Passport?.UserId }
            });
        }
        /// <summary>
        /// Chooses the failure text by status: NetworkError shows CheckNetwork, Inadequate shows
        /// UploadFailed, and any other status shows UploadFailed2. The URL buttons are hidden
        /// because there is no link to use.
        /// </summary>
        private void UploadFailed(ResultStatue resultStatue)
        {
            IsSuccess = false;
            IsCompleted = true;
            URLCommadVisibility = Visibility.Collapsed;
            switch (resultStatue)
            {
                case ResultStatue.NetworkError:
                    UploadText = LanguageManager.Instance["CheckNetwork"];
                    break;
                case ResultStatue.Inadequate:
                    UploadText = LanguageManager.Instance["UploadFailed"];
                    break;
                default:
                    UploadText = LanguageManager.Instance["UploadFailed2"];
                    break;
            }
            uploadCount = 0;
            // The report is sent on a background task, so the completion handler does not wait for
            // it.
            Task.Factory.StartNew(() =>
            {
                UploadFailData(resultStatue.ToString());
            });
        }

        /// <summary>
        /// CancelUpload is called only while an upload is running, but IsCancel is set in every
        /// case.
        /// </summary>
        private void StopCommandImp()
        {
            if (IsUploading)
            {
                uploader.CancelUpload();
            }
            IsCancel = true;
            uploadCount = 0;
        }
        /// <summary>
        /// "Open" opens the play URL with login info added by GetUrlWithLoginInfo, "Copy" puts the
        /// plain VideoUrl on the clipboard, and any other parameter does nothing.
        /// </summary>
        private void URLCommandImpl(object param)
        {
            var url = CommProductInfo.GetUrlWithLoginInfo(VideoPlayUrl,
                ViewModelLocator.Instance.Passport.UserId,
                ViewModelLocator.Instance.Passport.ApiToken);
            if (param.ToString() == "Open")
            {
                CommonObservable.Instance.CommandOpenUrl.Execute(url).Subscribe();
            }
            else if (param.ToString() == "Copy")
            {
                Clipboard.SetDataObject(VideoUrl);
            }
        }
    }
}
