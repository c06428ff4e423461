/*
 * Data contracts for cloud material and label replies, plus value equality for the two item types
 * that get compared. CloudMaterialResponse wraps a page of CloudItem records with a total and a
 * cache key, LukaServerMaterialData carries items with a page count instead, and
 * CloudLabelResponse returns labels whose titles are given per language in languageData. CloudItem
 * equality rests on Resource_id and CloudLabelItem equality on Id, and each GetHashCode is built
 * from the same field, so hash-based collections treat equal items as one. CloudData is a plain
 * holder of a count and a list.
 */
using Zenvitor.VideoEditor.Localization.Helper;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenvitor.VideoEditor.Model
{
    [DataContract]
    public class CloudLabelResponse
    {
        [DataMember(Name = "status")]
        public int Status { get; set; }
        [DataMember(Name = "data")]
        public CloudLabelItem[] Data { get; set; }
    }

    [DataContract]
    public class CloudLabelItem : IEquatable<CloudLabelItem>
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }
        [DataMember(Name = "title")]
        public string Title { get; set; }
        [DataMember(Name = "language")]
        public languageData Language { get; set; }


        /// <summary>
        /// Two labels are equal when their Ids give the same text; since Id is an int this is the
        /// same as equal Id values, so two labels with Id 7 match whatever their Title or Language.
        /// </summary>
        public bool Equals(CloudLabelItem other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;
            return string.Equals(Id.ToString(), other.Id.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so an instance of a derived type never equals a
            // plain CloudLabelItem through this overload.
            if (obj.GetType() != GetType()) return false;
            return Equals((CloudLabelItem)obj);
        }

        /// <summary>
        /// Hash is taken from Id through the comparer, in line with Equals, so equal labels share a
        /// hash in a HashSet or dictionary.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Id);
        }

        /// <summary>
        /// The static object.Equals handles nulls first: two nulls are equal, one null is not, and
        /// otherwise it calls the overridden Equals above.
        /// </summary>
        public static bool operator ==(CloudLabelItem left, CloudLabelItem right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(CloudLabelItem left, CloudLabelItem right)
        {
            return !Equals(left, right);
        }
    }

    [DataContract]
    public class CloudMaterialResponse
    {
        [DataMember(Name = "status")]
        public int Status { get; set; }
        [DataMember(Name = "data")]
        public CloudServerMaterialData Data { get; set; }

    }
    [DataContract]
    public class CloudServerMaterialData
    {
        [DataMember(Name = "total")]
        public int Total { get; set; }
        [DataMember(Name = "_cache_key")]
        public string Cache_key { get; set; }
        [DataMember(Name = "list")]
        public CloudItem[] List { get; set; }

    }
    /// <summary>
    /// Holds the same item type as CloudServerMaterialData, but the count is read from total_page
    /// and the items from items instead of total and list.
    /// </summary>
    [DataContract]
    public class LukaServerMaterialData
    {
        [DataMember(Name = "total_page")]
        public int TotalPage { get; set; }
        [DataMember(Name = "items")]
        public CloudItem[] Items { get; set; }

    }

    /// <summary>
    /// Property names equal the JSON language codes; a code the reply leaves out stays null.
    /// </summary>
    [DataContract]
    public class languageData
    {
        [DataMember(Name = "en")]
        public string en { get; set; }
        [DataMember(Name = "zh")]
        public string zh { get; set; }
        [DataMember(Name = "tw")]
        public string tw { get; set; }
        [DataMember(Name = "pt")]
        public string pt { get; set; }
        [DataMember(Name = "es")]
        public string es { get; set; }
        [DataMember(Name = "it")]
        public string it { get; set; }
        [DataMember(Name = "fr")]
        public string fr { get; set; }
        [DataMember(Name = "ja")]
        public string ja { get; set; }
        [DataMember(Name = "nl")]
        public string nl { get; set; }
        [DataMember(Name = "de")]
        public string de { get; set; }
        [DataMember(Name = "el")]
        public string el { get; set; }
        [DataMember(Name = "cs")]
        public string cs { get; set; }
        [DataMember(Name = "pl")]
        public string pl { get; set; }
        [DataMember(Name = "hu")]
        public string hu { get; set; }
        [DataMember(Name = "tr")]
        public string tr { get; set; }
        [DataMember(Name = "fi")]
        public string fi { get; set; }
        [DataMember(Name = "da")]
        public string da { get; set; }
        [DataMember(Name = "no")]
        public string no { get; set; }
        [DataMember(Name = "sv")]
        public string sv { get; set; }
        [DataMember(Name = "sl")]
        public string sl { get; set; }

    }

    [DataContract]
    public class CloudAdditional
    {
        /// <summary>
        /// Duration is a long read as sent; its unit comes from the server reply and nothing here
        /// converts it.
        /// </summary>
        [DataMember(Name = "duration")]
        public long Duration { get; set; }
        [DataMember(Name = "audio_url")]
        public string Audio_url { get; set; }
        [DataMember(Name = "Audio_cover_url")]
        public string Audio_cover_url { get; set; }
        [DataMember(Name = "Audio_cover_thumb_url")]
        public string Audio_cover_thumb_url { get; set; }
    }

    [DataContract]
    public class CloudItem : IEquatable<CloudItem>
    {
        [DataMember(Name = "uniqid")]
        public string Uniqid { get; set; }
        [DataMember(Name = "resource_id")]
        public string Resource_id { get; set; }
        [DataMember(Name = "type")]
        public string Type { get; set; }
        [DataMember(Name = "filename")]
        public string Filename { get; set; }
        [DataMember(Name = "size")]
        public long Size { get; set; }
        [DataMember(Name = "title")]
        public string Title { get; set; }
        [DataMember(Name = "cover_url")]
        public string Cover_url { get; set; }
        [DataMember(Name = "additional")]
        public CloudAdditional Additional { get; set; }

        /// <summary>
        /// Starts as an empty list when the object is built with new, so code adding tags to a
        /// fresh item does not meet null.
        /// </summary>
        [DataMember(Name = "tags")]
        public List<int> Tags { get; set; } = new List<int>();


        /// <summary>
        /// Items are equal when Resource_id matches ignoring case, e.g. "AB12" and "ab12"; Uniqid,
        /// Title and the other fields play no part. Two items whose Resource_id is null also
        /// compare equal.
        /// </summary>
        public bool Equals(CloudItem other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;
            return string.Equals(Resource_id, other.Resource_id, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((CloudItem)obj);
        }

        public override int GetHashCode()
        {
            // A null Resource_id hashes to 0; otherwise the case-insensitive comparer gives "AB12"
            // and "ab12" the same hash, as Equals requires.
            return (Resource_id == null) ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Resource_id);
        }

        /// <summary>
        /// As with labels, null on both sides is equal and null on one side is not.
        /// </summary>
        public static bool operator ==(CloudItem left, CloudItem right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(CloudItem left, CloudItem right)
        {
            return !Equals(left, right);
        }
    }


    [DataContract]
    public class ConfigPara
    {
        [DataMember(Name = "type")]
        public int Type { get; set; }
    }

    /// <summary>
    /// Carries no DataContract attributes, so it is a plain holder pairing a total count with a
    /// list of items.
    /// </summary>
    public class CloudData
    {
        public int TotalCount { get; set; }
        public List<CloudItem> CloudItems { get; set; }
    }
}
