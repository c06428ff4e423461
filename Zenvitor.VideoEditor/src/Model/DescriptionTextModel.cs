/*
 * Serializable models that save text templates and their segments. DescriptionTextModel holds
 * preview metadata and a list of segment models. Save writes it to a JSON string, and DeepClone
 * copies it by writing and re-reading that JSON. Each SegmentBaseModel subclass takes a snapshot
 * of a live segment in its copy constructor, reading current values out of reactive properties.
 * Its CreateSegment override goes back the other way, building the matching live segment type from
 * the model. Parameterless constructors leave every property at its default.
 */
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Windows;
using Newtonsoft.Json;

namespace Zenvitor.VideoEditor.Model
{
    [Serializable]
    class DescriptionTextModel
    {
        /// <summary>
        /// 用于播放预览的文件名
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        private string displayName;
        /// <summary>
        /// 用于预览的文字（默认为Name）
        /// </summary>
        public string DisplayName
        {
            // Falls back to Name whenever no display name has been stored, including after null is
            // assigned.
            get => displayName ?? Name;
            set => displayName = value;
        }

        /// <summary>
        /// 素材预览大图
        /// </summary>
        public string Thumbnail
        {
            get;
            set;
        }

        public int Width
        {
            get;
            set;
        }

        public int Height
        {
            get;
            set;
        }

        public double Duration
        {
            get;
            set;
        }

        public string Tags
        {
            get;
            set;
        }

        public languageData LanguageInfo
        {
            get;
            set;
        }
        /// <summary>
        /// 用于网络传输的字幕名称
        /// </summary>
        public string Caption { get; set; } = "";

        /// <summary>
        /// Like Caption, starts as an empty string, not null.
        /// </summary>
        public string ZipName { get; set; } = "";

        /// <summary>
        /// Has no initializer, so it stays null until assigned. It may hold any SegmentBaseModel
        /// subclass.
        /// </summary>
        public List<SegmentBaseModel> SegmentModels
        {
            get;
            set;
        }

        public string Save()
        {
            return this.JsonToString();
        }

        /// <summary>
        /// Builds the copy by a JSON round trip, so it gets new objects rather than the original
        /// references. Only members that survive that serialization are carried over.
        /// </summary>
        public DescriptionTextModel DeepClone()
        {
            return this.JsonToString().JsonFromString<DescriptionTextModel>();
        }
    }

    /// <summary>
    /// Plain-value snapshot of a segment's size, position, alignment, rotation and scale.
    /// </summary>
    [Serializable]
    class SegmentBaseModel
    {
        public string Data
        {
             get;
             set;
        }

        public double InitWidth
        {
            get;
            set;
        }

        public double InitHeight
        {
            get;
            set;
        }

        public double Width
        {
            get;
            set;
        }

        public double Height
        {
            get;
            set;
        }

        public double Left
        {
            get;
            set;
        }

        public double Top
        {
            get;
            set;
        }

        public Point Offset
        {
            get;
            set;
        }

        public string ControlHorizontalAlignment
        {
            get;
            set;
        }

        public string ControlVerticalAlignment
        {
            get;
            set;
        }

        public double Angle
        {
            get;
            set;
        }


        public double ScaleY
        {
            get;
            set;
        }

        public double ScaleX
        {
            get;
            set;
        }

        public double ScaleXRevert
        {
            get;
            set;
        }

        public double ScaleYRevert
        {
            get;
            set;
        }

        public string ZipName
        {
            get;
            set;
        }

        /// <summary>
        /// The base version builds a plain SegmentBase. Each subclass overrides it so that a model
        /// restores its own segment type.
        /// </summary>
        public virtual SegmentBase CreateSegment()
        {
            return new SegmentBase(this);
        }

        public static SegmentBaseModel CreateSegmentModel(SegmentBase segmentBase)
        {
            return new SegmentBaseModel();
        }

        public SegmentBaseModel()
        {
        }

        /// <summary>
        /// Unwraps the reactive properties (Width, Height, Left, Top, Angle and the scales) through
        /// .Value so the model holds plain numbers. The other fields are assigned directly.
        /// segmentBase must be non-null.
        /// </summary>
        public SegmentBaseModel(SegmentBase segmentBase)
        {
            InitHeight = segmentBase.InitHeight;
            InitWidth = segmentBase.InitWidth;
            Offset = segmentBase.Offset;
            Data = segmentBase.Data;
            Width = segmentBase.Width.Value;
            Height = segmentBase.Height.Value;
            Left = segmentBase.Left.Value;
            Top = segmentBase.Top.Value;
            ControlHorizontalAlignment = segmentBase.ControlHorizontalAlignment;
            ControlVerticalAlignment = segmentBase.ControlVerticalAlignment;
            Angle = segmentBase.Angle.Value;
            ScaleY = segmentBase.ScaleY.Value;
            ScaleX = segmentBase.ScaleX.Value;
            ScaleXRevert = segmentBase.ScaleXRevert.Value;
            ScaleYRevert = segmentBase.ScaleYRevert.Value;
            ZipName = segmentBase.ZipName;
        }
    }

