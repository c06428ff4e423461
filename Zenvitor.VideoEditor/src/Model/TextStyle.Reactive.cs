/*
 * Bindable, reactive versions of the background, shadow and stroke style settings. Every value is
 * a ReactiveProperty marked JsonIgnore, so Json.NET leaves these objects out of serialized output.
 * Each class has two SetPropertyValue overloads. One copies from the matching plain style class
 * and wraps its Color in a new SolidColorBrush. The other copies from another reactive instance of
 * the same class. Each color property starts as a black brush in DistinctUntilChanged and
 * RaiseLatestValueOnSubscribe mode, so a new subscriber gets the current brush at once.
 */
using System.Windows.Media;
using Newtonsoft.Json;
using Reactive.Bindings;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// Bound counterpart of BackgroundStyle. It is filled through SetPropertyValue rather than
    /// through deserialization, because all of its members are ignored by Json.NET.
    /// </summary>
    public class BackgroundDataStyle
    {
        /// <summary>
        /// 显示背景
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> ShowBackground { get; set; }
            = new ReactiveProperty<bool>();

        /// <summary>
        /// 背景颜色
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<SolidColorBrush> BackgroundColor { get; set; }
            = new ReactiveProperty<SolidColorBrush>(Brushes.Black,
                ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// 背景不透明度
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<double> BackgroundOpacity { get; set; }
            = new ReactiveProperty<double>();

        /// <summary>
        /// Each assignment notifies that property's subscribers as it happens, so a subscriber to
        /// ShowBackground can still see the old opacity and color. A new brush is created on every
        /// call, and WPF brushes compare by reference, so BackgroundColor reports a change even
        /// when the color is the same.
        /// </summary>
        public void SetPropertyValue(BackgroundStyle backgroundStyle)
        {
            this.ShowBackground.Value = backgroundStyle.ShowBackground;
            this.BackgroundOpacity.Value = backgroundStyle.BackgroundOpacity;
            this.BackgroundColor.Value = new SolidColorBrush(backgroundStyle.BackgroundColor);
        }

        /// <summary>
        /// The source's brush object is assigned directly rather than copied, so after this call
        /// both instances hold the same brush.
        /// </summary>
        public void SetPropertyValue(BackgroundDataStyle backgroundStyle)
        {
            this.ShowBackground.Value = backgroundStyle.ShowBackground.Value;
            this.BackgroundOpacity.Value = backgroundStyle.BackgroundOpacity.Value;
            this.BackgroundColor.Value = backgroundStyle.BackgroundColor.Value;
        }
    }

    /// <summary>
    /// Bound counterpart of ShadowStyle, filled from it or from another ShadowDataStyle through
    /// SetPropertyValue.
    /// </summary>
    public class ShadowDataStyle
    {
        /// <summary>
        /// 显示阴影
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> ShowShadow { get; set; }
            = new ReactiveProperty<bool>();

        /// <summary>
        /// 阴影颜色
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<SolidColorBrush> ShadowColor { get; set; }
            = new ReactiveProperty<SolidColorBrush>(Brushes.Black,
                ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        [JsonIgnore]
        public ReactiveProperty<double> ShadowDistance { get; set; }
            = new ReactiveProperty<double>();

        [JsonIgnore]
        public ReactiveProperty<double> ShadowOpacity { get; set; }
            = new ReactiveProperty<double>();

        [JsonIgnore]
        public ReactiveProperty<double> ShadowFuzzy { get; set; }
            = new ReactiveProperty<double>();

        /// <summary>
        /// It starts at 45, the same default as ShadowStyle.ShadowAngle, so an unfilled instance
        /// and a default plain style agree on the angle. The other numeric shadow values start at
        /// 0, unlike ShadowStyle's defaults of 2 for distance and 1.0 for opacity.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<double> ShadowAngle { get; set; }
            = new ReactiveProperty<double>(45, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// The copy order is fixed, so a subscriber to one shadow property may see the properties
        /// copied after it still holding old values. The color gets a fresh brush on each call.
        /// </summary>
        public void SetPropertyValue(ShadowStyle shadowStyle)
        {
            this.ShowShadow.Value = shadowStyle.ShowShadow;
            this.ShadowDistance.Value = shadowStyle.ShadowDistance;
            this.ShadowColor.Value = new SolidColorBrush(shadowStyle.ShadowColor);
            this.ShadowOpacity.Value = shadowStyle.ShadowOpacity;
            this.ShadowFuzzy.Value = shadowStyle.ShadowFuzzy;
            this.ShadowAngle.Value = shadowStyle.ShadowAngle;
        }

        /// <summary>
        /// The brush is shared with the source instance, and the numeric and boolean values are
        /// copied.
        /// </summary>
        public void SetPropertyValue(ShadowDataStyle shadowStyle)
        {
            this.ShowShadow.Value = shadowStyle.ShowShadow.Value;
            this.ShadowDistance.Value = shadowStyle.ShadowDistance.Value;
            this.ShadowColor.Value = shadowStyle.ShadowColor.Value;
            this.ShadowOpacity.Value = shadowStyle.ShadowOpacity.Value;
            this.ShadowFuzzy.Value = shadowStyle.ShadowFuzzy.Value;
            this.ShadowAngle.Value = shadowStyle.ShadowAngle.Value;
        }
    }

    /// <summary>
    /// Bound counterpart of StrokeStyle; one instance serves for each stroke a text style shows.
    /// </summary>
    public class StrokeDataStyle
    {
        /// <summary>
        /// 显示描边
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> ShowStroke { get; set; }
            = new ReactiveProperty<bool>();

        /// <summary>
        /// 描边颜色
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<SolidColorBrush> Stroke { get; set; }
            = new ReactiveProperty<SolidColorBrush>(Brushes.Black,
                ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// 描边宽度
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<double> StrokeThickness { get; set; }
            = new ReactiveProperty<double>();

        /// <summary>
        /// 描边不透明度
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<double> StrokeOpacity { get; set; }
            = new ReactiveProperty<double>();

        /// <summary>
        /// A fresh SolidColorBrush is built from the plain Color, so Stroke reports a change on
        /// every call even when the color is the same.
        /// </summary>
        public void SetPropertyValue(StrokeStyle strokeStyle)
        {
            this.ShowStroke.Value = strokeStyle.ShowStroke;
            this.StrokeThickness.Value = strokeStyle.StrokeThickness;
            this.Stroke.Value = new SolidColorBrush(strokeStyle.Stroke);
            this.StrokeOpacity.Value = strokeStyle.StrokeOpacity;
        }

        /// <summary>
        /// The source's brush object is reused, so later changes made to that brush show in both
        /// instances.
        /// </summary>
        public void SetPropertyValue(StrokeDataStyle strokeStyle)
        {
            this.ShowStroke.Value = strokeStyle.ShowStroke.Value;
            this.StrokeThickness.Value = strokeStyle.StrokeThickness.Value;
            this.Stroke.Value = strokeStyle.Stroke.Value;
            this.StrokeOpacity.Value = strokeStyle.StrokeOpacity.Value;
        }
    }
}
