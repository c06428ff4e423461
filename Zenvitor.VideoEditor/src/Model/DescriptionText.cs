/*
 * Holds a text template made of an ordered list of segments (text, image, solid-colour video and
 * video) and lets the user edit those segments together as one material. An instance is built from
 * JSON (where the OnDeserialized callback resolves the caption file and tags), from a
 * DescriptionTextModel via InitData, or from a cloud item, and every constructor then calls
 * Initialize to wire the reactive commands. While a segment is the Current one, its style
 * properties are hooked so that each change is copied onto every selected text segment. Templates
 * and styles are saved back as JSON models, with thumbnails rendered by building a temporary
 * timeline and capturing one frame from it. Shared static state includes the cached default
 * subtitle template, the text folders and the global rendering size, which the capture methods
 * change and then restore.
 */
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;
using System.Windows;
using Zenvitor;
using System.Runtime.Serialization;
using Zenvitor.VideoEditor.Model.Track;
using System.Windows.Media;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Globals;
using System.Linq;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Undo;
using Zenvitor.VideoEditor.Localization;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using System.Reflection;
using Zenvitor.VideoEditor.SubtitleEdit;
using GuiLabs.Undo;
using MaterialDesignThemes.Wpf;
using System.Collections.ObjectModel;
using Zenvitor.VideoEditor.Infrastructure;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Services;
using log4net;
using Point = System.Windows.Point;
using SubtitleState = Zenvitor.VideoEditor.SubtitleEdit.SubtitleState;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// Only Items and the plain data properties are written to JSON; commands, Current,
    /// IsSettingable and other runtime state carry JsonIgnore and are rebuilt by the constructor
    /// and Initialize on every load.
    /// </summary>
    [Serializable]
    class DescriptionText : DescriptionMaterialBase
    {
        /// <summary>
        /// Backing field for DisplayName; while it is null, the getter falls back to Name.
        /// </summary>
        private string displayName;
        /// <summary>
        /// Base folder for zip-based templates. OnDeserialized and InitData resolve captions under
        /// it, and Initialize uses it as CoverFolder, creating it if it is absent.
        /// </summary>
        public static string Folder { get; set; } = ViewModel.SourceCategoryViewModel.TextCoverFolder;
        /// <summary>
        /// Folder for user templates. Initialize creates it if needed, and SaveTemplateCommand
        /// writes each new template's JSON straight into it under a generated name.
        /// </summary>
        public static string CustomFolder => App.ResourceDir + @"\Text-User";
        /// <summary>
        /// Deserialized copy of this instance, taken by UseOneToAll before it overwrites the
        /// styles. UseOneToAllCancel reads the old values back from it.
        /// </summary>
        private DescriptionText styleSnapshot;
        /// <summary>
        /// Cache filled lazily by GetDefultDescriptionFile. Once it is non-null, that method
        /// returns it without reading any file again.
        /// </summary>
        public static DescriptionText DefultDiscriptionText { get; set; }
        private static readonly ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.DescriptionText");

        /// <summary>
        /// Set only while the model constructor runs InitData and Initialize, then set back to
        /// null, so it is non-null only during that construction.
        /// </summary>
        [JsonIgnore]
        public DescriptionTextModel DescriptionTextData { get; set; }

        /// <summary>
        /// Setting the name raises a ReactiveUI change notification, so bound views refresh.
        /// Assigning null brings back the Name fallback.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                if (displayName == null)
                {
                    return this.Name;
                }
                return displayName;
            }
            set
            {
                displayName = value;
                ReactiveUI.IReactiveObjectExtensions.RaisePropertyChanged(this, "DisplayName");
            }
        }

        /// <summary>
        /// Shows the text of the first SegmentText, or DisplayName if there is none or its text is
        /// empty. For example, items [image, text "Hello"] give "Hello", while a single text
        /// segment with "" gives DisplayName.
        /// </summary>
        public string TrackName
        {
            get
            {
                string content = "";
                if (this.Items.Any(o => o is SegmentText))
                {
                    content = (this.Items.FirstOrDefault(o => o is SegmentText) as SegmentText).Text.Value;
                }
                if (!string.IsNullOrEmpty(content))
                    return content;
                return this.DisplayName;
            }
        }
        [Browsable(false)]
        public object Cover { get; set; }

        /// <summary>
        /// Caption is relative. It is combined with App.ResourceDir when ZipName is blank, or with
        /// Folder\ZipName otherwise.
        /// </summary>
        public string Caption { set; get; } = "";
        [JsonIgnore]
        public DescriptionFile CaptionFile { get; set; }
        public string ZipName { set; get; } = "";
        /// <summary>
        /// Width, Height and Duration are passed to the caption DescriptionFile. Duration also sets
        /// the track width and capture time in SetTextCapturePicture.
        /// </summary>
        public int Width { set; get; }
        public int Height { set; get; }
        public double Duration { set; get; }

        /// <summary>
        /// Set to 1 by the model constructor and by InitData; JSON loading keeps whatever value the
        /// file holds.
        /// </summary>
        public int UseSetDuration { get; set; }

        public languageData LanguageInfo { get; set; }

        /// <summary>
        /// Json.NET calls this after it fills the properties. It rebuilds what plain JSON cannot
        /// carry: the caption file object, BaseItem tags, the segment height limit and the
        /// delay-show reset.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            // Example: ZipName "" and Caption "c.png" give ResourceDir\c.png, while ZipName "z"
            // gives Folder\z\c.png. If the file does not exist, CaptionFile stays unset.
            string captionPath = string.IsNullOrWhiteSpace(this.ZipName) ? Path.Combine(App.ResourceDir, Caption) : Path.Combine(DescriptionText.Folder, this.ZipName, Caption);
            if (File.Exists(captionPath))
            {
                CaptionFile = new DescriptionFile(captionPath, Duration, Width, Height) { DisplayName = this.DisplayName };
                CaptionFile.HasHost = true;
            }
            // A default material always gets a fresh CloudItem, even if it already had one. When
            // Tags is blank or whitespace, the new item keeps the CloudItem's own default Tags.
            if (this.BaseItem == null || this.IsDefaultMaterial)
            {
                this.BaseItem = new CloudItem();
                if (!string.IsNullOrWhiteSpace(this.Tags))
                {
                    // The match ignores case because of ToUpper, so "Title" maps to {31}. Any
                    // unknown tag string gives an empty list rather than leaving the old tags in
                    // place.
                    switch (this.Tags.ToUpper())
                    {
                        case "HEAD":
                            this.BaseItem.Tags = new List<int>() { 29 };
                            break;
                        case "TITLE":
                            this.BaseItem.Tags = new List<int>() { 31 };
                            break;
                        case "SUBTITLE":
                            this.BaseItem.Tags = new List<int>() { 33 };
                            break;
                        case "CUSTOM":
                            this.BaseItem.Tags = new List<int>() { -2 };
                            break;
                        default:
                            this.BaseItem.Tags = new List<int>();
                            break;
                    }
                }
            }

            // Each text segment is capped 20 units below the current output height; for example,
            // an output 1080 high gives a MaxHeight of 1060. Nothing happens when no output media
            // exists yet.
            if (OutputMedia.Current.Value != null)
                Items.OfType<SegmentText>().ForEach(o => o.MaxHeight.Value = OutputMedia.Current.Value.RenderingSize.Height - 20);



            // Only true values pass the filter, and Throttle waits until no new true has arrived
            // for 1000 ms before switching IsDelayShow back to false. Writing false does not pass
            // the filter, so the reset cannot trigger itself.
            ReactiveUI.WhenAnyMixin.WhenAnyValue(this, p => p.IsDelayShow)
                .Where(p => p)
                .Throttle(new TimeSpan(0, 0, 0, 0, 1000))
                .Subscribe(p =>
                {
                    IsDelayShow = false;
                });

        }

        /// <summary>
        /// IsSettingable is true only while Current holds a SegmentText. It is built before
        /// Initialize, so it sees every value of Current from the start.
        /// </summary>
        public DescriptionText()
          {
            IsSettingable = this.Current.Select(p => p != null && p as SegmentText != null).ToReadOnlyReactiveProperty();
            Initialize();
        }

        /// <summary>
        /// Passes the cloud item, the text cover folder and the scheduler to the base class, then
        /// sets up the same state as the parameterless constructor.
        /// </summary>
        public DescriptionText(CloudItem cloudItem, System.Reactive.Concurrency.IScheduler scheduler) : base(cloudItem, SourceCategoryViewModel.TextCoverFolder, scheduler)
        {
            IsSettingable = this.Current.Select(p => p != null && p as SegmentText != null).ToReadOnlyReactiveProperty();
            Initialize();
        }

        /// <summary>
        /// State Valid and UseSetDuration 1 are set before InitData, so the data and subscriptions
        /// are built on a ready material. The model reference is dropped once construction ends.
        /// </summary>
        public DescriptionText(DescriptionTextModel descriptionTextModel)
        {
            DescriptionTextData = descriptionTextModel;
            this.State = DlcState.Valid;
            this.UseSetDuration = 1;
            this.InitData(descriptionTextModel);
            this.Initialize();
            DescriptionTextData = null;
        }

        /// <summary>
        /// Copies the model fields and appends one segment per SegmentModel, keeping their order.
        /// Items is not cleared first, so a second call adds a second set of segments.
        /// </summary>
        public void InitData(DescriptionTextModel descriptionTextModel)
        {
            this.Name = descriptionTextModel.Name;
            this.Thumbnail = descriptionTextModel.Thumbnail;
            this.ZipName = descriptionTextModel.ZipName;
            this.DisplayName = descriptionTextModel.DisplayName;
            this.Caption = descriptionTextModel.Caption;
            this.Width = descriptionTextModel.Width;
            this.Height = descriptionTextModel.Height;
            this.Duration = descriptionTextModel.Duration;
            this.LanguageInfo = descriptionTextModel.LanguageInfo;
            this.UseSetDuration = 1;
            this.Tags = descriptionTextModel.Tags;
            descriptionTextModel.SegmentModels.ForEach(item =>
            {
                this.Items.Add(item.CreateSegment());
            });
            // This repeats the caption and tag steps of OnDeserialized, because an instance built
            // from a model never goes through that deserialization callback.
            string captionPath = string.IsNullOrWhiteSpace(this.ZipName) ? Path.Combine(App.ResourceDir, Caption) : Path.Combine(DescriptionText.Folder, this.ZipName, Caption);
            if (File.Exists(captionPath))
            {
                CaptionFile = new DescriptionFile(captionPath, Duration, Width, Height) { DisplayName = this.DisplayName };
                CaptionFile.HasHost = true;
            }
            if (this.BaseItem == null || this.IsDefaultMaterial)
            {
                this.BaseItem = new CloudItem();
                if (!string.IsNullOrWhiteSpace(this.Tags))
                {
                    switch (this.Tags.ToUpper())
                    {
                        case "HEAD":
                            this.BaseItem.Tags = new List<int>() { 29 };
                            break;
                        case "TITLE":
                            this.BaseItem.Tags = new List<int>() { 31 };
                            break;
                        case "SUBTITLE":
                            this.BaseItem.Tags = new List<int>() { 33 };
                            break;
                        case "CUSTOM":
                            this.BaseItem.Tags = new List<int>() { -2 };
                            break;
                        default:
                            this.BaseItem.Tags = new List<int>();
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// Each call adds a new set of subscriptions. Calling it twice on one instance would run
        /// every command handler and style forwarder twice.
        /// </summary>
        public void Initialize()
        {
            this.CoverFolder = DescriptionText.Folder;
            IsShowCollect = false;
            if (!Directory.Exists(this.CoverFolder))
            {
                Directory.CreateDirectory(this.CoverFolder);
            }
            if (!Directory.Exists(CustomFolder))
            {
                Directory.CreateDirectory(CustomFolder);
            }
            // CacheSegment keeps the last non-null Current. When a subtitle item is being edited
            // and the new segment is an ASS text segment, the ASS editor is pointed at that
            // subtitle item.
            this.Current.Subscribe(item =>
            {
                if (item != null)
                {
                    this.CacheSegment.Value = item;
                    if (TrackItem.EditingItem.Value != null && TrackItem.EditingItem.Value as SubtitleItem != null && item as SegmentText != null && (item as SegmentText).HasAss)
                        AssCommon.SetSelectedEditorValue(TrackItem.EditingItem.Value as SubtitleItem);
                }
            });
            // CopyStyleToAll raises its latest value on subscribe, so UseToAll_PropertyChanged
            // runs once at once with false. After that it runs only on real changes, because of
            // DistinctUntilChanged.
            ReactiveUI.WhenAnyMixin.WhenAnyValue(CopyStyleToAll, item => item.Value).Subscribe(value =>
            {
                UseToAll_PropertyChanged(value);
            });
            this.TrackType = TrackType.Text;

            // The chosen motion is set on every selected segment of any type, and then the motion
            // preview is started.
            AnimationCommand.Subscribe(motion =>
            {
                Items.Where(p => p.IsSelected.Value).ForEach(item =>
                {
                    item.MotionProperty.Value = motion;
                });
                AssCommon.MotionPreview("start");
            });
            ApplyCommand.Subscribe(teststyle =>
            {
                return;
            });

            // Pairs each value of Current with the next one; values A, B, C give (A,B), then
            // (B,C). Handlers come off the previous segment and go onto the new one, so only the
            // Current segment's edits are forwarded to the selection.
            Current.Zip(Current.Skip(1), (prev, curr) => new { prev, curr })
                .Subscribe(item =>
                {
                    if (item.prev != null)
                    {
                        item.prev.MotionProperty.PropertyChanged -= TextMotionProperty_PropertyChanged;
                    }
                    if (item.prev as SegmentText != null)
                    {
                        (item.prev as SegmentText).FontFamily.PropertyChanged -= FontFamily_PropertyChanged;
                        (item.prev as SegmentText).Alignment.PropertyChanged -= this.Alignment_PropertyChanged;
                        (item.prev as SegmentText).FontSize.PropertyChanged -= this.FontSize_PropertyChanged;
                        (item.prev as SegmentText).TextOpacity.PropertyChanged -= this.TextOpacity_PropertyChanged;
                        (item.prev as SegmentText).IsBold.PropertyChanged -= this.IsBold_PropertyChanged;
                        (item.prev as SegmentText).IsItalic.PropertyChanged -= this.IsItalic_PropertyChanged;
                        (item.prev as SegmentText).IsUnderline.PropertyChanged -= this.IsUnderline_PropertyChanged;
                        item.prev.SolidBrush.PropertyChanged -= this.SolidBrush_PropertyChanged;
                        (item.prev as SegmentText).ShowInvertedImage.PropertyChanged -= this.ShowInvertedImage_PropertyChanged;
                        (item.prev as SegmentText).Effect.PropertyChanged -= this.Effect_PropertyChanged;
                        item.prev.FillType.PropertyChanged -= this.FillType_PropertyChanged;
                        item.prev.GradientStartColor.PropertyChanged -= this.GradientStartColor_PropertyChanged;
                        item.prev.GradientEndColor.PropertyChanged -= this.GradientEndColor_PropertyChanged;
                    }
                    if (item.curr != null)
                    {
                        item.curr.MotionProperty.PropertyChanged += TextMotionProperty_PropertyChanged;
                    }
                    if (item.curr as SegmentText != null)
                    {
                        (item.curr as SegmentText).FontFamily.PropertyChanged += this.FontFamily_PropertyChanged;
                        (item.curr as SegmentText).Alignment.PropertyChanged += this.Alignment_PropertyChanged;
                        (item.curr as SegmentText).FontSize.PropertyChanged += this.FontSize_PropertyChanged;
                        (item.curr as SegmentText).TextOpacity.PropertyChanged += this.TextOpacity_PropertyChanged;
                        (item.curr as SegmentText).IsBold.PropertyChanged += this.IsBold_PropertyChanged;
                        (item.curr as SegmentText).IsItalic.PropertyChanged += this.IsItalic_PropertyChanged;
                        (item.curr as SegmentText).IsUnderline.PropertyChanged += this.IsUnderline_PropertyChanged;
                        (item.curr as SegmentText).SolidBrush.PropertyChanged += this.SolidBrush_PropertyChanged;
                        (item.curr as SegmentText).ShowInvertedImage.PropertyChanged += this.ShowInvertedImage_PropertyChanged;
                        (item.curr as SegmentText).Effect.PropertyChanged += this.Effect_PropertyChanged;
                        (item.curr as SegmentText).FillType.PropertyChanged += this.FillType_PropertyChanged;
                        (item.curr as SegmentText).GradientStartColor.PropertyChanged += this.GradientStartColor_PropertyChanged;
                        (item.curr as SegmentText).GradientEndColor.PropertyChanged += this.GradientEndColor_PropertyChanged;
                    }
                });


            // Selects every segment. Current is left as it is.
            this.SelectAll.Subscribe(p =>
            {
                this.Items.ForEach(item =>
                {
                    item.IsSelected.Value = true;
                });
            });

            // The parameter is expected to be an ObservableCollection<object> of SegmentBase.
            // Every segment is deselected first, so afterwards exactly the given segments are
            // selected.
            this.SelectItemsCommand.Subscribe(items =>
            {
                this.Items.ForEach(p =>
                {
                    p.IsSelected.Value = false;
                });
                (items as ObservableCollection<object>).ForEach(p =>
                {
                    (p as SegmentBase).IsSelected.Value = true;
                });
            });

            // Runs only in SuperMode. The selected segments are put in a RemoveItemAction with
            // AddRange and RemoveRange as its two operations and recorded on the app's action
            // manager, so the removal goes through the undo history.
            this.DeleteCommand.Where(p1 => Setting.Instance.SuperMode).Subscribe(p1 =>
            {
                var selectedSegments = Items.Where(p => p.IsSelected.Value).ToList();
                RemoveItemAction<List<SegmentBase>> action = new RemoveItemAction<List<SegmentBase>>(AddRange, s=> RemoveRange(s), selectedSegments);
                App.ActionManager.RecordAction(action);
            });

            this.CopyPasteCommand.Where(p1 => Setting.Instance.SuperMode).Subscribe(item =>
            {
                // The JSON round trip with TypeNameHandling.All clones each selected segment as
                // its own concrete subtype. Each clone is moved 20 right and 20 down, so Left 100,
                // Top 50 becomes 120, 70.
                var copyItem = Items.Where(p => p.IsSelected.Value).Select(p =>
                {
                    var copy = JsonExtension.JsonFromString<SegmentBase>(JsonExtension.JsonToString(p, true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All), null, DefaultValueHandling.Ignore);
                    copy.Left.Value += 20;
                    copy.Top.Value += 20;
                    copy.IsSelected.Value = true;
                    return copy;
                }).ToList();
                // The originals are deselected after the clones are built. The clones are not in
                // Items yet, so they stay selected and become the new selection once the add
                // action runs.
                Items.ForEach(_item =>
                {
                    _item.IsSelected.Value = false;
                });
                var action = new AddItemAction<List<SegmentBase>>(AddRange, s => RemoveRange(s), copyItem);
                App.ActionManager.RecordAction(action);
            });

            // Stores references to the selected segments, not copies, so later edits to those
            // segments show up in the next paste.
            this.CopyCommand.Where(p1 => Setting.Instance.SuperMode).Subscribe(item =>
            {
                this.CopiedSegments = this.Items.Where(p => p.IsSelected.Value).ToList();
            });
            // Each paste clones CopiedSegments and then stores the clones there. Repeated pastes
            // therefore step further each time: a segment at Left 100 pastes at 120, then 140.
            this.PasteCommand.Where(p1 => Setting.Instance.SuperMode).Subscribe(item =>
            {
                var copyItem = this.CopiedSegments.Select(p =>
                {
                    var copy = JsonExtension.JsonFromString<SegmentBase>(JsonExtension.JsonToString(p, true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All), null, DefaultValueHandling.Ignore);
                    copy.Left.Value += 20;
                    copy.Top.Value += 20;
                    copy.IsSelected.Value = true;
                    return copy;
                }).ToList();
                this.CopiedSegments = copyItem;
                Items.ForEach(_item =>
                {
                    _item.IsSelected.Value = false;
                });
                var action = new AddItemAction<List<SegmentBase>>(AddRange, s => RemoveRange(s), copyItem);
                App.ActionManager.RecordAction(action);
            });

            // Runs only in SuperMode. The selection is cleared before the dialog opens, so no
            // selection flags are written to the file.
            this.SaveCommand.Where(p1 => Setting.Instance.SuperMode).Subscribe(p =>
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog.Title = LanguageManager.Instance["save_text"];
                saveFileDialog.Filter = $"text file (*.json)|*.json";
                this.Items.ForEach(item => item.IsSelected.Value = false);
                if (saveFileDialog.ShowDialog() == true)
                {
                    // The name is the chosen file name with every ".json" removed. The match is
                    // case-sensitive, so "a.json" becomes "a" while "A.JSON" stays unchanged.
                    this.Name = new FileInfo(saveFileDialog.FileName).Name.Replace(".json", "");
                    string thumbtName = this.Name + ".jpg";
                    this.Thumbnail = Path.Combine(App.ResourceDir, @"Data\Text\thumb\") + thumbtName;
                    string localThumbName = App.ResourceDir + @"\Data\Text\thumb\" + thumbtName;
                    // The whole instance, with type names, is written to the chosen file. Only
                    // this instance's Name and Thumbnail change.
                    File.WriteAllText(saveFileDialog.FileName, this.JsonToString(true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All));
                }
            });

            // Asks for a template name and checks it. It then stores the segments as a new custom
            // template JSON with a rendered thumbnail and puts the result at the top of the text
            // source list.
            this.SaveTemplateCommand.Subscribe(async p =>
            {
                SaveTextTemplate temple = new SaveTextTemplate();
                temple.SaveName.Value = LanguageManager.Instance["my_template"];
                if ((await DialogHostHelper.Show(new DialogContainer(temple, LanguageManager.Instance["save_as_template"], "Pop/pop-text-save")
                {
                    DialogButton = View.DialogButton.OKCancel
                })).ToString() == "OK")
                {
                    // Clearing the selection before anything else makes the thumbnail render with
                    // no segment selected and detaches the style forwarders from the last Current
                    // segment.
                    ClearSelection();
                    // After the "name_null" message, the command runs itself again to reopen the
                    // naming dialog, and return ends this run, so nothing is saved for an empty
                    // name.
                    if (string.IsNullOrWhiteSpace(temple.SaveName.Value))
                    {
                        DialogContainer dc = new DialogContainer(new TextBlock()
                        {
                            Width = 560,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            Text = LanguageManager.Instance["name_null"],
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }, LanguageManager.Instance["save_as_template"], "Pop/pop-attribute", "")
                        {
                            DialogButton = View.DialogButton.OK,
                            Width = 682,
                            Height = 268
                        };
                        await DialogHostHelper.Show(dc);
                        this.SaveTemplateCommand.Execute();
                        return;
                    }
                    else if (ViewModelLocator.Instance.AreaSource.Text.Items.ToArray().Where(item => item.DisplayName == temple.SaveName.Value && item.Tags.ToUpper() == "CUSTOM").Count() != 0)
                    {
                        DialogContainer dc = new DialogContainer(new TextBlock()
                        {
                            Width = 560,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            Text = LanguageManager.Instance["name_same"],
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }, LanguageManager.Instance["save_as_template"], "Pop/pop-attribute", "")
                        {
                            DialogButton = View.DialogButton.OKCancel,
                            Width = 682,
                            Height = 268
                        };
                        var result = await DialogHostHelper.Show(dc);
                        if (result.ToString() != "OK")
                        {
                            this.SaveTemplateCommand.Execute();
                            return;
                        }
                    }
                    // The generated folder is created under CustomFolder, while the template JSON
                    // itself is written one level up, directly in Text-User.
                    var randFileName = FileNameHelper.GenerateFileName("Custom");
                    Directory.CreateDirectory(Path.Combine(CustomFolder, randFileName));
                    // The template is built outside the undo history, so undo does not remove a
                    // saved template.
                    App.ActionManager.RunWithOutUndo(() =>
                    {
                        // The typed name becomes DisplayName only; Name is a freshly generated
                        // "custom" file name, which the JSON file is named after.
                        var descriptionTextData = new DescriptionTextModel() { DisplayName = temple.SaveName.Value, Name = FileNameHelper.GenerateFileName("custom"), Caption = this.Caption, Width = Width, Height = Height, Tags = Tags, Duration = this.Duration, LanguageInfo = this.LanguageInfo };
                        descriptionTextData.SegmentModels = new List<SegmentBaseModel>();
                        // SegmentColorVideo is tested inside the SegmentVideo branch, so it gets
                        // its own model type. Segments of any other type are left out of the
                        // template.
                        this.Items.ForEach(item =>
                        {
                            if (item is SegmentText)
                            {
                                var segment = new SegmentTextModel(item as SegmentText);
                                descriptionTextData.SegmentModels.Add(segment);
                            }
                            else if (item is SegmentImage)
                            {
                                var segment = new SegmentImageModel(item as SegmentImage);
                                descriptionTextData.SegmentModels.Add(segment);
                            }
                            else if (item is SegmentVideo)
                            {
                                if (item is SegmentColorVideo)
                                {
                                    var segment = new SegmentColorVideoModel(item as SegmentColorVideo);
                                    descriptionTextData.SegmentModels.Add(segment);
                                }
                                else
                                {
                                    var segment = new SegmentVideoModel(item as SegmentVideo);
                                    descriptionTextData.SegmentModels.Add(segment);
                                }
                            }
                        });
                        // Only the base name of the temporary file is reused, with a .png
                        // extension, inside App.ConvertFilePath.
                        string captureImageName = App.ConvertFilePath + @"\" + Path.GetFileNameWithoutExtension(Path.GetTempFileName()) + ".png";
                        this.SetTextCapturePicture(captureImageName);
                        descriptionTextData.Thumbnail = captureImageName;
                        var jsonText = descriptionTextData.JsonToString(true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All);
                        var fileLocalPath = Path.Combine(App.ResourceDir, @"Text-User", descriptionTextData.Name + ".json");
                        File.WriteAllText(fileLocalPath, jsonText);
                        // Only the first existing custom template with the same display name is
                        // deleted, through the text source's delete command, before the new one is
                        // inserted.
                        var oldItems = ViewModelLocator.Instance.AreaSource.Text.Items.ToArray().Where(item => item.DisplayName == descriptionTextData.DisplayName && item.Tags.ToUpper() == "CUSTOM").ToArray();
                        if (oldItems.Count() != 0)
                        {
                            ViewModelLocator.Instance.AreaSource.Text.DelectedCommand.Execute(oldItems[0]);
                        }
                        // The new instance is built from the model and then forced to the custom
                        // tag. Its BaseItem gets {-2}, matching what the CUSTOM case in
                        // OnDeserialized would give.
                        var description = new DescriptionText(descriptionTextData);
                        description.Tags = "custom";
                        description.BaseItem = new CloudItem();
                        description.BaseItem.Tags = new List<int>() { -2 };
                        description.FileName = fileLocalPath;
                        ViewModelLocator.Instance.AreaSource.Text.Items.Insert(0, description);
                    });
                    BehaviorHelper.CustomTemplate.SetData("CustomTemplateType", GetBehaviorName().ToString());
                }
            });

            // Each step moves the selected segments 10 units, and Up lowers Top, so Top 50 becomes
            // 40. Segments whose TrackType is Subtitle are not moved.
            this.MoveCommand.Subscribe(param =>
            {
                switch (param)
                {
                    case "Up":
                        this.Items.Where(p => p.IsSelected.Value).ForEach(item =>
                        {
                            if (item.TrackType != TrackType.Subtitle)
                                item.Top.Value = item.Top.Value - 10;
                        });
                        break;
                    case "Down":
                        this.Items.Where(p => p.IsSelected.Value).ForEach(item =>
                        {
                            if (item.TrackType != TrackType.Subtitle)
                                item.Top.Value = item.Top.Value + 10;
                        });
                        break;
                    case "Left":
                        this.Items.Where(p => p.IsSelected.Value).ForEach(item =>
                        {
                            if (item.TrackType != TrackType.Subtitle)
                                item.Left.Value = item.Left.Value - 10;
                        });
                        break;
                    case "Right":
                        this.Items.Where(p => p.IsSelected.Value).ForEach(item =>
                        {
                            if (item.TrackType != TrackType.Subtitle)
                                item.Left.Value = item.Left.Value + 10;
                        });

                        break;
                    default:
                        break;
                }
            });

            // The chosen operation is stored in CurrentOperate before anything runs, so if a
            // download starts first, AfterDownload can replay it. Nothing else happens while a
            // download is in progress.
            this.OpetateCommand.Subscribe(param =>
            {
                MaterialOperate operate = MaterialOperate.None;
                switch (param)
                {
                    case "PreviewAndPlay":
                        operate = MaterialOperate.PreviewAndPlay;
                        break;
                    case "Preview":
                        operate = MaterialOperate.Preview;
                        break;
                    case "AddToTrack":
                        operate = MaterialOperate.AddToTrack;
                        break;
                    default:
                        operate = MaterialOperate.None;
                        break;
                }
                CurrentOperate = operate;
                if (State != DlcState.Downloading)
                    this.OperateMaterial(operate, this);
            });

        }
        /// <summary>
        /// When a download is still needed, only the download is started and CurrentOperate is kept
        /// for AfterDownload. Passing isDownMaterial false skips that check and runs the operation
        /// on descriptionBase straight away.
        /// </summary>
        public void OperateMaterial(MaterialOperate materialOperate, DescriptionBase descriptionBase, bool isDownMaterial = true)
        {
            if ((CanDownload || State != DlcState.Valid) && isDownMaterial)
            {
                DownloadCommand.Execute(null).Subscribe();
                return;
            }
            CurrentOperate = MaterialOperate.None;
            switch (materialOperate)
            {
                case MaterialOperate.AddToTrack:
                    // Each command's Execute result is subscribed so that the command actually
                    // runs.
                    descriptionBase.AddToTrackCommand.Execute().Subscribe(); break;
                case MaterialOperate.Preview:
                    PlayerService.PreviewCommand.Execute(descriptionBase).Subscribe(); break;
                case MaterialOperate.PreviewAndPlay:
                    PlayerService.PreviewAndPlayCommand.Execute(descriptionBase).Subscribe(); break;
                default:
                    break;
            }

        }
        /// <summary>
        /// Every call adds another subscription. On each language change DisplayName becomes
        /// LanguageInfo.zh when the language is "zh", otherwise LanguageInfo.en; LanguageInfo must
        /// be set.
        /// </summary>
        public void LanguageChanged()
        {
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                this.DisplayName = LanguageManager.Instance.Language == "zh" ? this.LanguageInfo.zh : this.LanguageInfo.en;
            });
        }

        void UseToAll_PropertyChanged(bool value)
        {
        }

        /// <summary>
        /// Applies only when descriptionText is a different instance with the same Name. Styles are
        /// copied by index, so segment i of the source is assumed to have the same type as segment
        /// i here; in any other case CopyStyleToAll is switched off.
        /// </summary>
        public void UseOneToAll(DescriptionText descriptionText)
        {
            if (descriptionText != this && descriptionText.Name == this.Name)
            {
                // The snapshot is a JSON copy of this instance. Its item count equals Items.Count,
                // so the checks below keep index i inside this instance's Items.
                styleSnapshot = JsonExtension.JsonFromString<DescriptionText>(JsonExtension.JsonToString(this, true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All), null, DefaultValueHandling.Ignore);
                for (var i = 0; i < descriptionText.Items.Count; ++i)
                {
                    if (descriptionText.Items[i] is SegmentText)
                    {
                        var segmentText = descriptionText.Items[i] as SegmentText;
                        if (styleSnapshot.Items.Count > i)
                        {
                            (Items[i] as SegmentText).FontFamily.Value = segmentText.FontFamily.Value;
                            (Items[i] as SegmentText).FontSize.Value = segmentText.FontSize.Value;
                            (Items[i] as SegmentText).Alignment.Value = segmentText.Alignment.Value;
                            (Items[i] as SegmentText).TextOpacity.Value = segmentText.TextOpacity.Value;
                            (Items[i] as SegmentText).IsBold.Value = segmentText.IsBold.Value;
                            (Items[i] as SegmentText).IsItalic.Value = segmentText.IsItalic.Value;
                            (Items[i] as SegmentText).IsUnderline.Value = segmentText.IsUnderline.Value;
                            (Items[i] as SegmentText).SolidBrush.Value = segmentText.SolidBrush.Value;
                            (Items[i] as SegmentText).ShowInvertedImage.Value = segmentText.ShowInvertedImage.Value;
                            (Items[i] as SegmentText).Effect.Value = segmentText.Effect.Value;
                            (Items[i] as SegmentText).TextSpace.Value = segmentText.TextSpace.Value;
                            (Items[i] as SegmentText).LineSpace.Value = segmentText.LineSpace.Value;
                            (Items[i] as SegmentText).FillType.Value = segmentText.FillType.Value;
                            (Items[i] as SegmentText).Angle.Value = segmentText.Angle.Value;
                            (Items[i] as SegmentText).GradientStartColor.Value = segmentText.GradientStartColor.Value;
                            (Items[i] as SegmentText).GradientEndColor.Value = segmentText.GradientEndColor.Value;
                            (Items[i] as SegmentText).MotionProperty.Value = segmentText.MotionProperty.Value;
                            (Items[i] as SegmentText).BackgroundDataStyle.SetPropertyValue(segmentText.BackgroundDataStyle);
                            (Items[i] as SegmentText).ShadowDataStyle.SetPropertyValue(segmentText.ShadowDataStyle);
                            (Items[i] as SegmentText).StrokeDataStyle.SetPropertyValue(segmentText.StrokeDataStyle);
                            (Items[i] as SegmentText).SecondStrokeDataStyle.SetPropertyValue(segmentText.SecondStrokeDataStyle);
                            (Items[i] as SegmentText).SizeAlignmentAdjust(false);
                        }
                    }
                    else if (descriptionText.Items[i] is SegmentColorVideo)
                    {
                        // For colour-video segments, only the fill brush and fill colour are
                        // copied.
                        var segmentVideo = descriptionText.Items[i] as SegmentColorVideo;
                        if (styleSnapshot.Items.Count > i)
                        {
                            (Items[i] as SegmentColorVideo).FillBrush.Value = segmentVideo.FillBrush.Value;
                            (Items[i] as SegmentColorVideo).FillColor = segmentVideo.FillColor;
                        }
                    }
                }
            }
            else
            {
                CopyStyleToAll.Value = false;
            }
        }

        public void UseOneToAllCancel(DescriptionText descriptionText)
        {
            // Cancel does nothing unless UseOneToAll has stored a snapshot in styleSnapshot.
            if (descriptionText != this && descriptionText.Name == this.Name && styleSnapshot != null)
            {
                // Loops over the snapshot's items, takes the segment type from descriptionText and
                // the values from the snapshot. It restores font, size, alignment, opacity,
                // emphasis, brush, reflection, effect, fill, gradient and motion.
                for (var i = 0; i < styleSnapshot.Items.Count; ++i)
                {
                    if (descriptionText.Items[i] is SegmentText)
                    {
                        var segmentText = styleSnapshot.Items[i] as SegmentText;
                        if (this.Items.Count > i)
                        {
                            (Items[i] as SegmentText).FontFamily.Value = segmentText.FontFamily.Value;
                            (Items[i] as SegmentText).FontSize.Value = segmentText.FontSize.Value;
                            (Items[i] as SegmentText).Alignment.Value = segmentText.Alignment.Value;
                            (Items[i] as SegmentText).TextOpacity.Value = segmentText.TextOpacity.Value;
                            (Items[i] as SegmentText).IsBold.Value = segmentText.IsBold.Value;
                            (Items[i] as SegmentText).IsItalic.Value = segmentText.IsItalic.Value;
                            (Items[i] as SegmentText).IsUnderline.Value = segmentText.IsUnderline.Value;
                            (Items[i] as SegmentText).SolidBrush.Value = segmentText.SolidBrush.Value;
                            (Items[i] as SegmentText).ShowInvertedImage.Value = segmentText.ShowInvertedImage.Value;
                            (Items[i] as SegmentText).Effect.Value = segmentText.Effect.Value;
                            (Items[i] as SegmentText).FillType.Value = segmentText.FillType.Value;
                            (Items[i] as SegmentText).GradientStartColor.Value = segmentText.GradientStartColor.Value;
                            (Items[i] as SegmentText).GradientEndColor.Value = segmentText.GradientEndColor.Value;
                            (Items[i] as SegmentText).MotionProperty.Value = segmentText.MotionProperty.Value;
                        }
                    }
                    else if (descriptionText.Items[i] is SegmentColorVideo)
                    {
                        // Colour-video segments get their fill brush and fill colour back from the
                        // snapshot.
                        var segmentVideo = styleSnapshot.Items[i] as SegmentColorVideo;
                        if (styleSnapshot.Items.Count > i)
                        {
                            (Items[i] as SegmentColorVideo).FillBrush.Value = segmentVideo.FillBrush.Value;
                            (Items[i] as SegmentColorVideo).FillColor = segmentVideo.FillColor;
                        }
                    }
                }
            }
        }
        public ReactiveProperty<bool> ShowShadow { get; }


        /// <summary>
        /// Each of these handlers is attached to one property of the Current segment by the Zip
        /// subscription in Initialize. It writes the property's new value to every selected
        /// SegmentText, cast to the property's type.
        /// </summary>
        private void GradientEndColor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.GradientEndColor.Value = (Color)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// The new gradient start colour is unboxed as a Color.
        /// </summary>
        private void GradientStartColor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.GradientStartColor.Value = (Color)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// The new FillType is applied to selected text segments; image and video segments are
        /// skipped.
        /// </summary>
        private void FillType_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.FillType.Value = (FillType)(sender as IReactiveProperty).Value;
            });
        }
        /// <summary>
        /// Appends the segments in list order. It serves as the add operation for the add and
        /// remove actions recorded in Initialize.
        /// </summary>
        public void AddRange(List<SegmentBase> items)
        {
            foreach (var item in items)
            {
                this.Items.Add(item);
            }
        }

        /// <summary>
        /// Segments missing from Items are skipped without error. The last remaining segment is
        /// then selected; for example, removing C from A, B, C leaves B selected, and an empty list
        /// selects nothing.
        /// </summary>
        public void RemoveRange(List<SegmentBase> items)
        { 
            items.ForEach(item => { if (this.Items.Count > 0) { this.Items.Remove(item as SegmentBase); } });
            var last = this.Items.LastOrDefault();
            if (last != null)
            {
                last.IsSelected.Value = true;
            }
        }

        /// <summary>
        /// Unlike the style handlers, this one applies the motion to selected segments of every
        /// type, not only to text.
        /// </summary>
        private void TextMotionProperty_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.Items.OfType<SegmentBase>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.MotionProperty.Value = (DescriptionMotion)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// The effect is assigned as the same object to every selected text segment.
        /// </summary>
        private void Effect_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.Effect.Value = (System.Windows.Media.Effects.Effect)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// Turns the inverted image on or off for every selected text segment.
        /// </summary>
        private void ShowInvertedImage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.ShowInvertedImage.Value = (bool)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// The value is expected to be a SolidColorBrush, and the same brush object is shared by
        /// every selected text segment.
        /// </summary>
        private void SolidBrush_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.SolidBrush.Value = (SolidColorBrush)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// Sets the WPF FontFamily on every selected text segment.
        /// </summary>
        private void FontFamily_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.FontFamily.Value = (System.Windows.Media.FontFamily)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// Font size and the opacity below are unboxed as double.
        /// </summary>
        private void FontSize_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.FontSize.Value = (double)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// Copies the new text opacity to every selected text segment.
        /// </summary>
        private void TextOpacity_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.TextOpacity.Value = (double)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// Alignment is a WPF HorizontalAlignment value.
        /// </summary>
        private void Alignment_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.Alignment.Value = (System.Windows.HorizontalAlignment)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// Bold, italic and underline each forward a bool to the selected text segments.
        /// </summary>
        private void IsBold_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.IsBold.Value = (bool)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// Copies the italic flag to every selected text segment.
        /// </summary>
        private void IsItalic_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.IsItalic.Value = (bool)(sender as IReactiveProperty).Value;
            });
        }

        /// <summary>
        /// Copies the underline flag to every selected text segment.
        /// </summary>
        private void IsUnderline_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Items.OfType<SegmentText>().Where(p => p.IsSelected.Value).ForEach(item =>
            {
                item.IsUnderline.Value = (bool)(sender as IReactiveProperty).Value;
            });
        }


        /// <summary>
        /// The segment whose property changes are forwarded to the selection. Setting it to null
        /// detaches the forwarders from the previous segment.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<SegmentBase> Current { get; } = new ReactiveProperty<SegmentBase>();

        /// <summary>
        /// Not read or written anywhere in this class.
        /// </summary>
        [JsonIgnore]
        public bool IsSegmentPropertyChangeed { get; set; } = false;

        [JsonIgnore]
        public ReadOnlyReactiveProperty<bool> IsSettingable { get; }

        /// <summary>
        /// Path of the JSON this instance was loaded from or saved to; SaveUserChange writes to it.
        /// </summary>
        [JsonIgnore]
        public string FileName { get; set; }

        /// <summary>
        /// Holds references after CopyCommand and clones after PasteCommand.
        /// </summary>
        private List<SegmentBase> CopiedSegments { get; set; } = new List<SegmentBase>();

        /// <summary>
        /// The segments in order; this is the collection that is serialized and turned into
        /// SegmentModels.
        /// </summary>
        public ObservableCollection<SegmentBase> Items { get; set; } = new ObservableCollection<SegmentBase>();

        /// <summary>
        /// Raises its current value to each new subscriber and repeats no value, so writing the
        /// same value twice notifies once.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> CopyStyleToAll { get; set; } = new ReactiveProperty<bool>(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        [JsonIgnore]
        public ReactiveCommand SelectAll { get; } = new ReactiveCommand();

        [JsonIgnore]
        public ReactiveCommand<TextStyle> ApplyCommand { get; } = new ReactiveCommand<TextStyle>();

        [JsonIgnore]
        public ReactiveCommand<DescriptionMotion> AnimationCommand { get; } = new ReactiveCommand<DescriptionMotion>();

        [JsonIgnore]
        public ReactiveCommand<object> SelectItemsCommand { get; } = new ReactiveCommand<object>();

        [JsonIgnore]
        public ReactiveCommand DeleteCommand { get; } = new ReactiveCommand();

        [JsonIgnore]
        public ReactiveCommand CopyPasteCommand { get; } = new ReactiveCommand();

        [JsonIgnore]
        public ReactiveCommand CopyCommand { get; } = new ReactiveCommand();

        [JsonIgnore]
        public ReactiveCommand PasteCommand { get; } = new ReactiveCommand();

        [JsonIgnore]
        public ReactiveCommand SaveCommand { get; } = new ReactiveCommand();

        [JsonIgnore]
        public ReactiveCommand SaveTemplateCommand { get; } = new ReactiveCommand();

        [JsonIgnore]
        public ReactiveCommand<string> MoveCommand { get; } = new ReactiveCommand<string>();

        /// <summary>
        /// Deselects every segment and clears Current. The Current subscriber ignores null, so
        /// CacheSegment keeps the last segment.
        /// </summary>
        public void ClearSelection()
        {
            foreach (var item in Items)
            {
                item.IsSelected.Value = false;
            }
            Current.Value = null;
        }

        /// <summary>
        /// Last non-null Current segment; it is kept even after ClearSelection.
        /// </summary>
        public ReactiveProperty<object> CacheSegment { get; } = new ReactiveProperty<object>();

        [JsonIgnore]
        public ReactiveCommand<string> OpetateCommand { get; } = new ReactiveCommand<string>();

        /// <summary>
        /// Saves the given instance, not this one, to its FileName. Because GetDescriptionTextModel
        /// generates a fresh Name, the stored Name changes on each save.
        /// </summary>
        public void SaveUserChange(DescriptionText customDescriptionText)
        {
            string jsonText = JsonExtension.JsonToString(customDescriptionText.GetDescriptionTextModel(), true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All);
            System.IO.File.WriteAllText(customDescriptionText.FileName, jsonText);
        }

        /// <summary>
        /// A Valid material gets menu commands that run directly. Any other state routes through
        /// OpetateCommand, which may download first. Custom templates also get rename and delete
        /// items, and Tags must not be null here.
        /// </summary>
        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            var baseItem = State == DlcState.Valid ? new[]{
                     new MenuItemModel(false)
                     {
                              TextKey = "add_to_track",
                              IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                              IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                             Command = new RelayCommand<SourceText>(source => { source?.AddSelectedItemsToTrack(); }, source =>
                             {
                                 // "Add to track" is enabled only if at least one selected source
                                 // item matches some output track at the current pointer position.
                                 if (source == null)
                                     return false;
                                 return source.Items.Where(item => item.IsSelected.Value).Any(item =>
                                 {
                                     var medias = OutputMedia.Current.Value;
                                     return medias?.Items?.Any(trk => trk?.Match(item, ViewModelLocator.Instance.AreaOperating.PointPosition) == true) == true;
                                 });
                             }),
                             CommandParameter = ViewModelLocator.Instance.AreaSource.Text
                     },
                     new MenuItemModel(false)
                     {
                                 TextKey = "preview",
                                 IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                                 IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                                 Command = PlayerService.PreviewAndPlayCommand,
                                 CommandParameter = this
                     }
                } :
                new[]{
                    new MenuItemModel(false)
                    {
                             TextKey = "add_to_track",
                             IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                             IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                             Command = this.OpetateCommand,
                             CommandParameter = "AddToTrack"
                    },
                    new MenuItemModel(false)
                    {
                                TextKey = "preview",
                                IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                                Command = this.OpetateCommand,
                                CommandParameter = "PreviewAndPlay"
                    }
                };
            if (Tags.ToUpper() == "CUSTOM")
            {
                baseItem = baseItem.Concat(new[] {
                    MenuItemModel.Separator,
                     new MenuItemModel(false)
                     {
                              TextKey = "rename",
                              IconNormal = "pack://application:,,,/Resources/Source/right-rename-normal.svg",
                              IconHover = "pack://application:,,,/Resources/Source/right-rename-hover.svg",
                             Command = ViewModelLocator.Instance.AreaSource.Text.RenameCommand
                     },
                     new MenuItemModel(false)
                     {
                         TextKey = "delete",
                         IconNormal = "pack://application:,,,/Resources/Source/right-delete-normal.svg",
                         IconHover = "pack://application:,,,/Resources/Source/right-delete-hover.svg",
                         Command = ViewModelLocator.Instance.AreaSource.Text.DelectedCommand,
                         CommandParameter = this
                     }
                }).ToArray();
            }
            return baseItem;
        }

        /// <summary>
        /// Runs on the UI thread. With more than one selected source item, null is passed so that
        /// the whole selection is added; otherwise this instance is added. TrackSizeAdjusting is
        /// skipped when BaseItem's tags contain 29.
        /// </summary>
        protected override async Task AddToTrackCommandImp(CancellationToken token)
        {
            await System.Windows.Application.Current.SafeInvokeAsync(() =>
            {
                var textSource = ViewModelLocator.Instance?.AreaSource?.Text;
                if (textSource != null)
                {
                    var selectedItems = textSource.Items?.Where(item => item.IsSelected.Value).ToArray();
                    DescriptionBase model = selectedItems?.Length > 1 ? null : this;
                    textSource.AddSelectedItemsToTrack(model);
                    if (model != null && !(model as DescriptionText).BaseItem.Tags.Contains(29))
                    {
                        GlobalVariable.TrackSizeAdjusting();
                    }
                    AssCommon.SubtitleState = SubtitleState.TextAdd;
                }

            },token);
        }

        public override string GetCoverFolder()
        {
            return SourceCategoryViewModel.TextCoverFolder;
        }

        /// <summary>
        /// Tries the subtitle JSON first, then the bundled SubtitleStyle1.json. Failures are
        /// logged, and the result may be null. Both loads run through SafeInvoke on the application
        /// dispatcher.
        /// </summary>
        public static DescriptionText GetDefultDescriptionFile()
        {
            if (DefultDiscriptionText == null)
            {
                var subtitleJson = Track.SubtitleSource.Instance.SubtitlePath;
                if (File.Exists(subtitleJson))
                {
                    try
                    {
                        System.Windows.Application.Current.SafeInvoke(() =>
                        {
                            var str = File.ReadAllText(subtitleJson);
                            // A file containing "SegmentModels" is read as a DescriptionTextModel
                            // and built by the model constructor; any other content is read as a
                            // full DescriptionText and marked as a valid, non-downloadable default
                            // material.
                            if (str.Contains("SegmentModels"))
                            {
                                DefultDiscriptionText = new DescriptionText(str.JsonFromString<DescriptionTextModel>());
                            }
                            else
                            {
                                var descriptionSubtitle = str.JsonFromString<DescriptionText>();
                                if (descriptionSubtitle != null)
                                {
                                    descriptionSubtitle.FileName = subtitleJson;
                                    descriptionSubtitle.State = DlcState.Valid;
                                    descriptionSubtitle.CanDownload = false;
                                    descriptionSubtitle.IsDefaultMaterial = true;
                                    DefultDiscriptionText = descriptionSubtitle;
                                }
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        var messageText = "Load defult text json file filed!" + ex.ToString();
                        AnotarLogger.Error(messageText);
                    }
                }
                // Reached when no subtitle file exists, when parsing throws, or when parsing gives
                // null.
                if (DefultDiscriptionText == null)
                {
                    System.Windows.Application.Current.SafeInvoke(() =>
                    {
                        var subtitleFile = Path.Combine(App.ResourceDir, @"avs\text\style\SubtitleStyle1.json");
                        if (File.Exists(subtitleFile))
                        {
                            try
                            {
                                var descriptionSubtitle = File.ReadAllText(subtitleFile).JsonFromString<DescriptionText>();
                                descriptionSubtitle.FileName = subtitleFile;
                                descriptionSubtitle.State = DlcState.Valid;
                                descriptionSubtitle.CanDownload = false;
                                descriptionSubtitle.IsDefaultMaterial = true;
                                DefultDiscriptionText = descriptionSubtitle;
                            }
                            catch (Exception ex)
                            {
                                var messageText = "Load defult text json file filed!" + ex.ToString();
                                AnotarLogger.Error(messageText);
                            }
                        }
                        else
                        {
                            var messageText = "Defult text json file not find!";
                            AnotarLogger.Error(messageText);
                        }
                    });
                }
            }
            return DefultDiscriptionText;
        }

        /// <summary>
        /// isZip is always passed to the base as false. OriginalPath becomes the first file whose
        /// text after the last dot is "JSON" in any case, so "a.Json" matches; it is null if there
        /// is none.
        /// </summary>
        public override void SetFilePath(string fileFolderPath, bool isZip = false)
        {
            base.SetFilePath(fileFolderPath, false);
            this.OriginalPath = Directory.GetFiles(fileFolderPath).Where(file => file.Substring(file.LastIndexOf(".") + 1).ToUpper() == "JSON").FirstOrDefault();
            this.Data = this.OriginalPath;
        }

        /// <summary>
        /// The selected index is taken before posting, because the list item is replaced inside the
        /// posted callback. A failed restore sets CanDownload back and State to None, so the
        /// material can be downloaded again.
        /// </summary>
        public override void AfterDownload(string fileFolderPath, bool isLeftClick = false)
        {
            base.SetFilePath(fileFolderPath, false);
            if (this.State == DlcState.Valid)
            {
                var currentEditItem = SourceCategoryViewModel.Instance.Text.Current.Value;
                // -1 when nothing is selected, so the restored item is then never reselected.
                int selectIndex = currentEditItem != null ? SourceCategoryViewModel.Instance.Text.Items.IndexOf(currentEditItem) : -1;
                SourceCategoryViewModel.Instance.Text._synchronizationContext.Post(o =>
                {
                    App.ActionManager.RunWithOutUndo(() =>
                    {
                        int index = SourceCategoryViewModel.Instance.Text.Items.IndexOf(this);
                        var descriptionText = DataRestored(this.OriginalPath);
                        if (descriptionText != null)
                        {
                            // The restored instance takes this instance's place in the list, and
                            // the pending operation is replayed on it with the download check
                            // skipped.
                            SourceCategoryViewModel.Instance.Text.Items[index] = descriptionText;
                            if (selectIndex == index)
                            {
                                App.TextListBox.SelectedIndex = selectIndex;
                            }
                            this.OperateMaterial(CurrentOperate, descriptionText, false);
                        }
                        else
                        {
                            CanDownload = true;
                            State = DlcState.None;
                        }
                    });
                }, "post");
            }
        }

        public override MaterialType GetMaterialType()
        {
            return MaterialType.Text;
        }

        /// <summary>
        /// Loads the downloaded JSON as a new instance and copies this instance's identity,
        /// download and display state onto it. Any exception is logged as a warning and gives null.
        /// </summary>
        public DescriptionText DataRestored(string jsonPath)
        {
            try
            {
                var jsonText = File.ReadAllText(jsonPath);
                var descriptionText = jsonText.JsonFromString<DescriptionText>();
                descriptionText.BaseItem = this.BaseItem;
                descriptionText.Name = this.Name;
                descriptionText.Thumbnail = this.Thumbnail;
                descriptionText.CanDownload = this.CanDownload;
                descriptionText.State = this.State;
                descriptionText.IsDelayShow = this.IsDelayShow;
                descriptionText.IsDefaultMaterial = this.IsDefaultMaterial;
                descriptionText.OriginalDownPath = this.OriginalDownPath;
                descriptionText.OriginalPath = this.OriginalPath;
                descriptionText.MaterialFileName = this.MaterialFileName;
                descriptionText.IsCoverRefresh = this.IsCoverRefresh;
                descriptionText.DlProgress = this.DlProgress;
                descriptionText.IsCoverRefresh = this.IsCoverRefresh;
                return descriptionText;
            }
            catch (Exception ex)
            {
                AnotarLogger.Warn("Text DataRestored:", ex);
                return null;
            }
        }
        /// <summary>
        /// Recursively rebuilds an object with Activator.CreateInstance, so each copied type needs
        /// a parameterless constructor. A field that fails to copy is skipped and keeps its default
        /// value.
        /// </summary>
        public static T DeepCopyByReflect<T>(T obj)
        {
            //如果是字符串或值类型则直接返回
            if (obj is string || obj.GetType().IsValueType) return obj;

            object retval = Activator.CreateInstance(obj.GetType());
            FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            foreach (var field in fields)
            {
                try { field.SetValue(retval, DeepCopyByReflect(field.GetValue(obj))); }
                catch { }
            }
            return (T)retval;
        }

        /// <summary>
        /// Renders this template into a 512×288 still image. A temporary timeline is built with the
        /// text sub-tracks, an ASS track from the single preview and one base video context, and a
        /// frame is captured at the middle of Duration.
        /// </summary>
        public void SetTextCapturePicture(string path)
        {
            DescriptionText descriptionText = this;
            // The global rendering size is saved here and restored after the capture, because the
            // track item and timeline below are sized from it.
            Size itemRenderingSize = Track.TrackItem.ItemRenderingSize.Value;
            Track.TrackItem.ItemRenderingSize.Value = new Size(512, 288);
            Size renderingSize = Track.TrackItem.ItemRenderingSize.Value;
            // The audio channel count is 1 when the output layout string equals "momo", otherwise
            // 2.
            Helper.MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value, (int)renderingSize.Width, (int)renderingSize.Height, OutputMedia.Current.Value.MediaEditor.Out_Convert_task.out_samplerate,
                OutputMedia.Current.Value.MediaEditor.Out_Convert_task.out_channel_layout == "momo" ? 1 : 2, 0);
            TimeLine timeline = new TimeLine();
            var item = (TextItem)TrackItem.CreateTrackItem(TrackType.Text, descriptionText);
            item.Render(null);
            // Track width is Duration times the frame rate; for example, 5 × 25 gives 125.
            item.TrackWidth.Value = descriptionText.Duration * Convert.ToDouble(TrackBasedObject.FrameRate.Value);
            List<SubVideoContext> list = new List<SubVideoContext>();
            item.ToTimeLine(TrackItem.ItemRenderingSize.Value, timeline, false, false);
            if (item.TextContexts != null && item.TextContexts.Length != 0)
            {
                list = list.Concat(item.TextContexts.ToList()).ToList();
            }
            timeline.SubVideoTrack = list.ToArray();
            // SinglePreview writes the ASS preview cache, which the DescriptionAss just below
            // reads from AssCommon.PrevewCacheName.
            AssCommon.SinglePreview(item, false);
            DescriptionAss descriptionAss = new DescriptionAss(AssCommon.PrevewCacheName);
            var ass = (AssItem)TrackItem.CreateTrackItem(TrackType.Ass, descriptionAss);
            var assContextList = new List<AssContext>();
            ass.ToTimeLine(TrackItem.ItemRenderingSize.Value, timeline, false, false);
            assContextList.Add(ass.AssContext);
            timeline.AssTrack = assContextList.ToArray();
            // The base layer uses a full crop from 0 to 1 on both axes, runs from 0 to Duration,
            // and has 16-entry zoom and mosaic arrays left at their defaults.
            var context = new VideoContext(true)
            {
                header = new MediaHeader(true)
                {
                    path = "|000000",
                    start = 0,
                    end = (float)descriptionText.Duration
                },
                crop = new RECTF()
                {
                    left = 0,
                    right = 1,
                    top = 0,
                    bottom = 1
                },
                zooms = new ZoomContext[16],
                mosaic = new RECTF[16]
            };

            timeline.VideoTrack = new VideoContext[] { context };
            TimelineBuilder.LoadTimeLine(timeline);
            // Duration 5 captures at 2.5. The capture happens before the rendering size is
            // restored, so the image keeps 512×288.
            MediaLib.CapturePicture("custom", path, (float)(descriptionText.Duration / 2), 0);
            Track.TrackItem.ItemRenderingSize.Value = itemRenderingSize;
            ViewModelLocator.Instance.AreaOperating.SetPlayOutputCommand.Execute().Subscribe();
            // When a text item is being edited, its ASS cache is rebuilt, because the preview
            // steps above replaced it.
            if (Track.TrackItem.EditingItem.Value != null && Track.TrackItem.EditingItem.Value as TextItem != null)
                AssCommon.SetCacheAss(Track.TrackItem.TrackDesignerSource.Value, false);
        }

        /// <summary>
        /// Renders a 100×100 style sample from a JSON clone, so this instance is unchanged. The
        /// first text segment shows "M" at size 105, centred, over a fixed 4-unit duration and
        /// captured at 2. Without a text segment it returns before changing any global state.
        /// </summary>
        public void SetTextCapturePicture2(string path)
        {
            DescriptionText descriptionText = JsonExtension.JsonFromString<DescriptionText>(JsonExtension.JsonToString(this, true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All), null, DefaultValueHandling.Ignore);
            var segmentText = descriptionText.Items.OfType<SegmentText>().FirstOrDefault();
            if (segmentText == null)
            {
                return;
            }
            Size itemRenderingSize = Track.TrackItem.ItemRenderingSize.Value;
            Size outputSize = OutputMedia.Current.Value.RenderingSize;
            Size renderingSize = new Size(100, 100);
            // ASS processing is switched off while the sample text, size and position change, and
            // switched back on before rendering.
            AssCommon.CanExcuteAss = false;
            segmentText.Text.Value = "M";
            segmentText.FontSize.Value = 105;
            segmentText.SetCenter(renderingSize);
            AssCommon.CanExcuteAss = true;
            double videoDuration = 4;
            Track.TrackItem.ItemRenderingSize.Value = renderingSize;
            // Both the item rendering size and the output rendering size are changed here, and
            // both are restored after the capture.
            OutputMedia.Current.Value.RenderingSize = renderingSize;
            Helper.MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value, (int)renderingSize.Width, (int)renderingSize.Height, OutputMedia.Current.Value.MediaEditor.Out_Convert_task.out_samplerate,
                OutputMedia.Current.Value.MediaEditor.Out_Convert_task.out_channel_layout == "momo" ? 1 : 2, 0);
            TimeLine timeline = new TimeLine();
            var item = (TextItem)TrackItem.CreateTrackItem(TrackType.Text, descriptionText);
            item.Render(null);
            item.TrackWidth.Value = videoDuration * Convert.ToDouble(TrackBasedObject.FrameRate.Value);
            List<SubVideoContext> list = new List<SubVideoContext>();
            item.ToTimeLine(TrackItem.ItemRenderingSize.Value, timeline, false, false);
            if (item.TextContexts != null && item.TextContexts.Length != 0)
            {
                list = list.Concat(item.TextContexts.ToList()).ToList();
            }
            timeline.SubVideoTrack = list.ToArray();
            AssCommon.SinglePreview(item, false);
            DescriptionAss descriptionAss = new DescriptionAss(AssCommon.PrevewCacheName);
            var ass = (AssItem)TrackItem.CreateTrackItem(TrackType.Ass, descriptionAss);
            var assContextList = new List<AssContext>();
            ass.ToTimeLine(TrackItem.ItemRenderingSize.Value, timeline, false, false);
            assContextList.Add(ass.AssContext);
            timeline.AssTrack = assContextList.ToArray();
            var context = new VideoContext(true)
            {
                header = new MediaHeader(true)
                {
                    path = "|000000",
                    start = 0,
                    end = (float)videoDuration
                },
                crop = new RECTF()
                {
                    left = 0,
                    right = 1,
                    top = 0,
                    bottom = 1
                },
                zooms = new ZoomContext[16],
                mosaic = new RECTF[16]
            };
            timeline.VideoTrack = new VideoContext[] { context };
            TimelineBuilder.LoadTimeLine(timeline);
            MediaLib.CapturePicture("custom", path, (float)(videoDuration / 2), 0);
            Track.TrackItem.ItemRenderingSize.Value = itemRenderingSize;
            OutputMedia.Current.Value.RenderingSize = outputSize;
            ViewModelLocator.Instance.AreaOperating.SetPlayOutputCommand.Execute().Subscribe();
            AssCommon.SetPreviewAss();
            if (Track.TrackItem.EditingItem.Value != null && Track.TrackItem.EditingItem.Value as TextItem != null)
                AssCommon.SetCacheAss(Track.TrackItem.TrackDesignerSource.Value, false);
        }

        /// <summary>
        /// Saves a clone of the first text segment's TextStyle as a custom style. Its Order is one
        /// past the current count, so 7 styles give 8. It is added to the shared SubtitleStyles
        /// list and written to jsonPath; without a text segment nothing happens.
        /// </summary>
        public void SaveTextStyle(string name, string jsonPath, string imagePath)
        {
            var segmentText = this.Items.OfType<SegmentText>().FirstOrDefault();
            if (segmentText == null)
            {
                return;
            }
            TextStyle textStyle = JsonExtension.JsonFromString<TextStyle>(JsonExtension.JsonToString(segmentText.TextStyle, true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All), null, DefaultValueHandling.Ignore);
            textStyle.IsCustom = true;
            textStyle.Name = name;
            textStyle.Order = SegmentBase.SubtitleStyles.Count() + 1;
            textStyle.Thumbnail = CommonFunction.toBitmapImage(imagePath);
            SegmentBase.SubtitleStyles.Add(textStyle);
            File.WriteAllText(jsonPath, JsonExtension.JsonToString(textStyle, true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All));
        }

        /// <summary>
        /// One GUID names both the PNG and the JSON. The image is captured first because
        /// SaveTextStyle loads the thumbnail from that path.
        /// </summary>
        public void SaveStyle()
        {
            var uuid = System.Guid.NewGuid().ToString();
            string newImagePath = Path.Combine(App.CustomStylePath, uuid + ".png");
            string path = Path.Combine(App.CustomStylePath, uuid + ".json");
            SetTextCapturePicture2(newImagePath);
            SaveTextStyle(uuid, path, newImagePath);
        }

        /// <summary>
        /// Converts the segments the same way SaveTemplateCommand does. Name is newly generated on
        /// every call, and Thumbnail is stored as its string form.
        /// </summary>
        public DescriptionTextModel GetDescriptionTextModel()
        {
            var descriptionTextData = new DescriptionTextModel() { DisplayName = DisplayName, Name = FileNameHelper.GenerateFileName("custom"), Caption = this.Caption, Width = Width, Height = Height, Tags = Tags, Duration = this.Duration, LanguageInfo = this.LanguageInfo, Thumbnail = this.Thumbnail?.ToString() };

            descriptionTextData.SegmentModels = new List<SegmentBaseModel>();
            this.Items.ForEach(segmentItem =>
            {
                if (segmentItem is SegmentText)
                {
                    var segment = new SegmentTextModel(segmentItem as SegmentText);
                    descriptionTextData.SegmentModels.Add(segment);
                }
                else if (segmentItem is SegmentImage)
                {
                    var segment = new SegmentImageModel(segmentItem as SegmentImage);
                    descriptionTextData.SegmentModels.Add(segment);
                }
                else if (segmentItem is SegmentVideo)
                {
                    if (segmentItem is SegmentColorVideo)
                    {
                        var segment = new SegmentColorVideoModel(segmentItem as SegmentColorVideo);
                        descriptionTextData.SegmentModels.Add(segment);
                    }
                    else
                    {
                        var segment = new SegmentVideoModel(segmentItem as SegmentVideo);
                        descriptionTextData.SegmentModels.Add(segment);
                    }
                }
            });
            return descriptionTextData;
        }

        /// <summary>
        /// The clone is built through the model constructor, so it gets a new generated Name, fresh
        /// subscriptions and Valid state; FileName and BaseItem are not carried over.
        /// </summary>
        public DescriptionText DeepClone()
        {
            return new DescriptionText(this.GetDescriptionTextModel());
        }
    }
}
