// Stand-in for the product catalogue service of Zenvitor.CommUtilities.Native (its server is not available): products come back with no details.
namespace Zenvitor.CommUtilities.Native
{
    /// <summary>
    /// Names and web addresses of a product in a language. The catalogue cannot be fetched, so
    /// every field is empty.
    /// </summary>
    public static class ProductService
    {
        public static Product GetProductInfo(int productId, string language) => new Product();

        public static Product GetProductInfo(int productId, string language, string appType, string channel, bool useCache) => new Product();

        public static string GetCommProductIdentify(int productId) => "";
    }

    public class Product
    {
        public string Name { get; set; } = "";
        public string HomeUrl { get; set; } = "";
        public string ProductUrl { get; set; } = "";
        public string StoreUrl { get; set; } = "";
        public string SupportUrl { get; set; } = "";
        public string ForumUrl { get; set; } = "";
        public string FAQUrl { get; set; } = "";
        public string VideoGuideUrl { get; set; } = "";
        public string CopyRight { get; set; } = "";
    }
}
