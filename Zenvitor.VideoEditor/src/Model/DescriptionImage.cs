/*
 * Image material from the cloud catalogue, used as a track source. It sets the image cover folder
 * and derives IsVip from the item's tags, both on construction and after deserialization. Its
 * context menu offers download entries until the item is valid, and add-to-track and preview
 * entries after that. Once a local path is set, Data, FileInfo and Task all point at that file.
 * Adding to the track is dispatched to the UI thread through the shared background image source in
 * ViewModelLocator.
 */
using Zenvitor.Media.AVS;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Properties;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.ViewModel;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Newtonsoft.Json;
using Reactive.Bindings;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Zenvitor.VideoEditor.Infrastructure;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Zenvitor.VideoEditor.Model.Track;

namespace Zenvitor.VideoEditor.Model
{
	class DescriptionImage : DescriptionMaterialFileBase
	{
        [Obsolete]
        public DescriptionImage()
        {
            // BaseItem is left unset here; OnDeserialized2 supplies one when a deserialized object
            // has none.
            CoverFolder = SourceCategoryViewModel.ImageCoverFolder;
            Console.WriteLine("init DescriptionDlc");

        }

        public DescriptionImage(CloudItem cloudItem, IScheduler scheduler) : base(cloudItem, SourceCategoryViewModel.ImageCoverFolder, scheduler)
        {
            SetVip();
        }

        public override void Initialize()
        {
            base.Initialize();
            // Set after base.Initialize, so any track type assigned there is replaced by Image.
            TrackType = TrackType.Image;
        }

        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            // Any state other than DlcState.Valid offers only downloading this item or every item
            // of the background image source.
            if (State != DlcState.Valid)
            {
                return new MenuItemModel[]
                    {
                        new MenuItemModel(false){TextKey="download_image",IconNormal="pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",IconHover="pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",Command = DownloadCommand},
                        new MenuItemModel(false){TextKey="download_dlc_all",IconNormal="pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",IconHover="pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",Command = ViewModelLocator.Instance.AreaSource.File.BackGroundSourceImage.DownloadAllCommand}
                    };
            }

            // The add-to-track entry targets the background image source and is enabled only when
            // some selected item matches an existing track of the current output at the operating
            // area's point position; preview passes this item to PlayerService.
            return new MenuItemModel[] {
                new MenuItemModel(false){TextKey="add_to_track",IconNormal="pack://application:,,,/Resources/Source/right-addTrack-normal.svg",IconHover="pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                    Command=new RelayCommand<SourceImage>(source => source?.AddSelectedItemsToTrack(), source => source ?.Items.Where(item => item.IsSelected.Value).Any(item => OutputMedia.Current.Value?.Items?.Any(trk => trk?.Match(item, ViewModelLocator.Instance.AreaOperating.PointPosition)==true) == true)==true),
                    CommandParameter = ViewModelLocator.Instance.AreaSource.File.BackGroundSourceImage
                },
                new MenuItemModel(false){TextKey="preview",IconNormal="pack://application:,,,/Resources/Source/right-view-normal.svg",IconHover="pack://application:,,,/Resources/Source/right-view-hover.svg",Command=PlayerService.PreviewAndPlayCommand,CommandParameter=this}
                
            };
        }

        protected override async Task AddToTrackCommandImp(CancellationToken token)
        {
            // Runs on the application dispatcher at Normal priority with the caller's token.
            await Application.Current.SafeInvokeAsync(() => {
                var source = ViewModelLocator.Instance?.AreaSource?.File.BackGroundSourceImage;
                // With more than one image selected, null is passed, so AddSelectedItemsToTrack
                // gets no single item; with one or none selected, this item is passed.
                DescriptionBase item = source?.Items?.Where(image => image.IsSelected.Value)?.ToArray()?.Length > 1 ? null : this;
                source?.AddSelectedItemsToTrack(item);
            }, token, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Runs after JSON deserialization; new hides any base member of the same name.
        /// </summary>
        [OnDeserialized]
        public new void OnDeserialized2(StreamingContext context)
        {
            // An item saved without cloud data gets an empty CloudItem tagged 19, so SetVip below
            // has a tag list to read.
            if (BaseItem == null)
            {
                BaseItem = new CloudItem();
                BaseItem.Tags = new List<int> { 19 };
            }
            if (IsCollected && string.IsNullOrWhiteSpace(CollectedDateTime))
            {
                // A collected item without a timestamp gets the current local time in
                // yyyyMMddHHmmss form.
                CollectedDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            }
            SetVip();
        }

        /// <summary>
        /// IsVip is true only when the tags contain 71; with no BaseItem the flag keeps its current
        /// value.
        /// </summary>
        private void SetVip()
        {
            if (BaseItem != null)
            {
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

        public override void SetFilePath(string fileFolderPath, bool isZip = false)
        {
            // isZip is forced to false for images, and the path argument itself then becomes
            // OriginalPath, Data, FileInfo and the ConvertTask input.
            base.SetFilePath(fileFolderPath, false);
            OriginalPath = fileFolderPath;
            Data = OriginalPath;
            FileInfo = new FileInfo(OriginalPath);
            Task = new ConvertTask(OriginalPath);
        }
        public override Media.AVS.MaterialType GetMaterialType()
        {
            return Media.AVS.MaterialType.Image;
        }
    }
}
