/*
 * Describes a transition material: every instance is tagged as a Transition track item, and its
 * context menu depends on whether the material is downloaded. Adding to a track goes through the
 * Trans source view model on the UI thread. After deserialization, Data of the form "kind|name" is
 * rewritten into a resource path for that kind. SetFilePath builds the same "kind|path" form from
 * a file's extension, and AfterDownload optionally previews the item and refreshes the
 * apply-transitions command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.Model
{
    internal class DescriptionTrans : DescriptionMaterialBase
    {
        /// <summary>
        ///     转场时间
        /// </summary>
        public double Duration { get; set; }

        #region Constructor

        public DescriptionTrans()
        {   
            // Both constructors call Initialize, so an instance gets the Transition track type
            // whichever way it is built, including by the parameterless path.
            this.Initialize();
        }

        public DescriptionTrans(CloudItem cloudItem, IScheduler scheduler) : base(cloudItem, SourceCategoryViewModel.TransCoverFolder, scheduler)
        {
            this.Initialize();
        }
        #endregion

        #region public methods

        public void Initialize()
        {
           TrackType = TrackType.Transition;
        }
        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            // Until the material is Valid, the menu offers only the two download entries; the full
            // menu is built afterwards.
            if (this.State != DlcState.Valid)
            {
                return new[]
                {
                    new MenuItemModel(false)
                    {

                        TextKey = @"download_trans",
                        IconNormal = @"pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                        IconHover = @"pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                        Command = DownloadCommand
                    },
                    new MenuItemModel(false)
                    {
                        TextKey = @"download_dlc_all",
                        IconNormal = @"pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                        IconHover = @"pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                        Command = ViewModelLocator.Instance.AreaSource.Trans.DownloadAllCommand
                    }
                };
            }

            return new[]
            {
                new MenuItemModel
                {
                    TextKey = @"add_to_track",
                    IconNormal = @"pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                    IconHover = @"pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                    Command = new RelayCommand<SourceTrans>(source =>
                    {
                        if (source != null)
                        {
                            source.AddSelectedItemsToTrack();
                        }
                    }, source =>
                    {
                        if (source == null)
                        {
                            return false;
                        }

                        // Enabled only when at least one selected item matches some track of the
                        // current output at the operating point position; a null source or no
                        // output disables it.
                        return source.Items.Where(item => item.IsSelected.Value)
                            .Any(item =>  OutputMedia.Current.Value?.Items?.Any(trk =>
                                trk?.Match(item, ViewModelLocator.Instance.AreaOperating.PointPosition) == true) == true);
                    }),
                    CommandParameter = ViewModelLocator.Instance.AreaSource.Trans
                },
                new MenuItemModel
                {
                    TextKey = @"preview",
                    IconNormal = @"pack://application:,,,/Resources/Source/right-view-normal.svg",
                    IconHover = @"pack://application:,,,/Resources/Source/right-view-hover.svg",
                    Command = PlayerService.PreviewAndPlayCommand,
                    CommandParameter = this
                },
                MenuItemModel.Separator,
                new MenuItemModel
                {
                    TextKey = @"apply_random",
                    Command = ViewModelLocator.Instance?.AreaSource?.Trans?.ApplyTransitionsCommand
                },
                new MenuItemModel
                {
                    TextKey = @"apply_all",
                    Command = ViewModelLocator.Instance?.AreaSource?.Trans?.ApplyTransitionsCommand,
                    CommandParameter = this
                }
            };
        }

        protected override async Task AddToTrackCommandImp(CancellationToken token)
        {
            // Runs on the application dispatcher with the cancellation token.
            await Application.Current.SafeInvokeAsync(() =>
            {
                var trans = ViewModelLocator.Instance?.AreaSource?.Trans;
                var count = trans?.Items?.Where(item => item?.IsEnabled == true && item?.IsSelected?.Value == true).ToArray()
                    ?.Length;
                // With more than one enabled, selected item, null is passed so the whole selection
                // is added; with zero or one, this item is passed. When trans is null, count is
                // null, the comparison is false, and this item is used.
                DescriptionBase itemNeedToAdd = count > 1? null : this;
                trans?.AddSelectedItemsToTrack(itemNeedToAdd);
            }, token);

        }
        #endregion

        #region Virtual Methods
        protected internal override void OnDeserialized(StreamingContext context)
        {
            // Default materials and items without a BaseItem get a fresh CloudItem with an empty
            // tag list.
            if (BaseItem == null || IsDefaultMaterial)
            {
                BaseItem = new CloudItem();
                BaseItem.Tags = new List<int>();
            }

            // Data is rewritten only when it is "kind|value", the value is not an existing file,
            // and the value is not already "base64:"-prefixed. RemoveEmptyEntries means
            // "avs||fade" also splits into ["avs","fade"].
            if (Data is string data && data.Contains("|"))
            {
                var splitData = data.Split(new[] {"|"}, StringSplitOptions.RemoveEmptyEntries);
                if (splitData.Length >= 2 && !File.Exists(splitData[1]) &&
                    !splitData[1].StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
                {
                    // The kind is matched case-insensitively; an unrecognised kind leaves Data
                    // unchanged.
                    switch (splitData[0]?.ToLowerInvariant())
                    {
                        case "avs":
                            // For example, "avs|fade" becomes "avs|" plus the result for
                            // ResourceDir\avs\trans\avs\fade.avs; only avs appends an extension.
                            Data = "avs|" + Path.Combine(App.ResourceDir, "avs\\trans\\avs", splitData[1] + ".avs")
                                       .GetBase64PrefixString();
                            break;
                        case "image":
                            Data = "image|" + Path.Combine(App.ResourceDir, "avs\\trans\\image", splitData[1])
                                       .GetBase64PrefixString();
                            break;
                        // Without GL support a shader transition keeps its Data but is marked not
                        // present and downloadable; this guarded case is tested before the plain
                        // glsl case.
                        case "glsl"
                            when !App.SupportGL:
                            State = DlcState.None;
                            CanDownload = true;
                            break;
                        case "glsl":
                            Data = "glsl|" + Path.Combine(App.ResourceDir, @"Data\Trans\Shader", splitData[1])
                                       .GetBase64PrefixString();
                            break;
                    }
                }
            }

            // A collected item without a collection time gets the current local time as a 14-digit
            // yyyyMMddHHmmss string.
            if (IsCollected && string.IsNullOrWhiteSpace(CollectedDateTime))
            {
                CollectedDateTime = DateTime.Now.ToString(@"yyyyMMddHHmmss");
            }
        }

        public override string GetCoverFolder()
        {
            // Returns the same folder that the cloud constructor passes to the base class.
            return SourceCategoryViewModel.TransCoverFolder;
        }

        public override void SetFilePath(string fileFolderPath, bool isZip = false)
        {
            // The base is called without isZip.
            base.SetFilePath(fileFolderPath);

            // The keys are upper-cased file extensions and the values are the kind tags used in
            // Data; only .frag, .avs and .jpeg are recognised.
            Dictionary<string, string> fileTypes = new Dictionary<string, string>();
            fileTypes.Add("FRAG", "glsl");
            fileTypes.Add("AVS", "avs");
            fileTypes.Add("JPEG", "image");
            if (!isZip)
            {
                OriginalPath = fileFolderPath;
                // The extension is the text after the last dot, upper-cased, so "x.frag" gives
                // "glsl|x.frag". An extension missing from the map throws KeyNotFoundException.
                Data = fileTypes[OriginalPath.Substring(OriginalPath.LastIndexOf(".") + 1).ToUpper()]+"|" + OriginalPath;
                return;
            }
            // In zip mode, the first file directly in the folder with a recognised extension is
            // chosen; if there is none, Data is left unchanged.
            OriginalPath = Directory.GetFiles(fileFolderPath).Where(file =>fileTypes.Keys.Contains(file.Substring(file.LastIndexOf(".") + 1).ToUpper())).FirstOrDefault();
            if (OriginalPath == null)
            {
                return;
            }
            Data = fileTypes[OriginalPath.Substring(OriginalPath.LastIndexOf(".") + 1).ToUpper()] + "|" + OriginalPath;
        }

        public override void AfterDownload(string fileFolderPath, bool isLeftClick = false)
        {
            // Calls the base SetFilePath rather than this override, so Data is not rebuilt here.
            base.SetFilePath(fileFolderPath);
            if (isLeftClick)
            {
               
                    // A left-click download immediately previews the item, subscribing to the
                    // result of Execute.
                    PlayerService.PreviewCommand.Execute(this).Subscribe();
                

            }

            // Refreshes whether the apply-transitions command can run, since a newly downloaded
            // transition may now be usable.
            SourceCategoryViewModel.Instance.Trans.SetApplyTransitionsCanExcute();
        }

        public override MaterialType GetMaterialType()
        {
            return MaterialType.Trans;
        }
        #endregion
    }
}
