/*
 * Property bags with no logic: TokenInfo holds access credentials, expiry, storage location and
 * endpoint fields, and refers to a PathInfo of path strings by media kind and a CallbackInfo of
 * callback settings.
 */
namespace Zenvitor.VideoEditor.Model
{
    internal class TokenInfo
    {
        public string access_id { get; set; }
        public string access_secret { get; set; }
        public string security_token { get; set; }
        public int expires_in { get; set; }
        public string cdn_domain { get; set; }
        public string bucket { get; set; }
        public string endpoint { get; set; }
        public string region_id { get; set; }
        /// <summary>
        /// No initializer is given, so path stays null unless it is assigned.
        /// </summary>
        public PathInfo path { get; set; }
        /// <summary>
        /// No initializer is given, so callback stays null unless it is assigned.
        /// </summary>
        public CallbackInfo callback { get; set; }
    }

    internal class PathInfo
    {
        public string resources { get; set; }
        public string images { get; set; }
        public string videos { get; set; }
        public string audios { get; set; }
    }

    internal class CallbackInfo
    {
        public string callbackUrl { get; set; }
        public string callbackBody { get; set; }
        public string callbackBodyType { get; set; }
    }
}
