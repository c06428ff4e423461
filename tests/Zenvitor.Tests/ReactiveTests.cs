using System.Collections.Generic;
using System;
using System.Linq;
using ReactiveUI;
using Xunit;
using Zenvitor.VideoEditor.Model;

namespace Zenvitor.Tests
{
    // The app's [Reactive] and [ObservableAsProperty] properties are woven at build time by stubs/ReactiveUI.Fody.
    public class ReactiveTests
    {
        [Fact]
        public void Reactive_property_change_is_seen_once_and_not_for_an_equal_value()
        {
            var import = new FileImport();
            var seen = new List<double>();
            var changed = new List<string>();
            import.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            import.WhenAnyValue(x => x.Progress).Subscribe(seen.Add);

            import.Progress = 30;
            import.Progress = 30;
            import.Progress = 60;

            Assert.Equal(new[] { 0d, 30, 60 }, seen);
            Assert.Equal(new[] { "Progress", "Progress" }, changed);
        }

        [Fact]
        public void ObservableAsProperty_follows_its_observable()
        {
            var export = FileExport.Instance;
            export.PublishFailedReason = "quota used up";

            export.Step = StepType.PublishFailed;
            Assert.Equal("quota used up", export.Text);

            export.Step = StepType.Export;
            Assert.Equal(string.Empty, export.Text);
        }
    }
}
