/*
 * Request bodies for fragment upload: one names a single fragment by id, the other gives the
 * fragment total, and both carry the upload token.
 */
namespace Zenvitor.VideoEditor.Model.ThirdPartUpload
{
    public class FragmentUploadRequest
    {
        public int fragment_id { get; set; }
        public string upload_token { get; set; }
    }

    public class FragmentCompleteRequest
    {
        public int fragment_count { get; set; }
        public string upload_token { get; set; }
    }
}
