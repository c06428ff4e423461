/*
 * Declares the enums and interfaces of the timeline model. The enums cover track kinds, preview
 * modes, edit states and rotate-flip codes. ITrack is the core interface: it keeps items in a
 * ReactiveList, publishes changes through ItemsChanged, and handles drag-and-drop, split, delete,
 * copy and paste. ToTimeLine converts a track into a Helper.TimeLine for a given size. The smaller
 * interfaces are capabilities a track item can mix in: audio, transitions, start and duration,
 * crop and mosaic, motion and colour adjustment.
 */
using Zenvitor.Infrastructure;
using Zenvitor.VideoEditor.Helper;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Windows;
using Zenvitor.VideoEditor.View;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.PlatformServices;
using Zenvitor.CommUtilities.Services.RecCloud;
using System.Windows.Media;
using Zenvitor.VideoEditor.Model.WXFFMPEG;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    public enum TrackType
    {
        None = 0,
        Video = 1,
        Audio = 2,
        Recording = 3,
        Image = 4,
        Text = 5,
        Filter = 6,
        Overlay = 7,
        VideoInternal = 8,
        Transition = 9,
        SubVideoTrack = 10,
        Subtitle = 11,
        Ass = 12,
        /// <summary>
        /// These aliases reuse existing numbers: NaN is 0, StyleMain is 1, and Dlc and PipImage are
        /// 4. A switch can't use an alias and its target as separate cases, and ToString on 4 may
        /// return any of the three names.
        /// </summary>
        NaN = None,
        StyleMain = Video,
        Dlc = Image,
        PipImage = Image,
    }

    /// <summary>
    /// A different PreviewType with the same name exists in Zenvitor.VideoEditor.SubtitleEdit. Full
    /// is 0 here and 2 there, so casting between them by number mixes up the members.
    /// </summary>
    public enum PreviewType
    {
        Full,
        Single,
        Crop,
        /// <summary>
        /// Normal and Studio are both 0, the same as Full.
        /// </summary>
        Normal = Full,
        Studio = Full
    }

    /// <summary>
    /// The numbers are written out, so reordering or inserting members doesn't change the value of
    /// existing ones.
    /// </summary>
    public enum EditState
    {
        None = 0,
        Normal = 1,
        Crop = 2,
        Zoom = 3,
        Mosaic = 4,
        GreenCurtain = 5,
        AdjustColor = 6,
        Scale = 7,
        Rotation = 8,
    }

    /// <summary>
    /// RotateCommand's parameters for the two flips (the same numbers as RotateFlipCommand's);
    /// any other value is an angle in degrees.
    /// </summary>
    public enum RotateType
    {
        HorizontalFlip = 3,
        VerticalFlip = 4,
    }

    /// <summary>
    /// Marked as not CLS-compliant, so compliance checks skip this public interface.
    /// </summary>
    [System.CLSCompliant(false)]
    public interface IMediaItem
    {
        ReadOnlyReactiveProperty<bool> HasAudio { get; }
        double ClipTimeOffset { get; set; }
    }


    internal interface IRotateFlipable
    {
        ReactiveProperty<System.Drawing.RotateFlipType> RotateFlip { get; }
        System.Drawing.RotateFlipType PreviewRotateFlip { get; }
    }

    internal interface IAudioHost
    {
        AudioInfo AudioInfo { get; set; }
    }

    internal interface ITransition
    {
        TransitionItem TransitionItem { get; set; }
        TransitionItem LeftTransitionItem { get; set; }
        TransitionItem ChangedTransitionItem { get; set; }
    }

    internal interface ITrack
    {
        /// <summary>
        /// Takes the output size and a TimeLine and returns a TimeLine. Both flags default to false
        /// when omitted.
        /// </summary>
        Helper.TimeLine ToTimeLine(Size size, Helper.TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false);
        /// <summary>
        /// The duration as a decimal, kept next to the double TotalDuration.
        /// </summary>
        decimal _Duration { get; }
        TrackType Type { get; }
        void AddItemToTrack(TrackItem item, double start = 0, double duration = 0);
        void AddItemsToTrackWithNoAdjuest(IEnumerable<TrackItem> trackItems);
        void RemoveItemsToTrackWithNoAdjuest(IEnumerable<TrackItem> trackItems);
        void InitObservers();
        void InitObserversOnContainer();
        bool Match(DescriptionBase @base, double location = 0, bool isRightClickOnDlc = false, bool ignoreEnable = false);
        /// <summary>
        /// Start and duration default to 0 when omitted. CreateTrackItem instead leaves its start
        /// null.
        /// </summary>
        TrackItem AddDescriptionToTrack(DescriptionBase @base, double start = 0, double duration = 0);
        ReactiveList<TrackItem> Items { get; }
        IObservable<Tuple<TrackItem[], object>> ItemsChanged { get; }
        bool IsEmpty { get; }
        bool IsVisible { get; }
        bool IsMuted { get; set; }
        bool IsEnabled { get; set; }
        bool CanRemove { get; }
        bool IsHidden { get; set; }
        bool IsLocked { get; set; }
        /// <summary>
        /// A ReactiveCollection, so adding or removing dragged items raises change notifications
        /// that observers can follow.
        /// </summary>
        ReactiveCollection<TrackItem> DragingTrackItems { get; }
        IEnumerable<TrackItem> MovingTrackItems { get; }
        IEnumerable<TrackItem> StaticTrackItems { get; }
        double TotalDuration { get; }
        double TrackHeight { get; }
        string CopyString { get; }
        /// <summary>
        /// One overload starts from descriptions and the other from existing track items. Both take
        /// a point and a positionJump flag that defaults to false.
        /// </summary>
        void AddDescriptionToDragingTrack(List<DescriptionBase> matchdescription, Point point, bool positionJump = false);
        void AddDescriptionToDragingTrack(List<TrackItem> matchdescription, Point point, bool positionJump = false);
        void DragMove(Point position);
        void Drop(Point getPosition);
        void RefreshMoving();
        /// <summary>
        /// The split members all take the same double progress. CanSplit gives a bool answer for
        /// that position, and the other two return the resulting TrackItem.
        /// </summary>
        TrackItem SplitAndHolding(double progress);
        TrackItem Split(double progress);
        bool CanSplit(double progress);
        /// <summary>
        /// Three delete entry points: a parameterless Delete, DirectDelete, and Delete with an
        /// explicit list of items.
        /// </summary>
        void Delete();
        void DirectDelete();
        void Delete(List<TrackItem> deleteItems);
        void Copy();
        void Paste();
        void ClearCopy();
        /// <summary>
        /// Returns a bool for the new left and width of the item.
        /// </summary>
        bool AdjustTrackItem(TrackItem trackItem, double trackleft, double trackwidth);
        bool HasChild(TrackItem item);
        IObservable<bool> Selecting { get; set; }
        void Layout();
        TrackItem CreateTrackItem(DescriptionBase description, decimal? start = null);
        bool IsGroupFirst { get; set; }
        bool IsGroupNextEmpty { get; set; }
    }


    internal interface IStartDuration
    {
        /// <summary>
        /// Only the start is a ReactiveProperty. Duration, minimum and maximum are plain TimeSpan
        /// values.
        /// </summary>
        ReactiveProperty<TimeSpan> TimeOfStartFrame { get; }
        TimeSpan TimeOfDuration { get; }
        TimeSpan TimeOfMinDuration { get; }
        TimeSpan TimeOfMaxDuration { get; }
        ReactiveProperty<bool> IsFillTrack { get; }
    }

    internal interface IMosaic
    {
        Crop Crop { get; }
        Mosaic Mosaic { get; }
    }

    /// <summary>
    /// Marker interfaces with no members of their own. IEditableVideoImage extends IEditableVideo,
    /// and IEditableSubVideo combines IEditable with IMosaic.
    /// </summary>
    internal interface IEditableVideo : IEditable
    {
    }

    internal interface IEditableVideoImage : IEditableVideo
    {
    }

    internal interface IEditableSubVideo : IEditable, IMosaic
    {
    }

    /// <summary>
    /// Empty public marker interfaces, used only as type tags.
    /// </summary>
    public interface IFilterData
    {
    }

    public interface IFrei0rParam
    {
    }

    /// <summary>
    /// Adds the crop viewbox and the mosaic mask, size and texture size on top of IMosaic's Crop
    /// and Mosaic.
    /// </summary>
    internal interface ICropZoomMosaic : IMosaic
    {
        ReactiveProperty<Rect> CropViewbox { get; }

        ReactiveProperty<Brush> MosaicMask { get; }
        ReadOnlyReactiveProperty<Size> MosaicSize { get; }
        Size MosaicTextureSize { get; }
    }

    internal interface IEditable
    {
        ReactiveProperty<EditState> State { get; }
        ReactiveProperty<Size> EditingSourceSize { get; }
    }

    internal interface IMotion
    {
        bool HasMotion { get; }
        ReactiveProperty<DescriptionMotion> Motion { get; }
    }

    /// <summary>
    /// Extends IMotion with effect size, factor, zoom, rotation, move direction and effect
    /// progress.
    /// </summary>
    internal interface IMotionEffect : IMotion
    {
        ReactiveProperty<Size> EffectSize { get; }
        ReactiveProperty<double> Factor { get; }
        ReactiveProperty<double> ZoomIn { get; }
        ReactiveProperty<double> RotateAngle { get; }
        ReactiveProperty<Vector> MoveDirection { get; }
        ReactiveProperty<double> EffectProgress { get; }
    }

    internal interface IColorAdjustable
    {
        int Contrast { get; set; }
        int Saturation { get; set; }
        int Brightness { get; set; }
        int Hue { get; set; }
    }
}
