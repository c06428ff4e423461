/*
 * Keeps the library of transition materials and applies them to the timeline. LoadMaterial merges
 * transitions saved on disk with the cloud material list, reusing the saved objects where they
 * match, and builds the label filters: "all" (-1), "collection" (-3) and the cloud labels. The
 * checked label drives three things: the filtered and sorted View, the random pick in
 * GetRandomDescriptionTrans, and whether the apply command can run. ApplyTransitionsCommand walks
 * the clips on the editable video tracks and puts a transition between each neighbouring pair
 * inside one undo transaction.
 */
using GuiLabs.Undo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceStack;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;
    internal class SourceTrans : SoureBase<DescriptionTrans>
    {
        #region Private Members

        /// <summary>
        /// Static, so every instance shares one generator for shuffling the random transition
        /// order.
        /// </summary>
        private static readonly Random Random = new Random();
        /// <summary>
        /// A shuffled permutation of positions in the current list of valid indexes, so random
        /// picks do not repeat until every valid transition has been used once.
        /// </summary>
        private int[] _indexes;
        /// <summary>
        /// Position in _indexes for the next random pick. It is incremented after every call,
        /// including calls that fail.
        /// </summary>
        private int _currIndex;

        #endregion Private Members

        #region Public Properties

        [JsonIgnore]
        public DescriptionTrans DefaultTrans { get; }

        [JsonIgnore]
        public ReactiveCollection<DescriptionTrans> TypeItems => Items;

        /// <summary>
        /// Appended to Items at the end of LoadMaterial, after the cloud items.
        /// </summary>
        [JsonIgnore] public ReactiveCollection<DescriptionTrans> DefaultItems { get; set; } =
            new ReactiveCollection<DescriptionTrans>();
        #endregion Public Properties

        #region Public Commands

        /// <summary>
        /// Its canExecute is bound to ApplyTransitionsCanExcute. A null parameter makes each
        /// inserted transition a random one.
        /// </summary>
        public ReactiveCommand<DescriptionTrans, System.Reactive.Unit> ApplyTransitionsCommand { get; }
        #endregion Public Commands

        #region Private Methods
        public override string ToString()
        {
            return "transitions";
        }

        /// <summary>
        /// Order matters here: saved items first, then labels, then the cloud list (which replaces
        /// the saved items), then DefaultItems, and finally the save observer.
        /// </summary>
        public override void LoadMaterial(System.Reactive.Concurrency.IScheduler scheduler)
        {
            // The result is null when the file does not exist.
            var savedTrans = System.IO.File.Exists(ViewModel.SourceCategoryViewModel.PathTrans)
                ? System.IO.File.ReadAllText(ViewModel.SourceCategoryViewModel.PathTrans)
                    .JsonFromString<SourceTrans>(types: null, defaultValueHandling: DefaultValueHandling.Ignore)
                : null;
            if (savedTrans != null)
            {
                // The count is taken before the loop because removing items while enumerating the
                // same collection would throw. For example, with 3 default or non-valid entries,
                // the loop removes the first match 3 times.
                var removeCount = savedTrans.Items.Where(o => o.IsDefaultMaterial || o.State != DlcState.Valid)?.Count() ?? 0;
                for (int i = 0; i < removeCount; i++)
                {
                    savedTrans.Items.Remove(savedTrans.Items.FirstOrDefault(o => o.IsDefaultMaterial || o.State != DlcState.Valid));
                }
                // Only valid, non-default saved items reach Items here. They are shown until the
                // cloud list replaces them.
                Items.AddRangeOnScheduler(SetOrderIndex(savedTrans.Items.ToList()));
            }


            LabelItems.ClearOnScheduler();
            // "All" (-1) starts checked, so filtering and random picks initially cover every item.
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -1, Title = LanguageManager.Instance["type_all"] }, SetApplyTransitionsCanExcute) { IsChecked = true });
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -3, Title = LanguageManager.Instance["type_collection"] }, SetApplyTransitionsCanExcute));
            var typesCloud = CommonMaterial.GetLabelJson("cloud.effectType.transition", "").FromJson<CloudLabelResponse>()?.Data?.Select(type => new LabelType(type, SetApplyTransitionsCanExcute));
            if (typesCloud != null) { LabelItems.AddRangeOnScheduler(typesCloud); }

            // A snapshot of the saved items, kept so matching cloud materials can reuse their
            // existing objects.
            var itemsFront = savedTrans?.Items.ToArray() ?? new DescriptionTrans[] { };

            // Uses the JSON the app already holds and fetches it by type only when that is empty.
            var jsonCloud = App.TransClouldJson ?? "";
            if (jsonCloud == "")
            {
                jsonCloud = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.transition", "");
            }
            var cloudResponse = jsonCloud.FromJson<CloudServerMaterialData>();

            // This query is lazy. The reuse-or-create lambda runs only when ToList enumerates it
            // below. FRAG files are kept only when GL is supported.
            var cloudMaterials = cloudResponse?.List
                .Where(material => material.Type == "document" || material.Type == "application" || material.Type == "image")
                .Where(material => CommonFunction.GetSubstrStrForType(material.Filename).ToUpper() != "FRAG" || App.SupportGL == true)
                .Select(material =>
                {
                    // Matches a saved item whose BaseItem compares equal (==) to the cloud
                    // material.
                    var item = itemsFront.FirstOrDefault(cached => cached?.BaseItem == material);
                    if (item != null)
                    {
                        // 反序歌词时，这个原有的Item当中的Id还是-1，如果不给予赋值的话，那么，当下载该文件后，对应的TrackItem对象的XML文件会找不到对应的 TransitionLibrary Item
                        item.CompareInitialValue(material);
                        // BaseItem is set to null and then to the cloud material, so the reused
                        // item ends up holding this cloud entry.
                        item.BaseItem = null;
                        item.BaseItem = material;
                        item.Duration = 0;

                        item.SetPropertyChanged(scheduler);

                        return item;
                    }
                    return new DescriptionTrans(material, scheduler);
                });

            if (cloudMaterials != null)
            {
                // Clearing drops the saved items added earlier and replaces them with the merged
                // list.
                Items.ClearOnScheduler();
                Items.AddRangeOnScheduler(SetOrderIndex(cloudMaterials.ToList()));
            }
            else
            {

                // Without cloud data, the label counts are refreshed here directly.
                LabelItemsCountChange();
            }
            SetApplyTransitionsCanExcute();

            // Default items without a BaseItem get an empty tag list, so the tag filters and
            // counters can call Tags.Contains on them.
            DefaultItems.Where(p => p.BaseItem == null).ForEach(p =>
            {
                p.BaseItem = new CloudItem() { Tags = new List<int>() };
            });
            Items.AddRangeOnScheduler(DefaultItems);

            ViewModelLocator.Instance.AreaSource.ObserveSaveMaterial(this.ToString());
        }

        /// <summary>
        /// Synchronized locks on the instance, so concurrent callers cannot interleave updates to
        /// _indexes and _currIndex. Example with 4 valid items: call 1 has _currIndex 0, so it
        /// shuffles to, say, [2,0,3,1] and returns the item at validIndexes[2]. Calls 2 to 4 use
        /// the same permutation. Call 5 wraps to 0 and reshuffles. With no valid items, the modulo
        /// by zero throws and the method returns null.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private DescriptionTrans GetRandomDescriptionTrans()
        {
            try
            {
                // Falls back to -1 ("all") when no label is checked.
                var lableID = LabelItems.FirstOrDefault(m => m.IsChecked)?.BaseItem?.Id ?? -1;
                //找到所有标签下Valid的索引
                var validIndexes = Items.Where(p => p.BaseItem.Tags.Contains(lableID) || lableID == -1 || (lableID == -3 && p.IsCollected)).Where(o => o.State == DlcState.Valid)
                                        .Select(o => Items.IndexOf(o))
                                        .ToList();
                _currIndex %= validIndexes.Count;
                // A new permutation is built on the first use, at each wrap-around, and whenever
                // the number of valid items has changed.
                if (_indexes.IsNullOrEmpty() || _currIndex == 0 || _indexes.Length != validIndexes.Count)
                {
                    _indexes =
                        Enumerable.Range(0, validIndexes.Count)
                            .OrderBy(_ => Random.NextDouble())
                            .ToArray();
                }

                // ElementAtOrDefault returns null instead of throwing when a position is out of
                // range.
                return Items.ElementAtOrDefault(validIndexes.ElementAtOrDefault(_indexes[_currIndex]));
            }
            catch
            {
                return null;
            }
            finally
            {
                _currIndex++;
            }
        }
        #endregion Private Methods

        #region Override Methods

        /// <summary>
        /// Clips from all qualifying tracks are merged into one list sorted by TrackLeft, and
        /// transitions go between each consecutive pair. For each pair the code replaces the
        /// preceding clip's TransitionItem if it has one, otherwise the current clip's
        /// LeftTransitionItem, and otherwise attaches a new half-overlapping transition.
        /// </summary>
        private async Task ApplyTransitionsCommandImplAsync(DescriptionTrans item, CancellationToken token)
        {

            await Application.Current.SafeInvokeAsync(() =>
            {
                if (!token.IsCancellationRequested)
                {

                    var tracks = OutputMedia.Current?.Value?.Items?
                                    .Where(track => track != null && track.IsEnabled && !track.IsLocked && !track.IsHidden)
                                    .OfType<VideoTrack>().ToArray();

                    var videoItems = tracks?.SelectMany(track => track.Items)
                                            .OfType<VideoTrackBaseItem>().OrderBy(baseItem => baseItem.TrackLeft.Value).ToArray();

                    // A null array compares as not greater than 0, so nothing happens when there
                    // are no tracks.
                    if (videoItems?.Count() > 0)
                    {
                        // Disposing the transaction groups every change made in this block into
                        // one undo step.
                        using (Transaction.Create(App.ActionManager))
                        {
                            VideoTrackBaseItem preitem = null;
                            videoItems.ForEach(videoItem =>
                            {
                                //自己已经存储最后一次下发下的item，与videoitem成对，即第一个为上一个 和videoitem存成一对，
                                //第二个为preitem和videoitem继续存成一对、、、以此类推

                                if (preitem != null)
                                {
                                    // A random transition is drawn for each pair when no item was
                                    // given.
                                    var transItem = TrackItem.CreateTrackItem(TrackType.Transition,
                                        item ?? GetRandomDescriptionTrans()) as TransitionItem;

                                    if (transItem != null)
                                    {

                                        //对前一个图片进行判断
                                        if (preitem.TransitionItem != null)
                                        {
                                            // 两个Item中间已经含有转场了，那么替换掉它
                                            preitem.TransitionItem.CopyItem(transItem);
                                        }
                                        else if (videoItem.LeftTransitionItem != null)
                                        {
                                            // 两个Item中间已经含有转场了，那么替换掉它
                                            videoItem.LeftTransitionItem.CopyItem(transItem);
                                        }
                                        else
                                        {
                                            transItem.SetHostData(isHalf: true, leftHost: videoItem, host: preitem, isSetHostTrans: true);
                                            // Example: if videoItem.TrackWidth is 300 and the
                                            // transition width is 60, the call receives 270 and
                                            // 60.
                                            transItem.SetMoving(videoItem.TrackWidth.Value - transItem.TrackWidth.Value / 2, transItem.TrackWidth.Value);

                                        }
                                    }


                                }
                                preitem = videoItem;
                            });

                            // The last clip only has an existing trailing transition replaced. No
                            // new one is added after it.
                            if (preitem != null)
                            {
                                var transItem = TrackItem.CreateTrackItem(TrackType.Transition,
                                    item ?? GetRandomDescriptionTrans()) as TransitionItem;

                                if (transItem != null && preitem.TransitionItem != null)
                                {
                                    // 两个Item中间已经含有转场了，那么替换掉它
                                    preitem.TransitionItem.CopyItem(transItem);
                                }

                            }

                        }
                        // Layout runs after the transaction block, once all transitions are in
                        // place.
                        tracks?.ForEach(track => track?.Layout());

                        // tracks has at least one entry at this point, because videoItems was
                        // non-empty.
                        MessageBus.Current.SendMessage(new LocateTrackPara(tracks[0], tracks[0].Items.FirstOrDefault()), "LocateTrack");

                    }





                }

            }, token);
        }

        public override IObservable<bool> IsCanDownloadAll()
        {
            // Emits only when Items changes, with true while any item is still in state None.
            return Items.CollectionChangedAsObservable().Select(args => Items.Any(material => material.State == DlcState.None));
        }

        [JsonIgnore][Reactive]
        public bool IsLabelVisib { get; set; } = true;

        [JsonIgnore][Reactive]
        public ReactiveProperty<bool> ApplyTransitionsCanExcute { get; set; } = new ReactiveProperty<bool>();

        public void SetApplyTransitionsCanExcute()
        {
            // Posting defers the work to that context, so it runs later rather than within the
            // caller.
            ViewModel.SourceCategoryViewModel.Instance.Text._synchronizationContext.Post(o =>
            {

                if (LabelItems.FirstOrDefault(m => m.IsChecked) != null)
                {
                    // Taken from the checked label. The check above ensures one exists.
                    var lableID = (LabelItems.FirstOrDefault(m => m.IsChecked)?.BaseItem?.Id).Value;
                    ApplyTransitionsCanExcute.Value = Items.Where(p => p.BaseItem.Tags.Contains(lableID) || lableID == -1 || (lableID == -3 && p.IsCollected)).Any(p => p.State == DlcState.Valid);
                    // Stays false while video tracks are forbidden, whatever the label contains.
                    ApplyTransitionsCanExcute.Value = !IsVideoTrackForbidden.Value && ApplyTransitionsCanExcute.Value;
                }
            }, "post");
        }

        [JsonIgnore]
        public ReactiveProperty<bool> IsVideoTrackForbidden { get; set; } = new ReactiveProperty<bool>(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        #endregion Override Methods

        public SourceTrans()
        {
            var gl = App.SupportGL == false ? null : System.IO.Path.Combine(App.ResourceDir, "Data\\Trans\\Shader");
            var shader = App.SupportGL == false ? null : System.IO.Path.Combine(App.ResourceDir, "Data\\Trans\\Shader1");
            var group = App.SupportGL == false ? null : System.IO.Path.Combine(gl, "new");
            
            var spare = System.IO.Path.Combine(App.ResourceDir, "Data\\Trans\\CentralTurn.jpg");

            ApplyTransitionsCommand = ReactiveUI.ReactiveCommand.CreateFromTask<DescriptionTrans>(ApplyTransitionsCommandImplAsync,
                canExecute: ApplyTransitionsCanExcute);

            var cancel = new CancellationTokenSource();
            //监听Items.Count 变化来更新 itemcount；
            this.WhenAnyValue(o => o.Items.Count).Subscribe(o =>
            {
                LabelItemsCountChange();

            }, cancel.Token);

            // Sorts collected items first (newest collection date first), then by OrderIndex
            // ascending.
            View = CollectionViewSource.GetDefaultView(Items);

            View.SortDescriptions.AddRange(new System.ComponentModel.SortDescription[] { new System.ComponentModel.SortDescription() { PropertyName = "CollectedDateTime", Direction = System.ComponentModel.ListSortDirection.Descending }, new System.ComponentModel.SortDescription() { PropertyName = "OrderIndex", Direction = System.ComponentModel.ListSortDirection.Ascending } });

            // A -3 label shows only collected items. Any other label id shows items whose tags
            // contain that id.
            View.Filter = o => checkedLabelId == -1 || (o as DescriptionTrans).BaseItem.Tags.Contains(checkedLabelId) || (checkedLabelId == -3 && (o as DescriptionTrans).IsCollected);

            //监听当前语言变化
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                // Re-reads each label's title in the new language.
                LabelItems.ForEach(item => item.SetTitleName());
            }, cancel.Token);

            // Skip(1): the first value arrives while SourceCategoryViewModel is still being built,
            // and SetApplyTransitionsCanExcute reads that view model through the locator.
            IsVideoTrackForbidden.Skip(1).Subscribe(o => SetApplyTransitionsCanExcute());
        }


        public override void DownloadAll(string type)
        {
            base.DownloadAll(type);

            // The snapshot from ToArray keeps state changes during download from affecting the
            // enumeration. The downloads are started without waiting for each one to finish.
            Items.Where(material => material.State == DlcState.None).ToArray().ForEach(async material => await material.DownloadCommand.Execute(false));
        }
        public override void LabelItemsCountChange()
        {
            // Queued on the UI dispatcher, because MaterialCount feeds the label display.
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LabelItems.ForEach(item =>
                {
                    if (item.BaseItem.Id == -1)
                    {
                        item.MaterialCount = Items.Count;
                    }
                    else if (item.BaseItem.Id == -3)
                    {
                        item.MaterialCount = Items.Where(p => p.IsCollected).Count();
                    }
                    else
                    {
                        item.MaterialCount = Items.Where(p => p.BaseItem.Tags.Contains(item.BaseItem.Id)).Count();
                    }
                });

            }));
        }

        /// <summary>
        /// Assigns valid items the first order positions and the others the ones after. For
        /// example, states [None, Valid, Valid, None] get 2, 0, 1, 3. The same list is modified in
        /// place and returned.
        /// </summary>
        public List<DescriptionTrans> SetOrderIndex(List<DescriptionTrans> descriptionBases)
        {
            var index = 0;
            descriptionBases.Where(o => o.State == DlcState.Valid).ForEach(o =>
            {
                o.OrderIndex = index++;
            });
            descriptionBases.Where(o => o.State != DlcState.Valid).ForEach(o =>
            {
                o.OrderIndex = index++;
            });

            return descriptionBases;
        }
    }
}
