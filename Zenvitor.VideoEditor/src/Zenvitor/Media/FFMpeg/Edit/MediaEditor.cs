/*
 * Prepares a ConvertTask for output to video, audio or both, and writes .avs scripts that ffmpeg
 * then reads as input. The constructor stores the media type and the task. Init_Source then turns
 * the task's input side into a copy of its output settings under the input name "custom". SaveAvs
 * and ReverseMedia both go through WriteScript, which writes the script text into a fixed folder
 * under the temp directory and returns its full path, or null on failure. ReverseMedia builds a
 * reversal script over a time range and hands a pipe-delimited ffmpeg command line to
 * MediaLib.FFMpegCommand.
 */
using System;
using System.Text;
using Zenvitor.Media.MediaInfoLib;
using Zenvitor.Media.FFMpeg;
namespace Zenvitor.Media.FFMpeg.Edit
{
    public class MediaEditor
    {
        private long _duration = 0;
        
        /// <summary>
        /// If the type has neither the Audio nor the Video flag, or task is null, the error is
        /// logged and the constructor returns early, leaving the later properties unset.
        /// </summary>
        public MediaEditor(MediaType out_media_type,ConvertTask task)
        {
            if ((out_media_type & MediaType.Audio) == 0 &&
                (out_media_type & MediaType.Video) == 0)
            {
                Infrastructure.Utility.Log.E("out_media_type=" + out_media_type.ToString());
                return;
            }
            this.Out_Media_type = out_media_type;
            if (task == null)
            {
                Infrastructure.Utility.Log.E("task == null");
                return;
            }
            this.Out_Convert_task = task;
            this.Update_OutMediaInfo(true);
        }

        /// <summary>
        /// Returns 0 on success and -1 if any step throws, for example when the constructor left
        /// Out_Convert_task null.
        /// </summary>
        public int Init_Source(bool bplay)
        {
            try
            {
                this.Update_OutMediaInfo(bplay);
                // The input is described by settings copied from the output rather than read from
                // a file.
                this.Out_Convert_task.in_file = "custom";
                if (((this.Out_Media_type & MediaType.Video) != 0))
                {
                    // Each enabled kind of stream counts as exactly one input stream; a disabled
                    // kind gets a count of 0.
                    this.Out_Convert_task.VideoCount = 1;
                    this.Out_Convert_task.in_reso_h = this.Out_Convert_task.out_reso_h;
                    this.Out_Convert_task.in_reso_w = this.Out_Convert_task.out_reso_w;
                    this.Out_Convert_task.in_framerate = this.Out_Convert_task.out_framerate;
                }
                else
                {
                    this.Out_Convert_task.VideoCount = 0;
                }
                if (((this.Out_Media_type & MediaType.Audio) != 0))
                {
                    this.Out_Convert_task.AudioCount = 1;
                    // Audio input is declared as 32-bit float little-endian PCM at the output's
                    // sample rate and channel layout.
                    this.Out_Convert_task.in_acname = "pcm_f32le";
                    this.Out_Convert_task.in_samplerate = this.Out_Convert_task.out_samplerate;
                    this.Out_Convert_task.in_channel_layout = this.Out_Convert_task.out_channel_layout;
                }
                else
                {
                    this.Out_Convert_task.AudioCount = 0;
                }
            }
            catch (Exception exp)
            {
                Infrastructure.Utility.Log.E("Init_Source error:" + exp.Message);
                return -1;
            }
            return 0;
        }

        private int Update_OutMediaInfo(bool bplay)
        {
            return 0;

        }
        public ConvertTask Out_Convert_task { get; set; }
        public MediaType Out_Media_type { get; set; }

        public long Duration
        {
            get
            {
                return _duration;
            }
            internal set
            {
            }
        }
        public string Out_Media_Path;

        public static int SaveAvs(string avs_path, ConvertTask out_convert_task, string script = "")
        {
            // A null path from WriteScript means the write failed; on success the task's input
            // becomes the script file, replacing any earlier input.
            string script_path = WriteScript(avs_path, script);
            if (script_path != null)
            {
                out_convert_task.in_file = script_path;
                return 0;
            }
            else
                return -1;
        }
        public static string WriteScript(string avs_path, string script)
        {
            // Scripts always go to the same subfolder of the temp directory; avs_path is only a
            // file name joined under it.
            string scriptFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), @"Zenvitor\Video Editor Studio");
            if (!System.IO.Directory.Exists(scriptFolder))
            {
                System.IO.Directory.CreateDirectory(scriptFolder);
            }
            avs_path = scriptFolder + "\\" + avs_path;
            try
            {
                if (System.IO.File.Exists(avs_path))
                {
                    // Clearing attributes such as read-only lets WriteAllText overwrite an
                    // existing script instead of throwing.
                    System.IO.File.SetAttributes(avs_path, System.IO.FileAttributes.Normal);
                }
                System.IO.File.WriteAllText(avs_path, script, Encoding.Default);
            }
            catch (Exception exp)
            {
                Infrastructure.Utility.Log.E("SaveAvs error: " + exp.Message);
                return null;
            }
            return avs_path;

        }

        internal static void ReverseMedia(string inputPath, string outputPath, float beginTime, float endTime)
        {
            // The invariant culture keeps the times in the form 12.5 rather than 12,5 whatever the
            // locale; for the inputs C:\a.mp4, 1.5 and 4, the script reads
            // RevertFFVideoSource("C:\a.mp4", 1.5, 4).
            string avs_script = String.Format(System.Globalization.CultureInfo.InvariantCulture, "RevertFFVideoSource(\"{0}\", {1}, {2})", inputPath, beginTime, endTime);
            // With the fixed name revert.avs, each call overwrites the script from the previous
            // call.
            string avsPath = WriteScript("revert.avs", avs_script);
            if (avsPath != null)
            {
                // Arguments are joined with '|' rather than spaces; the output is H.264 baseline
                // level 3.0 at CRF 28, yuv420p and 30 fps, and -y overwrites an existing
                // outputPath.
                string arg = "ffmpeg.exe|-i|" + avsPath + "|-vcodec|libx264|-preset|superfast|-profile:v|baseline|-level|3.0|-crf|28|-threads|0|-pix_fmt|yuv420p|-r|30|" + outputPath + "|-y";
                // The command is passed as UTF-8 bytes; when WriteScript fails nothing runs, and
                // the caller gets no sign of it.
                VideoEditor.Helper.MediaLib.FFMpegCommand(System.Text.UTF8Encoding.UTF8.GetBytes(arg));
            }
        }
    }
}
