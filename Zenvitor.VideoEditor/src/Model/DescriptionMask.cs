/*
 * Builds the mask catalogue by scanning the ImageMask resource folder for .jpg thumbnails. Each
 * thumbnail is paired with a same-named .png in the detail subfolder. The entry named "none" is
 * moved to the front before the list is pushed into Items.
 */
using System.IO;
using System.Linq;
using System.Reactive.Linq;

namespace Zenvitor.VideoEditor.Model
{
    internal class DescriptionMask : DescriptionBase<string>
    {
        public DescriptionMask()
        {
        }
    }


    internal class SourceMask : SoureBase<DescriptionMask>
    {
        private string root = Path.Combine(App.ResourceDir, "Data\\ImageMask");

        public SourceMask()
        {
            // Only top-level .jpg files are read. For "Heart.jpg", Name becomes "Heart" and Data
            // becomes root\detail\Heart.png. Replace is case-sensitive, so ".JPG" files are not
            // matched by the pattern's name rewrite.
            var items = Directory.EnumerateFiles(root, "*.jpg", SearchOption.TopDirectoryOnly).Select(
                // ReSharper disable once ImplicitlyCapturedClosure
                file =>
                {
                    FileInfo fileInfo = new FileInfo(@file);
                    return new DescriptionMask()
                    {
                        Thumbnail = file,
                        Name = fileInfo.Name.Replace(".jpg", ""),
                        Data = root + "\\detail\\" + fileInfo.Name.Replace(".jpg", ".png"),
                    };
                }).ToList();
            // Lowercasing the name lets "None" or "NONE" match as well.
            var defaultItem = items.FirstOrDefault(p => p.Name.ToLower() == "none");

            items.Remove(defaultItem);
            // Removing and then inserting at index 0 puts the default first and keeps the rest in
            // enumeration order.
            items.Insert(0, defaultItem);
            Items.AddRangeOnScheduler(items);
        }
    }
}
