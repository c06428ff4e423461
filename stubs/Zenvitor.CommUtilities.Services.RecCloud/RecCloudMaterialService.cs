// Stand-in for Zenvitor.CommUtilities.Services.RecCloud (the RecCloud server is not available): a signed-out user has no cloud materials.
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenvitor.CommUtilities.Services.RecCloud.Models;

namespace Zenvitor.CommUtilities.Services.RecCloud.Services
{
    public static class RecCloudMaterialService
    {
        public static Task<MaterialData> GetCloudMaterialInfo(string apiToken, int perPage, int page) => Task.FromResult<MaterialData>(null);

        public static Task<string> GetCloudMaterialDownloadUrl(string apiToken, string uniqid) => Task.FromResult<string>(null);
    }
}

namespace Zenvitor.CommUtilities.Services.RecCloud.Models
{
    /// <summary>
    /// One page of the user's cloud materials.
    /// </summary>
    public class MaterialData
    {
        public List<MaterialInfo> Items { get; set; }
        public int total_count { get; set; }
    }

    public class MaterialInfo
    {
        public string uniqid { get; set; }
        public string resource_id { get; set; }
        public string type { get; set; }
        public string filename { get; set; }
        public long size { get; set; }
        public string title { get; set; }
        public string cover_url { get; set; }
        public MaterialAdditional additional { get; set; }
    }

    public class MaterialAdditional
    {
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public long duration { get; set; }
    }
}
