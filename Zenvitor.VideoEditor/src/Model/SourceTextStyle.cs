/*
 * Loads every TextStyle listed in Data\Text\Style\data.json into Items once, at construction; a
 * missing file makes construction throw.
 */
using System.Collections.Generic;
using System.IO;
using Zenvitor.VideoEditor.Helper;

namespace Zenvitor.VideoEditor.Model
{
    internal class SourceTextStyle : SoureBase<TextStyle>
    {
        private readonly string root = Path.Combine(App.ResourceDir, @"Data\Text\Style");
        public SourceTextStyle()
        {
            Items.AddRangeOnScheduler(JsonExtension.JsonFromString<List<TextStyle>>(File.ReadAllText(root + @"\data.json")));
        }
    }
}