    /// <summary>
    /// Adds text timing, motion, style and subtitle layout data to the base snapshot.
    /// </summary>
    [Serializable]
    class SegmentTextModel : SegmentBaseModel
    {
        public double Delay
        {
            get;
            set;
        }

        public string Motion
        {
            get;
            set;
        }

        public double MotionDuration
        {
            get;
            set;
        }

        public TextStyle TextStyle
        {
            get;
            set;
        }

        public string AssText
        {
            get;
            set;
        }

        public Rect AssRect
        {
            get;
            set;
        }

        public Size AssSize
        {
            get;
            set;
        }

        public double AssPersent
        {
            get;
            set;
        }

        public Rect TempRect
        {
            get;
            set;
        }

        public override SegmentBase CreateSegment()
        {
            return new SegmentText(this);
        }

        public SegmentTextModel()
        {
        }

        public SegmentTextModel(SegmentText segmentText)
            : base(segmentText)
        {

            // Replaces the Data copied by the base constructor with the text's current value.
            Data = segmentText.Text.Value;
            Delay = segmentText.Delay;
            Offset = segmentText.Offset;
            // Motion is stored as its ToString text.
            Motion = segmentText.Motion.ToString();
            MotionDuration = segmentText.MotionDuration;
            ControlHorizontalAlignment = segmentText.ControlHorizontalAlignment;
            ControlVerticalAlignment = segmentText.ControlVerticalAlignment;
            TextStyle = segmentText.TextStyle;
            AssText = segmentText.AssText;
            AssSize = segmentText.AssSize;
            AssPersent = segmentText.AssPersent;
            AssRect = segmentText.AssRect;
            TempRect = segmentText.TempRect;
        }
    }

    /// <summary>
    /// Adds the image source, an SVG flag and the motion name to the base snapshot.
    /// </summary>
    [Serializable]
    class SegmentImageModel : SegmentBaseModel
    {
        public string Source
        {
            get;
            set;
        }

        public bool IsSVG
        {
            get;
            set;
        }

        public string Motion
        {
            get;
            set;
        }

        public override SegmentBase CreateSegment()
        {
            return new SegmentImage(this);
        }

        public SegmentImageModel()
        {
        }

        public SegmentImageModel(SegmentImage segmentImage)
            : base(segmentImage)
        {
            Source = segmentImage.Source;
            IsSVG = segmentImage.IsSVG;
            Motion = segmentImage.Motion.ToString();
        }
    }

    /// <summary>
    /// Adds the source, video and fill colour strings to the base snapshot.
    /// </summary>
    [Serializable]
    class SegmentVideoModel : SegmentBaseModel
    {
        public string Source
        {
            get;
            set;
        }

        public string Video
        {
            get;
            set;
        }

        public string FillColor
        {
            get;
            set;
        }

        public override SegmentBase CreateSegment()
        {
            return new SegmentVideo(this);
        }

        public SegmentVideoModel()
        {

        }

        public SegmentVideoModel(SegmentVideo segmentVideo)
            : base(segmentVideo)
        {
            Source = segmentVideo.Source;
            Video = segmentVideo.Video;
            FillColor = segmentVideo.FillColor;
        }
    }

    /// <summary>
    /// Extends the video model with border settings. Its copy constructor fills the video fields
    /// through the base chain first.
    /// </summary>
    [Serializable]
    class SegmentColorVideoModel : SegmentVideoModel
    {
        public string BorderHeavy
        {
            get;
            set;
        }

        public bool HasBorder
        {
            get;
            set;
        }

        public Thickness BorderThickness
        {
            get;
            set;
        }
        public override SegmentBase CreateSegment()
        {
            return new SegmentColorVideo(this);
        }

        public SegmentColorVideoModel(SegmentColorVideo segmentColorVideo)
            : base(segmentColorVideo)
        {
            BorderHeavy = segmentColorVideo.BorderHeavy;
            HasBorder = segmentColorVideo.HasBorder;
            BorderThickness = segmentColorVideo.BorderThickness;
        }

        public SegmentColorVideoModel()
        {

        }
    }
}
