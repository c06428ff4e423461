/*
 * Defines the media-kind and audio-effect codes that native code receives as integers. It also
 * defines three structs laid out for marshaling: a media header with a fixed UTF-8 path buffer
 * plus timing, volume, fade and speed fields, and de-logo and mosaic parameter sets held in
 * parallel 16-slot arrays.
 */
using System.Globalization;
using System.Runtime.InteropServices;
namespace Zenvitor.VideoEditor.Helper
{
    //mediatype in different index to avoid register object
    public enum WxMediaType
    {
        WX_Null,
        WX_Video,
        WX_VideoClip,
        WX_Audio,
        WX_Mp3Audio,
        WX_Image,
        WX_PhotoVideo,
        WX_Text,
        WX_Flash,
        WX_PowerPoint,
        WX_Sub_Video,
        WX_Overlay_Video,
        WX_PDF,
        WX_ScreenCapture,
        WX_DormemexRegoup,
        WX_Filter,
        WX_EnhancedVideo,
        WX_EnhancedAudio,
        WX_ExportText,
        WX_Gif,
        WX_AudioVideo,
        /// <summary>
        /// The explicit value makes WX_ChromaKey 23 and the members after it 24 to 27.
        /// WX_AudioVideo is 20, so 21 and 22 have no member. Native code sees these integers, so
        /// inserting a member above this point shifts every later value.
        /// </summary>
        WX_ChromaKey = 23,
        WX_NEW_BACK,
        MX_Transition,
        WX_StopAudio,
        WX_Ass,

    }

    public enum AudioEffectType
    {
        AE_None,
        AE_Reveb,
        AE_Deep,
        AE_Childish,
        AE_FunnySound,
        AE_TapeRecorder,
        AE_MachineGun,
        AE_ElectronicSound,
        AE_ChorusEffect,
        AE_HorribleSound,
        AE_SweetSound,
        AE_FastSound
    }
    public struct MediaHeader
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1040)]
        private byte[] _path;

        //for video path
        public string path
        {
            get { return _path == null ? null : System.Text.Encoding.UTF8.GetString(_path).TrimEnd('\0'); }
            set
            {
                // Each set allocates a fresh zeroed 1040-byte buffer, so a shorter new path keeps
                // none of the old bytes. A value over 1040 UTF-8 bytes makes BlockCopy throw, and
                // a null value throws from GetBytes.
                _path = new byte[1040];
                byte[] data = System.Text.Encoding.UTF8.GetBytes(System.Convert.ToString(value,CultureInfo.InvariantCulture));
                System.Buffer.BlockCopy(data, 0, _path, 0, data.Length);
            }
        }

        public WxMediaType type;
        public float start, end;
        public int volume;
        public float fadein, fadeout;
        //normal speed one
        public float speed;
        public int externangle;
        public System.IntPtr info;
        public bool audioenhance;
        public AudioEffectType audioEffect;

        /// <summary>
        /// ifNeedDefault is ignored. This constructor yields a two-second image entry (start 0, end
        /// 2) at speed 1, with the path buffer starting with a fixed marker string. By contrast,
        /// new MediaHeader() leaves every field zero and path null.
        /// </summary>
        public MediaHeader(bool ifNeedDefault)
        {
            _path = new byte[1040];
            System.Text.Encoding.UTF8.GetBytes("|000000").CopyTo(_path, 0);
            type = WxMediaType.WX_Image;
            start = 0.0f;
            end = 2.0f;
            volume = 0;
            fadein = fadeout = 0.0f;
            speed = 1.0f;
            externangle = 0;
            info = System.IntPtr.Zero;
            audioenhance = false;
            audioEffect = AudioEffectType.AE_None;
        }
    }

    public struct DeLogoContext
    {
        public int count;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public int[] mod;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] degree;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] alpha;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.Struct)]
        public RECTF[] rects;

        /// <summary>
        /// Allocates each array at the 16 elements that SizeConst declares and sets count to 0. The
        /// parameterless form leaves the arrays null.
        /// </summary>
        public DeLogoContext(bool ifNeedDefault)
        {
            this.count = 0;
            this.mod = new int[16];
            this.degree = new float[16];
            this.alpha = new float[16];
            this.rects = new RECTF[16];
        }
    }

    public struct MosaicContext
    {
        public int count;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public int[] mod;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] degree;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] alpha;
        /// <summary>
        /// Same as DeLogoContext(true), without the rects array.
        /// </summary>
        public MosaicContext(bool ifNeedDefault)
        {
            this.count = 0;
            this.mod = new int[16];
            this.degree = new float[16];
            this.alpha = new float[16];
        }
    }
}
