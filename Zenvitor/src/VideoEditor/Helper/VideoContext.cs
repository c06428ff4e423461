/*
 * Describes one video clip for native code: a MediaHeader, crop and placement rectangles, 16-slot
 * zoom and mosaic arrays, and motion, transition, color, chroma key and mask settings. The struct
 * is marshaled by value, so each ByValArray must match its SizeConst. The bool constructor fills
 * those arrays and sets defaults, and ReverseMedia builds one this way before
 * SetRevertVideoContext.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace Zenvitor.VideoEditor.Helper
{
    public struct VideoContext
    {
        public MediaHeader header;
        public RotateFlipType rotateFlip;
        public RECTF crop;
        public RECTF rect;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.Struct)]
        public ZoomContext[] zooms;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.Struct)]
        public RECTF[] mosaic;
        public MosaicContext mosaicCtx;
        //scrolling timestart timestop
        public MotionContext motion;
        public TransitionContext transition;
        public ColorAdjustContext coloradjust;
        public ChromeKeyContext chromekey;

        public float offset;
        // Folder picture only
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] maskpath;
        // Mask rect
        public RECTF maskrect;

        public bool AutoLoop;
        public int innerZooms;
        public int innerMosaics;
        /// <summary>
        /// ifNeedDefault is ignored. The header comes from the parameterless MediaHeader, so its
        /// path is null and its type WX_Null, and only speed is raised to 1. Crop, rect and
        /// maskrect span 0 to 1 on each edge, color adjustment is zeroed, mosaicCtx keeps null
        /// arrays, and transition.name gets a 260-byte buffer.
        /// </summary>
        public VideoContext(bool ifNeedDefault)
        {
            header = new MediaHeader();
            header.speed = 1.0f;
            rotateFlip = RotateFlipType.RotateNoneFlipNone;
            crop = new RECTF();
            crop.left = 0;
            crop.right = 1.0f;
            crop.top = 0;
            crop.bottom = 1.0f;
            rect = new RECTF();
            rect.left = 0;
            rect.right = 1.0f;
            rect.top = 0;
            rect.bottom = 1.0f;
            zooms = new ZoomContext[16];
            mosaic = new RECTF[16];
            motion = new MotionContext();
            transition = new TransitionContext();
            transition.name = new byte[260];
            coloradjust = new ColorAdjustContext();
            coloradjust.hue = 0;
            coloradjust.sat = 0;
            coloradjust.bright = 0;
            coloradjust.cont = 0;
            coloradjust.highlights = 0;
            coloradjust.shadows = 0;
            chromekey = new ChromeKeyContext();
            chromekey.color = -1;
            chromekey.darkColor = 0x488d04;
            chromekey.threshhold = 0.25f;
            chromekey.blurradius = 0.01f;
            innerZooms = 0;
            innerMosaics = 0;
            mosaicCtx = new MosaicContext();
            offset = 0;
            AutoLoop = false;
            maskpath = TimelineBuilder.UTF8ByteValue(string.Empty);
            maskrect = new RECTF(); ;
            maskrect.left = 0;
            maskrect.right = 1.0f;
            maskrect.top = 0;
            maskrect.bottom = 1.0f;
        }
    }
}
