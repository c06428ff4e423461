/*
 * Describes a downloadable overlay material. It fixes track and material type to Overlay. It
 * derives IsVip from the cloud item's tags, both on construction from a cloud item and after JSON
 * deserialization. Its context menu offers download actions until the item is valid, then
 * add-to-track and preview. SetFilePath finds the overlay media file and an optional mask video in
 * the item's folder, while AfterDownload runs only the base path setup and can start a preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Converters.Types;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using Reactive.Bindings;
using MaterialType = Zenvitor.Media.AVS.MaterialType;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Timer = System.Timers.Timer;
using GuiLabs.Undo;
using Reactive.Bindings.Extensions;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Model
{
    internal class DescriptionOverlay : DescriptionMaterialBase
    {
        public double Duration { get; set; }
        public string MaskPath { get; set; } = "";
        
        /// <summary>
        /// Sets track and material type only; IsVip is left as it is here.
        /// </summary>
        public DescriptionOverlay()
        {
            Initialize();
        }

        /// <summary>
        /// Hands the overlay cover folder to the base, the same folder GetCoverFolder reports.
        /// </summary>
        public DescriptionOverlay(CloudItem cloudItem,System.Reactive.Concurrency.IScheduler scheduler)
            : base(cloudItem, ViewModel.SourceCategoryViewModel.OverlayCoverFolder,scheduler)
        {
            Initialize();
            SetVip();
        }

        public void Initialize()
        {
            TrackType = TrackType.Overlay;
            CurrentMaterialType = Zenvitor.Media.AVS.MaterialType.Overlay;
        }

        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            // Any state other than Valid offers only downloading this item or all overlays.
            if (State != DlcState.Valid)
            {
                return new MenuItemModel[]
                {
                    new MenuItemModel(false)
                    {
                        TextKey = "download_overLay", IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg", Command = DownloadCommand
                    },
                    new MenuItemModel(false)
                    {
                        TextKey = "download_dlc_all", IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                        Command = ViewModelLocator.Instance.AreaSource.SourceOverLay.DownloadAllCommand
                    }
                };
            }

            return new MenuItemModel[]
            {
                new MenuItemModel(false)
                {
                    // Add to track is enabled only if some selected overlay matches some output
                    // track at the current playhead position, by each track's Match; a null source
                    // disables it.
                    TextKey = "add_to_track", IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                    Command = new RelayCommand<SourceOverLay>(source =>
                    {
                        source?.AddSelectedItemsToTrack();
                    }, source => source?.Items.Where(item => item.IsSelected.Value).Any(item => OutputMedia.Current.Value?.Items?.Any(trk => trk?.Match(item, ViewModelLocator.Instance.AreaOperating.PointPosition, false, false) ?? false) ?? false) ?? false),
                    CommandParameter = ViewModelLocator.Instance.AreaSource.SourceOverLay
                },
                new MenuItemModel(false)
                {
                    TextKey = "preview", IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                    Command = PlayerService.PreviewAndPlayCommand,
                    CommandParameter = this
                }
            };
        }

        protected override async Task AddToTrackCommandImp(System.Threading.CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                var sourceOverLay = ViewModelLocator.Instance?.AreaSource?.SourceOverLay;
                if (sourceOverLay != null)
                {
                    // Runs on the UI thread. With more than one enabled, selected item (e.g.
                    // three), null is passed so the source adds the whole selection; with one or
                    // none, this item is passed.
                    var description = sourceOverLay.Items?.Where(item => item.IsEnabled && item.IsSelected?.Value == true).ToArray()?.Length > 1 ? null : this;
                    sourceOverLay.AddSelectedItemsToTrack(description);
                }
            }, token);
        }

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            // Items without a cloud item, and all default materials, get a fresh CloudItem tagged
            // 19, replacing any deserialized one.
            if (BaseItem == null || IsDefaultMaterial)
            {
                BaseItem = new CloudItem();
                BaseItem.Tags = new List<int>() { 19 };
            }
            // Collected items lacking a collection time are stamped with the current local time in
            // yyyyMMddHHmmss form.
            if (IsCollected && string.IsNullOrWhiteSpace(CollectedDateTime))
            {
                CollectedDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            }
            SetVip();
        }

        public override string GetCoverFolder()
        {
            return ViewModel.SourceCategoryViewModel.OverlayCoverFolder;
        }

        public override void SetFilePath(string fileFolderPath, bool isZip = false)
        {
            // The base is always called with isZip false, whatever the caller passed.
            base.SetFilePath(fileFolderPath, false);
            // Takes the first .mp4 or .png, compared case-insensitively, in the order
            // Directory.GetFiles returns; an empty string if there is none, and Data mirrors the
            // result.
            OriginalPath = Directory.GetFiles(fileFolderPath).Where(file =>
                    file.Substring(file.LastIndexOf(".") + 1).ToUpper() == "MP4" ||
                    file.Substring(file.LastIndexOf(".") + 1).ToUpper() == "PNG")
                .FirstOrDefault() ?? "";

            Data = OriginalPath;

            var maskPath = fileFolderPath + @"\mask";
            if (Directory.Exists(maskPath))
            {
                // The mask is the first .mp4 in the mask subfolder whose name ends in mask just
                // before the extension, e.g. fire_mask.mp4 or FireMASK.mp4; without that folder
                // MaskPath keeps its value.
                MaskPath = Directory.GetFiles(maskPath).Where(file =>
                        file.Substring(file.LastIndexOf(".") + 1).ToUpper() == "MP4"
                        && file.Substring(file.LastIndexOf(".") - 4, 4).ToUpper() == "MASK")
                    .FirstOrDefault() ?? "";
            }
        }

        public override void AfterDownload(string fileFolderPath, bool isLeftClick = false)
        {
            // Calls the base SetFilePath directly, so this class's media and mask lookup does not
            // run here.
            base.SetFilePath(fileFolderPath, false);
            // A left-click download previews at once; Subscribe is what makes the observable
            // returned by Execute run.
            if (isLeftClick)
                PlayerService.PreviewCommand.Execute(this).Subscribe();
        }

        public override Zenvitor.Media.AVS.MaterialType GetMaterialType()
        {
            return MaterialType.Overlay;
        }

        private void SetVip()
        {
            if (BaseItem != null)
            {
                // Tag 71 sets IsVip and its absence clears it; with no BaseItem the flag is left
                // unchanged.
                if (BaseItem.Tags.Contains(71))
                {
                    IsVip = true;
                }
                else
                {
                    IsVip = false;
                }
            }
        }
    }
}
