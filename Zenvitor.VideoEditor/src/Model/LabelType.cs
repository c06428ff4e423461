/*
 * Selectable labels for a material browser, each showing a title with its material count.
 * LabelType takes its title from a cloud label: ids -1, -2 and -3 use fixed localization keys, and
 * other labels use the entry for the current UI language. It raises LabelCheckChangedEvent
 * whenever IsChecked becomes true. FileLabelType takes its title straight from a localization key
 * and wires only the title-and-count text.
 */
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

namespace Zenvitor.VideoEditor.Model
{
    public class LabelType : ReactiveObjectEx
    {
        public event Action LabelCheckChangedEvent;
        public LabelType()
        {
        }
        public LabelType(CloudLabelItem labelItem)
        {
            BaseItem = labelItem;
            SetTitleName();

            // LableTitle is rebuilt whenever the count or the title changes, and once at
            // subscription; e.g. title Music with count 12 gives Music ( 12 ).
            this.WhenAnyValue(o => o.MaterialCount, o => o.TitleName)
                .Subscribe(o =>
                {
                    LableTitle = string.Format("{0} ( {1} )", TitleName, MaterialCount.ToString());
                });

            // Only a change to true raises the event; unchecking raises nothing.
            this.WhenAnyValue(o => o.IsChecked)
                .Where(o => o)
                .Subscribe(o =>
                {
                    LabelCheckChangedEvent?.Invoke();
                });
        }

        public LabelType(CloudLabelItem labelItem, Action action) : this(labelItem)
        {
            // Assigning replaces any handlers on the event with this single action.
            LabelCheckChangedEvent = action;
        }
        [Reactive]
        public CloudLabelItem BaseItem
        {
            get;
            set;
        }

        [Reactive]
        [JsonIgnore]
        public bool IsChecked
        {
            get;
            set;
        }

        [Reactive]
        public string LableTitle
        {
            get;
            set;
        }
        [Reactive]
        public string TitleName
        {
            get;
            set;
        }
        [Reactive]
        public int MaterialCount
        {
            get;
            set;
        }

        public virtual void SetTitleName()
        {
            // BaseItem must be set; ids -1, -2 and -3 take their titles from the type_all,
            // type_custom and type_collection localization keys.
            if (BaseItem.Id == -1)
            {
                TitleName = LanguageManager.Instance["type_all"];
                return;
            }
            if (BaseItem.Id == -2)
            {
                TitleName = LanguageManager.Instance["type_custom"];
                return;
            }
            if (BaseItem.Id == -3)
            {
                TitleName = LanguageManager.Instance["type_collection"];
                return;
            }
            if (BaseItem.Language != null)
            {

                // The UI language code is matched case-insensitively against the property names of
                // BaseItem.Language after mapping jp to ja and gr to el, so code jp selects a
                // property named ja.
                var key = Zenvitor.CommUtilities.Native.Lang.GetLangCode(LanguageManager.Instance.Current.LongName);
                key = key == "jp" ? "ja" : key == "gr" ? "el" : key;

                var languageProperty = BaseItem.Language.GetType().GetProperties().FirstOrDefault(o => o.Name.ToUpper() == key.ToUpper());
                // A matching non-empty value becomes the title; an empty string leaves TitleName
                // as it was, while no match or a null value falls back to the en entry.
                if (languageProperty != null && languageProperty.GetValue(BaseItem.Language, null) != null)
                {
					if (languageProperty.GetValue(BaseItem.Language, null).ToString() != "")
					{
                        TitleName = languageProperty.GetValue(BaseItem.Language, null).ToString();
					}
                }
                else
                {
                    TitleName = BaseItem.Language.en ?? "";
                }

                // If all of this leaves a blank title, the label's own Title is used.
                if (string.IsNullOrWhiteSpace(TitleName))
                {
                    TitleName = BaseItem?.Title;
                }

            }
            else
            {
                TitleName = BaseItem?.Title;
            }
        }

        public MediaType FileMediaType
        {
            get;
            set;
        }

        public string TitleKey { get; set; }

        public bool CanChangeTitle { get; set; } = true;

        public List<int> ParentLabel
        {
            get;
            set;
        }
    }

    public class FileLabelType : LabelType
    {
        public FileLabelType()
        {
        }

        /// <summary>
        /// Uses the parameterless base constructor, so no IsChecked subscription exists and
        /// checking a FileLabelType raises no LabelCheckChangedEvent.
        /// </summary>
        public FileLabelType(string titleKey)
        {
            TitleKey = titleKey;
            SetTitleName();
            this.WhenAnyValue(o => o.MaterialCount, o => o.TitleName)
             .Subscribe(o =>
             {
                 LableTitle = string.Format("{0} ( {1} )", TitleName, MaterialCount.ToString());
             });
        }
        public FileLabelType(string titleKey, MediaType mediaType) : this(titleKey)
        {
            FileMediaType = mediaType;
        }

        public override void SetTitleName()
        {
            // TitleKey is looked up as-is in LanguageManager; no cloud language data is consulted.
            TitleName = LanguageManager.Instance[TitleKey];
        }
    }
}
