/*
 * Data contracts for paged downloadable-content listings. DataMember names map the snake_case JSON
 * keys, such as total_count or uploaded_time, onto properties. DlcItem nests uploader, size and
 * duration meta, and small, medium and large thumbnail strings. Equality between items depends
 * only on their ID.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Zenvitor.VideoEditor.Model
{
    [DataContract]
    public class DlcServerPagesData
    {
        [DataMember(Name = "total_count")]
        public int TotalCount { get; set; }

        [DataMember(Name = "perpage_count")]
        public int PerpageCount { get; set; }

        [DataMember(Name = "current_page")]
        public int CurrentPage { get; set; }
    }

    [DataContract]
    public class DlcUploader
    {
        [DataMember(Name = "id")]
        public long ID { get; set; }

        [DataMember(Name = "nickname")]
        public string Nickname { get; set; }
    }

    [DataContract]
    public class DlcMeta
    {
        [DataMember(Name = "size")]
        public long Size { get; set; }

        [DataMember(Name = "duration")]
        public long Duration { get; set; }

        [DataMember(Name = "width")]
        public int Width { get; set; }

        [DataMember(Name = "height")]
        public int Height { get; set; }
    }

    [DataContract]
    public class DlcThumbnails
    {
        [DataMember(Name = "small")]
        public string Small { get; set; }

        [DataMember(Name = "medium")]
        public string Medium { get; set; }

        [DataMember(Name = "large")]
        public string Large { get; set; }
    }

    [DataContract]
    public class DlcItem : IEquatable<DlcItem>
    {
        [DataMember(Name = "id")]
        public string ID { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "file")]
        public string File { get; set; }

        [DataMember(Name = "uploaded_time")]
        public DateTimeOffset UploadedTime { get; set; }

        [DataMember(Name = "uploaded_user")]
        public DlcUploader UploadedUser { get; set; }

        [DataMember(Name = "meta")]
        public DlcMeta Meta { get; set; }

        [DataMember(Name = "thumbnails")]
        public DlcThumbnails Thumbnails { get; set; }

        /// <summary>
        /// IDs compare case-insensitively, so "Ab1" equals "aB1"; two items whose IDs are both null
        /// are equal.
        /// </summary>
        public bool Equals(DlcItem other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return string.Equals(ID, other.ID, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // The exact runtime type must match, so a DlcItem never equals an instance of a
            // subclass.
            if (obj.GetType() != GetType())
                return false;

            return Equals((DlcItem)obj);
        }

        public override int GetHashCode()
        {
            // Uses the same case-insensitive comparer as Equals, so equal items hash alike; a null
            // ID hashes to 0.
            if (ID is null)
                return 0;

            return StringComparer.OrdinalIgnoreCase.GetHashCode(ID);
        }

        public static bool operator ==(DlcItem left, DlcItem right)
        {
            // Resolves to the static object.Equals, which handles null on either side and then
            // calls the virtual Equals(object).
            return Equals(left, right);
        }

        public static bool operator !=(DlcItem left, DlcItem right)
        {
            return !Equals(left, right);
        }
    }
}
