/*
 * Data contracts that map JSON replies about stored object files onto typed classes, each member
 * bound to a lowercase or snake_case key through its DataMember name. OssResponse nests an array
 * of OssList, each holding OssAllData entries whose Resource carries a Url. OssData and OssConfig
 * describe one bucket object together with the access values, bucket, endpoint and region that go
 * with it.
 */
using System.Runtime.Serialization;

namespace Zenvitor.VideoEditor.Model
{
    [DataContract]
    public class OssResponse
    {
        [DataMember(Name = "status")]
        public int Status { get; set; }
        /// <summary>
        /// Data is an array, so one reply can carry several lists; a link is reached as
        /// Data[i].List[j].Resource.Url.
        /// </summary>
        [DataMember(Name = "data")]
        public OssList[] Data { get; set; }
    }

    [DataContract]
    public class OssList
    {
        [DataMember(Name = "list")]
        public OssAllData[] List { get; set; }
    }

    [DataContract]
    public class OssAllData
    {
        [DataMember(Name = "resource")]
        public OssResourceData Resource { get; set; }
    }

    [DataContract]
    public class OssResourceData
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }
    }


    /// <summary>
    /// Names one object in a bucket, with Config holding the credentials and location needed to
    /// reach it.
    /// </summary>
    [DataContract]
    public class OssData
    {
        [DataMember(Name = "bucket")]
        public string Bucket { get; set; }
        [DataMember(Name = "object")]
        public string Object { get; set; }
        [DataMember(Name = "pipeline_id")]
        public string Pipeline_id { get; set; }
        [DataMember(Name = "config")]
        public OssConfig Config { get; set; }
    }

    [DataContract]
    public class OssConfig
    {
        [DataMember(Name = "access_id")]
        public string Access_id { get; set; }
        [DataMember(Name = "access_secret")]
        public string Access_secret { get; set; }
        [DataMember(Name = "security_token")]
        public string Security_token { get; set; }
        /// <summary>
        /// Expires_in is a plain int taken as sent; no unit conversion happens here.
        /// </summary>
        [DataMember(Name = "expires_in")]
        public int Expires_in { get; set; }
        [DataMember(Name = "cdn_domain")]
        public string Cdn_domain { get; set; }
        [DataMember(Name = "bucket")]
        public string Bucket { get; set; }
        [DataMember(Name = "endpoint")]
        public string Endpoint { get; set; }
        [DataMember(Name = "region_id")]
        public string Region_id { get; set; }
    }
}
