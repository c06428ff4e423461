/*
 * Declares contracts for editor objects. IDesigneable covers items placed on a design surface,
 * with reactive size, position, angle and scale, and adds layout calls to ISelectable. IDesignerEx
 * describes the host surface the items sit on. ISourceBase describes a material source list, and
 * ITrackDesigneable describes a timeline item sized by width and left offset. Most members are
 * ReactiveProperty values, so views and models can observe changes rather than poll them.
 */
using Newtonsoft.Json;
using Reactive.Bindings;
using System.Windows;

namespace Zenvitor.VideoEditor.Model
{
    internal interface IDesigneable : ISelectable
    {
        string OnlyId { get; }
        double InitWidth { get; set; }
        double InitHeight { get; set; }
        ReactiveProperty<double> Width { get; }
        ReactiveProperty<double> Height { get; }
        ReactiveProperty<double> Left { get; }
        ReactiveProperty<double> Top { get; }
        ReactiveProperty<double> Angle { get; }
        ReactiveProperty<double> ScaleY { get; }
        ReactiveProperty<double> ScaleX { get; }
        ReactiveProperty<double> ScaleXRevert { get; }
        ReactiveProperty<double> ScaleYRevert { get; }
        ReactiveProperty<bool> IsRotateing { get; }
        WaterMark WaterMark { get; set; }

        void AnimationRestore();
        void AnimationBegin();
        void RefreshTempLocation();
        string ValueToString();
        /// <summary>
        /// Holds the OperateState enum, whose members are None, Move and Resize.
        /// </summary>
        ReactiveProperty<OperateState> operateState { get; set; }

        ReactiveProperty<bool> IsDesignSelected { get; }
    }

    internal interface IDesignerEx
    {
        double HostWidth { get; }
        double HostHeight { get; }
        ReactiveProperty<bool> IsRatio { get; }
        WaterMark AbsoluteWaterMark { get; }
    }

    internal interface ISelectable
    {
        ReactiveProperty<bool> IsSelected { get; }
    }

    internal interface ISourceBase
    {
        /// <summary>
        /// ISourceBase, and likewise ITrackDesigneable, declare IsSelected themselves instead of
        /// inheriting ISelectable. They can't be used where an ISelectable is expected unless the
        /// implementing class also lists that interface.
        /// </summary>
        ReactiveProperty<bool> IsSelected { get; }

        ReactiveProperty<string> Thumb { get; set; }
        ReactiveProperty<string> ThumbHover { get; set; }
        ReactiveProperty<string> ThumbDown { get; set; }
        ReactiveProperty<bool> IsClassification { get; }
        string Name { get; }
        void ClearSelection();
        bool Contains(object item);
        void LabelDataRefresh();
        /// <summary>
        /// The caller passes the Rx scheduler, so it chooses where the load work is scheduled.
        /// </summary>
        void LoadMaterial(System.Reactive.Concurrency.IScheduler scheduler);

        void Label2DataRefresh();

        void LabelItemsCountChange();
    }

    internal interface ITrackDesigneable
    {
        ReactiveProperty<double> TrackWidth { get; }
        double HostWidth { get; set; }
        ReactiveProperty<double> TrackLeft { get; }
        ReactiveProperty<bool> IsSelected { get; }
        ReactiveProperty<bool> IsDelete { get; }
        bool IsMoving { get; set; }
        double MinTrackWidth { get; }
        ReactiveProperty<double> MaxTrackWidth { get; set; }

        /// <summary>
        /// Callers that omit trackleft pass -1, and callers that omit flag pass false. How those
        /// values are read is left to the implementer.
        /// </summary>
        void SetDuration(double width, double trackleft = -1, bool flag = false);
    }
}
