/*
 * Response shapes for the fragment upload flow, each built on an integer result code: starting
 * returns a token and endpoint, each fragment returns checksum and size, a resume query reports
 * existing fragments, and publishing returns video details.
 */
using System.Collections.Generic;

namespace Zenvitor.VideoEditor.Model.ThirdPartUpload
{
    public abstract class Response
    {
        public int result { get; set; }
    }

     /// <summary>
     /// Concrete Response with only the result code, for replies that carry no other fields.
     /// </summary>
     public class ResponseEx : Response
    { }

    public class StartUploadResponse : Response
    {
        public string upload_token { get; set; }
        public string endpoint { get; set; }
    }

    public class FragmentUploadResponse : Response
    {
        public string checksum { get; set; }
        public string size { get; set; }
    }

    public class ResumeResponse : Response
    {
        public bool existed { get; set; }
        public int fragment_index { get; set; }
        public List<int> fragment_list { get; set; }
    }

    public class PublishResponse : Response
    {
        public int result { get; set; }
        public VideoInfo video_info { get; set; }
    }

    public class VideoInfo
    {
        public string photo_id { get; set; }
        public string caption { get; set; }
        public string cover { get; set; }
        public string play_url { get; set; }
        public long create_time { get; set; }
        public int like_count { get; set; }
        public string comment_count { get; set; }
        public int view_count { get; set; }
        public bool pending { get; set; }
    }
}
