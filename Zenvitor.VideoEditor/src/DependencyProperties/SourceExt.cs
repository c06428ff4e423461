/*
 * Attaches state-dependent visuals to WPF elements: images, replacement fill brushes, backgrounds
 * and foregrounds chosen by hover, pressed and checked state, plus stretch, tooltip and layout
 * values. On an element's first state, image or brush change, IsHover, IsDown and IsChecked are
 * bound to the element's own mouse-over, pressed and checked properties, so later state changes
 * re-run OnStateOrImagePropertyChanged. A URI is converted with SvgImageSourceConverter and bound
 * into the matching image property. That property is mirrored into a ...ImageInternal property
 * whose change re-runs the resolution. The resolution picks values for the current state, falling
 * back to less specific states, and rebinds ImageInternal, BackgroundInternal and
 * ForegroundInternal; their callbacks bind Image.Source or Window.Icon, Panel or Control
 * Background, and TextElement.Foreground.
 */
using Zenvitor.VideoEditor.Converters.Types;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.DependencyProperties
{
	/// <summary>
	/// Multi-state and Image Source
	/// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    static class SourceExt
	{
		/// <summary>
		/// Is mouse hover
		/// </summary>
		public static readonly DependencyProperty IsHoverProperty = DependencyProperty.RegisterAttached("IsHover", typeof(bool), typeof(SourceExt), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Is mouse pressed
		/// </summary>
		public static readonly DependencyProperty IsDownProperty = DependencyProperty.RegisterAttached("IsDown", typeof(bool), typeof(SourceExt), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Is checked
		/// </summary>
		public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.RegisterAttached("IsChecked", typeof(bool?), typeof(SourceExt), new FrameworkPropertyMetadata((bool?)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));

        /// <summary>
        /// Binds the three state properties to the element's own properties, with the element as
        /// Source and a property name as path. An existing Binding is checked for first and kept,
        /// so calling this on every change does not rebind. Elements of types not matched here keep
        /// whatever state values were set on them directly. MethodImplOptions.Synchronized on a
        /// static method takes a lock on the SourceExt type for the duration of the call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		static void BindHoverDownChecked(System.Windows.DependencyObject element)
		{
			if (element is UIElement && BindingOperations.GetBinding(element, SourceExt.IsHoverProperty) == null)
			{
				// A MenuItem reports hover through IsHighlighted; every other UIElement uses
				// IsMouseOver. Both are read-only on the element, so the binding carries changes
				// one way into IsHover.
				BindingOperations.SetBinding(element, SourceExt.IsHoverProperty, new Binding(element is MenuItem ? "IsHighlighted" : "IsMouseOver") { Source = element });
			}
			// Only ButtonBase and MenuItem expose IsPressed, so on other elements IsDown stays
			// false unless it is set directly.
			if ((element is ButtonBase || element is MenuItem) && BindingOperations.GetBinding(element, SourceExt.IsDownProperty) == null)
			{
				BindingOperations.SetBinding(element, SourceExt.IsDownProperty, new Binding("IsPressed") { Source = element });
			}
			// IsChecked is bool? here as on ToggleButton, so a three-state null passes through
			// unchanged. The image and fill choice treats null like false.
			if ((element is ToggleButton || element is MenuItem) && BindingOperations.GetBinding(element, SourceExt.IsCheckedProperty) == null)
			{
				BindingOperations.SetBinding(element, SourceExt.IsCheckedProperty, new Binding("IsChecked") { Source = element });
			}
		}

		#region Obtain the current image

		/// <summary>
		/// Resolves the image for the given state and passes it, with the resolved fill brush, to
		/// the Fill extension. Brush and image use the same ladder. A checked element first tries
		/// the checked values, from the current state back toward CheckedNormal. If that gives
		/// null, or the element is not checked, the unchecked Down and Hover values are tried. The
		/// Normal value comes last. Only IsChecked == true counts as checked.
		/// </summary>
		static ImageSource GetImageInternal(DependencyObject element, bool isHover, bool isDown, bool? isCheck)
		{
			// Example: checked and pressed, with only CheckedNormalFill and HoverFill set.
			// CheckedDownFill and CheckedHoverFill are null, so CheckedNormalFill is taken and
			// HoverFill is never read. Checked and neither hovered nor pressed reads only
			// CheckedNormalFill.
			var fill =
				isCheck != true ? null :
				!isDown ? (!isHover ? GetCheckedNormalFill(element) : GetCheckedHoverFill(element) ?? GetCheckedNormalFill(element)) :
				GetCheckedDownFill(element) ?? GetCheckedHoverFill(element) ?? GetCheckedNormalFill(element);
			if (fill == null)
			{
				// Reached when the element is not checked or no checked fill is set. Neither
				// pressed nor hovered yields null here, leaving the choice to NormalFill. Pressed
				// with no DownFill falls back to HoverFill whatever isHover says.
				fill = !isDown ? (isHover ? GetHoverFill(element) : null) : GetDownFill(element) ?? GetHoverFill(element);
			}
			if (fill == null)
			{
				// NormalFill is the last step and may itself be null, in which case a null brush
				// goes to Fill.
				fill = GetNormalFill(element);
			}

			// The image ladder mirrors the fill ladder but reads the ...ImageInternal mirrors, not
			// the public image properties. A state image counts only once its change handler has
			// bound the mirror.
			var image =
				isCheck != true ? null :
				!isDown ? (!isHover ? GetCheckedNormalImageInternal(element) : GetCheckedHoverImageInternal(element) ?? GetCheckedNormalImageInternal(element)) :
				GetCheckedDownImageInternal(element) ?? GetCheckedHoverImageInternal(element) ?? GetCheckedNormalImageInternal(element);
			if (image == null)
			{
				// Example: not checked, hovered, not pressed, with HoverImage set: the checked
				// branch gives null and the hover mirror is taken here.
				image = !isDown ? (isHover ? GetHoverImageInternal(element) : null) : GetDownImageInternal(element) ?? GetHoverImageInternal(element);
			}
			if (image == null)
			{
				// The plain Image property, set directly or through ImageUri, is read only when
				// NormalImageInternal is null. A NormalImage therefore takes precedence over Image
				// in every state without an image of its own.
				image = GetNormalImageInternal(element) ?? GetImage(element);
			}

			// Fill comes from Converters.Types; both values are handed to it exactly as resolved
			// above, and either may be null.
			return image.Fill(fill);
		}

		/// <summary>
		/// Backgrounds have no checked branch. Pressed takes DownBackground, then HoverBackground;
		/// hovered but not pressed takes HoverBackground; every other case, or a null from those,
		/// takes NormalBackground.
		/// </summary>
		static Brush GetBackgroundInternal(DependencyObject element, bool isHover, bool isDown)
		{
			// Example: hovered and pressed, with HoverBackground set and no DownBackground.
			// DownBackground is null, so the hover brush is returned and NormalBackground is not
			// read.
			var brush =
				!isDown ? (isHover ? GetHoverBackground(element) : null) : GetDownBackground(element) ?? GetHoverBackground(element);
			if (brush == null)
			{
				brush = GetNormalBackground(element);
			}

			// Null when neither the brush for the current state nor NormalBackground is set.
			return brush;
		}

		/// <summary>
		/// Same ladder as the background, over the three foreground brushes; the checked state has
		/// no effect on it.
		/// </summary>
		static Brush GetForegroundInternal(DependencyObject element, bool isHover, bool isDown)
		{
			var brush =
				!isDown ? (isHover ? GetHoverForeground(element) : null) : GetDownForeground(element) ?? GetHoverForeground(element);
			if (brush == null)
			{
				brush = GetNormalForeground(element);
			}

			return brush;
		}

		#endregion

		/// <summary>
		/// Central recompute, used as the change callback of the state properties, Image, every
		/// fill, background and foreground brush, and every ...ImageInternal mirror. It reads the
		/// three states once and pushes all three outputs, so a change to any single input
		/// re-evaluates image, background and foreground together.
		/// </summary>
		static void OnStateOrImagePropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			// Binds the states before they are read, so the very first pass already sees the
			// element's real hover, pressed and checked values instead of the defaults false,
			// false and null.
			BindHoverDownChecked(element);

			var isHover = GetIsHover(element);
			var isDown = GetIsDown(element);
			var isChecked = GetIsChecked(element);

			// Each output becomes a OneWay Binding with a fixed Source and no Path, which yields
			// the Source object itself. ClearBinding first drops the previous fixed-source
			// binding. The output's change callback runs only when the resolved value differs from
			// the current one.
			BindingOperations.ClearBinding(element, ImageInternalProperty);
			BindingOperations.SetBinding(element, ImageInternalProperty, new Binding
			{
				Source = GetImageInternal(element, isHover, isDown, isChecked),
				Mode = BindingMode.OneWay
			});

			// The background ignores IsChecked; only hover and pressed choose among the three
			// background brushes.
			BindingOperations.ClearBinding(element, BackgroundInternalProperty);
			BindingOperations.SetBinding(element, BackgroundInternalProperty, new Binding
			{
				Source = GetBackgroundInternal(element, isHover, isDown),
				Mode = BindingMode.OneWay
			});

			// Resolved the same way as the background; its handler forwards it into
			// TextElement.Foreground.
			BindingOperations.ClearBinding(element, ForegroundInternalProperty);
			BindingOperations.SetBinding(element, ForegroundInternalProperty, new Binding
			{
				Source = GetForegroundInternal(element, isHover, isDown),
				Mode = BindingMode.OneWay
			});
		}

		/// <summary>
		/// On a UIElement, a change made here runs the recompute, which rebinds IsHover to the
		/// element when it has no binding. A value set directly therefore does not hold there; on
		/// other objects it is kept.
		/// </summary>
		public static void SetIsHover(DependencyObject element, bool value)
		{
			element.SetValue(IsHoverProperty, value);
		}

		/// <summary>
		/// Is mouse hover
		/// </summary>
		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		public static bool GetIsHover(DependencyObject element)
		{
			return (bool)element.GetValue(IsHoverProperty);
		}

		/// <summary>
		/// As with IsHover, but the rebinding happens only on ButtonBase and MenuItem. On any other
		/// element a value set here stays and drives the pressed look.
		/// </summary>
		public static void SetIsDown(DependencyObject element, bool value)
		{
			element.SetValue(IsDownProperty, value);
		}

		/// <summary>
		/// Is mouse pressed
		/// </summary>
		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		public static bool GetIsDown(DependencyObject element)
		{
			return (bool)element.GetValue(IsDownProperty);
		}

		/// <summary>
		/// Null and false both resolve as unchecked. The bool? type lets a three-state ToggleButton
		/// value pass through.
		/// </summary>
		public static void SetIsChecked(DependencyObject element, bool? value)
		{
			element.SetValue(IsCheckedProperty, value);
		}

		/// <summary>
		/// Is checked
		/// </summary>
		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		public static bool? GetIsChecked(DependencyObject element)
		{
			return (bool?)element.GetValue(IsCheckedProperty);
		}

		/// <summary>
		/// Image source
		/// </summary>
		public static readonly DependencyProperty ImageProperty = DependencyProperty.RegisterAttached("Image", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Image source as URI
		/// </summary>
		public static readonly DependencyProperty ImageUriProperty = DependencyProperty.RegisterAttached("ImageUri", typeof(Uri), typeof(SourceExt), new FrameworkPropertyMetadata((Uri)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnImageUriPropertyChanged(d, e)));
		/// <summary>
		/// Normal state image source as URI
		/// </summary>
		public static readonly DependencyProperty NormalImageUriProperty = DependencyProperty.RegisterAttached("NormalImageUri", typeof(Uri), typeof(SourceExt), new FrameworkPropertyMetadata((Uri)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnNormalImageUriPropertyChanged(d, e)));
		/// <summary>
		/// Normal state image source
		/// </summary>
		public static readonly DependencyProperty NormalImageProperty = DependencyProperty.RegisterAttached("NormalImage", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnNormalImagePropertyChanged(d, e)));
		/// <summary>
		/// Mouse hover image source as URI
		/// </summary>
		public static readonly DependencyProperty HoverImageUriProperty = DependencyProperty.RegisterAttached("HoverImageUri", typeof(Uri), typeof(SourceExt), new FrameworkPropertyMetadata((Uri)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnHoverImageUriPropertyChanged(d, e)));
		/// <summary>
		/// Mouse hover image source
		/// </summary>
		public static readonly DependencyProperty HoverImageProperty = DependencyProperty.RegisterAttached("HoverImage", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnHoverImagePropertyChanged(d, e)));
		/// <summary>
		/// Mouse pressed image source as URI
		/// </summary>
		public static readonly DependencyProperty DownImageUriProperty = DependencyProperty.RegisterAttached("DownImageUri", typeof(Uri), typeof(SourceExt), new FrameworkPropertyMetadata((Uri)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnDownImageUriPropertyChanged(d, e)));
		/// <summary>
		/// Mouse pressed image source
		/// </summary>
		public static readonly DependencyProperty DownImageProperty = DependencyProperty.RegisterAttached("DownImage", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnDownImagePropertyChanged(d, e)));
		/// <summary>
		/// Checked normal state image source as URI
		/// </summary>
		public static readonly DependencyProperty CheckedNormalImageUriProperty = DependencyProperty.RegisterAttached("CheckedNormalImageUri", typeof(Uri), typeof(SourceExt), new FrameworkPropertyMetadata((Uri)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnCheckedNormalImageUriPropertyChanged(d, e)));
		/// <summary>
		/// Checked normal state image source
		/// </summary>
		public static readonly DependencyProperty CheckedNormalImageProperty = DependencyProperty.RegisterAttached("CheckedNormalImage", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnCheckedNormalImagePropertyChanged(d, e)));
		/// <summary>
		/// Checked mouse hover image source as URI
		/// </summary>
		public static readonly DependencyProperty CheckedHoverImageUriProperty = DependencyProperty.RegisterAttached("CheckedHoverImageUri", typeof(Uri), typeof(SourceExt), new FrameworkPropertyMetadata((Uri)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnCheckedHoverImageUriPropertyChanged(d, e)));
		/// <summary>
		/// Checked mouse hover image source
		/// </summary>
		public static readonly DependencyProperty CheckedHoverImageProperty = DependencyProperty.RegisterAttached("CheckedHoverImage", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnCheckedHoverImagePropertyChanged(d, e)));
		/// <summary>
		/// Checked mouse pressed image source as URI
		/// </summary>
		public static readonly DependencyProperty CheckedDownImageUriProperty = DependencyProperty.RegisterAttached("CheckedDownImageUri", typeof(Uri), typeof(SourceExt), new FrameworkPropertyMetadata((Uri)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnCheckedDownImageUriPropertyChanged(d, e)));
		/// <summary>
		/// Checked mouse pressed image source
		/// </summary>
		public static readonly DependencyProperty CheckedDownImageProperty = DependencyProperty.RegisterAttached("CheckedDownImage", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnCheckedDownImagePropertyChanged(d, e)));

		/// <summary>
		/// Normal state replacement color
		/// </summary>
		public static readonly DependencyProperty NormalFillProperty = DependencyProperty.RegisterAttached("NormalFill", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Mouse hover replacement color
		/// </summary>
		public static readonly DependencyProperty HoverFillProperty = DependencyProperty.RegisterAttached("HoverFill", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Mouse pressed replacement color
		/// </summary>
		public static readonly DependencyProperty DownFillProperty = DependencyProperty.RegisterAttached("DownFill", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Checked normal state replacement color
		/// </summary>
		public static readonly DependencyProperty CheckedNormalFillProperty = DependencyProperty.RegisterAttached("CheckedNormalFill", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Checked mouse hover replacement color
		/// </summary>
		public static readonly DependencyProperty CheckedHoverFillProperty = DependencyProperty.RegisterAttached("CheckedHoverFill", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Checked mouse pressed replacement color
		/// </summary>
		public static readonly DependencyProperty CheckedDownFillProperty = DependencyProperty.RegisterAttached("CheckedDownFill", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));

		/// <summary>
		/// 图像缩放
		/// </summary>
		public static readonly DependencyProperty ImageStretchProperty = DependencyProperty.RegisterAttached("ImageStretch", typeof(Stretch), typeof(SourceExt), new FrameworkPropertyMetadata(Stretch.Uniform, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, (d, e) => OnImageStretchPropertyChanged(d, e)));

		/// <summary>
		/// Normal状态背景色
		/// </summary>
		public static readonly DependencyProperty NormalBackgroundProperty = DependencyProperty.RegisterAttached("NormalBackground", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// 鼠标停留背景色
		/// </summary>
		public static readonly DependencyProperty HoverBackgroundProperty = DependencyProperty.RegisterAttached("HoverBackground", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// 鼠标按下背景色
		/// </summary>
		public static readonly DependencyProperty DownBackgroundProperty = DependencyProperty.RegisterAttached("DownBackground", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));

		/// <summary>
		/// Normal状态前景色
		/// </summary>
		public static readonly DependencyProperty NormalForegroundProperty = DependencyProperty.RegisterAttached("NormalForeground", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// 鼠标停留前景色
		/// </summary>
		public static readonly DependencyProperty HoverForegroundProperty = DependencyProperty.RegisterAttached("HoverForeground", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// 鼠标按下前景色
		/// </summary>
		public static readonly DependencyProperty DownForegroundProperty = DependencyProperty.RegisterAttached("DownForeground", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));

		/// <summary>
		/// ToolTip默认状态时显示
		/// </summary>
		public static readonly DependencyProperty ToolTipProperty = DependencyProperty.RegisterAttached("ToolTip", typeof(object), typeof(SourceExt), new FrameworkPropertyMetadata((object)null));
		/// <summary>
		/// ToolTip选中时显示
		/// </summary>
		public static readonly DependencyProperty CheckedToolTipProperty = DependencyProperty.RegisterAttached("CheckedToolTip", typeof(object), typeof(SourceExt), new FrameworkPropertyMetadata((object)null));

		/// <summary>
		/// Corner radius
		/// </summary>
		public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(SourceExt), new FrameworkPropertyMetadata(default(CornerRadius), FrameworkPropertyMetadataOptions.AffectsRender));
		/// <summary>
		/// 图文间距
		/// </summary>
		public static readonly DependencyProperty ImageTextSpaceProperty = DependencyProperty.RegisterAttached("ImageTextSpace", typeof(double), typeof(SourceExt), new FrameworkPropertyMetadata(4d, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

		/// <summary>
		/// Image render transform origin
		/// </summary>
		public static readonly DependencyProperty ImageRenderTransformOriginProperty = DependencyProperty.RegisterAttached("ImageRenderTransformOrigin", typeof(Point), typeof(SourceExt), new FrameworkPropertyMetadata(new Point(0.5, 0.5), FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
		/// <summary>
		/// Image render transform
		/// </summary>
		public static readonly DependencyProperty ImageRenderTransformProperty = DependencyProperty.RegisterAttached("ImageRenderTransform", typeof(Transform), typeof(SourceExt), new FrameworkPropertyMetadata((Transform)null, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

		/// <summary>
		/// 图像大小
		/// </summary>
		public static readonly DependencyProperty ImageSizeInternalProperty = DependencyProperty.RegisterAttached("ImageSizeInternal", typeof(Size), typeof(SourceExt), new FrameworkPropertyMetadata(new Size(double.NaN, double.NaN), FrameworkPropertyMetadataOptions.AffectsRender));
		/// <summary>
		/// 最终使用图像
		/// </summary>
		public static readonly DependencyProperty ImageInternalProperty = DependencyProperty.RegisterAttached("ImageInternal", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnImageInternalPropertyChanged(d, e)));
		/// <summary>
		/// Normal状态最终使用图像
		/// </summary>
		public static readonly DependencyProperty NormalImageInternalProperty = DependencyProperty.RegisterAttached("NormalImageInternal", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// 鼠标停留最终使用图像
		/// </summary>
		public static readonly DependencyProperty HoverImageInternalProperty = DependencyProperty.RegisterAttached("HoverImageInternal", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// 鼠标点下最终使用图像
		/// </summary>
		public static readonly DependencyProperty DownImageInternalProperty = DependencyProperty.RegisterAttached("DownImageInternal", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Checked Normal状态最终使用图像
		/// </summary>
		public static readonly DependencyProperty CheckedNormalImageInternalProperty = DependencyProperty.RegisterAttached("CheckedNormalImageInternal", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Checked 鼠标停留最终使用图像
		/// </summary>
		public static readonly DependencyProperty CheckedHoverImageInternalProperty = DependencyProperty.RegisterAttached("CheckedHoverImageInternal", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// Checked 鼠标点下最终使用图像
		/// </summary>
		public static readonly DependencyProperty CheckedDownImageInternalProperty = DependencyProperty.RegisterAttached("CheckedDownImageInternal", typeof(ImageSource), typeof(SourceExt), new FrameworkPropertyMetadata((ImageSource)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnStateOrImagePropertyChanged(d, e)));
		/// <summary>
		/// 最终使用图像缩放
		/// </summary>
		public static readonly DependencyProperty ImageStretchInternalProperty = DependencyProperty.RegisterAttached("ImageStretchInternal", typeof(Stretch), typeof(SourceExt), new FrameworkPropertyMetadata(Stretch.Uniform, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, (d, e) => OnImageStretchInternalPropertyChanged(d, e)));

		/// <summary>
		/// 最终使用前景色
		/// </summary>
		public static readonly DependencyProperty ForegroundInternalProperty = DependencyProperty.RegisterAttached("ForegroundInternal", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnForegroundInternalPropertyChanged(d, e)));
		/// <summary>
		/// 最终使用背景色
		/// </summary>
		public static readonly DependencyProperty BackgroundInternalProperty = DependencyProperty.RegisterAttached("BackgroundInternal", typeof(Brush), typeof(SourceExt), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => OnBackgroundInternalPropertyChanged(d, e)));

		#region Get/Set - Image Source

		/// <summary>
		/// Base image for elements with no state-specific image and no NormalImage. Its change runs
		/// the recompute directly, unlike the state images, which go through their ...ImageInternal
		/// mirrors.
		/// </summary>
		public static void SetImage(DependencyObject element, ImageSource value)
		{
			element.SetValue(ImageProperty, value);
		}

		/// <summary>
		/// The TypeConverter attribute on the getter associates SvgImageSourceConverter with the
		/// attached Image property for converting text values.
		/// </summary>
		[System.ComponentModel.TypeConverter(typeof(SvgImageSourceConverter))]
		static ImageSource GetImage(DependencyObject element)
		{
			return (ImageSource)element.GetValue(ImageProperty);
		}

		/// <summary>
		/// A URI is a second route into Image: the change handler converts it and binds the result
		/// into ImageProperty.
		/// </summary>
		public static void SetImageUri(DependencyObject element, Uri value)
		{
			element.SetValue(ImageUriProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Uri GetImageUri(DependencyObject element)
		{
			return (Uri)element.GetValue(ImageUriProperty);
		}

		/// <summary>
		/// Handles ImageUri changes. A null URI does nothing, so the previous image stays. A
		/// non-null URI is converted, and the result replaces any earlier URI binding on Image.
		/// </summary>
		static void OnImageUriPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var uri = args.NewValue as Uri;
			if (uri != null)
			{
				// Binds the state properties before the new Image binding triggers the recompute,
				// because a URI may arrive before any state change on the element.
				BindHoverDownChecked(element);
				ImageSource source = null;
				try
				{
					// A result that is not an ImageSource becomes null through the as cast. Any
					// exception from the converter is swallowed and also leaves source null.
					source = new SvgImageSourceConverter(false, true).ConvertFrom(uri) as ImageSource;
				}
				catch
				{
				}
				// ClearBinding removes only a binding. An image set with SetImage stays unless an
				// earlier URI had already replaced it with a binding. A failed conversion still
				// removes the previous URI's image.
				BindingOperations.ClearBinding(element, ImageProperty);
				if (source != null)
				{
					// A Path-less binding yields the converted object itself. Storing it as a
					// binding rather than a local value is what lets the ClearBinding above remove
					// it when the next URI arrives.
					BindingOperations.SetBinding(element, ImageProperty, new Binding { Source = source });
				}
			}
		}

		#endregion

		#region Get/Set - Normal Image Source

		/// <summary>
		/// NormalImage is the resting-state image and the last fallback for hover and pressed when
		/// their images are unset; it outranks the plain Image.
		/// </summary>
		public static void SetNormalImageUri(DependencyObject element, Uri value)
		{
			element.SetValue(NormalImageUriProperty, value);
		}

		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		static Uri GetNormalImageUri(DependencyObject element)
		{
			return (Uri)element.GetValue(NormalImageUriProperty);
		}

		/// <summary>
		/// Same steps as the ImageUri handler, aimed at NormalImage. The image then travels from
		/// NormalImage to NormalImageInternal, through the recompute, to ImageInternal.
		/// </summary>
		static void OnNormalImageUriPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var uri = args.NewValue as Uri;
			if (uri != null)
			{
				BindHoverDownChecked(element);
				ImageSource source = null;
				try
				{
					source = new SvgImageSourceConverter(false, true).ConvertFrom(uri) as ImageSource;
				}
				catch
				{
				}
				// A failed conversion removes the previous URI's normal image, because the
				// clearing happens before the null check.
				BindingOperations.ClearBinding(element, NormalImageProperty);
				if (source != null)
				{
					BindingOperations.SetBinding(element, NormalImageProperty, new Binding { Source = source });
				}
			}
		}

		public static void SetNormalImage(DependencyObject element, ImageSource value)
		{
			element.SetValue(NormalImageProperty, value);
		}

		[System.ComponentModel.TypeConverter(typeof(SvgImageSourceConverter))]
		static ImageSource GetNormalImage(DependencyObject element)
		{
			return (ImageSource)element.GetValue(NormalImageProperty);
		}

		/// <summary>
		/// Binds NormalImageInternal to NormalImage on the same element, and rebinds it on every
		/// NormalImage change. The mirror is bound only once NormalImage has changed at least once,
		/// and the resolution reads only the mirror.
		/// </summary>
		static void OnNormalImagePropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			BindingOperations.ClearBinding(element, NormalImageInternalProperty);
			BindingOperations.SetBinding(element, NormalImageInternalProperty, new Binding
			{
				Source = element,
				Path = new PropertyPath(NormalImageProperty)
			});
		}

		#endregion

		#region Get/Set - Hover Image Source

		/// <summary>
		/// HoverImage is used while IsHover is true and the element is not pressed. It is also the
		/// pressed fallback when no DownImage is set.
		/// </summary>
		public static void SetHoverImageUri(DependencyObject element, Uri value)
		{
			element.SetValue(HoverImageUriProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Uri GetHoverImageUri(DependencyObject element)
		{
			return (Uri)element.GetValue(HoverImageUriProperty);
		}

		/// <summary>
		/// Converts the URI like the other URI handlers and binds the result into HoverImage; a
		/// null URI leaves HoverImage unchanged.
		/// </summary>
		static void OnHoverImageUriPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var uri = args.NewValue as Uri;
			if (uri != null)
			{
				BindHoverDownChecked(element);
				ImageSource source = null;
				try
				{
					source = new SvgImageSourceConverter(false, true).ConvertFrom(uri) as ImageSource;
				}
				catch
				{
				}
				BindingOperations.ClearBinding(element, HoverImageProperty);
				if (source != null)
				{
					BindingOperations.SetBinding(element, HoverImageProperty, new Binding { Source = source });
				}
			}
		}

		public static void SetHoverImage(DependencyObject element, ImageSource value)
		{
			element.SetValue(HoverImageProperty, value);
		}

		[System.ComponentModel.TypeConverter(typeof(SvgImageSourceConverter))]
		static ImageSource GetHoverImage(DependencyObject element)
		{
			return (ImageSource)element.GetValue(HoverImageProperty);
		}

		/// <summary>
		/// Mirrors HoverImage into HoverImageInternal. The mirror's callback re-runs the
		/// resolution, so a hover image set while the pointer is already over the element takes
		/// effect at once.
		/// </summary>
		static void OnHoverImagePropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			BindingOperations.ClearBinding(element, HoverImageInternalProperty);
			BindingOperations.SetBinding(element, HoverImageInternalProperty, new Binding
			{
				Source = element,
				Path = new PropertyPath(HoverImageProperty)
			});
		}

		#endregion

		#region Get/Set - Down Image Source

		/// <summary>
		/// DownImage is chosen while IsDown is true, ahead of HoverImage. IsDown follows IsPressed
		/// automatically only on ButtonBase and MenuItem.
		/// </summary>
		public static void SetDownImageUri(DependencyObject element, Uri value)
		{
			element.SetValue(DownImageUriProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Uri GetDownImageUri(DependencyObject element)
		{
			return (Uri)element.GetValue(DownImageUriProperty);
		}

		/// <summary>
		/// Binds the state properties first, then binds the converted image into DownImage.
		/// </summary>
		static void OnDownImageUriPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var uri = args.NewValue as Uri;
			if (uri != null)
			{
				BindHoverDownChecked(element);
				ImageSource source = null;
				try
				{
					source = new SvgImageSourceConverter(false, true).ConvertFrom(uri) as ImageSource;
				}
				catch
				{
				}
				// After a failed conversion the pressed state falls back to HoverImage or the
				// normal images, because the earlier binding is still cleared.
				BindingOperations.ClearBinding(element, DownImageProperty);
				if (source != null)
				{
					BindingOperations.SetBinding(element, DownImageProperty, new Binding { Source = source });
				}
			}
		}

		public static void SetDownImage(DependencyObject element, ImageSource value)
		{
			element.SetValue(DownImageProperty, value);
		}

		[System.ComponentModel.TypeConverter(typeof(SvgImageSourceConverter))]
		static ImageSource GetDownImage(DependencyObject element)
		{
			return (ImageSource)element.GetValue(DownImageProperty);
		}

		/// <summary>
		/// DownImageInternal follows DownImage through this binding; the resolution reads the
		/// mirror, not DownImage.
		/// </summary>
		static void OnDownImagePropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			BindingOperations.ClearBinding(element, DownImageInternalProperty);
			BindingOperations.SetBinding(element, DownImageInternalProperty, new Binding
			{
				Source = element,
				Path = new PropertyPath(DownImageProperty)
			});
		}

		#endregion

		#region Get/Set - Checked Normal Image Source

		/// <summary>
		/// Checked images apply only while IsChecked is true. CheckedNormalImage is also the
		/// fallback for the checked hover and checked pressed states.
		/// </summary>
		public static void SetCheckedNormalImageUri(DependencyObject element, Uri value)
		{
			element.SetValue(CheckedNormalImageUriProperty, value);
		}

		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		static Uri GetCheckedNormalImageUri(DependencyObject element)
		{
			return (Uri)element.GetValue(CheckedNormalImageUriProperty);
		}

		/// <summary>
		/// The converted result lands in CheckedNormalImage; from there the mirror chain is the
		/// same as for the unchecked images.
		/// </summary>
		static void OnCheckedNormalImageUriPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var uri = args.NewValue as Uri;
			if (uri != null)
			{
				BindHoverDownChecked(element);
				ImageSource source = null;
				try
				{
					source = new SvgImageSourceConverter(false, true).ConvertFrom(uri) as ImageSource;
				}
				catch
				{
				}
				BindingOperations.ClearBinding(element, CheckedNormalImageProperty);
				if (source != null)
				{
					BindingOperations.SetBinding(element, CheckedNormalImageProperty, new Binding { Source = source });
				}
			}
		}

		public static void SetCheckedNormalImage(DependencyObject element, ImageSource value)
		{
			element.SetValue(CheckedNormalImageProperty, value);
		}

		[System.ComponentModel.TypeConverter(typeof(SvgImageSourceConverter))]
		static ImageSource GetCheckedNormalImage(DependencyObject element)
		{
			return (ImageSource)element.GetValue(CheckedNormalImageProperty);
		}

		/// <summary>
		/// Until this binding exists, CheckedNormalImageInternal stays null and a checked element
		/// falls through to the unchecked images.
		/// </summary>
		static void OnCheckedNormalImagePropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			BindingOperations.ClearBinding(element, CheckedNormalImageInternalProperty);
			BindingOperations.SetBinding(element, CheckedNormalImageInternalProperty, new Binding
			{
				Source = element,
				Path = new PropertyPath(CheckedNormalImageProperty)
			});
		}

		#endregion

		#region Get/Set - Checked Hover Image Source

		/// <summary>
		/// Used when checked and hovered but not pressed. It is tried before CheckedNormalImage
		/// when checked and pressed without a CheckedDownImage.
		/// </summary>
		public static void SetCheckedHoverImageUri(DependencyObject element, Uri value)
		{
			element.SetValue(CheckedHoverImageUriProperty, value);
		}

		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		static Uri GetCheckedHoverImageUri(DependencyObject element)
		{
			return (Uri)element.GetValue(CheckedHoverImageUriProperty);
		}

		/// <summary>
		/// Converts the URI and binds the result into CheckedHoverImage; a null URI changes
		/// nothing.
		/// </summary>
		static void OnCheckedHoverImageUriPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var uri = args.NewValue as Uri;
			if (uri != null)
			{
				BindHoverDownChecked(element);
				ImageSource source = null;
				try
				{
					source = new SvgImageSourceConverter(false, true).ConvertFrom(uri) as ImageSource;
				}
				catch
				{
				}
				BindingOperations.ClearBinding(element, CheckedHoverImageProperty);
				if (source != null)
				{
					BindingOperations.SetBinding(element, CheckedHoverImageProperty, new Binding { Source = source });
				}
			}
		}

		public static void SetCheckedHoverImage(DependencyObject element, ImageSource value)
		{
			element.SetValue(CheckedHoverImageProperty, value);
		}

		[System.ComponentModel.TypeConverter(typeof(SvgImageSourceConverter))]
		static ImageSource GetCheckedHoverImage(DependencyObject element)
		{
			return (ImageSource)element.GetValue(CheckedHoverImageProperty);
		}

		/// <summary>
		/// Mirrors the checked hover image into CheckedHoverImageInternal, which re-runs the
		/// resolution when it changes.
		/// </summary>
		static void OnCheckedHoverImagePropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			BindingOperations.ClearBinding(element, CheckedHoverImageInternalProperty);
			BindingOperations.SetBinding(element, CheckedHoverImageInternalProperty, new Binding
			{
				Source = element,
				Path = new PropertyPath(CheckedHoverImageProperty)
			});
		}

		#endregion

		#region Get/Set - Checked Down Image Source

		/// <summary>
		/// First choice when checked and pressed; checked hover and then checked normal follow in
		/// that order.
		/// </summary>
		public static void SetCheckedDownImageUri(DependencyObject element, Uri value)
		{
			element.SetValue(CheckedDownImageUriProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Uri GetCheckedDownImageUri(DependencyObject element)
		{
			return (Uri)element.GetValue(CheckedDownImageUriProperty);
		}

		/// <summary>
		/// Converts the URI and binds the result into CheckedDownImage, after making sure the
		/// states are bound.
		/// </summary>
		static void OnCheckedDownImageUriPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var uri = args.NewValue as Uri;
			if (uri != null)
			{
				BindHoverDownChecked(element);
				ImageSource source = null;
				try
				{
					source = new SvgImageSourceConverter(false, true).ConvertFrom(uri) as ImageSource;
				}
				catch
				{
				}
				BindingOperations.ClearBinding(element, CheckedDownImageProperty);
				if (source != null)
				{
					BindingOperations.SetBinding(element, CheckedDownImageProperty, new Binding { Source = source });
				}
			}
		}

		public static void SetCheckedDownImage(DependencyObject element, ImageSource value)
		{
			element.SetValue(CheckedDownImageProperty, value);
		}

		[System.ComponentModel.TypeConverter(typeof(SvgImageSourceConverter))]
		static ImageSource GetCheckedDownImage(DependencyObject element)
		{
			return (ImageSource)element.GetValue(CheckedDownImageProperty);
		}

		/// <summary>
		/// Mirror for the checked pressed image; like the other mirrors, it is bound only once
		/// CheckedDownImage has changed at least once.
		/// </summary>
		static void OnCheckedDownImagePropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			BindingOperations.ClearBinding(element, CheckedDownImageInternalProperty);
			BindingOperations.SetBinding(element, CheckedDownImageInternalProperty, new Binding
			{
				Source = element,
				Path = new PropertyPath(CheckedDownImageProperty)
			});
		}

		#endregion

		#region Get/Set - Fill

		/// <summary>
		/// Fill brushes are not painted directly. The resolved fill goes with the resolved image to
		/// the Fill extension, and every change re-runs the full recompute.
		/// </summary>
		public static void SetNormalFill(DependencyObject element, Brush value)
		{
			element.SetValue(NormalFillProperty, value);
		}

		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		static Brush GetNormalFill(DependencyObject element)
		{
			return (Brush)element.GetValue(NormalFillProperty);
		}

		/// <summary>
		/// Used when hovered and not pressed, and as the pressed fallback when DownFill is null. A
		/// checked element also uses it when none of the checked fills apply.
		/// </summary>
		public static void SetHoverFill(DependencyObject element, Brush value)
		{
			element.SetValue(HoverFillProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Brush GetHoverFill(DependencyObject element)
		{
			return (Brush)element.GetValue(HoverFillProperty);
		}

		/// <summary>
		/// Read only while IsDown is true.
		/// </summary>
		public static void SetDownFill(DependencyObject element, Brush value)
		{
			element.SetValue(DownFillProperty, value);
		}

		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		static Brush GetDownFill(DependencyObject element)
		{
			return (Brush)element.GetValue(DownFillProperty);
		}

		/// <summary>
		/// Last step within the checked fills; if it is null too, the unchecked fills are tried.
		/// </summary>
		public static void SetCheckedNormalFill(DependencyObject element, Brush value)
		{
			element.SetValue(CheckedNormalFillProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Brush GetCheckedNormalFill(DependencyObject element)
		{
			return (Brush)element.GetValue(CheckedNormalFillProperty);
		}

		/// <summary>
		/// Checked and hovered; also the second choice when checked and pressed.
		/// </summary>
		public static void SetCheckedHoverFill(DependencyObject element, Brush value)
		{
			element.SetValue(CheckedHoverFillProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Brush GetCheckedHoverFill(DependencyObject element)
		{
			return (Brush)element.GetValue(CheckedHoverFillProperty);
		}

		/// <summary>
		/// First choice when checked and pressed.
		/// </summary>
		public static void SetCheckedDownFill(DependencyObject element, Brush value)
		{
			element.SetValue(CheckedDownFillProperty, value);
		}

		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		static Brush GetCheckedDownFill(DependencyObject element)
		{
			return (Brush)element.GetValue(CheckedDownFillProperty);
		}

		#endregion

		#region Get/Set - Stretch

		/// <summary>
		/// ImageStretch defaults to Uniform, is inherited down the tree and affects measure and
		/// arrange. Its handler binds ImageStretchInternal to it on the same element.
		/// </summary>
		public static void SetImageStretch(DependencyObject element, Stretch value)
		{
			element.SetValue(ImageStretchProperty, value);
		}

		/// <summary>
		/// 图像缩放
		/// </summary>
		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		public static Stretch GetImageStretch(DependencyObject element)
		{
			return (Stretch)element.GetValue(ImageStretchProperty);
		}

		/// <summary>
		/// ImageStretchInternal is itself inheritable, defaulting to Uniform. This binding makes it
		/// follow ImageStretch on this element, and its own handler forwards it to Image or
		/// Viewbox.
		/// </summary>
		static void OnImageStretchPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			BindingOperations.ClearBinding(element, ImageStretchInternalProperty);
			BindingOperations.SetBinding(element, ImageStretchInternalProperty, new Binding
			{
				Source = element,
				Path = new PropertyPath(ImageStretchProperty)
			});
		}

		#endregion

		#region Get/Set - State Background

		/// <summary>
		/// Background brushes feed the background ladder. A change to any of them re-runs the whole
		/// recompute, not only the background part.
		/// </summary>
		public static void SetNormalBackground(DependencyObject element, Brush value)
		{
			element.SetValue(NormalBackgroundProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Brush GetNormalBackground(DependencyObject element)
		{
			return (Brush)element.GetValue(NormalBackgroundProperty);
		}

		/// <summary>
		/// Used when hovered, and when pressed without a DownBackground.
		/// </summary>
		public static void SetHoverBackground(DependencyObject element, Brush value)
		{
			element.SetValue(HoverBackgroundProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Brush GetHoverBackground(DependencyObject element)
		{
			return (Brush)element.GetValue(HoverBackgroundProperty);
		}

		/// <summary>
		/// Read only while IsDown is true.
		/// </summary>
		public static void SetDownBackground(DependencyObject element, Brush value)
		{
			element.SetValue(DownBackgroundProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Brush GetDownBackground(DependencyObject element)
		{
			return (Brush)element.GetValue(DownBackgroundProperty);
		}

		#endregion

		#region Get/Set - State Foreground

		/// <summary>
		/// Foreground brushes resolve like the backgrounds and end in TextElement.Foreground.
		/// </summary>
		public static void SetNormalForeground(DependencyObject element, Brush value)
		{
			element.SetValue(NormalForegroundProperty, value);
		}

		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		static Brush GetNormalForeground(DependencyObject element)
		{
			return (Brush)element.GetValue(NormalForegroundProperty);
		}

		/// <summary>
		/// Used when hovered, and when pressed without a DownForeground.
		/// </summary>
		public static void SetHoverForeground(DependencyObject element, Brush value)
		{
			element.SetValue(HoverForegroundProperty, value);
		}

		[System.ComponentModel.Category("Zenvitor")]
		[AttachedPropertyBrowsableForType(typeof(Control))]
		static Brush GetHoverForeground(DependencyObject element)
		{
			return (Brush)element.GetValue(HoverForegroundProperty);
		}

		/// <summary>
		/// Read only while IsDown is true.
		/// </summary>
		public static void SetDownForeground(DependencyObject element, Brush value)
		{
			element.SetValue(DownForegroundProperty, value);
		}

		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		static Brush GetDownForeground(DependencyObject element)
		{
			return (Brush)element.GetValue(DownForegroundProperty);
		}

		#endregion

		#region Get/Set - ToolTip

		/// <summary>
		/// ToolTip and CheckedToolTip are registered without a change callback, so setting them
		/// does not run the recompute.
		/// </summary>
		public static void SetToolTip(DependencyObject element, object value)
		{
			element.SetValue(ToolTipProperty, value);
		}

		/// <summary>
		/// ToolTip默认状态时显示
		/// </summary>
		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		public static object GetToolTip(DependencyObject element)
		{
			return element.GetValue(ToolTipProperty);
		}

		public static void SetCheckedToolTip(DependencyObject element, object value)
		{
			element.SetValue(CheckedToolTipProperty, value);
		}

		/// <summary>
		/// ToolTip选中时显示
		/// </summary>
		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		public static object GetCheckedToolTip(DependencyObject element)
		{
			return element.GetValue(CheckedToolTipProperty);
		}

		#endregion

		#region Get/Set - Layout

		/// <summary>
		/// The default, default(CornerRadius), is zero on all four corners. A change only
		/// invalidates rendering, with no callback.
		/// </summary>
		public static void SetCornerRadius(DependencyObject element, CornerRadius value)
		{
			element.SetValue(CornerRadiusProperty, value);
		}

		/// <summary>
		/// Corner radius
		/// </summary>
		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		public static CornerRadius GetCornerRadius(DependencyObject element)
		{
			return (CornerRadius)element.GetValue(CornerRadiusProperty);
		}

		/// <summary>
		/// Default 4 and inherited by descendants. A change invalidates measure and arrange of the
		/// element and of its parent.
		/// </summary>
		public static void SetImageTextSpace(DependencyObject element, double value)
		{
			element.SetValue(ImageTextSpaceProperty, value);
		}

		/// <summary>
		/// 图文间距
		/// </summary>
		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		public static double GetImageTextSpace(DependencyObject element)
		{
			return (double)element.GetValue(ImageTextSpaceProperty);
		}

		/// <summary>
		/// Default point (0.5, 0.5), inherited, with the same layout invalidation as
		/// ImageTextSpace.
		/// </summary>
		public static void SetImageRenderTransformOrigin(DependencyObject element, Point value)
		{
			element.SetValue(ImageRenderTransformOriginProperty, value);
		}

		/// <summary>
		/// Image render transform origin
		/// </summary>
		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		public static Point GetImageRenderTransformOrigin(DependencyObject element)
		{
			return (Point)element.GetValue(ImageRenderTransformOriginProperty);
		}

		/// <summary>
		/// Default null. It is inherited, so a value set on a container reaches descendants that do
		/// not set their own.
		/// </summary>
		public static void SetImageRenderTransform(DependencyObject element, Transform value)
		{
			element.SetValue(ImageRenderTransformProperty, value);
		}

		/// <summary>
		/// Image render transform
		/// </summary>
		[AttachedPropertyBrowsableForType(typeof(Control))]
		[System.ComponentModel.Category("Zenvitor")]
		public static Transform GetImageRenderTransform(DependencyObject element)
		{
			return (Transform)element.GetValue(ImageRenderTransformProperty);
		}

		#endregion

		#region Get/Set - Image

		/// <summary>
		/// Private: only the ImageInternal handler writes the size, taken from the resolved image's
		/// PixelSize.
		/// </summary>
		static void SetImageSizeInternal(DependencyObject element, Size value)
		{
			element.SetValue(ImageSizeInternalProperty, value);
		}

		/// <summary>
		/// 图像大小
		/// </summary>
		public static Size GetImageSizeInternal(DependencyObject element)
		{
			// NaN by NaN means no known size; it is both the default and what an empty PixelSize
			// result becomes.
			return (Size)element.GetValue(ImageSizeInternalProperty);
		}

		/// <summary>
		/// ImageInternal is normally filled by the recompute's fixed-source binding, not by this
		/// private setter.
		/// </summary>
		static void SetImageInternal(DependencyObject element, ImageSource value)
		{
			element.SetValue(ImageInternalProperty, value);
		}

		/// <summary>
		/// 最终使用图像源
		/// </summary>
		public static ImageSource GetImageInternal(DependencyObject element)
		{
			return (ImageSource)element.GetValue(ImageInternalProperty);
		}

		/// <summary>
		/// Forwards the resolved image: a Window gets it as Icon, an Image as Source, and any other
		/// element only receives the size. The old forwarding binding is cleared first. A new one
		/// is made only for a non-null image, so a null result returns Icon or Source to its
		/// unbound value. ImageSizeInternal changes only for a non-null image.
		/// </summary>
		static void OnImageInternalPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var image = element is Window ? Window.IconProperty : element is Image ? Image.SourceProperty : null;
			if (image != null)
			{
				BindingOperations.ClearBinding(element, image);
			}

			if (args.NewValue is ImageSource source)
			{
				if (image != null)
				{
					// Binding to ImageInternal rather than setting the value lets later recomputes
					// reach Source or Icon through this same binding.
					BindingOperations.SetBinding(element, image, new Binding
					{
						Source = element,
						Path = new PropertyPath(ImageInternalProperty)
					});
				}

				// An empty Size is stored as NaN by NaN, the same as the default.
				var size = source.PixelSize();
				SetImageSizeInternal(element, size.IsEmpty ? new Size(double.NaN, double.NaN) : size);
			}
		}

		#endregion

		#region Get/Set - Normal Image

		/// <summary>
		/// Private; the value normally comes from the binding to NormalImage, and a direct SetValue
		/// would replace that binding until NormalImage changes again.
		/// </summary>
		static void SetNormalImageInternal(DependencyObject element, ImageSource value)
		{
			element.SetValue(NormalImageInternalProperty, value);
		}

		/// <summary>
		/// Normal状态图像源
		/// </summary>
		public static ImageSource GetNormalImageInternal(DependencyObject element)
		{
			// Read by the resolution as the normal-state image, ahead of the plain Image property.
			return (ImageSource)element.GetValue(NormalImageInternalProperty);
		}

		#endregion

		#region Get/Set - Hover Image

		/// <summary>
		/// Private; normally filled by the binding to HoverImage.
		/// </summary>
		static void SetHoverImageInternal(DependencyObject element, ImageSource value)
		{
			element.SetValue(HoverImageInternalProperty, value);
		}

		/// <summary>
		/// 鼠标停留图像源
		/// </summary>
		public static ImageSource GetHoverImageInternal(DependencyObject element)
		{
			return (ImageSource)element.GetValue(HoverImageInternalProperty);
		}

		#endregion

		#region Get/Set - Down Image

		/// <summary>
		/// Private; normally filled by the binding to DownImage.
		/// </summary>
		static void SetDownImageInternal(DependencyObject element, ImageSource value)
		{
			element.SetValue(DownImageInternalProperty, value);
		}

		/// <summary>
		/// 鼠标点下图像源
		/// </summary>
		public static ImageSource GetDownImageInternal(DependencyObject element)
		{
			return (ImageSource)element.GetValue(DownImageInternalProperty);
		}

		#endregion

		#region Get/Set - Checked Normal Image

		/// <summary>
		/// Private; normally filled by the binding to CheckedNormalImage.
		/// </summary>
		static void SetCheckedNormalImageInternal(DependencyObject element, ImageSource value)
		{
			element.SetValue(CheckedNormalImageInternalProperty, value);
		}

		/// <summary>
		/// 选中时Normal状态图像源
		/// </summary>
		public static ImageSource GetCheckedNormalImageInternal(DependencyObject element)
		{
			return (ImageSource)element.GetValue(CheckedNormalImageInternalProperty);
		}

		#endregion

		#region Get/Set - Checked Hover Image

		/// <summary>
		/// Private; normally filled by the binding to CheckedHoverImage.
		/// </summary>
		static void SetCheckedHoverImageInternal(DependencyObject element, ImageSource value)
		{
			element.SetValue(CheckedHoverImageInternalProperty, value);
		}

		/// <summary>
		/// 选中时鼠标停留图像源
		/// </summary>
		public static ImageSource GetCheckedHoverImageInternal(DependencyObject element)
		{
			return (ImageSource)element.GetValue(CheckedHoverImageInternalProperty);
		}

		#endregion

		#region Get/Set - Checked Down Image

		/// <summary>
		/// Private; normally filled by the binding to CheckedDownImage.
		/// </summary>
		static void SetCheckedDownImageInternal(DependencyObject element, ImageSource value)
		{
			element.SetValue(CheckedDownImageInternalProperty, value);
		}

		/// <summary>
		/// 选中时鼠标点下图像源
		/// </summary>
		public static ImageSource GetCheckedDownImageInternal(DependencyObject element)
		{
			return (ImageSource)element.GetValue(CheckedDownImageInternalProperty);
		}

		#endregion

		#region Get/Set - Image Stretch

		/// <summary>
		/// Private; the value normally arrives through the binding to ImageStretch or by
		/// inheritance from an ancestor.
		/// </summary>
		static void SetImageStretchInternal(DependencyObject element, Stretch value)
		{
			element.SetValue(ImageStretchInternalProperty, value);
		}

		/// <summary>
		/// 最终使用图像缩放
		/// </summary>
		public static Stretch GetImageStretchInternal(DependencyObject element)
		{
			return (Stretch)element.GetValue(ImageStretchInternalProperty);
		}

		/// <summary>
		/// Forwards the final stretch by binding Image.Stretch or Viewbox.Stretch to
		/// ImageStretchInternal. Other element types only hold the value. The previous binding is
		/// cleared before the new one is made.
		/// </summary>
		static void OnImageStretchInternalPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var targetProperty = element is Image ? Image.StretchProperty : element is Viewbox ? Viewbox.StretchProperty : null;
			if (targetProperty != null)
			{
				BindingOperations.ClearBinding(element, targetProperty);
				if (args.NewValue is Stretch)
				{
					BindingOperations.SetBinding(element, targetProperty, new Binding
					{
						Source = element,
						Path = new PropertyPath(ImageStretchInternalProperty)
					});
				}
			}
		}

		#endregion

		#region Get/Set - Background

		/// <summary>
		/// Private; the value normally arrives through the recompute's fixed-source binding.
		/// </summary>
		static void SetBackgroundInternal(DependencyObject element, Brush value)
		{
			element.SetValue(BackgroundInternalProperty, value);
		}

		/// <summary>
		/// 背景色
		/// </summary>
		public static Brush GetBackgroundInternal(DependencyObject element)
		{
			return (Brush)element.GetValue(BackgroundInternalProperty);
		}

		/// <summary>
		/// Binds Panel.Background on panels and Control.Background on controls to the resolved
		/// brush. A null brush only clears that binding. Background then returns to what it gets
		/// without a local value, such as from a style or its default.
		/// </summary>
		static void OnBackgroundInternalPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var targetProperty = element is Panel ? Panel.BackgroundProperty : element is Control ? Control.BackgroundProperty : null;
			if (targetProperty != null)
			{
				BindingOperations.ClearBinding(element, targetProperty);
				if (args.NewValue is Brush)
				{
					BindingOperations.SetBinding(element, targetProperty, new Binding
					{
						Source = element,
						Path = new PropertyPath(BackgroundInternalProperty)
					});
				}
			}
		}

		#endregion

		#region Get/Set - Foreground

		static void SetForegroundInternal(DependencyObject element, Brush value)
		{
			element.SetValue(ForegroundInternalProperty, value);
		}

		/// <summary>
		/// 前景色
		/// </summary>
		public static Brush GetForegroundInternal(DependencyObject element)
		{
			return (Brush)element.GetValue(ForegroundInternalProperty);
		}

		/// <summary>
		/// TextElement.Foreground is an attached, inheritable property, so it is bound on any
		/// element type. Descendants without their own foreground inherit the resolved brush. A
		/// null brush only clears the binding, as for the background.
		/// </summary>
		static void OnForegroundInternalPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
			var targetProperty = TextElement.ForegroundProperty;
			if (targetProperty != null)
			{
				BindingOperations.ClearBinding(element, targetProperty);
				if (args.NewValue is Brush)
				{
					BindingOperations.SetBinding(element, targetProperty, new Binding
					{
						Source = element,
						Path = new PropertyPath(ForegroundInternalProperty)
					});
				}
			}
		}

		#endregion

		/// <summary>
		/// Plain flag with no change callback. PropertyMetadata without a default value gives this
		/// bool property the default false.
		/// </summary>
		public static readonly DependencyProperty IsWhiteThemeProperty = DependencyProperty.RegisterAttached("IsWhiteTheme", typeof(bool), typeof(SourceExt), new PropertyMetadata());

		public static void SetIsWhiteTheme(DependencyObject element, bool value)
		{
			element.SetValue(IsWhiteThemeProperty, value);
		}

		public static bool GetIsWhiteTheme(DependencyObject element)
		{
			return (bool)element.GetValue(IsWhiteThemeProperty);
		}
	}
}
