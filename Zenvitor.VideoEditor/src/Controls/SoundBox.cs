/*
 * SoundBox is a lookless control that exposes Maximum, Minimum and VolumeValue as dependency
 * properties for its template to display. Each property is registered with AffectsRender, so any
 * change to it triggers a re-render. The static constructor overrides the default style key so
 * that WPF looks up a theme style keyed to SoundBox.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zenvitor.VideoEditor.Controls
{
    internal class SoundBox : Control
    {
        /// <summary>
        /// The three properties default to 0 and are not coerced, so nothing here keeps VolumeValue
        /// between Minimum and Maximum.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(SoundBox), new FrameworkPropertyMetadata(default(double), FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(SoundBox), new FrameworkPropertyMetadata(default(double), FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty VolumeValueProperty =
            DependencyProperty.Register("VolumeValue", typeof(double), typeof(SoundBox), new FrameworkPropertyMetadata(default(double), FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Without this override, the control would use the base Control style and would have no
        /// template.
        /// </summary>
        static SoundBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SoundBox), new FrameworkPropertyMetadata(typeof(SoundBox)));
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double VolumeValue
        {
            get => (double)GetValue(VolumeValueProperty);
            set => SetValue(VolumeValueProperty, value);
        }
    }
}
