/*
 * Data holder for a login reply: a URL, slug and status, two numeric ids, an openid and an access
 * token.
 */
namespace Zenvitor.VideoEditor.Model.ThirdPartUpload
{
    public class LoginResponse
    {
        public string url { get; set; }
        public string slug { get; set; }
        public string status { get; set; }
        public int id { get; set; }
        public int user_id { get; set; }
        public string openid { get; set; }
        public string access_token { get; set; }
    }
}
