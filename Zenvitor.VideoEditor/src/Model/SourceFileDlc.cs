/*
 * Builds the list of downloadable video and document material, first from a JSON file on disk and
 * then from cloud items that carry one of the first-level tags. The static tempdlc keeps the copy
 * from disk so LoadMaterial can reuse its DescriptionDlc objects for matching cloud items. Items
 * are shown through a sorted, filtered view that depends on the current top label and
 * checkedLabelId. LabelItems feed a second view of child labels, whose counts are recomputed
 * whenever the item count changes.
 */
using Reactive.Bindings;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Reactive.Bindings.Extensions;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.CommUtilities.Services.RecCloud;
using Newtonsoft.Json;
using System.IO;
using Zenvitor.VideoEditor.Helper;
using ServiceStack;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.ViewModel;
using System.ComponentModel.DataAnnotations;
using Zenvitor.Infrastructure.Extension;

namespace Zenvitor.VideoEditor.Model
{
    class SourceFileDlc : SourceDlc
    {
        public static SourceFileDlc tempdlc;
        public void LoadLocalMaterial()
        {
            if (File.Exists(SourceCategoryViewModel.PathFileDlc) && tempdlc==null)
            {
                // The file is read only while tempdlc is still null, so later calls skip it but
                // still rebuild the labels below.
                tempdlc = JsonExtension.JsonFromString<SourceFileDlc>(File.ReadAllText(SourceCategoryViewModel.PathFileDlc));
                if (tempdlc != null)
                {
                    // The count is taken first, then one non-Valid item is removed per pass. With
                    // 5 items, 2 of them not Valid, two removals leave 3.
                    var count = tempdlc.Items.Where(o => o.State != DlcState.Valid).Count();
                    for (int i = 0; i < count; i++)
                        tempdlc.Items.Remove(tempdlc.Items.Where(o => o.State != DlcState.Valid).FirstOrDefault());

                    Items.ClearOnScheduler();
                    Items.AddRangeOnScheduler(SetOrderIndex(tempdlc.Items.ToList()));
                }
            }
            LabelItems.ClearOnScheduler();
            // Adds two synthetic labels under every first label: -1 for all items, checked by
            // default, and -3 for favourites.
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -1, Title = LanguageManager.Instance["type_all"] }) { IsChecked = true, ParentLabel = SourceDlc.FirstLabelIDs });
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -3, Title = LanguageManager.Instance["type_collection"] }) {  ParentLabel = SourceDlc.FirstLabelIDs });//添加个人收藏
        }

        public override void LoadMaterial(IScheduler scheduler)
        {
           
            // Snapshot of the items loaded from disk, or an empty array if none were loaded.
            DescriptionDlc[] itemsFront = SourceFileDlc.tempdlc?.Items.ToArray() ?? new DescriptionDlc[0];

            // Lazy query that is null when CloudItems is null. It is only evaluated by ToList
            // below.
            var dataList = SourceDlc.CloudItems?.Where(cloudItem => {
                bool hasFirstLabel = false;
                foreach (var lable in SourceDlc.FirstLabelIDs)
                {
                    if (cloudItem.Tags.Contains(lable))
                    {
                        hasFirstLabel = true;
                        break;
                    }
                }
                return hasFirstLabel && (cloudItem.Type == "video"||cloudItem.Type=="document");
            })?.Select(cloudItem => {
                //如果当前的列表里存在，由当前的更新
                DescriptionDlc found = itemsFront.FirstOrDefault((item => item?.BaseItem == cloudItem));
                // The existing object is compared with the new cloud item before its BaseItem is
                // replaced.
                if (found != null)
                {
                    found.CompareInitialValue(cloudItem);
                    found.BaseItem = null;
                    found.BaseItem = cloudItem;
                    found.IsFileDlc = true;
                    return found;
                }
                else
                    return new DescriptionDlc(cloudItem,scheduler) { IsFileDlc=true };
            });
            
            
            if (dataList != null)
            {
                // Child labels are appended to LabelItems, not cleared first, so they follow the
                // synthetic -1 and -3 labels.
                if (SourceDlc.ClouldLabelTypes != null) LabelItems.AddRangeOnScheduler(DoWithLabel(SourceDlc.ClouldLabelTypes));
                Items.ClearOnScheduler();
                Items.AddRangeOnScheduler(SetOrderIndex(dataList.ToList()));
            }
            else
            {
                //没有拿到数据 
                LabelItemsCountChange();
            }


            ViewModelLocator.Instance.AreaSource.ObserveSaveMaterial(ToString());
        }

        public SourceFileDlc()
        {
            var cts = new CancellationTokenSource();

            // Any change in the number of items recomputes the per-label counts.
            this.WhenAnyValue(o => o.Items.Count).Subscribe(o => {
                LabelItemsCountChange();
            }, cts.Token);

            // The download-all command is enabled only while some item is still in state None.
            // This is re-checked on each collection change.
            DownloadAllCommand = ReactiveUI.ReactiveCommand.CreateFromTask<string, Unit>(DownloadAllCommandImpl, Items.CollectionChangedAsObservable().Select(args => Items.Any(dlc => dlc.State == DlcState.None))); //全部下载按钮根据item状态判断是否置灰

            View = CollectionViewSource.GetDefaultView(Items);
            // Most recently collected items come first. Ties are ordered by ascending OrderIndex.
            View.SortDescriptions.AddRange(new[] {
                new SortDescription(){PropertyName=nameof(DescriptionDlc.CollectedDateTime),Direction=ListSortDirection.Descending},
                new SortDescription(){PropertyName=nameof(DescriptionDlc.OrderIndex),Direction=ListSortDirection.Ascending},
            });
            
            // No current top label shows nothing, and top label -3 shows favourites. Otherwise an
            // item needs the top label's tag plus, by checkedLabelId, nothing more (-1), being a
            // favourite (-3), or that tag too.
            View.Filter = o => MusicLabelCurrent2.Value != null ? (MusicLabelCurrent2.Value.BaseItem.Id != -3 ? (checkedLabelId != -1 ? (checkedLabelId != -3 ? (o as DescriptionDlc).BaseItem.Tags.Contains(checkedLabelId) && (o as DescriptionDlc).BaseItem.Tags.Contains(MusicLabelCurrent2.Value.BaseItem.Id) : (o as DescriptionDlc).IsCollected && (o as DescriptionDlc).BaseItem.Tags.Contains(MusicLabelCurrent2.Value.BaseItem.Id))
                                : (o as DescriptionDlc).BaseItem.Tags.Contains(MusicLabelCurrent2.Value.BaseItem.Id))
                                : (o as DescriptionDlc).IsCollected)
                            : false;

            LabelView = CollectionViewSource.GetDefaultView(LabelItems);
            // Shows only labels whose ParentLabel list contains the current top label's id.
            // Nothing is shown while no top label is selected.
            LabelView.Filter = o => MusicLabelCurrent2.Value != null ? (o as LabelType).ParentLabel.Contains(MusicLabelCurrent2.Value.BaseItem.Id) 
                : false;

            //修改标签语言
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang => {
                // Retitles the labels in both lists when the interface language changes.
                LabelItems.ForEach(item => item.SetTitleName());
                LabelItems2.ForEach(item => item.SetTitleName());
            }, cts.Token);
         
        }

       
        //刷新一级标签下数量
        public override void LabelItemsCountChange()
        {
            // Queued asynchronously on the UI dispatcher, so the counts update after the current
            // work finishes.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LabelItems.ForEach(item =>
                {
                    if (MusicLabelCurrent2.Value == null)
                    {//全部
                        // With no top label, every label gets the number of items tagged 17.
                        item.MaterialCount = Items.Where(p => p.BaseItem.Tags.Contains(17)).Count();
                        return;
                    }
                    // The "all" label counts items under the top label, or all favourites when the
                    // top label is -3.
                    if (item.BaseItem.Id == -1)
                    {
                        if (MusicLabelCurrent2.Value.BaseItem.Id == -3)
                        {
                            item.MaterialCount = Items.Where(p => p.IsCollected).Count();
                            return;
                        }
                        //添加个人收藏
                        item.MaterialCount = Items.Where(p => p.BaseItem.Tags.Contains(MusicLabelCurrent2.Value.BaseItem.Id)).Count();
                    }
                    else if (item.BaseItem.Id == -3)
                    {
                        item.MaterialCount = Items.Where(p=>p.IsCollected && p.BaseItem.Tags.Contains(MusicLabelCurrent2.Value.BaseItem.Id)).Count();
                    }
                    else {
                        // Counts items that carry both this label's tag and the top label's tag.
                        // With top label 5 and label 8, tags {5,8} count and {5} does not.
                        item.MaterialCount = Items.Where(p => p.BaseItem.Tags.Contains(item.BaseItem.Id) && p.BaseItem.Tags.Contains(MusicLabelCurrent2.Value.BaseItem.Id)).Count();
                    }
                });
            }));
        }

        //修改上级标签顺序
        public List<LabelType> DoWithLabel(IEnumerable<LabelType> sourecLabelTypes)
        {
            List<LabelType> allLabelTypes = new List<LabelType>();
            // Keeps labels listed in LabelTypeIDs that are not themselves first labels.
            allLabelTypes.AddRange(sourecLabelTypes.Where(o => SourceDlc.LabelTypeIDs.Contains(o.BaseItem.Id) && !SourceDlc.FirstLabelIDs.Contains(o.BaseItem.Id)));
            allLabelTypes.ForEach(o =>
            {
                var parents = new List<int>(); 
                // ParentLabel becomes every LablesMatching key whose list holds this label. With
                // {2:[8,9], 3:[8]}, label 8 gets [2,3] and appears under both top labels.
                foreach(var dic in SourceDlc.LablesMatching)
                {
                    if (dic.Value.Contains(o.BaseItem.Id))
                        parents.Add(dic.Key);
                }
                o.ParentLabel = parents;
            });

            return allLabelTypes;
        }
    }
}
