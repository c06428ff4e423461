/*
 * Data-contract types for the music label list response: a status code and an array of labels with
 * id, title and language.
 */
using ReactiveUI;
using Reactive.Bindings;
using System;
using System.Runtime.Serialization;
using Zenvitor.VideoEditor.Infrastructure;

namespace Zenvitor.VideoEditor.Model
{
    [DataContract]
    public class MusicLabelResponse
    {
        [DataMember(Name = "status")]
        public int Status { get; set; }

        [DataMember(Name = "data")]
        public MusicLabelItem[] Data { get; set; }

    }
   
    [DataContract]
    public class MusicLabelItem : IEquatable<MusicLabelItem>
    {
        public bool Equals(MusicLabelItem other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Compares the ids as strings ignoring case. For integers this means equal ids, so
            // title and language play no part.
            return string.Equals(Id.ToString(), other.Id.ToString(), StringComparison.OrdinalIgnoreCase);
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
            // The exact runtime types must match, so a derived instance is never equal to a base
            // one.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((MusicLabelItem) obj);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Id);
        }

        /// <summary>
        /// Both operators go through object.Equals: two nulls are equal, and null against an
        /// instance is not.
        /// </summary>
        public static bool operator ==(MusicLabelItem left, MusicLabelItem right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=(MusicLabelItem left, MusicLabelItem right)
        {
            return !object.Equals(left, right);
        }

        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "language")]
        public languageData Language { get; set; }
    }
}
