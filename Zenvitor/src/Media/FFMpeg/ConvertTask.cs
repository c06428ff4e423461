/*
 * Turns a media conversion request into an ffmpeg argument list. A task is first filled with input
 * facts, either by CheckInputMedia, which runs the native analyzer on the file, or by
 * SetInputMedia from an already known MediaInfomation. Output choices are then set through its
 * properties. GetCmdargv emits, in order, the executable name, the input, an optional video
 * filter, video options, audio options and the output path. While it builds, SetCommonParams
 * writes back into the task (qscale, pix_format, out_abitrate, out_samplerate), so a second call
 * sees the adjusted values. Some entries pack an option and its value into one string joined by
 * '|'.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Zenvitor.Infrastructure.Utility;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.Infrastructure.Extension;

namespace Zenvitor.Media.FFMpeg
{
    public class ConvertTask
    {
        private string _in_file;
        private string _out_file;
        private string _in_fname;
        public string in_fname_ffmpeg;
        private string _out_vcname;
        private bool _highquality;
        private double _out_framerate;
        private int _in_reso_w;
        private int _out_reso_w;
        private int _out_reso_h;
        private string _out_acname;
        private long _in_abitrate;


        /// <summary>
        /// DefaultValue attributes only describe defaults for designers and serializers; the
        /// property initializers set the actual starting values. With the default Threads of "0",
        /// the argument list gets -threads 0 for every codec except libvpx.
        /// </summary>
        [DefaultValue("0")]
        public string Threads { get; set; } = "0";
        [DefaultValue("baseline")]
        public string h264_profile { get; set; } = "baseline";
        [DefaultValue("3.0")]
        public string h264_profile_level { get; set; } = "3.0";

        /// <summary>
        /// In bits per second. It is passed as -b:v only when qscale ends up negative. Otherwise
        /// libx264 and libx265 turn it into a crf through GetCrfValue, so the default 800000
        /// becomes 800 kbps and crf 31.
        /// </summary>
        [DefaultValue(800000)]
        public long out_vbitrate { get; set; } = 800000;

        /// <summary>
        /// In bits per second. Values at or below zero are replaced by 128000 when the arguments
        /// are built.
        /// </summary>
        [DefaultValue(128000)]
        public long out_abitrate { get; set; } = 128000;

        private int _out_samplerate = 44100;
        /// <summary>
        /// In Hz. Zero is replaced by 44100 when the arguments are built.
        /// </summary>
        [DefaultValue(44100)]
        public int out_samplerate { get; set; } = 44100;

        /// <summary>
        /// Starts at 6. When highquality is off, -1 is kept as is, which suppresses crf, qmin/qmax
        /// and -qscale and lets -b:v carry the bitrate. Any other value is overwritten with 3. In
        /// high-quality mode it becomes 10 for libtheora and 0.01 for every other encoder.
        /// </summary>
        private double _qscale = 6;
        /// <summary>
        /// Only records the input path; the stream facts stay zero until CheckInputMedia or
        /// SetInputMedia fills them.
        /// </summary>
        public ConvertTask(string media_path)
        {
            _in_file = media_path;
        }
        public ConvertTask()
        {
        }
        public string  in_file{ get => _in_file; set => _in_file = value; }
        public string out_file { get => _out_file; set => _out_file = value; }
        public string in_fname { get => _in_fname; set => _in_fname = value; }
        public string out_vcname { get => _out_vcname; set => _out_vcname = value; }
        /// <summary>
        /// When set, fixed settings per codec replace the qscale-driven ones: crf 18 for libx264
        /// and libx265, a quantizer range of 1 to 6 for libvpx, and qscale 0.01 or 10 elsewhere.
        /// </summary>
        public bool highquality { get => _highquality; set => _highquality = value; }
        public long in_vbitrate { get; set; }
        /// <summary>
        /// Holds the whole analysis result; the separate in_* properties are copies of its fields
        /// made at the same time.
        /// </summary>
        public MediaInfomation MediaInfomation { get; set; }


        [DefaultValue(false)]
        public bool in_vfr { get; set; }
        public double in_framerate { get; set; }
        /// <summary>
        /// Rates above 60 are replaced by 25 rather than capped at 60, so assigning 120 stores 25.
        /// A rate of zero means no -r option is emitted.
        /// </summary>
        public double out_framerate 
        { 
            get => _out_framerate;
            set 
            {
                if (value > 60)
                {
                    _out_framerate = 25;
                }
                else
                {
                    _out_framerate = value;
                }
            } 
        }
        public int in_reso_w { get => _in_reso_w; set => _in_reso_w = value; }
        public int in_reso_h { get; set;}
        public int out_reso_w { 
            get 
            {
                // For any named encoder outside libxvid, mpeg4, libx264 and libvpx, widths over
                // 1920 are clamped to 1920 and the clamp is written back to the field, so "wmv2"
                // with 3840 gives 1920. A stored 0 falls back to the input width, so an unset
                // output width keeps the source size.
                if (_out_reso_w > 1920 && !string.IsNullOrEmpty(_out_vcname)
                    && string.Compare(_out_vcname, "libxvid") != 0
                    && string.Compare(_out_vcname, "mpeg4") != 0
                    && string.Compare(_out_vcname, "libx264") != 0
                    && string.Compare(_out_vcname, "libvpx") != 0)
                {
                    _out_reso_w = 1920;
                }
                if (_out_reso_w == 0)
                {
                    return _in_reso_w;
                }
                return _out_reso_w;
            }
            set 
            {
                // A negative width is logged and ignored, leaving the previous value in place.
                if (value < 0)
                {
                    Log.E("set out_reso_w=" + value);
                    return;
                }
                if (value > 1920 && !string.IsNullOrEmpty(_out_vcname)
                    && string.Compare(_out_vcname, "libxvid") != 0
                    && string.Compare(_out_vcname, "mpeg4") != 0
                    && string.Compare(_out_vcname, "libx264") != 0
                    && string.Compare(_out_vcname, "libvpx") != 0)
                {
                    _out_reso_w = 1920;
                }
                // Odd widths are rounded down to even, so 1279 is stored as 1278.
                _out_reso_w = value % 2 == 0 ? value : value - 1;
            } 
        }

        public int out_reso_h { 
            get 
            {
                // Follows the same rule as the width, with a 1080 limit, and h263 is also exempt
                // here. A stored 0 falls back to in_reso_h.
                if (_out_reso_h > 1080 && !string.IsNullOrEmpty(_out_vcname)
                    && string.Compare(_out_vcname, "libxvid") != 0
                    && string.Compare(_out_vcname, "mpeg4") != 0
                    && string.Compare(_out_vcname, "libx264") != 0
                    && string.Compare(_out_vcname, "libvpx") != 0
                    && string.Compare(_out_vcname, "h263") != 0)
                {
                    _out_reso_h = 1080;
                }
                if (_out_reso_h == 0)
                {
                    return in_reso_h;
                }
                return _out_reso_h;
            }
            set 
            {
                // A negative height is logged and ignored.
                if (value < 0)
                {
                    Log.E("set out_reso_h=" + value);
                    return;
                }
                if (value > 1080 && !string.IsNullOrEmpty(_out_vcname)
                    && string.Compare(_out_vcname, "libxvid") != 0
                    && string.Compare(_out_vcname, "mpeg4") != 0
                    && string.Compare(_out_vcname, "libx264") != 0
                    && string.Compare(_out_vcname, "libvpx") != 0
                    && string.Compare(_out_vcname, "h263") != 0)
                {
                    _out_reso_h = 1080;
                }
                // Odd heights are rounded down to even, so 721 is stored as 720.
                _out_reso_h = value % 2 == 0 ? value : value - 1;
            }
        }
        public string in_acname { get; set; }
        public string out_acname { get => _out_acname; set => _out_acname = value; }
        public long in_abitrate { get => _in_abitrate; set => _in_abitrate = value; }
        public int in_samplerate { get; set; }
        public int in_nb_channels{ get; set; }
        public string in_channel_layout { get; set; }
        public string out_channel_layout { get; set; }
        public string pix_format { get; set; }
        public long duration{ get; set; }
        public RotateFlipType in_rotate_flip { get; set; }
        public string warter_img_path { get; set; }

        /// <summary>
        /// The attribute does not initialize the property, so it starts as an empty Rectangle. Only
        /// Left and Top are read, as the overlay position.
        /// </summary>
        [DefaultValueAttribute(typeof(Rectangle), "0,0,1,1")]
        public Rectangle Water_rect { get; set; }

        /// <summary>
        /// A source counts as a still image when it has exactly one video stream, no audio stream,
        /// and a duration not above 80000 in the unit MediaInfomation.duration uses.
        /// </summary>
        public bool IsImageType
        {
            get
            {
                return VideoCount == 1 && AudioCount == 0 && !(duration > 80000);
            }
        }
        public int VideoCount { get; set; }
        public int AudioCount { get; set; }
        [DefaultValue(6)]
        public double qscale 
        { 
            get => _qscale; 
            set => _qscale = value; 
        }

        /// <summary>
        /// Starts the list with the executable name and lets SetConvertParam append the input and
        /// codec options. A negative result from SetConvertParam yields null rather than a partial
        /// list.
        /// </summary>
        public List<string> GetCmdargv()
        {
            List<string> cmdargv = new List<string>();
            cmdargv.Add("ffmpeg.exe");
            if (SetConvertParam(this, cmdargv) < 0 )
            {
                return null;
            }
            // The output path and -y share one entry joined by '|', so an existing output file is
            // overwritten.
            cmdargv.Add($"{_out_file}|-y");
            return cmdargv;
        }

        /// <summary>
        /// Adds the input and, for sources with video, an optional -vf chain, then the shared codec
        /// options. It reads the instance's _in_file while taking other settings from task;
        /// GetCmdargv passes this, so both refer to the same object.
        /// </summary>
        private int SetConvertParam(ConvertTask task, List<string> cmdargv)
        {
            // The input is packed as a single "-i|path" entry, unlike the separate option and
            // value entries that SetCommonParams adds.
            cmdargv.Add($"-i|{_in_file}");

            if (task.VideoCount != 0)  
            {
                List<string> videoFilter = new List<string>();
                if (!string.IsNullOrEmpty(task.warter_img_path))
                {
                    // Escapes the watermark path for ffmpeg filter syntax. Backslashes are doubled
                    // first and colons escaped after, so the colon escapes are not doubled
                    // themselves: C:\logo.png becomes 'C\:\\logo.png'.
                    string path = task.warter_img_path.Replace("\\", "\\\\");
                    path =  "'"+ path.Replace(@":", @"\:")+"'";
                    // The movie source is labelled [logo] and overlaid on [in] at the rectangle's
                    // left and top coordinates.
                    videoFilter.Add(string.Format(@"movie={0} [logo];[in][logo] overlay={1}:{2}:0 ", path, Water_rect.Left, Water_rect.Top));
                }
                // The palette GIF chain runs only in high-quality mode and when the output area is
                // at most 1280×720 = 921600 pixels, so 1280x720 qualifies but 1920x1080 (2073600)
                // does not. It sets the fps, scales to out_reso_w with height -1 to keep the
                // aspect ratio, then splits the stream so one copy builds a palette and the other
                // is mapped through it.
                if (out_vcname == "gif" && out_reso_w * out_reso_h <= 1280 * 720 && task.highquality)
                {
                    videoFilter.Add($@"fps={out_framerate.ToString(CultureInfo.InvariantCulture)}, scale = {out_reso_w}:-1 :flags=lanczos[x];[x]split[x1][x2]; [x1]palettegen[p];[x2][p]paletteuse");
                }

                // The -vf entry is added only when at least one filter was collected, and the
                // chain is closed with the [out] label.
                if (videoFilter.Count > 0)
                {
                    cmdargv.Add($@"-vf| {videoFilter.ToString(",")} [out]");
                }          
            }

            if (task != null)
            {
                SetCommonParams(task, cmdargv);
            }

            return 0;
        }

        /// <summary>
        /// Appends video options, or -vn when the source has no video stream, then audio options,
        /// or -an when it has no audio stream. A codec other than copy gets the full encode
        /// settings, while copy passes only the codec name. Every path returns 0.
        /// </summary>
        private int SetCommonParams(ConvertTask task, List<string> cmdargv) 
        { 
            string value;

            if (task.VideoCount != 0)
            {
                if (!string.IsNullOrEmpty(task.out_vcname) && string.Compare(task.out_vcname, "copy") != 0)
                {
                    // Quality mode is resolved before any option is written, because the crf,
                    // qmin/qmax and -qscale branches and the -b:v check all read qscale. A default
                    // of 6 becomes 3, while -1 stays -1 unless highquality is set.
                    if (task.highquality)
                    {
                        if (string.Compare(task.out_vcname, "libtheora") == 0)
                        {
                            task.qscale = 10;
                        }
                        else
                            task.qscale = 0.01;
                    }
                    else if(task.qscale!=-1)
                        task.qscale = 3;
                    // Copied into a local so the libvpx branch can replace it with 16 without
                    // changing the task's Threads.
                    string threads = task.Threads;
                    // GIF output gets no -vcodec, no quality options and no yuv420p default here.
                    // It still receives threads, frame rate and any -b:v.
                    if (string.Compare(task.out_vcname, "gif") != 0)
                    {
                        // Every non-GIF encode defaults to yuv420p; dvvideo may replace this
                        // further down.
                        task.pix_format = "yuv420p";

                        if (!string.IsNullOrEmpty(task.out_vcname))
                        {
                            value = @"-vcodec";
                            cmdargv.Add(value);
                            // divx5 is emitted as the mpeg4 encoder with the DX50 tag.
                            if (string.Compare(task.out_vcname, "divx5") == 0)
                            {
                                value = @"mpeg4";
                                cmdargv.Add(value);
                                cmdargv.Add("-vtag");
                                cmdargv.Add("DX50");
                            }
                            else
                            {
                                value = task.out_vcname;
                                cmdargv.Add(value);
                            }

                            // libx264 always gets the veryfast preset plus the configured profile
                            // and level. Its crf is 18 in high-quality mode; otherwise it comes
                            // from out_vbitrate through GetCrfValue, but only when qscale is not
                            // negative.
                            if (string.Compare(task.out_vcname, "libx264") == 0)
                            {
                                value = @"-preset";
                                cmdargv.Add(value);
                                value = @"veryfast";
                                cmdargv.Add(value);
                                value = @"-profile:v";
                                cmdargv.Add(value);
                                value = task.h264_profile;
                                cmdargv.Add(value);
                                value = @"-level";
                                cmdargv.Add(value);
                                value = task.h264_profile_level;
                                cmdargv.Add(value);

                                if (task.highquality)
                                {
                                    value = @"-crf";
                                    cmdargv.Add(value);
                                    value = @"18";
                                    cmdargv.Add(value);
                                }
                                else
                                  if (task.qscale>=0)
                                {
                                    //根据不同超清、高清、标清等录屏码率的值来确定crf参数
                                    value = @"-crf";
                                    cmdargv.Add(value);
                                    value = GetCrfValue(task);
                                    cmdargv.Add(value);
                                }
                            }
                            else if(string.Compare(task.out_vcname, "libx265") == 0)
                            {
                                // libx265 receives its crf inside -x265-params as crf=NN rather
                                // than through a -crf option, together with the ultrafast preset.
                                value = @"-preset";
                                cmdargv.Add(value);
                                value = @"ultrafast";
                                cmdargv.Add(value);
                                if (task.highquality)
                                {
                                    value = @"-x265-params";
                                    cmdargv.Add(value);
                                    value = @"crf=18";
                                    cmdargv.Add(value);
                                }
                                else
                                  if (task.qscale >= 0)
                                {
                                    value = @"-x265-params";
                                    cmdargv.Add(value);
                                    value = @"crf=" + GetCrfValue(task);
                                    cmdargv.Add(value);
                                }
                            }
                            else if (string.Compare(task.out_vcname, "libvpx") == 0)
                            {
                                // libvpx uses a quantizer range instead of crf: 1 to 6 in
                                // high-quality mode, and 10 to 50 otherwise when qscale is not
                                // negative.
                                if (task.highquality)
                                {
                                    value = @"-qmax";
                                    cmdargv.Add(value);
                                    value = @"6";
                                    cmdargv.Add(value);
                                    value = @"-qmin";
                                    cmdargv.Add(value);
                                    value = @"1";
                                    cmdargv.Add(value);
                                }
                                else
                                  if (task.qscale >=0)
                                {
                                    value = @"-qmax";
                                    cmdargv.Add(value);
                                    value = @"50";
                                    cmdargv.Add(value);
                                    value = @"-qmin";
                                    cmdargv.Add(value);
                                    value = @"10";
                                    cmdargv.Add(value);
                                }
                                // For libvpx the thread value is replaced by 16, which is then
                                // emitted as -cpu-used instead of -threads.
                                threads = "16";
                            }
                            else
                            {
                                // Every other encoder gets the resolved qscale, formatted with the
                                // invariant culture so that 0.01 is never written as 0,01.
                                if (task.qscale >=0)
                                {
                                    value = @"-qscale";
                                    cmdargv.Add(value);
                                    value = task.qscale.ToString(CultureInfo.InvariantCulture);
                                    cmdargv.Add(value);
                                }
                            }
                        }

                    }
                    // An empty Threads string suppresses the option entirely.
                    if (!string.IsNullOrEmpty(threads))
                    {
                        if (string.Compare(task.out_vcname, "libvpx") == 0)
                        {
                            value = @"-cpu-used";
                            cmdargv.Add(value);
                            value = threads;
                            cmdargv.Add(value);

                        }
                        else
                        {
                            value = @"-threads";
                            cmdargv.Add(value);
                            value = threads;
                            cmdargv.Add(value);
                        }
                    }

                    // dvvideo at any rate other than 25 switches to yuv411p. This only takes
                    // effect because it runs after the yuv420p default above.
                    if (string.Compare(task.out_vcname, "dvvideo") == 0)
                    {
                        if (task.out_framerate != 25)
                        {
                            task.pix_format = "yuv411p";
                        }
                    }
                    if (task.out_reso_h == 0 || task.out_reso_w == 0)
                    {
                        task.out_reso_w = task.in_reso_w;
                        task.out_reso_h = task.in_reso_h;
                    }

                    if (!string.IsNullOrEmpty(task.pix_format))
                    {
                        value = @"-pix_fmt";
                        cmdargv.Add(value);
                        value = task.pix_format;
                        cmdargv.Add(value);
                    }
                    // A bitrate is passed only when qscale is negative, which means it was -1 and
                    // highquality was off. For example, qscale -1 with out_vbitrate 800000 adds
                    // -b:v 800000.
                    if (task.out_vbitrate != 0 && task.qscale < 0)
                    {
                        value = @"-b:v";
                        cmdargv.Add(value);
                        value = task.out_vbitrate.ToString(CultureInfo.InvariantCulture);
                        cmdargv.Add(value);
                    }

                    // A rate within 1e-06 of zero counts as unset, and no -r option is emitted.
                    if (Math.Abs(task.out_framerate - 0) > 1e-06)
                    {
                        value = @"-r";
                        cmdargv.Add(value);
                        value = task.out_framerate.ToString(CultureInfo.InvariantCulture);
                        cmdargv.Add(value);
                    }



                }
                else if (!string.IsNullOrEmpty(task.out_vcname) && string.Compare(task.out_vcname, "copy")==0)
                {
                    // Stream copy passes only -vcodec copy; no quality, rate or pixel options
                    // apply to it.
                    value = @"-vcodec";
                    cmdargv.Add(value);
                    value =task.out_vcname;
                    cmdargv.Add(value);
                }
            }
            else
            {
                // With no video stream in the source, -vn keeps video out of the output.
                value = @"-vn";
                cmdargv.Add(value);
            }

            if (task.AudioCount != 0)
            {
                // An empty out_acname also takes this branch. In that case no -acodec is written,
                // but bitrate, sample rate and layout are still set.
                if (string.IsNullOrEmpty(task.out_acname) || task.out_acname.CompareTo("copy") != 0)
                {
                    if (!string.IsNullOrEmpty(task.out_acname))
                    {
                        value = @"-acodec";
                        cmdargv.Add(value);
                        value = task.out_acname;
                        cmdargv.Add(value);
                        // -strict -2 is added for the dca and aac encoders.
                        if (string.Compare(task.out_acname, "dca") == 0 || string.Compare(task.out_acname, "aac") == 0)
                        {
                            value = @"-strict";
                            cmdargv.Add(value);
                            value = @"-2";
                            cmdargv.Add(value);
                        }

                    }
                    // The extension test is case-sensitive, so only a lower-case .m4r forces the
                    // mp4 container.
                    if (string.Compare(Path.GetExtension(task.out_file), ".m4r") == 0)
                    {
                        value = @"-f";
                        cmdargv.Add(value);
                        value = "mp4";
                        cmdargv.Add(value);
                    }
                    // Non-positive bitrates are replaced and written back to the task, so
                    // out_abitrate 0 becomes 128000 for this call and any later one.
                    if (task.out_abitrate <= 0)
                    {
                        task.out_abitrate = 128000;
                    }
                    value = @"-b:a";
                    cmdargv.Add(value);
                    value = task.out_abitrate.ToString(CultureInfo.InvariantCulture);
                    cmdargv.Add(value);
                    if (task.out_samplerate == 0)
                    {
                        task.out_samplerate = 44100;
                    }
                    value = @"-ar";
                    cmdargv.Add(value);
                    value = task.out_samplerate.ToString(CultureInfo.InvariantCulture);
                    cmdargv.Add(value);
                    value = @"-channel_layout";
                    cmdargv.Add(value);
                    // An unset output layout defaults to stereo. The descriptive in_channel_layout
                    // text is not used here.
                    value = string.IsNullOrEmpty(task.out_channel_layout) ? "stereo" : task.out_channel_layout;
                    cmdargv.Add(value);
                }
                else if (!string.IsNullOrEmpty(task.out_acname))
                {
                    // Audio stream copy passes only -acodec copy.
                    value = @"-acodec";
                    cmdargv.Add(value);
                    value = task.out_acname;
                    cmdargv.Add(value);
                }
            }
            else
            {
                // With no audio stream in the source, -an keeps audio out of the output.
                value = @"-an";
                cmdargv.Add(value);
            }
            return 0;
        }
        /// <summary>
        /// Maps out_vbitrate to a crf for x264 and x265. The rate is cut to whole kbps by integer
        /// division, then looked up in bands where a higher bitrate gives a lower crf, from 31 at
        /// 1103 kbps or less down to 19 above 4708 kbps. For example, 800000 → 800 → 31, 2500000 →
        /// 2500 → 24, and 5000000 → 19. A negative bitrate matches no band and also lands on 19.
        /// </summary>
        private string GetCrfValue(ConvertTask task)
        {
            string crfValue = "";
            long bitRate = (task.out_vbitrate / 1000);
            if (bitRate >= 0  && bitRate <= 1103)
            {
                crfValue = "31";
            }
            else if(bitRate > 1103 && bitRate <= 1245)
            {
                crfValue = "30";
            }
            else if(bitRate > 1245 && bitRate <= 1410)
            {
                crfValue = "29";
            }
            else if(bitRate > 1410 && bitRate <= 1599)
            {
                crfValue = "28";
            }
            else if(bitRate > 1599 && bitRate <= 1820)
            {
                crfValue = "27";
            }
            else if(bitRate > 1820 && bitRate <= 2076)
            {
                crfValue = "26";
            }
            else if(bitRate > 2076 && bitRate <= 2372)
            {
                crfValue = "25";
            }
            else if(bitRate > 2372 && bitRate <= 2711)
            {
                crfValue = "24";
            }
            else if(bitRate > 2711 && bitRate <= 3097)
            {
                crfValue = "23";
            }
            else if(bitRate > 3097 && bitRate <= 3548)
            {
                crfValue = "22";
            }
            else if(bitRate > 3548 && bitRate <= 4078)
            {
                crfValue = "21";
            }
            else if(bitRate > 4078 && bitRate <= 4708)
            {
                crfValue = "20";
            }
            else
            {
                crfValue = "19";
            }
            return crfValue;
        }
        /// <summary>
        /// Fills a task's input facts from the file itself. A missing file, or a zero pointer from
        /// the native analyzer, yields -1. Otherwise the result is stored on the task, mapped field
        /// by field, printed to the console, and 0 is returned.
        /// </summary>
        public static int CheckInputMedia(ConvertTask task)
        {
            Console.WriteLine("CheckInputMedia:" + task.in_file);
            string in_file = task.in_file;
            if (!File.Exists(in_file))
            {
                Log.E("file " + in_file + " doesn't exist");
                return -1;
            }
            IntPtr ptr = MediaLib.AnalyzeMedia(in_file);
            if(ptr == IntPtr.Zero)
            {
                return -1;
            }
            // PtrToStructure copies the native result into a managed MediaInfomation value.
            MediaInfomation mediaInfomation = (MediaInfomation)Marshal.PtrToStructure(ptr, typeof(MediaInfomation));
            task.MediaInfomation = mediaInfomation;

            task.VideoCount = mediaInfomation.videocount;
            task.AudioCount = mediaInfomation.audiocount;
            task.duration = mediaInfomation.duration;
            task.in_reso_w = mediaInfomation.width;
            task.in_reso_h = mediaInfomation.height;
            task.in_vbitrate = mediaInfomation.vbitrate;
            task.in_framerate = mediaInfomation.framerate;
            task.in_acname = mediaInfomation.acname;
            task.in_abitrate = mediaInfomation.abitrate;
            task.in_samplerate = mediaInfomation.samplerate;
            task.in_nb_channels = mediaInfomation.nb_channels;
            // The layout becomes descriptive text such as "2 Channel(s)", not an ffmpeg layout
            // name.
            task.in_channel_layout = $"{task.in_nb_channels} Channel(s)";
            task.in_fname = mediaInfomation.fname;
            task.in_vfr = mediaInfomation.vfr;

            Console.WriteLine($"acname :{mediaInfomation.acname}, vfr:{mediaInfomation.vfr}, vbitrate:{mediaInfomation.vbitrate},"
                                + $"framerate:{mediaInfomation.framerate}, abitrate:{mediaInfomation.abitrate}, samplerate:{mediaInfomation.samplerate},"
                                + $" nb_channels:{mediaInfomation.nb_channels}, rotate:{mediaInfomation.rotate}, width:{mediaInfomation.width}, "
                                + $"height:{mediaInfomation.height}, duration:{mediaInfomation.duration}, videocount:{mediaInfomation.videocount},"
                                + $" audiocount:{mediaInfomation.audiocount}, format:{mediaInfomation.format}, fname:{mediaInfomation.fname}");
            return 0;
        }
        /// <summary>
        /// Performs the same field mapping as CheckInputMedia for an already analysed
        /// MediaInfomation, without touching the file. The two mappings must be kept in step.
        /// </summary>
        public static void SetInputMedia(ConvertTask task, MediaInfomation mediaInfomation)
        {
            task.MediaInfomation = mediaInfomation;

            task.VideoCount = mediaInfomation.videocount;
            task.AudioCount = mediaInfomation.audiocount;
            task.duration = mediaInfomation.duration;
            task.in_reso_w = mediaInfomation.width;
            task.in_reso_h = mediaInfomation.height;
            task.in_vbitrate = mediaInfomation.vbitrate;
            task.in_framerate = mediaInfomation.framerate;
            task.in_acname = mediaInfomation.acname;
            task.in_abitrate = mediaInfomation.abitrate;
            task.in_samplerate = mediaInfomation.samplerate;
            task.in_nb_channels = mediaInfomation.nb_channels;
            task.in_channel_layout = $"{task.in_nb_channels} Channel(s)";
            task.in_fname = mediaInfomation.fname;
            task.in_vfr = mediaInfomation.vfr;
        }
    }
}
