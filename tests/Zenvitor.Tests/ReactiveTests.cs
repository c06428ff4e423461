using Xunit;
using Zenvitor.VideoEditor.Model;

namespace Zenvitor.Tests
{
    // The app's [Reactive] and [ObservableAsProperty] properties are woven at build time by stubs/ReactiveUI.Fody.
    public class ReactiveTests
    {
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
