/*
 * Builds the music library. LoadMaterial merges a cached local list with the cloud catalogue, then
 * fills Items and two label lists. LabelItems2 holds the top tabs: id 73, the labels with id 17,
 * and a -3 collection tab. LabelItems holds an "all" label with id -1 plus sub-labels linked to
 * tabs through LablesMatching. The filtered views and LabelItemsCountChange both read
 * MusicLabelCurrent2 to find the active tab, and counts are recomputed whenever Items.Count
 * changes. DownloadAll and IsCanDownloadAll act on items still in the None state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using Reactive.Bindings.Extensions;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Data;
using Zenvitor.CommUtilities;
using Zenvitor.CommUtilities.Services.Http;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceStack;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Concurrency;

namespace Zenvitor.VideoEditor.Model
{
    internal class SourceMusic : SoureBase<DescriptionMusic>
    {
        public override void LoadMaterial(IScheduler scheduler)
        {
            // Stays null when no cache file exists, and itemsFront then becomes empty.
            SourceMusic localSourceMusic = null;

            IEnumerable<LabelType> labelTypes;
            IEnumerable<DescriptionMusic> musics;
         
            if (File.Exists(SourceCategoryViewModel.PathMusic))
            {
                localSourceMusic = File.ReadAllText(SourceCategoryViewModel.PathMusic).JsonFromString<SourceMusic>();
                if (localSourceMusic != null)
                {
                    // The count of non-Valid items is taken once, then one such item is removed
                    // per pass. Every cached item not in the Valid state is therefore dropped
                    // before the rest are shown.
                    for (int i = 0, localMusicCount = localSourceMusic.Items.Where(o => o.State != DlcState.Valid).Count(); i < localMusicCount; i++)
                    {
                        localSourceMusic.Items.Remove(localSourceMusic.Items.FirstOrDefault(o => o.State != DlcState.Valid));
                    }

                    Items.AddRangeOnScheduler(SetOrderIndex(localSourceMusic.Items.ToList()));
                }
            }
            // Both label lists are rebuilt from scratch on each load, so calling LoadMaterial
            // again does not duplicate labels.
            LabelItems2.ClearOnScheduler();
            LabelItems.ClearOnScheduler();
            // The "all" label lists 17, 73 and -3 as parents, so the label filter shows it under
            // every tab; it starts checked.
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem { Id = -1, Title = LanguageManager.Instance["type_all"] }) { IsChecked = true, ParentLabel = new List<int>() { 17, 73, -3 } });
            CloudLabelResponse labelTypeResponse = CommonMaterial.GetLabelJson("cloud.effectType.audio").FromJson<CloudLabelResponse>();
           labelTypes = labelTypeResponse?.Data.Select((type => new LabelType(type)));
            if (labelTypes != null)
            {
                // Label 73 is expected in the response. It becomes the checked default tab and the
                // current tab, and is followed by the labels with id 17 and the collection tab.
                var checkDefault = labelTypes.Where(o => o.BaseItem.Id == 73).FirstOrDefault();
                checkDefault.IsChecked = true;
                MusicLabelCurrent2.Value = checkDefault;
                LabelItems2.AddOnScheduler(checkDefault);
                LabelItems2.AddRangeOnScheduler(labelTypes.Where((o => o.BaseItem.Id == 17)));
                LabelItems2.AddOnScheduler(new LabelType(new CloudLabelItem { Id = -3, Title = LanguageManager.Instance["type_collection"] }));
            }

            // Snapshot of the cached items, used to match and reuse cloud entries.
            var itemsFront = localSourceMusic?.Items.ToArray() ?? new DescriptionMusic[0];

            // A catalogue already held by App is used; it is fetched by type only when missing or
            // empty.
            string jsonMaterial = App.MusicClouldJson ?? "";
            if (jsonMaterial == "")
            {
                jsonMaterial = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.audio");
            }
                CloudServerMaterialData cloudMaterialBase = jsonMaterial.FromJson<CloudServerMaterialData>();

            // For Japanese UI and the AffOEM or Evritra builds, audio items whose title exactly
            // matches an entry in JPExcludeMaterials are dropped; otherwise every audio item is
            // kept. The query is lazy and only runs when ToList enumerates it.
            var descriptionMusics = cloudMaterialBase?.List.Where(music => LanguageManager.Instance?.Current?.LongName == "Japanese" || App.IsAffOEM || App.IsEvritra ? !(music.Type != "audio" || JPExcludeMaterials.Contains(music.Title)) : music.Type == "audio").Select(music =>
            {
                // A cached item whose BaseItem compares equal to the cloud entry is kept, with its
                // own state, and refreshed from that entry; otherwise a new description is made.
                DescriptionMusic descriptionMusic = itemsFront.FirstOrDefault((item) =>
                {
                    return item?.BaseItem == music;
                });
                if (descriptionMusic != null)
                {
                    descriptionMusic.CompareInitialValue(music);
                    descriptionMusic.BaseItem = null;
                    descriptionMusic.BaseItem = music;
                    descriptionMusic.SetPropertyChanged(scheduler);
                    return descriptionMusic;
                }
                return new DescriptionMusic(music, scheduler);
            });

            musics = descriptionMusics;

            if (musics != null)
            {
                // Sub-labels are added only when both label and catalogue data arrived.
                if (labelTypes != null)
                {
                    LabelItems.AddRangeOnScheduler(DoWithLabel(labelTypes, musics));
                }
                // The cached items added earlier are cleared and replaced by the merged list.
                // ToList runs the lazy query once, and SetOrderIndex numbers the items from 0.
                Items.ClearOnScheduler();
                Items.AddRangeOnScheduler(SetOrderIndex(musics.ToList()));
            }
            else
            {
                // Without catalogue data the cached items stay, and only the label counts are
                // recomputed.
                LabelItemsCountChange();
            }
            // ToString returns "music", the key passed to the save observer.
            ViewModelLocator.Instance.AreaSource.ObserveSaveMaterial(ToString());

        }

        /// <summary>
        /// Titles are matched exactly and case-sensitively; a repeated entry does not change the
        /// Contains result.
        /// </summary>
        public List<string> JPExcludeMaterials = new List<string>() {"Receive SMS", "send Message", "Eat gold coins and die", "game over", "Game pass", "Super Mary", "Pacman", "Computer shutdown", "Information reminder", "Recharge", "Alarm clock", "Ringtones 4", "Ringtones", "Photo sound", "payment successful", "Recharge" };
        [JsonIgnore]
        public static Dictionary<int, List<int>> LablesMatching;
        [Reactive]
        public DlcState State { get; set; }
        public SourceMusic()
        {
            var source = new CancellationTokenSource();
            this.WhenAnyValue(o => o.Items.Count).Subscribe(
                o =>
                {
                    LabelItemsCountChange();
                }
                , source.Token);
            // Default views are shared by every control bound to the same collection, so the
            // filters and sorting set here apply to all of them.
            LabelView = CollectionViewSource.GetDefaultView(LabelItems);

            View = CollectionViewSource.GetDefaultView(Items);
            // CollectedDateTime is compared as a string in descending order, so items with an
            // empty value sort after those with one. Ties are ordered by OrderIndex.
            View.SortDescriptions.AddRange(new SortDescription() { PropertyName = "CollectedDateTime", Direction = ListSortDirection.Descending }, new SortDescription() { PropertyName = "OrderIndex", Direction = ListSortDirection.Ascending });
            // The collection tab (-3) shows collected items, and with no tab only items tagged 17
            // show. When checkedLabelId is -1 only the tab tag counts; otherwise an item needs
            // both the sub-label tag and the tab tag.
            View.Filter = (o) =>
            {
                if (MusicLabelCurrent2.Value != null)
                {
                    if (MusicLabelCurrent2.Value.BaseItem.Id == -3)
                    {
                        return (o as DescriptionMusic).IsCollected;
                    }
                }
                else
                {
                    return (o as DescriptionMusic).BaseItem.Tags.Contains(17);
                }
                if (checkedLabelId == -1)
                {
                    return (o as DescriptionMusic).BaseItem.Tags.Contains(MusicLabelCurrent2.Value.BaseItem.Id);
                }
                return (o as DescriptionMusic).BaseItem.Tags.Contains(checkedLabelId)
                    && (o as DescriptionMusic).BaseItem.Tags.Contains(MusicLabelCurrent2.Value.BaseItem.Id);
            };
            // A label shows when its parents include the current tab, or 17 when there is none.
            // The "all" label (17, 73, -3) shows everywhere, while a label whose parents are [17]
            // shows only under tab 17.
            LabelView.Filter = (o) =>
            {
                if (MusicLabelCurrent2.Value != null)
                {

                    return (o as LabelType).ParentLabel.Contains(MusicLabelCurrent2.Value.BaseItem.Id);
                }
                return (o as LabelType).ParentLabel.Contains(17);

            };

            // Tab 17 groups sub-labels 74–76 and 79–91; tab 73 groups 9, 10, 15 and 61.
            LablesMatching = new Dictionary<int, List<int>>()
            { {17,new List<int>(){74,75,76,79,80,81,82,83,84,85,86,87,88,89,90,91} },
                {73,new List<int>(){9,10,15,61}},
            };
            // Label titles are localized, so they are reset when the language changes.
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang => {
                LabelItems.ForEach(item => item.SetTitleName());
                LabelItems2.ForEach(item => item.SetTitleName());
            }, source.Token);
     
        }

        public override IObservable<bool> IsCanDownloadAll()
        {
            // Emits on each collection change, not at subscription, whether any item is still in
            // the None state.
            return this.Items.CollectionChangedAsObservable().Select((args) =>
            {
                return this.Items.Any(material => material.State == DlcState.None);
            });
        }
        public override void DownloadAll(string type)
        {
            base.DownloadAll(type);
            // The checked sub-label limits the download; -1 is the "all" label and selects every
            // undownloaded item.
            var labelCurrent = LabelItems.FirstOrDefault(o => o.IsChecked);
            // ToArray snapshots the matches before downloads start. ForEach does not await the
            // async lambda, so each download is started and DownloadAll returns without waiting.
            Items.Where(material => material.State == DlcState.None && (labelCurrent.BaseItem.Id == -1 || material.BaseItem.Tags.Contains(labelCurrent.BaseItem.Id))).ToArray().ForEach(async (material) =>
            {
                await material.DownloadCommand.Execute();
            });

        }

        public List<LabelType> DoWithLabel(IEnumerable<LabelType> sourecLabelTypes, IEnumerable<DescriptionMusic> allDescriptionMusics)
        {
            List<LabelType> labelTypes = new List<LabelType>();

            // Tabs 17 and 73 and the "all" label (-1) are left out. Every other label gets as
            // parents the LablesMatching keys whose lists hold its id: 9 gets [73], 80 gets [17],
            // and an id in neither list gets none, so the label filter hides it.
            labelTypes.AddRange(sourecLabelTypes.Where(o => (o.BaseItem.Id != 17 && o.BaseItem.Id != 73 && o.BaseItem.Id != -1)));
            labelTypes.ForEach(o =>
            {
                List<int> parentIds = new List<int>();
                foreach (var item in LablesMatching)
                {
                    if (item.Value.Contains(o.BaseItem.Id))
                    {
                        parentIds.Add(item.Key);
                    }
                }
                o.ParentLabel = parentIds;
            });
            return labelTypes;
        }

        public override void LabelItemsCountChange()
        {
            // Counts are computed on the UI dispatcher after work already queued there.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LabelItems.ForEach((item) =>
                {
                    // With no current tab, every label shows the count of items tagged 17.
                    if (MusicLabelCurrent2.Value == null)
                    {
                        item.MaterialCount = Items.Where((p) => p.BaseItem.Tags.Contains(17)).Count();
                        return;
                    }
                    // The "all" label counts collected items on the collection tab and items
                    // carrying the tab's tag otherwise. Any other label counts items carrying both
                    // its own tag and the tab's tag; for example, label 80 under tab 17 counts
                    // items tagged both 80 and 17.
                    if (item.BaseItem.Id == -1)
                    {
                        if (MusicLabelCurrent2.Value.BaseItem.Id == -3)
                        {
                            item.MaterialCount = Items.Where((p) => p.IsCollected).Count();
                        }
                        else
                        {
                            item.MaterialCount = Items.Where((p) => p.BaseItem.Tags.Contains(MusicLabelCurrent2.Value.BaseItem.Id)).Count();
                        }
                    }
                    else
                    {
                        item.MaterialCount = Items.Where((p) => p.BaseItem.Tags.Contains(item.BaseItem.Id) && p.BaseItem.Tags.Contains(MusicLabelCurrent2.Value.BaseItem.Id)).Count();
                    }
                });
            }));


        }
        public override string ToString()
        {
            return "music";
        }

        public List<DescriptionMusic> SetOrderIndex(List<DescriptionMusic> descriptionBases)
        {
            // Numbers the list in place from 0 in its current order and returns the same list.
            int index = 0;
            descriptionBases.ForEach(o =>
            {
                o.OrderIndex = index++;
            });
            return descriptionBases;
        }
    }
}
