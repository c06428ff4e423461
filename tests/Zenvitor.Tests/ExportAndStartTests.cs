/*
 * Covers three startup and export paths. MediaEditor declares the rendered timeline as a custom
 * input and fills the task's input fields. SingleInstanceChannel passes a second launch's command
 * line to the first instance through a named channel. ProjectFile writes the crash cache and
 * filters the recent-project list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ServiceStack;
using Xunit;
using Zenvitor.Media.FFMpeg;
using Zenvitor.Media.FFMpeg.Edit;
using MediaType = Zenvitor.Media.MediaInfoLib.MediaType;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model;

namespace Zenvitor.Tests
{
    // ExportSettings.ExportCore: new MediaEditor(VideoAudio or Audio, task), Init_Source, then GetCmdargv.
    public class MediaEditorTests
    {
        [Fact]
        public void Video_export_declares_the_rendered_video_and_float_audio_input()
        {
            // The task has no input file: the editor's Init_Source supplies the input description
            // from the output settings.
            var task = new ConvertTask { out_file = "a.mp4", out_vcname = "libx264", out_acname = "aac", out_reso_w = 1280, out_reso_h = 720, out_framerate = 30 };
            var editor = new MediaEditor(MediaType.VideoAudio, task);

            // Init_Source(false) returns 0 and fills the task with one video stream and one audio
            // stream. The audio is float PCM (pcm_f32le) and the input width is copied from the
            // 1280 output width.
            Assert.Equal(0, editor.Init_Source(false));
            Assert.Equal(1, task.VideoCount);
            Assert.Equal(1, task.AudioCount);
            Assert.Equal("pcm_f32le", task.in_acname);
            Assert.Equal(1280, task.in_reso_w);
            var args = task.GetCmdargv();
            // The input is named custom rather than a file path, because frames and samples come
            // from the editor.
            Assert.Equal("-i|custom", args[1]);
            Assert.Contains("libx264", args);
        }
    }

    // EntryPoint.Main: SingleInstanceApp<App>.InitializeAsFirstInstance; a second start hands its command line on.
    public class SingleInstanceTests
    {
        [Fact]
        public void Second_instance_hands_its_command_line_to_the_first()
        {
            // A fresh GUID-based name keeps test runs from meeting each other's channel or an
            // installed copy.
            var name = "zv-test-" + Guid.NewGuid().ToString("N");
            // Disposing the channel at the end of the block releases the name, so the
            // first-instance claim does not outlive the test.
            using (var first = new SingleInstanceChannel(name))
            {
                Assert.True(first.IsFirstInstance);
                string[] received = null;
                var got = new ManualResetEventSlim();
                // received is assigned before got.Set(), so once Wait succeeds the test can read
                // it.
                first.Listen(args => { received = args; got.Set(); });

                // Send returns true once the message is handed to the listening instance. The path
                // contains a space and must arrive as one element.
                Assert.True(SingleInstanceChannel.Send(name, new[] { "editor.exe", @"C:\p\a b.ve" }));
                Assert.True(got.Wait(10000));
                Assert.Equal(new[] { "editor.exe", @"C:\p\a b.ve" }, received);
            }
        }
    }

    // WindowMainViewModel saves projects and the crash cache through ProjectFile; Startup reads the cache back.
    public class ProjectFileTests
    {
        [Fact]
        public void Crash_cache_is_read_back_as_Startup_reads_it()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                // The cache pairs the project path with its serialized contents. It is read back
                // with ServiceStack's FromJson as a Tuple<string, string>, which is the shape
                // Startup expects.
                ProjectFile.WriteCrashCache(path, @"C:\p\a.ve", "{\"Items\":{\"$values\":[1]}}");
                var files = File.ReadAllText(path).FromJson<Tuple<string, string>>();
                Assert.Equal(@"C:\p\a.ve", files.Item1);
                Assert.Equal("{\"Items\":{\"$values\":[1]}}", files.Item2);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Recent_projects_are_newest_first_existing_and_distinct()
        {
            var a = Path.GetTempFileName();
            var b = Path.GetTempFileName();
            try
            {
                // missing.ve does not exist and is dropped, and the repeated a is kept once. The
                // expected result is a then b.
                var recent = ProjectFile.RecentFirst(new List<string> { a, "missing.ve", b, a });
                Assert.Equal(new[] { a, b }, recent);
            }
            finally
            {
                File.Delete(a);
                File.Delete(b);
            }
        }
    }
}
