/*
 * Represents a filter material from the source library, covering its right-click menu, how it is
 * added to the timeline, and how it is loaded from a downloaded folder. Both constructors call
 * Initialize, so either way of creating it gets the same track type and material type. The menu
 * depends on the download state: not-yet-valid content offers download commands, and valid content
 * offers adding to a track and previewing. After deserialization, missing cloud data and
 * collection timestamps are filled in. SetFilePath takes the first .frag file as the filter data
 * and reads the filter type from the first .json file.
 */
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Zenvitor.VideoEditor.Model
{
    class DescriptionFilter : DescriptionMaterialBase
    {
        public DescriptionFilter()
        {
            this.Initialize();
        }

        public DescriptionFilter(CloudItem cloudItem, IScheduler scheduler) : base(cloudItem, SourceCategoryViewModel.FilterCoverFolder, scheduler)
        {
            this.Initialize();
        }

        public void Initialize()
        {
            TrackType = TrackType.Filter;
            CurrentMaterialType = MaterialType.Overlay;
        }

        /// <summary>
        /// Stays -1 until a config file sets it; a config that deserializes to null also yields -1.
        /// </summary>
        public int FilterType { get; set; } = -1;

        public double Duration { get; set; } = 0;

        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            // Any state other than Valid gets only two commands: download this filter, or download
            // every filter through the filter source.
            if (State != DlcState.Valid)
            {
                return new[] {
                    new MenuItemModel(false) {
                        TextKey = "download_filter",
                        IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                        Command = this.DownloadCommand
                    },
                    new MenuItemModel(false) {
                        TextKey = "download_dlc_all",
                        IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                        Command = ViewModelLocator.Instance.AreaSource.Filter.DownloadAllCommand
                    }
                };
            }

            return new[] { 
                new MenuItemModel(false){
                    TextKey = "add_to_track",
                    IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                    Command = new RelayCommand<SourceFilter>(
                        source => {
                            source?.AddSelectedItemsToTrack();
                        }, 
                        source => {
                            if (source == null)
                            {
                                return false;
                            }

                            // Example: with two selected items where only the second matches a
                            // track at the playhead, Any returns true and the command is enabled.
                            return source.Items.Where(item => item.IsSelected.Value).Any(item => {
                                var outputMedia = OutputMedia.Current.Value;
                                return outputMedia?.Items?.Any(trk => trk?.Match(item, ViewModelLocator.Instance.AreaOperating.PointPosition) == true) == true;
                            });
                        }
                    ),
                    CommandParameter =  ViewModelLocator.Instance.AreaSource.Filter
                },
                new MenuItemModel(false) {
                        TextKey = "preview",
                        IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                        Command = Services.PlayerService.PreviewAndPlayCommand,
                        CommandParameter = this
                }
            };
        }

        protected override async Task AddToTrackCommandImp(CancellationToken token)
        {
            // The work runs through the application dispatcher helper, and the token is passed
            // along with it.
            await Application.Current.SafeInvokeAsync(() => {
                var source = ViewModelLocator.Instance?.AreaSource?.Filter;
                if (source != null)
                {
                    var selectedItems = source.Items?.Where(item => item?.IsEnabled == true)?.Where(item => item?.IsSelected?.Value == true)?.ToArray();

                    // Example: three enabled, selected items give null rather than this item; zero
                    // or one gives this filter.
                    DescriptionBase desMaterial = (selectedItems?.Length > 1) ? null : this;
                    source.AddSelectedItemsToTrack(desMaterial);
                }
            }, token);
        }

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            // A default material, or one without cloud data, gets a fresh CloudItem with an empty
            // tag list.
            if (BaseItem == null || IsDefaultMaterial)
            {
                BaseItem = new CloudItem();
                BaseItem.Tags = new List<int>();
            }

            // A collected item with no timestamp is stamped with the current local time in
            // yyyyMMddHHmmss form.
            if (IsCollected && string.IsNullOrWhiteSpace(CollectedDateTime))
            {
                CollectedDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            }
        }

        public override string GetCoverFolder()
        {
            return SourceCategoryViewModel.FilterCoverFolder;
        }

        public override void SetFilePath(string fileFolderPath, bool isZip = false)
        {
            base.SetFilePath(fileFolderPath);
            // Directory.GetFiles throws if the folder does not exist.
            string[] files = Directory.GetFiles(fileFolderPath);

            //apply original file
            OriginalPath = files.Where(file => file.Substring(file.LastIndexOf(".") + 1).ToUpper() == "FRAG").FirstOrDefault();
            // The extension check upper-cases the text after the last dot, so "blur.frag" matches
            // as "FRAG". OriginalPath and Data are null if the folder holds no such file.
            Data = OriginalPath;

            //get the config file 
            string configFile = files.Where(file => file.Substring(file.LastIndexOf(".") + 1).ToUpper() == "JSON").FirstOrDefault();

            // Without a JSON file, FilterType keeps its current value.
            if (!string.IsNullOrEmpty(configFile))
            {
                using (StreamReader sr = new StreamReader(configFile))
                {
                    var configPara = JsonConvert.DeserializeObject<ConfigPara>(sr.ReadToEnd());
                    FilterType = configPara?.Type ?? -1;
                }
            }
        }

        public override void AfterDownload(string fileFolderPath, bool isLeftClick = false)
        {
            // Only the base version runs here, so this call does not update OriginalPath, Data or
            // FilterType.
            base.SetFilePath(fileFolderPath);

            if (isLeftClick)
            {
                // A download started by a left click goes straight on to preview this filter.
                Services.PlayerService.PreviewCommand.Execute(this).Subscribe();
            }
        }

        public override MaterialType GetMaterialType()
        {
            return MaterialType.Filter;
        }
    }
}
