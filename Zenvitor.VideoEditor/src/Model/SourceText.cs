/*
 * Manages the text-template library shown to the user. The constructor loads user-saved JSON
 * templates from Text-User into DefaultItems and wires the preview, delete and rename commands. It
 * also sets up a collection view filtered by the checked label id, and recomputes label counts
 * whenever Items.Count changes. LoadMaterial rebuilds Items from a locally saved list and the
 * cloud material list, merges entries by base item, and re-inserts DefaultItems at the front. It
 * also rebuilds LabelItems with fixed "all" (-1) and "custom" (-2) labels plus the cloud labels.
 * DescriptionJson is the persisted record that DataRestored turns back into a DescriptionText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceStack;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;
    internal class SourceText : SoureBase<DescriptionText>
    {
        /// <summary>
        /// This is the context of the thread that constructs the instance. LoadMaterial Sends work
        /// to the Text instance's context so that DataRestored runs there synchronously.
        /// </summary>
        public SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        /// <summary>
        /// LoadMaterial passes this key to ObserveSaveMaterial.
        /// </summary>
        public override string ToString()
        {
            return "text";
        }

        private string root = Path.Combine(App.ResourceDir, @"Data\Text");
        /// <summary>
        /// User templates live here; the constructor creates the folder if it is missing.
        /// </summary>
        private string rootCustom = Path.Combine(App.ResourceDir, @"Text-User");
        private string rootSubtitle = Path.Combine(App.ResourceDir, @"avs\text\style");

        [Reactive]
        [JsonIgnore]
        public bool IsLabelVisib { get; set; } = true;

        /// <summary>
        /// Holds the user templates loaded in the constructor. Each LoadMaterial call places them
        /// at the front of Items again.
        /// </summary>
        [JsonIgnore]
        public ReactiveCollection<DescriptionText> DefaultItems { get; set; } =
            new ReactiveCollection<DescriptionText>();

        /// <summary>
        /// Static, so it is shared by every SourceText instance.
        /// </summary>
        public static ReactiveProperty<FrameworkElement> RenameElement { get; }
            = new ReactiveProperty<FrameworkElement>();
        
        [JsonIgnore]
        public ReactiveProperty<bool> IsRenaming { get; } = new ReactiveProperty<bool>();

        public ReactiveCommand<DescriptionText> PreviewCommand { get; } = new ReactiveCommand<DescriptionText>();

        public ReactiveCommand<string> TypeSelectedCommand { get; } = new ReactiveCommand<string>();

        [JsonIgnore]
        public ReactiveCommand<DescriptionText> DelectedCommand { get; } = new ReactiveCommand<DescriptionText>();       
        [JsonIgnore]
        public ReactiveCommand<DescriptionText> RenameCommand { get; } = new ReactiveCommand<DescriptionText>();
        [JsonIgnore]
        public ReactiveCollection<DescriptionText> SubtitleItems { get; set; } =
             new ReactiveCollection<DescriptionText>();
        [JsonIgnore]
        public ReactiveProperty<DescriptionText> SubtitleSelectItem { get; set; }
            = new ReactiveProperty<DescriptionText>();

        public string SubtitleSelectName { get; set; } = "";

       private FileSystemWatcher _watcher;

        public SourceText()
        {
            _watcher = new FileSystemWatcher(root, "*.json");
            _watcher.Changed += Watch_Changed;
            _watcher.Created += Watch_Changed;
            _watcher.Deleted += Watch_Changed;
            if (!Directory.Exists(rootCustom))
            {
                // Creating the folder first keeps the enumeration below from throwing on a fresh
                // install.
                Directory.CreateDirectory(rootCustom);
            }
            _watcher.EnableRaisingEvents = true;
            if (Directory.Exists(rootCustom))
            {
                if (Directory.GetFiles(rootCustom).Length != 0)
                {
                    // The async lambda runs as a fire-and-forget call per file. Entries parsed on
                    // a worker thread can therefore be added after the constructor returns, and
                    // their order in DefaultItems need not match file order.
                    Directory.EnumerateFiles(rootCustom, "*.json", SearchOption.TopDirectoryOnly)
                            .ForEach(async file =>
                            {
                                try
                                {
                                    string jsonData = File.ReadAllText(@file);
                                    // Files containing "SegmentModels" use the model format. They
                                    // are wrapped in a DescriptionText tagged "custom", with base
                                    // tag -2 so they appear under the "type_custom" label created
                                    // in LoadMaterial.
                                    if (jsonData.Contains("SegmentModels"))
                                    {
                                        DescriptionTextModel descriptionModel = new DescriptionTextModel();
                                        await Task.Factory.StartNew(() =>
                                        {
                                            descriptionModel = JsonExtension.JsonFromString<DescriptionTextModel>(jsonData);
                                        });
                                        DescriptionText descriptionModelmaterial = new DescriptionText(descriptionModel);
                                        descriptionModelmaterial.Tags = "custom";
                                        descriptionModelmaterial.BaseItem = new CloudItem();
                                        descriptionModelmaterial.BaseItem.Tags = new List<int> { -2 };
                                        descriptionModelmaterial.FileName = file;
                                        descriptionModelmaterial.State = DlcState.Valid;
                                        descriptionModelmaterial.CanDownload = false;
                                        descriptionModelmaterial.IsDefaultMaterial = true;
                                        DefaultItems.Add(descriptionModelmaterial);
                                    }
                                    else
                                    {
                                        // Other files are read as a complete DescriptionText and
                                        // are only marked valid, not downloadable and default.
                                        DescriptionText material = JsonExtension.JsonFromString<DescriptionText>(jsonData);
                                        material.FileName = file;
                                        material.State = DlcState.Valid;
                                        material.CanDownload = false;
                                        material.IsDefaultMaterial = true;
                                        material.Thumbnail = material.Thumbnail;
                                        DefaultItems.Add(material);
                                    }                                    
                                }
                                catch (Exception) { }
                            });
                }
            }
            PreviewCommand.Subscribe(text =>
            {
                // Previewing hands the template to the main window's designer.
                ViewModelLocator.Instance.WindowMain.DesignerSource.Value = text;
            });

            IsClassification.Value = true;
            CancellationTokenSource cancellation = new CancellationTokenSource();
            var cancellationToken = cancellation.Token;
            // Any change in item count, such as an add, remove or clear, refreshes the per-label
            // counts.
            this.WhenAnyValue(o => o.Items.Count)
            .Subscribe(o =>
            {
                LabelItemsCountChange();
            }, cancellationToken);
            DelectedCommand.Subscribe(item =>
            {
                if (File.Exists(item.FileName))
                {
                    // The file on disk is removed only if it exists. The item is always removed
                    // from Items.
                    File.Delete(item.FileName);
                }
                Items.Remove(item);
            });
            RenameCommand.Subscribe(item => {
                IsRenaming.Value = true;
                // The rename flow is driven by IsRenaming and by the key passed to BehaviorHelper.
                BehaviorHelper.Rename.SetData("TextTemplateRename", 1);           
            });

            View = CollectionViewSource.GetDefaultView(Items);
            // A checked id of -1 shows everything, and -3 shows collected items. Any other id
            // shows items whose BaseItem.Tags contain it; for example, id 5 shows an item tagged
            // {2,5}. Every item therefore needs a non-null BaseItem.
            View.Filter = o => checkedLabelId == -1 || (o as DescriptionText).BaseItem.Tags.Contains(checkedLabelId) || (checkedLabelId == -3 && (o as DescriptionText).IsCollected);
            LanguageManager.Instance.CurrentLanguageChanged
                .Subscribe(lang =>
                {
                    // Label titles are localized, so they are refreshed whenever the language
                    // changes.
                    LabelItems.ForEach(item =>
                    {
                        item.SetTitleName();
                    });
                }, cancellationToken);
        }

        public void SetSubtitleSelectItem()
        {
            if (this.SubtitleItems.Count > 0)
            {
                // The size type maps to a configured style name ("169", "43", "916" or "11"). Any
                // other value gives "", which matches no named style.
                switch (Zenvitor.VideoEditor.Model.Track.SubtitleSource.Instance.SizeType)
                {
                    case "169":
                        SubtitleSelectName = ConfigFiles.SubtitleStyle169Name;
                        break;
                    case "43":
                        SubtitleSelectName = ConfigFiles.SubtitleStyle43Name;
                        break;
                    case "916":
                        SubtitleSelectName = ConfigFiles.SubtitleStyle916Name;
                        break;
                    case "11":
                        SubtitleSelectName = ConfigFiles.SubtitleStyle11Name;
                        break;
                    default:
                        SubtitleSelectName = "";
                        break;
                }
                // Clearing the selection first stops a previous choice from surviving when no name
                // matches. If several items share the name, the last one wins.
                SubtitleSelectItem.Value = null;               
                SubtitleItems.ForEach(o =>
                {
                    if(o.Name == SubtitleSelectName)
                    {
                        SubtitleSelectItem.Value = o;
                    }
                });
                // The fallback to "subtitle1" is used only when nothing matched and no subtitle
                // file exists at SubtitlePath.
                if (this.SubtitleSelectItem.Value == null
                    && !File.Exists(Track.SubtitleSource.Instance.SubtitlePath))
                {
                    this.SubtitleSelectItem.Value = this.SubtitleItems
                        .FirstOrDefault(o => o.Name == "subtitle1");
                }
            }
        }

        public override IObservable<bool> IsCanDownloadAll()
        {
            // Emits on every collection change, true while any item is still in state None.
            // Nothing is emitted before the first change.
            return Items.CollectionChangedAsObservable().Select(args => Items.Any(material => material.State == DlcState.None));
        }

        public override void DownloadAll(string type)
        {
            base.DownloadAll(type);
            var labelCurrent = LabelItems.FirstOrDefault(o => o.IsChecked);
            // Only undownloaded items in the checked label are included, or all of them when that
            // label is -1. ToArray snapshots the selection before downloads start, and each
            // download is started without waiting for the others.
            Items.Where(material => material.State == DlcState.None && (labelCurrent.BaseItem.Id == -1 || material.BaseItem.Tags.Contains(labelCurrent.BaseItem.Id))).ToArray().ForEach(async material =>
            {
                await material.DownloadCommand.Execute(false).GetAwaiter();
            });
        }

        public override void LabelItemsCountChange()
        {
            // The update is queued on the WPF dispatcher so LabelItems change on the UI thread,
            // whichever thread changed Items. For example, with 10 items of which 3 are tagged 7,
            // label -1 shows 10 and label 7 shows 3.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LabelItems.ForEach(item =>
                {
                    if (item.BaseItem.Id == -1)
                    {
                        item.MaterialCount = Items.Count;
                    }
                    else if (item.BaseItem.Id == -3)
                    {                
                        item.MaterialCount = Items.Where(p=>p.IsCollected).Count();
                    }
                    else
                    {
                        item.MaterialCount =  Items.Where(p => p.BaseItem.Tags.Contains(item.BaseItem.Id)).Count();
                    }
                });
            }));
        }

        public void SaveCustomChange()
        {
            // The null-conditional makes items with null Tags compare unequal and be skipped. The
            // comparison is case-insensitive, so "custom" and "Custom" both match.
            Items.Where(item => item.Tags?.ToUpper() == "CUSTOM").ForEach(item => { item.SaveUserChange(item); });
        }

        void Watch_Changed(object sender, FileSystemEventArgs e)
        {
        }

        [JsonIgnore]
        public ReactiveCollection<DescriptionText> TypeItems
        {
            get { return Items; }
        }

        public override void LoadMaterial(IScheduler scheduler)
        {
            SourceJson sourceJson = null;
            // Items are first restored from the locally saved list. An entry whose OriginalPath
            // file is missing restores to null and is skipped.
            if (File.Exists(SourceCategoryViewModel.PathText))
            {
                sourceJson = JsonExtension.JsonFromString<SourceJson>(File.ReadAllText(SourceCategoryViewModel.PathText));
                if (sourceJson != null)
                {
                    sourceJson.Items.ForEach(p =>
                    {
                        DescriptionText item = new DescriptionText();
                        SourceCategoryViewModel.Instance.Text._synchronizationContext.Send(m => { item = p.DataRestored(scheduler); }, "post");
                        if (item != null)
                        {
                            Items.AddOnScheduler(item);                          
                        }
                    });
                    // Default items without a base item get an empty tag list so the view filter
                    // and label counts can read their Tags.
                    DefaultItems.Where(p => p.BaseItem == null).ForEach(p => p.BaseItem = new CloudItem() { Tags = new List<int>() });
                    // Inserting each item at index 0 reverses their order: DefaultItems [A, B] end
                    // up as [B, A, ...].
                    DefaultItems.ForEach(item => { Items.InsertOnScheduler(0, item); });
                }
            }
           
            LabelItems.ClearOnScheduler();           
            // The "all" label starts checked, which matches a filter id of -1.
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem { Id = -1, Title = LanguageManager.Instance["type_all"] }) {IsChecked = true });
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem { Id = -2, Title = LanguageManager.Instance["type_custom"] }));
            // Cloud labels are added only when the label JSON parses and has data.
            var labelTypes = CommonMaterial.GetLabelJson("cloud.effectType.text").FromJson<CloudLabelResponse>()?.Data?.Select(type => new LabelType(type));
            if (labelTypes != null)
            {
                LabelItems.AddRangeOnScheduler(labelTypes);
            }

            //配置文件
            var jsonFiles = sourceJson != null ? sourceJson.Items.ToList() : null;
            if (jsonFiles == null)
            {
                jsonFiles = new List<DescriptionJson>();
            }
            // When no local file was read, the merge below works against an empty list.
            List<DescriptionJson> itemsFront = jsonFiles;
            var webText = App.TextClouldJson ?? "";
            if (webText == "")
            {
                // The cloud list cached in App.TextClouldJson is used when present; otherwise it
                // is fetched.
                webText = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.text");
            }
            var resultData = webText.FromJson<CloudServerMaterialData>();

            // Only "document" materials are kept. The projection is lazy and runs when
            // AddRangeOnScheduler enumerates it. A saved entry whose BaseItem equals the cloud
            // item is restored with the fresh BaseItem and a cover-change flag. Otherwise, or if
            // restoring returns null, a new item is built from the cloud data.
            IEnumerable<DescriptionText> result = resultData?.List.Where(material => material.Type == "document")
                .Select(material =>
            {
                var descriptionMaterial = itemsFront.FirstOrDefault(b => b?.BaseItem == material);
                if (descriptionMaterial != null)
                {
                    descriptionMaterial.CompareInitialValue(material);
                    descriptionMaterial.BaseItem = material;
                    DescriptionText item = new DescriptionText();
                    SourceCategoryViewModel.Instance.Text._synchronizationContext.Send(m => { item = descriptionMaterial.DataRestored(scheduler); }, "post");
                    if (item != null)
                    {
                        return item;
                    }
                }
                return new DescriptionText(material, scheduler);
            });

            if (result != null)
            {
                
                // With cloud data, Items is replaced entirely, including anything restored above,
                // and the default items are placed in front again.
                Items.ClearOnScheduler();          
                Items.AddRangeOnScheduler(result);
                DefaultItems.Where(p => p.BaseItem == null).ForEach(p => p.BaseItem = new CloudItem() { Tags = new List<int>() });
                DefaultItems.ForEach(item => { Items.InsertOnScheduler(0, item); });
            }
            else
            {                
                // Without cloud data the count changes above still trigger the refresh; calling it
                // here also updates the newly rebuilt labels.
                this.LabelItemsCountChange();
            }
            ViewModelLocator.Instance.AreaSource.ObserveSaveMaterial(this.ToString());
        }
    }

    /// <summary>
    /// Saved form of a text material that points at the full template JSON stored at OriginalPath.
    /// </summary>
    internal class DescriptionJson
    {
        [Reactive]
        public DlcState State { get; set; }

        public bool CanDownload { get; set; } = true;

        [Reactive]
        public CloudItem BaseItem { get; set; }

        public string Name { get; set; }

        [Reactive]
        public bool IsCoverRefresh { get; set; }

        [Reactive]
        public bool IsDefaultMaterial { get; set; }

        public string OriginalPath { get; set; }

        public string OriginalDownPath { get; set; }

        public string MaterialFileName { get; set; }

        public object Thumbnail { get; set; }

        /// <summary>
        /// Returns null when the file at OriginalPath is gone. Otherwise it deserializes the file
        /// and overlays the saved state, base item, paths, name and thumbnail on top of it.
        /// </summary>
        public DescriptionText DataRestored(IScheduler scheduler)
        {
            if (!File.Exists(OriginalPath)) { return null; }
            var text = JsonExtension.JsonFromString<DescriptionText>(File.ReadAllText(OriginalPath));            
            text.IsCoverRefresh = IsCoverRefresh;      
            text.BaseItem = BaseItem;
            text.SetPropertyChanged(scheduler);    
            text.Thumbnail = Thumbnail;
            text.State = State;
            text.IsDefaultMaterial = IsDefaultMaterial;
            text.OriginalDownPath = OriginalDownPath;
            text.OriginalPath = OriginalPath;
            text.MaterialFileName = MaterialFileName;
            text.Name = Name;
            return text;
        }

        /// <summary>
        /// Flags a cover that changed on the server: a saved cover "a.png" against a cloud cover
        /// "b.png" gives true. BaseItem must be set.
        /// </summary>
        public void CompareInitialValue(CloudItem cloudItem)
        {
            IsCoverRefresh = BaseItem.Cover_url != cloudItem.Cover_url;
        }
    }

    /// <summary>
    /// Root shape of the JSON file at SourceCategoryViewModel.PathText.
    /// </summary>
    internal class SourceJson
    {
        public List<DescriptionJson> Items { get; set; } = new List<DescriptionJson>();
    }
}
