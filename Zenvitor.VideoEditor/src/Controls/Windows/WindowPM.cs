/*
 * A MetroWindow with its own default style key and three mask-related dependency properties:
 * IsShowMask (bool, default false), IsShowMask2 (a Visibility, default Collapsed) and MaskMargin
 * (Thickness, default zero). The class only stores them; each change invalidates the parent's
 * measure and the window's rendering for whatever style or template reads them.
 */
using System.Windows;
using MahApps.Metro.Controls;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Zenvitor.VideoEditor.Controls.Windows
{
    class WindowPM : MetroWindow
    {
        public static readonly DependencyProperty IsShowMaskProperty;
        

        public static readonly DependencyProperty MaskMarginProperty;

        /// <summary>
        /// All three property fields are declared without initializers and assigned here, including
        /// IsShowMask2Property, which is declared further down.
        /// </summary>
        static WindowPM()
        {
           
            IsShowMaskProperty = DependencyProperty.Register("IsShowMask", typeof(bool), typeof(WindowPM),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsParentMeasure|FrameworkPropertyMetadataOptions.AffectsRender));
            MaskMarginProperty = DependencyProperty.Register("MaskMargin", typeof(Thickness), typeof(WindowPM), new FrameworkPropertyMetadata(new Thickness(0,0,0,0), FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
            IsShowMask2Property = DependencyProperty.Register("IsShowMask2", typeof(Visibility), typeof(WindowPM), new FrameworkPropertyMetadata(Visibility.Collapsed, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
            // Makes WPF look up the default style keyed by WindowPM instead of the MetroWindow
            // style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WindowPM), new FrameworkPropertyMetadata(typeof(WindowPM)));

        }

        public bool IsShowMask
        {
            get { return (bool)GetValue(IsShowMaskProperty); }
            set { SetValue(IsShowMaskProperty, value); }
        }

        public static readonly DependencyProperty IsShowMask2Property;

        public Visibility IsShowMask2
        {
            get { return (Visibility)GetValue(IsShowMask2Property); }
            set { SetValue(IsShowMask2Property, value); }
        }

        public Thickness MaskMargin
        {
            get { return (Thickness) GetValue(MaskMarginProperty); }
            set { SetValue(MaskMarginProperty, value); }
        }
    }
}
