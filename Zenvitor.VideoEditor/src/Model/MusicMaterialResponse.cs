/*
 * Data-contract types for the paged music catalogue response. The data block carries a total, a
 * cache key and a list of MusicItem. Each MusicItem carries file metadata plus MusicAdditional,
 * whose duration DescriptionMusic reads as seconds for its tooltip. MusicItem identity rests only
 * on Resource_id, so hash-based collections and LINQ Distinct treat items with the same id as one
 * item.
 */
using Newtonsoft.Json;
using ReactiveUI;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Zenvitor.VideoEditor.Infrastructure;

namespace Zenvitor.VideoEditor.Model
{
    [DataContract]
    public class MusicMaterialResponse
    {
        [DataMember(Name = "status")]
        public int Status { get; set; }

        [DataMember(Name = "data")]
        public MusicServerMaterialData Data { get; set; }
    }

    [DataContract]
    public class MusicServerMaterialData
    {
        [DataMember(Name = "total")]
        public int Total { get; set; }

        [DataMember(Name = "_cache_key")]
        public string Cache_key { get; set; }
        /// <summary>
        /// A page of items from the catalogue response.
        /// </summary>
        [DataMember(Name = "list")]
        public MusicItem[] List { get; set; }

    }

    [DataContract]
    public class MusicAdditional
    {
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
    public class MusicItem : IEquatable<MusicItem>
    {
        public bool Equals(MusicItem other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Case-insensitive id comparison: "AB1" equals "ab1", and two items with null ids are
            // equal.
            return string.Equals(Resource_id, other.Resource_id, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The exact runtime types must match, so a subclass instance never equals a MusicItem.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((MusicItem) obj);
        }

        public override int GetHashCode()
        {
            // Uses the same case-insensitive comparer as Equals, so ids differing only in case
            // hash alike. A null id gives 0.
            return Resource_id != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Resource_id) : 0;
        }

        /// <summary>
        /// Both operators go through object.Equals: two nulls are equal, and null against an
        /// instance is not.
        /// </summary>
        public static bool operator ==(MusicItem left, MusicItem right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=(MusicItem left, MusicItem right)
        {
            return !object.Equals(left, right);
        }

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

        /// <summary>
        /// Starts as an empty list when the object is constructed normally.
        /// </summary>
        [DataMember(Name = "tags")]
        public List<int> Tags { get; set; } = new List<int>();

        [DataMember(Name = "additional")]
        public MusicAdditional Additional { get; set; }
    }
}
