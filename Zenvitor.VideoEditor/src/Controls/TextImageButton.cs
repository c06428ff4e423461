/*
 * A Button with a text label, a text visibility switch, an image size, and four image slots for
 * the normal, hover, pressed and disabled states. The CLR getters fall back: HoverImage and
 * NotEnabledImage to NormalImage, and PressedImage to HoverImage and then NormalImage. Bindings
 * and template bindings read the dependency properties directly, so they skip these getters and
 * see null for unset slots.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace Zenvitor.VideoEditor.Controls
{
    public class TextImageButton : Button
    {
        public TextImageButton()
            : base()
        {
        }

        #region Properties

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        public Visibility ShowText
        {
            get
            {
                return (Visibility)GetValue(ShowTextProperty);
            }
            set
            {
                SetValue(ShowTextProperty, value);
            }
        }

        public Double ImageWidth
        {
            get
            {
                return (Double)GetValue(ImageWidthProperty);
            }
            set
            {
                SetValue(ImageWidthProperty, value);
            }
        }

        public Double ImageHeight
        {
            get
            {
                return (Double)GetValue(ImageHeightProperty);
            }
            set
            {
                SetValue(ImageHeightProperty, value);
            }
        }
        public ImageSource NormalImage
        {
            get
            {
                return (ImageSource)GetValue(NormalImageProperty);
            }
            set
            {
                SetValue(NormalImageProperty, value);
            }
        }
        public ImageSource HoverImage
        {
            get
            {
                // If only NormalImage is set, this getter and those of PressedImage and
                // NotEnabledImage all return that image.
                return (ImageSource)GetValue(HoverImageProperty) ?? (ImageSource)GetValue(NormalImageProperty);
            }
            set
            {
                SetValue(HoverImageProperty, value);
            }
        }
        public ImageSource PressedImage
        {
            get
            {
                // If HoverImage and NormalImage are set, this returns HoverImage. The chain stops
                // at the first non-null value.
                return (ImageSource)GetValue(PressedImageProperty)
                       ?? (ImageSource)GetValue(HoverImageProperty)
                       ?? (ImageSource)GetValue(NormalImageProperty); 
            }
            set
            {
                SetValue(PressedImageProperty, value);
            }
        }

        public ImageSource NotEnabledImage
        {
            get
            {
                return (ImageSource)GetValue(NotEnabledImageProperty) ?? (ImageSource)GetValue(NormalImageProperty);
            }
            set
            {
                SetValue(NotEnabledImageProperty, value);
            }
        }

        /// <summary>
        /// This is the validate callback for ImageWidth and ImageHeight, which are registered as
        /// Double, so the cast to double holds. A negative value or NaN fails the check and makes
        /// SetValue throw ArgumentException.
        /// </summary>
        public static bool NonNegativeIntValueValidate(object value)
        {
            return (double)value >= 0;
        }

        #endregion Properties

        #region Dependency Propeties

        /// <summary>
        /// AffectsParentMeasure makes a text change re-measure the parent panel as well as this
        /// button.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextImageButton),
                                        new FrameworkPropertyMetadata("",
                                        FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Typed as Visibility, defaulting to Visible, so a template element can take it directly
        /// as its own Visibility.
        /// </summary>
        public static readonly DependencyProperty ShowTextProperty =
            DependencyProperty.Register("ShowText", typeof(Visibility), typeof(TextImageButton), 
                                        new FrameworkPropertyMetadata(Visibility.Visible, 
                                        FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The default width is 16. Changing it re-measures the parent and re-renders.
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty =
            DependencyProperty.Register("ImageWidth", typeof(Double), typeof(TextImageButton),
                                        new FrameworkPropertyMetadata((Double)16,
                                        FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender),
                                        NonNegativeIntValueValidate);

        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register("ImageHeight", typeof(Double), typeof(TextImageButton),
                                        new FrameworkPropertyMetadata((Double)16,
                                        FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender),
                                        NonNegativeIntValueValidate);

        /// <summary>
        /// The image slots default to null and only trigger a re-render, never a re-measure.
        /// </summary>
        public static readonly DependencyProperty NormalImageProperty =
            DependencyProperty.Register("NormalImage", typeof(ImageSource), typeof(TextImageButton),
                                        new FrameworkPropertyMetadata(null,
                                        FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HoverImageProperty =
            DependencyProperty.Register("HoverImage", typeof(ImageSource), typeof(TextImageButton),
                                        new FrameworkPropertyMetadata(null,
                                        FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// When this is left null, the PressedImage getter falls back through HoverImage to
        /// NormalImage.
        /// </summary>
        public static readonly DependencyProperty PressedImageProperty =
            DependencyProperty.Register("PressedImage", typeof(ImageSource), typeof(TextImageButton),
                                        new FrameworkPropertyMetadata(null,
                                        FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty NotEnabledImageProperty =
            DependencyProperty.Register("NotEnabledImage", typeof(ImageSource), typeof(TextImageButton),
                                        new FrameworkPropertyMetadata(null,
                                        FrameworkPropertyMetadataOptions.AffectsRender));
        #endregion
    }
}
