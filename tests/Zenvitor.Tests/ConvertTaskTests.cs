/*
 * Tests how ConvertTask.GetCmdargv turns a task's fields into an ffmpeg argument list. A shared
 * task template is built, one case's fields are changed, and then the list is read. Option values
 * are found by position: the element after an option is its value, except where an option and its
 * value share one element joined by '|'. The cases cover a normal mp4 export, audio-only output,
 * input without audio, quality modes, bitrate mode and a watermark filter.
 */
using System.Collections.Generic;
using Xunit;
using Zenvitor.Media.FFMpeg;

namespace Zenvitor.Tests
{
    // The export builds its ffmpeg argument list with ConvertTask.GetCmdargv (ExportSettings.ExportCore).
    public class ConvertTaskTests
    {
        /// <summary>
        /// Template task with one video and one audio stream, 1280x720 input, libx264/aac, 30 fps,
        /// 2.5 Mbit/s video, 192 kbit/s audio and 48 kHz; the output path can be changed per case.
        /// </summary>
        private static ConvertTask VideoTask(string outFile = @"C:\out\a.mp4")
        {
            return new ConvertTask(@"C:\in\a.mov")
            {
                out_file = outFile,
                VideoCount = 1,
                AudioCount = 1,
                in_reso_w = 1280,
                in_reso_h = 720,
                out_vcname = "libx264",
                out_acname = "aac",
                out_framerate = 30,
                out_vbitrate = 2500000,
                out_abitrate = 192000,
                out_samplerate = 48000,
            };
        }

        /// <summary>
        /// Reads the value that follows the first occurrence of an option in the argument list.
        /// </summary>
        private static string After(List<string> args, string option) => args[args.IndexOf(option) + 1];

        [Fact]
        public void Export_to_mp4_builds_input_codecs_size_rates_and_output()
        {
            var task = VideoTask();
            // Both sides are odd on purpose. GetCmdargv writes the adjusted size back into the
            // task, so the even 1920x1080 is checked on the task after the call.
            task.out_reso_w = 1921;
            task.out_reso_h = 1081;
            var args = task.GetCmdargv();

            Assert.Equal("ffmpeg.exe", args[0]);
            Assert.Equal(@"-i|C:\in\a.mov", args[1]);
            Assert.Equal("libx264", After(args, "-vcodec"));
            // With highquality off and qscale left at its default, libx264 gets -crf 24 instead of
            // a video bitrate.
            Assert.Equal("24", After(args, "-crf"));
            Assert.Equal("yuv420p", After(args, "-pix_fmt"));
            Assert.Equal("30", After(args, "-r"));
            // In crf mode the 2500000 video bitrate is not written.
            Assert.DoesNotContain("-b:v", args);
            Assert.Equal("aac", After(args, "-acodec"));
            Assert.Equal("-2", After(args, "-strict"));
            Assert.Equal("192000", After(args, "-b:a"));
            Assert.Equal("48000", After(args, "-ar"));
            Assert.Equal("stereo", After(args, "-channel_layout"));
            // The output path is the last element, joined with the overwrite flag -y by '|'.
            Assert.Equal(@"C:\out\a.mp4|-y", args[args.Count - 1]);
            // odd sizes are made even for yuv420p; libx264 keeps sizes above 1080p
            Assert.Equal(1920, task.out_reso_w);
            Assert.Equal(1080, task.out_reso_h);
        }

        [Fact]
        public void Audio_only_output_drops_video_and_defaults_audio_rates()
        {
            // An .m4r output with no video is expected to get -vn and -f mp4.
            var task = VideoTask(@"C:\out\a.m4r");
            task.VideoCount = 0;
            // Zero audio rates fall back to 128000 bit/s and 44100 Hz in the argument list.
            task.out_abitrate = 0;
            task.out_samplerate = 0;
            var args = task.GetCmdargv();

            Assert.Contains("-vn", args);
            Assert.DoesNotContain("-vcodec", args);
            Assert.Equal("mp4", After(args, "-f"));
            Assert.Equal("128000", After(args, "-b:a"));
            Assert.Equal("44100", After(args, "-ar"));
        }

        [Fact]
        public void Input_without_audio_writes_an()
        {
            var task = VideoTask();
            // With no audio stream in the input, -an is written and no audio codec is chosen.
            task.AudioCount = 0;
            var args = task.GetCmdargv();

            Assert.Contains("-an", args);
            Assert.DoesNotContain("-acodec", args);
        }

        [Fact]
        public void High_quality_sets_crf_18_and_other_codecs_qscale()
        {
            var task = VideoTask();
            // highquality lowers the libx264 crf from 24 to 18.
            task.highquality = true;
            Assert.Equal("18", After(task.GetCmdargv(), "-crf"));

            var mpeg4 = VideoTask(@"C:\out\a.avi");
            // divx5 is written as codec mpeg4 with tag DX50. Because it is not libx264, quality is
            // set with -qscale 3 rather than -crf.
            mpeg4.out_vcname = "divx5";
            var args = mpeg4.GetCmdargv();
            Assert.Equal("mpeg4", After(args, "-vcodec"));
            Assert.Equal("DX50", After(args, "-vtag"));
            Assert.Equal("3", After(args, "-qscale"));
        }

        [Fact]
        public void Bitrate_mode_writes_video_bitrate_and_watermark_filter()
        {
            var task = VideoTask();
            task.out_vcname = "mpeg4";
            // A qscale of -1 makes a non-libx264 codec use bitrate mode: -b:v takes out_vbitrate
            // and -qscale is left out.
            task.qscale = -1;
            task.warter_img_path = @"C:\w.png";
            var args = task.GetCmdargv();

            Assert.Equal("2500000", After(args, "-b:v"));
            Assert.DoesNotContain("-qscale", args);
            // The watermark path is escaped for the filter graph, with a backslash before the
            // colon and the backslash doubled. The image is loaded by movie as the [logo] input of
            // a -vf filter.
            Assert.Contains(args, a => a.StartsWith("-vf| movie='C\\:\\\\w.png' [logo]"));
        }
    }
}
