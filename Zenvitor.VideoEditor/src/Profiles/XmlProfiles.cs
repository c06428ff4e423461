/*
 * Loads the export profile list from XML with XmlSerializer, mapping elements and attributes onto
 * plain classes. Instance reads Profiles\Profiles.xml under the application base directory once,
 * on first use, and a missing or invalid file throws there. Load accepts any path or stream.
 * Profile defines equality by name and extension, so a saved profile matches its entry in the
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Zenvitor.VideoEditor.Profiles
{
    /// <summary>
    /// The export formats, codecs and channel layouts, read from Profiles\Profiles.xml beside the
    /// program.
    /// </summary>
    [XmlRoot("Profiles")]
    public class XmlProfiles
    {
        /// <summary>
        /// Lazy's default mode runs the load once, thread-safely, and caches an exception from a
        /// failed load, rethrowing it on every later access.
        /// </summary>
        private static readonly Lazy<XmlProfiles> LazyInstance = new Lazy<XmlProfiles>(() =>
            Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles", "Profiles.xml")));

        public static XmlProfiles Instance => LazyInstance.Value;

        /// <summary>
        /// The arrays start empty, so a document without that element leaves them empty rather than
        /// null.
        /// </summary>
        [XmlArray("VideoCodecs"), XmlArrayItem("Codec")]
        public CodecInfo[] VideoCodecs { get; set; } = new CodecInfo[0];

        [XmlArray("AudioCodecs"), XmlArrayItem("Codec")]
        public CodecInfo[] AudioCodecs { get; set; } = new CodecInfo[0];

        [XmlArray("Channels"), XmlArrayItem("Channel")]
        public ChannelInfo[] Channels { get; set; } = new ChannelInfo[0];

        /// <summary>
        /// No wrapper element: each Profile element directly under the root becomes one entry.
        /// </summary>
        [XmlElement("Profile")]
        public List<Profile> Profiles { get; set; } = new List<Profile>();

        public static XmlProfiles Load(string path)
        {
            // The stream is closed after deserializing, even when deserializing throws.
            using (var stream = File.OpenRead(path))
            {
                return Load(stream);
            }
        }

        public static XmlProfiles Load(Stream stream)
        {
            return (XmlProfiles)new XmlSerializer(typeof(XmlProfiles)).Deserialize(stream);
        }
    }

    /// <summary>
    /// An export format. Two profiles are the same format when name and extension match, so a
    /// profile saved in the settings finds its entry in the XML list again.
    /// </summary>
    public class Profile
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Extension { get; set; }

        [XmlAttribute]
        public FormatType Type { get; set; }

        public PresetInfo Preset { get; set; }

        [XmlElement("Video")]
        public List<VideoProfile> Videos { get; set; }

        [XmlElement("Audio")]
        public List<AudioProfile> Audios { get; set; }

        public override bool Equals(object obj)
        {
            // Name and extension are compared ignoring case, so "MP4"/".mp4" equals "mp4"/".MP4".
            return obj is Profile other
                && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Extension, other.Extension, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Hashes only the name, ignoring case, which stays consistent with Equals because
            // equal profiles always share a name.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? "");
        }

        public static bool operator ==(Profile left, Profile right)
        {
            // object.Equals returns true for two nulls and false when only one side is null before
            // it calls the override, and it avoids calling == again.
            return Equals(left, right);
        }

        public static bool operator !=(Profile left, Profile right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            // List controls show the profile by its Name.
            return Name;
        }
    }

    /// <summary>
    /// The settings a format starts with when Default is set.
    /// </summary>
    public class PresetInfo
    {
        /// <summary>
        /// A missing attribute leaves Default false.
        /// </summary>
        [XmlAttribute]
        public bool Default { get; set; }

        public VideoProfile Video { get; set; }

        public AudioProfile Audio { get; set; }
    }

    public class VideoProfile
    {
        /// <summary>
        /// Codec, rate and channel values stay strings as written in the XML; nothing here parses
        /// them.
        /// </summary>
        [XmlAttribute]
        public string Codec { get; set; }

        [XmlAttribute]
        public string FrameRate { get; set; }

        [XmlAttribute]
        public string BitRate { get; set; }
    }

    public class AudioProfile
    {
        [XmlAttribute]
        public string Codec { get; set; }

        [XmlAttribute]
        public string SampleRate { get; set; }

        [XmlAttribute]
        public string BitRate { get; set; }

        [XmlAttribute]
        public string Channels { get; set; }
    }

    /// <summary>
    /// A codec as shown (Name) and as passed to ffmpeg (Value).
    /// </summary>
    public class CodecInfo
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        [XmlAttribute]
        public FormatType Type { get; set; }
    }

    public class ChannelInfo
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }
}
